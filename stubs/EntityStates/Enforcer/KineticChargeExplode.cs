// Stand-in for the game (EntityStates.Enforcer.KineticChargeExplode): the kinetic shield's end
// explosion. Its step fires a blast around the body dealing the shield and barrier held × damageGrowth,
// of damage type DamageTypeCombo.GenericSecondary.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Enforcer
{
    public class KineticChargeExplode : BaseState
    {
        public static float damageGrowth = 1f;
        public float radius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody == null || healthComponent == null) return;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(gameObject),
                position = characterBody.corePosition,
                radius = radius,
                baseDamage = (healthComponent.shield + healthComponent.barrier) * damageGrowth,
                damageType = DamageTypeCombo.GenericSecondary,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
        }
    }
}
