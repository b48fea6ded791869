// Stand-in for the game (EntityStates.Engi.EngiBubbleShield.Deployed): the bubble shield standing
// on the ground.
namespace EntityStates.Engi.EngiBubbleShield
{
    public class Deployed : EntityState
    {
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
