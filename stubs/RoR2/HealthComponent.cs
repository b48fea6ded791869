// Stand-in for the game (RoR2.HealthComponent): a body's health, shield and barrier. TakeDamage
// hands the hit to TakeDamageProcess, which rejects it on a body with HiddenInvincibility or Immune
// and otherwise takes it from barrier, then shield, then health.
// A hit on a body with MercExpose consumes it for the attacker's damage × 3.5 more. damageInfo holds
// the hit being taken. A damaged body of the player team gets one more PermanentCurse stack (the
// eclipse curse).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public float barrier;
        public float regainableHealth;
        public CharacterBody body;
        public DamageInfo damageInfo;
        private IOnIncomingDamageServerReceiver[] onIncomingDamageReceivers = new IOnIncomingDamageServerReceiver[0];

        public bool alive => health > 0f;

        public float fullHealth => Body() != null ? Body().maxHealth : 100f;

        public float combinedHealth => health + shield + barrier;

        public float missingHealth => Mathf.Max(0f, fullHealth - health);

        public float healthFraction => fullHealth > 0f ? health / fullHealth : 0f;

        public float NetworkregainableHealth
        {
            get => regainableHealth;
            set => regainableHealth = value;
        }

        /// <summary>Full health (the stand-in has no full shield).</summary>
        public float fullCombinedHealth => fullHealth;

        public float Networkhealth
        {
            get => health;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => health = value;
        }

        private CharacterBody Body()
        {
            if (body == null) body = GetComponent<CharacterBody>();
            return body;
        }

        private void Awake()
        {
            Body();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            this.damageInfo = damageInfo;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected) return;
            if (Body() != null && (Body().HasBuff(RoR2Content.Buffs.HiddenInvincibility) || Body().HasBuff(RoR2Content.Buffs.Immune)))
            {
                damageInfo.rejected = true;
                return;
            }
            float damage = damageInfo.damage;
            CharacterBody attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody != null && Body() != null && Body().HasBuff(RoR2Content.Buffs.MercExpose))
            {
                Body().RemoveBuff(RoR2Content.Buffs.MercExpose);
                damage += attackerBody.damage * 3.5f;
            }
            float fromBarrier = Mathf.Min(barrier, damage);
            barrier -= fromBarrier;
            damage -= fromBarrier;
            float fromShield = Mathf.Min(shield, damage);
            shield -= fromShield;
            damage -= fromShield;
            health -= damage;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            if (body != null && body.teamComponent != null && body.teamComponent.teamIndex == TeamIndex.Player && damage > 0f)
            {
                body.AddBuff(RoR2Content.Buffs.PermanentCurse);
            }
            // Body flag 1 << 23 (the code's CaptainOfflineSkills.DeathSaveLockBloodFlag) keeps the body
            // at 1 health, written through Networkhealth.
            if (Body() != null && ((int)Body().bodyFlags & (1 << 23)) != 0 && health <= 0f) Networkhealth = 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        /// <summary>Barrier lost per second; in the stand-in the whole barrier goes in a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBarrierDecayRate() => barrier;

        /// <summary>Kills the body: health goes to 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            health = 0f;
        }

        /// <summary>A push on the body: its motor takes the force.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
            if (Body() != null && Body().characterMotor != null) Body().characterMotor.ApplyForceImpulse(ref forceInfo);
        }

        public void AddBarrier(float value)
        {
            if (alive) barrier = Mathf.Max(0f, barrier + value);
        }

        public void AddBarrierAuthority(float value) => AddBarrier(value);
    }
}
