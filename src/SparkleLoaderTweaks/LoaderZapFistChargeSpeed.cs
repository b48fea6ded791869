/*
 * Shortens the charge time of the Loader's zap-fist charge state. Patch attaches OnEnterPostfix
 * after BaseChargeFist.OnEnter, so it runs for every charge-fist state. The postfix keeps only
 * ChargeZapFist instances and writes Target() into that instance's chargeDuration backing field
 * after the original OnEnter has run. Enabled is checked at patch time and inside the postfix.
 * Turning it off before Patch skips patching, and turning it off later makes the postfix return
 * early.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Loader;
using HarmonyLib;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工 · 替代 Shift「雷电铁手套」蓄力速度。
    ///
    /// 在 EntityStates.Loader.BaseChargeFist.OnEnter() 之后挂 Postfix：
    /// 等原版给 chargeDuration 赋完值，再把它的自动属性字段改写成配置值。
    /// 只对 ChargeZapFist（雷电铁手套）生效，充能铁手套保持原版。
    /// </summary>
    internal static class LoaderZapFistChargeSpeed
    {
        /// <summary>
        /// Lower bound for Target; anything smaller, including 0 and negatives, is raised to this.
        /// </summary>
        private const float MinSafeDuration = 0.01f; // 约 1 帧

        /// <summary>
        /// Looked up once by name; null means the field was not found, and both Patch and the
        /// postfix then change nothing.
        /// </summary>
        private static readonly FieldInfo ChargeDurationField = AccessTools.Field(
            typeof(BaseChargeFist), "<chargeDuration>k__BackingField");

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _chargeDuration;

        private static bool _logged;
        private static bool _failedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind("辅助技能.雷电铁手套蓄力", "Enabled", true,
                "是否让替代 Shift「雷电铁手套」瞬间完成蓄力（按住 Shift 立刻满蓄力）。\n"
                + "只影响雷电铁手套，充能铁手套保持原版。");

            _chargeDuration = config.Bind("辅助技能.雷电铁手套蓄力", "ChargeDuration", MinSafeDuration,
                "蓄满力所需的时间（秒）。0.01 = 约 1 帧，实际上是瞬间满蓄力；\n"
                + "这是安全下限，填 0 或负数会被钳到 0.01（避免 charge 计算除以零）。\n"
                + "填 1 = 蓄力 1 秒（原版由 EntityStateConfiguration 决定）。");
        }

        internal static void Patch(Harmony harmony)
        {
            // Enabled is null before Init runs; only an explicit false skips, so null patches as
            // if enabled.
            if (Enabled == false)
            {
                Log(LogLevel.Info, "雷电铁手套蓄力：已关闭（Enabled = false），保持原版蓄力速度");
                return;
            }

            try
            {
                if (ChargeDurationField == null)
                {
                    _failedLogged = true;
                    Log(LogLevel.Error, "雷电铁手套蓄力：取不到 BaseChargeFist.<chargeDuration>k__BackingField，改动不生效。");
                    return;
                }

                // Patching the base OnEnter runs the postfix for each charge-fist state; the type
                // check in the postfix limits the change to ChargeZapFist.
                MethodInfo target = AccessTools.Method(typeof(BaseChargeFist), "OnEnter");
                if (target == null)
                {
                    _failedLogged = true;
                    Log(LogLevel.Error, "雷电铁手套蓄力：找不到 BaseChargeFist.OnEnter()。");
                    return;
                }

                MethodInfo postfix = AccessTools.Method(typeof(LoaderZapFistChargeSpeed), nameof(OnEnterPostfix));
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));

                Log(LogLevel.Info, "补丁已挂载：EntityStates.Loader.BaseChargeFist.OnEnter() <- LoaderZapFistChargeSpeed.OnEnterPostfix()（仅雷电铁手套蓄力时长覆写）");
            }
            catch (Exception e)
            {
                // Also set on patch failure, which silences later postfix warnings.
                _failedLogged = true;
                Log(LogLevel.Error, "雷电铁手套蓄力：挂载 OnEnter 后缀补丁失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static string Summary()
        {
            if (Enabled == false)
            {
                return " [雷电铁手套蓄力:原版]";
            }

            return " [雷电铁手套蓄力:" + Target().ToString("0.###") + "s 满蓄力]";
        }

        // 配置项还没绑定时返回 null（按启用处理）
        private static bool? Enabled
        {
            get
            {
                if (_enabled != null)
                {
                    return _enabled.Value;
                }
                return null;
            }
        }

        // 小于安全下限的值钳到下限
        private static float Target()
        {
            // Example: 0 becomes 0.01, -1 becomes 0.01, and 0.5 stays 0.5.
            float value = _chargeDuration == null ? MinSafeDuration : _chargeDuration.Value;

            if (value < MinSafeDuration)
            {
                return MinSafeDuration;
            }

            return value;
        }

        private static void OnEnterPostfix(object __instance)
        {
            if (Enabled == false || ChargeDurationField == null)
            {
                return;
            }

            // 只处理雷电铁手套（ChargeZapFist）
            if (__instance == null || !(__instance is ChargeZapFist))
            {
                return;
            }

            // Read on each call, so a config edit applies to the next charge.
            float target = Target();

            try
            {
                // Convert.ToSingle unboxes the reflected value; within 0.0001 of the target
                // nothing is written or logged.
                float current = Convert.ToSingle(ChargeDurationField.GetValue(__instance));
                if (Math.Abs(current - target) <= 0.0001f)
                {
                    return;
                }

                // Written on this state instance only; each new charge runs the postfix again.
                ChargeDurationField.SetValue(__instance, target);

                if (_logged == false)
                {
                    _logged = true;
                    Log(LogLevel.Info, "雷电铁手套蓄力已生效：蓄满时间 "
                        + current.ToString("0.###") + "s → " + target.ToString("0.###")
                        + "s（约 1 帧，瞬间满蓄力；充能铁手套不受影响）");
                }
            }
            catch (Exception e)
            {
                if (_failedLogged == false)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "雷电铁手套蓄力：写入 chargeDuration 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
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
