// Stand-in for the game (RoR2.MoneyPickup): a pickup that gives gold.
using UnityEngine;

namespace RoR2
{
    public class MoneyPickup : MonoBehaviour
    {
        public int baseGoldReward;
        public bool shouldScale;
    }
}
