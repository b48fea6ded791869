/*
 * Lengthens the walker turret's beam by postfixing FireBeam.OnEnter and scaling the state's
 * maxDistance by a configured multiplier. Init binds the two settings and warns if the field can't
 * be found; Patch installs the postfix only when the boost is enabled. The postfix remembers the
 * last unscaled range and the last value it wrote, so a range that was already scaled is not
 * multiplied again.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.EngiTurret.EngiTurretWeapon;
using HarmonyLib;
using RoR2;
using R2API;
using UnityEngine;
using System.Reflection;

namespace ObraRen
{
    // 移动炮台的激光射程加长：FireBeam.OnEnter 之后把 maxDistance 乘上配置里的倍率。
    // 固定炮台走 FireGauss，不受影响。
    internal static class EngineerWalkerTurretStats
    {
        private static readonly FieldInfo _beamRangeField =
            AccessTools.Field(typeof(FireBeam), "maxDistance");

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _rangeEnabled;
        private static ConfigEntry<float> _rangeMultiplier;

        private static bool _missingLogged;
        private static bool _errorLogged;
        private static bool _beamLogged;
        /// <summary>
        /// -1 means no beam has been seen yet; Summary then shows 25 as the base.
        /// </summary>
        private static float _beamBase = -1f;
        /// <summary>
        /// MinValue never equals a real range, so the first beam read always becomes the base.
        /// </summary>
        private static float _beamLastWritten = float.MinValue;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _rangeEnabled = config.Bind("特殊技能.移动炮台.数值", "BoostBeamRange", true,
                "是否加长移动炮台的激光射程。");
            _rangeMultiplier = config.Bind("特殊技能.移动炮台.数值", "BeamRangeMultiplier", 1.5f,
                "激光射程倍率：1 = 原版（FireBeam.maxDistance 25 米），2.4 = 刚好覆盖照抄后的 60 米索敌判定。");

            if (_beamRangeField == null && !_missingLogged)
            {
                _missingLogged = true;
                Log(LogLevel.Warning, "移动炮台数值：取不到 FireBeam.maxDistance，激光射程改动不生效。");
            }
        }

        // 关闭时返回空串
        internal static string Summary()
        {
            if (!RangeEnabled) return "";
            float baseRange = _beamBase > 0f ? _beamBase : 25f;
            return " [激光射程 " + baseRange.ToString("0.#") + " → "
                + (baseRange * RangeMul).ToString("0.#") + "m]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!RangeEnabled)
            {
                Log(LogLevel.Info, "移动炮台数值：按配置保持原版激光射程，不挂补丁。");
                return;
            }

            var stateType = typeof(FireBeam);
            var onEnter = AccessTools.Method(stateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "移动炮台数值补丁失败：取不到 " + stateType.FullName + ".OnEnter。");
                return;
            }
            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EngineerWalkerTurretStats),
                    nameof(FireBeamOnEnterPostfix))));

            Log(LogLevel.Info, "补丁已挂载：" + stateType.Name + ".OnEnter <- "
                + nameof(EngineerWalkerTurretStats) + "." + nameof(FireBeamOnEnterPostfix)
                + "（移动炮台激光射程 ×" + RangeMul.ToString("0.##") + "）");
        }

        // OnEnter 一执行就把射程乘上去。读到的值要是跟上次我们自己写进去的一样，
        // 说明已经乘过，不再拿它当基准，免得重复相乘。
        private static void FireBeamOnEnterPostfix(FireBeam __instance)
        {
            try
            {
                if (__instance == null) return;

                float cur = _beamRangeField != null
                    ? (float)_beamRangeField.GetValue(__instance) : 0f;
                // Also taken when the field is missing, since cur is then 0, so a null field is
                // never written.
                if (cur <= 0f) return;

                // 跟上次我们自己写进去的不一样 ⇒ 这一次从原版起飞，作为基准
                if (Mathf.Abs(cur - _beamLastWritten) > 0.001f) _beamBase = cur;

                float target = _beamBase * RangeMul;
                // With a multiplier of 1 this always returns, and _beamLastWritten stays
                // unchanged.
                if (Mathf.Abs(cur - target) <= 0.001f) return; // 这次不用改

                _beamRangeField.SetValue(__instance, target);
                _beamLastWritten = target;

                if (!_beamLogged)
                {
                    _beamLogged = true;
                    Log(LogLevel.Info, "移动炮台激光射程：" + _beamBase.ToString("0.##")
                        + " → " + target.ToString("0.##")
                        + " 米（FireBeam.maxDistance；只有移动炮台用这个状态，"
                        + "默认炮台走 FireGauss 不受影响）。");
                }
            }
            catch (Exception ex)
            {
                // Errors in one beam are swallowed, so the state continues with whatever range it
                // already had.
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "移动炮台数值：改激光射程时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        private static bool RangeEnabled
        {
            // Counts as enabled while the entry is unbound.
            get { return _rangeEnabled == null || _rangeEnabled.Value; }
        }

        // 不夹上限
        private static float RangeMul
        {
            // Negative values become 0, and a missing entry uses the 1.5 default.
            get { return _rangeMultiplier == null ? 1.5f : Mathf.Max(0f, _rangeMultiplier.Value); }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
