// Stand-in for the game (RoR2.Skills.DrifterSkillDef): a Drifter skill that needs minimumJunkCost junk.
using System.Runtime.CompilerServices;

namespace RoR2.Skills
{
    public class DrifterSkillDef : SkillDef
    {
        public float minimumJunkCost;
        public bool requireJunkForActivation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExecute(GenericSkill skillSlot) => base.OnExecute(skillSlot);
    }
}
