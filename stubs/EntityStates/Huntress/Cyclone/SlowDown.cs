// Stand-in for the game (EntityStates.Huntress.Cyclone.SlowDown): the Laser Cyclone slowing down.
namespace EntityStates.Huntress.Cyclone
{
    public class SlowDown : BaseCycloneState
    {
        public static float duration;
        public bool hasImpacted;
    }
}
