/*
 * Uses two Harmony prefixes to adjust the Drifter's TornadoSlam states before their own OnEnter
 * runs. Init binds a master switch, a charge-time multiplier and a no-heavy-bounce switch. Patch
 * then installs each prefix through SafePatch, but only if the master switch and that prefix's own
 * setting allow it. ChargeOnEnterPrefix scales ChargeTornadoSlam.baseDuration, and
 * SlamOnEnterPrefix raises TornadoSlam.bounceMass to 1e9. Both recheck the settings at runtime and
 * share one diagnostic counter and a one-shot warning.
 */
using System;
using System.Reflection;

using BepInEx.Configuration;
using BepInEx.Logging;

using EntityStates.Drifter;
using HarmonyLib;

using UnityEngine;

namespace EvveTor
{
    /// <summary>
    /// SHIFT「暴风猛击」起手与撞击手感调整。
    ///
    /// · 缩短起手蓄力：在 ChargeTornadoSlam.OnEnter 之前把 baseDuration 乘以配置的倍率。
    /// · 不被重型弹开：在 TornadoSlam.OnEnter 之前把 bounceMass 抬到不可达的高度，
    ///   于是没有任何敌人会被算作「重型」。
    ///
    /// 与 DrifterTornadoPull（吸附）分开，各自的配置可独立开关。
    /// </summary>
    internal static class DrifterTornadoSlam
    {
        private const string Section = "Drifter";

        // ── 蓄力配置 ────────────────────────────────────────────────────────────
        private const float DefaultChargeTimeScale = 0.25f;
        private const float NoHeavyBounceMass = 1000000000f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _chargeTimeScale;
        private static ConfigEntry<bool> _noHeavyBounce;

        private static ManualLogSource _log;
        /// <summary>
        /// Shared by both prefixes, so no more than three info lines are logged in total.
        /// </summary>
        private static int _diagCount;
        /// <summary>
        /// Once set, all later warnings from either prefix are dropped.
        /// </summary>
        private static bool _warned;
        private const int DiagnosticCount = 3;

        /// <summary>绑定配置并保留日志源。</summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "TornadoSlamTweakEnabled", true,
                "是否调整漂泊者 SHIFT「暴风猛击」：起手蓄力时间缩短、撞到重型敌人不再被弹开。");
            _chargeTimeScale = config.Bind(Section, "TornadoSlamChargeTimeScale", DefaultChargeTimeScale,
                "SHIFT「暴风猛击」最开始那段蓄力的时长倍率。0.25 = 原版的四分之一。设成 1 或负数 = 保持原版。");
            _noHeavyBounce = config.Bind(Section, "TornadoSlamNoHeavyBounce", true,
                "SHIFT「暴风猛击」撞到重型敌人时不再被弹开（原版是顿帧 + 被反弹回去）。关掉 = 保持原版。");
        }

        /// <summary>加载后补充一行启用状态。</summary>
        internal static string Summary()
        {
            if (!Enabled)
            {
                return "";
            }

            string line = " [暴风猛击:";
            bool any = false;
            // For example, a scale of 0.25 with bounce protection on gives "
            // [暴风猛击:蓄力×0.25,不被重型弹开]". When neither tweak applies, the result is empty.
            if (ChargeTimeScale > 0f && !Mathf.Approximately(ChargeTimeScale, 1f))
            {
                line += "蓄力×" + ChargeTimeScale.ToString("0.##");
                any = true;
            }
            if (NoHeavyBounce)
            {
                line += (any ? "," : "") + "不被重型弹开";
                any = true;
            }
            if (!any)
            {
                return "";
            }
            return line + "]";
        }

        /// <summary>挂载暴风猛击的两个 prefix。</summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Enabled)
            {
                Log(LogLevel.Info, "暴风猛击：按配置保持原版。");
                return;
            }

            // Whether to install is decided once, here. Changing the scale away from 1 at runtime
            // cannot add this prefix later, although changing it to 1 makes an installed prefix
            // return early.
            if (ChargeTimeScale > 0f && !Mathf.Approximately(ChargeTimeScale, 1f))
            {
                SafePatch(harmony, typeof(ChargeTornadoSlam), "OnEnter", "ChargeOnEnterPrefix",
                    "起手蓄力 ×" + ChargeTimeScale.ToString("0.##"));
            }

            if (NoHeavyBounce)
            {
                SafePatch(harmony, typeof(TornadoSlam), "OnEnter", "SlamOnEnterPrefix",
                    "撞重型敌人不弹开");
            }
        }

        // ================================================================== 蓄力缩短 ==================================================================

        /// <summary>
        /// 在原版跑自己的 OnEnter 之前把 baseDuration 缩小；只改这一个字段。
        /// </summary>
        private static void ChargeOnEnterPrefix(ChargeTornadoSlam __instance)
        {
            try
            {
                if (!Enabled || __instance == null)
                {
                    return;
                }

                // Re-read on every entry, so config changes made after patching take effect.
                float scale = ChargeTimeScale;
                if (scale <= 0f || Mathf.Approximately(scale, 1f))
                {
                    return;
                }

                float before = __instance.baseDuration;
                // For example, a baseDuration of 1.2 with the default scale of 0.25 becomes 0.3.
                __instance.baseDuration = before * scale;
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "暴风猛击：起手蓄力 baseDuration " + before.ToString("0.###") + " → "
                        + __instance.baseDuration.ToString("0.###") + "（×" + scale.ToString("0.##") + "）。");
                }
            }
            catch (Exception ex)
            {
                Warn("暴风猛击：改起手蓄力时长异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ================================================================== 不被重型弹开 ==================================================================

        /// <summary>
        /// 在原版跑自己的 OnEnter 之前把 bounceMass 抬到 1e9，
        /// 使没有任何敌人被算作「重型」，撞上去不会被弹开。已达到该值时不再改动。
        /// </summary>
        private static void SlamOnEnterPrefix(TornadoSlam __instance)
        {
            try
            {
                if (!Enabled || __instance == null)
                {
                    return;
                }

                float before = __instance.bounceMass;
                // A value already at or above 1e9 is left unchanged and nothing is logged.
                if (before >= NoHeavyBounceMass)
                {
                    return;
                }

                __instance.bounceMass = NoHeavyBounceMass;
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "暴风猛击：bounceMass " + before.ToString("0.###") + " → " + NoHeavyBounceMass.ToString("0")
                        + "（没有任何敌人算「重型」，撞上去不会被弹开）。");
                }
            }
            catch (Exception ex)
            {
                Warn("暴风猛击：改 bounceMass 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ================================================================== 工具 ==================================================================

        private static void SafePatch(Harmony harmony, Type stateType, string methodName, string patchName, string label)
        {
            // A missing target logs an error and skips only this prefix; the other prefix is still
            // installed. The prefix itself is looked up by its name string.
            MethodInfo targetMethod = AccessTools.Method(stateType, methodName);
            if (targetMethod == null)
            {
                Log(LogLevel.Error, "暴风猛击补丁失败：取不到 " + stateType.Name + "." + methodName + "。");
                return;
            }

            harmony.Patch(targetMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterTornadoSlam), patchName)));
            Log(LogLevel.Info,
                "补丁已挂载：" + stateType.Name + "." + methodName + " <- DrifterTornadoSlam." + patchName + "（" + label + "）");
        }

        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Not clamped: zero, negative values and values near 1 are filtered out by the callers
        /// instead.
        /// </summary>
        private static float ChargeTimeScale { get { return _chargeTimeScale == null ? DefaultChargeTimeScale : _chargeTimeScale.Value; } }
        private static bool NoHeavyBounce { get { return _noHeavyBounce == null || _noHeavyBounce.Value; } }

        private static void Warn(string message)
        {
            // Only the first warning is logged for the life of the class, across both prefixes.
            if (_warned)
            {
                return;
            }
            _warned = true;
            Log(LogLevel.Warning, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
