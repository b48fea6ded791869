// Stand-in for the game (RoR2.SetStateOnHurt): puts its body into a stun state on demand.
using UnityEngine;

namespace RoR2
{
    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;

        /// <summary>How long the current stun lasts (0 = not stunned).</summary>
        public float stunDuration { get; private set; }

        public void SetStun(float duration)
        {
            if (canBeStunned) stunDuration = duration;
        }
    }
}
