// Stand-in for the game (EntityStates.FalseSon.LaserFatherBurstPrep): the burst's wind-up; entering
// gives the secondary (Lunar Spikes) a stock back.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class LaserFatherBurstPrep : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody != null && characterBody.skillLocator != null && characterBody.skillLocator.secondary != null)
            {
                characterBody.skillLocator.secondary.AddStocksSimulated(1);
            }
        }
    }
}
