// Stand-in for the game (RoR2.LayerIndex): the game's physics layers by name.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;

        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 0 };

        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 1 };

        public static readonly LayerIndex playerBody = new LayerIndex { intVal = 2 };

        public static readonly LayerIndex enemyBody = new LayerIndex { intVal = 3 };
    }
}
