// Stand-in for the game (RoR2.PullNearby): on start (pullOnStart) it gathers the bodies within
// pullRadius, at most maximumPullCount, into victimBodyList.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PullNearby : MonoBehaviour
    {
        public float pullRadius;
        public float pullDuration;
        public AnimationCurve pullStrengthCurve;
        public bool pullOnStart;
        public int maximumPullCount = int.MaxValue;
        private List<CharacterBody> victimBodyList = new List<CharacterBody>();
        private bool pulling;

        private void Start()
        {
            if (pullOnStart) InitializePull();
        }

        /// <summary>
        /// Only gathers bodies here, with nothing that moves them, while the game also pulls them
        /// in over pullDuration, scaled by pullStrengthCurve.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializePull()
        {
            if (pulling) return;
            pulling = true;
            victimBodyList.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (victimBodyList.Count >= maximumPullCount) break;
                if (body != null && Vector3.Distance(body.corePosition, transform.position) <= pullRadius) victimBodyList.Add(body);
            }
        }
    }
}
