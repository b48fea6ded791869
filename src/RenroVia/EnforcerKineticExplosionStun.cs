/*
 * Adds the one-second stun flag to the damage type of the explosion run in
 * KineticChargeExplode.FixedUpdate. Patch finds that state type by name and attaches
 * ExplosionTranspiler, which rewrites the method's IL once, when Harmony applies the patch. The
 * transpiler replaces the first load of the static DamageTypeCombo.GenericSecondary with a call to
 * ExplosionDamageType. That method returns a value of the same type, so the evaluation stack keeps
 * its shape. ExplosionDamageType then runs on every explosion and ORs DamageType.Stun1s into the
 * current GenericSecondary value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using R2API;
using RoR2;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RenroVia
{
    /// <summary>
    /// 浪涌防护结束爆炸附加 1 秒眩晕。
    /// KineticChargeExplode.FixedUpdate 结算爆炸时读取静态字段 DamageTypeCombo.GenericSecondary，
    /// 这里 transpile：把那条 ldsfld 换成调用 ExplosionDamageType，在原值上并入眩晕位（DamageType.Stun1s）。
    /// 只加眩晕这一位，爆炸其余结算不动。
    /// </summary>
    internal static class EnforcerKineticExplosionStun
    {
        /// <summary>
        /// Looked up with both public and non-public flags; when it is null, ExplosionDamageType
        /// starts from default(DamageTypeCombo), so only the stun flag is set.
        /// </summary>
        private static readonly FieldInfo GenericSecondaryField =
            typeof(DamageTypeCombo).GetField("GenericSecondary",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private static ManualLogSource _log;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [浪涌防护:结束爆炸附加1秒眩晕]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Resolved from its full name string at runtime; a null type yields a null target and
            // the error below.
            Type stateType = AccessTools.TypeByName("EntityStates.Enforcer.KineticChargeExplode");
            MethodInfo target = stateType != null ? AccessTools.Method(stateType, "FixedUpdate") : null;
            MethodInfo transpiler = AccessTools.Method(typeof(EnforcerKineticExplosionStun), "ExplosionTranspiler");

            if (target == null || transpiler == null)
            {
                Log(LogLevel.Error, "浪涌爆炸眩晕补丁失败：取不到 KineticChargeExplode.FixedUpdate。");
                return;
            }

            harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
            Log(LogLevel.Info, "补丁已挂载：KineticChargeExplode.FixedUpdate <- 爆炸伤害附加 Stun1s。");
        }

        /// <summary>把爆炸结算处的 DamageTypeCombo.GenericSecondary 换成 ExplosionDamageType（外加眩晕位）。</summary>
        private static IEnumerable<CodeInstruction> ExplosionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only the first matching ldsfld is replaced; any later load of the same field in the
            // method keeps the original value.
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced && instruction.opcode == OpCodes.Ldsfld)
                {
                    FieldInfo field = instruction.operand as FieldInfo;
                    if (field != null
                        && field.DeclaringType == typeof(DamageTypeCombo)
                        && field.Name == "GenericSecondary")
                    {
                        // A static call with no arguments pushes one DamageTypeCombo, just as the
                        // ldsfld it replaces did.
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(EnforcerKineticExplosionStun), "ExplosionDamageType"));
                        replaced = true;
                        continue;
                    }
                }

                yield return instruction;
            }

            // Runs only after Harmony has pulled every instruction through the iterator, so a miss
            // is reported once per patch.
            if (!replaced)
            {
                Log(LogLevel.Warning, "浪涌爆炸眩晕：未找到 GenericSecondary 赋值，补丁未生效。");
            }
        }

        /// <summary>原版 GenericSecondary 的伤害类型 + 眩晕位。</summary>
        private static DamageTypeCombo ExplosionDamageType()
        {
            // Read on every call rather than cached, so each explosion starts from the field's
            // current value.
            DamageTypeCombo t = GenericSecondaryField != null
                ? (DamageTypeCombo)GenericSecondaryField.GetValue(null)
                : default(DamageTypeCombo);
            // A bitwise OR only adds the stun bit; every flag already present stays set.
            t.damageType |= DamageType.Stun1s;
            return t;
        }

        /// <summary>
        /// The null check means calls made before Init drop their message silently.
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
