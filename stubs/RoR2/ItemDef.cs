// Stand-in for the game (RoR2.ItemDef): an item's data asset.
using UnityEngine;

namespace RoR2
{
    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = new ItemTag[0];
        public Sprite pickupIconSprite;

        public bool ContainsTag(ItemTag tag) => tags != null && System.Array.IndexOf(tags, tag) >= 0;
    }
}
