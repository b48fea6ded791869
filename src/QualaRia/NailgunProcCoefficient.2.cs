/*
 * Replaces the proc coefficient that the nailgun's bullet firing reads with a configured value,
 * leaving it untouched when the configured value is negative. Init must run before Patch so the
 * config entry and logger exist. Patch first tries a transpiler that swaps each static
 * procCoefficient load in FireBullet for a call to GetCoefficient. It counts the swaps in
 * _replaced, and if there are none it adds a prefix that writes the configured value into the
 * static field before every shot.
 */
namespace QualaRia;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Toolbot;
using HarmonyLib;

// 自动钉枪（MUL-T 默认主技能）的触发系数。
// 优先用 IL 转译把 FireBullet 里读 procCoefficient 的地方换成配置值；
// 转译没命中时退回每次开火前改写静态字段。
public static class NailgunProcCoefficient
{
    private const string Section = "Toolbot";
    private const float VanillaCoefficient = 0.6f;
    private const float DefaultCoefficient = 0.7f;

    /// <summary>
    /// Stays null until Init runs; Coefficient then returns DefaultCoefficient.
    /// </summary>
    private static ConfigEntry<float> _coefficient;
    private static ManualLogSource _log;
    /// <summary>
    /// Reset just before patching and raised by the transpiler, so a zero after Patch means no load
    /// was rewritten.
    /// </summary>
    private static int _replaced;
    private static bool _logged;

    private static readonly FieldInfo ProcCoefficientField = AccessTools.Field(typeof(BaseNailgunState), "procCoefficient");

    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _coefficient = cfg.Bind(Section, "NailgunProcCoefficient", DefaultCoefficient, "自动钉枪（MUL-T 默认 M1）的触发系数（procCoefficient）。0.6 = 原版；填负数则保持原版不动。");
    }

    public static void Patch(Harmony harmony)
    {
        float coefficient = Coefficient();
        if (coefficient < 0f)
        {
            Log(LogLevel.Info, "自动钉枪触发系数：配置为负数，保持原版 " + VanillaCoefficient.ToString() + "。");
            return;
        }

        MethodInfo fireBullet = AccessTools.Method(typeof(BaseNailgunState), "FireBullet");
        if (fireBullet == null)
        {
            Log(LogLevel.Error, "自动钉枪触发系数补丁失败：取不到 BaseNailgunState.FireBullet。");
            return;
        }

        _replaced = 0;
        try
        {
            // Harmony runs the transpiler during this call, so _replaced is final by the time it
            // is checked below; a throw also leaves it treated as zero.
            harmony.Patch(fireBullet, transpiler: new HarmonyMethod(AccessTools.Method(typeof(NailgunProcCoefficient), nameof(FireBulletTranspiler))));
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "自动钉枪触发系数转译补丁失败：" + e.GetType().Name + " " + e.Message);
            _replaced = 0;
        }

        // The prefix route needs the reflected static field to exist, unlike the transpiler route.
        if (_replaced == 0)
        {
            Log(LogLevel.Warning, "自动钉枪触发系数：IL 里没找到 procCoefficient 读取，退回改写静态字段的方式。");
            if (ProcCoefficientField == null)
            {
                Log(LogLevel.Error, "自动钉枪触发系数补丁失败：取不到 BaseNailgunState.procCoefficient。");
                return;
            }
            harmony.Patch(fireBullet, prefix: new HarmonyMethod(AccessTools.Method(typeof(NailgunProcCoefficient), nameof(FireBulletPrefix))));
        }

        Log(LogLevel.Info, "自动钉枪触发系数补丁已挂载：" + VanillaCoefficient.ToString() + " → " + coefficient.ToString("0.##")
            + "（" + (_replaced > 0 ? "IL 注入 " + _replaced.ToString() + " 处" : "改写静态字段") + "）。");
    }

    public static string Summary()
    {
        if (Coefficient() < 0f)
        {
            return "自动钉枪触发系数：保持原版。";
        }
        return "自动钉枪触发系数：" + VanillaCoefficient.ToString() + " → " + Coefficient().ToString("0.##") + "；";
    }

    private static IEnumerable<CodeInstruction> FireBulletTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getter = AccessTools.Method(typeof(NailgunProcCoefficient), nameof(GetCoefficient));
        foreach (CodeInstruction instruction in instructions)
        {
            FieldInfo field = instruction.operand as FieldInfo;
            // Matches any static load of a field named procCoefficient, whatever its declaring
            // type; the replacement call also pushes one float, so the stack stays the same.
            if (instruction.opcode == OpCodes.Ldsfld && field != null && field.Name == "procCoefficient")
            {
                _replaced++;
                yield return new CodeInstruction(OpCodes.Call, getter);
            }
            else
            {
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// Called on every shot once injected; the _logged flag keeps the confirmation message to the
    /// first call.
    /// </summary>
    private static float GetCoefficient()
    {
        float coefficient = Coefficient();
        if (!_logged)
        {
            _logged = true;
            Log(LogLevel.Info, "自动钉枪 BulletAttack 触发系数已注入：" + coefficient.ToString("0.##") + "（原版 " + VanillaCoefficient.ToString() + "）。");
        }
        return coefficient;
    }

    private static void FireBulletPrefix()
    {
        if (ProcCoefficientField == null)
        {
            return;
        }
        try
        {
            // Static field, so the target object is null; the value is rewritten on every shot, so
            // config changes apply on the next fire.
            ProcCoefficientField.SetValue(null, Coefficient());
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "自动钉枪触发系数补丁出错：" + e.GetType().Name + " " + e.Message);
        }
    }

    private static float Coefficient()
    {
        if (_coefficient == null)
        {
            return DefaultCoefficient;
        }
        return _coefficient.Value;
    }

    private static void Log(LogLevel level, string message)
    {
        if (_log != null)
        {
            _log.Log(level, message);
        }
    }
}
