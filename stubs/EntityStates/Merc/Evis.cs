// Stand-in for the game (EntityStates.Merc.Evis): Eviscerate's slashing state; maxRadius is its reach.
using System.Runtime.CompilerServices;

namespace EntityStates.Merc
{
    public class Evis : BaseState
    {
        public static float maxRadius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
