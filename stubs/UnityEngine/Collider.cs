// Stand-in for the game engine (UnityEngine.Collider): a physics shape on a GameObject.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box around the shape (a point at the object for a bare collider).</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
