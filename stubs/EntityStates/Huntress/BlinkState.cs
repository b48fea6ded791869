// Stand-in for the game (EntityStates.Huntress.BlinkState): the Huntress's Blink; she moves at
// speedCoefficient for duration seconds.
using System.Runtime.CompilerServices;

namespace EntityStates.Huntress
{
    public class BlinkState : BaseState
    {
        public float speedCoefficient;
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
