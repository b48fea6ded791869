// Stand-in for the game (RoR2.Projectile.ProjectileSphereTargetFinder): a projectile's search for a
// target within lookRange.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSphereTargetFinder : MonoBehaviour
    {
        public float lookRange;
    }
}
