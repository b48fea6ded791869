// Stand-in for the game (EntityStates.InterruptPriority): what may interrupt a state.
namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death,
    }
}
