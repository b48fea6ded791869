// Stand-in for the game (EntityStates.Loader.GroundSlam): the Thunderslam's fall until it lands.
using System.Runtime.CompilerServices;

namespace EntityStates.Loader
{
    public class GroundSlam : BaseState
    {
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
