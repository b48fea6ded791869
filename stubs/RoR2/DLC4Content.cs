// Stand-in for the game (RoR2.DLC4Content): content of one expansion that the code names.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The defs are created and registered when the class is first used here, not loaded from the
    /// game's assets.
    /// </summary>
    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef StealBackHealth = Def(nameof(StealBackHealth));

            private static ItemDef Def(string name)
            {
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                return ItemCatalog.Register(def);
            }
        }

        public static class Buffs
        {
            public static BuffDef AcoStealBackHealthBuff = Def(nameof(AcoStealBackHealthBuff));

            private static BuffDef Def(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return BuffCatalog.Register(def);
            }
        }
    }
}
