/*
 * Turns the special skill's self-damaging attack into a heal. A configurable total heal is split
 * across the skill's charges, and corruption is drained only on the final use. Init binds the
 * config, Patch installs a prefix/postfix pair on CrushBase.OnEnter, and Tick prunes per-body use
 * counters. The prefix works out this use's values and writes them into the instance's
 * selfHealFraction and corruptionChange fields before the original OnEnter reads them. It passes
 * the originals to the postfix through Harmony's __state so they can be restored. The counter
 * dictionary, keyed by CharacterBody, is the only state carried between uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// 腐化形态 R「抑制」重做。
    /// 新效果：固定按 <b>总共 50% 最大生命</b>（可配置）治疗，分摊到这次腐化里所有可用充能上；
    /// 并且只有<b>最后一次</b>才清空腐化值并退出腐化形态，前几次不动腐化值。
    /// <para>
    /// 实现方式：挂 <c>CrushBase.OnEnter</c> 的 Prefix 把字段 <c>selfHealFraction</c> /
    /// <c>corruptionChange</c> 临时改成这次要用的值，让原版 OnEnter 照常用它们；
    /// Postfix 立刻把两个字段<b>写回原值</b>，实例上没有残留改动。
    /// </para>
    /// </summary>
    public static class CorruptSuppressTweaks
    {
        private const string Section = "VoidFiend";

        // ------- 反射目标 -------
        private static readonly Type CrushBaseType =
            AccessTools.TypeByName("EntityStates.VoidSurvivor.Weapon.CrushBase");

        /// <summary>
        /// Reflection handles stay null when the type or field cannot be found; Patch and the
        /// prefix check them before any use.
        /// </summary>
        private static readonly FieldInfo SelfHealFractionField =
            CrushBaseType != null ? AccessTools.Field(CrushBaseType, "selfHealFraction") : null;

        private static readonly FieldInfo CorruptionChangeField =
            CrushBaseType != null ? AccessTools.Field(CrushBaseType, "corruptionChange") : null;

        /// <summary>
        /// Getters for EntityState.characterBody and healthComponent, invoked reflectively by
        /// ResolveBody on whatever state instance Harmony passes in.
        /// </summary>
        private static readonly MethodInfo BodyGetter =
            AccessTools.Method(typeof(EntityState), "get_characterBody");

        private static readonly MethodInfo HealthGetter =
            AccessTools.Method(typeof(EntityState), "get_healthComponent");

        // ------- 配置（Init 时写入；未 Init 时用默认值）-------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _totalHealPercent;

        private static ManualLogSource _log;

        // 记每个角色本轮腐化已用了几次；用到最后一次或退出形态后清掉。只在单线程里用。
        private static readonly Dictionary<CharacterBody, int> _useCount = new Dictionary<CharacterBody, int>();

        /// <summary>诊断计数（只写前几条，避免刷爆日志）。</summary>
        private const int MaxDiagnostics = 6;

        private static int _diagCount;

        /// <summary>取不到技能对象时保底：旧版腐化「每次 2 层」。</summary>
        private const int FallbackBaseStock = 2;

        /// <summary>总治疗量（最大生命的百分比）。运行期读取，改配置即生效。Init 前返回默认 50。</summary>
        private static float TotalHealPercent()
        {
            // Negative settings clamp to 0, so a bad value gives zero healing rather than turning
            // the heal into damage.
            return _totalHealPercent == null ? 50f : Math.Max(0f, _totalHealPercent.Value);
        }

        public static bool IsEnabled
        {
            // Counts as enabled until Init has bound the entry.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section, "SuppressReworkEnabled", true,
                "是否重做腐化形态 R「抑制」。false = 完全保持原版（扣血换腐化）。");

            _totalHealPercent = cfg.Bind(
                Section, "SuppressTotalHealPercent", 50f,
                "抑制全部充能层数用完后，总共治疗最大生命值的百分比。50 = 50%。\n" +
                "每次治疗量 = 这个值 / 初始充能层数。运行期读取。");
        }

        /// <summary>
        /// 挂补丁。配置关闭时不挂。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // Read once at patch time; if the option is turned off later the patch stays
            // installed, but the prefix re-checks IsEnabled on each call and then changes nothing.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "抑制重做：按配置保持原版，不挂补丁。");
                return;
            }

            // Without both fields the prefix could not swap values, so no patch is installed.
            if (CrushBaseType == null || SelfHealFractionField == null || CorruptionChangeField == null)
            {
                Log(LogLevel.Error, "抑制重做补丁失败：取不到 CrushBase 的字段（selfHealFraction / corruptionChange）。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(CrushBaseType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "抑制重做补丁失败：取不到 CrushBase.OnEnter。");
                return;
            }

            // The prefix and postfix are found by name, so these strings must match the private
            // methods below.
            harmony.Patch(
                onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CorruptSuppressTweaks), "CrushOnEnterPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CorruptSuppressTweaks), "CrushOnEnterPostfix")));

            Log(LogLevel.Info,
                "补丁已挂载：VoidSurvivor.Weapon.CrushBase.OnEnter <- CrushOnEnterPrefix/Postfix（抑制：纯治疗，前几次不动腐化值，最后一次清空并退形态）");
        }

        /// <summary>诊断汇总。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "抑制（腐化）：保持原版。";
            }

            return "抑制（腐化）：不再自伤；总治疗 " + TotalHealPercent().ToString("0.#") +
                   "% 按初始充能层数均分；前几次不减腐化值，最后一次才清空并退出形态。";
        }

        /// <summary>
        /// 清掉已经没有「腐化模式」buff 的角色残留的使用次数。
        /// 例如中途退出形态但没打出最后一发——下次腐化时从 0 开始。
        /// </summary>
        public static void Tick()
        {
            // Skips the buff lookup when no body has a counter.
            if (_useCount.Count == 0)
            {
                return;
            }

            // If the buff definition is null, only null or destroyed bodies are pruned and live
            // ones keep their counts.
            BuffDef corruptMode = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            var stale = new List<CharacterBody>();
            foreach (KeyValuePair<CharacterBody, int> kv in _useCount)
            {
                CharacterBody body = kv.Key;
                if (body == null || (corruptMode != null && !body.HasBuff(corruptMode)))
                {
                    stale.Add(body);
                }
            }
            // Removal happens in a second loop because a Dictionary cannot be modified while it is
            // being enumerated.
            for (int i = 0; i < stale.Count; i++)
            {
                _useCount.Remove(stale[i]);
            }
        }

        // ------------------------------ 补丁主体 ------------------------------

        /// <summary>Prefix：把本次要用的治疗比例 / 腐化值写进字段，存旧值给 Postfix 还原。</summary>
        private static void CrushOnEnterPrefix(object __instance, out CrushState __state)
        {
            // A null state tells the postfix there is nothing to restore; every early return below
            // leaves it null.
            __state = null;

            if (!IsEnabled || __instance == null || SelfHealFractionField == null || CorruptionChangeField == null)
            {
                return;
            }

            try
            {
                float originalHealFraction = Convert.ToSingle(SelfHealFractionField.GetValue(__instance));
                // Only instances whose original fraction is negative, i.e. ones that cost health,
                // are reworked; zero or positive values let OnEnter run unchanged.
                if (originalHealFraction >= 0f)
                {
                    // 不是负值时不处理
                    return;
                }

                CharacterBody body = ResolveBody(__instance);
                if (body == null || body.healthComponent == null)
                {
                    return;
                }

                // The special skill may be absent; TotalStock then falls back to the item-based
                // count, and the stock check below is skipped.
                GenericSkill special = body.skillLocator != null ? body.skillLocator.special : null;
                int totalStock = TotalStock(special, body);

                // Example: 50% total over 3 charges gives 50 * 0.01 / 3 ≈ 0.1667 of max health per
                // use. TotalStock is never below 1, so this cannot divide by zero.
                float newHealFraction = TotalHealPercent() * 0.01f / totalStock;
                float originalCorruptionChange = Convert.ToSingle(CorruptionChangeField.GetValue(__instance));

                // A missing entry leaves used at 0, so the first use counts as 1. With 2 charges,
                // the first use is not last unless the skill's stock is already 0, and the second
                // use (used 2) is last.
                _useCount.TryGetValue(body, out int used);
                used++;
                // 技能已无充能，或已用满初始层数 = 最后一次
                bool isLastUse = (special != null && special.stock <= 0) || used >= totalStock;

                // 前几次不改腐化值；最后一次把腐化值清空并退出形态。
                float newCorruptionChange = isLastUse ? -1e6f : 0f;

                var state = new CrushState
                {
                    Instance = __instance,
                    SelfHealFraction = originalHealFraction,
                    CorruptionChange = originalCorruptionChange,
                    TotalStock = totalStock,
                    HealFraction = newHealFraction,
                    CorruptionChangeApplied = newCorruptionChange,
                    Used = used,
                    IsLast = isLastUse,
                };

                // Both writes must land before the original OnEnter runs, since it reads these
                // fields; the postfix puts the originals back.
                SelfHealFractionField.SetValue(__instance, newHealFraction);
                CorruptionChangeField.SetValue(__instance, newCorruptionChange);
                // On the last use the counter is dropped so the next corrupt phase starts from
                // zero, and the form is exited here, before the original OnEnter runs.
                if (isLastUse)
                {
                    _useCount.Remove(body);
                    VoidSelfDamage.ForceExitCorruptMode(body);
                }
                else
                {
                    // Earlier uses store the incremented count; Tick clears it if the body loses
                    // the corrupt-mode buff before the last use.
                    _useCount[body] = used;
                }
                // Assigned only after the writes, so the postfix restores only when the prefix got
                // this far.
                __state = state;

                // Only the first six reworked uses are logged, counted across all bodies for the
                // life of the process.
                if (_diagCount < MaxDiagnostics)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "抑制重做诊断 #" + _diagCount + "：初始 " + totalStock + " 层，第 " + used +
                        " 次使用，本次治疗 " + (newHealFraction * 100f).ToString("0.##") +
                        "%（总 " + TotalHealPercent().ToString("0.#") + "%），腐化值变化 " +
                        newCorruptionChange.ToString("0.##") + "，最后一次=" + isLastUse + "。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the original OnEnter still runs.
                Log(LogLevel.Warning, "抑制重做 Prefix 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>Postfix：把两个字段写回原值。</summary>
        private static void CrushOnEnterPostfix(CrushState __state)
        {
            // Null state means the prefix made no change, so nothing is written back.
            if (__state == null || __state.Instance == null)
            {
                return;
            }

            try
            {
                SelfHealFractionField.SetValue(__state.Instance, __state.SelfHealFraction);
                CorruptionChangeField.SetValue(__state.Instance, __state.CorruptionChange);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "抑制重做 Postfix 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 本次腐化的总充能：优先取<b>技能对象 maxStock</b>；没有技能对象时退回
        /// 「2 + 虚空物品计数」；结果不大于 0 则 1。
        /// </summary>
        private static int TotalStock(GenericSkill special, CharacterBody body)
        {
            // A positive maxStock wins. Without it, e.g. no skill and VoidItemCount.Count
            // returning 1, the result is 2 + 1 = 3.
            if (special != null && special.maxStock > 0)
            {
                return special.maxStock;
            }

            int voidCount = VoidItemCount.Count(body);
            int stock = FallbackBaseStock + voidCount;
            // Clamping to 1 when the sum is zero or less keeps the per-use heal division in the
            // prefix defined.
            return stock > 0 ? stock : 1;
        }

        /// <summary>优先 <c>EntityState.characterBody</c>，退回 <c>healthComponent.body</c>。</summary>
        private static CharacterBody ResolveBody(object state)
        {
            if (BodyGetter != null)
            {
                object raw = BodyGetter.Invoke(state, null);
                // Unity's null check also rejects a body that has been destroyed but is still
                // referenced.
                if (raw is CharacterBody directBody && directBody != null)
                {
                    return directBody;
                }
            }

            if (HealthGetter != null)
            {
                object raw = HealthGetter.Invoke(state, null);
                // Used when characterBody yields nothing; the body is taken from the health
                // component instead.
                if (raw is HealthComponent hc && hc != null)
                {
                    return hc.body;
                }
            }

            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            // Logging is silent until Init supplies a logger.
            _log?.Log(level, message);
        }

        /// <summary>
        /// Carries data from prefix to postfix. The postfix reads back Instance, SelfHealFraction
        /// and CorruptionChange; the other fields record what the prefix chose for this use.
        /// </summary>
        private sealed class CrushState
        {
            public object Instance;
            public float SelfHealFraction;
            public float CorruptionChange;
            public float CorruptionChangeApplied;
            public float HealFraction;
            public int TotalStock;
            public int Used;
            public bool IsLast;
        }
    }
}
