/*
 * Scales the total damage of the Chef's Sear to a configured target. Patch installs a postfix on
 * the Sear state's OnEnter. Each time the state is entered, the postfix multiplies that instance's
 * tickDamageCoefficient by the configured total divided by the class-level totalDamageCoefficient
 * read at that moment. Init binds the two config entries. Patch logs an error and stops if the
 * state type, OnEnter or the tick field can't be found, while a missing total field only makes the
 * ratio use 6.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZenlaLin
{
    /// <summary>
    /// 「次要技能.炙烤」分组：厨师原装次要技能 M2「炙烤（Sear）」的目标总伤害倍率。
    ///
    /// ★ 只动「总伤害」，不动任何其它行为：
    ///   在 OnEnter 这一刻，把当前这次开火的 <c>tickDamageCoefficient</c> × (目标总倍率 / 原版总倍率)。
    ///   原版总倍率读自类级的 <c>EntityStates.Chef.Sear.totalDamageCoefficient</c>。
    ///   因为每次开火都重算，别的 mod 之后改了这个类字段也会被带上。
    ///
    /// ★ 有意把倍率做成"实时读当前总倍率"而不是写死。这样别的 mod 即使之后改了这个类字段，
    ///   我们算出的放大系数也会跟着变，不会把它们的值盖掉（vanilla 值只作兜底）。
    /// </summary>
    public static class ChefSearDamage
    {
        private const string Section = "次要技能.炙烤";
        private const string SearTypeName = "EntityStates.Chef.Sear";
        /// <summary>
        /// Used whenever the static total field is missing, unreadable or at most 0.01, or yields
        /// an out-of-range ratio.
        /// </summary>
        private const float VanillaTotal = 6f; // 原版 totalDamageCoefficient（类级默认）

        // 倍率合理性闸（防止别人把这个倍率改得离谱）
        private const float MaxReasonableScale = 4f;

        /// <summary>默认目标总倍率：9f = 900%（比原版 600% 多打 50%）。</summary>
        private const float DefaultTarget = 9f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _target;
        private static ManualLogSource _log;

        private static FieldInfo _tickField;   // EntityStates.Chef.Sear.tickDamageCoefficient
        private static FieldInfo _totalField;  // EntityStates.Chef.Sear.totalDamageCoefficient
        /// <summary>
        /// Set after the first scaling so the detailed info line is written only once per session.
        /// </summary>
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SearDamageEnabled", true,
                "厨师原装 M2「炙烤」：把总伤害倍率整体放大（点燃效果不变）。");
            _target = cfg.Bind(Section, "SearTotalDamageCoefficient", DefaultTarget,
                "「炙烤」的总伤害倍率。6 = 600%（原版），9 = 900%（默认）。\n" +
                "技能是分很多跳打出去的，这里改的是整段加起来的总量。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [炙烤:原版倍率]";
            return " [炙烤:总" + (Target() * 100f).ToString("0") + "%]";
        }

        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>
        /// No clamp is applied here; range checking happens on the ratio in Scale.
        /// </summary>
        private static float Target()
        {
            if (_target == null) return DefaultTarget;
            return _target.Value;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "炙烤：按配置保持原版倍率，不挂补丁。");
                return;
            }

            var stateType = AccessTools.TypeByName(SearTypeName);
            if (stateType == null)
            {
                Log(LogLevel.Error, "炙烤补丁失败：找不到 " + SearTypeName + "。");
                return;
            }

            var onEnter = AccessTools.Method(stateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "炙烤补丁失败：取不到 " + SearTypeName + ".OnEnter。");
                return;
            }

            // 解析字段：每跳伤害（写入）与原版总倍率（读取）。
            ResolveField(stateType);
            // Only the tick field is required; _totalField may stay null, and VanillaNow then
            // returns VanillaTotal.
            if (_tickField == null)
            {
                Log(LogLevel.Error, "炙烤补丁失败：取不到 " + SearTypeName + ".tickDamageCoefficient。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefSearDamage), nameof(OnEnterPostfix))));

            Log(LogLevel.Info, "补丁已挂载：" + SearTypeName + ".OnEnter <- OnEnterPostfix" +
                               "（目标总倍率 " + (Target() * 100f).ToString("0") + "%，放大系数每次开火时按当时读到的原版总倍率实时计算）");
        }

        /// <summary>按字段名取"每跳伤害"的写入字段和"总倍率"的读取字段。</summary>
        private static void ResolveField(Type sear)
        {
            _tickField = AccessTools.Field(sear, "tickDamageCoefficient");
            _totalField = AccessTools.Field(sear, "totalDamageCoefficient");
        }

        /// <summary>读当前的「原版」总倍率（类级静态字段）。读不到时按 600% 计算。
        /// 别的 mod 动过这个字段我们也认。</summary>
        private static float VanillaNow()
        {
            try
            {
                if (_totalField != null)
                {
                    // The null instance argument reads the total coefficient as a static field.
                    object v = _totalField.GetValue(null);
                    if (v is float) return (float)v;
                }
            }
            catch (Exception ex) { Log(LogLevel.Warning, "炙烤：读原版总倍率失败（" + ex.Message + "），按 600% 计算。"); }
            return VanillaTotal;
        }

        /// <summary>放大系数 = 目标总倍率 / 原版总倍率（原版 6 → ×1.5 = 900%，默认配置）。
        /// 算出的系数过离谱（&lt;0.25× 或 &gt;4×）时，改按原版 600% 计算。</summary>
        private static float Scale()
        {
            float vanilla = VanillaNow();
            // Guards the division: zero, negative or near-zero totals are replaced by 6.
            if (vanilla <= 0.01f) vanilla = VanillaTotal;
            float s = Target() / vanilla;
            // Example: with a target of 9 and the total set elsewhere to 1, s is 9, which is above
            // 4, so the ratio becomes 9 / 6 = 1.5. The fallback result is returned without a
            // second range check.
            if (s > MaxReasonableScale || s < 0.25f)
            {
                Log(LogLevel.Warning, "炙烤：读到的原版总倍率是 " + vanilla.ToString("0.###") + "，算出的放大系数 " +
                                      s.ToString("0.###") + " 不合理，按原版 600% 处理。");
                s = Target() / VanillaTotal;
            }
            return s;
        }

        /// <summary>
        /// Runs after OnEnter, so it multiplies whatever tick value the instance holds at that
        /// point and writes the product back through the same field. Example: a tick of 0.5 with
        /// ratio 1.5 becomes 0.75.
        /// </summary>
        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                if (__instance == null || _tickField == null) return;
                object raw = _tickField.GetValue(__instance);
                // Leaves the state untouched when the field doesn't hold a float.
                if (!(raw is float)) return;
                float baseTick = (float)raw;
                float scale = Scale();
                _tickField.SetValue(__instance, baseTick * scale);
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "炙烤：每跳伤害 " + baseTick.ToString("0.####") + " -> " + (baseTick * scale).ToString("0.####") +
                                       "（原版总倍率 " + VanillaNow().ToString("0.###") + " → 目标 " + Target().ToString("0.###") + "，×" + scale.ToString("0.###") + "）。");
                }
            }
            catch (Exception ex)
            {
                // 任何异常都不能影响原版流程：只记日志。
                Log(LogLevel.Warning, "炙烤 OnEnter 后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }
    }
}
