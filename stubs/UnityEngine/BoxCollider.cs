// Stand-in for the game engine (UnityEngine.BoxCollider): a box-shaped collider.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        public Vector3 center { get; set; }
    }
}
