// Stand-in for the game (RoR2.Projectile.ProjectileOverlapAttack): a projectile's hit volume that hits
// fireFrequency times a second, forgets its hits every resetInterval, and scales its hitboxes.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float fireFrequency;
        public float resetInterval;
        public OverlapAttack attack = new OverlapAttack();
        public Vector3[] HitboxOriginalScales;
        public Transform[] HitboxTransforms;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }
    }
}
