// Stand-in for the game (EntityStates.Toolbot.FireSpear): the Rebar Puncher's shot, lasting
// baseDuration / attack speed.
using System.Runtime.CompilerServices;

namespace EntityStates.Toolbot
{
    public class FireSpear : BaseState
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
