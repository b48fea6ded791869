/*
 * Sets a fixed total time between rebar shots by rewriting the duration fields of the fire and
 * cooldown states right after each one enters. The fire postfix caps the fire phase so at least
 * MinRecovery remains, and stores that unscaled length in _lastFireDuration. The cooldown postfix
 * then gives recovery whatever is left of the interval, but no less than MinRecovery. This depends
 * on fire entering before cooldown. When a charge state is used, its full and minimum charge times
 * are set from the same interval. With attack-speed scaling on, each unscaled length is divided by
 * the state's attackSpeedStat before it is written.
 */
namespace QualaRia;

using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;

// 钢筋发射器（MUL-T 主技能）的攻击间隔：出枪 + 收枪合计为配置的总间隔，收枪有保底时长。
// 走蓄力流程时，满蓄和最短蓄力也按总间隔改写。
public static class RebarPuncherFireRate
{
    private const string Section = "Toolbot";
    private const float DefaultInterval = 1f;
    private const float DefaultMinRecovery = 0.1f;
    /// <summary>
    /// Floor for the charge time, so a small interval or a large minimum recovery never gives a
    /// zero or negative charge.
    /// </summary>
    private const float MinCharge = 0.05f;
    // 诊断日志只打前几次，避免刷屏。
    private const int DiagnosticCount = 3;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _interval;
    private static ConfigEntry<float> _minRecovery;
    private static ConfigEntry<bool> _attackSpeedScaled;
    private static ManualLogSource _log;
    private static int _fireDiagCount;
    private static int _cooldownDiagCount;
    // 上一次出枪的时长（未除攻速），收枪时据此补齐总间隔；< 0 表示还没出过枪。
    private static float _lastFireDuration = -1f;

    private static readonly FieldInfo FireSpearDurationField = AccessTools.Field(typeof(FireSpear), "duration");
    private static readonly FieldInfo CooldownDurationField = AccessTools.Field(typeof(CooldownSpear), "duration");
    private static readonly FieldInfo ChargeDurationField = AccessTools.Field(typeof(ChargeSpear), "chargeDuration");
    private static readonly FieldInfo MinChargeDurationField = AccessTools.Field(typeof(ChargeSpear), "minChargeDuration");
    /// <summary>
    /// Read from each state instance; if it cannot be read or is not positive, AttackSpeed uses 1.
    /// </summary>
    private static readonly FieldInfo AttackSpeedStatField = AccessTools.Field(typeof(BaseState), "attackSpeedStat");

    public static bool IsEnabled
    {
        get { return _enabled != null && _enabled.Value; }
    }

    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(Section, "RebarPuncherFireIntervalEnabled", true, "是否把钢筋发射器（MUL-T 主技能，600% 那个）的攻击间隔定成固定值。false = 保持原版节奏。");
        _interval = cfg.Bind(Section, "RebarPuncherFireInterval", DefaultInterval, "钢筋发射器的攻击间隔（秒），即两次出手之间的总时间：出枪 + 收枪。");
        _minRecovery = cfg.Bind(Section, "RebarPuncherMinRecovery", DefaultMinRecovery, "钢筋发射器收枪阶段的保底时长（秒）。总间隔扣掉出枪时长剩下的都给收枪，但不少于这个值。");
        _attackSpeedScaled = cfg.Bind(Section, "RebarPuncherAttackSpeedScaled", true, "攻击间隔是否除以攻击速度（原版行为）。true = 攻速 2 就 0.5 秒一发；false = 固定 1 秒一发，不吃攻速道具。");
    }

    public static void Patch(Harmony harmony)
    {
        if (!IsEnabled)
        {
            Log(LogLevel.Info, "钢筋发射器射速：按配置保持原版，不挂补丁。");
            return;
        }
        if (FireSpearDurationField == null || CooldownDurationField == null)
        {
            Log(LogLevel.Error, "钢筋发射器射速补丁失败：取不到 FireSpear.duration / CooldownSpear.duration。");
            return;
        }

        MethodInfo fireOnEnter = AccessTools.Method(typeof(FireSpear), "OnEnter");
        MethodInfo cooldownOnEnter = AccessTools.Method(typeof(CooldownSpear), "OnEnter");
        if (fireOnEnter == null || cooldownOnEnter == null)
        {
            Log(LogLevel.Error, "钢筋发射器射速补丁失败：取不到 FireSpear / CooldownSpear 的 OnEnter。");
            return;
        }

        // Both postfixes rely on the reflected duration fields checked above, so hooks are added
        // only once those fields are known to exist.
        harmony.Patch(fireOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(FireOnEnterPostfix))));
        harmony.Patch(cooldownOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(CooldownOnEnterPostfix))));

        MethodInfo chargeOnEnter = AccessTools.Method(typeof(ChargeSpear), "OnEnter");
        // The charge hook is optional: if ChargeSpear.OnEnter or chargeDuration is missing, firing
        // and cooldown are still patched.
        if (chargeOnEnter != null && ChargeDurationField != null)
        {
            harmony.Patch(chargeOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(RebarPuncherFireRate), nameof(ChargeOnEnterPostfix))));
        }

        Log(LogLevel.Info, "钢筋发射器射速补丁已挂载：总间隔 → " + Interval().ToString("0.###") + " 秒（出枪 + 收枪，收枪保底 "
            + MinRecovery().ToString("0.###") + "）" + (AttackSpeedScaled() ? "，会除以攻速" : "，不吃攻速") + "。");
    }

    public static string Summary()
    {
        if (!IsEnabled)
        {
            return "钢筋发射器攻击间隔：按配置保持原版。";
        }
        return "钢筋发射器攻击间隔：" + Interval().ToString("0.###") + " 秒" + (AttackSpeedScaled() ? "（还会除以攻速）" : "（不吃攻速）") + "。";
    }

    private static void FireOnEnterPostfix(object __instance)
    {
        if (__instance == null || !IsEnabled)
        {
            return;
        }
        try
        {
            float attackSpeed = AttackSpeed(__instance);
            float original = Convert.ToSingle(FireSpearDurationField.GetValue(__instance));
            // With scaling on, the stored duration is multiplied back by attack speed to get an
            // unscaled length and then capped at Interval minus MinRecovery. Example: interval 1,
            // minimum 0.1, stored 0.25 at attack speed 2 gives min(0.5, 0.9) = 0.5, written back
            // as 0.25.
            float fireDuration = Math.Min(AttackSpeedScaled() ? original * attackSpeed : original, Interval() - MinRecovery());
            if (fireDuration < 0f)
            {
                fireDuration = 0f;
            }
            float duration = AttackSpeedScaled() ? fireDuration / attackSpeed : fireDuration;
            FireSpearDurationField.SetValue(__instance, duration);
            // Kept unscaled so the cooldown postfix can work out the remainder of the interval
            // without knowing the attack speed.
            _lastFireDuration = fireDuration;

            if (_fireDiagCount < DiagnosticCount)
            {
                _fireDiagCount++;
                Log(LogLevel.Info, "钢筋发射器出枪 #" + _fireDiagCount.ToString() + "：" + original.ToString("0.###") + " → " + duration.ToString("0.###") + " 秒。");
            }
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "钢筋发射器出枪补丁出错：" + e.GetType().Name + " " + e.Message);
        }
    }

    private static void CooldownOnEnterPostfix(object __instance)
    {
        if (__instance == null || !IsEnabled)
        {
            return;
        }
        try
        {
            float attackSpeed = AttackSpeed(__instance);
            float original = Convert.ToSingle(CooldownDurationField.GetValue(__instance));
            // Before any shot has been recorded, this assumes the longest allowed fire phase,
            // which leaves exactly MinRecovery for recovery.
            float fireDuration = _lastFireDuration >= 0f ? _lastFireDuration : Interval() - MinRecovery();
            // Continuing the example: 1 − 0.5 = 0.5 of recovery, divided by attack speed 2 gives
            // 0.25, so the whole cycle takes 0.5 seconds.
            float recovery = Interval() - fireDuration;
            if (recovery < MinRecovery())
            {
                recovery = MinRecovery();
            }
            float duration = AttackSpeedScaled() ? recovery / attackSpeed : recovery;
            CooldownDurationField.SetValue(__instance, duration);

            if (_cooldownDiagCount < DiagnosticCount)
            {
                _cooldownDiagCount++;
                Log(LogLevel.Info, "钢筋发射器收枪 #" + _cooldownDiagCount.ToString() + "：" + original.ToString("0.###") + " → " + duration.ToString("0.###")
                    + " 秒（出枪 " + fireDuration.ToString("0.###") + "，合计 " + (fireDuration + recovery).ToString("0.###") + " 秒）。");
            }
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "钢筋发射器收枪补丁出错：" + e.GetType().Name + " " + e.Message);
        }
    }

    private static void ChargeOnEnterPostfix(object __instance)
    {
        if (__instance == null || !IsEnabled || ChargeDurationField == null)
        {
            return;
        }
        try
        {
            float attackSpeed = AttackSpeed(__instance);
            // The minimum recovery is subtracted twice. Example: interval 1 and minimum 0.1 give a
            // charge of 0.8, and anything below 0.05 is raised to 0.05.
            float charge = Interval() - MinRecovery() * 2f;
            if (charge < MinCharge)
            {
                charge = MinCharge;
            }
            float duration = AttackSpeedScaled() ? charge / attackSpeed : charge;
            ChargeDurationField.SetValue(__instance, duration);
            if (MinChargeDurationField != null)
            {
                // Full and minimum charge get the same value, so a charge cannot be released any
                // sooner than the full time.
                MinChargeDurationField.SetValue(__instance, duration);
            }
            Log(LogLevel.Info, "钢筋发射器蓄力：满蓄 / 最短蓄力 → " + duration.ToString("0.###") + " 秒（这条出现说明走的蓄力流程）。");
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "钢筋发射器蓄力补丁出错：" + e.GetType().Name + " " + e.Message);
        }
    }

    private static float AttackSpeed(object instance)
    {
        float attackSpeed = 1f;
        if (AttackSpeedStatField != null && instance != null)
        {
            try
            {
                attackSpeed = Convert.ToSingle(AttackSpeedStatField.GetValue(instance));
            }
            catch
            {
                attackSpeed = 1f;
            }
        }
        // Zero or negative values are treated as 1, which avoids dividing by zero or flipping the
        // sign.
        return attackSpeed > 0f ? attackSpeed : 1f;
    }

    private static float Interval()
    {
        float value = _interval != null ? _interval.Value : DefaultInterval;
        // Zero and negative intervals fall back to 1 second; a minimum recovery of 0 is allowed,
        // but a negative one falls back to 0.1.
        return value > 0f ? value : DefaultInterval;
    }

    private static float MinRecovery()
    {
        float value = _minRecovery != null ? _minRecovery.Value : DefaultMinRecovery;
        return value >= 0f ? value : DefaultMinRecovery;
    }

    private static bool AttackSpeedScaled()
    {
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
