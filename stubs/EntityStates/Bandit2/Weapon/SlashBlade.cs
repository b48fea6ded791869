// Stand-in for the game (EntityStates.Bandit2.Weapon.SlashBlade): the Serrated Dagger slash, a
// melee swing; the authority sets up its OverlapAttack in AuthorityModifyOverlapAttack.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Bandit2.Weapon
{
    public class SlashBlade : BasicMeleeAttack
    {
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
        }
    }
}
