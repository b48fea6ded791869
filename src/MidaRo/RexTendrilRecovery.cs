/*
 * Shortens the FireFlower2 state by editing its OnEnter IL. The state type is looked up once when
 * the class is first used. Patch installs the transpiler, and the transpiler scales only the first
 * load of baseDuration. There is no config switch: Init only keeps the logger, and the patch
 * applies whenever the type and method are found. Summary reports the change whenever the type
 * exists, even if the transpiler later fails to find its target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MidaRo
{
    // ============================================================
    // Rex 触须生长（EntityStates.FireFlower2）技能后摇减半。
    //
    // 实现：HarmonyX Transpiler 挂在 OnEnter 上，在读取 baseDuration（ldsfld）之后
    // 追加「× 0.5」，后续按攻速计算的 duration 与动画随之减半。
    // ============================================================
    internal static class RexTendrilRecovery
    {
        const string StateTypeName = "EntityStates.FireFlower2";
        const float RecoveryMultiplier = 0.5f;

        static ManualLogSource _log;
        /// <summary>
        /// Resolved in the static initializer, before any member here is first used; it is null if
        /// the type is not loaded at that point.
        /// </summary>
        static readonly Type StateType = AccessTools.TypeByName(StateTypeName);

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
        }

        public static string Summary()
        {
            return StateType != null ? " [触须生长:后摇×0.5]" : "";
        }

        public static void Patch(Harmony harmony)
        {
            if (StateType == null)
            {
                Log(LogLevel.Warning, "触须生长后摇补丁跳过：取不到 EntityStates.FireFlower2。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(StateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "触须生长后摇补丁跳过：取不到 EntityStates.FireFlower2.OnEnter。");
                return;
            }

            harmony.Patch(onEnter, transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexTendrilRecovery), "OnEnterTranspiler")));
            Log(LogLevel.Info, "补丁已挂载：EntityStates.FireFlower2.OnEnter <- OnEnterTranspiler（duration = baseDuration × 0.5 / 攻速，后摇与动画同步减半）");
        }

        // Transpiler：找到第一处 ldsfld baseDuration，紧接着插入 ldc.r4 0.5 + mul。
        public static IEnumerable<CodeInstruction> OnEnterTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            // Without the field there is nothing to match, so OnEnter's IL is returned unchanged.
            FieldInfo fireDurationField = AccessTools.Field(StateType, "baseDuration");
            if (fireDurationField == null)
            {
                Log(LogLevel.Warning, "触须生长后摇补丁失败：取不到 baseDuration 字段。");
                return codes;
            }

            try
            {
                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Ldsfld)
                    {
                        FieldInfo loaded = codes[i].operand as FieldInfo;
                        if (loaded != null && loaded == fireDurationField)
                        {
                            // After the load the float baseDuration is on the stack; pushing 0.5
                            // and multiplying leaves half of it in its place, so 1.0 becomes 0.5
                            // before the attack-speed division.
                            codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldc_R4, RecoveryMultiplier));
                            codes.Insert(i + 2, new CodeInstruction(OpCodes.Mul));
                            Log(LogLevel.Info, "触须生长：baseDuration 已乘 0.5（后摇 / 动画同步减半）。");
                            // Returning right away means only the first load is scaled; it also
                            // avoids scanning the two inserted instructions, which would shift the
                            // loop index.
                            return codes;
                        }
                    }
                }

                Log(LogLevel.Warning, "触须生长后摇补丁失败：OnEnter 里没找到 ldsfld baseDuration。");
            }
            catch (Exception ex)
            {
                // A failure here is logged as a warning and the list is returned, so OnEnter still
                // gets compiled from it.
                Log(LogLevel.Warning, "触须生长后摇补丁异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }

            return codes;
        }

        static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
