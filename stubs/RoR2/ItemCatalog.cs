// Stand-in for the game (RoR2.ItemCatalog): every item, by index and by name.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class ItemCatalog
    {
        private static readonly List<ItemDef> _itemDefs = new List<ItemDef>();
        private static string[] itemNames = new string[0];

        public static int itemCount => _itemDefs.Count;

        /// <summary>Whether content loading has put the items in (set by Register).</summary>
        public static ResourceAvailability availability;

        public static HG.ReadOnlyArray<ItemDef> allItemDefs => _itemDefs.ToArray();

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < _itemDefs.Count ? _itemDefs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string itemName)
        {
            int index = System.Array.IndexOf(itemNames, itemName);
            return index >= 0 ? (ItemIndex)index : ItemIndex.None;
        }

        /// <summary>What content loading does: gives the def the next index. A def that has one keeps it.</summary>
        public static ItemDef Register(ItemDef def)
        {
            if (def.itemIndex != ItemIndex.None && _itemDefs.Contains(def)) return def;
            def.itemIndex = (ItemIndex)_itemDefs.Count;
            _itemDefs.Add(def);
            itemNames = _itemDefs.ConvertAll(d => d.name).ToArray();
            availability.available = true;
            return def;
        }
    }
}
