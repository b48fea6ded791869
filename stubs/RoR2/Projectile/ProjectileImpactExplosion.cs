// Stand-in for the game (RoR2.Projectile.ProjectileImpactExplosion): a projectile that explodes on
// impact; OnProjectileImpact is called with what it hit.
using System.Runtime.CompilerServices;

namespace RoR2.Projectile
{
    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
