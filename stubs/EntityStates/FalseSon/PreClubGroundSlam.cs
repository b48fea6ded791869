// Stand-in for the game (EntityStates.FalseSon.PreClubGroundSlam): the slam released in the air
// first hops up (Y velocity 8, the code's own example) before falling.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class PreClubGroundSlam : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor != null) characterMotor.velocity.y = 8f;
        }
    }
}
