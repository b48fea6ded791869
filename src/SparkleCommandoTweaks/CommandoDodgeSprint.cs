/*
 * Restores sprinting after DodgeState.OnEnter for a body that was sprinting when the dodge began.
 * A Harmony prefix records isSprinting into __state, which Harmony hands to the postfix of the
 * same call. The postfix sets isSprinting again only if it was on before and is off now.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Commando;
using HarmonyLib;
using RoR2;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 默认 Shift「战术俯冲」（DodgeState）：进入时不再清除冲刺状态。
    /// </summary>
    internal static class CommandoDodgeSprint
    {
        private const string Section = "Utility.战术俯冲";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static bool _logged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "KeepSprint", true,
                "「战术俯冲」不再清除冲刺状态（俯冲前在冲刺，俯冲后仍在冲刺）。");
        }

        /// <summary>
        /// The hooks are installed whatever the config says; the KeepSprint value is checked on
        /// every call in the postfix.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            var onEnter = AccessTools.Method(typeof(DodgeState), "OnEnter");
            if (onEnter == null)
            {
                _log.LogError("找不到 DodgeState.OnEnter，「战术俯冲」保留冲刺未生效。");
                return;
            }
            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CommandoDodgeSprint), nameof(OnEnterPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoDodgeSprint), nameof(OnEnterPostfix))));
            _log.LogInfo("补丁已挂载：DodgeState.OnEnter <- CommandoDodgeSprint（俯冲内不再清除冲刺）");
        }

        /// <summary>Remembers whether the body was sprinting before OnEnter clears it.</summary>
        public static void OnEnterPrefix(DodgeState __instance, out bool __state)
        {
            // Defaults to false, so a failure while reading the body makes the postfix do nothing.
            __state = false;
            try
            {
                CharacterBody body = __instance != null ? __instance.characterBody : null;
                __state = body != null && body.isSprinting;
            }
            catch (Exception ex)
            {
                _log.LogWarning("「战术俯冲」保留冲刺异常: " + ex.Message);
            }
        }

        public static void OnEnterPostfix(DodgeState __instance, bool __state)
        {
            try
            {
                // A body that was not sprinting before the dodge is left as it is.
                if (!_enabled.Value || !__state || __instance == null)
                {
                    return;
                }
                CharacterBody body = __instance.characterBody;
                // Nothing is written when the body is still sprinting.
                if (body == null || body.isSprinting)
                {
                    return;
                }
                body.isSprinting = true;
                // Logs only the first restore.
                if (!_logged)
                {
                    _logged = true;
                    _log.LogInfo("「战术俯冲」保留冲刺已生效：" + body.name + " 俯冲后仍在冲刺。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("「战术俯冲」保留冲刺异常: " + ex.Message);
            }
        }
    }
}
