// Stand-in for the game (EntityStates.DroneTech.Vault): the jump off the drone; OnEnter gives the
// body exitVerticalVelocity upwards (10, the code's own example value).
using System.Runtime.CompilerServices;

namespace EntityStates.DroneTech
{
    public class Vault : BaseState
    {
        public static float exitVerticalVelocity = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor != null) characterMotor.velocity.y = exitVerticalVelocity;
        }
    }
}
