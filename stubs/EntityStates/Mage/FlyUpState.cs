// Stand-in for the game (EntityStates.Mage.FlyUpState): the flight up that a skill starts.
using System.Runtime.CompilerServices;

namespace EntityStates.Mage
{
    public class FlyUpState : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
