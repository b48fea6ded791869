/*
 * Registers a short armor timer with LoaderArmorCoordinator each time BaseSwingChargedFist.OnEnter
 * runs, so the punches share the coordinator's single ArmorBoost. Init binds Enabled and Duration,
 * and Patch hooks a Harmony postfix onto that OnEnter. The postfix reads the state's characterBody
 * through a cached reflected property and passes the configured duration to ApplyFist. Whether the
 * buff is added or removed is left to the coordinator, so this class never touches buffs. Failures
 * are logged once and otherwise ignored.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Loader;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工的两个 Shift 出拳技能（充能铁手套 / 雷电铁手套）出拳时给自己挂原版
    /// ArmorBoost（+200 护甲），持续时间可配置（Duration，默认 0.8 秒）。
    ///
    /// 机制：挂在 BaseSwingChargedFist.OnEnter 后缀；只把意图登记到
    /// LoaderArmorCoordinator，实际挂载/清除由协调器统一负责。
    /// </summary>
    internal static class LoaderFistArmorBuff
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;

        // EntityState.characterBody 属性句柄（首次使用时取）。
        private static PropertyInfo _characterBodyProperty;

        /// <summary>
        /// Each flag allows one log line, so per-punch problems cannot flood the log.
        /// </summary>
        private static bool _bodyMissingWarned;
        private static bool _appliedLogged;
        private static bool _failedLogged;
        /// <summary>
        /// Counts punches that reached the coordinator.
        /// </summary>
        private static int _applyCount;

        /// <summary>配置入口（LoaderModule.Init 调用一次）。</summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // Bound before Patch; the postfix reads the value at every punch, not just once.
            _enabled = config.Bind(
                "辅助技能.铁手套护甲", "Enabled", true,
                "两个 Shift 技能（充能铁手套 / 雷电铁手套）出拳时是否给自己挂 0.8 秒的 +200 护甲。");
            // The duration only moves the coordinator's FistUntil deadline; the armor amount comes
            // from the buff itself.
            _duration = config.Bind(
                "辅助技能.铁手套护甲", "Duration", 0.8f,
                "护甲 buff 的持续时间（秒）。0.8 = 覆盖一次出拳的冲撞过程并多留一点余量。\n"
                + "buff 本身固定 +200 护甲（原版 ArmorBoost），想改档位要换 buff，改不了数值。");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(BaseSwingChargedFist), "OnEnter");
                if (target == null)
                {
                    // Setting _failedLogged here also silences the postfix's one-time warning,
                    // though the postfix cannot run without this patch.
                    _failedLogged = true;
                    Log(LogLevel.Error,
                        "铁手套护甲：找不到 BaseSwingChargedFist.OnEnter()。");
                    return;
                }

                // AccessTools.Method also finds non-public methods, so the private postfix can be
                // resolved by name.
                MethodInfo post = AccessTools.Method(
                    typeof(LoaderFistArmorBuff), nameof(OnEnterPostfix));
                harmony.Patch(target, postfix: new HarmonyMethod(post));
                Log(LogLevel.Info,
                    "补丁已挂载：EntityStates.Loader.BaseSwingChargedFist.OnEnter() <- LoaderFistArmorBuff.OnEnterPostfix()（两个铁手套出拳时挂 +200 护甲）");
            }
            catch (Exception e)
            {
                _failedLogged = true;
                Log(LogLevel.Error,
                    "铁手套护甲：挂载 OnEnter 后缀补丁失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>横幅一行摘要：显示两个铁手套护甲是开还是关、数值多少。</summary>
        internal static string Summary()
        {
            // Shows the clamped duration, e.g. a configured -1 appears as "0s".
            return Enabled
                ? " [铁手套出拳护甲:+200 / " + Duration().ToString("0.##") + "s]"
                : " [铁手套出拳护甲:关]";
        }

        private static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Duration()
        {
            // Negative values clamp to 0, which the postfix treats as "do nothing"; an unbound
            // entry gives 0.8.
            return _duration == null ? 0.8f : Math.Max(0f, _duration.Value);
        }

        /// <summary>
        /// 由 Harmony 在 BaseSwingChargedFist.OnEnter() 返回后调用（Postfix）。
        /// 把出拳护甲（持续时间读配置）登记到协调器。
        /// </summary>
        private static void OnEnterPostfix(BaseSwingChargedFist __instance)
        {
            // Enabled is read at every punch, so switching it off mid-session stops new
            // registrations, while an already-running timer simply expires.
            if (!Enabled)
            {
                return;
            }
            if (__instance == null)
            {
                return;
            }
            float duration = Duration();
            // Example: a configured 0 or -2 becomes 0 and returns here, so no armor is registered.
            if (duration <= 0f)
            {
                return;
            }

            try
            {
                // The body is read through reflection on the base EntityState property, so it
                // works for any subclass of the punch state.
                CharacterBody body = GetCharacterBody(__instance);
                if (body == null)
                {
                    if (!_bodyMissingWarned)
                    {
                        _bodyMissingWarned = true;
                        Log(LogLevel.Warning,
                            "铁手套护甲：拿不到 CharacterBody，护甲未给予（请把这条日志发给我）。");
                    }
                    return;
                }

                // 只登记意图，真正的挂载/清除统一交给 LoaderArmorCoordinator。
                LoaderArmorCoordinator.ApplyFist(body, duration);

                // Only reached after ApplyFist returned without throwing.
                _applyCount++;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info,
                        "两个铁手套出拳护甲已登记到协调器（+200 护甲，" +
                        duration.ToString("0.##") +
                        " 秒）—— 充能铁手套 / 雷电铁手套都生效。");
                }
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning,
                        "铁手套护甲：给予护甲 buff 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>通过反射读状态的 EntityState.characterBody。</summary>
        private static CharacterBody GetCharacterBody(object state)
        {
            // The property is looked up once and cached; if the lookup fails, it is tried again on
            // the next punch.
            if (_characterBodyProperty == null)
            {
                _characterBodyProperty =
                    AccessTools.Property(typeof(EntityState), "characterBody");
                if (_characterBodyProperty == null)
                {
                    return null;
                }
            }
            // A value that is not a CharacterBody becomes null through "as", which leads to the
            // one-time warning in the postfix.
            return _characterBodyProperty.GetValue(state, null) as CharacterBody;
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
