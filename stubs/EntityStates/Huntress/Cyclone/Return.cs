// Stand-in for the game (EntityStates.Huntress.Cyclone.Return): the Laser Cyclone coming back.
namespace EntityStates.Huntress.Cyclone
{
    public class Return : BaseCycloneState
    {
    }
}
