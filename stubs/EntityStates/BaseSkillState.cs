// Stand-in for the game (EntityStates.BaseSkillState): a state started by a skill slot.
using RoR2;

namespace EntityStates
{
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}
