// Stand-in for the game (EntityStates.FalseSon.LunarStake): the alternate M2.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class LunarStake : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
