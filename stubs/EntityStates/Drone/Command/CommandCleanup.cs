// Stand-in for the game (EntityStates.Drone.Command.CommandCleanup): a commanded drone's state with
// its own tierDamageMultiplier, 1 + 0.25 per droneTier, set on OnEnter.
using System.Runtime.CompilerServices;

namespace EntityStates.Drone.Command
{
    public class CommandCleanup : BaseState
    {
        public int droneTier;
        public float tierDamageMultiplier = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            tierDamageMultiplier = 1f + 0.25f * droneTier;
        }
    }
}
