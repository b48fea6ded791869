// Stand-in for the game (RoR2.TeamIndex): the teams.
namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
    }
}
