// Stand-in for the game (EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState): the stuck
// grenade's explosion: on enter it blasts blastRadius around itself for its projectile's damage x
// damageCoefficient.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;

namespace EntityStates.Commando.StickyGrenade
{
    public class StickyGrenadeExplodeState : BaseState
    {
        public static float damageCoefficient;
        public static float blastRadius;

        private ProjectileDamage projectileDamage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            projectileDamage = gameObject.GetComponent<ProjectileDamage>();
            Fire();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Fire()
        {
            if (projectileDamage == null) return;
            ProjectileController controller = projectileController;
            new BlastAttack
            {
                attacker = controller != null ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = controller != null ? TeamComponent.GetObjectTeam(controller.owner) : TeamIndex.None,
                position = transform.position,
                radius = blastRadius,
                baseDamage = projectileDamage.damage * damageCoefficient,
                crit = projectileDamage.crit,
            }.Fire();
        }
    }
}
