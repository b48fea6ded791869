// Stand-in for the game engine (UnityEngine.Rigidbody): a physics body and its velocity.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>Moves the body (and its object) to the position.</summary>
        public void MovePosition(Vector3 position)
        {
            this.position = position;
            transform.position = position;
        }
    }
}
