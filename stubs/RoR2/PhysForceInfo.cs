// Stand-in for the game (RoR2.PhysForceInfo): a push and its options, kept as bits of _flags
// (0x1 ignoreGroundStick, 0x2 disableAirControlUntilCollision, 0x4 massIsOne, 0x8 resetVelocity).
using UnityEngine;

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
        private int _flags;

        public bool ignoreGroundStick
        {
            get => (_flags & 0x1) != 0;
            set => _flags = value ? _flags | 0x1 : _flags & ~0x1;
        }

        public bool disableAirControlUntilCollision
        {
            get => (_flags & 0x2) != 0;
            set => _flags = value ? _flags | 0x2 : _flags & ~0x2;
        }


        public bool massIsOne
        {
            get => (_flags & 0x4) != 0;
            set => _flags = value ? _flags | 0x4 : _flags & ~0x4;
        }

        public bool resetVelocity
        {
            get => (_flags & 0x8) != 0;
            set => _flags = value ? _flags | 0x8 : _flags & ~0x8;
        }
        public static PhysForceInfo Create() => default(PhysForceInfo);
    }
}
