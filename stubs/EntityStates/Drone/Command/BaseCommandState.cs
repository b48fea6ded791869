// Stand-in for the game (EntityStates.Drone.Command.BaseCommandState): a commanded drone's state;
// OnEnter sets tierDamageMultiplier to 1 + 0.25 per droneTier (the code's "原为 25%").
using System.Runtime.CompilerServices;

namespace EntityStates.Drone.Command
{
    public class BaseCommandState : BaseState
    {
        public int droneTier;

        public float tierDamageMultiplier { get; set; } = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            tierDamageMultiplier = 1f + 0.25f * droneTier;
        }
    }
}
