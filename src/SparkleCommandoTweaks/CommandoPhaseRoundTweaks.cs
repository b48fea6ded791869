/*
 * Makes the phase-round secondary fire a second projectile and makes its projectiles fly faster,
 * through two Harmony patches. A prefix on GenericProjectileBaseState.FireProjectile remembers the
 * first FireFMJ projectile prefab it sees. The postfix on that method acts on a FireFMJ's first
 * shot: it rewinds the state's fired flag and firing delay so the same state fires once more after
 * SecondShotDelay seconds. A postfix on ProjectileSimple.Start then picks out phase-round
 * projectiles, by catalog prefab or by name, and multiplies their forward speed. A per-state
 * counter held in a weak table stops the rewind from repeating on the second shot.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// M2「相位子弹」：连续发射两枚，并按倍率提升射弹飞行速度。
    /// </summary>
    internal static class CommandoPhaseRoundTweaks
    {
        /// <summary>
        /// Compared against the catalog prefab's name and against the start of a spawned instance's
        /// name when the captured prefab cannot be matched.
        /// </summary>
        private const string PhaseRoundPrefabName = "CommandoFMJ";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _secondShotDelay;
        private static ConfigEntry<float> _speedMultiplier;

        /// <summary>
        /// Set once by the prefix and never cleared, so it stays null until a FireFMJ has fired at
        /// least once.
        /// </summary>
        private static GameObject _phaseRoundPrefab;
        /// <summary>
        /// These counters only throttle logging: the first event and every twentieth after it are
        /// logged.
        /// </summary>
        private static int _scheduledCount;
        private static int _boostedCount;
        private static bool _loggedMissingComponents;

        /// <summary>
        /// Each reflected member may be null if its lookup fails, and the postfix checks for that
        /// before using any of them.
        /// </summary>
        private static readonly FieldInfo _firedProjectileField = AccessTools.Field(typeof(GenericProjectileBaseState), "firedProjectile");
        private static readonly FieldInfo _stopwatchField = AccessTools.Field(typeof(GenericProjectileBaseState), "stopwatch");
        private static readonly FieldInfo _delayField = AccessTools.Field(typeof(GenericProjectileBaseState), "delayBeforeFiringProjectile");
        private static readonly FieldInfo _durationField = AccessTools.Field(typeof(GenericProjectileBaseState), "duration");
        private static readonly MethodInfo _setForwardSpeedMethod = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");

        // 每个射击状态已发射的次数，用来只排入一次第二枚射弹
        private static readonly ConditionalWeakTable<GenericProjectileBaseState, StrongBox<int>> _fireCounts =
            new ConditionalWeakTable<GenericProjectileBaseState, StrongBox<int>>();
        /// <summary>
        /// The delegate is cached so GetValue does not allocate a new callback on each shot.
        /// </summary>
        private static readonly ConditionalWeakTable<GenericProjectileBaseState, StrongBox<int>>.CreateValueCallback _makeCount = MakeCount;

        /// <summary>
        /// Every state starts at zero shots, and its entry is dropped when the state object is
        /// collected.
        /// </summary>
        private static StrongBox<int> MakeCount(GenericProjectileBaseState state)
        {
            return new StrongBox<int>(0);
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Secondary.相位子弹", "Enabled", true,
                "是否启用「相位子弹」调整（连续发射两枚 + 射弹飞行速度提升）。");
            _secondShotDelay = config.Bind("Secondary.相位子弹", "SecondShotDelay", 0.1f,
                "第二枚射弹相对第一枚的延迟（秒）。0.1 = 连发间隔 0.1 秒；0 = 几乎同时射出。");
            _speedMultiplier = config.Bind("Secondary.相位子弹", "ProjectileSpeedMultiplier", 2f,
                "射弹飞行速度倍率。2 = +100% 飞行速度；1 = 原版。");
        }

        internal static void Patch(Harmony harmony)
        {
            var fireProjectile = AccessTools.Method(typeof(GenericProjectileBaseState), "FireProjectile");
            if (fireProjectile == null)
            {
                _log.LogError("找不到 GenericProjectileBaseState.FireProjectile，「相位子弹」调整未生效。");
                return;
            }
            // The prefix and postfix sit on the same method, so prefab capture happens before
            // second-shot scheduling within the same call.
            harmony.Patch(fireProjectile,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CommandoPhaseRoundTweaks), nameof(FireProjectilePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoPhaseRoundTweaks), nameof(FireProjectilePostfix))));
            _log.LogInfo("补丁已挂载：GenericProjectileBaseState.FireProjectile <- CommandoPhaseRoundTweaks（相位子弹）");

            // If FireProjectile was not found, the method returns before this point, so the speed
            // boost is also never hooked.
            var projectileStart = AccessTools.Method(typeof(ProjectileSimple), "Start");
            if (projectileStart == null)
            {
                _log.LogError("找不到 ProjectileSimple.Start，射弹加速未生效。");
                return;
            }
            harmony.Patch(projectileStart,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoPhaseRoundTweaks), nameof(ProjectileSimpleStartPostfix))));
            _log.LogInfo("补丁已挂载：ProjectileSimple.Start <- CommandoPhaseRoundTweaks.ProjectileSimpleStartPostfix()");
        }

        public static void FireProjectilePrefix(GenericProjectileBaseState __instance)
        {
            try
            {
                // Capture runs even when the feature is disabled, so the prefab is already known
                // if the feature is enabled later.
                if (_phaseRoundPrefab == null && __instance is FireFMJ && __instance.projectilePrefab != null)
                {
                    _phaseRoundPrefab = __instance.projectilePrefab;
                    _log.LogInfo("已捕获「相位子弹」射弹预制体: " + _phaseRoundPrefab.name);

                    var simple = _phaseRoundPrefab.GetComponent<ProjectileSimple>();
                    if (simple == null)
                    {
                        _log.LogWarning("「相位子弹」射弹上没有 ProjectileSimple，飞行速度可能改不动（请把这条日志发给我）。");
                    }
                    else
                    {
                        _log.LogInfo("「相位子弹」原版飞行速度 = " + simple.desiredForwardSpeed);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("捕获射弹预制体异常: " + ex.Message);
            }
        }

        public static void FireProjectilePostfix(GenericProjectileBaseState __instance)
        {
            try
            {
                if (!_enabled.Value || __instance == null)
                {
                    return;
                }
                // Shots from barrage bonus states are left alone, so they never gain a second
                // projectile.
                if (CommandoBarrageBonusAttack.IsBonusState(__instance))
                {
                    return;
                }
                if (!(__instance is FireFMJ))
                {
                    return;
                }

                // The first call for a state raises the count to 1 and schedules a rerun. The
                // rerun raises it to 2 and returns here, so each state schedules at most one extra
                // shot.
                var count = _fireCounts.GetValue(__instance, _makeCount);
                count.Value = count.Value + 1;
                if (count.Value > 1)
                {
                    return;
                }

                if (_firedProjectileField == null || _stopwatchField == null || _delayField == null)
                {
                    if (!_loggedMissingComponents)
                    {
                        _loggedMissingComponents = true;
                        _log.LogError("找不到 GenericProjectileBaseState 的 firedProjectile / stopwatch / delayBeforeFiringProjectile 字段。");
                    }
                    return;
                }

                // For example, a stopwatch of 0.20 s and a delay of 0.1 give fireAt 0.30. Negative
                // delays are clamped to 0, so fireAt is never earlier than the current stopwatch.
                float stopwatch = (float)_stopwatchField.GetValue(__instance);
                float delay = Math.Max(0f, _secondShotDelay.Value);
                float fireAt = stopwatch + delay;

                // Clearing firedProjectile and moving delayBeforeFiringProjectile to fireAt lets
                // the base state call FireProjectile again once its stopwatch reaches fireAt.
                _firedProjectileField.SetValue(__instance, false);
                _delayField.SetValue(__instance, fireAt);
                // The state's duration is raised to at least 0.05 s past fireAt so the state does
                // not end before the second shot. With fireAt 0.30 and a duration of 0.25, the
                // duration becomes 0.35.
                if (_durationField != null && (float)_durationField.GetValue(__instance) < fireAt + 0.05f)
                {
                    _durationField.SetValue(__instance, fireAt + 0.05f);
                }

                _scheduledCount++;
                if (_scheduledCount == 1 || _scheduledCount % 20 == 0)
                {
                    _log.LogInfo("「相位子弹」已排入第二枚射弹（间隔 " + delay + "s，累计 " + _scheduledCount + " 次）。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("编排第二枚射弹异常: " + ex.Message);
            }
        }

        public static void ProjectileSimpleStartPostfix(ProjectileSimple __instance)
        {
            try
            {
                // Checked per projectile, so toggling the setting affects projectiles spawned from
                // then on.
                if (!_enabled.Value || __instance == null)
                {
                    return;
                }
                if (!IsPhaseRound(__instance.gameObject))
                {
                    return;
                }

                // For example, a multiplier of 2 turns a desiredForwardSpeed of 80 into 160.
                // Values within 0.0001 of 1 skip both the change and the log counter.
                float multiplier = _speedMultiplier.Value;
                if (Math.Abs(multiplier - 1f) < 0.0001f)
                {
                    return;
                }

                float originalSpeed = __instance.desiredForwardSpeed;
                __instance.desiredForwardSpeed = originalSpeed * multiplier;
                // Start has already run by the time this postfix executes, so SetForwardSpeed is
                // also invoked with the new speed when that method was found.
                if (_setForwardSpeedMethod != null)
                {
                    _setForwardSpeedMethod.Invoke(__instance, new object[] { __instance.desiredForwardSpeed });
                }

                _boostedCount++;
                if (_boostedCount == 1 || _boostedCount % 20 == 0)
                {
                    _log.LogInfo("「相位子弹」射弹已加速: " + originalSpeed + " -> " + __instance.desiredForwardSpeed +
                        " (x" + multiplier + "，累计 " + _boostedCount + " 枚)");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("加速射弹异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Once a prefab has been captured, a projectile with a ProjectileController is judged by
        /// its catalog prefab: it matches if that prefab is the captured object or is named exactly
        /// CommandoFMJ. In every other case, including a null catalog result, the instance name is
        /// checked by prefix, which also matches Unity's "(Clone)" copies.
        /// </summary>
        private static bool IsPhaseRound(GameObject projectile)
        {
            if (projectile == null)
            {
                return false;
            }

            if (_phaseRoundPrefab != null)
            {
                var controller = projectile.GetComponent<ProjectileController>();
                if (controller != null)
                {
                    var prefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
                    if (prefab != null)
                    {
                        return ReferenceEquals(prefab, _phaseRoundPrefab)
                            || string.Equals(prefab.name, PhaseRoundPrefabName, StringComparison.Ordinal);
                    }
                }
            }

            return projectile.name.StartsWith(PhaseRoundPrefabName, StringComparison.Ordinal);
        }
    }
}
