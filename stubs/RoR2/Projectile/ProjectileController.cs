// Stand-in for the game (RoR2.Projectile.ProjectileController): a projectile and who fired it.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }
}
