// Stand-in for the game (RoR2.BuffDef): a buff's data asset; BuffCatalog gives it its index.
using UnityEngine;

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isDOT;
        public bool isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
    }
}
