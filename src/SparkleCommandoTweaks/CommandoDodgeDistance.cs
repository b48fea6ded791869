/*
 * Multiplies the Commando dodge roll speed by a config value. It does this through a Harmony
 * postfix on DodgeState.RecalculateRollSpeed, writing the private rollSpeed field by reflection.
 * Init must run before Patch, because both Patch and the postfix read _log and _multiplier.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Commando;
using HarmonyLib;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 默认 Shift「战术俯冲」（DodgeState）：翻滚速度 ×1.5，时长不变，所以位移也 ×1.5。
    /// </summary>
    internal static class CommandoDodgeDistance
    {
        private const string Section = "Utility.战术俯冲";

        private static ManualLogSource _log;
        private static ConfigEntry<float> _multiplier;
        private static bool _logged;

        /// <summary>
        /// Looked up once at class load; Patch refuses to hook if this is null.
        /// </summary>
        private static readonly FieldInfo _rollSpeedField = AccessTools.Field(typeof(DodgeState), "rollSpeed");

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _multiplier = config.Bind(Section, "DistanceMultiplier", 1.5f,
                "「战术俯冲」位移倍率（翻滚速度 × 这个值，时长不变）。1 = 原版。");
        }

        internal static void Patch(Harmony harmony)
        {
            var recalculate = AccessTools.Method(typeof(DodgeState), "RecalculateRollSpeed");
            if (recalculate == null || _rollSpeedField == null)
            {
                _log.LogError("找不到 DodgeState.RecalculateRollSpeed / rollSpeed，「战术俯冲」位移未生效。");
                return;
            }
            harmony.Patch(recalculate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoDodgeDistance), nameof(RecalculateRollSpeedPostfix))));
            _log.LogInfo("补丁已挂载：DodgeState.RecalculateRollSpeed <- CommandoDodgeDistance（俯冲位移 ×" + _multiplier.Value.ToString("0.##") + "）");
        }

        /// <summary>
        /// The roll speed is worked out again every step, so scaling each result scales the whole
        /// distance.
        /// </summary>
        public static void RecalculateRollSpeedPostfix(DodgeState __instance)
        {
            try
            {
                // Read on every call, so a config change applies to the next recalculation without
                // patching again.
                float multiplier = _multiplier.Value;
                // Zero, negative and about-1 multipliers keep the vanilla roll.
                if (__instance == null || multiplier <= 0f || Math.Abs(multiplier - 1f) < 0.0001f)
                {
                    return;
                }
                // Example: a recalculated speed of 10 with multiplier 1.5 is stored as 15.
                float speed = (float)_rollSpeedField.GetValue(__instance);
                _rollSpeedField.SetValue(__instance, speed * multiplier);
                // Only the first applied change is logged; later ones are silent.
                if (!_logged)
                {
                    _logged = true;
                    _log.LogInfo("「战术俯冲」位移已生效：翻滚速度 " + speed.ToString("0.##") + " → " + (speed * multiplier).ToString("0.##") + "。");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the dodge carries on.
                _log.LogWarning("「战术俯冲」位移异常: " + ex.Message);
            }
        }
    }
}
