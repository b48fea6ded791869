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
        public Ray? aimRayOverride;
        public bool firedProjectile;
        public float stopwatch;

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
            if (aimRayOverride.HasValue) aimRay = aimRayOverride.Value;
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

        /// <summary>Counts time: fires once (FireProjectile, DoFireEffects) when delayBeforeFiringProjectile has passed; after duration the machine goes back to its main state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += GetDeltaTime();
            if (stopwatch >= delayBeforeFiringProjectile && !firedProjectile)
            {
                firedProjectile = true;
                FireProjectile();
                DoFireEffects();
            }
            if (stopwatch >= duration && isAuthority && outer != null) outer.SetNextStateToMain();
        }

        /// <summary>The shot's sound and muzzle flash (nothing to show here).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DoFireEffects()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
