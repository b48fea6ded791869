// Stand-in for the game (EntityStates.Mage.Weapon.BaseThrowBombState): a thrown bomb. Fire fires
// projectilePrefab with damage maxDamageCoefficient x the damage stat, after ModifyProjectile.
using System.Runtime.CompilerServices;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Mage.Weapon
{
    /// <summary>
    /// Fires projectilePrefab from the body's position with identity rotation, always for
    /// maxDamageCoefficient times the damage stat; minDamageCoefficient is never read.
    /// </summary>
    public class BaseThrowBombState : BaseState
    {
        public GameObject projectilePrefab;
        public float minDamageCoefficient;
        public float maxDamageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = transform.position,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = damageStat * maxDamageCoefficient,
            };
            ModifyProjectile(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
        }
    }
}
