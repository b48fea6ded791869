// Stand-in for the game (RoR2.Skills.DrifterTrackingSkillDef): a targeted Drifter skill that needs minimumJunkCost junk.
using System.Runtime.CompilerServices;

namespace RoR2.Skills
{
    public class DrifterTrackingSkillDef : SkillDef
    {
        public float minimumJunkCost;

        /// <summary>Whether the slot's body holds minimumJunkCost junk.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasRequiredJunk(GenericSkill skillSlot)
        {
            JunkController junk = skillSlot != null ? skillSlot.GetComponent<JunkController>() : null;
            return (junk != null ? junk.CurrentJunk : 0) >= minimumJunkCost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && HasRequiredJunk(skillSlot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExecute(GenericSkill skillSlot) => base.OnExecute(skillSlot);
    }
}
