// Stand-in for the game (RoR2.RoR2Content): the base game's content by name. Each buff here is
// a BuffDef named after its field, put into the BuffCatalog when first used.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Each def here is made by a static initializer and carries only its name, plus canStack for
    /// BanditSkull and PermanentCurse, while the game's defs are loaded assets with all their
    /// settings.
    /// </summary>
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef FlatHealth = Def(nameof(FlatHealth));
            public static ItemDef Crowbar = Def(nameof(Crowbar));
            public static ItemDef NearbyDamageBonus = Def(nameof(NearbyDamageBonus));
            public static ItemDef BossDamageBonus = Def(nameof(BossDamageBonus));

            private static ItemDef Def(string name)
            {
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                return ItemCatalog.Register(def);
            }
        }

        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = Def(nameof(HiddenInvincibility));
            public static BuffDef MercExpose = Def(nameof(MercExpose));
            public static BuffDef Pulverized = Def(nameof(Pulverized));
            public static BuffDef Cripple = Def(nameof(Cripple));
            public static BuffDef WarCryBuff = Def(nameof(WarCryBuff));

            public static BuffDef Cloak = Def(nameof(Cloak));
            public static BuffDef CloakSpeed = Def(nameof(CloakSpeed));
            public static BuffDef SmallArmorBoost = Def(nameof(SmallArmorBoost));
            public static BuffDef ArmorBoost = Def(nameof(ArmorBoost));
            public static BuffDef BanditSkull = Stacking(Def(nameof(BanditSkull)));
            public static BuffDef Weak = Def(nameof(Weak));
            public static BuffDef Entangle = Def(nameof(Entangle));
            public static BuffDef Fruiting = Def(nameof(Fruiting));
            public static BuffDef PermanentCurse = Stacking(Def(nameof(PermanentCurse)));
            public static BuffDef Immune = Def(nameof(Immune));
            public static BuffDef DeathMark = Def(nameof(DeathMark));

            private static BuffDef Def(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return BuffCatalog.Register(def);
            }

            private static BuffDef Stacking(BuffDef def)
            {
                def.canStack = true;
                return def;
            }
        }
    }
}
