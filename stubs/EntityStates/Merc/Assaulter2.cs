// Stand-in for the game (EntityStates.Merc.Assaulter2): one Blinding Assault dash. Its attack's damage
// comes from damageCoefficient; hitResults holds what the last melee check hit; grantAnotherDash
// allows the next dash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Merc
{
    public class Assaulter2 : BaseState
    {
        public float damageCoefficient;
        public bool grantAnotherDash;
        public List<HurtBox> hitResults = new List<HurtBox>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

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
    }
}
