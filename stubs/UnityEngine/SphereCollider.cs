// Stand-in for the game engine (UnityEngine.SphereCollider): a sphere-shaped collider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        public Vector3 center { get; set; }

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                float worldRadius = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                // The box is always centred on the transform position and ignores center, unlike
                // Unity, which offsets a sphere collider's bounds by its center.
                return new Bounds(transform.position, Vector3.one * (2f * worldRadius));
            }
        }
    }
}
