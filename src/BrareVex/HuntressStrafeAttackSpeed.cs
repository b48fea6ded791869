/*
 * Makes the Strafe state, FireSeekingArrow, benefit more from attack speed by rewriting its
 * OnEnter. Init binds the config, and Patch installs OnEnterTranspiler through Harmony. The
 * transpiler inserts a call to ScaleAttackSpeed before each division by attackSpeedStat, so the
 * division uses the rescaled value. ScaleAttackSpeed reads the config on every call, so changing
 * the values takes effect without patching again.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Huntress.HuntressWeapon;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace BrareVex
{
    /// <summary>
    /// 让女猎人的「扫射」(M1，FireSeekingArrow) 的攻击速度获得额外收益。
    ///
    /// 原理：
    ///   用 transpiler 在 FireSeekingArrow.OnEnter 里找到「ldfld attackSpeedStat 后面马上是 div」的地方，
    ///   在除法之前插一段静态方法，把读到的 attackSpeedStat 改写成
    ///     1 + k * (attackSpeedStat - 1)
    ///   其中 k = 1 原版，>1 即「额外收益」。
    ///
    ///   k=1.5 时，+10% 攻速的效果 ≡ 原版 +15% 攻速的效果。
    /// </summary>
    internal static class HuntressStrafeAttackSpeed
    {
        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;

        /// <summary>
        /// Only the first successful rescale is logged.
        /// </summary>
        private static bool _loggedOnce;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Strafe.扫射", "Enabled", true,
                "是否让「扫射」(M1) 的攻击速度获得额外收益。");
            _multiplier = config.Bind("Strafe.扫射", "AttackSpeedMultiplier", 1.5f,
                "攻速收益倍率。1.5 = 获得 10% 攻击速度时，射击频率相当于原版获得 15% 攻击速度；1 = 原版。");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                MethodInfo original = AccessTools.Method(typeof(FireSeekingArrow), nameof(FireSeekingArrow.OnEnter));
                if (original == null)
                {
                    _log.LogError("找不到 FireSeekingArrow.OnEnter，扫射攻速补丁未挂载。");
                    return;
                }
                MethodInfo transpiler = AccessTools.Method(
                    typeof(HuntressStrafeAttackSpeed), nameof(OnEnterTranspiler));
                harmony.Patch(original, transpiler: new HarmonyMethod(transpiler));
                _log.LogInfo("补丁已挂载：FireSeekingArrow.OnEnter <- HuntressStrafeAttackSpeed.OnEnterTranspiler()");
            }
            catch (Exception ex)
            {
                _log.LogError("扫射攻速补丁挂载失败: " + ex);
            }
        }

        /// <summary>
        /// 在每个「ldfld attackSpeedStat 后面马上是 div」的地方，
        /// 给 ldfld 出来的栈顶 float 接一下自定义缩放。
        /// </summary>
        private static IEnumerable<CodeInstruction> OnEnterTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so that new ones can be inserted while
            // scanning.
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            MethodInfo scale = AccessTools.Method(typeof(HuntressStrafeAttackSpeed), nameof(ScaleAttackSpeed));
            int patched = 0;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction ins = codes[i];
                if (ins.opcode != OpCodes.Ldfld) continue;
                FieldInfo field = ins.operand as FieldInfo;
                // Matches any loaded field named attackSpeedStat, whatever type declares it.
                if (field == null || field.Name != "attackSpeedStat") continue;
                // 只处理「ldfld attackSpeedStat 后面马上是 div」的地方，其它读取不动。
                if (i + 1 >= codes.Count || codes[i + 1].opcode != OpCodes.Div) continue;

                // Pushes the state instance as the second argument. The call then takes the float
                // and the state and leaves a float for the div to consume.
                codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                codes.Insert(i + 2, new CodeInstruction(OpCodes.Call, scale));
                patched++;
                // Moves i onto the inserted call; the loop's i++ then steps past the div.
                i += 2; // 跳过刚插入的两条指令，继续往后找下一处
            }
            _log.LogInfo("扫射攻速 IL 改写：命中 " + patched + " 处 attackSpeedStat 除法（预期 2 处：状态时长 / 填充间隔）。");
            return codes;
        }

        /// <summary>
        /// 把原版攻速倍率 (1 + rate) 按配置收益重新缩放成 1 + k*rate。
        /// 只在状态类型正好是 FireSeekingArrow 时生效，其它类型的状态原样返回。
        /// </summary>
        private static float ScaleAttackSpeed(float attackSpeed, object state)
        {
            if (!_enabled.Value || state == null)
            {
                return attackSpeed;
            }
            if (state.GetType() != typeof(FireSeekingArrow))
            {
                return attackSpeed;
            }
            float k = _multiplier.Value;
            if (k <= 0f)
            {
                return attackSpeed;
            }
            // Values below 1 are scaled too: with k = 1.5, 0.8 becomes 0.7.
            float scaled = 1f + k * (attackSpeed - 1f);
            // For example, k = 3 and attackSpeed 0.6 would give -0.2, so the original value is
            // used instead.
            if (scaled <= 0.05f)
            {
                return attackSpeed; // 极端情况下别把除法变成 0/负数
            }
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                _log.LogInfo("「扫射」攻速收益已生效：攻击速度 " + attackSpeed.ToString("0.00")
                    + " → 按 " + scaled.ToString("0.00") + " 计算（收益 x" + k.ToString("0.##") + "）。");
            }
            return scaled;
        }
    }
}
