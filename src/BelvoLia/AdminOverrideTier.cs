/*
 * Raises the per-tier damage/healing multiplier of the command drones by attaching Harmony
 * postfixes to two game states, which the game types are found by name through reflection. Patch
 * attaches the postfix on BaseCommandState.OnEnter first. The one on CommandCleanup.OnEnter is
 * optional. The first postfix reads the drone tier and sets the multiplier through its property
 * setter. The second works back to the tier from the multiplier CommandCleanup has already
 * computed at 0.25 per tier. Both postfixes share one log-once flag.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BelvoLia
{
    /// <summary>
    /// 独立覆写「管理员」无人机的等阶伤害/治疗增幅：**每 tier +50%**（原为 25%）。
    ///
    /// 倍率 = 1 + tier × 0.5：tier1 → 1.5，tier2 → 2，以此类推。
    ///
    /// 钩两处 OnEnter 的后置：
    ///   1. EntityStates.Drone.Command.BaseCommandState.OnEnter — 读 droneTier，
    ///      通过 set_tierDamageMultiplier 写入新倍率。
    ///   2. EntityStates.Drone.Command.CommandCleanup.OnEnter — 它自己的 tierDamageMultiplier
    ///      按 0.25/tier 计，从现值反推 tier 后改写成 1 + 0.5×tier。
    /// </summary>
    internal static class AdminOverrideTier
    {
        /// <summary>
        /// Each tier adds this much to a base of 1, so tier 3 gives 1 + 3 × 0.5 = 2.5. Summary and
        /// the log lines print it as 50.
        /// </summary>
        private const float MultiplierPerTier = 0.5f;

        private static ManualLogSource _log;
        /// <summary>
        /// Set by the first Report call from either postfix and never cleared, so only one tier
        /// message is logged per process.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// These lookups run once, at type initialisation. They are null when the game has no such
        /// type, and Patch checks that before it uses anything derived from them.
        /// </summary>
        private static readonly Type BaseStateType    = AccessTools.TypeByName("EntityStates.Drone.Command.BaseCommandState");
        private static readonly Type CleanupStateType = AccessTools.TypeByName("EntityStates.Drone.Command.CommandCleanup");

        /// <summary>
        /// Each member lookup short-circuits to null when its owning type is missing, so static
        /// initialisation does not pass a null type to AccessTools.
        /// </summary>
        private static readonly FieldInfo  DroneTierField      = BaseStateType == null    ? null : AccessTools.Field (BaseStateType,    "droneTier");
        /// <summary>
        /// The multiplier is written through the property's setter method, found by its accessor
        /// name, and not through a field.
        /// </summary>
        private static readonly MethodInfo SetMultiplier       = BaseStateType == null    ? null : AccessTools.Method(BaseStateType,    "set_tierDamageMultiplier");
        private static readonly FieldInfo  CleanupMultiplierField
            = CleanupStateType == null ? null : AccessTools.Field (CleanupStateType, "tierDamageMultiplier");

        internal static void Init(ManualLogSource logger)
        {
            // Log drops every message while this is unset, so messages sent before Init are lost
            // silently.
            _log = logger;
        }

        /// <summary>日志摘要片段。</summary>
        internal static string Summary()
        {
            return " [管理员覆写:等阶增幅 25%→" + (MultiplierPerTier * 100f).ToString("0") + "%]";
        }

        /// <summary>挂载两条后置钩子。</summary>
        internal static void Patch(Harmony harmony)
        {
            // The base postfix cannot work without all three members, so nothing at all is patched
            // when any one of them is missing.
            if (BaseStateType == null || DroneTierField == null || SetMultiplier == null)
            {
                Log(LogLevel.Error, "管理员覆写等阶增幅补丁失败：取不到 BaseCommandState / droneTier / tierDamageMultiplier。");
                return;
            }

            MethodInfo baseEnter = AccessTools.Method(BaseStateType, "OnEnter");
            if (baseEnter == null)
            {
                Log(LogLevel.Error, "管理员覆写等阶增幅补丁失败：取不到 BaseCommandState.OnEnter。");
                return;
            }
            // The postfix is found by its name string. Renaming BaseOnEnterPostfix would make the
            // lookup return null.
            harmony.Patch(
                baseEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AdminOverrideTier), "BaseOnEnterPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：BaseCommandState.OnEnter <- BaseOnEnterPostfix（每 tier 伤害/治疗增幅 "
                    + (MultiplierPerTier * 100f).ToString("0") + "%）");

            // At this point the base patch is already in place and stays. A missing CommandCleanup
            // only means its own multiplier keeps the game's value.
            if (CleanupStateType == null || CleanupMultiplierField == null)
            {
                Log(LogLevel.Warning, "管理员覆写：取不到 CommandCleanup，其独立等阶系数未改。");
                return;
            }
            MethodInfo cleanupEnter = AccessTools.Method(CleanupStateType, "OnEnter");
            if (cleanupEnter == null)
            {
                Log(LogLevel.Warning, "管理员覆写：取不到 CommandCleanup.OnEnter，其独立等阶系数未改。");
                return;
            }
            harmony.Patch(
                cleanupEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AdminOverrideTier), "CleanupOnEnterPostfix")));
            Log(LogLevel.Info, "补丁已挂载：CommandCleanup.OnEnter <- CleanupOnEnterPostfix（同步等阶系数）");
        }

        /// <summary>按 droneTier 把倍率设为 1 + 0.5×tier。</summary>
        private static void BaseOnEnterPostfix(object __instance)
        {
            try
            {
                // Harmony supplies __instance by matching the parameter name. It is typed as
                // object because the state type is only known at runtime.
                object tierObj = DroneTierField.GetValue(__instance);
                if (tierObj == null) return;
                // Convert.ToInt32 accepts any boxed integral or enum value stored in droneTier.
                int tier = Convert.ToInt32(tierObj);
                // 倍率 = 1 + MultiplierPerTier×tier。
                SetMultiplier.Invoke(__instance, new object[] { 1f + MultiplierPerTier * tier });
                Report(tier);
            }
            catch (Exception ex)
            {
                // The exception is swallowed so the original OnEnter result stands. This state
                // then keeps whatever multiplier the game set.
                Log(LogLevel.Warning, "管理员覆写等阶增幅（Command）异常（已忽略本次）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>CommandCleanup 按 0.25/tier 自派系数：已有系数 =1+0.25×tier → 翻成 1+0.5×tier，直接改字段。</summary>
        private static void CleanupOnEnterPostfix(object __instance)
        {
            try
            {
                object current = CleanupMultiplierField.GetValue(__instance);
                // Any non-float value leaves the field untouched.
                if (!(current is float)) return;
                // This reverses the game's 1 + 0.25 × tier. For example, 1.5 gives (1.5 − 1) /
                // 0.25 = 2, which is written back as 1 + 0.5 × 2 = 2.0. Rounding absorbs float
                // error such as 1.4999.
                int tier = Mathf.RoundToInt(((float)current - 1f) / 0.25f);
                // A value at or below 1 gives tier 0 or less. It is left as it is, since tier 0
                // would map to 1 anyway.
                if (tier <= 0) return;
                CleanupMultiplierField.SetValue(__instance, 1f + MultiplierPerTier * tier);
                Report(tier);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "管理员覆写等阶增幅（Cleanup）异常（已忽略本次）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Report(int tier)
        {
            if (_logged) return;
            _logged = true;
            Log(LogLevel.Info, "管理员覆写：无人机等阶 " + tier + "，伤害/治疗增幅按每 tier "
                + (MultiplierPerTier * 100f).ToString("0") + "% 计算。");
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
