// Stand-in for the game engine (UnityEngine.Physics): physics queries. The stand-in world has no
// colliders, so a line between two points is never blocked.
namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>The live colliders whose object stands within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return System.Array.FindAll(Object.FindObjectsOfType<Collider>(), c => (c.transform.position - position).magnitude <= radius);
        }

        public static void SyncTransforms()
        {
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }
}
