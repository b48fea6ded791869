// Stand-in for the game (RoR2.Skills.SkillCatalog): every skill definition the game has loaded.
using System.Collections.Generic;

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        private static readonly List<SkillDef> _skillDefs = new List<SkillDef>();

        public static IEnumerable<SkillDef> allSkillDefs => _skillDefs;

        /// <summary>Whether the catalog is built (set by Init).</summary>
        public static ResourceAvailability skillsDefined;

        /// <summary>The catalog's start, once every def is in.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Init()
        {
            skillsDefined.available = true;
        }

        /// <summary>What content loading does: puts a def into the catalog.</summary>
        public static void Register(SkillDef def)
        {
            if (def != null && !_skillDefs.Contains(def)) _skillDefs.Add(def);
        }
    }
}
