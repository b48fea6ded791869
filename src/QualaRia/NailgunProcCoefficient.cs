/*
 * Changes the proc coefficient used by the nailgun's FireBullet. Init binds the single float
 * setting. Patch first attaches FireBulletTranspiler, which swaps each read of a static field
 * named procCoefficient for a call to GetCoefficient and counts the swaps in _replaced. If that
 * count stays zero, or the transpile throws, Patch adds FireBulletPrefix instead, which writes the
 * setting into BaseNailgunState.procCoefficient before each shot. A negative setting disables both
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;

namespace QualaRia
{
    /// <summary>
    /// 自动钉枪（MUL-T 默认 M1 那个）的触发系数 procCoefficient。
    ///
    /// 原版 `0.6`（`BaseNailgunState.procCoefficient`），默认改为 `0.7`。
    /// 首选把 `FireBullet` 里那条 `ldsfld procCoefficient` 转译成读你的设置；
    /// IL 里找不到时，退回每次开火前改写静态字段。
    /// </summary>
    public static class NailgunProcCoefficient
    {
        private const string Section = "Toolbot";
        private const float VanillaCoefficient = 0.6f;
        private const float DefaultCoefficient = 0.7f;
        private static readonly FieldInfo ProcCoefficientField =
            AccessTools.Field(typeof(BaseNailgunState), "procCoefficient");

        private static ConfigEntry<float> _coefficient;
        private static ManualLogSource _log;
        private static int _replaced;  // IL 里替换掉 ldsfld procCoefficient 的次数

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _coefficient = cfg.Bind(
                Section,
                "NailgunProcCoefficient",
                DefaultCoefficient,
                "自动钉枪（MUL-T 默认 M1）的触发系数（procCoefficient）。0.6 = 原版；填负数则保持原版不动。");
        }

        public static void Patch(Harmony harmony)
        {
            var coefficient = Coefficient();
            // Only negative values opt out; 0 is a valid setting and patches in a coefficient of
            // zero.
            if (coefficient < 0f)
            {
                Log(LogLevel.Info, "自动钉枪触发系数：配置为负数，保持原版 " + VanillaCoefficient + "。");
                return;
            }

            var fireBullet = AccessTools.Method(typeof(BaseNailgunState), "FireBullet");
            if (fireBullet == null)
            {
                Log(LogLevel.Error, "自动钉枪触发系数补丁失败：取不到 BaseNailgunState.FireBullet。");
                return;
            }

            // 首选：IL 转译，把那条 `ldsfld procCoefficient` 直接换成读你配的值。
            _replaced = 0;
            try
            {
                // Harmony runs the transpiler while applying this patch, so _replaced already
                // holds the swap count when the try block ends.
                harmony.Patch(
                    fireBullet,
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(NailgunProcCoefficient), nameof(FireBulletTranspiler))));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "自动钉枪触发系数转译补丁失败：" + ex.GetType().Name + " " + ex.Message);
                // Reset so that a transpiler which counted some swaps before failing still leads
                // to the fallback below.
                _replaced = 0;
            }

            // 没换上（字段名变了等）—— 退回改写静态字段。
            if (_replaced == 0)
            {
                Log(LogLevel.Warning, "自动钉枪触发系数：IL 里没找到 procCoefficient 读取，退回改写静态字段的方式。");
                if (ProcCoefficientField == null)
                {
                    Log(LogLevel.Error, "自动钉枪触发系数补丁失败：取不到 BaseNailgunState.procCoefficient。");
                    return;
                }
                // The prefix is attached to the same method and is only added when the transpiler
                // path swapped nothing.
                harmony.Patch(
                    fireBullet,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(NailgunProcCoefficient), nameof(FireBulletPrefix))));
            }

            // Reports VanillaCoefficient as the old value rather than reading the field, which the
            // fallback path overwrites.
            Log(
                LogLevel.Info,
                "自动钉枪触发系数补丁已挂载：" + VanillaCoefficient + " → " + coefficient.ToString("0.##") +
                "（" + (_replaced > 0 ? "IL 注入 " + _replaced + " 处" : "改写静态字段") + "）。");
        }

        public static string Summary()
        {
            if (Coefficient() < 0f)
            {
                return "自动钉枪触发系数：保持原版。";
            }
            return "自动钉枪触发系数：" + VanillaCoefficient + " → " + Coefficient().ToString("0.##") + "；";
        }

        /// <summary>把 FireBullet 里读 procCoefficient 的地方换成读你配的值。</summary>
        private static IEnumerable<CodeInstruction> FireBulletTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.Method(typeof(NailgunProcCoefficient), nameof(GetCoefficient));
            foreach (var instruction in instructions)
            {
                // Matches by field name only, on any declaring type, so every static read named
                // procCoefficient in FireBullet is swapped.
                if (instruction.opcode == OpCodes.Ldsfld
                    && instruction.operand is FieldInfo field
                    && field.Name == "procCoefficient")
                {
                    _replaced++;
                    // A ldsfld of a float and a call to a parameterless float method each push one
                    // float, so the stack stays as before.
                    yield return new CodeInstruction(OpCodes.Call, getter);
                    continue;
                }
                yield return instruction;
            }
        }

        private static bool _logged;

        /// <summary>
        /// Reads the config entry on every shot, so an edited value applies from the next shot.
        /// _logged limits the confirmation message to the first call.
        /// </summary>
        private static float GetCoefficient()
        {
            var coefficient = Coefficient();
            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, "自动钉枪 BulletAttack 触发系数已注入：" + coefficient.ToString("0.##") + "（原版 " + VanillaCoefficient + "）。");
            }
            return coefficient;
        }

        /// <summary>退回方案：每次开火前改静态字段。</summary>
        private static void FireBulletPrefix()
        {
            if (ProcCoefficientField == null)
            {
                return;
            }
            try
            {
                // Writing the static field changes it for every reader of
                // BaseNailgunState.procCoefficient, and it is rewritten before each FireBullet
                // call.
                ProcCoefficientField.SetValue(null, Coefficient());
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "自动钉枪触发系数补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// No clamping here: the sign is what Patch uses to decide whether to patch at all.
        /// </summary>
        private static float Coefficient()
        {
            return _coefficient != null ? _coefficient.Value : DefaultCoefficient;
        }

        /// <summary>
        /// Logging does nothing until Init supplies a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
