// Stand-in for the game (EntityStates.Merc.FocusedAssaultDash): the Focused Assault dash. Its attack's
// damage comes from damageCoefficient; HandleHit deals the delayed slash to a hit target.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Merc
{
    /// <summary>
    /// HandleHit passes damageStat times damageCoefficient straight to the hurt box's health
    /// component, OnMeleeHitAuthority is empty, and speedCoefficient is never read.
    /// </summary>
    public class FocusedAssaultDash : BasicMeleeAttack
    {
        public float damageCoefficient;
        public float speedCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        public List<HurtBox> hitResults = new List<HurtBox>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack)
        {
            overlapAttack.damage = damageStat * damageCoefficient;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMeleeHitAuthority()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleHit(HurtBox hurtBox)
        {
            hurtBox.healthComponent.TakeDamage(new DamageInfo { damage = damageStat * damageCoefficient, attacker = gameObject });
        }
    }
}
