// Stand-in for the game (EntityStates.FalseSon.ClubSwing): the M1 swing; holding M1 past
// secondaryAltCooldownDuration readies the charged slam (ClubSwing3) as the next state.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class ClubSwing : BasicMeleeAttack
    {
        public float secondaryAltCooldownDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckReadyForSecondaryAlt()
        {
            return fixedAge >= secondaryAltCooldownDuration;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityState GetNextStateAuthority()
        {
            return CheckReadyForSecondaryAlt() ? new ClubSwing3() : null;
        }
    }
}
