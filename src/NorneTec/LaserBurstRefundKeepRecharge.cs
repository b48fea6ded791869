/*
 * Keeps a skill's recharge progress when AddStocksSimulated runs during the burst prep state's
 * OnEnter. A static flag is raised by the OnEnter prefix and lowered by its postfix and finalizer.
 * The AddStocksSimulated hooks act only while that flag is up. The prefix records
 * rechargeStopwatch in Harmony's __state, and the postfix restores it only if the stopwatch went
 * down. Patch installs the OnEnter hooks first and returns if they fail, so the restore hooks are
 * installed only when the flag is managed.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;

namespace NorneTec
{
    // 月之刺补层时保留当前冷却进度。
    //
    // 本补丁围住两段：
    //   1) EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter —— Prefix 置位、Postfix / Finalizer 复位，
    //      标记「正处在补层流程里」。
    //   2) GenericSkill.AddStocksSimulated —— Prefix 记下 __instance.rechargeStopwatch，
    //      Postfix 仅在补层流程里冷却进度变小时恢复原值。
    // 补层流程之外的技能冷却不受影响。
    internal static class LaserBurstRefundKeepRecharge
    {
        private static bool _refunding;  // 当前是否正在月之刺补层流程里
        private static ManualLogSource _log;
        private static int _diagCount;   // 诊断日志次数
        /// <summary>
        /// Caps the restore log at five messages per process.
        /// </summary>
        private const int DiagLimit = 5;

        internal static void Init(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Fixed tag with no config switch, since this patch has no enable setting.
        /// </summary>
        internal static string Summary()
        {
            return " [激光迸射:补层保留当前冷却进度]";
        }

        /// <summary>
        /// Both lookups are checked before anything is hooked, so a missing one leaves neither pair
        /// installed.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (PrepOnEnter == null)
            {
                Log(LogLevel.Error, "激光迸射补层保留冷却补丁失败：取不到 LaserFatherBurstPrep.OnEnter。");
                return;
            }
            if (AddStocksMethod == null)
            {
                Log(LogLevel.Error, "激光迸射补层保留冷却补丁失败：取不到 GenericSkill.AddStocksSimulated。");
                return;
            }
            try
            {
                // Finalizer：OnEnter 抛异常也保证状态位被复位。
                harmony.Patch(PrepOnEnter,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstRefundKeepRecharge), nameof(PrepEnterPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstRefundKeepRecharge), nameof(PrepEnterPostfix))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstRefundKeepRecharge), nameof(PrepEnterFinalizer))));
                Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherBurstPrep.OnEnter <- Prefix/Postfix/Finalizer（标记迸射补层窗口）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光迸射补层标记补丁异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                return;
            }
            try
            {
                harmony.Patch(AddStocksMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstRefundKeepRecharge), nameof(AddStocksPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstRefundKeepRecharge), nameof(AddStocksPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.AddStocksSimulated <- Prefix/Postfix（迸射补层后还原原冷却进度）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光迸射补层保留冷却补丁异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// A single static flag covers every body, so any AddStocksSimulated call on any skill
        /// during any prep OnEnter counts as inside the window.
        /// </summary>
        private static void PrepEnterPrefix() { _refunding = true; }
        private static void PrepEnterPostfix() { _refunding = false; }
        /// <summary>
        /// Runs whether or not OnEnter threw. Returning void lets an exception propagate unchanged.
        /// </summary>
        private static void PrepEnterFinalizer(Exception __exception) { _refunding = false; }

        // __state 在 Prefix 与 Postfix 之间传递记下的冷却进度；-1 表示不处理。
        private static void AddStocksPrefix(GenericSkill __instance, ref float __state)
        {
            // Set first, so the postfix sees -1 whenever the prefix returns early.
            __state = -1f;
            if (!_refunding || __instance == null) return;
            __state = __instance.rechargeStopwatch;
        }

        private static void AddStocksPostfix(GenericSkill __instance, float __state)
        {
            // A recorded 0 passes this check, but the stopwatch cannot drop below it, so nothing
            // is written.
            if (!_refunding || __state < 0f || __instance == null) return;
            try
            {
                // Only a decrease is undone: 3 s before and 0 after sets it back to 3 s, while an
                // increase is kept.
                if (__instance.rechargeStopwatch >= __state) return;
                // 补层流程里冷却进度被清零 → 恢复补层前的进度。
                __instance.rechargeStopwatch = __state;
                if (_diagCount < DiagLimit)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "激光迸射补层：月之刺冷却进度已保留 " + __state.ToString("0.##") + "s"
                        + "（第 " + _diagCount + " 次）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "激光迸射补层保留冷却异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }

        private static readonly Type PrepType = AccessTools.TypeByName("EntityStates.FalseSon.LaserFatherBurstPrep");
        private static readonly MethodInfo PrepOnEnter = PrepType == null ? null : AccessTools.Method(PrepType, "OnEnter");
        private static readonly MethodInfo AddStocksMethod = AccessTools.Method(typeof(GenericSkill), "AddStocksSimulated");
    }
}
