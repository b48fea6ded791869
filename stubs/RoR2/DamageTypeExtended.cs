// Stand-in for the game (RoR2.DamageTypeExtended): more flags on a hit. SojournVehicleDamage is
// 1 << 27, Electrical 8192 and HauntOnHit 1 << 12 as the code names them; 1 << 20 stays free (the code uses it as its own marker).
using System;

namespace RoR2
{
    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0,
        Electrical = 1ul << 13,
        HauntOnHit = 1ul << 12,
        SojournVehicleDamage = 1ul << 27,
    }
}
