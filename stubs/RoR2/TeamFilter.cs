// Stand-in for the game (RoR2.TeamFilter): the team an object (a projectile, a ward, a beacon) is on.
using UnityEngine;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
