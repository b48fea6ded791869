// Stand-in for the game (EntityStates.CaptainSupplyDrop.HackingInProgressState): the hacking
// beacon's hacking state, charging through its energyComponent.
using System.Runtime.CompilerServices;

namespace EntityStates.CaptainSupplyDrop
{
    public class HackingInProgressState : BaseCaptainSupplyDropState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
