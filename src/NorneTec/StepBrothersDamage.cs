/*
 * Replaces the hit-explosion damage coefficient of the StepBrothers state with a configured
 * multiplier by writing the state type's static damageCoefficient field through reflection. Init
 * binds the config entries, and Patch should run after it so the switch reflects the config. Patch
 * attaches a FixedUpdate prefix and, when OnEnter is found, an OnEnter postfix, and both call
 * EnsureCoefficient. The field is static, so every instance of the state shares the one written
 * value. A single _logged flag lets either the first successful write or the first exception be
 * logged, never both.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorneTec;

/// <summary>
/// 「兄弟之路」（SHIFT）命中敌人后的爆炸伤害倍率。
/// 原版：EntityStates.FalseSon.StepBrothers 的静态字段 damageCoefficient = 2（200%）；本模块把它写成配置值（默认 300%）。
/// 怎么改的：OnEnter 之后与每次 FixedUpdate 之前把静态字段 damageCoefficient 设成配置倍率。
/// </summary>
public static class StepBrothersDamage
{
    private const string Section = "FalseSon";
    /// <summary>
    /// Used only in the log text and as the fallback when the field's current value is not a float.
    /// </summary>
    private const float VanillaCoefficient = 2f;   // EntityStates.FalseSon.StepBrothers 原版 damageCoefficient（200%）
    private const float DefaultCoefficient = 3f;   // 默认倍率（300%）

    /// <summary>
    /// Resolved once, when the class is first used; a null here makes DamageField null too, and
    /// Patch then stops with an error.
    /// </summary>
    private static readonly Type StepBrothersType = AccessTools.TypeByName("EntityStates.FalseSon.StepBrothers");
    private static readonly FieldInfo DamageField = StepBrothersType == null
        ? null
        : AccessTools.Field(StepBrothersType, "damageCoefficient");

    private static ConfigEntry<bool> _enabled;       // 总开关
    private static ConfigEntry<float> _coefficient;  // 伤害倍率
    private static ManualLogSource _log;
    /// <summary>
    /// Set by the first EnsureCoefficient call, whether it succeeds or throws, so later calls never
    /// log.
    /// </summary>
    private static bool _logged;

    /// <summary>绑定配置（只绑定，不挂补丁）。</summary>
    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(
            Section, "StepBrothersDamageEnabled", true,
            "SHIFT「兄弟之路」是否把命中爆炸的伤害倍率改成下面那个值（原版 200%）。\ntrue = 改成设定倍率；false = 保持原版 200%。");
        _coefficient = cfg.Bind(
            Section, "StepBrothersDamageCoefficient", DefaultCoefficient,
            "SHIFT「兄弟之路」命中爆炸的伤害倍率。原版 2（200%），默认改成 3（300%）。\n直接乘角色攻击力（damageStat），不受成长影响。");
    }

    /// <summary>返回一行配置摘要。</summary>
    public static string Summary()
    {
        if (!IsEnabled)
        {
            return " [兄弟之路伤害原版]";
        }
        // The :0 format rounds to whole percent, e.g. 3 gives "300%" and 2.555 gives "256%".
        return $" [兄弟之路伤害{Target() * 100f:0}%]";
    }

    // ================= 总控：只有配置允许时才生效 =================

    private static bool IsEnabled => _enabled == null || _enabled.Value;

    /// <summary>实际要写入的倍率（配置已有默认值，这里只做无效值兜底）。</summary>
    private static float Target()
    {
        float v = _coefficient == null ? DefaultCoefficient : _coefficient.Value;
        // Zero or negative values are never written: -1 becomes 3, while 0.5 is kept as 50%.
        return v > 0f ? v : DefaultCoefficient;
    }

    /// <summary>把写回补丁挂到 FixedUpdate 前缀，并挂 OnEnter 后缀兜底。</summary>
    public static void Patch(Harmony harmony)
    {
        if (!IsEnabled)
        {
            Log(LogLevel.Info, "兄弟之路伤害：按配置保持原版 200%。");
            return;
        }
        // Both reflection lookups must have succeeded, or nothing is patched.
        if (StepBrothersType == null || DamageField == null)
        {
            Log(LogLevel.Error, "兄弟之路伤害补丁失败：取不到 StepBrothers.damageCoefficient。");
            return;
        }
        // Without FixedUpdate the method returns here, so the OnEnter postfix is not attached
        // either.
        MethodInfo fixedUpdate = AccessTools.Method(StepBrothersType, "FixedUpdate");
        if (fixedUpdate == null)
        {
            Log(LogLevel.Error, "兄弟之路伤害补丁失败：取不到 StepBrothers.FixedUpdate。");
            return;
        }
        harmony.Patch(
            fixedUpdate,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(StepBrothersDamage), nameof(FixedUpdatePrefix))));
        Log(LogLevel.Info, $"补丁已挂载：FalseSon.StepBrothers.FixedUpdate <- FixedUpdatePrefix（爆炸结算前写回 {Target() * 100f:0}% 伤害倍率）");

        // OnEnter 兜底：把倍率提前写进字段。
        MethodInfo onEnter = AccessTools.Method(StepBrothersType, "OnEnter");
        // A missing OnEnter is only a warning, because the FixedUpdate prefix alone still writes
        // the field.
        if (onEnter == null)
        {
            Log(LogLevel.Warning, "兄弟之路伤害：取不到 OnEnter，仅 FixedUpdate 补丁生效。");
            return;
        }
        harmony.Patch(
            onEnter,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(StepBrothersDamage), nameof(OnEnterPostfix))));
        Log(LogLevel.Info, $"补丁已挂载：FalseSon.StepBrothers.OnEnter <- OnEnterPostfix（兜底，伤害倍率 {Target() * 100f:0}%）");
    }

    // ================= 补丁：写回倍率 =================

    /// <summary>FixedUpdate 前缀：每帧把字段写成配置倍率。</summary>
    public static void FixedUpdatePrefix() => EnsureCoefficient();

    /// <summary>OnEnter 后缀（兜底）：进入状态先写一次。</summary>
    public static void OnEnterPostfix() => EnsureCoefficient();

    /// <summary>只在值变化时写字段。</summary>
    private static void EnsureCoefficient()
    {
        try
        {
            // IsEnabled is checked on every call, so turning the switch off at runtime stops the
            // writes. The static field then keeps the last value written.
            if (!IsEnabled || DamageField == null)
            {
                return;
            }
            float desired = Target();
            object current = DamageField.GetValue(null);
            // A non-float value, such as null, is treated as 2 for the comparison. With a target
            // of 3 that still leads to a write.
            float value = current is float f ? f : VanillaCoefficient;
            // The write is skipped when the field already holds the target, so after the first
            // write each frame only reads it.
            if (!Mathf.Approximately(value, desired))
            {
                DamageField.SetValue(null, desired);
            }
            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, $"兄弟之路伤害：原版 {VanillaCoefficient * 100f:0}% → {desired * 100f:0}%（读取到原值 {value * 100f:0}%）。");
            }
        }
        catch (Exception e)
        {
            // Shares _logged with the success message, so an exception after a logged success
            // stays silent.
            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Warning, $"兄弟之路伤害写入异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }
    }

    private static void Log(LogLevel level, string message)
    {
        // Before Init, _log is null and messages are silently dropped.
        _log?.Log(level, message);
    }
}
