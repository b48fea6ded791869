// Stand-in for the game (EntityStates.FalseSon.OverheadClubSwing): the plain overhead swing.
namespace EntityStates.FalseSon
{
    public class OverheadClubSwing : BaseState
    {
    }
}
