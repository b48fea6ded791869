// Stand-in for the game (RoR2.VehicleSeat): a seat a body rides in.
using UnityEngine;

namespace RoR2
{
    public class VehicleSeat : MonoBehaviour
    {
    }
}
