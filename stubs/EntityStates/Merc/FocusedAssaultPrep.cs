// Stand-in for the game (EntityStates.Merc.FocusedAssaultPrep): the wind-up before Focused Assault's dash.
namespace EntityStates.Merc
{
    public class FocusedAssaultPrep : BaseState
    {
    }
}
