/*
 * Sets the recharge interval of one utility skill def from config once the skill catalog has been
 * built, and logs the old and new values. A postfix on SkillCatalog.Init scans the catalog and
 * changes the first def that matches. A def matches if its name token contains the target token,
 * or if its activation state's type name contains the skill name. Only that def's field is
 * written; the entity states are left alone. Init must run before Patch for the config values to
 * apply.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NorneTec
{
    // SHIFT「子午线意志」冷却调整：把它的 SkillDef.baseRechargeInterval 改成配置值（默认 10 秒，与原版相同）。
    // 只动这一个技能 def，技能状态本身不改。
    // 在 SkillCatalog.Init 之后把目标 SkillDef 的 baseRechargeInterval 改掉，并把改动打进日志。
    public static class MeridiansWillCooldown
    {
        private const string Section = "FalseSon";
        // 目标技能的语言 token。
        private const string NameToken = "FALSESON_UTILITY_ALT1_NAME";
        // 默认 10 秒（与原版相同）。
        private const float DefaultRechargeInterval = 10f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _rechargeInterval;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "MeridiansWillRechargeEnabled", true,
                "是否调整 SHIFT 备用技能「子午线意志」的冷却时间。");
            _rechargeInterval = cfg.Bind(Section, "MeridiansWillRechargeInterval", DefaultRechargeInterval,
                "SHIFT「子午线意志」的冷却时间（秒），原版 10 秒。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [子午线意志冷却:原版]";
            }

            return " [子午线意志冷却:" + Interval().ToString("0.##") + "s]";
        }

        /// <summary>
        /// Counts as enabled when the setting has not been bound yet.
        /// </summary>
        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// A missing or non-positive setting gives 10 s. For example, 0 or -2 both become 10.
        /// </summary>
        private static float Interval()
        {
            var value = _rechargeInterval != null ? _rechargeInterval.Value : DefaultRechargeInterval;
            return value > 0f ? value : DefaultRechargeInterval;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "子午线意志冷却：按配置保持原版。");
                return;
            }

            // If SkillCatalog.Init cannot be found, the method logs an error and attaches nothing.
            var init = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (init == null)
            {
                Log(LogLevel.Error, "子午线意志冷却补丁失败：取不到 SkillCatalog.Init。");
                return;
            }

            // 技能目录建好之后修改目标 SkillDef 的冷却。
            harmony.Patch(init,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MeridiansWillCooldown), nameof(SkillCatalogInitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- SkillCatalogInitPostfix（子午线意志冷却 → "
                + Interval().ToString("0.##") + " 秒）");
        }

        /// <summary>
        /// Checks the setting again when the postfix runs. The catalog is read after it has been
        /// filled.
        /// </summary>
        private static void SkillCatalogInitPostfix()
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                SkillDef target = null;
                // If allSkillDefs is null, the loop throws, and the catch below logs the error.
                foreach (var def in SkillCatalog.allSkillDefs)
                {
                    if (def == null)
                    {
                        continue;
                    }

                    if (IsMeridiansWill(def))
                    {
                        target = def;
                        // Only the first def that matches is used, even if several would.
                        break;
                    }
                }

                if (target == null)
                {
                    Log(LogLevel.Warning, "子午线意志冷却：技能目录里没找到「子午线意志」的 SkillDef，没改动。");
                    return;
                }

                // The old interval is kept only for the log message.
                var oldInterval = target.baseRechargeInterval;
                target.baseRechargeInterval = Interval();

                Log(LogLevel.Info,
                    "子午线意志冷却：SkillDef「" + target.skillName + "」（" + target.skillNameToken + "）冷却 "
                    + oldInterval.ToString("0.##") + "s → " + target.baseRechargeInterval.ToString("0.##") + "s。"
                    + " [类型=" + target.GetType().Name
                    + "，基础层数=" + target.baseMaxStock
                    + "，技能结束后才开始冷却=" + target.beginSkillCooldownOnSkillEnd.ToString() + "]");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "子午线意志冷却补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the name token first, as a case-insensitive substring, so a longer token that
        /// contains the target also matches. It then falls back to the activation state's type
        /// name. Any exception during either check counts as no match.
        /// </summary>
        private static bool IsMeridiansWill(SkillDef def)
        {
            string token = null;
            try
            {
                token = def.skillNameToken;
            }
            catch (Exception)
            {
                token = null;
            }

            if (!string.IsNullOrEmpty(token) && token.IndexOf(NameToken, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // SkillDef.activationState 给出激活目标状态的类型，按类型名兜底识别。
            try
            {
                // If reading the state type throws, the empty catch below turns it into a false
                // result.
                var stateType = def.activationState.stateType;
                if (stateType != null
                    && stateType.Name.IndexOf("MeridiansWill", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
