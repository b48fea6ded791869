// Stand-in for the game (RoR2.SkillLocator): a body's four skill slots and its passive.
using UnityEngine;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        /// <summary>
        /// Awake is empty in this stub, whereas the game's SkillLocator collects its GenericSkill
        /// components there; this stub's allSkills instead calls GetComponents on every read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        /// <summary>Resets every skill slot (each GenericSkill.Reset).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ResetSkills()
        {
            foreach (GenericSkill skill in allSkills) skill.Reset();
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (skillComponent == null) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        /// <summary>The body's GenericSkill at that place among its components, or null.</summary>
        public GenericSkill GetSkillAtIndex(int index)
        {
            GenericSkill[] skills = allSkills;
            return index >= 0 && index < skills.Length ? skills[index] : null;
        }
    }
}
