// Stand-in for the game (EntityStates.Drifter.BluntForceHit1): the primary's first swing.
namespace EntityStates.Drifter
{
    public class BluntForceHit1 : BluntForceBase
    {
    }
}
