// Stand-in for the game (RoR2.Projectile.ProjectileDirectionalTargetFinder): how a projectile looks
// for a target in a cone ahead of it.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
        public float lookRange;
        public float lookCone;
        public float targetSearchInterval;
        public bool onlySearchIfNoTarget;
        public bool allowTargetLoss;
        public bool testLoS;
        public bool ignoreAir;
        public BullseyeSearch.SortMode sortMode;
    }
}
