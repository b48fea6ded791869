/*
 * Applies a Harmony postfix to BigmanController.Start that sets every controller's
 * YVelocityForMaxStrength to -300, so the full-strength landing threshold is reached at a lower
 * fall speed. There is no config. Patch installs the hook, and the postfix logs at most three
 * exceptions.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Items;

namespace RenroVia
{
    // 大块头「坠地冲击」伤害与爆炸范围上限：原版 YVelocityForMaxStrength = -1000，下坠速度 ≥ 1000 m/s
    // 才吃满伤害与范围。这里把门槛改成 300 m/s。
    internal static class EnforcerBigManFallCap
    {
        /// <summary>
        /// Stored positive and negated on assignment, because the field expresses downward velocity
        /// as a negative number.
        /// </summary>
        private const float MaxFallSpeed = 300f; // YVelocityForMaxStrength 的取值：原版 -1000 → -300
        private static ManualLogSource _log;
        // 只把前 3 次异常写进日志，避免淹没日志。
        private static int _diagCount;
        /// <summary>
        /// Once three warnings have been logged, further exceptions are swallowed silently.
        /// </summary>
        private const int DiagnosticCount = 3;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // 没有配置项。
        }

        internal static string Summary()
        {
            return " [大块头:坠地冲击伤害/范围 300m/s 封顶(原 1000m/s)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Start is patched so the value is set once per controller, after the component's own
            // Start has run.
            var startMethod = AccessTools.Method(typeof(BigmanController), "Start");
            var postfix     = AccessTools.Method(typeof(EnforcerBigManFallCap), nameof(StartPostfix));
            if (startMethod == null || postfix == null)
            {
                Log(LogLevel.Error, "坠地冲击封顶补丁失败：取不到 BigmanController.Start。");
                return;
            }

            harmony.Patch(startMethod, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info, "补丁已挂载：BigmanController.Start <- EnforcerBigManFallCap"
                                   + "（YVelocityForMaxStrength -1000 → -" + MaxFallSpeed.ToString("0")
                                   + "，坠地冲击伤害/范围在 " + MaxFallSpeed.ToString("0") + "m/s 吃满）。");
        }

        private static void StartPostfix(BigmanController __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                // Runs after Start, so this overwrites whatever value the controller holds at that
                // point.
                __instance.YVelocityForMaxStrength = -MaxFallSpeed;
            }
            catch (Exception ex)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "坠地冲击封顶异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
