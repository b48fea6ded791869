// Stand-in for the game (RoR2.Projectile.CleaverProjectile): the chef's thrown cleaver: it flies at
// travelSpeed from startPos up to its range (maxTravelDistanceSquared), then is recalled; its hits
// come from three ProjectileOverlapAttacks.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class CleaverProjectile : MonoBehaviour
    {
        public ProjectileController projectileController;
        public ProjectileDamage projectileDamage;
        public ProjectileOverlapAttack projectileOverlapAttack;
        public ProjectileOverlapAttack ImpactOverlapAttack;
        public ProjectileOverlapAttack IdleOverlapAttack;
        public GameObject impactSpark;
        public bool recalled;
        public bool hasEffectiveAuthority = true;
        public bool returnOnHitWorldOrHover = true;
        public float travelSpeed;
        public float holdChargeTime;
        public float maxTravelDistanceSquared;
        public Vector3 startPos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
        }
    }
}
