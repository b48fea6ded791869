// Stand-in for the game (EntityStates.Engi.Mine.MineArmingFull): the fully charged arming level.
namespace EntityStates.Engi.Mine
{
    public class MineArmingFull : BaseMineArmingState
    {
    }
}
