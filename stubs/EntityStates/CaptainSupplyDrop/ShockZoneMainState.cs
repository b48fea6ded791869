// Stand-in for the game (EntityStates.CaptainSupplyDrop.ShockZoneMainState): the shock beacon's main
// state, shocking shockFrequency times a second.
using System.Runtime.CompilerServices;

namespace EntityStates.CaptainSupplyDrop
{
    public class ShockZoneMainState : BaseCaptainSupplyDropState
    {
        public static float shockFrequency = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }
    }
}
