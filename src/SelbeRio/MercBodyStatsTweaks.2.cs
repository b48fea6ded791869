/*
 * Replaces the Mercenary body's base and per-level health regeneration just before each
 * CharacterBody.RecalculateStats call, so the recalculation works with the configured numbers.
 * Init binds the three config entries. Patch checks the enable switch once and installs nothing
 * when it is off; the prefix checks it again on every call. The prefix runs for every body,
 * filters out non-Mercenary bodies through IsMerc, and writes each stat only when it differs from
 * the target. The log-once flags and recorded originals are static, so they are shared by all
 * bodies in the process.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelbeRio
{
    /// <summary>
    /// Overrides the Mercenary's baseRegen / levelRegen in a prefix on CharacterBody.RecalculateStats(),
    /// so the configured values feed that recalculation. A value of 0 or less leaves that stat unchanged.
    /// The first time a Mercenary is seen, its original values are logged.
    /// </summary>
    public static class MercBodyStatsTweaks
    {
        private const string MercBodyPrefabName = "MercBody";
        private const string MercBodyNameToken = "MERC_BODY_NAME";

        private static ConfigEntry<bool> _enable;
        private static ConfigEntry<float> _baseRegen;
        private static ConfigEntry<float> _levelRegen;
        private static ManualLogSource _log;
        private static bool _logged;
        /// <summary>
        /// Limits the exception warning to the first failure of the session; later failures are
        /// dropped silently.
        /// </summary>
        private static bool _errorLogged;
        /// <summary>
        /// -1 marks "not yet recorded"; both values are filled from the first Mercenary body the
        /// prefix sees.
        /// </summary>
        private static float _originalBaseRegen = -1f;
        private static float _originalLevelRegen = -1f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enable = cfg.Bind("BodyStats", "Enable", true,
                "是否改动雇佣兵的生命恢复。关掉则完全保持原版（基础 1/s，每级 +0.2/s）。");
            _baseRegen = cfg.Bind("BodyStats", "BaseRegen", 2.5f,
                "雇佣兵的「基础生命恢复」（每秒回复量，不含等级成长）。原版是 1。\n" +
                "填 0 或负数 = 不改这项。");
            _levelRegen = cfg.Bind("BodyStats", "LevelRegen", 0.5f,
                "雇佣兵「每升一级」额外获得的生命恢复（每秒）。原版是 0.2。\n" +
                "填 0 或负数 = 不改这项。");
        }

        public static void Patch(Harmony harmony)
        {
            // With the switch off at patch time the prefix is never installed, so turning it on
            // later needs a restart.
            if (_enable == null || !_enable.Value)
            {
                return;
            }

            System.Reflection.MethodInfo target = null;
            try
            {
                target = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "生命恢复改动未生效：反射拿不到 CharacterBody.RecalculateStats()：" + ex.Message);
                return;
            }
            if (target == null)
            {
                Log(LogLevel.Warning, "生命恢复改动未生效：找不到 CharacterBody.RecalculateStats()。");
                return;
            }

            var prefix = new HarmonyMethod(AccessTools.Method(typeof(MercBodyStatsTweaks), nameof(RecalculateStatsPrefix)));
            harmony.Patch(target, prefix: prefix);
            Log(LogLevel.Message, "补丁已挂载：CharacterBody.RecalculateStats() <- RecalculateStatsPrefix()（雇佣兵生命恢复 MercBody）");
        }

        public static string Summary()
        {
            if (_enable == null || !_enable.Value)
            {
                return " [生命恢复:原版]";
            }
            // With the defaults this prints " [生命恢复:2.5/s 每级+0.5]". Values of 0 or below are
            // printed as they stand even though the prefix leaves those stats alone.
            float baseRegen = _baseRegen == null ? 2.5f : _baseRegen.Value;
            float levelRegen = _levelRegen == null ? 0.5f : _levelRegen.Value;
            return " [生命恢复:" + baseRegen.ToString("0.##") + "/s 每级+" + levelRegen.ToString("0.##") + "]";
        }

        public static void RecalculateStatsPrefix(CharacterBody __instance)
        {
            if (_enable == null || !_enable.Value || __instance == null)
            {
                return;
            }
            if (!IsMerc(__instance))
            {
                return;
            }
            try
            {
                float targetBase = _baseRegen == null ? 2.5f : _baseRegen.Value;
                float targetLevel = _levelRegen == null ? 0.5f : _levelRegen.Value;

                // Only the first Mercenary seen triggers this log; each printed target is the
                // configured value, or the original when the target is 0 or below.
                if (!_logged)
                {
                    _logged = true;
                    _originalBaseRegen = __instance.baseRegen;
                    _originalLevelRegen = __instance.levelRegen;
                    Log(LogLevel.Message,
                        "雇佣兵原版生命恢复基准：基础 " + _originalBaseRegen.ToString("0.##") + "/s、每级 +"
                        + _originalLevelRegen.ToString("0.##") + "/s；将覆写为基础 "
                        + (targetBase > 0f ? targetBase.ToString("0.##") : _originalBaseRegen.ToString("0.##")) + "/s、每级 +"
                        + (targetLevel > 0f ? targetLevel.ToString("0.##") : _originalLevelRegen.ToString("0.##")) + "/s。");
                }

                // The 0.0001 tolerance skips the write when the value already matches, so after
                // the first override (for example 1 to 2.5) later recalculations leave the field
                // as it is.
                if (targetBase > 0f && Math.Abs(__instance.baseRegen - targetBase) > 0.0001f)
                {
                    __instance.baseRegen = targetBase;
                }
                if (targetLevel > 0f && Math.Abs(__instance.levelRegen - targetLevel) > 0.0001f)
                {
                    __instance.levelRegen = targetLevel;
                }
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log(LogLevel.Warning, "雇佣兵生命恢复覆写异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static bool IsMerc(CharacterBody body)
        {
            string token = body.baseNameToken;
            // A base name token that contains MERC in any case is enough; only when that fails is
            // the object name checked for the MercBody prefix.
            if (!string.IsNullOrEmpty(token) && token.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return !string.IsNullOrEmpty(body.name) && body.name.StartsWith(MercBodyPrefabName, StringComparison.OrdinalIgnoreCase);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, "[SelbeRio] " + message);
            }
        }
    }
}
