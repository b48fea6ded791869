// Stand-in for the game (EntityStates.Merc.EvisDash): Eviscerate's opening dash and its hit radius.
namespace EntityStates.Merc
{
    public class EvisDash : BaseState
    {
        public static float overlapSphereRadius;
    }
}
