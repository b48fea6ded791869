// Stand-in for the game (RoR2.Projectile.ProjectileSteerTowardTarget): how fast a projectile turns
// toward its target.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public bool yAxisOnly;
        public float rotationSpeed;
        public bool modifySpeedOverTime;
    }
}
