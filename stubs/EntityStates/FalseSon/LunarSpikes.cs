// Stand-in for the game (EntityStates.FalseSon.LunarSpikes): the M2; entering fires one spike
// projectile along the aim.
using System.Runtime.CompilerServices;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.FalseSon
{
    public class LunarSpikes : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            FireLunarSpike();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireLunarSpike()
        {
            if (characterBody == null) return;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = characterBody.corePosition,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = damageStat * damageCoefficient,
            });
        }
    }
}
