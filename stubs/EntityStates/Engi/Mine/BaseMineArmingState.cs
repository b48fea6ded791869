// Stand-in for the game (EntityStates.Engi.Mine.BaseMineArmingState): a mine's arming level, with
// the damage scale and trigger radius it gives the mine.
namespace EntityStates.Engi.Mine
{
    public class BaseMineArmingState : BaseState
    {
        public float damageScale;
        public float triggerRadius;

        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
