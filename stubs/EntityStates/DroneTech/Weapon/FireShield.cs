// Stand-in for the game (EntityStates.DroneTech.Weapon.FireShield): fires the Firewall shield.
// FireProjectile fires projectilePrefab forward and pushes the body back by selfKnockbackForce
// (10, the code's own example value).
using System.Runtime.CompilerServices;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.DroneTech.Weapon
{
    public class FireShield : BaseState
    {
        public static float selfKnockbackForce = 10f;
        public static GameObject projectilePrefab;

        public float charge;
        public GameObject droneBodyObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) FireProjectile();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile()
        {
            Vector3 direction = transform.forward;
            if (projectilePrefab != null)
            {
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = projectilePrefab,
                    position = transform.position,
                    rotation = transform.rotation,
                    owner = gameObject,
                    damage = damageStat,
                });
            }
            if (characterMotor != null) characterMotor.ApplyForce(-direction * selfKnockbackForce);
        }
    }
}
