/*
 * Raises the charge cap of the Loader's two secondary skills in two stages, both driven by Tick.
 * The first stage edits each matching SkillDef's baseMaxStock once the skill catalog is ready,
 * retrying every frame until every enabled skill has been handled. The second stage runs every
 * tenth frame after that: it walks live character bodies and makes each matching secondary skill
 * instance recalculate, then optionally refill it. The original baseMaxStock values cached in the
 * first stage feed the target count used by both stages and by Summary.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工的两个 M2：默认的「格斗拳」（`LOADER_SECONDARY_NAME`）和替代的「刺拳」（`LOADER_YANKHOOK_NAME`），
    /// 原版各只能攒 1 层充能。本类把它们的可充能层数往上调。
    ///
    /// 实现上分两步：
    ///   1. SkillCatalog 就绪后，把两个 M2 的 SkillDef.baseMaxStock 改成「原版层数 + BonusStock」。
    ///   2. 每 10 帧扫描一次场上的角色，对 secondary 是这两个 M2 的技能调用一次 RecalculateValues()，
    ///      FillImmediately 为真时顺手把 stock 补到目标值（不超过新的 maxStock）。
    /// </summary>
    internal static class LoaderSecondaryStock
    {
        // 两个 M2 的 SkillDef.skillNameToken：
        //   - 默认 M2『格斗拳』 LOADER_SECONDARY_NAME
        //   - 替代 M2『刺拳』 LOADER_YANKHOOK_NAME
        internal const string HookToken = "LOADER_SECONDARY_NAME";
        internal const string YankHookToken = "LOADER_YANKHOOK_NAME";
        /// <summary>
        /// TargetStock also uses this as the base whenever the cached base is not positive, for
        /// example before any SkillDef has been seen.
        /// </summary>
        internal const int VanillaMaxStock = 1;   // 原版两个都是 1 层

        // ===================== 日志 / 配置 =====================

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hookEnabled;            // 只动默认 M2（格斗拳）
        private static ConfigEntry<bool> _yankHookEnabled;        // 只动替代 M2（刺拳）
        private static ConfigEntry<int> _bonusStock;              // 额外层数；baseMaxStock 本来就是 1，+1 → 2 层
        private static ConfigEntry<bool> _fillImmediately;        // 生效那一刻是否直接把充能补满（而不是等下一个冷却周期才回满）

        /// <summary>
        /// Until this runs, every config entry is null, so each toggle getter reads as on and
        /// BonusStock reads as 1.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind("次要技能.M2充能", "Enabled", true,
                "是否让装卸工的两个 M2「格斗拳」「刺拳」都能多攒充能层数。");
            _hookEnabled = config.Bind("次要技能.M2充能", "ApplyToHook", true,
                "是否作用于默认 M2「格斗拳」（LOADER_SECONDARY_NAME）。");
            _yankHookEnabled = config.Bind("次要技能.M2充能", "ApplyToYankHook", true,
                "是否作用于替代 M2「刺拳」（LOADER_YANKHOOK_NAME）。");
            _bonusStock = config.Bind("次要技能.M2充能", "BonusStock", 1,
                "额外充能层数：1 = 由原版的 1 层变成 2 层；2 = 3 层；0 = 原版。");
            _fillImmediately = config.Bind("次要技能.M2充能", "FillImmediately", true,
                "改动生效的那一刻是否直接把充能补满（否则要等一个冷却周期才回满）。");
        }

        /// <summary>
        /// The shown target is always computed from the default M2's cached base, even when only
        /// the alternate M2 is enabled. Before that base is cached, -1 falls back to 1, so the
        /// default config shows "1→2".
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled) return " [M2充能:原版]";
            string tag = "";
            if (HookEnabled) tag += "格斗拳";
            if (YankHookEnabled) tag += (tag.Length > 0 ? "/" : "") + "刺拳";
            if (tag.Length == 0) return " [M2充能:未启用任何技能]";
            return " [M2充能:" + tag + " " + VanillaMaxStock + "→" + TargetStock(_hookBase) + "层]";
        }

        /// <summary>
        /// A null entry counts as enabled; the next three getters follow the same rule.
        /// </summary>
        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        private static bool HookEnabled { get { return _hookEnabled == null || _hookEnabled.Value; } }
        private static bool YankHookEnabled { get { return _yankHookEnabled == null || _yankHookEnabled.Value; } }
        private static bool FillImmediately { get { return _fillImmediately == null || _fillImmediately.Value; } }
        /// <summary>
        /// A negative config value is clamped to 0, and a missing entry gives 1.
        /// </summary>
        private static int BonusStock() { return _bonusStock == null ? 1 : Math.Max(0, _bonusStock.Value); }
        /// <summary>
        /// Example: base 1 with bonus 1 gives 2. An uncached base of -1 with bonus 0 gives 1+0 = 1.
        /// The outer Math.Max keeps the result at 1 or more.
        /// </summary>
        private static int TargetStock(int baseStock) { return Math.Max(1, (baseStock > 0 ? baseStock : VanillaMaxStock) + BonusStock()); }

        // ===================== 运行时 =====================

        private static bool _skillDefsDone = false;     // SkillDef 改动（需要 SkillCatalog 就绪）已全部处理完
        private static bool _skillDefFailedLogged = false;
        private static int _frameCount = 0;

        // ---- SkillDef 改动 ----

        private static bool _hookApplied = false;
        private static bool _yankHookApplied = false;

        // ---- 场上角色刷新 ----

        private static readonly Dictionary<int, byte> _handled = new Dictionary<int, byte>();
        /// <summary>
        /// -1 means not seen yet. The value is written once, from the first matching SkillDef,
        /// before any edit to it.
        /// </summary>
        private static int _hookBase = -1;              // 缓存原版 baseMaxStock，避免之后从 SkillDef 读到「已被改过」的值
        private static int _yankHookBase = -1;
        private static int _bodiesRefreshed = 0;
        private static bool _bodiesFailedLogged = false;

        /// <summary>Main.Update() 里逐帧调用：改 SkillDef + 按节奏扫描装卸工身体。</summary>
        internal static void Tick()
        {
            // Turning this off only stops further work; SkillDefs already edited keep their raised
            // baseMaxStock.
            if (!Enabled) return;

            // (1) 改 SkillDef：SkillCatalog 需要先 OK，取不到时这一帧直接返回，下一帧再试
            if (!_skillDefsDone) ApplySkillDefs();
            // Body scanning waits for the SkillDef stage. If an enabled skill's token never turns
            // up in the catalog, scanning never starts.
            if (!_skillDefsDone) return;

            // (2) 扫描身体不用每帧做，按 10 帧一次的节奏
            _frameCount++;
            // _frameCount only counts frames after the SkillDef stage has finished, so the first
            // scan happens on the tenth such frame.
            if (_frameCount % 10 != 0) return;
            RefreshLoaderBodies();
        }

        // ---------- (1) 改 SkillDef ----------

        /// <summary>
        /// 从 SkillCatalog 里拿到两个 M2 的 SkillDef，把 baseMaxStock 提到配置的目标层数。
        /// token 按 StringComparison.Ordinal 比较；只有开启的那几个都处理到了才把 _skillDefsDone 置位（哪边暂时缺失就下一帧再试）。
        /// </summary>
        private static void ApplySkillDefs()
        {
            try
            {
                // Returning here leaves every flag untouched, so the next Tick simply tries again.
                if (!RoR2.Skills.SkillCatalog.skillsDefined.available) return;   // 游戏还没建好
                var all = RoR2.Skills.SkillCatalog.allSkillDefs;
                if (all == null) return;

                foreach (var def in all)
                {
                    if (def == null || string.IsNullOrEmpty(def.skillNameToken)) continue;
                    bool isHook = string.Equals(def.skillNameToken, HookToken, StringComparison.Ordinal);
                    bool isYank = string.Equals(def.skillNameToken, YankHookToken, StringComparison.Ordinal);
                    if (!isHook && !isYank) continue;

                    if (isHook)
                    {
                        // The base is cached before the enable check, so the original value is
                        // kept even while this skill's toggle is off.
                        if (_hookBase < 0) _hookBase = def.baseMaxStock;   // 第一次看到就记原版值
                        if (!HookEnabled) continue;                        // 开关关掉时不动它
                        // ApplyOne runs on first sight. On later passes it runs again only if the
                        // field no longer equals the target.
                        if (!_hookApplied || def.baseMaxStock != TargetStock(_hookBase))
                            ApplyOne(def, _hookBase, ref _hookApplied, "默认 M2「格斗拳」");
                    }
                    else
                    {
                        if (_yankHookBase < 0) _yankHookBase = def.baseMaxStock;
                        if (!YankHookEnabled) continue;
                        if (!_yankHookApplied || def.baseMaxStock != TargetStock(_yankHookBase))
                            ApplyOne(def, _yankHookBase, ref _yankHookApplied, "替代 M2「刺拳」");
                    }
                }

                // 只有开关打开的那几个都处理到了才算做完
                bool allDone = true;
                // With both toggles off, allDone stays true and the stage ends with no edits. Once
                // _skillDefsDone is set, this method never runs again, so later config changes do
                // not reach the SkillDefs.
                if (HookEnabled && !_hookApplied) allDone = false;
                if (YankHookEnabled && !_yankHookApplied) allDone = false;
                if (allDone) _skillDefsDone = true;
            }
            catch (Exception e)
            {
                // 出错不能影响游戏：吞掉，下一帧再试
                if (!_skillDefFailedLogged)
                {
                    // Only the first failure is logged; the retries on later frames continue
                    // silently.
                    _skillDefFailedLogged = true;
                    Log(LogLevel.Warning, "装卸工 M2 充能：改 SkillDef 时异常（下一帧会重试）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>把 baseMaxStock 改成目标层数；已经是目标值时只置位 applied。</summary>
        private static void ApplyOne(RoR2.Skills.SkillDef def, int baseStock, ref bool applied, string label)
        {
            int target = TargetStock(baseStock);
            // If the value already equals the target, the skill is marked applied without a log
            // line.
            if (def.baseMaxStock == target)
            {
                applied = true;
                return;
            }
            int old = def.baseMaxStock;
            def.baseMaxStock = target;
            applied = true;
            Log(LogLevel.Info, label + " 充能上限已改：" + old + " 层 → " + target + " 层（SkillDef " + def.skillName + "，冷却 " + def.baseRechargeInterval.ToString("0.##") + " 秒；原版 " + VanillaMaxStock + " 层）。");
        }

        // ---------- (2) 刷新场上装卸工 ----------

        /// <summary>
        /// 扫描 CharacterBody.readOnlyInstancesList，对 secondary 是这两个 M2 的技能调用 RecalculateValues()；
        /// FillImmediately 时顺手把 stock 补到目标（不超过新 maxStock）。每个技能实例只刷一次（实例 ID 记进 _handled）。
        /// </summary>
        private static void RefreshLoaderBodies()
        {
            try
            {
                var bodies = RoR2.CharacterBody.readOnlyInstancesList;
                if (bodies == null) return;
                for (int i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    if (body == null || body.skillLocator == null) continue;
                    var sec = body.skillLocator.secondary;
                    if (sec == null || sec.skillDef == null) continue;

                    string token = sec.skillDef.skillNameToken;
                    bool isHook = string.Equals(token, HookToken, StringComparison.Ordinal);
                    bool isYank = string.Equals(token, YankHookToken, StringComparison.Ordinal);
                    if (!isHook && !isYank) continue;
                    if (isHook && !HookEnabled) continue;
                    if (isYank && !YankHookEnabled) continue;

                    // Each skill instance is handled once. A refill therefore happens once per
                    // instance, not every time its stock drops.
                    int id = sec.GetInstanceID();
                    if (_handled.ContainsKey(id)) continue;
                    // The instance is marked before it is recalculated. If an exception is thrown
                    // below, this instance stays marked and is not retried.
                    _handled[id] = 1;
                    // Past 512 entries the set is wiped except for the current ID. Earlier
                    // instances that are still alive can then be recalculated and refilled again
                    // on a later scan.
                    if (_handled.Count > 512) { _handled.Clear(); _handled[id] = 1; }

                    int target = TargetStock(isHook ? _hookBase : _yankHookBase);
                    // Asked to recalculate so that an instance created before the SkillDef edit
                    // can reflect the raised baseMaxStock; the maxStock read afterwards caps the
                    // fill.
                    sec.RecalculateValues();
                    if (FillImmediately && sec.stock < sec.maxStock)
                    {
                        // Example: stock 1, target 2, maxStock 3 gives min(3, max(1, 2)) = 2, so
                        // the fill stops at the target rather than at maxStock. Math.Max means
                        // stock is never lowered.
                        int filled = Math.Min(sec.maxStock, Math.Max(sec.stock, target));
                        sec.stock = filled;
                        // Resetting the recharge timer makes the next charge start a full interval
                        // from now.
                        sec.rechargeStopwatch = 0f;
                    }

                    _bodiesRefreshed++;
                    // Only the first refreshed instance is logged.
                    if (_bodiesRefreshed == 1)
                        Log(LogLevel.Info, "装卸工已按新层数重算 M2 数值：目标 " + target + " 层，当前 " + sec.stock + "/" + sec.maxStock + "（技能 " + sec.skillDef.skillName + "）。");
                }
            }
            catch (Exception e)
            {
                // 遍历时角色被销毁等情况全部吞掉，下次继续
                if (!_bodiesFailedLogged)
                {
                    // Only the first failure is logged; later scans still run.
                    _bodiesFailedLogged = true;
                    Log(LogLevel.Warning, "装卸工 M2 充能：刷新场上角色时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
