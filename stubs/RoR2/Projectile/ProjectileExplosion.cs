// Stand-in for the game (RoR2.Projectile.ProjectileExplosion): a projectile's explosion.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileExplosion : MonoBehaviour
    {
        public ProjectileController projectileController;
        public ProjectileDamage projectileDamage;
        public float blastRadius;
        public float blastDamageCoefficient = 1f;
        public bool alive = true;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DetonateServer()
        {
        }

        /// <summary>Explodes without destroying the projectile.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DetonateNoDestroy()
        {
            DetonateServer();
        }
    }
}
