// Stand-in for the game (EntityStates.CaptainSupplyDrop.BaseCaptainSupplyDropState): the base state
// of a dropped beacon, with its team and energy.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.CaptainSupplyDrop
{
    public class BaseCaptainSupplyDropState : BaseState
    {
        public TeamFilter teamFilter;
        public EnergyComponent energyComponent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
