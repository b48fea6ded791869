// Stand-in for the game (RoR2.Inventory): item stacks held by a master.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> _stacks = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex itemIndex) => _stacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCount(ItemDef itemDef) => itemDef != null ? GetItemCount(itemDef.itemIndex) : 0;

        public int GetItemCountPermanent(ItemIndex itemIndex) => GetItemCount(itemIndex);

        /// <summary>
        /// Unlike the game's Inventory, which raises onInventoryChanged when stacks change, this
        /// stub's GiveItem and RemoveItem only update the stored count.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None) return;
            _stacks[itemIndex] = GetItemCount(itemIndex) + count;
        }

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef.itemIndex, count);

        public void RemoveItem(ItemIndex itemIndex, int count = 1) => _stacks[itemIndex] = Mathf.Max(0, GetItemCount(itemIndex) - count);

        public void RemoveItem(ItemDef itemDef, int count = 1) => RemoveItem(itemDef.itemIndex, count);

        private readonly Dictionary<ItemIndex, int> _tempStacks = new Dictionary<ItemIndex, int>();

        public int GetItemCountTemp(ItemIndex itemIndex) => _tempStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        /// <summary>Permanent and temporary stacks together.</summary>
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCount(itemIndex) + GetItemCountTemp(itemIndex);

        /// <summary>Stacks of every item of that tier.</summary>
        public int GetTotalItemCountOfTier(ItemTier itemTier)
        {
            int total = 0;
            foreach (KeyValuePair<ItemIndex, int> stack in _stacks)
            {
                ItemDef def = ItemCatalog.GetItemDef(stack.Key);
                if (def != null && def.tier == itemTier) total += stack.Value;
            }
            return total;
        }

        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null ? GetItemCountEffective(itemDef.itemIndex) : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItem(itemDef, count);

        public int GetTotalTempItemCount()
        {
            int total = 0;
            foreach (int count in _tempStacks.Values) total += count;
            return total;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void GiveItemTemp(ItemIndex itemIndex, float count)
        {
            if (itemIndex == ItemIndex.None) return;
            _tempStacks[itemIndex] = GetItemCountTemp(itemIndex) + (int)count;
        }
    }
}
