// Stand-in for the game (RoR2.SupportBeaconController): a deployed beacon and the sphere it covers.
using UnityEngine;

namespace RoR2
{
    public class SupportBeaconController : MonoBehaviour
    {
        public CharacterBody ownerBody;

        public float currentRadius { get; set; }

        /// <summary>Whether the body's core is within currentRadius of the beacon.</summary>
        public bool IsBodyInRadius(CharacterBody body)
        {
            return body != null && Vector3.Distance(body.corePosition, transform.position) <= currentRadius;
        }
    }
}
