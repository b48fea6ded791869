// Stand-in for the game (RoR2.DamageSource): which skill slot a hit came from.
using System;

namespace RoR2
{
    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
    }
}
