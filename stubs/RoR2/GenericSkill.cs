// Stand-in for the game (RoR2.GenericSkill): one skill slot of a body: its current SkillDef,
// stock and recharge. FixedUpdate recharges; ExecuteIfReady runs the skill when it can.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual,
            Network,
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        public SkillDef baseSkill;
        public bool hideInLoadoutSelect;
        [SerializeField]
        private SkillFamily _skillFamily;

        private int baseStock;
        private float baseRechargeStopwatch;
        private float finalRechargeInterval;
        public int bonusStockFromBody;
        private readonly List<SkillOverride> _overrides = new List<SkillOverride>();

        public SkillDef skillDef { get; private set; }

        public SkillFamily skillFamily
        {
            get => _skillFamily;
            set => _skillFamily = value;
        }

        public EntityStateMachine stateMachine { get; set; }

        /// <summary>A recharge interval that replaces the def's, when set (RecalculateValues applies it).</summary>
        public float? overriddenRechargeInterval;

        public int maxStock { get; private set; } = 1;

        public bool isCooldownBlocked { get; private set; }

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public int stock
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => baseStock;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => baseStock = value;
        }

        public float rechargeStopwatch
        {
            get => baseRechargeStopwatch;
            set => baseRechargeStopwatch = value;
        }

        public float baseRechargeInterval => skillDef != null ? skillDef.baseRechargeInterval : 0f;

        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;

        public Sprite icon => skillDef != null ? skillDef.icon : null;

        /// <summary>
        /// Only swaps the def and refreshes values; the game's also calls the old def's
        /// OnUnassigned and the new one's OnAssigned, which this stub never does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignSkill(SkillDef newSkillDef)
        {
            skillDef = newSkillDef;
            RecalculateValues();
            if (skillDef != null && skillDef.fullRestockOnAssign) stock = maxStock;
        }

        /// <summary>The base SkillDef, or the highest-priority override.</summary>
        private SkillDef CurrentSkillDef()
        {
            SkillDef def = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            foreach (SkillOverride o in _overrides)
            {
                if (o.priority < best) continue;
                best = o.priority;
                def = o.skillDef;
            }
            return def;
        }

        /// <summary>
        /// Adds a duplicate of an existing source, def and priority, and the unset below removes
        /// every match; the game's skips adding a duplicate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            _overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            AssignSkill(CurrentSkillDef());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            _overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            AssignSkill(CurrentSkillDef());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateValues()
        {
            RecalculateMaxStock();
            finalRechargeInterval = CalculateFinalRechargeInterval();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateMaxStock()
        {
            maxStock = GetBaseMaxStock() + bonusStockFromBody;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetBaseMaxStock() => skillDef != null ? skillDef.baseMaxStock : 1;

        /// <summary>
        /// Takes the override or the def's interval unchanged; the game's scales the interval by
        /// the body's cooldown reduction, not below half a second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateFinalRechargeInterval() => overriddenRechargeInterval ?? baseRechargeInterval;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetFinalRechargeInterval() => finalRechargeInterval;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunRecharge(float dt) => RunRecharge(dt, false);

        /// <summary>
        /// Ignores beginSkillCooldownOnSkillEnd: the game's holds the recharge while the skill's
        /// activation state runs, but this stub only checks stock and the block flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunRecharge(float dt, bool fromAuthority)
        {
            if (stock < maxStock && !isCooldownBlocked) RechargeBaseSkill(dt);
        }

        public int GetBaseStock() => baseStock;

        /// <summary>Sets maxStock to that value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideMaxStock(int newMaxStock) => maxStock = newMaxStock;

        /// <summary>Adds stocks (up to maxStock) and restarts the recharge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddStocksSimulated(int count)
        {
            stock = Mathf.Min(maxStock, stock + count);
            rechargeStopwatch = 0f;
        }

        /// <summary>Picks the machine the skill runs its state on: the one named by the def.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickTargetStateMachine()
        {
            if (skillDef != null) stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RechargeBaseSkill(float dt)
        {
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            int add = skillDef != null ? skillDef.rechargeStock : 1;
            stock = Mathf.Min(maxStock, stock + add);
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void AddOneStock()
        {
            stock = Mathf.Min(stock + 1, maxStock);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeductStock(int count)
        {
            stock = Mathf.Max(0, stock - count);
        }

        public void SetBlockedCooldownSkillState(bool blocked)
        {
            isCooldownBlocked = blocked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanExecute() => skillDef != null && skillDef.CanExecute(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsReady() => skillDef != null && skillDef.IsReady(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            RunRecharge(Time.fixedDeltaTime);
        }
    }
}
