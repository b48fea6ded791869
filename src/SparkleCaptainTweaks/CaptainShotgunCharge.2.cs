/*
 * Shortens the charge time of the captain's primary shotgun by scaling ChargeCaptainShotgun's
 * static base durations. Init binds an enable flag and two multipliers, and Patch hooks a prefix
 * and a postfix on ChargeCaptainShotgun.OnEnter. On first use the prefix caches the original
 * static values, then rewrites them as base × multiplier before OnEnter computes the instance
 * durations. The postfix recomputes base × multiplier ÷ attack speed and overwrites the instance
 * fields if they differ. Both hooks share the cached bases, and the postfix does nothing until the
 * prefix has captured one.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Captain.Weapon;
using EntityStates.CaptainSupplyDrop;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 把「火神霰弹枪」(M1，Weapon1) 的蓄力时间从原版 1.2 秒缩短到 0.6 秒（默认，可配）。
    //
    // 只改 EntityStates.Captain.Weapon.ChargeCaptainShotgun 的蓄力时长；
    // 开火侧（FireCaptainShotgun）完全不动，基础攻击间隔不变。
    //
    // —— 实现 ——
    //  1. 挂 ChargeCaptainShotgun.OnEnter 的 prefix/postfix。
    //  2. prefix（OnEnter 跑之前）把静态基础值 baseChargeDuration / baseMinChargeDuration
    //     改成「原版基准 × 倍率」→ OnEnter 算出来的实例 chargeDuration / minChargeDuration 就是自定义值。
    //  3. postfix（OnEnter 跑完）再按攻速核对一遍 chargeDuration / minChargeDuration，不对就直接 SetValue。
    internal static class CaptainShotgunCharge
    {
        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        /// <summary>
        /// Scales baseMinChargeDuration separately from the main multiplier; its default of 1
        /// leaves that minimum unchanged.
        /// </summary>
        private static ConfigEntry<float> _minMultiplier;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Primary.火神霰弹枪", "Enabled", true,
                "是否缩短 M1「火神霰弹枪」的蓄力时间（1.2 秒 → 0.6 秒）。\n" +
                "基础攻击间隔（开火动作的时长，原版 0.9 秒）不受影响。");
            _multiplier = config.Bind("Primary.火神霰弹枪", "ChargeDurationMultiplier", 0.5f,
                "蓄力时间倍率。0.5 = 原版 1.2 秒变成 0.6 秒；1 = 原版。\n" +
                "原版基准值是从游戏里读出来的（正常是 1.2），改这个值即可自由调整。");
            _minMultiplier = config.Bind("Primary.火神霰弹枪", "MinChargeDurationMultiplier", 1f,
                "最短蓄力时间的倍率（原版 0.1 秒）。默认 1 = 保持原版，一般不用动。");
        }

        // 状态行用的摘要
        internal static string Summary()
        {
            if (!IsEnabled) return " [M1蓄力:原版未改动]";
            // Before the first charge nothing is cached, so 1.2 is shown; at defaults the line
            // reads "1.2s → 0.6s".
            float baseValue = _baseCharge > 0f ? _baseCharge : 1.2f;
            float to = baseValue * Multiplier();
            return " [M1蓄力:" + baseValue.ToString("0.##") + "s → " + to.ToString("0.##") + "s（攻击间隔不变）]";
        }

        /// <summary>
        /// These fallbacks match the bound defaults, so the getters work before Init.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;
        private static float Multiplier() => _multiplier == null ? 0.5f : _multiplier.Value;
        private static float MinMultiplier() => _minMultiplier == null ? 1f : _minMultiplier.Value;

        // 原版基础蓄力时间（第一次读到的那份，用来缓存基准；读不到就退回文档值 1.2）。
        private static float _baseCharge = -1f;
        /// <summary>
        /// -1 means "not read yet". The prefix fills both values once and never again, so later
        /// calls scale from the original value rather than an already-scaled one.
        /// </summary>
        private static float _baseMinCharge = -1f;
        /// <summary>
        /// _missingFieldLogged makes the missing attack-speed warning appear once; _appliedLogged
        /// and _appliedCount throttle the success log.
        /// </summary>
        private static bool _missingFieldLogged;
        private static bool _appliedLogged;
        private static int _appliedCount;

        /// <summary>
        /// All five lookups happen once at class load. The two base fields are read and written as
        /// statics (GetValue(null)), and the rest are read from __instance.
        /// </summary>
        private static readonly FieldInfo _baseChargeDurationField =
            AccessTools.Field(typeof(ChargeCaptainShotgun), "baseChargeDuration");
        private static readonly FieldInfo _minBaseChargeDurationField =
            AccessTools.Field(typeof(ChargeCaptainShotgun), "baseMinChargeDuration");
        private static readonly FieldInfo _chargeDurationField =
            AccessTools.Field(typeof(ChargeCaptainShotgun), "chargeDuration");
        private static readonly FieldInfo _minChargeDurationField =
            AccessTools.Field(typeof(ChargeCaptainShotgun), "minChargeDuration");
        private static readonly FieldInfo _attackSpeedField =
            AccessTools.Field(typeof(ChargeCaptainShotgun), "attackSpeedStat");

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Message, "M1 蓄力：按配置保持原版，不挂任何补丁。");
                return;
            }
            // Only the main base field and the instance field are required. The minimum-duration
            // and attack-speed fields are optional, and each hook skips that part when they are
            // null.
            if (_baseChargeDurationField == null || _chargeDurationField == null)
            {
                Log(LogLevel.Error, "M1 蓄力补丁失败：取不到 ChargeCaptainShotgun 的 baseChargeDuration / chargeDuration 字段，蓄力时间不会变。");
                return;
            }
            MethodInfo target = AccessTools.Method(typeof(ChargeCaptainShotgun), "OnEnter");
            if (target == null)
            {
                Log(LogLevel.Error, "M1 蓄力补丁失败：取不到 ChargeCaptainShotgun.OnEnter。");
                return;
            }
            // The prefix and postfix are installed together because the postfix depends on the
            // cache the prefix fills.
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainShotgunCharge), nameof(OnEnterPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainShotgunCharge), nameof(OnEnterPostfix))));
            Log(LogLevel.Message,
                "补丁已挂载：EntityStates.Captain.Weapon.ChargeCaptainShotgun.OnEnter <- CaptainShotgunCharge（M1 蓄力时间 ×" + Multiplier().ToString("0.##") + "）");
        }

        // prefix：OnEnter 跑之前，把静态基础蓄力值改成要的值（OnEnter 读的就是它）；并记下原版基准。
        public static void OnEnterPrefix()
        {
            try
            {
                if (!IsEnabled) return;
                if (_baseChargeDurationField == null) return;
                // The original value must be read before the first write below. Without this
                // cache, a second charge would scale 0.6 down to 0.3, and so on.
                if (_baseCharge < 0f)
                {
                    _baseCharge = (float)_baseChargeDurationField.GetValue(null);
                    Log(LogLevel.Message, "M1「火神霰弹枪」原版基础蓄力时间 = " + _baseCharge.ToString("0.###") + " 秒（原版 1.2；若不是 1.2 说明游戏改过数值，倍率仍按倍率生效）。");
                }
                if (_minBaseChargeDurationField != null && _baseMinCharge < 0f)
                {
                    _baseMinCharge = (float)_minBaseChargeDurationField.GetValue(null);
                }
                // At defaults this is 1.2 × 0.5 = 0.6 s. The value is written back on every
                // charge, so a changed multiplier takes effect on the next one.
                float want = _baseCharge * Multiplier();
                _baseChargeDurationField.SetValue(null, want);
                // Skipped when the minimum could not be read or is not positive; the game's static
                // minimum then stays as it is.
                if (_minBaseChargeDurationField != null && _baseMinCharge > 0f)
                {
                    _minBaseChargeDurationField.SetValue(null, _baseMinCharge * MinMultiplier());
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "M1 蓄力：改写基础蓄力时间时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // postfix：OnEnter 跑完，再核对一遍实例 chargeDuration（算式里喂进去的已经是改过的静态值）。
        public static void OnEnterPostfix(ChargeCaptainShotgun __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || _chargeDurationField == null) return;
                // A non-positive cache means the prefix never captured a base, through a missing
                // field or an exception, so there is nothing to check against.
                if (_baseCharge <= 0f) return;

                if (_attackSpeedField == null)
                {
                    if (!_missingFieldLogged)
                    {
                        _missingFieldLogged = true;
                        Log(LogLevel.Warning, "M1 蓄力：取不到 BaseState.attackSpeedStat，只靠静态基准值那道保险（一般也够用）。");
                    }
                    return;
                }

                float attackSpeed = 1f;
                object attackSpeedRaw = _attackSpeedField.GetValue(__instance);
                // Anything other than a positive float counts as attack speed 1, which also avoids
                // dividing by zero.
                if (attackSpeedRaw is float) attackSpeed = (float)attackSpeedRaw;
                if (attackSpeed <= 0f) attackSpeed = 1f;

                // Example: 1.2 × 0.5 ÷ 1.5 attack speed = 0.4 s.
                float wantedCharge = _baseCharge * Multiplier() / attackSpeed;
                float currentCharge = (float)_chargeDurationField.GetValue(__instance);
                // The field is written only when OnEnter's own result is off by more than 0.001 s.
                if (Math.Abs(currentCharge - wantedCharge) > 0.001f)
                {
                    _chargeDurationField.SetValue(__instance, wantedCharge);
                }
                // The minimum gets the same check, e.g. 0.1 × 1 ÷ 2 attack speed = 0.05 s.
                if (_minChargeDurationField != null && _baseMinCharge > 0f)
                {
                    float wantedMin = _baseMinCharge * MinMultiplier() / attackSpeed;
                    float currentMin = (float)_minChargeDurationField.GetValue(__instance);
                    if (Math.Abs(currentMin - wantedMin) > 0.001f)
                    {
                        _minChargeDurationField.SetValue(__instance, wantedMin);
                    }
                }

                // currentCharge in the log is OnEnter's value before any correction. The first
                // charge is logged in full, then every 40th.
                _appliedCount++;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Message,
                        "M1「火神霰弹枪」蓄力时间已生效：本次 " + currentCharge.ToString("0.###") + " 秒 → " + wantedCharge.ToString("0.###") +
                        " 秒（攻速 " + attackSpeed.ToString("0.##") + "，基础值 " + _baseCharge.ToString("0.###") + " × " + Multiplier().ToString("0.##") + "，攻击间隔不动）。");
                }
                else if (_appliedCount % 40 == 0)
                {
                    Log(LogLevel.Message,
                        "M1「火神霰弹枪」蓄力时间已应用 " + _appliedCount + " 次，最近一次 = " + wantedCharge.ToString("0.###") + " 秒。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "M1 蓄力：核对蓄力时长时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Messages are dropped silently if Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
