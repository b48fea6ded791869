/*
 * Removes the small upward hop from False Son's charged slam. A prefix on
 * PreClubGroundSlam.OnEnter records the character motor's vertical velocity. The postfix puts that
 * value back if OnEnter changed it. The two hooks share two static fields, so they depend on
 * running back to back for the same call. Horizontal velocity set by the state is left as it is.
 */
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// False Son's charged slam — EntityStates.FalseSon.PreClubGroundSlam.
    ///
    /// PreClubGroundSlam.OnEnter gets a prefix that records the motor's vertical velocity and a postfix
    /// that writes it back if the state changed it, so the slam no longer gives the small upward hop.
    /// </summary>
    public static class SlamAirNoHop
    {
        private const string Section = "FalseSon";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// The handoff from prefix to postfix. _hasSaved is cleared at the start of every prefix,
        /// so the postfix never uses a value from an earlier entry.
        /// </summary>
        private static float _savedVelocityY;
        private static bool _hasSaved;

        /// <summary>
        /// Must run before Patch. Until then the feature reads as enabled.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SlamNoAirHopEnabled", true,
                "蓄力砸击在空中释放时，是否取消原版那一下向上的小跳（直接往下砸）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [蓄力砸击:空中保持原版小跳]";
            }
            return " [蓄力砸击:空中释放不跃起]";
        }

        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>
        /// IsEnabled is read once here, and again in each hook at run time.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "蓄力砸击（空中）：按配置保持原版，仍会小跳一下。");
                return;
            }

            if (PreSlamType == null)
            {
                Log(LogLevel.Error, "蓄力砸击（空中）补丁失败：取不到 EntityStates.FalseSon.PreClubGroundSlam 类型。");
                return;
            }

            MethodInfo enter = AccessTools.Method(PreSlamType, "OnEnter");
            if (enter == null)
            {
                Log(LogLevel.Error, "蓄力砸击（空中）补丁失败：取不到 PreClubGroundSlam.OnEnter。");
                return;
            }

            HarmonyMethod pre = new HarmonyMethod(
                AccessTools.Method(typeof(SlamAirNoHop), "OnEnterPrefix"));
            HarmonyMethod post = new HarmonyMethod(
                AccessTools.Method(typeof(SlamAirNoHop), "OnEnterPostfix"));
            harmony.Patch(enter, prefix: pre, postfix: post);
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.PreClubGroundSlam.OnEnter <- OnEnterPrefix / OnEnterPostfix"
                + "（空中释放取消小跳）");
        }

        // ---- Harmony hooks ---------------------------------------------------
        private static void OnEnterPrefix(object __instance)
        {
            try
            {
                // Cleared first, so a disabled option, a missing motor or an exception leaves the
                // postfix doing nothing.
                _hasSaved = false;
                if (!IsEnabled)
                {
                    return;
                }
                CharacterMotor motor = GetMotor(__instance);
                if (motor == null)
                {
                    return;
                }
                // Only the vertical component is kept, so any horizontal change made by OnEnter
                // survives.
                _savedVelocityY = motor.velocity.y;
                _hasSaved = true;
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Warning, "蓄力砸击（空中）前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || !_hasSaved)
                {
                    return;
                }
                CharacterMotor motor = GetMotor(__instance);
                if (motor == null)
                {
                    return;
                }
                // If the state changed velocity.y at all, restore it to the pre-state value.
                if (System.Math.Abs(motor.velocity.y - _savedVelocityY) < 0.0001f)
                {
                    return;
                }
                // Vector3 is a struct, so the velocity is copied, edited and assigned back through
                // the property.
                UnityEngine.Vector3 v = motor.velocity;
                v.y = _savedVelocityY;
                motor.velocity = v;
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Warning, "蓄力砸击（空中）后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Reads EntityState.characterMotor through reflection. Returns null when the instance is
        /// null, the getter is missing or the body has no motor.
        /// </summary>
        private static CharacterMotor GetMotor(object instance)
        {
            if (instance == null || CharacterMotorGetter == null)
            {
                return null;
            }
            return CharacterMotorGetter.Invoke(instance, null) as CharacterMotor;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// Resolved by name when the class is first used. Null if the type is absent, which Patch
        /// reports as an error.
        /// </summary>
        private static readonly System.Type PreSlamType =
            AccessTools.TypeByName("EntityStates.FalseSon.PreClubGroundSlam");
        private static readonly MethodInfo CharacterMotorGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterMotor");
        private static readonly FieldInfo VelocityField =
            AccessTools.Field(typeof(CharacterMotor), "velocity");
    }
}
