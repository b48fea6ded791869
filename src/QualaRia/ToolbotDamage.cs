/*
 * Raises MUL-T's base and per-level damage by rewriting two CharacterBody fields just before each
 * stat recalculation. Init binds three entries. Patch installs the prefix only if the feature is
 * on and both fields and RecalculateStats can be found by reflection. The prefix runs for every
 * CharacterBody, filters on the body name token, and writes the configured values only when they
 * differ from what the body holds. BaseDamage and LevelDamage replace out-of-range config values
 * with defaults before use.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 基础攻击力。
    /// 原版 11 / 每级 +2.2；在 CharacterBody.RecalculateStats 之前改写 baseDamage / levelDamage。
    /// </summary>
    public static class ToolbotDamage
    {
        private const string Section = "Toolbot";
        private const string ToolbotNameToken = "TOOLBOT_BODY_NAME";
        /// <summary>
        /// The vanilla constants appear only in the summary text.
        /// </summary>
        private const float VanillaBaseDamage = 11f;
        private const float VanillaLevelDamage = 2.2f;
        private const float DefaultBaseDamage = 12f;
        private const float DefaultLevelDamage = 2.4f;
        /// <summary>
        /// Number of matching recalculations that get logged; _diagCount is never reset.
        /// </summary>
        private const int DiagnosticCount = 3;

        /// <summary>
        /// Resolved once when the type loads. Patch refuses to install if either is null, so the
        /// prefix uses them without checking.
        /// </summary>
        private static readonly FieldInfo BaseDamageField =
            AccessTools.Field(typeof(CharacterBody), "baseDamage");
        private static readonly FieldInfo LevelDamageField =
            AccessTools.Field(typeof(CharacterBody), "levelDamage");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseDamage;
        private static ConfigEntry<float> _levelDamage;
        private static ManualLogSource _log;
        private static int _diagCount;

        public static bool IsEnabled
        {
            // Unlike ScrapLauncherPocketIcbm and ToolSwapCooldown, this is false until Init binds
            // the entry, so an uninitialised module installs nothing.
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section,
                "ToolbotDamageEnabled",
                true,
                "是否提高多功能枪兵（MUL-T）的基础攻击力。false = 保持原版 11（每级 +2.2）。");
            _baseDamage = cfg.Bind(
                Section,
                "ToolbotBaseDamage",
                DefaultBaseDamage,
                "多功能枪兵的基础攻击力（原版 11）。");
            _levelDamage = cfg.Bind(
                Section,
                "ToolbotLevelDamage",
                DefaultLevelDamage,
                "多功能枪兵每升一级增加的攻击力（原版 2.2）。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "多功能枪兵攻击力：按配置保持原版，不挂补丁。");
                return;
            }

            if (BaseDamageField == null || LevelDamageField == null)
            {
                Log(LogLevel.Error, "多功能枪兵攻击力补丁失败：取不到 CharacterBody 的 baseDamage / levelDamage。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (target == null)
            {
                Log(LogLevel.Error, "多功能枪兵攻击力补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(ToolbotDamage), "RecalculateStatsPrefix");
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            Log(LogLevel.Info,
                "多功能枪兵攻击力补丁已挂载：基础伤害 → "
                + BaseDamage().ToString("0.##") + "，每级 +" + LevelDamage().ToString("0.##") + "。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "多功能枪兵攻击力：按配置保持原版。";
            }
            return "多功能枪兵攻击力：" + BaseDamage().ToString("0.##")
                + "（每级 +" + LevelDamage().ToString("0.##")
                + "），原版 " + VanillaBaseDamage.ToString("0.##")
                + "（每级 +" + VanillaLevelDamage.ToString("0.##") + "）。";
        }

        // RecalculateStats 是 CharacterBody 的成员方法；用 prefix 在它算 damage = baseDamage + levelDamage * (level - 1) 之前把值改掉。
        private static void RecalculateStatsPrefix(CharacterBody __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            try
            {
                // Every body's recalculation passes through here, so this token check is what
                // limits the change to MUL-T.
                if (__instance.baseNameToken != ToolbotNameToken)
                {
                    return;
                }

                float target = BaseDamage();
                float targetLevel = LevelDamage();
                // The values are read through reflection as boxed objects and converted with
                // Convert.ToSingle.
                float current = Convert.ToSingle(BaseDamageField.GetValue(__instance));
                float currentLevel = Convert.ToSingle(LevelDamageField.GetValue(__instance));
                // The 0.0001 tolerance avoids exact float comparison; once both fields match,
                // later recalculations skip the two reflective writes. With the defaults at level
                // 3 the formula gives 12 + 2.4 × 2 = 16.8, instead of vanilla 11 + 2.2 × 2 = 15.4.
                if (Math.Abs(current - target) > 0.0001f || Math.Abs(currentLevel - targetLevel) > 0.0001f)
                {
                    BaseDamageField.SetValue(__instance, target);
                    LevelDamageField.SetValue(__instance, targetLevel);
                }
                // The log runs even when no write happened, so later entries can show identical
                // before and after values.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "多功能枪兵攻击力 #" + _diagCount + "：基础伤害 "
                        + current.ToString("0.##") + " → " + target.ToString("0.##")
                        + "，每级 " + currentLevel.ToString("0.##") + " → "
                        + targetLevel.ToString("0.##") + "（等级 "
                        + __instance.level.ToString("0") + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "多功能枪兵攻击力补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static float BaseDamage()
        {
            float value = _baseDamage != null ? _baseDamage.Value : DefaultBaseDamage;
            // Zero or negative values fall back to 12; for example, a config value of 0 becomes
            // 12, not 0.
            return value > 0f ? value : DefaultBaseDamage;
        }

        private static float LevelDamage()
        {
            float value = _levelDamage != null ? _levelDamage.Value : DefaultLevelDamage;
            // Zero is allowed and means no growth per level; only negative values fall back to
            // 2.4.
            return value >= 0f ? value : DefaultLevelDamage;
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
