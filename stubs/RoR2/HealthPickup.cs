// Stand-in for the game (RoR2.HealthPickup): a healing pickup taken by a body that enters its trigger.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealthPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public TeamFilter teamFilter;
        public float flatHealing;
        public float fractionalHealing;
        private bool alive = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider other)
        {
        }
    }
}
