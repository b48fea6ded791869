// Stand-in for the game (RoR2.HullClassification): a body's size class.
namespace RoR2
{
    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen,
    }
}
