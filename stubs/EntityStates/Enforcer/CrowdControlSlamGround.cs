// Stand-in for the game (EntityStates.Enforcer.CrowdControlSlamGround): the slam that deploys the
// rally beacon; DeployOnceServer is its one deploy on the server (nothing more in the stand-in).
using System.Runtime.CompilerServices;

namespace EntityStates.Enforcer
{
    public class CrowdControlSlamGround : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeployOnceServer()
        {
        }
    }
}
