// Stand-in for the game (RoR2.CharacterBody): a character's parts, buffs and stats. Buffs are
// counted per index (timed buffs count down in FixedUpdate); RecalculateStats works the stats out
// from base + level values and what R2API's GetStatCoefficients handlers add.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : UnityEngine.Networking.NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            None = 0,
            ConvertCritChanceToCritDamage = 1 << 1,
        }

        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        public string baseNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;

        public float baseMaxHealth = 100f;
        public float levelMaxHealth;
        public float baseRegen;
        public float levelRegen;
        public float baseMoveSpeed = 7f;
        public float levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseDamage = 12f;
        public float levelDamage;
        public float baseAttackSpeed = 1f;
        public float levelAttackSpeed;
        public float baseCrit;
        public float levelCrit;
        public float baseArmor;
        public float levelArmor;

        public float outOfCombatStopwatch;
        public float outOfDangerStopwatch;

        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instancesList.AsReadOnly();
        private readonly Dictionary<BuffIndex, int> _buffs = new Dictionary<BuffIndex, int>();

        /// <summary>
        /// level is set by hand here, while in the game it follows the team's experience.
        /// </summary>
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; } = 100f;
        public float regen { get; set; }
        public float moveSpeed { get; set; } = 7f;
        public float acceleration { get; set; } = 80f;
        public float damage { get; set; } = 12f;
        public float attackSpeed { get; set; } = 1f;
        public float crit { get; set; }
        public float armor { get; set; }
        public float critMultiplier { get; set; } = 2f;
        public float jumpPower { get; set; }
        public bool outOfCombat { get; set; } = true;
        public bool outOfDanger { get; set; } = true;

        /// <summary>
        /// Authority is a plain flag, true by default, here; in the game it follows network
        /// ownership.
        /// </summary>
        public bool hasEffectiveAuthority { get; set; } = true;
        public bool hasAuthority => hasEffectiveAuthority;
        public bool isPlayerControlled { get; set; }
        public bool isSprinting { get; set; }
        public bool isBoss { get; set; }

        public CharacterMaster master { get; set; }
        public Inventory inventory => master != null ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public int extraSpecialFromSkill;
        public float radius;
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();
        public HurtBoxGroup hurtBoxGroup => GetComponentInChildren<HurtBoxGroup>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public VehicleSeat currentVehicle { get; set; }
        public float barrierDecayRate { get; set; }
        public bool isFlying { get; set; }

        /// <summary>Equipment can't be used while riding a vehicle.</summary>
        public bool isEquipmentActivationAllowed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => currentVehicle == null;
        }

        /// <summary>Nothing recalculates by itself here: callers call RecalculateStats.</summary>
        public void MarkAllStatsDirty()
        {
        }

        /// <summary>Keeps the body facing its aim for that many seconds.</summary>
        private float aimTimer;

        public void SetAimTimer(float duration) => aimTimer = duration;

        public Vector3 corePosition => transform.position;
        /// <summary>
        /// footPosition is the same point as corePosition here, while in the game the foot position
        /// lies lower on the body.
        /// </summary>
        public Vector3 footPosition => transform.position;

        private void Awake()
        {
            HealthComponent health = GetComponent<HealthComponent>();
            if (health != null) health.body = this;
        }

        public void AddBuff(BuffIndex buffType)
        {
            if (buffType == BuffIndex.None) return;
            _buffs.TryGetValue(buffType, out int count);
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            _buffs[buffType] = def != null && !def.canStack && count > 0 ? count : count + 1;
        }

        public void AddBuff(BuffDef buffDef) => AddBuff(buffDef != null ? buffDef.buffIndex : BuffIndex.None);

        public void RemoveBuff(BuffIndex buffType)
        {
            if (!_buffs.TryGetValue(buffType, out int count) || count <= 0) return;
            _buffs[buffType] = count - 1;
        }

        public void RemoveBuff(BuffDef buffDef) => RemoveBuff(buffDef != null ? buffDef.buffIndex : BuffIndex.None);

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType == BuffIndex.None) return;
            _buffs[buffType] = newCount < 0 ? 0 : newCount;
        }

        public int GetBuffCount(BuffIndex buffType) => _buffs.TryGetValue(buffType, out int count) ? count : 0;

        public int GetBuffCount(BuffDef buffDef) => buffDef != null ? GetBuffCount(buffDef.buffIndex) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public bool HasUnmanagedBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuff(BuffDef buffDef, float duration) => AddTimedBuffInternal(buffDef, duration, duration);

        /// <summary>Where AddTimedBuff lands: one timed stack lasting duration (a non-stacking buff refreshes its timer).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddTimedBuffInternal(BuffDef buffDef, float duration, float totalDuration)
        {
            if (buffDef == null || buffDef.buffIndex == BuffIndex.None) return;
            foreach (TimedBuff timed in timedBuffs)
            {
                if (timed.buffIndex == buffDef.buffIndex && !buffDef.canStack)
                {
                    timed.timer = Mathf.Max(timed.timer, duration);
                    timed.totalDuration = Mathf.Max(timed.totalDuration, totalDuration);
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = totalDuration });
            AddBuff(buffDef);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuff(BuffIndex buffType, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(buffType), duration);

        /// <summary>AddTimedBuff from the side that owns the body (the player hosts, so it is that side).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuffAuthority(BuffIndex buffType, float duration) => AddTimedBuff(buffType, duration);

        /// <summary>Adds one timed stack, keeping at most maxStacks timed stacks of that buff.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (buffDef == null) return;
            int stacks = timedBuffs.FindAll(t => t.buffIndex == buffDef.buffIndex).Count;
            if (stacks >= maxStacks)
            {
                TimedBuff oldest = timedBuffs.Find(t => t.buffIndex == buffDef.buffIndex);
                if (oldest != null)
                {
                    oldest.timer = duration;
                    return;
                }
            }
            AddTimedBuff(buffDef, duration);
        }

        /// <summary>
        /// Only base values, level values and R2API's hook values count here; the game's version
        /// also applies items, buffs, shields and more, and scales acceleration with move speed
        /// rather than leaving it at baseAcceleration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            R2API.RecalculateStatsAPI.StatHookEventArgs args = R2API.RecalculateStatsAPI.Raise(this);
            float levels = level - 1f;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels + args.baseHealthAdd) * (1f + args.healthMultAdd) * args.healthTotalMult;
            regen = (baseRegen + levelRegen * levels + args.baseRegenAdd) * (1f + args.regenMultAdd);
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
            acceleration = baseAcceleration;
            damage = (baseDamage + levelDamage * levels + args.baseDamageAdd) * (1f + args.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * levels + args.baseAttackSpeedAdd) * (1f + args.attackSpeedMultAdd) / (1f + args.attackSpeedReductionMultAdd);
            crit = baseCrit + levelCrit * levels + args.critAdd;
            armor = baseArmor + levelArmor * levels + args.armorAdd;
            critMultiplier = 2f;
            if ((bodyFlags & BodyFlags.ConvertCritChanceToCritDamage) != 0)
            {
                // Crit chance turns into crit damage (the Railgunner's passive).
                critMultiplier += crit * 0.01f;
                crit = 0f;
            }
        }

        private void OnEnable() => instancesList.Add(this);

        private void OnDestroy() => instancesList.Remove(this);

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        /// <summary>A tampered-heart stat bonus: 2.5 per stack (the code's own per-stack value).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float ComputeTamperedHeartBonus(int bonusType, int stacks) => 2.5f * stacks;

        /// <summary>
        /// The stopwatches grow, but outOfCombat and outOfDanger are never updated from them here,
        /// and stats are never recalculated, unlike the game's FixedUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timed = timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.buffIndex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }
}
