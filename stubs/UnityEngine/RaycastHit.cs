// Stand-in for the game engine (UnityEngine.RaycastHit): where a physics query hit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Vector3 normal;
        public Collider collider;
    }
}
