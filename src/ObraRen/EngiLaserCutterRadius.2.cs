/*
 * Sets the hit radius of the Engineer's laser cutter from config. Init binds an on/off switch,
 * which defaults to off, and a radius in metres. Patch, which runs after Init, hooks a prefix on
 * FireLaser only when the switch is on. Before each shot, that prefix writes the clamped radius
 * into the state instance's laserRadius field through reflection.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Engi.EngiWeapon;
using HarmonyLib;
using UnityEngine;

namespace ObraRen
{
    /// <summary>
    /// 工程师 M1「激光切割机」新增（上游原版没有的）：攻击判定半径可调。
    /// 激光切割机的 FireLaser 用状态实例里的字段 laserRadius 作为射线的判定半径，
    /// 这里用 Harmony 在每次开火前把这个字段改成配置值。
    ///
    /// 配置项：LaserCutterRadiusEnabled（开关，默认关）/ LaserCutterRadius（改成的半径，单位米，默认 0.1）。
    /// </summary>
    internal static class EngiLaserCutterRadius
    {
        private const string Section = "主要技能.激光切割机";
        private const string StateTypeName = "EntityStates.Engi.EngiWeapon.EngiLaserCutter";
        /// <summary>
        /// Used only in the config description text; nothing assigns it to the laser.
        /// </summary>
        private const float VanillaRadius = 0.6f; // 配置说明里写的原版半径

        private static ConfigEntry<bool> _enabled; // LaserCutterRadiusEnabled：false = 保持原版判定半径不挂补丁
        private static ConfigEntry<float> _radius;  // LaserCutterRadius（米）；负数按 0 算
        private static ManualLogSource _log;
        private static bool _loggedOnce;

        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserCutterRadiusEnabled", false,
                "工程师 M1「激光切割机」：是否改攻击判定半径。\n" +
                "false = 保持原版（默认）；true = 改成下面 LaserCutterRadius 的值。");
            _radius = cfg.Bind(Section, "LaserCutterRadius", 0.1f,
                "工程师 M1「激光切割机」的攻击判定半径（米）。原版约 " + VanillaRadius + " 米，" +
                "调成这个值会让判定变细、更难命中。");
        }

        internal static string Summary()
        {
            if (!Enabled) return " [激光切割机:原版判定半径]";
            return " [激光切割机:判定半径 " + Radius.ToString("0.###") + "m]";
        }

        /// <summary>
        /// Unlike the pierce option, an unbound entry counts as off.
        /// </summary>
        private static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// A negative value clamps to 0, for example −2 becomes 0; an unbound entry gives 0.1.
        /// </summary>
        private static float Radius => _radius == null ? 0.1f : Mathf.Max(0f, _radius.Value);

        internal static void Patch(Harmony harmony)
        {
            if (!Enabled) // 保持原版判定半径：不挂补丁
            {
                Log(LogLevel.Info, "激光切割机判定半径：按配置保持原版，不挂补丁。");
                return;
            }

            Type stateType = AccessTools.TypeByName(StateTypeName);
            if (stateType == null) { Log(LogLevel.Error, "激光切割机判定半径补丁失败：找不到 " + StateTypeName + "。"); return; }
            System.Reflection.MethodInfo fireLaser = AccessTools.Method(stateType, "FireLaser");
            if (fireLaser == null) { Log(LogLevel.Error, "激光切割机判定半径补丁失败：取不到 " + StateTypeName + ".FireLaser。"); return; }

            // Prefix only, so the field is overwritten at the start of every FireLaser call.
            harmony.Patch(fireLaser,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterRadius), nameof(FireLaserPrefix))));
            Log(LogLevel.Info, "补丁已挂载：" + StateTypeName + ".FireLaser <- " + nameof(EngiLaserCutterRadius) +
                "." + nameof(FireLaserPrefix) + "（判定半径 -> " + Radius.ToString("0.###") + "m）");
        }

        /// <summary>
        /// EngiLaserCutter.FireLaser 开火前：把状态实例上的字段 laserRadius 改成 LaserCutterRadius 的值
        /// （FireLaser 用它作为射线判定半径），直接走反射改字段。
        /// </summary>
        private static void FireLaserPrefix(EntityState __instance)
        {
            try
            {
                if (__instance == null) return;

                // Looked up on the runtime type each call, so a state type that declares the field
                // in a base class is still found.
                FieldInfo laserRadiusField = AccessTools.Field(__instance.GetType(), "laserRadius");
                if (laserRadiusField == null) return; // 游戏日后若改类型不再带这个字段，静默跳过、不崩激光攻击

                // Read on every shot, so a config value changed at runtime applies from the next
                // shot.
                float radius = Radius;
                object original = laserRadiusField.GetValue(__instance);
                // If the field is not a float, SetValue throws and the catch below logs it.
                laserRadiusField.SetValue(__instance, radius);
                // Only the first overwrite is logged, showing the value it replaced.
                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    Log(LogLevel.Info, "激光切割机判定半径：" + (original != null ? original.ToString() : null) +
                        " -> " + radius.ToString() + "（状态类型 " + __instance.GetType().Name + "）。");
                }
            }
            catch (Exception e)
            {
                // No once-flag here, so a repeating failure logs on every shot.
                Log(LogLevel.Warning, "激光切割机判定半径异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
