// Stand-in for the game (RoR2.TeamComponent): which team a body is on.
using UnityEngine;

namespace RoR2
{
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;

        /// <summary>
        /// Gives None for a null object or one without a TeamComponent.
        /// </summary>
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject != null ? gameObject.GetComponent<TeamComponent>() : null;
            return team != null ? team.teamIndex : TeamIndex.None;
        }

        /// <summary>
        /// Builds a fresh list by scene scan, while the game keeps per-team lists.
        /// </summary>
        public static System.Collections.ObjectModel.ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(FindObjectsOfType<TeamComponent>(), t => t.teamIndex == teamIndex)).AsReadOnly();
        }
    }
}
