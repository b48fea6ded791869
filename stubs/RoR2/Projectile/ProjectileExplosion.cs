// Stand-in for the game (RoR2.Projectile.ProjectileExplosion): a projectile's explosion; DetonateServer
// blasts blastDamageCoefficient × the projectile's damage within blastRadius.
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
        public bool applyDot;
        public DotController.DotIndex dotIndex;

        /// <summary>Hands a child projectile spawned by this explosion its owner.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitializeChild(GameObject newChild)
        {
            ProjectileController childController = newChild.GetComponent<ProjectileController>();
            if (childController != null && projectileController != null) childController.owner = projectileController.owner;
        }

        /// <summary>
        /// Unlike the game's DetonateServer, which also spawns the explosion effect and fires child
        /// projectiles, this stub only fires the BlastAttack.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DetonateServer()
        {
            if (projectileDamage == null) return;
            GameObject owner = projectileController != null ? projectileController.owner : null;
            TeamComponent ownerTeam = owner != null ? owner.GetComponent<TeamComponent>() : null;
            new BlastAttack
            {
                attacker = owner,
                inflictor = gameObject,
                teamIndex = ownerTeam != null ? ownerTeam.teamIndex : TeamIndex.None,
                position = transform.position,
                radius = blastRadius,
                baseDamage = projectileDamage.damage * blastDamageCoefficient,
                procCoefficient = blastProcCoefficient,
                crit = projectileDamage.crit,
                damageType = projectileDamage.damageType,
            }.Fire();
        }

        /// <summary>Explodes without destroying the projectile.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DetonateNoDestroy()
        {
            DetonateServer();
        }
    }
}
