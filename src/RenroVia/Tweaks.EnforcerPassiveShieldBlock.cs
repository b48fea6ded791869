/*
 * Blocks hits on the Enforcer that come from the right of its facing while neither shield mode is
 * raised, using a Harmony prefix ahead of the controller's incoming-damage callback on the server.
 * The prefix filters out non-server calls, raised shields, other or dead bodies, damage over time,
 * self-damage and non-enemy attackers. BlocksFromRight then finds the attacker's side in the
 * horizontal plane. A positive result sends the hit to the controller's own default block method
 * and skips the original callback; every other path, including an exception, lets the original
 * run. The reflected members are resolved once when the type loads, and Patch installs nothing if
 * a required one is missing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace RenroVia
{
    /// <summary>
    /// 执行者不举盾时，挡下来自角色模型朝向右侧的敌方攻击。
    /// 作用于 EnforcerSurvivorController.OnIncomingDamageServer 的前置补丁；
    /// 判定命中时改走原版默认格挡 OnIncomingDamageServerDefault。
    /// </summary>
    internal static class EnforcerPassiveShieldBlock
    {
        private const string EnforcerBodyName = "Enforcer2Body";

        private static readonly Type ControllerType = typeof(EnforcerSurvivorController);

        /// <summary>
        /// Patch checks these reflected members for null before hooking, except
        /// KineticEnabledProperty, which IsShieldEnabled treats as optional.
        /// </summary>
        private static readonly MethodInfo OnIncomingMethod = AccessTools.Method(
            ControllerType,
            "OnIncomingDamageServer");

        private static readonly MethodInfo DefaultBlockMethod = AccessTools.Method(
            ControllerType,
            "OnIncomingDamageServerDefault");

        private static readonly MethodInfo DefaultEnabledMethod = AccessTools.Method(
            ControllerType,
            "get_IsDefaultShieldEnabled");

        private static readonly PropertyInfo KineticEnabledProperty = AccessTools.Property(
            ControllerType,
            "isKineticChargeShieldEnabled");

        private static readonly FieldInfo BodyField = AccessTools.Field(
            ControllerType,
            "characterBody");

        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first successful block, so Block writes its message only once per session.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Stays None until BodyCatalog finds the name, and the prefix retries the lookup on each
        /// call while it is still None.
        /// </summary>
        private static BodyIndex _enforcerIndex = BodyIndex.None;

        /// <summary>
        /// Shared by the per-hit diagnostic line and the exception warning, so together they print
        /// at most DiagnosticCount lines per session.
        /// </summary>
        private static int _diagCount;
        private const  int DiagnosticCount = 5;

        /// <summary>
        /// Only stores the logger; the config file is not read.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [不举盾时格挡角色模型朝向右侧的攻击]";
        }

        internal static void Patch(Harmony harmony)
        {
            // The prefix is private, so Harmony gets it by name through reflection.
            MethodInfo prefix = AccessTools.Method(typeof(EnforcerPassiveShieldBlock), "OnIncomingPrefix");

            // KineticEnabledProperty is left out of this check; when it is absent, the kinetic
            // shield test is skipped.
            if (OnIncomingMethod == null
                || DefaultBlockMethod == null
                || DefaultEnabledMethod == null
                || BodyField == null
                || prefix == null)
            {
                Log(LogLevel.Error,
                    "盾牌右侧格挡补丁失败：反射取不到原版护盾回调 / 默认格挡方法 / characterBody。");
                return;
            }

            harmony.Patch(OnIncomingMethod, prefix: new HarmonyMethod(prefix));
            Log(LogLevel.Info,
                "补丁已挂载：EnforcerSurvivorController.OnIncomingDamageServer <- "
                + "不举盾时按 CharacterDirection.animatorForward 叉乘右向量判定右侧格挡。");
        }

        // ------------------------------------------------------------------
        // Harmony prefix：判定为右侧攻击时格挡并跳过原版 OnIncomingDamageServer
        // ------------------------------------------------------------------
        private static bool OnIncomingPrefix(object __instance, ref DamageInfo damageInfo)
        {
            // Returning true lets the original OnIncomingDamageServer run. Returning false, which
            // only happens through Block, skips it.
            try
            {
                // Only the server decides blocks; clients fall through to the original.
                if (!NetworkServer.active || __instance == null || damageInfo == null)
                {
                    return true;
                }

                if (_enforcerIndex == BodyIndex.None)
                {
                    _enforcerIndex = BodyCatalog.FindBodyIndex(EnforcerBodyName);
                }
                // If the Enforcer body is not in the catalog yet, or either shield mode is raised,
                // the original callback handles the hit as usual.
                if (_enforcerIndex == BodyIndex.None || IsShieldEnabled(__instance))
                {
                    return true;
                }

                // characterBody is read by reflection. A controller on another body kind, a dead
                // body or one without a health component falls through.
                CharacterBody body = BodyField.GetValue(__instance) as CharacterBody;
                if (body == null || body.gameObject == null
                    || body.bodyIndex != _enforcerIndex
                    || body.healthComponent == null || !body.healthComponent.alive)
                {
                    return true;
                }

                // DoT 不参与方向判定，保持原逻辑。
                if (damageInfo.dotIndex != DotController.DotIndex.None)
                {
                    return true;
                }

                GameObject attacker = damageInfo.attacker;
                // Hits with no attacker and self-inflicted hits are never blocked.
                if (attacker == null || attacker == body.gameObject)
                {
                    return true;
                }

                // 保守判定：attacker 显式可解析为敌人，再判定是否来自右侧。
                CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody == null)
                {
                    return true;
                }
                // When the Enforcer has no TeamComponent, the team check is skipped and any
                // attacker with a CharacterBody goes on to the direction test.
                if (body.teamComponent != null)
                {
                    TeamComponent attackerTeam = attackerBody.teamComponent;
                    if (attackerTeam == null
                        || !TeamMask.GetEnemyTeams(body.teamComponent.teamIndex)
                            .HasTeam(attackerTeam.teamIndex))
                    {
                        return true;
                    }
                }

                float forwardLocalRightDot;
                bool blocksFromRight = BlocksFromRight(body, attacker, out forwardLocalRightDot);
                // Only the first decisions are logged, so the log does not fill up during combat.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "盾牌右侧判定："
                        + "blocked=" + blocksFromRight
                        + " dot=" + forwardLocalRightDot.ToString("0.##")
                        + " attacker=" + attacker.name);
                }
                if (!blocksFromRight)
                {
                    return true;
                }

                return Block(__instance, ref damageInfo);
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "盾牌右侧格挡前置异常（已忽略本次）："
                        + e.GetType().Name + " " + e.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// Projects the facing and the attacker offset onto the horizontal plane and returns true
        /// when the attacker is on the positive side of the facing's right vector. dot receives the
        /// cosine between the two, or 0 when the test cannot be made.
        /// </summary>
        private static bool BlocksFromRight(CharacterBody body, GameObject attacker, out float dot)
        {
            dot = 0f;

            Transform model = body.modelLocator != null ? body.modelLocator.modelTransform : null;
            // animatorForward comes first. The model's forward, then the body transform's forward,
            // are used when the direction component or the model is missing.
            Vector3 forward = body.characterDirection != null
                ? body.characterDirection.animatorForward
                : (model != null ? model.forward : body.transform.forward);
            forward.y = 0f;
            // A facing that points almost straight up or down shrinks to near zero once flattened.
            // The model or transform forward is then tried once more, and if that is also near
            // zero the hit is not blocked.
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = model != null ? model.forward : body.transform.forward;
                forward.y = 0f;
            }
            if (forward.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            // In Unity's left-handed axes, up × forward points right: forward (0,0,1) gives right
            // (1,0,0).
            Vector3 worldRight = Vector3.Cross(Vector3.up, forward).normalized;
            // Measured from corePosition with height removed, so an attacker above or below on the
            // same side still counts. An attacker standing on the core point gives no direction
            // and is not blocked.
            Vector3 toAttacker = attacker.transform.position - body.corePosition;
            toAttacker.y = 0f;
            if (toAttacker.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            // Example: facing (0,0,1) and attacker offset (3,0,4) normalize to dot 0.6, so the hit
            // is blocked. An attacker straight ahead or behind gives dot 0 and is not blocked.
            dot = Vector3.Dot(toAttacker.normalized, worldRight);
            return dot > 0f;
        }

        /// <summary>
        /// Hands the same DamageInfo to the controller's default block method, then returns false
        /// so Harmony skips the original callback.
        /// </summary>
        private static bool Block(object controller, ref DamageInfo damageInfo)
        {
            DefaultBlockMethod.Invoke(controller, new object[] { damageInfo });

            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info,
                    "盾牌右侧格挡：不举盾时挡下来自模型朝向右侧的攻击。");
            }
            return false;
        }

        /// <summary>
        /// True when the default shield getter reports true, or when the optional kinetic charge
        /// property exists and reports true. Results that are not bool count as off.
        /// </summary>
        private static bool IsShieldEnabled(object controller)
        {
            object result = DefaultEnabledMethod.Invoke(controller, null);
            if (result is bool && (bool)result)
            {
                return true;
            }
            if (KineticEnabledProperty != null)
            {
                result = KineticEnabledProperty.GetValue(controller, null);
                if (result is bool && (bool)result)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops messages until Init has supplied a logger.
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
