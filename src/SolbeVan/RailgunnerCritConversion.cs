/*
 * Changes the critical-chance-to-critical-damage step of CharacterBody.RecalculateStats so the
 * railgunner body gets a higher rate while every other body keeps the vanilla rate. Init binds the
 * config switch and must run before Patch, which attaches a Harmony transpiler only when the
 * switch is on. The transpiler looks for one exact vanilla IL sequence and swaps its constant load
 * for a call to ConversionRate. From then on, ConversionRate runs on each stat recalculation with
 * the body passed in. Static fields hold the config entry, the logger, a match flag, a one-time
 * log flag and the cached body index.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 只改「磁轨炮手 · 磁加速器」被动里，暴击率→暴击伤害的转化比例，
    /// 从原版 1:1（每 1% 暴击率 → 额外 +1% 暴击伤害）提升为 1:2（每 1% 暴击率 +2% 暴击伤害）。
    ///
    /// 只动 CharacterBody.RecalculateStats 内 critMultiplier += critChance * 0.01f; 的常量 0.01f ——
    /// 把它换成「磁轨炮手时取 0.02f」，其余角色仍是 0.01f。
    /// </summary>
    internal static class RailgunnerCritConversion
    {
        // 磁轨炮手的 BodyName
        private const string BodyName = "RailgunnerBody";

        // 原版：每点暴击率 1% → critMultiplier +0.01（即 +1% 额外暴击伤害）
        // 只有这个常量会被替换，目标不是磁轨炮手时原封不动，其它角色零变化。
        private const float VanillaRate = 0.01f;

        // 改成 1:2：每点暴击率 1% → critMultiplier +0.02（即 +2% 额外暴击伤害）
        private const float RailgunnerRate = 0.02f;

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _transpilerApplied;
        private static bool _logged;
        /// <summary>
        /// Cached catalog lookup that stays None until BodyCatalog can resolve the name, so
        /// ConversionRate repeats the lookup on each call until then.
        /// </summary>
        private static BodyIndex _railgunnerIndex = BodyIndex.None;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("CritConversion", "Enabled", true,
                "磁轨炮手被动「磁加速器」的暴击率→暴击伤害转化比例由 1:1 提升为 1:2。" +
                "只影响磁轨炮手本人，其它角色不受影响。");
        }

        internal static string Summary()
        {
            return IsEnabled ? " [磁轨暴击转化:1:2]" : "";
        }

        /// <summary>
        /// A null entry (Init not yet run) counts as enabled.
        /// </summary>
        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// When disabled, no transpiler is attached, so RecalculateStats keeps its vanilla IL and
        /// ConversionRate is never called.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "磁轨暴击转化：按配置保持原版 1:1。");
                return;
            }

            var method = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (method == null)
            {
                Log(LogLevel.Error, "磁轨暴击转化补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }

            harmony.Patch(method,
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(RailgunnerCritConversion),
                    "RecalculateStatsTranspiler")));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- " +
                                  "RecalculateStatsTranspiler（磁轨炮手暴击率→暴击伤害 1:1→1:2）。");
        }

        /// <summary>
        /// 把 critMultiplier += critChance * 0.01f 里那个 Ldc_R4 0.01f 替换为 ConversionRate(0.01f, this)。
        ///
        /// 判定以「紧跟在 0.01f 后面的指令 = mul、再下一条 = add、再下一条 = set_critMultiplier、
        /// 再往后是 ldarg.0、ldc.r4 0f、调 set_crit」为特征，先验证结构再改，
        /// 匹配不到就原样放行不改，绝不动其它 0.01f 常量。
        /// </summary>
        private static IEnumerable<CodeInstruction> RecalculateStatsTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            // 末尾至少还要容下 [0]ldc ... [6]set_crit 共 7 条
            for (int i = 0; i + 6 < list.Count; i++)
            {
                if (!IsLdcR4(list[i], VanillaRate)) continue;
                if (list[i + 1].opcode != System.Reflection.Emit.OpCodes.Mul) continue;
                if (list[i + 2].opcode != System.Reflection.Emit.OpCodes.Add) continue;
                if (MethodName(list[i + 3]) != "set_critMultiplier") continue;
                if (list[i + 4].opcode != System.Reflection.Emit.OpCodes.Ldarg_0) continue;
                if (!IsLdcR4(list[i + 5], 0f)) continue;
                if (MethodName(list[i + 6]) != "set_crit") continue;

                // critChance is already on the stack. After the two inserts the sequence reads
                // ldc.r4 0.01, ldarg.0 (the body), call ConversionRate, so the following mul uses
                // the returned rate instead of the constant.
                list[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R4, VanillaRate);
                list.Insert(i + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
                list.Insert(i + 2, new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(RailgunnerCritConversion), "ConversionRate")));
                // Steps past the two inserted instructions so the scan resumes at the original
                // mul.
                i += 2;
                _transpilerApplied = true;
            }

            // Without a match, the list goes back unchanged and only a warning is logged.
            if (!_transpilerApplied)
                Log(LogLevel.Warning, "磁轨暴击转化：没匹配到原版转化 IL，补丁未生效（游戏版本可能变了）。");
            return list;
        }

        /// <summary>
        /// Returns the factor applied to critChance for this body. For example, with critChance 50
        /// the vanilla rate adds 50 × 0.01 = 0.5 to critMultiplier, while the railgunner gets 50 ×
        /// 0.02 = 1.0. A null body or a disabled switch falls back to baseRate.
        /// </summary>
        public static float ConversionRate(float baseRate, CharacterBody body)
        {
            if (!IsEnabled || body == null) return baseRate;
            if (_railgunnerIndex == BodyIndex.None)
                _railgunnerIndex = BodyCatalog.FindBodyIndex(BodyName);
            if (_railgunnerIndex != BodyIndex.None && body.bodyIndex == _railgunnerIndex)
            {
                // Logs only on the first railgunner recalculation.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "磁轨炮手暴击转化已生效：暴击率→暴击伤害 1:1→1:2。");
                }
                return RailgunnerRate;
            }
            return baseRate;
        }

        /// <summary>
        /// The operand must also be boxed as a float, so loads of any other type never match.
        /// </summary>
        private static bool IsLdcR4(CodeInstruction ins, float value)
        {
            // 浮点常量用近似判断。
            return ins.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
                   ins.operand is float && Math.Abs((float)ins.operand - value) < 1e-6f;
        }

        /// <summary>
        /// Both MethodInfo and other MemberInfo operands yield their Name. Any other operand gives
        /// null, which fails the transpiler's name checks.
        /// </summary>
        private static string MethodName(CodeInstruction ins)
        {
            var method = ins.operand as System.Reflection.MethodInfo;
            if (method != null) return method.Name;
            var member = ins.operand as System.Reflection.MemberInfo;
            return member == null ? null : member.Name;
        }

        /// <summary>
        /// Messages are dropped silently until Init supplies a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
