/*
 * Shortens the Captain's primary shotgun charge time with a Harmony prefix and postfix on
 * ChargeCaptainShotgun.OnEnter. The prefix captures the static baseChargeDuration and
 * baseMinChargeDuration once, then writes base × multiplier back into those static fields before
 * OnEnter runs. The postfix recomputes base × multiplier ÷ attackSpeedStat and overwrites the
 * instance chargeDuration and minChargeDuration when they differ. Both hooks share the captured
 * bases, which stay at -1 until first read, so each OnEnter applies the multiplier to the captured
 * value and does not compound it on already-changed statics.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using EntityStateCaptainWeapon = global::EntityStates.Captain.Weapon;
using RoR2;

namespace SparkleCaptainTweaks;// 船长 M1（火神霰弹枪）蓄力时间缩短：改写蓄力时间字段，数值可在配置里调整。

internal static class CaptainShotgunCharge
{
    // 原版数值：1.2 秒（基线从游戏里实测读出，读不到时用这个值）。
    private const float VanillaBaseChargeDuration = 1.2f;

    private static ManualLogSource _log;

    // BepInEx 配置：总开关 + 两个倍率。
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _multiplier;
    private static ConfigEntry<float> _minMultiplier;
    private static bool _missingFieldLogged;
    private static bool _appliedLogged;
    private static int _appliedCount;

    /// <summary>
    /// Resolved once at type initialisation; any field that cannot be found stays null, and the
    /// hooks test for that before using it.
    /// </summary>
    private static readonly FieldInfo _baseChargeDurationField = AccessTools.Field(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "baseChargeDuration");
    /// <summary>
    /// The minimum-duration fields are optional; without them only the main charge time is changed.
    /// </summary>
    private static readonly FieldInfo _minBaseChargeDurationField = AccessTools.Field(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "baseMinChargeDuration");
    private static readonly FieldInfo _chargeDurationField = AccessTools.Field(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "chargeDuration");
    private static readonly FieldInfo _minChargeDurationField = AccessTools.Field(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "minChargeDuration");
    /// <summary>
    /// If this cannot be resolved, the postfix skips its per-instance correction and relies only on
    /// the static base written by the prefix.
    /// </summary>
    private static readonly FieldInfo _attackSpeedField = AccessTools.Field(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "attackSpeedStat");
    /// <summary>
    /// -1 means not yet captured; the prefix fills these from the static fields on its first run.
    /// </summary>
    private static float _baseCharge = -1f;
    private static float _baseMinCharge = -1f;

    // =====================================================================
    // 启动：挂上配置项
    // =====================================================================

    internal static void Init(ConfigFile config, ManualLogSource log)
    {
        _log = log;

        _enabled = config.Bind("Primary.火神霰弹枪", "Enabled", true,
            "是否缩短 M1「火神霰弹枪」的蓄力时间（1.2 秒 → 0.6 秒）。\n"
            + "基础攻击间隔（开火动作的时长，原版 0.9 秒）不受影响。");
        _multiplier = config.Bind("Primary.火神霰弹枪", "ChargeDurationMultiplier", 0.5f,
            "蓄力时间倍率。0.5 = 原版 1.2 秒变成 0.6 秒；1 = 原版。\n"
            + "原版基准值是从游戏里读出来的（正常是 1.2），改这个值即可自由调整。");
        // 最短蓄力时间单独一个倍率，默认 1 = 原版。
        _minMultiplier = config.Bind("Primary.火神霰弹枪", "MinChargeDurationMultiplier", 1f,
            "最短蓄力时间的倍率（原版 0.1 秒）。默认 1 = 保持原版，一般不用动。");
    }

    internal static string Summary()
    {
        if (!IsEnabled)
        {
            return " [M1蓄力:原版未改动]";
        }

        // For example, base 1.2 s with multiplier 0.5 shows "1.2s → 0.6s"; before any charge, the
        // 1.2 constant is used.
        float baseValue = _baseCharge > 0f ? _baseCharge : VanillaBaseChargeDuration;
        float target = baseValue * Multiplier();
        return " [M1蓄力:" + baseValue.ToString("0.##") + "s → " + target.ToString("0.##") + "s（攻击间隔不变）]";
    }

    private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
    /// <summary>
    /// Multipliers are used as configured, with no clamping.
    /// </summary>
    private static float Multiplier() { return _multiplier == null ? 0.5f : _multiplier.Value; }
    private static float MinMultiplier() { return _minMultiplier == null ? 1f : _minMultiplier.Value; }

    // =====================================================================
    // 补丁接入
    // =====================================================================

    internal static void Patch(Harmony harmony)
    {
        // When disabled at patch time, nothing is installed; both hooks also recheck IsEnabled on
        // every call.
        if (!IsEnabled)
        {
            Log(LogLevel.Message, "M1 蓄力：按配置保持原版，不挂任何补丁。");
            return;
        }

        // Only these two fields are required; the minimum-duration fields are handled when
        // present.
        if (_baseChargeDurationField == null || _chargeDurationField == null)
        {
            Log(LogLevel.Error, "M1 蓄力补丁失败：取不到 ChargeCaptainShotgun 的 baseChargeDuration / chargeDuration 字段，蓄力时间不会变。");
            return;
        }

        MethodInfo target = AccessTools.Method(typeof(EntityStateCaptainWeapon.ChargeCaptainShotgun), "OnEnter");
        if (target == null)
        {
            Log(LogLevel.Error, "M1 蓄力补丁失败：取不到 ChargeCaptainShotgun.OnEnter。");
            return;
        }

        harmony.Patch(target,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainShotgunCharge), nameof(OnEnterPrefix))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainShotgunCharge), nameof(OnEnterPostfix))));

        Log(LogLevel.Message, "补丁已挂载：" + target.DeclaringType + "." + target.Name + " <- " + typeof(CaptainShotgunCharge).Name + "（M1 蓄力时间 ×" + Multiplier().ToString("0.##") + "）");
    }

    // =====================================================================
    // Prefix：读基准蓄力时间 → 把「基础蓄力时间」改成「原版基础 × 配置倍率」
    // =====================================================================
    //
    // chargeDuration（实际蓄力时长，按攻速缩放）在 OnEnter 里由基础值算出来；这里在 Prefix 先定准基础值（静态字段），
    // Postfix 再核对一次实例上的最终值。

    public static void OnEnterPrefix()
    {
        try
        {
            if (!IsEnabled)
            {
                return;
            }

            if (_baseChargeDurationField == null)
            {
                return;
            }

            // Captured only once because later calls overwrite this static field: 1.2 is read and
            // 0.6 written, and the next OnEnter still computes 1.2 × 0.5 = 0.6, not 0.3.
            if (_baseCharge < 0f)
            {
                _baseCharge = (float)_baseChargeDurationField.GetValue(null);
                Log(LogLevel.Message, "M1「火神霰弹枪」原版基础蓄力时间 = " + _baseCharge.ToString("0.###") + " 秒（原版 1.2；若不是 1.2 说明游戏改过数值，倍率仍按倍率生效）。");
            }

            // Stays -1 when the field is missing, and the > 0 checks below then skip all
            // minimum-duration work.
            if (_minBaseChargeDurationField != null && _baseMinCharge < 0f)
            {
                _baseMinCharge = (float)_minBaseChargeDurationField.GetValue(null);
            }

            float target = _baseCharge * Multiplier();
            _baseChargeDurationField.SetValue(null, target);
            if (_minBaseChargeDurationField != null && _baseMinCharge > 0f)
            {
                _minBaseChargeDurationField.SetValue(null, _baseMinCharge * MinMultiplier());
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, "M1 蓄力：改写基础蓄力时间时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
        }
    }

    public static void OnEnterPostfix(EntityStateCaptainWeapon.ChargeCaptainShotgun __instance)
    {
        try
        {
            if (!IsEnabled || __instance == null || _chargeDurationField == null)
            {
                return;
            }

            // Also covers a captured base of 0, so a zero or unread base never gets written to the
            // instance.
            if (_baseCharge <= 0f)
            {
                return;   // 没取到基础值时不管（保持游戏原样）。
            }

            if (_attackSpeedField == null)
            {
                if (!_missingFieldLogged)
                {
                    _missingFieldLogged = true;
                    Log(LogLevel.Warning, "M1 蓄力：取不到 BaseState.attackSpeedStat，只靠静态基准值那道保险（一般也够用）。");
                }

                return;
            }

            // 同 OnEnter 里的计算：实际蓄力 = 基础蓄力 × 倍率 / 角色攻速；只改蓄力那一项，基础攻击间隔不受影响。
            float attackSpeed = 1f;
            object attackSpeedValue = _attackSpeedField.GetValue(__instance);
            if (attackSpeedValue is float)
            {
                attackSpeed = (float)attackSpeedValue;
            }

            // A non-positive attack speed is treated as 1, avoiding division by zero or a negative
            // duration.
            if (attackSpeed <= 0f)
            {
                attackSpeed = 1f;
            }

            // For example, base 1.2 × 0.5 at attack speed 1.5 gives 0.4 seconds.
            float target = _baseCharge * Multiplier() / attackSpeed;
            float current = (float)_chargeDurationField.GetValue(__instance);
            // Writes only when the instance value differs by more than 0.001, for example when
            // OnEnter computed it from a different base.
            if (Math.Abs(current - target) > 0.001f)
            {
                _chargeDurationField.SetValue(__instance, target);
            }

            // 最短蓄力时间（原版 0.1s）同步：同一个按攻速缩放的逻辑。
            if (_minChargeDurationField != null && _baseMinCharge > 0f)
            {
                // For example, a base minimum of 0.1 × 1 at attack speed 1.5 gives about 0.067
                // seconds.
                float minTarget = _baseMinCharge * MinMultiplier() / attackSpeed;
                if (Math.Abs((float)_minChargeDurationField.GetValue(__instance) - minTarget) > 0.001f)
                {
                    _minChargeDurationField.SetValue(__instance, minTarget);
                }
            }

            _appliedCount++;
            if (!_appliedLogged)
            {
                _appliedLogged = true;
                Log(LogLevel.Message, "M1「火神霰弹枪」蓄力时间已生效：本次 " + current.ToString("0.###") + " 秒 → " + target.ToString("0.###") + " 秒（攻速 " + attackSpeed.ToString("0.##") + "，基础值 " + _baseCharge.ToString("0.###") + " × " + Multiplier().ToString("0.##") + "，攻击间隔不动）。");
            }
            else if (_appliedCount % 40 == 0)
            {
                Log(LogLevel.Message, "M1「火神霰弹枪」蓄力时间已应用 " + _appliedCount + " 次，最近一次 = " + target.ToString("0.###") + " 秒。");
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, "M1 蓄力：核对蓄力时长时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
        }
    }

    // =====================================================================
    // 工具
    // =====================================================================

    private static void Log(LogLevel level, string message)
    {
        // Calls made before Init has stored the logger are silently dropped.
        if (_log != null)
        {
            _log.Log(level, message);
        }
    }
}
