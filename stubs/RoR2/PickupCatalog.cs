// Stand-in for the game (RoR2.PickupCatalog): one pickup per item of the ItemCatalog, numbered as the item.
using System.Collections.Generic;

namespace RoR2
{
    public static class PickupCatalog
    {
        private static readonly Dictionary<ItemIndex, PickupDef> Defs = new Dictionary<ItemIndex, PickupDef>();

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) != null ? new PickupIndex((int)itemIndex) : PickupIndex.none;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            ItemIndex itemIndex = (ItemIndex)pickupIndex.value;
            if (ItemCatalog.GetItemDef(itemIndex) == null) return null;
            if (!Defs.TryGetValue(itemIndex, out PickupDef def)) Defs[itemIndex] = def = new PickupDef { pickupIndex = pickupIndex, itemIndex = itemIndex };
            return def;
        }

        /// <summary>The pickup of the scrap item ("Scrap..." by name) of that tier.</summary>
        public static PickupIndex FindScrapIndexForItemTier(ItemTier tier)
        {
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (def.tier == tier && def.name.StartsWith("Scrap")) return FindPickupIndex(def.itemIndex);
            }
            return PickupIndex.none;
        }
    }
}
