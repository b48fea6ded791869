/*
 * When the operator enters the DroneCarry state while airborne, a Harmony postfix on
 * DroneCarry.OnEnter moves the current drone's body to the operator's position. The carry can then
 * start without landing first. Init binds the on/off setting and must run before Patch, which
 * skips installing the postfix when the setting is off. The DroneCarry type, the controller type,
 * the CurrentDrone property and the characterBody field are looked up by name once, in static
 * fields, and any failed lookup makes Patch warn and install nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace BelvoLia
{
    /// <summary>
    /// SHIFT「上升协议」空中接人：操作员人在空中时进入搭乘（DroneTech.DroneCarry），
    /// 把当前无人机（DroneTechController.CurrentDrone 的 characterBody）召回到操作员身边接住他，
    /// 不必先落地。落地时保持原版。
    /// 反射取值 + try/catch，取不到就安静跳过。
    /// </summary>
    public static class AscentRecall
    {
        /// <summary>
        /// Config section also used by FirewallCooldown, so both settings appear together.
        /// </summary>
        private const string Section = "Operator";

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "AscentRecallEnabled", true,
                "SHIFT「上升协议」在空中按下时，是否把无人机召回到操作员身边直接接人。\nfalse = 保持原版。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [SHIFT 空中接人]" : " [SHIFT 空中接人:关]";
        }

        private static bool IsEnabled
        {
            // Before Init runs the entry is null and this reports enabled, so the feature defaults
            // to on.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "SHIFT 空中接人：按配置保持原版。");
                return;
            }
            // The postfix needs all four reflection results to reach the drone; if any is null the
            // postfix is not installed at all.
            if (DroneCarryType == null || ControllerType == null || CurrentDroneProperty == null || DroneBodyField == null)
            {
                Log(LogLevel.Warning, "SHIFT 空中接人补丁跳过：取不到 DroneTech.DroneCarry 或 DroneTechController.CurrentDrone。");
                return;
            }
            var onEnter = AccessTools.Method(DroneCarryType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "SHIFT 空中接人补丁跳过：取不到 DroneCarry.OnEnter。");
                return;
            }
            harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(AscentRecall), nameof(CarryOnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：DroneTech.DroneCarry.OnEnter <- CarryOnEnterPostfix（空中进入搭乘时把无人机召回到操作员身边）");
        }

        public static void CarryOnEnterPostfix(object __instance)
        {
            try
            {
                // BodyProperty is resolved on the base EntityState type, so it reads the body from
                // whatever state instance the postfix receives.
                if (!IsEnabled || __instance == null || BodyProperty == null) return;
                CharacterBody body = BodyProperty.GetValue(__instance, null) as CharacterBody;
                if (body == null) return;
                CharacterMotor motor = body.characterMotor;
                // 只管空中：地面上的搭乘走原版。
                if (motor == null || motor.isGrounded) return;
                Component controller = body.GetComponent(ControllerType);
                object current = controller == null ? null : CurrentDroneProperty.GetValue(controller, null);
                CharacterBody drone = current == null ? null : DroneBodyField.GetValue(current) as CharacterBody;
                if (drone == null) return;
                // Copies the full position vector, height included, so the drone appears exactly
                // where the airborne operator is; rotation and velocity are left as they were.
                drone.transform.position = body.transform.position;
                // _logged keeps this info line to the first recall for the life of the process.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "SHIFT 空中接人：无人机已召回到空中的操作员身边。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "SHIFT 空中接人异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        private static readonly Type DroneCarryType = AccessTools.TypeByName("EntityStates.DroneTech.DroneCarry");
        private static readonly Type ControllerType = AccessTools.TypeByName("DroneTechController");
        private static readonly PropertyInfo BodyProperty = AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");
        private static readonly PropertyInfo CurrentDroneProperty = ControllerType != null ? AccessTools.Property(ControllerType, "CurrentDrone") : null;
        /// <summary>
        /// The pattern match yields null when DroneInfo is not found, and Patch treats that as a
        /// failed lookup.
        /// </summary>
        private static readonly FieldInfo DroneBodyField = AccessTools.TypeByName("DroneInfo") is Type t ? AccessTools.Field(t, "characterBody") : null;

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _logged;
    }
}
