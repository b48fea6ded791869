// Stand-in for the game (EntityStates.Treebot.Weapon.FireSyringe): Rex's primary; one syringe per
// step of baseFireDuration / projectileCount (÷ attack speed), the last one finalProjectilePrefab.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Treebot.Weapon
{
    public class FireSyringe : BaseState
    {
        public static GameObject projectilePrefab;
        public static GameObject finalProjectilePrefab;
        public static int projectileCount = 3;
        public static float damageCoefficient;
        public static float force;
        public static float totalYawSpread;
        public static float baseFireDuration;

        private int projectilesFired;
        private float fireDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            fireDuration = baseFireDuration / attackSpeedStat;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (projectilesFired < projectileCount && fixedAge >= fireDuration / projectileCount * projectilesFired)
            {
                // Every syringe flies straight along the aim ray in this stub, since
                // totalYawSpread is never read, unlike the game, which fans the shots sideways by
                // that spread.
                Ray aimRay = new Ray(inputBank != null ? inputBank.aimOrigin : transform.position, inputBank != null ? inputBank.aimDirection : transform.forward);
                GameObject prefab = projectilePrefab;
                if (projectilesFired == projectileCount - 1 && finalProjectilePrefab)
                {
                    prefab = finalProjectilePrefab;
                }
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = prefab,
                    position = aimRay.origin,
                    rotation = Quaternion.LookRotation(aimRay.direction),
                    owner = gameObject,
                    damage = damageStat * damageCoefficient,
                    force = force,
                });
                projectilesFired++;
            }
        }
    }
}
