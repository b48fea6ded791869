// Stand-in for the game (RoR2.EnergyComponent): a beacon's energy and charge rate (the code reaches it
// only through the beacon states' field energyComponent and these two property names).
using UnityEngine;

namespace RoR2
{
    public class EnergyComponent : MonoBehaviour
    {
        public float energy { get; set; }
        public float normalizedChargeRate { get; set; }
    }
}
