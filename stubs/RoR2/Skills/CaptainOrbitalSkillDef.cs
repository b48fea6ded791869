// Stand-in for the game (RoR2.Skills.CaptainOrbitalSkillDef): an orbital skill, available only on
// stages that do not block orbital skills.
using System.Runtime.CompilerServices;

namespace RoR2.Skills
{
    public class CaptainOrbitalSkillDef : SkillDef
    {
        public bool isAvailable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => SceneCatalog.mostRecentSceneDef == null || !SceneCatalog.mostRecentSceneDef.blockOrbitalSkills;
        }
    }
}
