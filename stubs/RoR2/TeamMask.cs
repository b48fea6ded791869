// Stand-in for the game (RoR2.TeamMask): a set of teams, one bit per TeamIndex.
namespace RoR2
{
    public struct TeamMask
    {
        public byte a;

        public static TeamMask allButNeutral
        {
            get
            {
                TeamMask mask = default(TeamMask);
                mask.a = byte.MaxValue;
                mask.RemoveTeam(TeamIndex.Neutral);
                return mask;
            }
        }

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;

        /// <summary>Every team but the given one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = default(TeamMask);
            mask.a = byte.MaxValue;
            mask.RemoveTeam(teamIndex);
            return mask;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0) a &= (byte)~(1 << (int)teamIndex);
        }
    }
}
