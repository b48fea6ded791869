// Stand-in for the game (RoR2.Skills.SkillFamily): the choices (variants) of one skill slot.
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];

        public uint defaultVariantIndex;
    }
}
