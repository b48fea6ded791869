// Stand-in for the game (RoR2.ElusiveAntlersPickup): a shard pickup tied to its owner.
using UnityEngine;

namespace RoR2
{
    public class ElusiveAntlersPickup : MonoBehaviour
    {
        public CharacterBody ownerBody;
        public float baseBarrierAmount;
        public float additionalBarrierAmountPerAdditionalItemStack;
        public float shardPickupBuffTimeSeconds;
        public float despawnMinAge;
        public float maxDistanceFromOwner;
    }
}
