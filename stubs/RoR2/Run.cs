// Stand-in for the game (RoR2.Run).
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; set; }

        /// <summary>
        /// Fixed seed 0 here, while the game seeds it from the run seed.
        /// </summary>
        public Xoroshiro128Plus runRNG = new Xoroshiro128Plus(0UL);
        public System.Collections.Generic.List<PickupIndex> availableTier1DropList = new System.Collections.Generic.List<PickupIndex>();
        public System.Collections.Generic.List<PickupIndex> availableTier2DropList = new System.Collections.Generic.List<PickupIndex>();
        public System.Collections.Generic.List<PickupIndex> availableTier3DropList = new System.Collections.Generic.List<PickupIndex>();
        public System.Collections.Generic.List<PickupIndex> availableBossDropList = new System.Collections.Generic.List<PickupIndex>();
    }
}
