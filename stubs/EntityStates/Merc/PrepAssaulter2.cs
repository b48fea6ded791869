// Stand-in for the game (EntityStates.Merc.PrepAssaulter2): the wind-up before Blinding Assault's dashes.
namespace EntityStates.Merc
{
    public class PrepAssaulter2 : BaseState
    {
    }
}
