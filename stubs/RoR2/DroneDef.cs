// Stand-in for the game (RoR2.DroneDef): a drone's data: its body and whether two can be combined.
using UnityEngine;

namespace RoR2
{
    public class DroneDef : ScriptableObject
    {
        public DroneIndex droneIndex = DroneIndex.None;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool canCombine;
    }
}
