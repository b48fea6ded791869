// Stand-in for the game (RoR2.ItemIndex).
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1,
    }
}
