/*
 * Slows the Artificer's hover descent by rewriting JetpackOn.FixedUpdate so that every read of the
 * static hoverVelocity field passes through ScaleDescent before it is used. Init binds the config,
 * and Patch installs the transpiler only when the feature is enabled. After that, ScaleDescent
 * reads the multiplier on each call, so the factor follows config edits without re-patching.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Mage;
using HarmonyLib;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 工匠被动「喷射背包·悬浮」阶段（EntityStates.Mage.JetpackOn）的下落速度降低。
    ///
    /// 对 JetpackOn.FixedUpdate 做 Transpiler：在方法体里每一条读取 JetpackOn.hoverVelocity 的
    /// Ldsfld 指令之后补一条 Call ScaleDescent，把读到的值乘上倍率（默认 0.5 = 下降减半）。
    ///
    /// 配置项（HoverDescent.Enabled / HoverDescent.DescentMultiplier）：
    ///   Enabled = false 时不挂补丁，纯原版体验；
    ///   DescentMultiplier —— 读取 hoverVelocity 的瞬间乘的倍率，运行时每次读取时才乘（不缓存），改 cfg 立即生效。
    ///     倍率 1 = 原版；倍率 <1 = 下降速度减少。
    /// </summary>
    public static class ArtificerHoverDescent
    {
        // 下降速度倍率（默认 0.5 = 下降减半）。运行期每次读取时乘 cfg 里当前值，改 cfg 立即生效。
        // 填 1 = 原版（等效关掉）；填 <1（如 0.5）= 下降变慢。
        private const float DefaultMultiplier = 0.5f;

        /// <summary>
        /// This stays null until Init runs, and IsEnabled and Multiplier then fall back to enabled
        /// and 0.5.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        // JetpackOn.FixedUpdate 读取 hoverVelocity 的瞬间乘的倍率——运行时每次读取都重新读这个 cfg 值（改 cfg 立即生效）。
        static ConfigEntry<float> _multiplier;

        static ManualLogSource _log;
        static bool _appliedLogged; // 首次真正缩放时打一次日志（佐证倍率在生效）

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "HoverDescent", "Enabled", true,
                "是否启用「悬浮下降速度降低」：工匠按住跳跃悬浮在空中时，\n竖直下降速度乘以 DescentMultiplier（默认 0.5 = 减半）。");
            _multiplier = cfg.Bind(
                "HoverDescent", "DescentMultiplier", DefaultMultiplier,
                "悬浮下降速度倍率（0.5 = 下降速度减半，1 = 原版不减速）。\n在 JetpackOn.FixedUpdate 读取 hoverVelocity 的瞬间相乘，运行期读取，改 cfg 立即生效。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [悬浮下降:原版未改动]";
            return " [悬浮下降:×" + Multiplier().ToString("0.##") + "]";
        }

        public static bool IsEnabled => _enabled == null || _enabled.Value;

        static float Multiplier() => _multiplier != null ? _multiplier.Value : DefaultMultiplier;

        /// <summary>
        /// 安装 JetpackOn.FixedUpdate 的 Transpiler，把方法体里读 hoverVelocity 的地方换成乘倍率（默认 ×0.5）。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // This check happens only at install time. After patching, ScaleDescent checks Enabled
            // again on each call and returns the value unchanged when it is false.
            if (!IsEnabled)
            {
                Log(LogLevel.Message, "悬浮下降：按配置保持原版，不挂任何补丁。");
                return;
            }

            var fixedUpdate = AccessTools.Method(typeof(JetpackOn), "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "悬浮下降补丁失败：取不到 JetpackOn.FixedUpdate。");
                return;
            }
            // Harmony runs the transpiler once, while patching, so the IL rewrite happens here and
            // only the multiply runs each frame.
            harmony.Patch(
                fixedUpdate,
                transpiler: new HarmonyMethod(
                    AccessTools.Method(typeof(ArtificerHoverDescent), nameof(FixedUpdateTranspiler))));
            Log(LogLevel.Message, "补丁已挂载：JetpackOn.FixedUpdate <- Transpiler（悬浮下降速度 ×" + Multiplier().ToString("0.##") + "）");
        }

        /// <summary>
        /// JetpackOn.FixedUpdate 的 transpiler：逐条复制原 IL，每遇到一条
        /// 「Ldsfld JetpackOn.hoverVelocity」（按名字 + 声明类型匹配）就在它紧后面补一条
        /// Call ScaleDescent（静态方法，弹出栈顶原值 → 压上原值×倍率）。
        /// </summary>
        public static IEnumerable<CodeInstruction> FixedUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            AccessTools.Field(typeof(JetpackOn), "hoverVelocity");

            // 新 Call 本身的目标：静态方法 ScaleDescent(float) -> float。
            var scaleMethod = AccessTools.Method(typeof(ArtificerHoverDescent), nameof(ScaleDescent));

            int replaced = 0;
            foreach (var ins in instructions)
            {
                // Each original instruction is yielded unchanged first, so any labels and
                // exception blocks stay on it. The extra call is inserted right after the matching
                // read.
                yield return ins;

                // 只认「Ldsfld JetpackOn.hoverVelocity」这条读取。
                var fi = ins.operand as FieldInfo;
                // The match uses opcode, field name and declaring type, so reads of other fields
                // are left alone.
                if (ins.opcode == OpCodes.Ldsfld && fi != null &&
                    fi.Name == "hoverVelocity" && fi.DeclaringType == typeof(JetpackOn))
                {
                    // The call pops the loaded float and pushes the scaled one, so stack depth is
                    // unchanged for the instructions that follow.
                    yield return new CodeInstruction(OpCodes.Call, scaleMethod);
                    replaced++;
                }
            }

            // This runs only after Harmony has consumed the whole sequence. A count of 0 means no
            // read matched and the method behaves as before.
            Log(LogLevel.Message, "悬浮下降：JetpackOn.FixedUpdate 已缩放 " + replaced +
                " 处 hoverVelocity 读取（×" + Multiplier().ToString("0.##") + "）。");
        }

        /// <summary>Transpiler 注入点：栈顶是原 hoverVelocity，返回「读倍率再相乘」的值。
        /// 运行时缩放（不缓存）——读取当下倍率（cfg 默认 0.5，1 = 原版），改完立即生效。</summary>
        public static float ScaleDescent(float original)
        {
            if (!IsEnabled) return original; // HoverDescent.Enabled = false 时原版体验

            float mul = Multiplier();
            // A zero, negative or exactly-1 multiplier returns the input unchanged.
            if (mul <= 0f || Mathf.Approximately(mul, 1f)) return original; // <=0 非法 / =1 原版

            // For a read of 10 and a multiplier of 0.5, 5 goes back on the stack. A read of -10
            // becomes -5, so the sign is kept and only the size shrinks.
            float scaled = original * mul;
            if (!_appliedLogged)
            {
                _appliedLogged = true;
                Log(LogLevel.Message,
                    "悬浮下降已生效：hoverVelocity " + original.ToString("0.##") + " → " + scaled.ToString("0.##") +
                    "（×" + mul.ToString("0.##") + "）");
            }
            return scaled;
        }

        static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
