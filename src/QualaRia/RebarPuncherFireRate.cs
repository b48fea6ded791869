/*
 * Fixes the rebar puncher's time between shots by rewriting the durations of two entity states as
 * each one enters. FireOnEnterPostfix caps FireSpear.duration so that at least the recovery floor
 * remains of the configured interval, and records the result in the static _lastFireDuration.
 * CooldownOnEnterPostfix runs after a FireSpear entry, reads that value, and gives CooldownSpear
 * whatever is left of the interval. A third postfix shortens ChargeSpear's charge time when that
 * state and field exist. When scaling is on, every computed time is divided by the state's
 * attackSpeedStat before it is stored.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;

namespace QualaRia
{
    /// <summary>
    /// 钢筋发射器（MUL-T 主技能，600% 那个）的攻击间隔固定到配置值。
    ///
    /// 攻击间隔是两段动作时长加起来：出枪 `FireSpear.duration` 和收枪
    /// `CooldownSpear.duration`。补丁同时改这两段，把总间隔定成
    /// `RebarPuncherFireInterval`，收枪至少留 `RebarPuncherMinRecovery`。
    /// 蓄力流程下还会改 `ChargeSpear` 的蓄力时长。
    /// </summary>
    public static class RebarPuncherFireRate
    {
        private const string Section = "Toolbot";
        private const float DefaultInterval = 1f;      // 发射间隔 1 秒
        private const float DefaultMinRecovery = 0.1f; // 收枪保底
        /// <summary>
        /// Floor for the charge time, used when the interval leaves less than this after two
        /// recovery floors.
        /// </summary>
        private const float MinCharge = 0.05f;         // 蓄力时长下限
        private const int DiagnosticCount = 3;

        // 状态字段
        private static readonly FieldInfo FireSpearDurationField =
            AccessTools.Field(typeof(FireSpear), "duration");
        private static readonly FieldInfo CooldownDurationField =
            AccessTools.Field(typeof(CooldownSpear), "duration");
        private static readonly FieldInfo ChargeDurationField =
            AccessTools.Field(typeof(ChargeSpear), "chargeDuration");
        private static readonly FieldInfo MinChargeDurationField =
            AccessTools.Field(typeof(ChargeSpear), "minChargeDuration");
        private static readonly FieldInfo AttackSpeedStatField =
            AccessTools.Field(typeof(BaseState), "attackSpeedStat");

        /// <summary>
        /// Shared by all FireSpear instances; -1 means no FireSpear has entered yet. It holds the
        /// duration before the attack-speed division, so the cooldown postfix can subtract it from
        /// Interval() directly.
        /// </summary>
        private static float _lastFireDuration = -1f;  // 上一次出枪的时长，收枪时据此补差
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _minRecovery;
        private static ConfigEntry<bool> _attackSpeedScaled;
        private static ManualLogSource _log;
        private static int _fireDiagCount;      // 发射日志只看最开始几条
        private static int _cooldownDiagCount;  // 收枪日志同理

        /// <summary>
        /// False before Init, so Patch and all three postfixes do nothing until the entries are
        /// bound.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "RebarPuncherFireIntervalEnabled",
                true,
                "是否把钢筋发射器（MUL-T 主技能，600% 那个）的攻击间隔定成固定值。false = 保持原版节奏。");
            _interval = cfg.Bind(
                Section,
                "RebarPuncherFireInterval",
                DefaultInterval,
                "钢筋发射器的攻击间隔（秒），即两次出手之间的总时间：出枪 + 收枪。");
            _minRecovery = cfg.Bind(
                Section,
                "RebarPuncherMinRecovery",
                DefaultMinRecovery,
                "钢筋发射器收枪阶段的保底时长（秒）。总间隔扣掉出枪时长剩下的都给收枪，但不少于这个值。");
            _attackSpeedScaled = cfg.Bind(
                Section,
                "RebarPuncherAttackSpeedScaled",
                true,
                "攻击间隔是否除以攻击速度（原版行为）。true = 攻速 2 就 0.5 秒一发；false = 固定 1 秒一发，不吃攻速道具。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "钢筋发射器射速：按配置保持原版，不挂补丁。");
                return;
            }
            // ChargeDurationField is not required here; the charge patch is optional and is
            // skipped below if it or ChargeSpear.OnEnter is missing.
            if (FireSpearDurationField == null || CooldownDurationField == null)
            {
                Log(LogLevel.Error, "钢筋发射器射速补丁失败：取不到 FireSpear.duration / CooldownSpear.duration。");
                return;
            }

            var fireOnEnter = AccessTools.Method(typeof(FireSpear), "OnEnter");
            var cooldownOnEnter = AccessTools.Method(typeof(CooldownSpear), "OnEnter");
            if (fireOnEnter == null || cooldownOnEnter == null)
            {
                Log(LogLevel.Error, "钢筋发射器射速补丁失败：取不到 FireSpear / CooldownSpear 的 OnEnter。");
                return;
            }

            harmony.Patch(
                fireOnEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(FireOnEnterPostfix))));
            harmony.Patch(
                cooldownOnEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(CooldownOnEnterPostfix))));
            // 蓄力流程：`ChargeSpear` 的蓄力时长。它不是发射间隔，但一起改短。
            var chargeOnEnterMethod = AccessTools.Method(typeof(ChargeSpear), "OnEnter");
            if (chargeOnEnterMethod != null && ChargeDurationField != null)
            {
                harmony.Patch(
                    chargeOnEnterMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(ChargeOnEnterPostfix))));
            }

            Log(
                LogLevel.Info,
                "钢筋发射器射速补丁已挂载：总间隔 → " + Interval().ToString("0.###") + " 秒（出枪 + 收枪，收枪保底 " +
                MinRecovery().ToString("0.###") + "）" + (AttackSpeedScaled() ? "，会除以攻速" : "，不吃攻速") + "。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "钢筋发射器攻击间隔：按配置保持原版。";
            }
            return "钢筋发射器攻击间隔：" + Interval().ToString("0.###") + " 秒" +
                   (AttackSpeedScaled() ? "（还会除以攻速）" : "（不吃攻速）") + "。";
        }

        /// <summary>出枪阶段：把 <c>FireSpear.duration</c> 改成配置值扣掉收枪保底后的剩余。</summary>
        private static void FireOnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            try
            {
                var attackSpeed = AttackSpeed(__instance);
                var original = Convert.ToSingle(FireSpearDurationField.GetValue(__instance));
                // With scaling on, the read duration is first multiplied by attack speed so it is
                // compared with the interval on the same footing. Example with interval 1, floor
                // 0.1, attack speed 2 and a read duration of 0.25: 0.25 × 2 = 0.5, min(0.5, 0.9) =
                // 0.5, stored 0.5 / 2 = 0.25. A longer duration would be cut to 0.9 before the
                // division.
                var fireDuration = Math.Min(
                    AttackSpeedScaled() ? original * attackSpeed : original,
                    Interval() - MinRecovery());
                // Happens when the recovery floor exceeds the interval, e.g. 1 − 1.5. The fire
                // phase then takes no time and the cooldown gets the floor.
                if (fireDuration < 0f)
                {
                    fireDuration = 0f;
                }
                var stored = AttackSpeedScaled() ? fireDuration / attackSpeed : fireDuration;
                FireSpearDurationField.SetValue(__instance, stored);
                // Kept before the attack-speed division, in the same units as Interval(), for the
                // next CooldownSpear entry.
                _lastFireDuration = fireDuration;
                if (_fireDiagCount < DiagnosticCount)
                {
                    _fireDiagCount++;
                    Log(
                        LogLevel.Info,
                        "钢筋发射器出枪 #" + _fireDiagCount + "：" +
                        original.ToString("0.###") + " → " + stored.ToString("0.###") + " 秒。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钢筋发射器出枪补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>收枪阶段：<c>CooldownSpear.duration</c> 补足到总间隔，但不少于保底。</summary>
        private static void CooldownOnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            try
            {
                var attackSpeed = AttackSpeed(__instance);
                var original = Convert.ToSingle(CooldownDurationField.GetValue(__instance));
                // If no FireSpear has entered yet, the largest allowed fire phase is assumed,
                // which leaves exactly the recovery floor.
                var firePart = _lastFireDuration >= 0f ? _lastFireDuration : Interval() - MinRecovery();
                // Continuing the example: 1 − 0.5 = 0.5 recovery, stored as 0.5 / 2 = 0.25. Both
                // phases total 0.5 seconds, which is the 1-second interval at attack speed 2.
                var recovery = Interval() - firePart;
                // Triggers when the recovery floor is larger than the interval and the fire phase
                // was clamped to 0; the total then becomes the floor instead of the interval.
                if (recovery < MinRecovery())
                {
                    recovery = MinRecovery();
                }
                // With scaling off, the recovery is stored as is, so attack speed no longer
                // shortens the cycle.
                var stored = AttackSpeedScaled() ? recovery / attackSpeed : recovery;
                CooldownDurationField.SetValue(__instance, stored);
                if (_cooldownDiagCount < DiagnosticCount)
                {
                    _cooldownDiagCount++;
                    Log(
                        LogLevel.Info,
                        "钢筋发射器收枪 #" + _cooldownDiagCount + "：" +
                        original.ToString("0.###") + " → " + stored.ToString("0.###") + " 秒（出枪 " +
                        firePart.ToString("0.###") + "，合计 " + (firePart + recovery).ToString("0.###") + " 秒）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钢筋发射器收枪补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 蓄力流程：把 <c>ChargeSpear.chargeDuration</c>（以及有的话
        /// <c>minChargeDuration</c>）改成配置间隔扣掉两份收枪保底后的剩余。
        /// </summary>
        private static void ChargeOnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled || ChargeDurationField == null)
            {
                return;
            }
            try
            {
                var attackSpeed = AttackSpeed(__instance);
                // Two recovery floors are reserved, e.g. 1 − 2 × 0.1 = 0.8 seconds of charge. With
                // a floor of 0.5, the result 0 is raised to MinCharge.
                var chargeTotal = Interval() - MinRecovery() * 2f;
                if (chargeTotal < MinCharge)
                {
                    chargeTotal = MinCharge;
                }
                var stored = AttackSpeedScaled() ? chargeTotal / attackSpeed : chargeTotal;
                ChargeDurationField.SetValue(__instance, stored);
                // minChargeDuration gets the same value, so the shortest charge and the full
                // charge coincide.
                if (MinChargeDurationField != null)
                {
                    MinChargeDurationField.SetValue(__instance, stored);
                }
                // Unlike the fire and cooldown logs, this line is written on every charge entry.
                Log(
                    LogLevel.Info,
                    "钢筋发射器蓄力：满蓄 / 最短蓄力 → " + stored.ToString("0.###") + " 秒（这条出现说明走的蓄力流程）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钢筋发射器蓄力补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // BaseState 里的攻速（字段名 attackSpeedStat）；
        // 读不到或不是正数就当 1。
        private static float AttackSpeed(object instance)
        {
            // A read or conversion failure falls back to 1, and so does a zero or negative value,
            // which keeps the divisions above from dividing by zero or flipping sign.
            float rate = 1f;
            if (AttackSpeedStatField != null && instance != null)
            {
                try
                {
                    rate = Convert.ToSingle(AttackSpeedStatField.GetValue(instance));
                }
                catch
                {
                    rate = 1f;
                }
            }
            return rate > 0f ? rate : 1f;
        }

        private static float Interval()
        {
            var value = _interval != null ? _interval.Value : DefaultInterval;
            // Zero or negative intervals fall back to 1 second.
            return value > 0f ? value : DefaultInterval;
        }

        private static float MinRecovery()
        {
            var value = _minRecovery != null ? _minRecovery.Value : DefaultMinRecovery;
            // Zero is accepted and removes the recovery floor; only negative values fall back to
            // 0.1.
            return value >= 0f ? value : DefaultMinRecovery;
        }

        private static bool AttackSpeedScaled()
        {
            // Off when the entry is missing, so durations are divided by attack speed only after
            // Init and only when the setting is true.
            return _attackSpeedScaled != null && _attackSpeedScaled.Value;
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
