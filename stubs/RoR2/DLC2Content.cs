// Stand-in for the game (RoR2.DLC2Content): the expansion's content by name. Each buff here is a
// BuffDef named after its field, put into the BuffCatalog when first used.
using UnityEngine;

namespace RoR2
{
    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef EnergizedCore = Def(nameof(EnergizedCore));
            public static BuffDef Frost = Stacking(Def(nameof(Frost)));
            public static BuffDef TinkerJitter = Def(nameof(TinkerJitter));
            public static BuffDef SojournVehicle = Def(nameof(SojournVehicle));

            private static BuffDef Stacking(BuffDef def)
            {
                def.canStack = true;
                return def;
            }

            private static BuffDef Def(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return BuffCatalog.Register(def);
            }
        }
    }
}
