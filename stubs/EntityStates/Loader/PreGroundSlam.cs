// Stand-in for the game (EntityStates.Loader.PreGroundSlam): the Thunderslam's leap before the fall.
using System.Runtime.CompilerServices;

namespace EntityStates.Loader
{
    public class PreGroundSlam : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
