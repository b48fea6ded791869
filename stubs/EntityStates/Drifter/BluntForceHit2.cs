// Stand-in for the game (EntityStates.Drifter.BluntForceHit2): the primary's second swing.
namespace EntityStates.Drifter
{
    public class BluntForceHit2 : BluntForceBase
    {
    }
}
