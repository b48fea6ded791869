/*
 * Patches two of the Captain's supply-drop beacon states through Harmony. A prefix on the shock
 * zone's FixedUpdate pins its static shock frequency to one pulse every two seconds. A postfix on
 * the hacking state's OnEnter multiplies its energy component's charge rate by four. Both hooks
 * work through reflection handles that are resolved once when the class loads, and they act only
 * while NetworkServer is active. Patch checks each handle and installs each hook on its own, so
 * one missing member leaves the other hook in place. Init only supplies the logger, and one-shot
 * flags keep each runtime message to a single line.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates.CaptainSupplyDrop;
using HarmonyLib;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 船长信标（军需空投）两处改动：
    //
    //   1) 「震荡」每 2 秒造成一次。
    //      在 ShockZoneMainState.FixedUpdate 之前（Prefix）把静态字段 `shockFrequency`
    //      写成 1 / ShockInterval（即 0.5 次/秒）。
    //
    //   2) 「信标破解」4 倍速度。
    //      HackingInProgressState.OnEnter 之后（Postfix），把 energyComponent 的
    //      `normalizedChargeRate` 乘 4。
    internal static class CaptainBeaconTweaks
    {
        /// <summary>震荡伤害的结算间隔（秒）。</summary>
        private const float ShockInterval = 2f;

        /// <summary>破解速度倍率。</summary>
        private const float HackingSpeedMultiplier = 4f;

        /// <summary>
        /// Stays null until Init runs; Log quietly drops messages while it is null.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Static one-shot flags, so each runtime message is written at most once for the lifetime
        /// of the loaded class, not once per beacon.
        /// </summary>
        private static bool _shockLogged;
        private static bool _hackLogged;
        private static bool _errorLogged;

        // 静态字段，读写时实例传 null。
        private static readonly FieldInfo ShockFrequencyField =
            AccessTools.Field(typeof(ShockZoneMainState), "shockFrequency");

        /// <summary>
        /// This is an instance field, unlike shockFrequency, so the postfix reads it from the
        /// hacking state that was just entered.
        /// </summary>
        private static readonly FieldInfo EnergyComponentField =
            AccessTools.Field(typeof(HackingInProgressState), "energyComponent");

        /// <summary>
        /// Only stores the logger; calling Patch without Init still installs the hooks but writes
        /// no log lines.
        /// </summary>
        internal static void Init(ManualLogSource log) => _log = log;

        /// <summary>
        /// Builds a fixed tag from the two constants, for example " [信标震荡:间隔2s] [信标破解:速度×4]".
        /// </summary>
        internal static string Summary() =>
            $" [信标震荡:间隔{ShockInterval}s] [信标破解:速度×{HackingSpeedMultiplier}]";

        internal static void Patch(Harmony harmony)
        {
            // AccessTools returns null rather than throwing when a member is missing, so each
            // lookup is checked before use.
            var fixedUpdate = AccessTools.Method(typeof(ShockZoneMainState), "FixedUpdate");
            var doEnter     = AccessTools.Method(typeof(HackingInProgressState), "OnEnter");

            // The shock branch is an if/else chain with no return, so a failure here still lets
            // the hacking hook below be installed.
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "信标震荡补丁失败：取不到 ShockZoneMainState.FixedUpdate。");
            }
            else if (ShockFrequencyField == null)
            {
                Log(LogLevel.Error, "信标震荡补丁失败：取不到 ShockZoneMainState.shockFrequency。");
            }
            else
            {
                // The prefix runs before every FixedUpdate of every shock zone state.
                harmony.Patch(fixedUpdate,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainBeaconTweaks),
                        nameof(ShockFixedUpdatePrefix))));
                Log(LogLevel.Message,
                    "补丁已挂载：ShockZoneMainState.FixedUpdate <- ShockFixedUpdatePrefix" +
                    $"（震荡间隔 {ShockInterval}s）");
            }

            // The early returns only affect the hacking hook, because the shock hook has already
            // been handled above.
            if (doEnter == null)
            {
                Log(LogLevel.Error, "信标破解补丁失败：取不到 HackingInProgressState.OnEnter。");
                return;
            }

            if (EnergyComponentField == null)
            {
                // 取不到 energyComponent 就改不了充能速率，破解加速不挂
                Log(LogLevel.Error, "信标破解补丁失败：取不到 HackingInProgressState.energyComponent。");
                return;
            }

            // The postfix runs after OnEnter, so its multiplication applies on top of whatever
            // charge rate OnEnter set.
            harmony.Patch(doEnter, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(CaptainBeaconTweaks), nameof(HackingOnEnterPostfix))));
            Log(LogLevel.Message,
                $"补丁已挂载：HackingInProgressState.OnEnter <- HackingOnEnterPostfix（破解速度 ×{HackingSpeedMultiplier}）");
        }

        /// <summary>
        /// 震荡节拍：仅在服务端，每次 FixedUpdate 之前把 shockFrequency 写成 1 / <see cref="ShockInterval"/>。
        /// </summary>
        public static void ShockFixedUpdatePrefix()
        {
            // Clients return here. Rewriting the same static value on every tick gives the same
            // result each time: 1 / 2 s = 0.5 pulses per second.
            if (!NetworkServer.active || ShockFrequencyField == null) return;

            ShockFrequencyField.SetValue(null, 1f / ShockInterval); // 静态字段，永远作用在 null 实例上
            if (!_shockLogged)
            {
                _shockLogged = true;
                Log(LogLevel.Message,
                    $"信标震荡：shockFrequency 已固定为 {1f / ShockInterval:0.###}（间隔 {ShockInterval}s）。");
            }
        }

        /// <summary>
        /// OnEnter 之后，把 EnergyComponent.normalizedChargeRate 再乘 <see cref="HackingSpeedMultiplier"/>。
        /// </summary>
        public static void HackingOnEnterPostfix(HackingInProgressState __instance)
        {
            // Skips clients, a missing instance, or a missing field handle before any reflection
            // work is done.
            if (!NetworkServer.active || __instance == null || EnergyComponentField == null) return;

            try
            {
                // OnEnter may leave the component unset, in which case nothing is scaled.
                var energy = EnergyComponentField.GetValue(__instance);
                if (energy == null) return;

                // Looked up by name on the runtime type on every call, including non-public
                // instance properties.
                var prop = energy.GetType().GetProperty(
                    "normalizedChargeRate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Needs both a getter and a setter because the value is read, scaled and written
                // back.
                if (prop == null || !prop.CanRead || !prop.CanWrite) return;

                var boxedRate = prop.GetValue(energy, null);
                if (boxedRate == null) return;

                // Convert.ToSingle accepts any boxed numeric type. For example, a rate of 0.05
                // becomes 0.2.
                float before = Convert.ToSingle(boxedRate);
                float after = before * HackingSpeedMultiplier;

                prop.SetValue(energy, after, null);

                if (!_hackLogged)
                {
                    _hackLogged = true;
                    Log(LogLevel.Message,
                        "信标破解：normalizedChargeRate " +
                        $"{before:0.####} → {after:0.####}（×{HackingSpeedMultiplier}）。");
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed, and the hack
                // continues at its unscaled rate.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log(LogLevel.Warning,
                        "信标破解：放大 chargeRate 时异常（已忽略）—— " +
                        $"{e.GetType().Name} {e.Message}");
                }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Every message in this class goes through this null-checked wrapper.
            if (_log != null) _log.Log(level, message);
        }
    }
}
