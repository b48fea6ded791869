/*
 * Raises the max stock of the Loader's two secondary skills, then refreshes Loaders already in
 * play. Tick runs every frame. Until _skillDefsDone it calls ApplySkillDefs, which scans
 * SkillCatalog.allSkillDefs for the two tokens, remembers each skill's original baseMaxStock and
 * writes TargetStock into the shared SkillDef. After each enabled skill is written, every tenth
 * Tick runs RefreshLoaderBodies. That makes each matching secondary GenericSkill recalculate from
 * the changed SkillDef and optionally tops up its stock. _handled records refreshed GenericSkill
 * instances so each is processed once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工（Loader）的两个 M2 技能（格斗拳 + 刺拳）：
    /// 原版各自最多 1 层充能，这里改掉各自 SkillDef 的「最大充能数」baseMaxStock，让它们能多攒几层。
    ///
    /// SkillDef 改完后，场上已有的装卸工每 10 帧检查一次，
    /// 对还没处理过的 M2 技能调用 RecalculateValues()，按配置把充能补满。
    /// </summary>
    internal static class LoaderSecondaryStock
    {
        // 枚举 allSkillDefs，按 skillNameToken 精确匹配。
        internal const string HookToken = "LOADER_SECONDARY_NAME";
        internal const string YankHookToken = "LOADER_YANKHOOK_NAME";
        /// <summary>
        /// Fallback base for TargetStock when no base has been read, and the "from" value shown in
        /// Summary and logs.
        /// </summary>
        internal const int VanillaMaxStock = 1;

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hookEnabled;
        private static ConfigEntry<bool> _yankHookEnabled;
        private static ConfigEntry<int> _bonusStock;
        private static ConfigEntry<bool> _fillImmediately;

        /// <summary>
        /// Becomes true only once every enabled skill has been written; until then Tick keeps
        /// calling ApplySkillDefs and no body refresh happens.
        /// </summary>
        private static bool _skillDefsDone;
        private static bool _skillDefFailedLogged;
        /// <summary>
        /// Counts Ticks after the SkillDefs are done; a refresh runs only when it is a multiple of
        /// 10.
        /// </summary>
        private static int _frameCount;

        private static bool _hookApplied;      // 默认 M2（格斗拳）的 SkillDef 已改
        private static bool _yankHookApplied;  // 替代 M2（刺拳）的 SkillDef 已改

        // 第一次读到的原版最大充能数（-1 = 还没读到）
        private static int _hookBase = -1;
        /// <summary>
        /// -1 means not read yet. The first matching SkillDef fixes the base, so later passes
        /// compute the target from the original value rather than from an already raised one.
        /// </summary>
        private static int _yankHookBase = -1;

        // 已经刷过的装卸工技能（实例 ID）
        private static readonly Dictionary<int, byte> _handled = new Dictionary<int, byte>();
        /// <summary>
        /// Counts refreshed skills so only the first refresh is logged.
        /// </summary>
        private static int _bodiesRefreshed;
        private static bool _bodiesFailedLogged;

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

        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [M2充能:原版]";
            }

            string which = "";
            if (HookEnabled) which += "格斗拳";
            if (YankHookEnabled)
            {
                if (which.Length > 0) which += "/";
                which += "刺拳";
            }
            if (which.Length == 0) return " [M2充能:未启用任何技能]";
            return " [M2充能:" + which + " " + VanillaMaxStock + "→" + TargetStock(_hookBase) + "层]";
        }

        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        private static bool HookEnabled { get { return _hookEnabled == null || _hookEnabled.Value; } }
        private static bool YankHookEnabled { get { return _yankHookEnabled == null || _yankHookEnabled.Value; } }
        private static bool FillImmediately { get { return _fillImmediately == null || _fillImmediately.Value; } }

        private static int BonusStock()
        {
            // Negative bonuses clamp to 0; an unbound config uses 1.
            return _bonusStock == null ? 1 : Math.Max(0, _bonusStock.Value);
        }

        /// <summary>原版 1 层 + 加成，至少 1 层。</summary>
        private static int TargetStock(int baseStock)
        {
            // A base of 0 or the -1 sentinel falls back to 1. Example: base 1, bonus 2 gives 3;
            // base -1, bonus 0 gives 1. The Max below keeps the result at least 1.
            int vanilla = baseStock > 0 ? baseStock : VanillaMaxStock;
            return Math.Max(VanillaMaxStock, vanilla + BonusStock());
        }

        internal static void Tick()
        {
            if (!Enabled)
            {
                return;
            }

            // 一次性：把两个 M2 技能的「最大充能数」改掉（等 SkillCatalog 就绪）
            if (!_skillDefsDone)
            {
                // Returns quietly while the catalog is unavailable, so it is retried on each Tick
                // until the enabled skills are written.
                ApplySkillDefs();
            }

            // 之后每 10 帧把场上装卸工的 M2 重算一遍
            if (!_skillDefsDone)
            {
                return;
            }

            _frameCount++;
            // E.g. _frameCount values 10, 20 and 30 refresh, while 1 to 9 return.
            if (_frameCount % 10 != 0)
            {
                return;
            }

            RefreshLoaderBodies();
        }

        private static void ApplySkillDefs()
        {
            try
            {
                if (!SkillCatalog.skillsDefined.available)
                {
                    return;
                }

                IEnumerable<SkillDef> all = SkillCatalog.allSkillDefs;
                if (all == null)
                {
                    return;
                }

                foreach (SkillDef def in all)
                {
                    // Definitions without a name token cannot match either target and are skipped.
                    if (def == null || string.IsNullOrEmpty(def.skillNameToken))
                    {
                        continue;
                    }

                    bool isHook = string.Equals(def.skillNameToken, HookToken, StringComparison.Ordinal);
                    bool isYankHook = string.Equals(def.skillNameToken, YankHookToken, StringComparison.Ordinal);
                    if (!isHook && !isYankHook)
                    {
                        continue;
                    }

                    if (isHook)
                    {
                        // The base is read only on first sight so it keeps the original value
                        // across repeated passes.
                        if (_hookBase < 0)
                        {
                            _hookBase = def.baseMaxStock;
                        }

                        // Writes when not yet applied, or when the SkillDef no longer holds the
                        // target, e.g. it was set back to 1.
                        if (HookEnabled && (!_hookApplied || def.baseMaxStock != TargetStock(_hookBase)))
                        {
                            ApplyOne(def, _hookBase, ref _hookApplied, "默认 M2「格斗拳」");
                        }
                    }
                    else
                    {
                        if (_yankHookBase < 0)
                        {
                            _yankHookBase = def.baseMaxStock;
                        }

                        if (YankHookEnabled && (!_yankHookApplied || def.baseMaxStock != TargetStock(_yankHookBase)))
                        {
                            ApplyOne(def, _yankHookBase, ref _yankHookApplied, "替代 M2「刺拳」");
                        }
                    }
                }

                // 启用的技能都改好了才停止轮询；被配置关掉的 M2 不需要改。
                bool allDone = true;
                // A skill turned off in config counts as done, so turning both off ends polling at
                // once.
                if (HookEnabled && !_hookApplied) allDone = false;
                if (YankHookEnabled && !_yankHookApplied) allDone = false;

                if (allDone)
                {
                    _skillDefsDone = true;
                }
            }
            catch (Exception e)
            {
                // An exception leaves _skillDefsDone false, so the next Tick retries; only the
                // first failure is logged.
                if (!_skillDefFailedLogged)
                {
                    _skillDefFailedLogged = true;
                    Log(LogLevel.Warning, "装卸工 M2 充能：改 SkillDef 时异常（下一帧会重试）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void ApplyOne(SkillDef def, int baseStock, ref bool applied, string label)
        {
            int target = TargetStock(baseStock);
            // A SkillDef already at the target counts as applied, with no write and no log line.
            if (def.baseMaxStock == target)
            {
                applied = true;
                return;
            }

            int from = def.baseMaxStock;
            def.baseMaxStock = target;
            applied = true;

            Log(LogLevel.Info, label + " 充能上限已改：" + from + " 层 → " + target + " 层（SkillDef " + def.skillName
                + "，冷却 " + def.baseRechargeInterval.ToString("0.##") + " 秒；原版 " + VanillaMaxStock + " 层）。");
        }

        private static void RefreshLoaderBodies()
        {
            try
            {
                ReadOnlyCollection<CharacterBody> list = CharacterBody.readOnlyInstancesList;
                if (list == null)
                {
                    return;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    CharacterBody body = list[i];
                    if (body == null || body.skillLocator == null)
                    {
                        continue;
                    }

                    // M2（Secondary）槽位就是这两个技能
                    GenericSkill skill = body.skillLocator.secondary;
                    if (skill == null || skill.skillDef == null)
                    {
                        continue;
                    }

                    string token = skill.skillDef.skillNameToken;
                    bool isHook = string.Equals(token, HookToken, StringComparison.Ordinal);
                    bool isYankHook = string.Equals(token, YankHookToken, StringComparison.Ordinal);
                    if (!isHook && !isYankHook)
                    {
                        continue;
                    }
                    // 被配置关掉的技能本来不会改，跳过
                    if (isHook && !HookEnabled) continue;
                    if (isYankHook && !YankHookEnabled) continue;

                    // Instance IDs key the set, so each distinct GenericSkill object is refreshed
                    // once, not on every tenth frame.
                    int id = skill.GetInstanceID();
                    if (_handled.ContainsKey(id))
                    {
                        continue;
                    }
                    _handled[id] = 1;
                    // Past 512 IDs the set is emptied and only the current one kept; skills seen
                    // earlier may then be processed again on a later pass.
                    if (_handled.Count > 512)
                    {
                        _handled.Clear(); // 防止长局游戏里 Dictionary 无限涨
                        _handled[id] = 1; // 刚进来继续处理
                    }

                    // Uses the same stored base as the SkillDef write, e.g. base 1 and bonus 1
                    // give 2.
                    int target = TargetStock(isHook ? _hookBase : _yankHookBase);
                    // 按新的 SkillDef 重算 maxStock 等数值
                    skill.RecalculateValues();

                    // Only raises stock, never lowers it. Example: stock 1, maxStock 2, target 2
                    // gives min(2, max(1, 2)) = 2. Resetting rechargeStopwatch restarts the next
                    // recharge from zero.
                    if (FillImmediately && skill.stock < skill.maxStock)
                    {
                        skill.stock = Math.Min(skill.maxStock, Mathf.Max(skill.stock, target));
                        skill.rechargeStopwatch = 0f;
                    }

                    _bodiesRefreshed++;
                    // Only the first refresh is logged, to keep the log short across many bodies.
                    if (_bodiesRefreshed == 1)
                    {
                        Log(LogLevel.Info, "装卸工已按新层数重算 M2 数值：目标 " + target + " 层，当前 " + skill.stock + "/" + skill.maxStock + "（技能 " + skill.skillDef.skillName + "）。");
                    }
                }
            }
            catch (Exception e)
            {
                if (!_bodiesFailedLogged)
                {
                    _bodiesFailedLogged = true;
                    Log(LogLevel.Warning, "装卸工 M2 充能：刷新场上角色时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
