// Stand-in for the game (EntityStates.FalseSon.StepBrothers): the utility dash; each tick before
// its first hit it blasts around the body (damageCoefficient × damage), and hasHit turns true on a hit.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.FalseSon
{
    public class StepBrothers : BaseState
    {
        public static float damageCoefficient = 2f;

        public bool hasHit { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (hasHit || characterBody == null) return;
            BlastAttack.Result result = new BlastAttack
            {
                attacker = gameObject,
                teamIndex = characterBody.teamComponent != null ? characterBody.teamComponent.teamIndex : TeamIndex.None,
                position = characterBody.corePosition,
                radius = 5f,
                baseDamage = damageStat * damageCoefficient,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            if (result.hitCount > 0) hasHit = true;
        }
    }
}
