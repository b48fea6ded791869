// Stand-in for the game (EntityStates.Croco.BaseLeap): a leap that detonates a blast where it lands.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Croco
{
    public class BaseLeap : BaseState
    {
        public static float blastRadius;
        public static string landingSound;

        public float blastDamageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }

        /// <summary>The landing blast: blastDamageCoefficient × damage, within blastRadius of the feet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BlastAttack.Result DetonateAuthority()
        {
            return new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = characterBody.teamComponent != null ? characterBody.teamComponent.teamIndex : TeamIndex.None,
                baseDamage = damageStat * blastDamageCoefficient,
                position = characterBody.footPosition,
                radius = blastRadius,
            }.Fire();
        }
    }
}
