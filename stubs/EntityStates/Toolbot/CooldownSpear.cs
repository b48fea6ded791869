// Stand-in for the game (EntityStates.Toolbot.CooldownSpear): the Rebar Puncher's recovery after a
// shot, lasting baseDuration / attack speed.
using System.Runtime.CompilerServices;

namespace EntityStates.Toolbot
{
    public class CooldownSpear : BaseState
    {
        public float baseDuration;
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }
    }
}
