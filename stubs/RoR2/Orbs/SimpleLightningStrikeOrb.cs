// Stand-in for the game (RoR2.Orbs.SimpleLightningStrikeOrb): a lightning strike on its target.
using UnityEngine;

namespace RoR2.Orbs
{
    public class SimpleLightningStrikeOrb : Orb
    {
        public GameObject attacker;
        public float damageValue;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }
}
