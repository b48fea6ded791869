// Stand-in for the game (EntityStates.JunkCube.Launched): a junk cube flying after it was hit.
using System.Runtime.CompilerServices;

namespace EntityStates.JunkCube
{
    public class Launched : BaseState
    {
        public bool isTornadoLaunch;
        public bool isFreefall;
        public float searchDistance;
        public float searchAngle;
        public float launchHSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
