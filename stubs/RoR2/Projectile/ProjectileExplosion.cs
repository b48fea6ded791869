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
        public float blastProcCoefficient = 1f;

        /// <summary>Hands a child projectile spawned by this explosion its owner.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitializeChild(GameObject newChild)
        {
            ProjectileController childController = newChild.GetComponent<ProjectileController>();
            if (childController != null && projectileController != null) childController.owner = projectileController.owner;
        }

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
