/*
 * Lengthens the walker turret's beam through a Harmony postfix on FireBeam.OnEnter, which rescales
 * the state's maxDistance field by a configured multiplier. Init binds the toggle and multiplier
 * and checks that the field exists. Patch reads the toggle once and either installs the postfix or
 * does nothing. The postfix remembers the unscaled base value and the last value it wrote, so a
 * value it already scaled is not scaled again.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObraRen
{
    // 移动炮台（EngiWalkerTurretBody）的数值：
    //   激光射程倍率（默认 ×1.5）：激光 FireBeam.maxDistance 是实例字段，原版默认 25。
    internal static class EngineerWalkerTurretStats
    {
        // ---------- 激光射程：FireBeam.maxDistance 倍率 ------------------------
        // FireBeam 只有移动炮台用，默认炮台走 FireGauss 不受影响。
        private static readonly FieldInfo _beamRangeField =
            AccessTools.Field(typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam), "maxDistance");

        /// <summary>
        /// Logger and config entries are set in Init, and before that the defaults in RangeEnabled
        /// and RangeMul apply.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _rangeEnabled;
        private static ConfigEntry<float> _rangeMultiplier;

        // FireBeam.maxDistance 的游戏默认值；首次见到它时记下来，之后都基于它重算
        private static float _beamBase = -1f;
        // 记下最近一次写回的值，用来区分「自己写过的值」和「新的基础值」
        private static float _beamLastWritten = float.MinValue;
        private static bool _missingLogged;
        private static bool _errorLogged;
        // 激光射程已生效（只写一次日志）
        private static bool _beamLogged;

        private static bool RangeEnabled => _rangeEnabled == null || _rangeEnabled.Value;

        /// <summary>
        /// Negative settings clamp to 0. For example, with the default 1.5 and a base of 25, the
        /// range becomes 37.5.
        /// </summary>
        private static float RangeMul => _rangeMultiplier != null ? Mathf.Max(0f, _rangeMultiplier.Value) : 1.5f;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _rangeEnabled = config.Bind(
                "特殊技能.移动炮台.数值",
                "BoostBeamRange",
                true,
                "是否加长移动炮台的激光射程。");
            _rangeMultiplier = config.Bind(
                "特殊技能.移动炮台.数值",
                "BeamRangeMultiplier",
                1.5f,
                "激光射程倍率：1 = 原版（FireBeam.maxDistance 25 米），2.4 = 刚好覆盖照抄后的 60 米索敌判定。");

            // With the field missing, the postfix reads 0 and returns early, so no write is
            // attempted.
            if (_beamRangeField == null && !_missingLogged)
            {
                _missingLogged = true;
                Log(LogLevel.Warning, "移动炮台数值：取不到 FireBeam.maxDistance，激光射程改动不生效。");
            }
        }

        internal static string Summary()
        {
            if (!RangeEnabled)
                return "";
            // Until a beam has been seen, the summary assumes 25 as the base.
            float baseR = _beamBase > 0f ? _beamBase : 25f;
            return " [激光射程 " + baseR.ToString("0.#") + " → " + (baseR * RangeMul).ToString("0.#") + "m]";
        }

        internal static void Patch(Harmony harmony)
        {
            // ---- 激光射程 -----------------------------------------------------
            if (!RangeEnabled)
            {
                // 射程关 → 不挂任何激光补丁
                Log(LogLevel.Info, "移动炮台数值：按配置保持原版激光射程，不挂补丁。");
                // The toggle is read only here, so changing it later neither adds nor removes the
                // patch.
                return;
            }
            {
                // FireBeam.OnEnter 后缀：每次进入状态都读 maxDistance，
                // 把它设为 (基础值 × RangeMul) 写回同一个字段。
                var beamType = typeof(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam);
                var beamOnEnter = AccessTools.Method(beamType, "OnEnter");
                if (beamOnEnter == null)
                {
                    Log(LogLevel.Error, "移动炮台数值补丁失败：取不到 " + beamType.FullName + ".OnEnter。");
                    return;
                }
                // As a postfix, this runs after the original OnEnter has set up the state, so its
                // change is the last one made to maxDistance in that call.
                harmony.Patch(
                    beamOnEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EngineerWalkerTurretStats), nameof(FireBeamOnEnterPostfix))));
                Log(LogLevel.Info, "补丁已挂载：" + beamType.Name + ".OnEnter <- EngineerWalkerTurretStats."
                                       + nameof(FireBeamOnEnterPostfix) + "（移动炮台激光射程 ×" + RangeMul.ToString("0.##") + "）");
            }
        }

        // ---------- 补丁：读 maxDistance → ×RangeMul 写回 -------------------------

        private static void FireBeamOnEnterPostfix(EntityStates.EngiTurret.EngiTurretWeapon.FireBeam __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                // A missing field yields 0, and so does any non-positive value; both leave the
                // state untouched.
                float curr = _beamRangeField != null ? (float)_beamRangeField.GetValue(__instance) : 0f;
                if (curr <= 0f)
                    return;

                // curr 与上次写回不一样 → 这是未改过的基础值，采用它为新的基准
                if (Mathf.Abs(curr - _beamLastWritten) > 0.001f)
                    _beamBase = curr;

                // Trace: on first entry curr = 25 and _beamLastWritten is MinValue, so the base
                // becomes 25 and the desired value 37.5 is written. If a later entry already reads
                // 37.5, the base stays 25, desired equals curr, and nothing is written.
                float desired = _beamBase * RangeMul;
                // The tolerance avoids rewriting a value that float rounding has left marginally
                // off.
                if (Mathf.Abs(curr - desired) <= 0.001f)
                    return;

                _beamRangeField.SetValue(__instance, desired);
                _beamLastWritten = desired;

                // Only the first successful write is logged.
                if (!_beamLogged)
                {
                    _beamLogged = true;
                    Log(LogLevel.Info, "移动炮台激光射程：" + _beamBase.ToString("0.##") + " → " + desired.ToString("0.##")
                                           + " 米（FireBeam.maxDistance；只有移动炮台用这个状态，默认炮台走 FireGauss 不受影响）。");
                }
            }
            catch (Exception ex)
            {
                // Errors are caught so an exception never propagates out of the game's OnEnter,
                // and only the first one is logged.
                LogOnce(ref _errorLogged, LogLevel.Warning, "移动炮台数值：改激光射程时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag)
                return;
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
