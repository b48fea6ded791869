/*
 * Makes a hit with False Son's Step Brothers utility refund part of the skill's charge. A prefix
 * on StepBrothers.FixedUpdate stores hasHit before the update, and the postfix reads it again
 * afterwards. Only a change from false to true grants the refund, so one use pays out at most once
 * however many enemies it hits. The refund is the configured fraction of the recharge interval,
 * added to the utility skill's recharge stopwatch. Nothing is added when the skill is already at
 * full stock.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// False Son's Step Brothers — EntityStates.FalseSon.StepBrothers.
    ///
    /// FixedUpdate gets a prefix that snapshots hasHit and a postfix that checks whether it flipped
    /// from false to true.  On that transition the utility skill's recharge stopwatch is advanced by
    /// the configured fraction of its final recharge interval, unless the skill is already full.
    /// </summary>
    public static class StepBrothersHitRefund
    {
        /// <summary>
        /// Shares the FalseSon section with the other False Son classes.
        /// </summary>
        private const string Section = "FalseSon";
        // Default: half a stack of charge per hit.
        private const float DefaultFraction = 0.5f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _fraction;
        private static ManualLogSource _log;
        /// <summary>
        /// The handoff from prefix to postfix. The valid flag is cleared at the start of every
        /// prefix, so a failed read suppresses the postfix for that tick.
        /// </summary>
        private static bool _hasHitBefore;
        private static bool _hasHitBeforeValid;

        /// <summary>
        /// Must run before Patch. Until then the defaults apply: enabled, with a fraction of 0.5.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "StepBrothersRefundEnabled", true,
                "SHIFT「兄弟之路」命中敌人时，是否返还一部分充能。");
            _fraction = cfg.Bind(Section, "StepBrothersRefundFraction", DefaultFraction,
                "命中一次返还多少层充能。0.5 = 半层，1 = 命中就白嫖一层。不管命中几个敌人都只算一次。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [兄弟之路:命中不返还]";
            }
            return " [兄弟之路:命中返还 " + Fraction().ToString("0.##") + " 层充能]";
        }

        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// The value is used as given. For example, with a 6 s interval, 0.5 adds 3 s and 1 adds a
        /// full 6 s.
        /// </summary>
        private static float Fraction() { return _fraction == null ? DefaultFraction : _fraction.Value; }

        /// <summary>
        /// IsEnabled is read once here. The postfix checks it again each tick.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "兄弟之路：按配置保持原版，命中不返还充能。");
                return;
            }

            // Both members are resolved by name in the static fields at the bottom and are null if
            // the game lacks them.
            if (StepBrothersType == null || HasHitGetter == null)
            {
                Log(LogLevel.Error, "兄弟之路补丁失败：取不到 EntityStates.FalseSon.StepBrothers / hasHit。");
                return;
            }
            MethodInfo fixedUpdate = AccessTools.Method(StepBrothersType, "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "兄弟之路补丁失败：取不到 StepBrothers.FixedUpdate。");
                return;
            }

            HarmonyMethod pre = new HarmonyMethod(
                AccessTools.Method(typeof(StepBrothersHitRefund), "FixedUpdatePrefix"));
            HarmonyMethod post = new HarmonyMethod(
                AccessTools.Method(typeof(StepBrothersHitRefund), "FixedUpdatePostfix"));
            harmony.Patch(fixedUpdate, prefix: pre, postfix: post);
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.StepBrothers.FixedUpdate <- FixedUpdatePrefix / FixedUpdatePostfix"
                + "（命中返还 " + Fraction().ToString("0.##") + " 层充能）");
        }

        // ---- Harmony hooks ---------------------------------------------------
        private static void FixedUpdatePrefix(object __instance)
        {
            // Snapshot hasHit before the state's own FixedUpdate; the transition false→true is what we care about.
            _hasHitBeforeValid = false;
            // The prefix does not check IsEnabled. Gating is left to the postfix.
            try
            {
                if (__instance == null || HasHitGetter == null)
                {
                    return;
                }
                // Convert.ToBoolean turns a null result into false.
                _hasHitBefore = Convert.ToBoolean(HasHitGetter.Invoke(__instance, null));
                _hasHitBeforeValid = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void FixedUpdatePostfix(object __instance)
        {
            try
            {
                // _hasHitBeforeValid is true only if the prefix already confirmed that
                // HasHitGetter is non-null, so the unguarded call below relies on it.
                if (!IsEnabled || !_hasHitBeforeValid || __instance == null)
                {
                    return;
                }
                bool hasHitAfter = Convert.ToBoolean(HasHitGetter.Invoke(__instance, null));
                if (_hasHitBefore || !hasHitAfter)
                {
                    // Only refund on the false→true transition.
                    return;
                }

                // The body is read only on the transition tick, not on every FixedUpdate.
                CharacterBody body = CharacterBodyGetter != null
                    ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody : null;
                if (body == null || body.skillLocator == null)
                {
                    return;
                }
                GenericSkill utility = body.skillLocator.utility;
                if (utility == null)
                {
                    return;
                }
                // At or above max stock the refund is dropped entirely, not saved for later.
                if (utility.stock >= utility.maxStock)
                {
                    // Already full.
                    return;
                }

                // Refund fraction × the skill's current final recharge interval.
                float interval = GetFinalRechargeInterval(utility);
                // For example, an 8 s interval with a fraction of 0.5 adds 4 s of recharge
                // progress in one step.
                float refund = interval * Fraction();
                // This one addition is the whole refund. The hook does not change stock directly.
                utility.rechargeStopwatch += refund;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // Prefer the private finalRechargeInterval field via reflection; otherwise the
        // GetFinalRechargeInterval method; otherwise baseRechargeInterval (8 s if that is not positive).
        private static float GetFinalRechargeInterval(GenericSkill skill)
        {
            // The reflection lookups run on every call without caching, but only on refund ticks.
            FieldInfo field = AccessTools.Field(typeof(GenericSkill), "finalRechargeInterval");
            if (field != null)
            {
                // A cached value of 0 or less falls through to the next source.
                float cached = Convert.ToSingle(field.GetValue(skill));
                if (cached > 0f)
                {
                    return cached;
                }
            }
            MethodInfo method = AccessTools.Method(typeof(GenericSkill), "GetFinalRechargeInterval");
            if (method != null)
            {
                float computed = Convert.ToSingle(method.Invoke(skill, null));
                if (computed > 0f)
                {
                    return computed;
                }
            }
            // 8 s is the last fallback, used when the base interval is not positive.
            return skill.baseRechargeInterval > 0f ? skill.baseRechargeInterval : 8f;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// Resolved by name when the class is first used. Null if the type or property is absent,
        /// and Patch then logs an error and installs nothing.
        /// </summary>
        private static readonly Type StepBrothersType =
            AccessTools.TypeByName("EntityStates.FalseSon.StepBrothers");
        private static readonly MethodInfo HasHitGetter = StepBrothersType != null
            ? AccessTools.PropertyGetter(StepBrothersType, "hasHit") : null;
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
    }
}
