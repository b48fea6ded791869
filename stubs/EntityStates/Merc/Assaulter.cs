// Stand-in for the game (EntityStates.Merc.Assaulter): the older dash state and its damage coefficient.
namespace EntityStates.Merc
{
    public class Assaulter : BaseState
    {
        public static float damageCoefficient;
    }
}
