// Stand-in for the game (EntityStates.Merc.Uppercut): the Rising Thunder state and its damage coefficient.
namespace EntityStates.Merc
{
    public class Uppercut : BaseState
    {
        public static float baseDamageCoefficient;
    }
}
