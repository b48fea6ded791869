// Stand-in for the game (RoR2.Projectile.ProjectileSimple): a projectile flying straight at
// desiredForwardSpeed.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public bool updateAfterFiring;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        public void SetForwardSpeed(float speed)
        {
            desiredForwardSpeed = speed;
        }
    }
}
