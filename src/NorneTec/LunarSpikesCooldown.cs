/*
 * Retunes the recharge of the skill whose activation state is LunarSpikes and controls how its
 * stock may change. A postfix on SkillCatalog.Init finds that SkillDef, stores it in _spikesDef
 * and rewrites its recharge interval and recharge stock from config. Every other patch compares a
 * GenericSkill's skillDef or baseSkill against _spikesDef, so those patches do nothing until the
 * catalog postfix has succeeded. Prefix/postfix pairs on RunRecharge and RechargeBaseSkill carry a
 * before-snapshot through shared static fields, which relies on the calls not interleaving.
 * UnsetSkillOverride and AssignSkill are paired the same way, and counters cap each kind of
 * diagnostic log.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.FalseSon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NorneTec
{
    // 调整 M2「月之刺」的充能：每 Interval 秒一轮、一轮回 RechargeStock 层。
    // 另外可屏蔽暴击减冷却那类外部一次性推进，并在技能覆盖结束时保住已打空的层数；
    // 层数的每次改写都会记诊断日志。

    public static class LunarSpikesCooldown
    {
        private const string Section = "FalseSon";
        /// <summary>
        /// Fallback values, used both before Init binds config and whenever the configured value is
        /// zero or negative.
        /// </summary>
        private const float DefaultRechargeInterval = 11f;
        private const int DefaultRechargeStock = 4;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _rechargeInterval;
        private static ConfigEntry<int> _rechargeStock;
        private static ConfigEntry<bool> _ignoreCritRefund;
        private static ConfigEntry<bool> _keepStockOnReassign;
        private static ManualLogSource _log;

        /// <summary>
        /// Reflection handles to members of SkillDef and GenericSkill; each can be null if the
        /// lookup fails, and each use checks for null so a missing member disables that feature
        /// instead of throwing.
        /// </summary>
        private static readonly FieldInfo RechargeStockField = AccessTools.Field(typeof(SkillDef), "rechargeStock");
        private static readonly FieldInfo FinalIntervalField = AccessTools.Field(typeof(GenericSkill), "finalRechargeInterval");
        private static readonly FieldInfo BaseStockField = AccessTools.Field(typeof(GenericSkill), "baseStock");
        private static readonly FieldInfo BaseStopwatchField = AccessTools.Field(typeof(GenericSkill), "baseRechargeStopwatch");
        private static readonly MethodInfo GetBaseMaxStockMethod = AccessTools.Method(typeof(GenericSkill), "GetBaseMaxStock");
        /// <summary>
        /// The explicit parameter list selects the RunRecharge overload taking (float, bool).
        /// </summary>
        private static readonly MethodInfo RunRechargeMethod = AccessTools.Method(
            typeof(GenericSkill), "RunRecharge", new Type[] { typeof(float), typeof(bool) });
        private static readonly MethodInfo UnsetSkillOverrideMethod = AccessTools.Method(typeof(GenericSkill), "UnsetSkillOverride");
        private static readonly MethodInfo AssignSkillMethod = AccessTools.Method(typeof(GenericSkill), "AssignSkill");
        private static readonly MethodInfo SetStockMethod = AccessTools.Method(typeof(GenericSkill), "set_stock");
        private static readonly MethodInfo RechargeBaseSkillMethod = AccessTools.Method(typeof(GenericSkill), "RechargeBaseSkill");

        /// <summary>
        /// Set once by SkillCatalogInitPostfix; while it is null every tracking patch returns
        /// immediately.
        /// </summary>
        private static SkillDef _spikesDef;
        /// <summary>
        /// Snapshot that RunRechargePrefix hands to RunRechargePostfix; the flag is cleared at the
        /// start of every prefix so a stale snapshot is never logged.
        /// </summary>
        private static bool _rechargeTracked;
        private static int _rechargeStockBefore;
        private static float _rechargeDt;
        private static float _rechargeStopwatchBefore;
        private static int _diagCount;
        /// <summary>
        /// Stock captured when an override on the spikes slot is removed, plus the time, consumed
        /// by the next AssignSkill call.
        /// </summary>
        private static bool _keepPending;
        private static int _keepStock;
        private static float _keepStamp;
        private static int _keepDiagCount;
        private static int _stockDiagCount;
        private static int _baseDiagCount;
        /// <summary>
        /// Snapshot that RechargeBaseSkillPrefix hands to RechargeBaseSkillPostfix.
        /// </summary>
        private static bool _baseTracked;
        private static int _baseStockBefore;
        private static float _baseStopwatchBefore;
        private static float _baseDt;

        /// <summary>
        /// A single RunRecharge step longer than this is treated as an external push rather than
        /// ordinary elapsed time: a small per-frame step such as 0.02 s passes, while a 1 s push is
        /// zeroed when IgnoreCritRefund is on.
        /// </summary>
        private const float ExternalRechargeThreshold = 0.5f;
        /// <summary>
        /// Caps on how many entries each diagnostic log writes; the counters never reset, so
        /// logging stops for the rest of the session.
        /// </summary>
        private const int DiagnosticCount = 8;
        private const int StockDiagnosticCount = 40;

        /// <summary>
        /// Must run before Patch; until it does, the config entries are null and every accessor
        /// below falls back to enabled or to the defaults.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LunarSpikesRechargeEnabled", true,
                "是否调整 M2「月之刺」的充能节奏（冷却时长 / 一次回几层）。");
            _rechargeInterval = cfg.Bind(Section, "LunarSpikesRechargeInterval", DefaultRechargeInterval,
                "M2「月之刺」走完一层充能需要多少秒（原版 4 秒）。");
            _rechargeStock = cfg.Bind(Section, "LunarSpikesRechargeStock", DefaultRechargeStock,
                "M2「月之刺」一次充能补几层（原版 1 层）。");
            _ignoreCritRefund = cfg.Bind(Section, "LunarSpikesIgnoreCritRefund", true,
                "月之刺是否不吃「邪恶的戒指」那类暴击减冷却。开着的话，打空之后只能靠自然计时回层。");
            _keepStockOnReassign = cfg.Bind(Section, "LunarSpikesKeepStockOnReassign", true,
                "蓄力重锤会给副技能槽临时套一层「技能覆盖」，覆盖结束时原版会把月之刺直接补满。"
                + "开着的话保住打空后的层数，仍然要等冷却。");
        }

        /// <summary>
        /// A null entry, meaning Init has not run, counts as on.
        /// </summary>
        internal static bool IgnoreCritRefund() => _ignoreCritRefund == null || _ignoreCritRefund.Value;

        private static bool KeepStockOnReassign()
            => _keepStockOnReassign == null || _keepStockOnReassign.Value;

        /// <summary>GenericSkill 实际使用的冷却时长（baseRechargeInterval × 冷却缩减修正）。</summary>
        internal static float FinalIntervalOf(GenericSkill skill)
        {
            // Returns 0 when the field is missing or cannot be converted; the value only feeds log
            // text.
            if (skill == null || FinalIntervalField == null) return 0f;
            try { return Convert.ToSingle(FinalIntervalField.GetValue(skill)); }
            catch (Exception) { return 0f; }
        }

        /// <summary>
        /// Builds a short status tag; with an interval of 11.5 and a stock of 4 the "0.##" format
        /// gives "11.5s" and "4层", and 11 prints as "11s".
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [月之刺充能:原版]";
            return " [月之刺充能:" + Interval().ToString("0.##") + "s 回 "
                   + RechargeStock().ToString() + "层]";
        }

        private static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// A configured 0 or -3 falls back to 11 seconds rather than producing an instant or
        /// negative cooldown.
        /// </summary>
        private static float Interval()
        {
            float value = _rechargeInterval != null ? _rechargeInterval.Value : DefaultRechargeInterval;
            return value > 0f ? value : DefaultRechargeInterval;
        }

        /// <summary>
        /// Same guard for the stock per recharge: 0 or less becomes 4.
        /// </summary>
        private static int RechargeStock()
        {
            int value = _rechargeStock != null ? _rechargeStock.Value : DefaultRechargeStock;
            return value > 0 ? value : DefaultRechargeStock;
        }

        /// <summary>
        /// Hooks are applied in dependency order: the catalog postfix first, since it sets
        /// _spikesDef. If RunRecharge cannot be found, the method returns there, so the override,
        /// set_stock and RechargeBaseSkill patches are skipped as well.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "月之刺充能：按配置保持原版。");
                return;
            }

            var init = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (init == null)
            {
                Log(LogLevel.Error, "月之刺充能补丁失败：取不到 SkillCatalog.Init。");
                return;
            }
            harmony.Patch(original: init,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                    nameof(SkillCatalogInitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- SkillCatalogInitPostfix"
                               + "（月之刺充能：" + Interval().ToString("0.##") + "s 回 "
                               + RechargeStock().ToString() + "层）");

            if (RunRechargeMethod == null)
            {
                Log(LogLevel.Warning, "月之刺充能：取不到 GenericSkill.RunRecharge，跳过回层监视。");
                return;
            }

            harmony.Patch(original: RunRechargeMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                    nameof(RunRechargePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                    nameof(RunRechargePostfix))));
            Log(LogLevel.Info, "补丁已挂载：GenericSkill.RunRecharge <- RunRechargePrefix / Postfix"
                               + "（月之刺回层监视，外部一次性推进"
                               + (IgnoreCritRefund() ? "已屏蔽" : "不屏蔽") + "）");

            // The override patches are applied only if the option is on at patch time; turning it
            // off later still disables them because the prefix re-checks it.
            if (KeepStockOnReassign() && UnsetSkillOverrideMethod != null && AssignSkillMethod != null)
            {
                harmony.Patch(original: UnsetSkillOverrideMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(UnsetSkillOverridePrefix))));
                harmony.Patch(original: AssignSkillMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(AssignSkillPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.UnsetSkillOverride / AssignSkill"
                                   + "（蓄力重锤覆盖结束后保住月之刺层数）");
            }

            if (SetStockMethod != null)
            {
                harmony.Patch(original: SetStockMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(SetStockPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(SetStockPostfix))));
                Log(LogLevel.Info, "诊断已挂载：GenericSkill.set_stock <- SetStockPrefix / Postfix"
                                   + "（月之刺层数每次被改写都打调用栈）");
            }

            if (RechargeBaseSkillMethod != null)
            {
                harmony.Patch(original: RechargeBaseSkillMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(RechargeBaseSkillPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesCooldown),
                        nameof(RechargeBaseSkillPostfix))));
                Log(LogLevel.Info, "诊断已挂载：GenericSkill.RechargeBaseSkill"
                                   + "（绕过 set_stock 直接改 baseStock 的那条路）");
            }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix of the same call; -1 marks a call
        /// on a skill other than the spikes.
        /// </summary>
        private static void SetStockPrefix(GenericSkill __instance, ref int __state)
        {
            __state = -1;
            if (__instance == null || _spikesDef == null || __instance.skillDef != _spikesDef) return;
            __state = __instance.stock;
        }

        /// <summary>
        /// Logs only real changes, up to 40 entries, with the stack path of whoever wrote the
        /// stock.
        /// </summary>
        private static void SetStockPostfix(GenericSkill __instance, int __state)
        {
            if (__state < 0 || __instance == null || _stockDiagCount >= StockDiagnosticCount) return;
            if (__instance.stock == __state) return;
            _stockDiagCount++;
            Log(LogLevel.Info, "月之刺层数写入 #" + _stockDiagCount.ToString() + "："
                               + __state.ToString() + " → " + __instance.stock.ToString()
                               + "（t=" + Time.time.ToString("0.0") + "s，冷却计时 "
                               + __instance.rechargeStopwatch.ToString("0.##") + "s，最大层数 "
                               + __instance.maxStock.ToString() + "）" + CallerPath());
        }

        /// <summary>
        /// Matches on baseSkill rather than skillDef, so the base stock is still policed while
        /// another skill overrides the slot.
        /// </summary>
        private static void RechargeBaseSkillPrefix(GenericSkill __instance, float dt)
        {
            _baseTracked = false;
            if (__instance == null || _spikesDef == null || __instance.baseSkill != _spikesDef) return;
            if (BaseStockField == null || BaseStopwatchField == null) return;
            _baseStockBefore = GetBaseStock(__instance);
            _baseStopwatchBefore = GetBaseStopwatch(__instance);
            _baseDt = dt;
            _baseTracked = true;
        }

        // RechargeBaseSkill 绕过 set_stock 直接改 baseStock：
        // 回满或一次回够一轮的层数时计时归零；倒扣或零星回层（不足一轮）都撤回，
        // 层数保持原样、计时照常累计，等一轮的层数一起回。
        private static void RechargeBaseSkillPostfix(GenericSkill __instance)
        {
            if (!_baseTracked || __instance == null) return;
            // Cleared here so a postfix without a fresh prefix does nothing.
            _baseTracked = false;

            int finalStock = GetBaseStock(__instance);
            int added = finalStock - _baseStockBefore;
            int maxStock = GetBaseMaxStock(__instance);

            // Example with a RechargeStock of 4 and a base maximum of 8: stock 7 going to 8
            // reaches the maximum, so the stopwatch is reset and the change kept.
            if (finalStock >= maxStock)
            {
                SetBaseStopwatch(__instance, 0f);
                return;
            }

            if (added <= 0)
            {
                // An unchanged stock is left alone, including whatever stopwatch value the
                // original produced.
                if (added == 0) return;
                // The stack path is taken here, directly inside the postfix, because CallerPath's
                // fixed frame skip would be off by one if it ran inside LogFix.
                string path = CallerPath();
                SetBaseStock(__instance, _baseStockBefore);
                // The stopwatch becomes its earlier value plus this call's dt, so elapsed time
                // still counts while the stock change is undone.
                SetBaseStopwatch(__instance, _baseStopwatchBefore + _baseDt);
                LogFix("倒扣 " + (-added).ToString() + " 层（" + finalStock.ToString() + "）",
                       _baseStopwatchBefore + _baseDt, path);
                return;
            }

            // Example: 0 going to 4 is a full round, so it is kept and the stopwatch starts over
            // at 0.
            if (added >= RechargeStock())
            {
                SetBaseStopwatch(__instance, 0f);
                return;
            }

            // Example: 0 going to 1 is below 4, so stock returns to 0 and the stopwatch keeps
            // accumulating until a full round arrives.
            string caller = CallerPath();
            SetBaseStock(__instance, _baseStockBefore);
            SetBaseStopwatch(__instance, _baseStopwatchBefore + _baseDt);
            LogFix("零星补 " + added.ToString() + " 层", _baseStopwatchBefore + _baseDt, caller);
        }

        /// <summary>
        /// Reads _baseStockBefore, so it is only meaningful when called from
        /// RechargeBaseSkillPostfix before the next prefix overwrites it.
        /// </summary>
        private static void LogFix(string what, float stopwatch, string caller)
        {
            if (_baseDiagCount >= DiagnosticCount) return;
            _baseDiagCount++;
            Log(LogLevel.Info, "月之刺基础充能修正 #" + _baseDiagCount.ToString()
                               + "（t=" + Time.time.ToString("0.0") + "s）：" + what
                               + " 已撤回，层数保持 " + _baseStockBefore.ToString()
                               + "，计时 " + stopwatch.ToString("0.##") + "s"
                               + "（一轮 " + RechargeStock().ToString() + " 层一起回）" + caller);
        }

        /// <summary>
        /// Clears the base stopwatch of the spikes skill; before _spikesDef is known the second
        /// check passes, so any skill given here is reset.
        /// </summary>
        internal static void ResetBaseRechargeStopwatch(GenericSkill skill)
        {
            if (skill == null || BaseStopwatchField == null) return;
            if (_spikesDef != null && skill.baseSkill != _spikesDef) return;
            SetBaseStopwatch(skill, 0f);
        }

        /// <summary>
        /// Falls back to the public stock if the field is missing or the read fails.
        /// </summary>
        private static int GetBaseStock(GenericSkill skill)
        {
            if (BaseStockField == null) return skill != null ? skill.stock : 0;
            try { return Convert.ToInt32(BaseStockField.GetValue(skill)); }
            catch (Exception) { return skill != null ? skill.stock : 0; }
        }

        /// <summary>
        /// Write failures are swallowed, leaving the base stock as it was.
        /// </summary>
        private static void SetBaseStock(GenericSkill skill, int value)
        {
            if (BaseStockField == null) return;
            try { BaseStockField.SetValue(skill, value); }
            catch (Exception) { }
        }

        private static float GetBaseStopwatch(GenericSkill skill)
        {
            if (BaseStopwatchField == null) return 0f;
            try { return Convert.ToSingle(BaseStopwatchField.GetValue(skill)); }
            catch (Exception) { return 0f; }
        }

        private static void SetBaseStopwatch(GenericSkill skill, float value)
        {
            if (BaseStopwatchField == null) return;
            try { BaseStopwatchField.SetValue(skill, value); }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the skill's own GetBaseMaxStock when it can, otherwise the SkillDef's baseMaxStock,
        /// and 1 if neither is available.
        /// </summary>
        private static int GetBaseMaxStock(GenericSkill skill)
        {
            if (GetBaseMaxStockMethod != null && skill != null)
            {
                try { return Convert.ToInt32(GetBaseMaxStockMethod.Invoke(skill, null)); }
                catch (Exception) { }
            }
            return _spikesDef != null ? _spikesDef.baseMaxStock : 1;
        }

        /// <summary>
        /// Skips the innermost three frames (this method and the two beneath it) and lists at most
        /// five further frames, innermost first, as Type.Method joined by " &lt;- "; it returns an
        /// empty string when nothing remains.
        /// </summary>
        private static string CallerPath()
        {
            var trace = new System.Diagnostics.StackTrace(3, false);
            var path = new StringBuilder();
            int frames = Mathf.Min(trace.FrameCount, 5);
            for (int i = 0; i < frames; i++)
            {
                MethodBase m = trace.GetFrame(i).GetMethod();
                if (path.Length > 0) path.Append(" <- ");
                path.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append(".").Append(m.Name);
            }
            return path.Length > 0 ? " [" + path.ToString() + "]" : "";
        }

        /// <summary>
        /// Matches on skillDef, the skill currently in the slot, unlike the RechargeBaseSkill pair.
        /// The original dt is kept for the log before a step above the threshold is zeroed, so that
        /// call advances neither stopwatch nor stock.
        /// </summary>
        private static void RunRechargePrefix(GenericSkill __instance, ref float dt)
        {
            _rechargeTracked = false;
            if (__instance == null || _spikesDef == null || __instance.skillDef != _spikesDef) return;
            _rechargeTracked = true;
            _rechargeStockBefore = __instance.stock;
            _rechargeStopwatchBefore = __instance.rechargeStopwatch;
            _rechargeDt = dt;
            if (IgnoreCritRefund() && dt > ExternalRechargeThreshold) dt = 0f;
        }

        /// <summary>
        /// Logs only calls that changed the stock, with "外部推进" appended when the original step
        /// exceeded the threshold.
        /// </summary>
        private static void RunRechargePostfix(GenericSkill __instance)
        {
            if (!_rechargeTracked || __instance == null) return;
            _rechargeTracked = false;
            if (__instance.stock == _rechargeStockBefore) return;
            if (_diagCount >= DiagnosticCount) return;
            _diagCount++;
            Log(LogLevel.Info, "月之刺回层 #" + _diagCount.ToString() + "（t="
                               + Time.time.ToString("0.0") + "s）：" + _rechargeStockBefore.ToString()
                               + " → " + __instance.stock.ToString() + " 层，本次推进 "
                               + _rechargeDt.ToString("0.###") + "s，冷却计时 "
                               + _rechargeStopwatchBefore.ToString("0.##") + " → "
                               + __instance.rechargeStopwatch.ToString("0.##") + "，冷却上限 "
                               + FinalIntervalOf(__instance).ToString("0.##") + "s，最大层数 "
                               + __instance.maxStock.ToString()
                               + (_rechargeDt > ExternalRechargeThreshold ? "（外部推进）" : ""));
        }

        /// <summary>
        /// Records the base stock just before an override on the spikes slot is removed;
        /// AssignSkillPostfix then compares the reassigned stock against it.
        /// </summary>
        private static void UnsetSkillOverridePrefix(GenericSkill __instance)
        {
            if (!KeepStockOnReassign() || __instance == null || _spikesDef == null) return;
            if (__instance.baseSkill != _spikesDef || BaseStockField == null) return;
            _keepPending = true;
            _keepStock = GetBaseStock(__instance);
            _keepStamp = Time.time;
        }

        private static void AssignSkillPostfix(GenericSkill __instance, SkillDef newSkillDef)
        {
            if (!_keepPending) return;
            // The pending flag is consumed by the first AssignSkill call of any kind, so a
            // snapshot is never reused for a later assignment.
            _keepPending = false;
            if (__instance == null || _spikesDef == null || newSkillDef != _spikesDef) return;
            // Restores only within 2 seconds of the unset and only if stock went up; example: kept
            // 0 and reassigned to 4 becomes 0 again, while a reassigned stock of 0 or less is left
            // as is.
            if (Time.time - _keepStamp > 2f || __instance.stock <= _keepStock) return;
            if (_keepDiagCount < DiagnosticCount)
            {
                _keepDiagCount++;
                Log(LogLevel.Info, "月之刺层数保护 #" + _keepDiagCount.ToString()
                                   + "：技能覆盖结束，原版要补到 " + __instance.stock.ToString()
                                   + " 层，已保住 " + _keepStock.ToString() + " 层（冷却计时 "
                                   + __instance.rechargeStopwatch.ToString("0.##") + "s / "
                                   + FinalIntervalOf(__instance).ToString("0.##") + "s）。");
            }
            // Writes through the stock property, so the set_stock diagnostics also record this
            // restore.
            __instance.stock = _keepStock;
        }

        /// <summary>
        /// Takes the first catalog SkillDef whose activation state type is LunarSpikes; a def whose
        /// state type cannot be read is treated as no match.
        /// </summary>
        private static void SkillCatalogInitPostfix()
        {
            if (!IsEnabled) return;
            try
            {
                SkillDef spikesDef = null;
                foreach (SkillDef candidate in SkillCatalog.allSkillDefs)
                {
                    if (candidate == null) continue;
                    Type stateType = null;
                    try { stateType = candidate.activationState.stateType; }
                    catch (Exception) { stateType = null; }
                    if (stateType == typeof(LunarSpikes))
                    {
                        spikesDef = candidate;
                        break;
                    }
                }
                if (spikesDef == null)
                {
                    Log(LogLevel.Warning, "月之刺充能：技能目录里没找到 LunarSpikes 的 SkillDef，没改动。");
                    return;
                }
                _spikesDef = spikesDef;

                float oldInterval = spikesDef.baseRechargeInterval;
                // The previous recharge stock is read only for the log; it stays null when the
                // field was not found.
                object oldStock = RechargeStockField != null ? RechargeStockField.GetValue(spikesDef) : null;

                // The catalog's SkillDef object itself is modified and becomes the one all later
                // comparisons use.
                spikesDef.baseRechargeInterval = Interval();
                if (RechargeStockField != null)
                    RechargeStockField.SetValue(spikesDef, RechargeStock());

                Log(LogLevel.Info, "月之刺充能：SkillDef「" + spikesDef.skillName + "」（" + spikesDef.skillNameToken + "）"
                                   + "冷却 " + oldInterval.ToString("0.##") + "s → " + spikesDef.baseRechargeInterval.ToString("0.##")
                                   + "s，单次充能 " + (oldStock != null ? oldStock.ToString() : null) + " → "
                                   + RechargeStock().ToString() + " 层。"
                                   + " [类型=" + spikesDef.GetType().Name
                                   + "，基础层数=" + spikesDef.baseMaxStock.ToString()
                                   + "，技能结束后才开始冷却=" + spikesDef.beginSkillCooldownOnSkillEnd.ToString() + "]");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "月之刺充能补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages written before Init supplies a logger are dropped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
