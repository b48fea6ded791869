/*
 * Scales the horizontal self-recoil that the FireSonicBoom entity state applies on entry, by
 * rewriting the IL of its OnEnter with a Harmony transpiler. Init binds an enable switch and a
 * multiplier. When enabled, Patch resolves the state type by name and installs OnEnterTranspiler.
 * The transpiler finds the first ApplyForce call and checks the calls just before it for
 * get_direction and op_Multiply. It then inserts a constant multiply after the nearest preceding
 * bare mul. Every lookup or shape mismatch logs a message and leaves the method unchanged, and
 * _patched records whether installation succeeded so Summary can report it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MidaRo
{
    // =====================================================================
    // REX 指令：驱逐 (DIRECTIVE: Disperse) + 树莓齐射 (Bramble Volley) 自身击退力增强
    //
    // 这两个 Shift 技能都使用原版 `EntityStates.Treebot.Weapon.FireSonicBoom`，
    // 在发射瞬间给 REX 自己施加水平反冲。
    //
    // 钩法：Harmony Transpiler，挂在 base state 的 OnEnter 上：
    // 在 ApplyForce 调用前的标量乘号之后插入 `ldc.r4 倍率; mul`，把水平反冲力放大。
    //
    // 配置：Shift 技能水平反冲倍率可调；hurtbox 请单独调 SinkDistance。
    // =====================================================================
    public static class RexSonicBoomKnockback
    {
        /// <summary>
        /// The type is resolved by name through AccessTools.TypeByName, so there is no compile-time
        /// reference to the entity-state type.
        /// </summary>
        private const string BaseStateTypeName = "EntityStates.Treebot.Weapon.FireSonicBoom";
        private const string ChildStateTypeName = "EntityStates.Treebot.Weapon.FirePlantSonicBoom";

        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ManualLogSource    _log;
        private static bool _patched;
        private static bool _appliedLogged;

        /// <summary>
        /// When Init has not run, these default to enabled with ×1.25, matching the bound defaults.
        /// </summary>
        private static bool IsEnabled   => _enabled == null || _enabled.Value;
        private static float Multiplier => _multiplier != null ? _multiplier.Value : 1.25f;

        // ---------------------------------------------------------------------
        // Init：绑 config。
        // ---------------------------------------------------------------------
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                "SonicBoomKnockback", "Enabled", true,
                "是否提高「指令：驱逐」(DIRECTIVE: Disperse) 与「树莓齐射」(Bramble Volley)\n" +
                "释放时给自己施加的水平反冲速度。false = 保持原版。");

            _multiplier = cfg.Bind(
                "SonicBoomKnockback", "HorizontalSpeedMultiplier", 1.25f,
                "释放这两个 Shift 技能时的水平反冲速度倍率。1 = 原版；1.25 = +25%（默认）。\n" +
                "在最终施加的力上乘这个倍率，质量不变时速度增量精确同比变化。\n" +
                "改这一项需要重启游戏才生效（倍率写进 IL）。");
        }

        public static string Summary()
        {
            // Summary reports one of three states: disabled by config, enabled and installed, or
            // enabled but installation failed.
            if (!IsEnabled) return " [音爆水平反冲:原版未改动]";
            return _patched
                ? $" [音爆水平反冲:×{Multiplier:0.##}]"
                : " [音爆水平反冲:补丁未挂载]";
        }

        // ---------------------------------------------------------------------
        // Patch：用 base state 的 Transpiler 在 OnEnter 的 ApplyForce 前插入 `mul`（倍率）。
        // ---------------------------------------------------------------------
        public static void Patch(Harmony harmony)
        {
            // When disabled, no patch is installed and _patched stays false.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "音爆水平反冲：按配置保持原版，不挂补丁。");
                return;
            }

            var stateType = AccessTools.TypeByName(BaseStateTypeName);
            if (stateType == null)
            {
                Log(LogLevel.Error, $"音爆水平反冲补丁失败：取不到 {BaseStateTypeName}。");
                return;
            }

            var onEnter = AccessTools.Method(stateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, $"音爆水平反冲补丁失败：取不到 {BaseStateTypeName}.OnEnter。");
                return;
            }

            try
            {
                harmony.Patch(
                    original: onEnter,
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexSonicBoomKnockback), nameof(OnEnterTranspiler))));
                // _patched becomes true only once harmony.Patch returns without throwing.
                _patched = true;
                Log(LogLevel.Info, $"补丁已挂载：{BaseStateTypeName}.OnEnter <- OnEnterTranspiler（水平反冲力 ×{Multiplier:0.##}，覆盖指令：驱逐 + 树莓齐射）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"音爆水平反冲补丁异常：{e.Message}");
            }
        }

        // ---------------------------------------------------------------------
        // Transpiler：找到 ApplyForce 调用，确认它前面有 get_direction 与 op_Multiply，
        // 再在最近的标量 `mul` 之后插入常量倍率 + 另一个 `mul`。
        // 任何一步对不上都原样返回，不改动原版。
        // ---------------------------------------------------------------------
        public static IEnumerable<CodeInstruction> OnEnterTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            // The multiplier is read once while the transpiler runs and baked into the IL as a
            // constant. Later config edits do not reach the patched method.
            float multiplier = Multiplier;

            try
            {
                int applyForce = -1;
                // Only the first call to a method named ApplyForce is targeted. Any later calls
                // with that name are not touched.
                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Call || codes[i].opcode == OpCodes.Callvirt)
                    {
                        var m = codes[i].operand as MethodInfo;
                        if (m != null && m.Name == "ApplyForce") { applyForce = i; break; }
                    }
                }

                if (applyForce < 0)
                {
                    Log(LogLevel.Warning, "音爆水平反冲：Transpiler 未找到 ApplyForce（子类状态正常跳过），未改动。");
                    return codes;
                }

                bool hasDirectionMul = false;
                bool hasOpMultiply = false;
                // This checks a window of up to eight instructions before the call. Both
                // get_direction and op_Multiply must appear as call operands there, or the IL is
                // treated as an unknown shape.
                for (int k = Math.Max(0, applyForce - 8); k < applyForce; k++)
                {
                    var called = codes[k].operand as MethodInfo;
                    if (called == null) continue;
                    if (called.Name == "get_direction") hasDirectionMul = true;
                    if (called.Name == "op_Multiply")  hasOpMultiply = true;
                }
                if (!hasDirectionMul || !hasOpMultiply)
                {
                    Log(LogLevel.Warning, $"音爆水平反冲：ApplyForce 前置特征不符（direction={hasDirectionMul} op_Multiply={hasOpMultiply}），跳过以免影响原版。");
                    return codes;
                }

                int anchor = -1;
                // This scans back at most 12 instructions for a mul with no operand. The one
                // nearest to ApplyForce is the anchor.
                for (int i = applyForce - 1; i >= Math.Max(0, applyForce - 12); i--)
                {
                    if (codes[i].opcode == OpCodes.Mul && codes[i].operand == null) { anchor = i; break; }
                }

                if (anchor < 0)
                {
                    Log(LogLevel.Warning, "音爆水平反冲：未定位到反冲标量乘号，跳过以免影响原版。");
                    return codes;
                }

                // The original mul leaves its product on the stack. Pushing the constant and
                // multiplying again scales that product: if it was 20, the stack now holds 20 ×
                // 1.25 = 25 for the instructions that follow.
                codes.Insert(anchor + 1, new CodeInstruction(OpCodes.Ldc_R4, multiplier));
                codes.Insert(anchor + 2, new CodeInstruction(OpCodes.Mul));

                // This logs once, even if the transpiler runs more than once.
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, $"音爆水平反冲已生效：水平反冲力 ×{multiplier:0.##}（指令：驱逐 + 树莓齐射，其它数值不动）。");
                }
            }
            catch (Exception e)
            {
                // The list is returned either way. An exception raised before the inserts leaves
                // it identical to the input.
                Log(LogLevel.Warning, $"音爆水平反冲 Transpiler 异常（已忽略，原版保留）：{e.GetType().Name} {e.Message}");
            }

            return codes;
        }

        private static void Log(LogLevel level, string message)
        {
            _log?.Log(level, message);
        }
    }
}
