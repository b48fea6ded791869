/*
 * Sets the Scrap Launcher's time between shots by rewriting its state's duration in a postfix on
 * FireGrenadeLauncher.OnEnter. The postfix runs after vanilla has filled in duration and
 * delayBeforeFiringProjectile. Init binds the config and must run first, because Patch reads
 * IsEnabled once and installs nothing when it is off. On each entry the postfix takes the base
 * interval, optionally divides it by the state's attackSpeedStat, and writes it to duration. It
 * also lowers the firing delay to that value when the delay is longer.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 主技能「碎片发射器」（EntityStates.Toolbot.FireGrenadeLauncher）的攻击间隔调整。
    ///
    /// 两次「出手」之间的时间由 GenericProjectileBaseState 的两个字段决定：
    ///   duration                  状态总时长（出手动作 + 收势）
    ///   delayBeforeFiringProjectile  从进入状态到发射火箭的延迟
    ///
    /// 这里的处理：
    ///   1. 在 OnEnter 的后置钩子里把 duration 直接改成配置的基础间隔；发射延迟超过新间隔时一并压到新间隔。
    ///      每次开火都会重新算，所以改配置立刻生效，不需要重启。
    ///   2. 间隔是否除以攻击速度（攻速 2 即 0.5 秒一次）可配置：
    ///      默认保留，关掉则固定间隔、不吃攻速。
    ///
    /// 弹药规则不在这里：
    ///   - 补充间隔由 SkillDef.baseRechargeInterval 决定 → ScrapLauncherBurst 里改；
    ///   - 弹药上限由 SkillDef.baseMaxStock 决定 → ScrapLauncherBurst 里改。
    /// 伤害倍率在 ScrapLauncherHoming 里改，这里只在诊断日志里读出来对照。
    /// </summary>
    public static class ScrapLauncherFireRate
    {
        private const string Section = "Toolbot";

        /// <summary>默认攻击间隔，做默认值和回退值用。</summary>
        private const float DefaultInterval = 0.5f;

        /// <summary>
        /// Patch requires this handle and DelayField; the attack-speed and damage handles below are
        /// optional.
        /// </summary>
        private static readonly FieldInfo DurationField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "duration");

        private static readonly FieldInfo DelayField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "delayBeforeFiringProjectile");

        /// <summary>
        /// Read only for the diagnostic line; the value itself is set by ScrapLauncherHoming.
        /// </summary>
        private static readonly FieldInfo DamageCoefficientField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "damageCoefficient");

        private static readonly FieldInfo AttackSpeedStatField =
            AccessTools.Field(typeof(EntityStates.BaseState), "attackSpeedStat");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<bool> _attackSpeedScaled;

        private static ManualLogSource _log;

        /// <summary>这条诊断日志只打到第几次开火为止。</summary>
        private const int DiagnosticCount = 5;

        /// <summary>
        /// Counts logged entries across all states since load, up to DiagnosticCount.
        /// </summary>
        private static int _diagCount;

        /// <summary>
        /// False until Init has bound the entry, in which case the postfix returns early.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "ScrapLauncherFireIntervalEnabled", true,
                "是否缩短碎片发射器（MUL-T 主技能）的发射间隔。false = 保持原版节奏。");
            _interval = cfg.Bind(Section, "ScrapLauncherFireInterval", DefaultInterval,
                "碎片发射器的基础攻击间隔（秒），即两次出手之间的时间。0.5 = 0.5 秒一次。");
            _attackSpeedScaled = cfg.Bind(Section, "ScrapLauncherAttackSpeedScaled", true,
                "碎片发射器的攻击间隔是否除以攻击速度（原版行为）。true = 攻速 2 就 0.5 秒一次；" +
                "false = 固定 1 秒一次，不吃攻速道具。");
        }

        public static void Patch(Harmony harmony)
        {
            // Checked only when patching; the postfix checks again on every entry, so disabling
            // later restores vanilla timing on the next shot.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "碎片发射器射速：按配置保持原版，不挂补丁。");
                return;
            }

            if (DurationField == null || DelayField == null)
            {
                Log(LogLevel.Error, "碎片发射器射速补丁失败：取不到 GenericProjectileBaseState 的 duration / delayBeforeFiringProjectile。");
                return;
            }

            // Looked up on the Toolbot subclass, so other GenericProjectileBaseState subclasses
            // keep their timing.
            MethodInfo onEnter = AccessTools.Method(typeof(EntityStates.Toolbot.FireGrenadeLauncher), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "碎片发射器射速补丁失败：取不到 Toolbot.FireGrenadeLauncher.OnEnter。");
                return;
            }

            // 改动必须在 OnEnter 算完两个字段之后，
            // 所以挂后置钩子：这一步只覆盖间隔，不碰别的。
            harmony.Patch(onEnter, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(ScrapLauncherFireRate), "OnEnterPostfix")));

            Log(LogLevel.Info, "碎片发射器射速补丁已挂载：Toolbot.FireGrenadeLauncher.OnEnter，发射间隔 → " +
                Interval().ToString("0.####") + " 秒" + (AttackSpeedScaled() ? "（还会除以攻速）" : "（不吃攻速）") + "。");
        }

        /// <summary>写进配置总览的一行说明。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "碎片发射器射速：按配置保持原版。";
            }
            return "碎片发射器攻击间隔：" + Interval().ToString("0.###") + " 秒" +
                (AttackSpeedScaled() ? "（还会除以攻速）" : "（不吃攻速）") + "。";
        }

        private static void OnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }

            try
            {
                // Defaults to 1 when the field handle is missing, which leaves the interval
                // unscaled.
                float attackSpeed = 1f;
                if (AttackSpeedStatField != null)
                {
                    attackSpeed = Convert.ToSingle(AttackSpeedStatField.GetValue(__instance));
                }
                // A zero or negative attack speed would give an infinite or negative duration, so
                // it is treated as 1.
                if (attackSpeed <= 0f)
                {
                    attackSpeed = 1f;
                }

                float newInterval = Interval();
                // Example: an interval of 0.5 and an attackSpeedStat of 2 give a duration of 0.25;
                // with scaling off the duration stays 0.5.
                if (AttackSpeedScaled())
                {
                    newInterval /= attackSpeed;
                }

                // The old values are kept only for the diagnostic log.
                float oldDuration = Convert.ToSingle(DurationField.GetValue(__instance));
                float oldDelay = Convert.ToSingle(DelayField.GetValue(__instance));

                // duration is replaced every time, even when the new value is longer than
                // vanilla's.
                DurationField.SetValue(__instance, newInterval);
                // 发射延迟不得超过新间隔，否则状态结束前火箭还没发出去。
                if (oldDelay > newInterval)
                {
                    // Example: a vanilla delay of 0.3 with a new duration of 0.25 is clamped to
                    // 0.25; a delay of 0.1 is left as is.
                    DelayField.SetValue(__instance, newInterval);
                }

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    float coefficient = 0f;
                    if (DamageCoefficientField != null)
                    {
                        coefficient = Convert.ToSingle(DamageCoefficientField.GetValue(__instance));
                    }
                    Log(LogLevel.Info,
                        "碎片发射器射速 #" + _diagCount +
                        "：间隔 " + oldDuration.ToString("0.###") + " → " + newInterval.ToString("0.###") + " 秒" +
                        "（基础 " + Interval().ToString("0.###") + " / 攻速 " + attackSpeed.ToString("0.##") + "）" +
                        "，发射延迟 " + oldDelay.ToString("0.###") + "，伤害倍率 " + coefficient.ToString("0.###") +
                        "（伤害以 200% 那条模块的日志为准）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "碎片发射器射速补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Zero, negative and unbound values all fall back to DefaultInterval, so this never
        /// returns 0 or less.
        /// </summary>
        private static float Interval()
        {
            float value = _interval != null ? _interval.Value : DefaultInterval;
            return value > 0f ? value : DefaultInterval;
        }

        /// <summary>
        /// False before Init, even though the config default is true.
        /// </summary>
        private static bool AttackSpeedScaled()
        {
            return _attackSpeedScaled != null && _attackSpeedScaled.Value;
        }

        /// <summary>
        /// Messages sent before Init are dropped.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
