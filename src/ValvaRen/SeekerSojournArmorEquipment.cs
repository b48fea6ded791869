/*
 * Gives a body holding the SojournVehicle buff 30 extra armor and lets it activate equipment while
 * seated. A postfix on RecalculateStats adds 30 to the armor backing field after stats are
 * computed. A prefix/postfix pair on the isEquipmentActivationAllowed getter clears currentVehicle
 * while the getter runs and then puts the seat back, passing body and seat through Harmony's
 * __state as a RestoreState. Init only stores the logger.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ValvaRen
{
    internal static class SeekerSojournArmorEquipment
    {
        /// <summary>
        /// Written through reflection; null if the name is not found, which RecalculateStatsPostfix
        /// checks on every call and logs as an error.
        /// </summary>
        private static readonly FieldInfo ArmorBackingField = AccessTools.Field(typeof(CharacterBody), "<armor>k__BackingField");

        private static BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Caps the info log at the first 3 armor bonuses.
        /// </summary>
        private static int _logCount = 0;

        internal static void Init(ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [漂泊:技能期间+30护甲且可用主动装备]";
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo recalcStats = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            MethodInfo equipmentAllowed = AccessTools.Method(typeof(CharacterBody), "get_isEquipmentActivationAllowed");
            // Both methods must be found, or neither patch is applied.
            if (recalcStats == null || equipmentAllowed == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "漂泊护甲/装备补丁失败：取不到 RecalculateStats / get_isEquipmentActivationAllowed。");
                return;
            }

            MethodInfo recalcPost = AccessTools.Method(typeof(SeekerSojournArmorEquipment), nameof(RecalculateStatsPostfix));
            harmony.Patch(recalcStats, postfix: new HarmonyMethod(recalcPost));

            MethodInfo equipPrefix = AccessTools.Method(typeof(SeekerSojournArmorEquipment), nameof(EquipmentAllowedPrefix));
            MethodInfo equipPostfix = AccessTools.Method(typeof(SeekerSojournArmorEquipment), nameof(EquipmentAllowedPostfix));
            harmony.Patch(equipmentAllowed, prefix: new HarmonyMethod(equipPrefix), postfix: new HarmonyMethod(equipPostfix));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- 漂泊 +30 护甲；CharacterBody.get_isEquipmentActivationAllowed <- 漂泊期间忽略载具禁装备。");
        }

        private static bool IsSojourning(CharacterBody body)
        {
            // False for a null body or a null buff definition, so every patch method below does
            // nothing in those cases.
            return body != null && DLC2Content.Buffs.SojournVehicle != null && body.HasBuff(DLC2Content.Buffs.SojournVehicle);
        }

        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                if (!IsSojourning(__instance))
                {
                    return;
                }

                if (ArmorBackingField == null)
                {
                    Log(BepInEx.Logging.LogLevel.Error, "漂泊护甲补丁失败：取不到 CharacterBody.<armor>k__BackingField。");
                    return;
                }

                // Being a postfix, this adds to the armor RecalculateStats just wrote, so 20
                // becomes 50. A failing cast or write is caught and logged as a warning.
                float armor = (float)ArmorBackingField.GetValue(__instance);
                ArmorBackingField.SetValue(__instance, armor + 30f);
                if (_logCount < 3)
                {
                    _logCount++;
                    Log(BepInEx.Logging.LogLevel.Info, "漂泊护甲：技能期间 +30（当前护甲 " + __instance.armor.ToString("F1") + "）。");
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "漂泊护甲补丁出错（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // get_isEquipmentActivationAllowed：漂泊期间临时隐藏 currentVehicle，
        // 让原版「在载具里不能用主动装备」的判断放行；拿到结果后再装回。
        public sealed class RestoreState
        {
            public CharacterBody Body;
            public VehicleSeat Seat;
        }

        public static void EquipmentAllowedPrefix(CharacterBody __instance, ref RestoreState __state)
        {
            try
            {
                // __state stays null when the body is not sojourning or has no vehicle, so the
                // postfix then changes nothing.
                if (!IsSojourning(__instance) || __instance.currentVehicle == null)
                {
                    return;
                }
                __state = new RestoreState { Body = __instance, Seat = __instance.currentVehicle };
                // currentVehicle is null only while the original getter runs; the postfix restores
                // it right after.
                __instance.currentVehicle = null;
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "漂泊装备解锁 prefix 出错（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        public static void EquipmentAllowedPostfix(ref RestoreState __state)
        {
            try
            {
                // The seat goes back only while currentVehicle is still null, so a vehicle
                // assigned in between is not overwritten.
                if (__state != null && __state.Body != null && __state.Seat != null && __state.Body.currentVehicle == null)
                {
                    __state.Body.currentVehicle = __state.Seat;
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "漂泊装备解锁 postfix 出错（已忽略）—— " + e.GetType().Name + " " + e.Message);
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
