// Stand-in for the game (RoR2.BullseyeSearch): finds live hurtboxes of the teams in teamMaskFilter
// within maxDistanceFilter of searchOrigin, nearest first when sortMode is Distance.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// filterByLoS and searchDirection are ignored here, and only Distance sorts; the game's search
    /// also checks line of sight and sorts by angle.
    /// </summary>
    public class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
            Angle,
            DistanceAndAngle,
        }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public TeamMask teamMaskFilter = TeamMask.allButNeutral;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        public float maxDistanceFilter = float.PositiveInfinity;

        private List<HurtBox> _candidates = new List<HurtBox>();

        public void RefreshCandidates()
        {
            IEnumerable<HurtBox> found = Object.FindObjectsOfType<HurtBox>()
                .Where(h => h.gameObject.activeInHierarchy && teamMaskFilter.HasTeam(h.teamIndex)
                    && Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter);
            if (sortMode == SortMode.Distance) found = found.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin));
            _candidates = found.ToList();
        }

        public IEnumerable<HurtBox> GetResults() => _candidates;
    }
}
