/*
 * Applies two configurable changes to the kinetic surge: a different damage growth factor for the
 * explosion, and a short invincibility when the shield turns off. Init binds three config entries
 * and must run before Summary or Patch, which read them; when Enabled is false, Patch attaches
 * nothing. For the explosion, ExplodePrefix overwrites the static damageGrowth field of
 * KineticChargeExplode before FixedUpdate runs, and ExplodePostfix writes the saved value back;
 * thread-static fields carry the saved value between them. For the shield, a postfix on
 * SetKineticChargeShieldEnabled tracks each controller's previous state in a weak table. On a
 * server-side true-to-false change, it adds HiddenInvincibility for the configured seconds.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RenroVia
{
    /// <summary>
    /// 浪涌防护两个改动：
    /// 1. 护盾/屏障转爆炸伤害倍率：KineticChargeExplode.FixedUpdate 结算爆炸伤害用静态字段 damageGrowth，
    ///    Prefix 把字段临时换成配置倍率（默认 2 = 200%）、Postfix 原值还原；
    ///    用线程本地“已改”标记保证只在本次覆盖、且顺利还原。
    /// 2. 护盾结束无敌：EnforcerSurvivorController.SetKineticChargeShieldEnabled 从启用转关闭时
    ///    给一段无敌（HiddenInvincibility），时长可配置（默认 0.5 秒）。
    /// </summary>
    internal static class EnforcerKineticSurgeTweaks
    {
        /// <summary>
        /// A static field shared by every KineticChargeExplode instance, so the prefix's write
        /// applies to anything reading it until the postfix restores it.
        /// </summary>
        private static readonly FieldInfo GrowthField =
            AccessTools.Field(AccessTools.TypeByName("EntityStates.Enforcer.KineticChargeExplode"), "damageGrowth");

        private static readonly FieldInfo BodyField =
            AccessTools.Field(typeof(EnforcerSurvivorController), "characterBody");

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damageGrowth;
        private static ConfigEntry<float> _invincibilityDuration;

        /// <summary>
        /// Per-thread slot that carries the original value from ExplodePrefix to ExplodePostfix of
        /// the same FixedUpdate call.
        /// </summary>
        [ThreadStatic] private static float _savedGrowth;
        [ThreadStatic] private static bool _hasSavedGrowth;
        /// <summary>
        /// Not thread-static: the first override is logged once for the whole process.
        /// </summary>
        private static bool _growthLogged;

        /// <summary>
        /// Weak keys let an entry go away with its controller; the table is locked while an entry
        /// is read and updated.
        /// </summary>
        private static readonly ConditionalWeakTable<EnforcerSurvivorController, ShieldState> ShieldStates =
            new ConditionalWeakTable<EnforcerSurvivorController, ShieldState>();
        /// <summary>
        /// Starts far in the past, so the first throttle check always passes.
        /// </summary>
        private static float _lastLogTime = -999f;
        /// <summary>
        /// Total grants since load; the first grant is always logged.
        /// </summary>
        private static int _invincibilityCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("执行者.浪涌防护", "Enabled", true,
                "是否启用浪涌防护的这两个改动（护盾/屏障转爆炸伤害倍率、护盾结束无敌）。");
            _damageGrowth = config.Bind("执行者.浪涌防护", "DamageGrowth", 2f,
                "护盾/屏障转化为结束时爆炸伤害的倍率。原版 1（100%），默认 2（200%）。");
            // A value of zero or less makes the postfix return before it records any state.
            _invincibilityDuration = config.Bind("执行者.浪涌防护", "InvincibilityDuration", 0.5f,
                "护盾关闭后立刻获得的无敌时长（秒）。原版 0；默认 0.5。0 = 关闭无敌。");
        }

        internal static string Summary()
        {
            // Dereferences the config entries, so calling Summary before Init throws.
            if (!_enabled.Value)
            {
                return " [浪涌防护:已禁用]";
            }

            return " [浪涌防护:护盾/屏障→爆炸伤害×" + _damageGrowth.Value.ToString("0.#")
                + "] [浪涌防护:护盾结束后无敌" + _invincibilityDuration.Value.ToString("0.##") + "s]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!_enabled.Value)
            {
                Log(LogLevel.Info, "浪涌防护改动已在配置中关闭，不挂补丁。");
                return;
            }

            // 1) 护盾/屏障转爆炸伤害倍率
            Type stateType = AccessTools.TypeByName("EntityStates.Enforcer.KineticChargeExplode");
            MethodInfo explodeTarget = stateType != null ? AccessTools.Method(stateType, "FixedUpdate") : null;
            // The two patches are independent: when this one cannot be resolved, the error is
            // logged and the shield patch is still attempted.
            if (GrowthField == null || explodeTarget == null)
            {
                Log(LogLevel.Error, "浪涌防护倍率补丁失败：取不到 KineticChargeExplode.FixedUpdate / damageGrowth。");
            }
            else
            {
                harmony.Patch(explodeTarget,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerKineticSurgeTweaks), "ExplodePrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerKineticSurgeTweaks), "ExplodePostfix")));
                Log(LogLevel.Info, "补丁已挂载：KineticChargeExplode.FixedUpdate <- 护盾/屏障→爆炸伤害 "
                    + _damageGrowth.Value.ToString("0.#") + " 倍（原版 1 倍）。");
            }

            // 2) 护盾结束无敌
            MethodInfo disableTarget = AccessTools.Method(
                typeof(EnforcerSurvivorController), "SetKineticChargeShieldEnabled");
            if (BodyField == null || disableTarget == null)
            {
                Log(LogLevel.Error, "浪涌护盾结束无敌补丁失败：取不到 SetKineticChargeShieldEnabled / characterBody。");
                return;
            }

            harmony.Patch(disableTarget, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(EnforcerKineticSurgeTweaks), "SetKineticChargeShieldEnabledPostfix")));
            Log(LogLevel.Info, "补丁已挂载：EnforcerSurvivorController.SetKineticChargeShieldEnabled <- 护盾关闭后无敌 "
                + _invincibilityDuration.Value.ToString("0.##") + " 秒。");
        }

        /// <summary>Prefix：把 damageGrowth 临时换成配置倍率（与当前值相同时什么都不做，不留标记）。</summary>
        private static void ExplodePrefix()
        {
            // Reset first so the postfix never restores a value saved by an earlier call that this
            // call did not change.
            _hasSavedGrowth = false;
            try
            {
                float original = (float)GrowthField.GetValue(null);
                float wanted = _damageGrowth.Value;
                // Example: with config 1 and a field value of 1, neither the field nor the flag
                // changes, so the postfix does nothing.
                if (Math.Abs(original - wanted) < 0.00001f)
                {
                    return;
                }

                // Saved before the write; with an original of 1 and a config of 2, FixedUpdate
                // runs with 2 and the postfix writes 1 back.
                _savedGrowth = original;
                _hasSavedGrowth = true;
                GrowthField.SetValue(null, wanted);

                if (!_growthLogged)
                {
                    _growthLogged = true;
                    Log(LogLevel.Info, "浪涌防护爆炸：护盾/屏障→伤害倍率 " + original.ToString("0.##")
                        + " → " + wanted.ToString("0.##") + "（ExplodePrefix/Postfix 逐次还原）。");
                }
            }
            catch (Exception e)
            {
                // If the read or the write throws, the flag may stay false and the field keeps
                // whatever value it has.
                Log(LogLevel.Warning, "浪涌防护倍率前置异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>Postfix：原值还原。</summary>
        private static void ExplodePostfix()
        {
            // Nothing was overwritten in this call's prefix.
            if (!_hasSavedGrowth)
            {
                return;
            }

            try
            {
                GrowthField.SetValue(null, _savedGrowth);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "浪涌防护倍率还原异常：" + e.GetType().Name + " " + e.Message);
            }

            // Cleared so the next call on this thread starts with no saved value.
            _savedGrowth = 0f;
            _hasSavedGrowth = false;
        }

        /// <summary>Postfix：护盾从启用转关闭时给"无敌"（HiddenInvincibility）。</summary>
        private static void SetKineticChargeShieldEnabledPostfix(EnforcerSurvivorController __instance, bool isEnabled)
        {
            try
            {
                // The duration check also skips state tracking, so no transitions are recorded
                // while the invincibility is set to zero.
                if (__instance == null || _invincibilityDuration.Value <= 0f)
                {
                    return;
                }

                ShieldState state;
                // The lock makes reading and updating WasEnabled one step, so two calls for the
                // same controller cannot both see the enabled state.
                lock (ShieldStates)
                {
                    if (!ShieldStates.TryGetValue(__instance, out state))
                    {
                        state = new ShieldState();
                        ShieldStates.Add(__instance, state);
                    }

                    // Sequence true, false, false grants once: the first false sees previous true,
                    // and the second sees previous false. A new controller starts with WasEnabled
                    // false, so its first false grants nothing.
                    bool previous = state.WasEnabled;
                    state.WasEnabled = isEnabled;

                    // 只认“启用 → 关闭”那一次；重复 false 或新会话起始 false 都不给无敌。
                    if (isEnabled || !previous)
                    {
                        return;
                    }
                }

                // State is tracked on clients too, but the buff is added only on the server.
                if (!NetworkServer.active)
                {
                    return;
                }

                CharacterBody body = BodyField.GetValue(__instance) as CharacterBody;
                BuffDef invincibility = RoR2Content.Buffs.HiddenInvincibility;
                if (body == null || invincibility == null)
                {
                    return;
                }

                // With the default config this is 0.5 seconds of HiddenInvincibility per
                // true-to-false change.
                body.AddTimedBuff(invincibility, _invincibilityDuration.Value);
                _invincibilityCount++;

                float now = Time.unscaledTime;
                // Throttled log: the first grant, then at most one line per 3 unscaled seconds;
                // grants in between are counted but not logged.
                if (_invincibilityCount == 1 || now - _lastLogTime >= 3f)
                {
                    _lastLogTime = now;
                    Log(LogLevel.Info, "浪涌防护：护盾结束后给予无敌 "
                        + _invincibilityDuration.Value.ToString("0.##") + " 秒（累计 "
                        + _invincibilityCount + " 次，" + body.gameObject.name + "）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "浪涌护盾结束无敌异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// Per-controller record; WasEnabled stays false until an enabled call is seen.
        /// </summary>
        private sealed class ShieldState
        {
            public bool WasEnabled;
        }
    }
}
