// Stand-in for the game engine (UnityEngine.Physics): physics queries. The stand-in world has no
// colliders' shapes beyond their bounds: a ray or sphere cast hits a live collider's bounds, and a
// line between two points is never blocked.
namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>The live colliders whose object stands within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return System.Array.FindAll(Object.FindObjectsOfType<Collider>(), c => (c.transform.position - position).magnitude <= radius);
        }

        /// <summary>The nearest live collider, on a layer of layerMask, whose bounds the ray passes through within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return SphereCast(ray, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>As Raycast, for a sphere of that radius moved along the ray.</summary>
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool hit = false;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Bounds b = collider.bounds;
                Vector3 grow = Vector3.one * radius;
                if (!RayHitsBox(ray, b.center - b.extents - grow, b.center + b.extents + grow, out float distance)) continue;
                if (distance > maxDistance || (hit && distance >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { collider = collider, distance = distance, point = ray.origin + ray.direction * distance };
            }
            return hit;
        }

        private static bool RayHitsBox(Ray ray, Vector3 min, Vector3 max, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = System.Math.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, System.Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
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
