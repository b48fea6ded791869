// Stand-in for the game (EntityStates.Engi.Mine.Detonate): a mine going off.
namespace EntityStates.Engi.Mine
{
    public class Detonate : BaseMineState
    {
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
