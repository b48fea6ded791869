// Stand-in for the game (RoR2.SphereSearch): finds the live HurtBoxes within radius of origin.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private readonly List<HurtBox> _candidates = new List<HurtBox>();

        /// <summary>
        /// Ignores mask and queryTriggerInteraction and measures to each HurtBox's transform,
        /// unlike the game, which queries physics colliders with the layer mask.
        /// </summary>
        public SphereSearch RefreshCandidates()
        {
            _candidates.Clear();
            foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
            {
                if ((hurtBox.transform.position - origin).sqrMagnitude <= radius * radius) _candidates.Add(hurtBox);
            }
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask mask)
        {
            _candidates.RemoveAll(h => !mask.HasTeam(h.teamIndex));
            return this;
        }

        public SphereSearch ClearCandidates()
        {
            _candidates.Clear();
            return this;
        }

        public SphereSearch GetHurtBoxes(List<HurtBox> dest)
        {
            dest.AddRange(_candidates);
            return this;
        }
    }
}
