// Stand-in for the game (RoR2.Projectile.ProjectileImpactExplosion): a projectile that explodes on
// impact; OnProjectileImpact is called with what it hit.
using System.Runtime.CompilerServices;

namespace RoR2.Projectile
{
    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        public float lifetime;
        protected float stopwatch;
        public bool impactOnWorld = true;
        public bool destroyOnWorld;
        public bool destroyOnEnemy = true;
        public bool detonateOnEnemy = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
