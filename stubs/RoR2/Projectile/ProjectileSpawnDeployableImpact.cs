// Stand-in for the game (RoR2.Projectile.ProjectileSpawnDeployableImpact): the master a projectile summons where it lands.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSpawnDeployableImpact : MonoBehaviour
    {
        public GameObject characterMasterPrefabToSpawn;
    }
}
