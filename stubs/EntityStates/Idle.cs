// Stand-in for the game (EntityStates.Idle): a machine's do-nothing state.
namespace EntityStates
{
    public class Idle : EntityState
    {
    }
}
