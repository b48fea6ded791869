/*
 * Overrides the Engineer laser cutter's hit radius by writing a configured value into the state
 * instance's laserRadius field, in a FireLaser prefix that runs just before each shot. Unlike the
 * other modules, it is off by default and also off when Init has not run, so Patch does nothing
 * unless the config turns it on. The field is looked up by name on the instance's runtime type on
 * every call.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObraRen;

/// <summary>
/// 工程师 M1「激光切割机」的攻击判定半径。
/// 怎么改的：前缀在每次 FireLaser() 开火前把配置值写进状态实例的 laserRadius 字段。
/// 不动技能的其他数值。
/// </summary>
internal static class EngiLaserCutterRadius
{
    private const string Section = "主要技能.激光切割机";
    private const string StateTypeName = "EntityStates.Engi.EngiWeapon.EngiLaserCutter";
    /// <summary>
    /// Used only in the config description text.
    /// </summary>
    private const float VanillaRadius = 0.6f;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _radius;
    private static ManualLogSource _log;
    private static bool _loggedOnce;

    internal static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(
            Section, "LaserCutterRadiusEnabled", false,
            "工程师 M1「激光切割机」：是否改攻击判定半径。\nfalse = 保持原版（默认）；true = 改成下面 LaserCutterRadius 的值。");
        _radius = cfg.Bind(
            Section, "LaserCutterRadius", 0.1f,
            "工程师 M1「激光切割机」的攻击判定半径（米）。原版约 " + VanillaRadius + " 米，调成这个值会让判定变细、更难命中。");
    }

    internal static string Summary()
    {
        if (!Enabled)
        {
            return " [激光切割机:原版判定半径]";
        }
        return $" [激光切割机:判定半径 {Radius:0.###}m]";
    }

    private static bool Enabled => _enabled != null && _enabled.Value;
    /// <summary>
    /// Negative values clamp to 0, e.g. -0.5 gives 0. Before Init the radius is 0.1.
    /// </summary>
    private static float Radius => _radius == null ? 0.1f : Mathf.Max(0f, _radius.Value);

    internal static void Patch(Harmony harmony)
    {
        if (!Enabled)
        {
            Log(LogLevel.Info, "激光切割机判定半径：按配置保持原版，不挂补丁。");
            return;
        }
        Type stateType = AccessTools.TypeByName(StateTypeName);
        if (stateType == null)
        {
            Log(LogLevel.Error, $"激光切割机判定半径补丁失败：找不到 {StateTypeName}。");
            return;
        }
        MethodInfo fireLaser = AccessTools.Method(stateType, "FireLaser");
        if (fireLaser == null)
        {
            Log(LogLevel.Error, $"激光切割机判定半径补丁失败：取不到 {StateTypeName}.FireLaser。");
            return;
        }
        harmony.Patch(
            fireLaser,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterRadius), nameof(FireLaserPrefix))));
        Log(LogLevel.Info, $"补丁已挂载：{StateTypeName}.FireLaser <- EngiLaserCutterRadius.FireLaserPrefix（判定半径 -> {Radius:0.###}m）");
    }

    private static void FireLaserPrefix(EntityStates.EntityState __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }
            // Looked up on the runtime type on every shot. If the field is missing, the shot goes
            // ahead with nothing changed.
            FieldInfo field = AccessTools.Field(__instance.GetType(), "laserRadius");
            if (field == null)
            {
                return;
            }
            // Only used for the one-time log line.
            object prev = field.GetValue(__instance);
            // Written on every shot, because the field belongs to each state instance rather than
            // the type.
            field.SetValue(__instance, Radius);
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Log(LogLevel.Info, $"激光切割机判定半径：{prev} -> {Radius}（状态类型 {__instance.GetType().Name}）。");
            }
        }
        catch (Exception e)
        {
            // No once flag, so a repeating failure logs on every shot.
            Log(LogLevel.Warning, $"激光切割机判定半径异常（已忽略）：{e.GetType().Name} {e.Message}");
        }
    }

    private static void Log(LogLevel level, string message)
    {
        _log?.Log(level, message);
    }
}
