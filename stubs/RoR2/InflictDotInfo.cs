// Stand-in for the game (RoR2.InflictDotInfo): what DotController.InflictDot puts on whom.
using UnityEngine;

namespace RoR2
{
    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public float? totalDamage;
    }
}
