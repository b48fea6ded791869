// Stand-in for the game (RoR2.WightLauncher): launches homing wights for its owner.
using UnityEngine;

namespace RoR2
{
    public class WightLauncher : MonoBehaviour
    {
        public GameObject owner;
        public int remaining;
        public bool crit;
    }
}
