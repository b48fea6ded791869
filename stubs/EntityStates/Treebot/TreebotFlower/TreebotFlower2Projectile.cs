// Stand-in for the game (EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile): the planted
// flower of Rex's tendril skill. Every duration / rootPulseCount seconds RootPulse roots each body in
// radius that is not rooted yet (Entangle), keeps a tendril on it for Max(0.2, duration - fixedAge)
// seconds and hits it once with the projectile's damage and procCoefficient.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Treebot.TreebotFlower
{
    public class TreebotFlower2Projectile : BaseState
    {
        public static float duration;
        public static float rootPulseCount;
        public static float radius;

        public readonly List<HealthComponent> rootedBodies = new List<HealthComponent>();
        public readonly List<float> tendrilLifetimes = new List<float>();
        public GameObject owner;
        public float procCoefficient;
        public float damage;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        private float rootPulseTimer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            ProjectileController controller = gameObject != null ? gameObject.GetComponent<ProjectileController>() : null;
            if (controller != null)
            {
                owner = controller.owner;
                procCoefficient = controller.procCoefficient;
            }
            ProjectileDamage projectileDamage = gameObject != null ? gameObject.GetComponent<ProjectileDamage>() : null;
            if (projectileDamage != null)
            {
                damage = projectileDamage.damage;
                damageType = projectileDamage.damageType;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            rootPulseTimer -= Time.fixedDeltaTime;
            if (rootPulseTimer <= 0f)
            {
                rootPulseTimer += duration / rootPulseCount;
                RootPulse();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RootPulse()
        {
            Vector3 center = transform != null ? transform.position : Vector3.zero;
            foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
            {
                HealthComponent healthComponent = hurtBox.healthComponent;
                // No team check is made in this stub: any body in radius except the owner's is
                // rooted and damaged, allies included, unlike the game, which roots only the
                // owner's enemies.
                if (healthComponent == null || healthComponent.gameObject == owner || (hurtBox.transform.position - center).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                if (rootedBodies.Contains(healthComponent) || !healthComponent.alive)
                {
                    continue;
                }
                rootedBodies.Add(healthComponent);
                CharacterBody body = healthComponent.body;
                if (body != null)
                {
                    body.AddBuff(RoR2Content.Buffs.Entangle);
                }
                tendrilLifetimes.Add(Mathf.Max(0.2f, duration - fixedAge));
                DamageInfo damageInfo = new DamageInfo();
                damageInfo.attacker = owner;
                damageInfo.inflictor = gameObject;
                damageInfo.damage = damage;
                damageInfo.procCoefficient = procCoefficient;
                damageInfo.procChainMask = procChainMask;
                damageInfo.damageType = damageType;
                damageInfo.position = hurtBox.transform.position;
                hurtBox.healthComponent.TakeDamage(damageInfo);
            }
        }
    }
}
