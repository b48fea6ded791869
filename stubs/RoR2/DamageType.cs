// Stand-in for the game (RoR2.DamageType): flags on a hit. Values the code names as numbers are
// kept (IgniteOnHit = 128, Freeze2s = 1 << 8, BleedOnHit = 0x400, PercentIgniteOnHit = 8192,
// ApplyMercExpose = 0x800000, SuperBleedOnCrit = 1 << 27);
// the rest are free bits.
using System;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 1,
        BypassArmor = 1u << 2,
        ResetCooldownsOnKill = 1u << 3,
        Stun1s = 1u << 5,
        IgniteOnHit = 1u << 7,
        Freeze2s = 1u << 8,
        DoT = 1u << 9,
        BleedOnHit = 1u << 10,
        SuperBleedOnCrit = 1u << 27,
        GiveSkullOnKill = 1u << 11,
        WeakPointHit = 1u << 12,
        ApplyMercExpose = 1u << 23,
        LunarRuin = 1u << 14,
        PercentIgniteOnHit = 1u << 13,
    }
}
