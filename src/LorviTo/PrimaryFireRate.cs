/*
 * Speeds up the uncorrupted primary, FireHandBeam, by shrinking baseDuration only while the game's
 * own OnEnter runs. The prefix stores the instance's original baseDuration in Harmony's __state
 * and writes the original divided by the multiplier. OnEnter then computes duration from the
 * shortened value, so attack speed still applies on top. The postfix writes the original back, so
 * the two patches must be installed together. The multiplier is read on every shot, so config
 * changes take effect without a restart.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LorviTo
{
    /// <summary>
    /// 未腐化 M1（FireHandBeam）射速。腐化形态的 M1 由 CorruptPrimaryTweaks 调整，不受影响。
    /// <para>
    /// 实现：挂 `FireHandBeam.OnEnter` 的 Prefix 把实例的 `baseDuration` 除以倍率、Postfix 立刻写回，
    /// 复用原版 `OnEnter` 逻辑（攻击速度照常生效），不永久改这个状态类。
    /// </para>
    /// </summary>
    public static class PrimaryFireRate
    {
        private const string Section = "VoidFiend";

        // 按完整类型名查。
        private const string StateTypeName =
            "EntityStates.VoidSurvivor.Weapon.FireHandBeam";

        private static readonly Type StateType = AccessTools.TypeByName(StateTypeName);

        /// <summary>
        /// Looked up only when the type was found; Patch refuses to install if this is null.
        /// </summary>
        private static readonly FieldInfo BaseDurationField =
            StateType != null ? AccessTools.Field(StateType, "baseDuration") : null;

        // 诊断用：原版 OnEnter 算出的实际时长。
        private static readonly FieldInfo DurationField =
            StateType != null ? AccessTools.Field(StateType, "duration") : null;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;

        private static ManualLogSource _log;

        private static int _diagCount;
        private const int DiagnosticCount = 5;

        /// <summary>
        /// A null entry reads as disabled, so Init has to run before Patch.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section,
                "PrimaryFireRateEnabled",
                true,
                "是否调整未腐化 M1 的射速。false = 保持原版。");
            _multiplier = cfg.Bind(
                Section,
                "PrimaryFireRateMultiplier",
                1.3f,
                "未腐化 M1 的射速倍率。1.3 = 每发间隔缩短为原版的 1/1.3。\n" +
                "1 = 保持原版。攻击速度照常再叠上去。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "未腐化 M1 射速：按配置保持原版，不挂补丁。");
                return;
            }
            if (StateType == null || BaseDurationField == null)
            {
                Log(LogLevel.Error, "未腐化 M1 射速：取不到 FireHandBeam.baseDuration，补丁未挂载。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(StateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "未腐化 M1 射速：取不到 FireHandBeam.OnEnter，补丁未挂载。");
                return;
            }

            harmony.Patch(
                onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(PrimaryFireRate), "OnEnterPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PrimaryFireRate), "OnEnterPostfix")));

            Log(LogLevel.Info,
                "补丁已挂载：" + StateType.Name + ".OnEnter <- PrimaryFireRate（未腐化 M1 射速 x" + Multiplier() + "）");
        }

        /// <summary>单行汇总。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "未腐化 M1 射速：保持原版。";
            }
            return "未腐化 M1 射速：x" + Multiplier() + "。";
        }

        /// <summary>
        /// Harmony passes this out value to the postfix of the same OnEnter call, and that is how
        /// the original value survives until it is restored.
        /// </summary>
        private static void OnEnterPrefix(object __instance, out float __state)
        {
            // 0 = 没改，Postfix 跳过。
            __state = 0f;

            if (!IsEnabled || __instance == null || BaseDurationField == null)
            {
                return;
            }

            float multiplier = Multiplier();
            // Exactly 1 means no change, so the read and write are skipped and __state stays 0.
            if (multiplier == 1f)
            {
                return;
            }

            try
            {
                float original = Convert.ToSingle(BaseDurationField.GetValue(__instance));
                // __state is set before the write, so if SetValue throws, the postfix still writes
                // back the unchanged value.
                __state = original;
                // Example: baseDuration 0.3 with multiplier 1.3 becomes about 0.231 for this call,
                // so shots come about 1.3 times as often.
                BaseDurationField.SetValue(__instance, original / multiplier);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "未腐化 M1 射速：改写 baseDuration 失败（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void OnEnterPostfix(object __instance, float __state)
        {
            // __state of 0 or less means the prefix skipped or failed before reading, so there is
            // nothing to restore.
            if (__instance == null || BaseDurationField == null || __state <= 0f)
            {
                return;
            }

            // 先读出本次算出来的 duration，供诊断行打印。
            float newDuration = 0f;
            if (DurationField != null)
            {
                try { newDuration = Convert.ToSingle(DurationField.GetValue(__instance)); }
                catch (Exception) { newDuration = 0f; }
            }

            try
            {
                // Restoring the field means only the duration computed inside OnEnter sees the
                // shortened value; the field reads as its original for the rest of the state.
                BaseDurationField.SetValue(__instance, __state);
            }
            catch (Exception)
            {
            }

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info,
                    "未腐化 M1 射速诊断 #" + _diagCount + "：baseDuration " + __state + " ÷" + Multiplier() + " -> duration " + newDuration + "。");
            }
        }

        private static float Multiplier()
        {
            float value = _multiplier != null ? _multiplier.Value : 1.3f;
            // 0、负数或 NaN 无效，退回默认 1.3。
            if (!(value > 0f))
            {
                return 1.3f;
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
