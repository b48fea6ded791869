// Stand-in for the game (RoR2.DLC3Content): the expansion's content by name. Each item here is an
// ItemDef named after its field, put into the ItemCatalog when first used (each buff a stacking
// BuffDef in the BuffCatalog).
using UnityEngine;

namespace RoR2
{
    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef DroneUpgradeHidden = Def(nameof(DroneUpgradeHidden));

            private static ItemDef Def(string name)
            {
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                def.hidden = true;
                return ItemCatalog.Register(def);
            }
        }

        public static class Buffs
        {
            public static BuffDef JumpDamageStrikeCharge = Stacking(nameof(JumpDamageStrikeCharge));

            private static BuffDef Stacking(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = true;
                return BuffCatalog.Register(def);
            }
        }
    }
}
