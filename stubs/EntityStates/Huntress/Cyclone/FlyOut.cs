// Stand-in for the game (EntityStates.Huntress.Cyclone.FlyOut): the Laser Cyclone flying out.
namespace EntityStates.Huntress.Cyclone
{
    public class FlyOut : BaseCycloneState
    {
        public bool hasImpacted;
    }
}
