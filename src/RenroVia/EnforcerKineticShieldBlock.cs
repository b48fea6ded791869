/*
 * Lets the kinetic shield of EnforcerSurvivorController take hits from attackers in front of the
 * body, even when the hit landed on another hurt box. Patch resolves the controller's private
 * members by reflection and wraps OnIncomingDamageServer with OnIncomingPrefix and
 * OnIncomingPostfix. The prefix works only on the server while the shield is enabled. When the dot
 * product of facing and the direction to the attacker reaches the controller's threshold, it swaps
 * damageInfo.inflictedHurtbox to the kinetic box and keeps the original in thread-static fields.
 * The postfix puts the original box back, so code after the patched method sees the hurt box the
 * hit first landed on.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RenroVia
{
    /// <summary>
    /// 浪涌防护挡正面近战和溅射攻击。
    /// OnIncomingDamageServer 决定一个伤害落在哪个护盾 HurtBox 上。浪涌护盾开启时，
    /// 若攻击者位于执行者正面（点积不低于原版阈值），Prefix 把命中的 HurtBox 换成浪涌护盾的 HurtBox，
    /// Postfix 再还原成原来的 HurtBox。
    /// </summary>
    internal static class EnforcerKineticShieldBlock
    {
        private static readonly Type ControllerType = typeof(EnforcerSurvivorController);

        /// <summary>
        /// Patch refuses to attach without this property, the kinetic box and characterBody. The
        /// default box, dot threshold and Y flag are optional: when missing they act as null, 0 and
        /// false.
        /// </summary>
        private static readonly PropertyInfo KineticEnabledProperty =
            AccessTools.Property(ControllerType, "isKineticChargeShieldEnabled");

        private static readonly FieldInfo KineticHurtBoxField =
            AccessTools.Field(ControllerType, "kineticChargeShieldHurtBox");

        private static readonly FieldInfo DefaultHurtBoxField =
            AccessTools.Field(ControllerType, "defaultShieldHurtBox");

        private static readonly FieldInfo CharacterBodyField =
            AccessTools.Field(ControllerType, "characterBody");

        private static readonly FieldInfo DotThresholdField =
            AccessTools.Field(ControllerType, "kineticChargeBlockDotProductThreshold");

        private static readonly FieldInfo DisregardYField =
            AccessTools.Field(ControllerType, "disregardYAngleWhenBlocking");

        private static ManualLogSource _log;
        /// <summary>
        /// Shared by the first-success info message and LogOnce, so once either has fired the other
        /// writes nothing.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// [ThreadStatic] ties the saved box to the thread running the damage call, so each prefix
        /// pairs with the postfix on the same thread; every thread starts with null and false.
        /// </summary>
        [ThreadStatic] private static HurtBox _savedHurtBox;
        [ThreadStatic] private static bool _hasSaved;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [浪涌防护:格挡正面近战与溅射攻击]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Without these three the prefix could not run at all, so nothing is patched.
            if (KineticEnabledProperty == null || KineticHurtBoxField == null || CharacterBodyField == null)
            {
                Log(LogLevel.Error, "浪涌防护格挡补丁失败：反射取不到 isKineticChargeShieldEnabled / 护盾 HurtBox / characterBody。");
                return;
            }

            MethodInfo target = AccessTools.Method(ControllerType, "OnIncomingDamageServer");
            if (target == null)
            {
                Log(LogLevel.Error, "浪涌防护格挡补丁失败：取不到 OnIncomingDamageServer。");
                return;
            }

            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerKineticShieldBlock), "OnIncomingPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerKineticShieldBlock), "OnIncomingPostfix")));
            Log(LogLevel.Info, "补丁已挂载：EnforcerSurvivorController.OnIncomingDamageServer <- 正面近战/溅射转发浪涌格挡。");
        }

        /// <summary>
        /// Prefix：原版读 inflictedHurtbox 之前调。攻击者在正面时把命中的 HurtBox 换成浪涌护盾的 HurtBox；
        /// 已命中浪涌护盾或默认护盾、没有攻击者或攻击者是自己时保持原 HurtBox。
        /// </summary>
        private static void OnIncomingPrefix(object __instance, ref DamageInfo damageInfo)
        {
            // Cleared first so that a flag left over from an earlier call cannot make the postfix
            // restore a stale box when this call returns early.
            _hasSaved = false;

            try
            {
                if (!NetworkServer.active || __instance == null)
                {
                    return;
                }

                object enabledRaw = KineticEnabledProperty.GetValue(__instance, null);
                // The value comes back as object; a non-bool or false value means the shield is
                // off and the hit keeps its box.
                if (!(enabledRaw is bool) || !(bool)enabledRaw)
                {
                    return;
                }

                HurtBox kineticBox = KineticHurtBoxField.GetValue(__instance) as HurtBox;
                HurtBox attackedBox = damageInfo.inflictedHurtbox;
                if (kineticBox == null || attackedBox == null || attackedBox == kineticBox)
                {
                    return;
                }

                // 命中默认护盾时原版本就该走它，不碰。
                HurtBox defaultBox = DefaultHurtBoxField != null ? DefaultHurtBoxField.GetValue(__instance) as HurtBox : null;
                if (attackedBox == defaultBox)
                {
                    return;
                }

                CharacterBody body = CharacterBodyField.GetValue(__instance) as CharacterBody;
                GameObject attacker = damageInfo.attacker;
                // Hits without an attacker, and self-inflicted hits, are never redirected.
                if (body == null || attacker == null || attacker == body.gameObject)
                {
                    return;
                }

                Vector3 attackerPosition = attacker.transform.position;
                Vector3 corePosition = body.corePosition;
                // Falls back to the transform's forward when the body has no characterDirection.
                Vector3 facing = body.characterDirection != null
                    ? body.characterDirection.forward
                    : body.transform.forward;

                // disregardYAngleWhenBlocking：方向判定只看水平分量。
                bool disregardY = DisregardYField != null && (bool)DisregardYField.GetValue(__instance);
                // Example with forward (0,0,1) and an attacker 3 units above and 4 ahead: the
                // direction is (0,3,4)/5, giving dot 0.8. With Y ignored it becomes (0,0,4),
                // giving dot 1.
                if (disregardY)
                {
                    attackerPosition.y = corePosition.y;
                    facing.y = 0f;
                }

                Vector3 toAttacker = attackerPosition - corePosition;
                // An attacker at the core position, or a facing with no horizontal part, gives a
                // near-zero vector that cannot be normalized, so the hit keeps its original box.
                if (toAttacker.sqrMagnitude < 0.000001f || facing.sqrMagnitude < 0.000001f)
                {
                    return;
                }

                // With threshold 0, anything within 90 degrees of facing counts as in front; the
                // dot of two unit vectors lies in -1 to 1, so a threshold above 1 never matches.
                float threshold = DotThresholdField != null ? (float)DotThresholdField.GetValue(__instance) : 0f;
                float dot = Vector3.Dot(toAttacker.normalized, facing.normalized);
                if (dot < threshold)
                {
                    return;
                }

                // The flag is set before the swap, so even if the logging below throws, the
                // postfix still restores the box.
                _savedHurtBox = attackedBox;
                _hasSaved = true;
                damageInfo.inflictedHurtbox = kineticBox;

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info,
                        "浪涌防护：正面近战/溅射伤害转由浪涌护盾结算（dot=" + dot.ToString("0.##")
                            + "，阈值=" + threshold.ToString("0.##") + "）。");
                }
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, "浪涌防护格挡前置异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void OnIncomingPostfix(object __instance, ref DamageInfo damageInfo)
        {
            // No swap happened in this call's prefix, so the damage info is left as the original
            // method left it.
            if (!_hasSaved)
            {
                return;
            }

            damageInfo.inflictedHurtbox = _savedHurtBox;
            // Clearing both fields keeps the next call on this thread from reusing this box and
            // drops the reference.
            _savedHurtBox = null;
            _hasSaved = false;
        }

        /// <summary>
        /// Writes at most one message, sharing _logged with the prefix's info line.
        /// </summary>
        private static void LogOnce(LogLevel level, string message)
        {
            if (_logged)
            {
                return;
            }

            _logged = true;
            Log(level, message);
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
