// Stand-in for the game (EntityStates.Mage.Weapon.FireEarthShards): fires waves of shards along
// the aim (FireShard turns each by its yaw, with spread); PlayAttackEffect pushes an airborne caster
// back against the aim by selfKnockbackSpeed.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Mage.Weapon
{
    public class FireEarthShards : BaseState
    {
        public static GameObject projectilePrefab;
        public static float selfKnockbackSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireWave()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireShard(float yawAngle)
        {
            Vector3 direction = Util.ApplySpread(inputBank.aimDirection, 0f, 0f, 1f, 1f, yawAngle, 0f);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = transform.position,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = damageStat,
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAttackEffect()
        {
            if (isAuthority && characterMotor != null && !characterMotor.isGrounded)
            {
                characterMotor.velocity = -inputBank.aimDirection * selfKnockbackSpeed;
            }
        }
    }
}
