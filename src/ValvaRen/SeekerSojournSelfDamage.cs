/*
 * Stops the Sojourn vehicle's self damage from rising over flight time: a postfix on
 * SojournVehicle.Start writes 0 into its delayedIncreasedFlightDamage field for each vehicle that
 * starts. Init binds the on/off entry, and Patch attaches the postfix only when the entry is on
 * and both the field and Start are found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ValvaRen
{
    internal static class SeekerSojournSelfDamage
    {
        private const string Section = "Seeker";

        private static ConfigEntry<bool> _enabled;

        private static BepInEx.Logging.ManualLogSource _log;
        private static int _logCount = 0;

        /// <summary>
        /// Resolved once when the class loads; null when the field is not found, which Patch and
        /// StartPostfix both check.
        /// </summary>
        private static readonly FieldInfo _increaseStepField = AccessTools.Field(typeof(SojournVehicle), "delayedIncreasedFlightDamage");

        internal static bool IsEnabled
        {
            // Also true while the entry is null, so before Init the feature counts as on.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Init(ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "SojournFixedSelfDamage", true, "是否让「漂泊」的自伤保持固定，不再随飞行时间递增。");
        }

        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return " [漂泊自伤:原版递增]";
            }
            return " [漂泊自伤:不随时间递增]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(BepInEx.Logging.LogLevel.Info, "漂泊自伤：按配置保持原版递增，不挂补丁。");
                return;
            }

            if (_increaseStepField == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "漂泊自伤补丁失败：取不到 SojournVehicle.delayedIncreasedFlightDamage。");
                return;
            }

            MethodInfo start = AccessTools.Method(typeof(SojournVehicle), "Start");
            if (start == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "漂泊自伤补丁失败：取不到 SojournVehicle.Start。");
                return;
            }
            MethodInfo post = AccessTools.Method(typeof(SeekerSojournSelfDamage), nameof(StartPostfix));
            harmony.Patch(start, postfix: new HarmonyMethod(post));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：SojournVehicle.Start <- SeekerSojournSelfDamage.StartPostfix（自伤增量置 0，不随时间提升）。");
        }

        public static void StartPostfix(SojournVehicle __instance)
        {
            try
            {
                // IsEnabled is checked again on each call, so turning the entry off after patching
                // leaves later vehicles unchanged.
                if (!IsEnabled || __instance == null || _increaseStepField == null)
                {
                    return;
                }
                _increaseStepField.SetValue(__instance, 0f);
                // Logs only the first 5 vehicles; after that _logCount stays at 5.
                if (_logCount < 5)
                {
                    _logCount++;
                    Log(BepInEx.Logging.LogLevel.Info, "「漂泊」自伤已固定：每级递增 0（第 " + _logCount + " 次载具生成）。");
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "漂泊自伤补丁出错（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
