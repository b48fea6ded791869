// Stand-in for the game (RoR2.Projectile.ProjectileImpactInfo): what a projectile hit.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }
}
