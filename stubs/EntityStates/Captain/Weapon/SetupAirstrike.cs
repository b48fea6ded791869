// Stand-in for the game (EntityStates.Captain.Weapon.SetupAirstrike): the orbital-probe setup
// state; primarySkillDef is the call skill it hands out.
using RoR2.Skills;

namespace EntityStates.Captain.Weapon
{
    public class SetupAirstrike : BaseState
    {
        public static SkillDef primarySkillDef;
    }
}
