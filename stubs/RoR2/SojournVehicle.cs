// Stand-in for the game (RoR2.SojournVehicle): the vehicle of the Seeker's Sojourn; the flight's
// self-damage grows by delayedIncreasedFlightDamage.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SojournVehicle : MonoBehaviour
    {
        public float delayedIncreasedFlightDamage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }
    }
}
