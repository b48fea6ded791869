// Stand-in for the game (EntityStates.Drifter.BluntForceHit3): the primary's third hit, the slam.
using System.Runtime.CompilerServices;

namespace EntityStates.Drifter
{
    public class BluntForceHit3 : BluntForceBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
