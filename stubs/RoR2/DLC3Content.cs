// Stand-in for the game (RoR2.DLC3Content): the expansion's content by name. Each item here is an
// ItemDef named after its field, put into the ItemCatalog when first used.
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
    }
}
