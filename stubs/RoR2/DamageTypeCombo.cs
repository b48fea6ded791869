// Stand-in for the game (RoR2.DamageTypeCombo): a hit's DamageType, DamageTypeExtended and source together.
using System;

namespace RoR2
{
    // damageTypeCombined is the first 64 bits seen whole: damageType in the low half and
    // damageTypeExtended's low half above it, so code reading either form sees the same flags.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        [System.Runtime.InteropServices.FieldOffset(0)] public DamageType damageType;
        [System.Runtime.InteropServices.FieldOffset(4)] public DamageTypeExtended damageTypeExtended;
        [System.Runtime.InteropServices.FieldOffset(12)] public DamageSource damageSource;
        [System.Runtime.InteropServices.FieldOffset(0)] public ulong damageTypeCombined;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo GenericPrimary = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);

        public static DamageTypeCombo GenericSecondary = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);

        public static implicit operator DamageTypeCombo(DamageTypeExtended type) => new DamageTypeCombo(DamageType.Generic, type, DamageSource.NoneSpecified);

        public static explicit operator DamageType(DamageTypeCombo combo) => combo.damageType;

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);

        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);

        public static DamageType operator &(DamageTypeCombo a, DamageType b) => a.damageType & b;

        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);

        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;

        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(damageType, damageTypeExtended, damageSource);
    }
}
