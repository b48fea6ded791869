/*
 * Overrides the base and per-level health regeneration of Merc bodies by writing CharacterBody
 * fields in a prefix on RecalculateStats, so the recalculation that follows uses the new values.
 * Init binds an enable switch and the two target values, and Patch attaches the prefix only when
 * that switch is on. On each call the prefix checks the switch and recognizes a Merc by its name
 * token or its object name. It logs the original values once, then writes each configured value
 * that is positive and differs from the current one. A value of zero or below leaves its field
 * untouched.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelbeRio
{
    // 雇佣兵角色数值微调（原版默认值见注释）。
    // 只通过 CharacterBody.RecalculateStats 的前缀改实例字段，不改任何 SurvivorDef / BodyCatalog / 物品。
    public static class MercBodyStatsTweaks
    {
        private const string MercBodyPrefabName = "MercBody";
        private const string MercBodyNameToken = "MERC_BODY_NAME";

        private static ConfigEntry<bool> _enable;
        private static ConfigEntry<float> _baseRegen;
        private static ConfigEntry<float> _levelRegen;
        private static ManualLogSource _log;
        private static bool _logged;
        private static bool _errorLogged;
        /// <summary>
        /// -1 means not yet recorded; both fields are set from the first Merc body that is
        /// recalculated.
        /// </summary>
        private static float _originalBaseRegen = -1f;
        private static float _originalLevelRegen = -1f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enable = cfg.Bind(
                "BodyStats",
                "Enable",
                true,
                "是否改动雇佣兵的生命恢复。关掉则完全保持原版（基础 1/s，每级 +0.2/s）。");
            _baseRegen = cfg.Bind(
                "BodyStats",
                "BaseRegen",
                2.5f,
                "雇佣兵的「基础生命恢复」（每秒回复量，不含等级成长）。原版是 1。\n填 0 或负数 = 不改这项。");
            _levelRegen = cfg.Bind(
                "BodyStats",
                "LevelRegen",
                0.5f,
                "雇佣兵「每升一级」额外获得的生命恢复（每秒）。原版是 0.2。\n填 0 或负数 = 不改这项。");
        }

        public static void Patch(Harmony harmony)
        {
            // Read only at patch time: turning the entry off later is still honoured by the
            // prefix's own check, but turning it on later attaches nothing.
            if (_enable == null || !_enable.Value)
            {
                return;
            }

            // Declared outside the try so that either a thrown lookup or a null result leaves the
            // game unpatched with one error line.
            MethodInfo target = null;
            try
            {
                target = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "生命恢复改动未生效：反射拿不到 CharacterBody.RecalculateStats()：" + ex.Message);
                return;
            }

            if (target == null)
            {
                Log(LogLevel.Error, "生命恢复改动未生效：找不到 CharacterBody.RecalculateStats()。");
                return;
            }

            harmony.Patch(
                target,
                new HarmonyMethod(typeof(MercBodyStatsTweaks), nameof(RecalculateStatsPrefix)),
                null, null, null);
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats() <- RecalculateStatsPrefix()（雇佣兵生命恢复 MercBody）");
        }

        public static string Summary()
        {
            if (_enable == null || !_enable.Value)
            {
                return " [生命恢复:原版]";
            }
            // Falls back to the same defaults as the bindings when Init has not run.
            float baseRegen = _baseRegen != null ? _baseRegen.Value : 2.5f;
            float levelRegen = _levelRegen != null ? _levelRegen.Value : 0.5f;
            return " [生命恢复:" + baseRegen.ToString("0.##") + "/s 每级+" + levelRegen.ToString("0.##") + "]";
        }

        // 只在 MercBody 重算属性时把基础生命恢复 / 每级生命恢复覆盖为配置值（填 0 或负数则跳过该项）。
        public static void RecalculateStatsPrefix(CharacterBody __instance)
        {
            // Checked on every call, so switching the entry off at runtime stops further
            // overrides.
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
                float targetBase = _baseRegen != null ? _baseRegen.Value : 2.5f;
                float targetLevel = _levelRegen != null ? _levelRegen.Value : 0.5f;

                // Originals are captured only on the first Merc recalculation, because afterwards
                // the fields already hold the overrides and reading them again would record the
                // new values.
                if (!_logged)
                {
                    _logged = true;
                    _originalBaseRegen = __instance.baseRegen;
                    _originalLevelRegen = __instance.levelRegen;
                    Log(LogLevel.Info,
                        "雇佣兵原版生命恢复基准：基础 " + _originalBaseRegen.ToString("0.##") + "/s、每级 +" + _originalLevelRegen.ToString("0.##") + "/s；" +
                        "将覆写为基础 " + (targetBase > 0f ? targetBase.ToString("0.##") : _originalBaseRegen.ToString("0.##")) + "/s、每级 +" + (targetLevel > 0f ? targetLevel.ToString("0.##") : _originalLevelRegen.ToString("0.##")) + "/s。");
                }

                // The 0.0001 tolerance skips the write when the field already matches, for example
                // a second recalculation that finds 2.5 already stored.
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
                // A separate flag from _logged, so only the first failure produces a warning.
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
            // Any token containing MERC in any case matches, not only the exact Merc body token.
            if (!string.IsNullOrEmpty(token) && token.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            // Fallback on the object name; a spawned instance named MercBody(Clone) still matches
            // because only the prefix is compared.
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
