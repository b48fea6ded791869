// Stand-in for the game engine (UnityEngine.CapsuleCollider): a capsule-shaped collider.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
    }
}
