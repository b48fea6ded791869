// Stand-in for the game (RoR2.DLC1Content): the first expansion's content by name. Each def here is
// named after its field and put into its catalog when first used.
using UnityEngine;

namespace RoR2
{
    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef FragileDamageBonus = Def(nameof(FragileDamageBonus));
            public static ItemDef MoreMissile = Def(nameof(MoreMissile));

            private static ItemDef Def(string name)
            {
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                return ItemCatalog.Register(def);
            }
        }

        public static class Buffs
        {
            public static BuffDef VoidSurvivorCorruptMode = Def(nameof(VoidSurvivorCorruptMode));

            private static BuffDef Def(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return BuffCatalog.Register(def);
            }
        }
    }
}
