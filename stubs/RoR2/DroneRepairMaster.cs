// Stand-in for the game (RoR2.DroneRepairMaster): on a broken drone's master; HaveRepairBody is true
// while the drone waits to be repaired.
using UnityEngine;

namespace RoR2
{
    public class DroneRepairMaster : MonoBehaviour
    {
        public bool HaveRepairBody;
        public BodyIndex defaultBodyIndex = BodyIndex.None;
        public CharacterBody droneBody;
        public CharacterMaster ownerMaster;
    }
}
