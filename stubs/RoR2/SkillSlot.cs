// Stand-in for the game (RoR2.SkillSlot): which of a body's skill slots a GenericSkill is.
namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special,
    }
}
