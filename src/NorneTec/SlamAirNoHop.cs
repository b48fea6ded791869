/*
 * Stops the upward velocity that PreClubGroundSlam.OnEnter adds, so a slam used in the air goes
 * straight down. A Harmony prefix reads the state's CharacterMotor Y velocity before OnEnter runs.
 * A postfix puts that Y value back afterwards and keeps whatever X/Z OnEnter left. The two hand
 * the value over through the static `_savedVelocityY` and `_hasSaved`, so each prefix must be
 * followed by its own postfix before the next OnEnter call. Init must run before Patch for the
 * config entry to be read.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 蓄力重击（ChargedSlam，"砸击"槽）在空中释放时：原版状态 PreClubGroundSlam 的
    /// OnEnter 会在落下前先给一下向上的速度——空中那一下里的小跳就是它。
    /// 这个开关把 OnEnter 执行前的 Y 速度记下来、执行后还原，让空中释放直接往下砸，不再有那一下小跳。
    /// </summary>
    public static class SlamAirNoHop
    {
        private const string Section = "FalseSon";

        /// <summary>
        /// Resolved by name when the class loads. It is null when the type does not exist, and
        /// Patch then logs an error and patches nothing.
        /// </summary>
        private static readonly Type PreSlamType = AccessTools.TypeByName("EntityStates.FalseSon.PreClubGroundSlam");
        /// <summary>
        /// The protected `characterMotor` getter on EntityState. GetMotor calls it through
        /// reflection to reach the motor of the patched state instance.
        /// </summary>
        private static readonly MethodInfo CharacterMotorGetter = AccessTools.PropertyGetter(typeof(EntityState), "characterMotor");
        private static readonly FieldInfo VelocityField = AccessTools.Field(typeof(CharacterMotor), "velocity");

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        // OnEnter 前的 Y 速度，前缀写入、后缀读回。
        private static float _savedVelocityY;
        /// <summary>
        /// Cleared at the start of every prefix, so a postfix never restores a Y value left over
        /// from an earlier OnEnter whose prefix returned early.
        /// </summary>
        private static bool _hasSaved;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SlamNoAirHopEnabled", true,
                "蓄力砸击在空中释放时，是否取消原版那一下向上的小跳（直接往下砸）。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [蓄力砸击:空中释放不跃起]" : " [蓄力砸击:空中保持原版小跳]";
        }

        /// <summary>
        /// A null entry means Init was never called, and that counts as enabled.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        public static void Patch(Harmony harmony)
        {
            // The config is read once here. If it starts disabled, nothing is patched and turning
            // it on later has no effect. If it starts enabled, the prefix and postfix still check
            // it on each call, so turning it off later stops the change.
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

            var onEnter = AccessTools.Method(PreSlamType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "蓄力砸击（空中）补丁失败：取不到 PreClubGroundSlam.OnEnter。");
                return;
            }

            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SlamAirNoHop), nameof(OnEnterPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SlamAirNoHop), nameof(OnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.PreClubGroundSlam.OnEnter <- OnEnterPrefix / OnEnterPostfix（空中释放取消小跳）");
        }

        // OnEnter 入口处记下抬升前的 Y 速度，后置补丁在原版那一下速度落下之后读回差值。
        private static void OnEnterPrefix(object __instance)
        {
            try
            {
                _hasSaved = false;
                if (!IsEnabled) return;
                var motor = GetMotor(__instance);
                if (motor == null) return;

                _savedVelocityY = motor.velocity.y;
                _hasSaved = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "蓄力砸击（空中）前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // OnEnter 执行完之后，把这一下顺带加的 Y 速度切掉，保住它之前的 X/Z。
        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || !_hasSaved) return;
                var motor = GetMotor(__instance);
                if (motor == null) return;

                // The write is skipped when OnEnter left Y unchanged. Example: saved Y is -12 and
                // Y after OnEnter is 8; the 20 difference is past the tolerance, so Y is set back
                // to -12 and OnEnter's X/Z stay.
                if (Math.Abs(motor.velocity.y - _savedVelocityY) < 0.0001f) return;

                var v = motor.velocity;
                v.y = _savedVelocityY;
                motor.velocity = v;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "蓄力砸击（空中）后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static CharacterMotor GetMotor(object instance)
        {
            if (instance == null || CharacterMotorGetter == null) return null;
            // The `as` cast yields null when the getter returns something other than a
            // CharacterMotor, and both hooks then do nothing.
            return CharacterMotorGetter.Invoke(instance, null) as CharacterMotor;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
