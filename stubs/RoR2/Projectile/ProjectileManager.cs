// Stand-in for the game (RoR2.Projectile.ProjectileManager): spawns projectiles. FireProjectile
// makes a copy of the prefab at the position, owned by the owner, carrying the damage.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (fireProjectileInfo.projectilePrefab == null) return;
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller != null) controller.owner = fireProjectileInfo.owner;
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                damage.damage = fireProjectileInfo.damage;
                damage.crit = fireProjectileInfo.crit;
            }
            if (controller != null) InitializeProjectile(controller, fireProjectileInfo);
        }

        /// <summary>Hands the new projectile what the fire info overrides (its damage type).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            ProjectileDamage damage = projectileController.GetComponent<ProjectileDamage>();
            if (damage != null && fireProjectileInfo.damageTypeOverride.HasValue) damage.damageType = fireProjectileInfo.damageTypeOverride.Value;
        }
    }
}
