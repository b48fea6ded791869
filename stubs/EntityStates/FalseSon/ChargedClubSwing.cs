// Stand-in for the game (EntityStates.FalseSon.ChargedClubSwing): the charged slam; on enter the
// authority detonates a blast from the blast* statics.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.FalseSon
{
    public class ChargedClubSwing : BaseState
    {
        public static float blastDamageCoefficient;
        public static float blastRadius;
        public static float blastForce;
        public static Vector3 blastBonusForce;
        public static float blastProcCoefficient;
        public static float blastVFXScaleMultiplier;
        public static GameObject blastImpactEffectPrefab;
        public static GameObject blastEffectPrefab;

        public float charge;
        public bool chargeMetMinimumHold;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) DetonateAuthority();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BlastAttack.Result DetonateAuthority()
        {
            return new BlastAttack
            {
                attacker = gameObject,
                teamIndex = characterBody != null && characterBody.teamComponent != null ? characterBody.teamComponent.teamIndex : TeamIndex.None,
                position = characterBody != null ? characterBody.corePosition : Vector3.zero,
                radius = blastRadius,
                baseDamage = damageStat * blastDamageCoefficient,
                baseForce = blastForce,
                bonusForce = blastBonusForce,
                procCoefficient = blastProcCoefficient,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
        }
    }
}
