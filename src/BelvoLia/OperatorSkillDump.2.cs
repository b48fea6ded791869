/*
 * Hooks a logging postfix onto SkillCatalog.Init so that, after the catalog has been filled, the
 * Operator skill definitions are written to the log. Init has to run before Patch, because it
 * stores the logger and binds the on/off switch that Patch reads. The switch is read only in
 * Patch, so changing it takes effect on the next launch. If Init was never called, IsEnabled
 * counts as on and Log drops every message, because no logger is stored.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BelvoLia
{
    /// <summary>
    /// Dump of every Operator (DroneTech) skill definition registered in SkillCatalog, printed
    /// whenever SkillCatalog.Init runs (game boot). One log line per skill whose name token starts
    /// with DRONETECH_: token | state class | cooldown | recharge stock | must key press.
    /// Log-only — no gameplay change. Deliberately never throws from the
    /// catalog hook so it can never abort SkillCatalog.Init.
    /// </summary>
    public static class OperatorSkillDump
    {
        private const string Section = "Operator";
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "OperatorSkillDumpEnabled", true,
                "是否在日志里打印操作员的技能清单（token / 状态类 / 冷却 / 层数），用来核对技能定位。");
        }

        /// <summary>
        /// Adds nothing to a combined summary line; it always returns an empty string.
        /// </summary>
        public static string Summary() { return string.Empty; }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled) { return; }

            // AccessTools looks the method up by name, so a null result means SkillCatalog has no
            // method called Init; the dump is then skipped with a warning rather than throwing.
            var target = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (target == null)
            {
                Log(LogLevel.Warning, "操作员技能清单：取不到 SkillCatalog.Init。");
                return;
            }
            harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(OperatorSkillDump), nameof(InitPostfix))));
            Log(LogLevel.Message, "补丁已挂载：SkillCatalog.Init <- InitPostfix（打印操作员技能清单）");
        }

        private static void InitPostfix()
        {
            try
            {
                int count = 0;
                foreach (SkillDef def in SkillCatalog.allSkillDefs)
                {
                    // Null entries and definitions without a name token are skipped before the
                    // prefix test, so StartsWith is never called on null.
                    if (def == null || string.IsNullOrEmpty(def.skillNameToken)) { continue; }
                    // Case-insensitive ordinal match, so dronetech_ and DRONETECH_ both pass.
                    if (!def.skillNameToken.StartsWith("DRONETECH_", StringComparison.OrdinalIgnoreCase)) { continue; }
                    count++;
                    string stateName = "<无>";
                    if (def.activationState.stateType != null)
                    {
                        stateName = def.activationState.stateType.Name;
                    }
                    // The cooldown uses format 0.###, which drops trailing zeros and keeps at most
                    // three decimals: 2.5 prints as 2.5 and 1.23456 prints as 1.235.
                    Log(LogLevel.Message,
                        "操作员技能 #" + count + "：" + def.skillNameToken
                        + " | 状态=" + stateName
                        + " | 冷却=" + def.baseRechargeInterval.ToString("0.###")
                        + " | 层数=" + def.rechargeStock
                        + " | 需要按键=" + def.mustKeyPress);
                }
                Log(LogLevel.Message, "操作员技能清单打印完毕，共 " + count + " 条。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "操作员技能清单异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) { _log.Log(level, message); }
        }
    }
}
