// Stand-in for the game (RoR2.JunkContent): leftover content by name. Each buff here is a BuffDef
// named after its field, put into the BuffCatalog when first used.
using UnityEngine;

namespace RoR2
{
    public static class JunkContent
    {
        public static class Buffs
        {
            public static BuffDef IgnoreFallDamage = Def(nameof(IgnoreFallDamage));

            private static BuffDef Def(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return BuffCatalog.Register(def);
            }
        }
    }
}
