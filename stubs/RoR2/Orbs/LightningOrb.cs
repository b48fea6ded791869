// Stand-in for the game (RoR2.Orbs.LightningOrb): a lightning hit that bounces to the nearest enemy
// within range that it has not hit yet (bouncedObjects).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Orbs
{
    public class LightningOrb : Orb
    {
        public enum LightningType
        {
            Ukulele,
            MageLightning,
        }

        public float damageValue;
        public bool isCrit;
        public TeamIndex teamIndex;
        public GameObject attacker;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public LightningType lightningType;
        public DamageColorIndex damageColorIndex;
        public float range;
        public float damageCoefficientPerBounce = 1f;

        public HurtBox PickNextTarget(Vector3 position)
        {
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = position;
            search.teamMaskFilter = TeamMask.allButNeutral;
            search.teamMaskFilter.RemoveTeam(teamIndex);
            search.filterByLoS = false;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = range;
            search.RefreshCandidates();
            HurtBox next = search.GetResults().FirstOrDefault(h => bouncedObjects == null || !bouncedObjects.Contains(h.healthComponent));
            if (next != null && bouncedObjects != null) bouncedObjects.Add(next.healthComponent);
            return next;
        }

        /// <summary>
        /// Does nothing here, while in the game it damages the target and, with bounces left, sends
        /// a new orb on to the next target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnArrival()
        {
        }
    }
}
