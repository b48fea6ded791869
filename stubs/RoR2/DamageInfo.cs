// Stand-in for the game (RoR2.DamageInfo): one hit's damage and where it came from.
using UnityEngine;

namespace RoR2
{
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public bool rejected;
        public bool delayedDamageSecondHalf;
        public bool firstHitOfDelayedDamageSecondHalf;
        public HurtBox inflictedHurtbox;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }
}
