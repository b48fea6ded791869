/*
 * Replaces the recharge time of every skill definition whose skillNameToken equals SkillToken with
 * a configured number of seconds. Init binds the config entry and stores the logger. Patch then
 * attaches postfixes to SkillCatalog.Init and SkillLocator.Awake, and both postfixes run the same
 * Apply pass over SkillCatalog.allSkillDefs. A configured value of 0 or less turns the feature
 * off: Patch attaches nothing and Apply returns at once. Init must run before Patch, because until
 * then Cooldown returns DefaultCooldown instead of the configured value.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace WelreVex
{
    /// <summary>
    /// 侍僧替代 Secondary 技能「灵魂瓮」的冷却修改：
    /// 补丁 SkillCatalog.Init（并兜底 SkillLocator.Awake），把 skillNameToken 为
    /// ACOLYTE_SECONDARY_ALT_NAME 的技能 baseRechargeInterval 从原版 6 秒改为可配置的冷却（默认 7 秒）。
    /// 配置填 0 或负数则保持原版不改。
    /// </summary>
    internal static class AcolyteSoulJarCooldown
    {
        private const string Section = "Acolyte";
        /// <summary>
        /// Used only in the Summary text. Apply reads the real previous value from the skill
        /// definition itself.
        /// </summary>
        private const float VanillaCooldown = 6f;
        private const float DefaultCooldown = 7f;
        /// <summary>灵魂瓮技能的 skillNameToken。</summary>
        private const string SkillToken = "ACOLYTE_SECONDARY_ALT_NAME";

        /// <summary>
        /// Null until Init binds it. In that state Cooldown falls back to DefaultCooldown.
        /// </summary>
        private static ConfigEntry<float> _cooldown;
        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first change is made, so only one change is logged for the whole process,
        /// even though Apply runs again on every SkillLocator.Awake.
        /// </summary>
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _cooldown = cfg.Bind(
                Section, "SoulJarCooldown", DefaultCooldown,
                "侍僧替代 Secondary「灵魂瓮」的冷却时间（秒）。原版 6 秒，这里默认改成 7 秒。\n" +
                "填 0 或负数 = 保持原版不改。");
        }

        public static string Summary()
        {
            float cd = Cooldown();
            if (cd <= 0f) return " [灵魂瓮冷却:原版]";
            // With 7.5 configured, the result is " [灵魂瓮冷却:6s→7.5s]". With 7 configured, the "0.##"
            // format drops the decimals and gives "7s".
            return " [灵魂瓮冷却:" + VanillaCooldown.ToString("0") + "s→" + cd.ToString("0.##") + "s]";
        }

        private static float Cooldown()
        {
            return _cooldown != null ? _cooldown.Value : DefaultCooldown;
        }

        public static void Patch(Harmony harmony)
        {
            // Read only once, at patch time. A non-positive value here means no hooks are
            // installed, so raising the entry later has no effect until Patch runs again.
            float cd = Cooldown();
            if (cd <= 0f)
            {
                Log(LogLevel.Info, "灵魂瓮冷却：按配置保持原版（6 秒）。");
                return;
            }
            // AccessTools.Method returns null when the method is not found. Each hook is attached
            // or skipped on its own.
            MethodInfo init = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (init != null)
            {
                harmony.Patch(init, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(AcolyteSoulJarCooldown), "InitPostfix")));
            }
            // Runs Apply again whenever a SkillLocator wakes, so the value is written back if it
            // was reset after the catalog pass.
            MethodInfo locatorAwake = AccessTools.Method(typeof(SkillLocator), "Awake");
            if (locatorAwake != null)
            {
                harmony.Patch(locatorAwake, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(AcolyteSoulJarCooldown), "LocatorAwakePostfix")));
            }
            Log(LogLevel.Info, "补丁已挂载：灵魂瓮冷却（SkillCatalog.Init / SkillLocator.Awake 兜底 → "
                + cd.ToString("0.##") + " 秒）");
        }

        private static void InitPostfix()
        {
            Apply();
        }

        private static void LocatorAwakePostfix()
        {
            Apply();
        }

        private static void Apply()
        {
            float cd = Cooldown();
            if (cd <= 0f) return;
            try
            {
                foreach (SkillDef def in SkillCatalog.allSkillDefs)
                {
                    // Every matching definition is changed, not just the first one found.
                    if (def == null) continue;
                    if (def.skillNameToken != SkillToken) continue;
                    // Definitions already within 0.001 s of the target are skipped. This makes the
                    // repeated Awake passes neither rewrite nor log anything.
                    if (Math.Abs(def.baseRechargeInterval - cd) < 1e-3f) continue;
                    float old = def.baseRechargeInterval;
                    def.baseRechargeInterval = cd;
                    if (!_logged)
                    {
                        _logged = true;
                        Log(LogLevel.Info, "侍僧「灵魂瓮」冷却：" + old.ToString("0.##")
                            + " → " + def.baseRechargeInterval.ToString("0.##")
                            + " 秒（" + def.skillNameToken + "）。");
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole pass. Definitions later in the list keep their old
                // value until the next Apply.
                Log(LogLevel.Warning, "灵魂瓮冷却异常（已忽略）："
                    + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
