// Stand-in for the game (RoR2.DamageColorIndex).
using UnityEngine;

namespace RoR2
{
    public enum DamageColorIndex
    {
        Default = 0,
        Item,
        Void,
        WeakPoint,
    }
}
