using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Commando;
using HarmonyLib;
using UnityEngine;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 默认 Shift「战术俯冲」（DodgeState）：完全水平移动，俯冲方向去掉竖直分量。
    /// </summary>
    internal static class CommandoDodgeHorizontal
    {
        private const string Section = "Utility.战术俯冲";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static bool _logged;

        private static readonly FieldInfo _forwardDirectionField = AccessTools.Field(typeof(DodgeState), "forwardDirection");

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "Horizontal", true,
                "「战术俯冲」完全水平移动（朝上或朝下瞄准时也只在水平面上俯冲）。");
        }

        internal static void Patch(Harmony harmony)
        {
            var onEnter = AccessTools.Method(typeof(DodgeState), "OnEnter");
            if (onEnter == null || _forwardDirectionField == null)
            {
                _log.LogError("找不到 DodgeState.OnEnter / forwardDirection，「战术俯冲」水平移动未生效。");
                return;
            }
            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoDodgeHorizontal), nameof(OnEnterPostfix))));
            _log.LogInfo("补丁已挂载：DodgeState.OnEnter <- CommandoDodgeHorizontal（俯冲完全水平）");
        }

        /// <summary>
        /// The vertical part of the dive direction is dropped and the rest is scaled back to unit
        /// length, so the dive covers the same distance, all of it along the ground.
        /// </summary>
        public static void OnEnterPostfix(DodgeState __instance)
        {
            try
            {
                if (!_enabled.Value || __instance == null)
                {
                    return;
                }
                Vector3 direction = (Vector3)_forwardDirectionField.GetValue(__instance);
                Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                // Aiming straight up or down leaves no horizontal part; that dive is left as it is.
                if (flat.sqrMagnitude < 0.0001f)
                {
                    return;
                }
                _forwardDirectionField.SetValue(__instance, flat.normalized);
                if (!_logged)
                {
                    _logged = true;
                    _log.LogInfo("「战术俯冲」水平移动已生效：方向 " + direction.ToString() + " → " + flat.normalized.ToString() + "。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("「战术俯冲」水平移动异常: " + ex.Message);
            }
        }
    }
}
