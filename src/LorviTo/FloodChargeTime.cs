/*
 * Shortens the charge-up of the ChargeMegaBlaster state by scaling its baseDuration only for the
 * span of OnEnter. The prefix saves the original value in Harmony's __state and writes the scaled
 * one. The original OnEnter then computes its duration from it, and the postfix reads that
 * duration for logging and writes the original back. The scale is read from config on each call,
 * so a change applies from the next charge.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LorviTo
{
    /// <summary>
    /// 未腐化「腐化流」蓄力缩短。腐化形态的 M2 没有 `ChargeMegaBlaster`，不受影响。
    /// <para>
    /// 实现：挂 `ChargeMegaBlaster.OnEnter` 的 Prefix 把实例的 `baseDuration` 乘个倍数、Postfix 立刻写回，
    /// 复用原版 `OnEnter` 逻辑，不永久改这个状态类。
    /// </para>
    /// </summary>
    public static class FloodChargeTime
    {
        private const string Section = "VoidFiend";

        // 按完整类型名查。
        private const string StateTypeName =
            "EntityStates.VoidSurvivor.Weapon.ChargeMegaBlaster";

        private static readonly Type StateType = AccessTools.TypeByName(StateTypeName);

        /// <summary>
        /// Required field; if it is missing Patch installs nothing.
        /// </summary>
        private static readonly FieldInfo BaseDurationField =
            StateType != null ? AccessTools.Field(StateType, "baseDuration") : null;

        // 诊断用：原版 OnEnter 算出的实际时长。可选字段，缺了就只跳过那条诊断。
        private static readonly FieldInfo DurationField =
            StateType != null ? AccessTools.Field(StateType, "duration") : null;

        /// <summary>
        /// Always read through Scale(), which replaces invalid values.
        /// </summary>
        private static ConfigEntry<float> _scale;

        private static ManualLogSource _log;

        // 诊断计数：只写前几条证明补丁真的跑到了，免得刷爆日志。
        private static int _diagCount;
        /// <summary>
        /// Cap on diagnostic lines, counted across all instances for the life of the process.
        /// </summary>
        private const int DiagnosticCount = 5;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _scale = cfg.Bind(
                Section,
                "FloodChargeTimeScale",
                0.5f,
                "未腐化「腐化流」蓄力时间的倍率。0.5 = 减半（原版 1.2s -> 0.6s）。\n" +
                "1 = 保持原版。腐化形态 M2 没有蓄力，不受影响。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            if (StateType == null || BaseDurationField == null)
            {
                Log(LogLevel.Error, "腐化流蓄力：取不到 ChargeMegaBlaster.baseDuration，补丁未挂载。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(StateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "腐化流蓄力：取不到 ChargeMegaBlaster.OnEnter，补丁未挂载。");
                return;
            }

            harmony.Patch(
                onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FloodChargeTime), "OnEnterPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FloodChargeTime), "OnEnterPostfix")));

            Log(LogLevel.Info,
                "补丁已挂载：" + StateType.Name + ".OnEnter <- FloodChargeTime（未腐化腐化流蓄力时间 x" + Scale() + "）");
        }

        /// <summary>单行汇总。</summary>
        public static string Summary()
        {
            // At 0.5 this shows 1.2 * 0.5 = 0.6s; the 1.2s base is a fixed figure in this text,
            // not read from the state.
            return "腐化流蓄力：x" + Scale() + "（1.2s -> " + (1.2f * Scale()).ToString("0.##") + "s）。";
        }

        private static void OnEnterPrefix(object __instance, out float __state)
        {
            // 0 marks "nothing changed"; the postfix restores only when __state is positive.
            __state = 0f;

            if (__instance == null || BaseDurationField == null)
            {
                return;
            }

            float scale = Scale();
            // A scale of exactly 1 would change nothing, so the field is left alone; Scale() never
            // returns zero or less.
            if (scale <= 0f || scale == 1f)
            {
                return;
            }

            try
            {
                float original = Convert.ToSingle(BaseDurationField.GetValue(__instance));
                // Example: baseDuration 1.2 at scale 0.5 is written as 0.6, and 1.2 is kept for
                // the postfix.
                __state = original;
                BaseDurationField.SetValue(__instance, original * scale);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "腐化流蓄力：改写 baseDuration 失败（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void OnEnterPostfix(object __instance, float __state)
        {
            if (__instance == null || BaseDurationField == null || __state <= 0f)
            {
                return;
            }

            // 先把本次算出来的 duration 读出来，供诊断行打印。
            float newDuration = 0f;
            // Read before restoring, because duration holds the value OnEnter derived from the
            // scaled baseDuration; 0 is logged if it cannot be read.
            if (DurationField != null)
            {
                try { newDuration = Convert.ToSingle(DurationField.GetValue(__instance)); }
                catch (Exception) { newDuration = 0f; }
            }

            try
            {
                // Restoring keeps the instance's baseDuration at its original value between
                // charges; a failed write is ignored.
                BaseDurationField.SetValue(__instance, __state);
            }
            catch (Exception)
            {
            }

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                // Logs the saved original, the current scale and the resulting duration.
                Log(LogLevel.Info,
                    "腐化流蓄力诊断 #" + _diagCount + "：baseDuration " + __state + " x" + Scale() + " -> duration " + newDuration + "。");
            }
        }

        private static float Scale()
        {
            float value = _scale != null ? _scale.Value : 0.5f;
            // Written as a negated comparison so NaN, which fails every comparison, falls back to
            // 0.5 along with zero and negatives.
            if (!(value > 0f))
            {
                // 0 或负数无效，退回默认 0.5。
                return 0.5f;
            }
            return value;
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
