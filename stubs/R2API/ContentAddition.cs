// Replacement for a modding library (R2API.ContentAddition): adds content made by a mod to the
// game's catalogs (a SkillDef goes into the SkillCatalog).
using RoR2.Skills;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddSkillDef(SkillDef skillDef)
        {
            SkillCatalog.Register(skillDef);
            return true;
        }

        public static bool AddSkillFamily(SkillFamily skillFamily) => skillFamily != null;

        public static bool AddBuffDef(RoR2.BuffDef buffDef)
        {
            RoR2.BuffCatalog.Register(buffDef);
            return true;
        }
    }
}
