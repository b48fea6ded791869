// Stand-in for the game (EntityStates.Huntress.Cyclone.BaseCycloneState): a state of the Huntress's
// Laser Cyclone; a hit pauses it for hitPauseDuration.
using System.Runtime.CompilerServices;

namespace EntityStates.Huntress.Cyclone
{
    public class BaseCycloneState : BaseState
    {
        public static float hitPauseDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnHitAuthority()
        {
        }
    }
}
