// Stand-in for the game (RoR2.Projectile.ProjectileDotZone): a zone that deals damage fireFrequency
// times a second and clears its "already hit" marks resetFrequency times a second.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDotZone : MonoBehaviour
    {
        public float fireFrequency = 1f;
        public float resetFrequency;
        public float lifetime = 5f;

        private float _fireStopwatch;

        /// <summary>Damage ticks fired so far.</summary>
        public int ticksFired;

        public void Start()
        {
        }

        public void FixedUpdate()
        {
            _fireStopwatch += Time.fixedDeltaTime;
            if (fireFrequency <= 0f) return;
            while (_fireStopwatch >= 1f / fireFrequency)
            {
                _fireStopwatch -= 1f / fireFrequency;
                ticksFired++;
            }
        }
    }
}
