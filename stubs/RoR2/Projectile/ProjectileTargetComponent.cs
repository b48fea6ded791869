// Stand-in for the game (RoR2.Projectile.ProjectileTargetComponent): the target a projectile has
// locked.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }
}
