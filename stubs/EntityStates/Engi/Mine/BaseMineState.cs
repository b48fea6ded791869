// Stand-in for the game (EntityStates.Engi.Mine.BaseMineState): a state of a pressure mine; the
// mine's arming machine is held beside its main machine.
using RoR2;

namespace EntityStates.Engi.Mine
{
    public class BaseMineState : BaseState
    {
        public EntityStateMachine armingStateMachine { get; set; }
    }
}
