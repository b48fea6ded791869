// Stand-in for the game (EntityStates.Seeker.SpiritPunch): the Seeker's Spirit Punch; it lasts
// baseDuration / attack speed, then paddingBetweenAttacks more.
using System.Runtime.CompilerServices;

namespace EntityStates.Seeker
{
    public class SpiritPunch : BaseState
    {
        public float baseDuration;
        public float duration;
        public float paddingBetweenAttacks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }
    }
}
