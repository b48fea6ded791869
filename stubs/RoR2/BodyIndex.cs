// Stand-in for the game (RoR2.BodyIndex).
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1,
    }
}
