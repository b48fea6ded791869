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
        public float overlapProcCoefficient = 1f;
        public float damageCoefficient = 1f;
        private ProjectileController projectileController;
        public GameObject impactEffect;

        /// <summary>Times the attack fired (one per MyFixedUpdate).</summary>
        public int timesFired;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            projectileController = GetComponent<ProjectileController>();
        }

        /// <summary>One physics step of the hit volume: the attack fires.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MyFixedUpdate()
        {
            timesFired++;
        }

        /// <summary>Takes the attack's numbers from the projectile: its damage, and a proc coefficient of
        /// the controller's × overlapProcCoefficient.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAttackValues()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            attack.procCoefficient = (controller != null ? controller.procCoefficient : 1f) * overlapProcCoefficient;
            if (projectileDamage != null) attack.damage = projectileDamage.damage;
        }
    }
}
