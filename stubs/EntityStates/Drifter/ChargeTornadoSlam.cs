// Stand-in for the game (EntityStates.Drifter.ChargeTornadoSlam): the wind-up before the tornado slam.
using System.Runtime.CompilerServices;

namespace EntityStates.Drifter
{
    public class ChargeTornadoSlam : BaseState
    {
        public float baseDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
