// Stand-in for the game (EntityStates.GenericProjectileBaseState): a state that lasts baseDuration
// / attack speed and fires projectilePrefab along its aim ray (or aimRayInfoOverride) from
// FireProjectile.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class GenericProjectileBaseState : BaseState
    {
        public float baseDuration;
        public float baseDelayBeforeFiringProjectile;
        public float damageCoefficient;
        public GameObject projectilePrefab;
        public float duration;
        public float delayBeforeFiringProjectile;
        public AimRayInfo aimRayInfoOverride;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            delayBeforeFiringProjectile = baseDelayBeforeFiringProjectile / attackSpeedStat;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FireProjectile()
        {
            Ray aimRay = aimRayInfoOverride != null ? aimRayInfoOverride.ray : GetAimRay();
            FireProjectileInfo fireProjectileInfo = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = aimRay.origin,
                rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
            };
            ModifyProjectileInfo(ref fireProjectileInfo);
            ProjectileManager.instance.FireProjectile(fireProjectileInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
