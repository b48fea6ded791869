/*
 * Gives the Loader armor during the Thunderslam special by patching its entity states rather than
 * the skill. Patch attaches OnEnterPostfix to both PreGroundSlam.OnEnter and GroundSlam.OnEnter,
 * and OnExitPostfix to GroundSlam.OnExit. Each postfix reads the state's characterBody through
 * reflection and passes the body to LoaderArmorCoordinator. Entry calls EnterSlam with the
 * fallback duration and exit calls ExitSlam. The buff itself is not applied or removed in this
 * class.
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
    /// 装卸工 · R「雷霆一击」技能期间 +200 护甲。
    ///
    /// 只 patch 两个具体状态，不打基类：
    ///     Loader.PreGroundSlam.OnEnter / Loader.GroundSlam.OnEnter → 进入时向协调器登记护甲
    ///     Loader.GroundSlam.OnExit → 退出时撤掉登记
    ///
    /// 护甲的实际给予和撤销由 LoaderArmorCoordinator 负责；
    /// MaxDuration 是兜底时长，防止状态被打断时护甲永久残留。
    /// </summary>
    internal static class LoaderThunderslamArmor
    {
        private const string Section = "特殊技能.雷霆一击护甲";
        private const float DefaultMaxDuration = 5f; // 兜底时长（秒）

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _maxDuration;
        /// <summary>
        /// Cached after the first successful lookup in GetCharacterBody so reflection runs once.
        /// </summary>
        private static PropertyInfo _characterBodyProperty;

        private static bool _appliedLogged;
        /// <summary>
        /// Shared by both postfixes, so only the first failure of either kind is logged.
        /// </summary>
        private static bool _failedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(Section, "Enabled", true,
                "R「雷霆一击」技能期间是否获得 +200 护甲（原版 ArmorBoost）。");

            _maxDuration = config.Bind(Section, "MaxDuration", DefaultMaxDuration,
                "护甲 buff 的兜底时长（秒）。技能正常结束时会立刻撤掉，\n"
                + "只有状态被打断、没走到 OnExit 时才用得上，防止护甲永久残留。");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                MethodInfo preOnEnter = AccessTools.Method(typeof(PreGroundSlam), "OnEnter");
                MethodInfo grOnEnter = AccessTools.Method(typeof(GroundSlam), "OnEnter");
                MethodInfo grOnExit = AccessTools.Method(typeof(GroundSlam), "OnExit");

                // All three methods must resolve; if any is missing none are patched, so an entry
                // is never registered without its matching exit patch.
                if (preOnEnter == null || grOnEnter == null || grOnExit == null)
                {
                    Log(LogLevel.Error, "雷霆一击护甲：取不到 PreGroundSlam / GroundSlam 的 OnEnter/OnExit。");
                    return;
                }

                // PreGroundSlam and GroundSlam share one postfix, so entry is registered at both
                // stages while only GroundSlam has an exit patch.
                harmony.Patch(preOnEnter, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(LoaderThunderslamArmor), nameof(OnEnterPostfix))));
                harmony.Patch(grOnEnter, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(LoaderThunderslamArmor), nameof(OnEnterPostfix))));
                harmony.Patch(grOnExit, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(LoaderThunderslamArmor), nameof(OnExitPostfix))));

                Log(LogLevel.Info, "补丁已挂载：Loader.PreGroundSlam.OnEnter / Loader.GroundSlam.OnEnter <- 雷霆一击护甲（"
                    + "技能期间 +200 护甲）；Loader.GroundSlam.OnExit <- 撤掉护甲。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "雷霆一击护甲：挂载补丁失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static string Summary()
        {
            return Enabled()
                ? " [雷霆一击:技能期间+200护甲]"
                : " [雷霆一击护甲:关]";
        }

        private static bool Enabled()
        {
            return _enabled == null || _enabled.Value;
        }

        private static float MaxDuration()
        {
            // Clamped to at least 0.2 s, e.g. 0 becomes 0.2; an unbound config uses 5 s.
            return _maxDuration == null ? DefaultMaxDuration : Math.Max(0.2f, _maxDuration.Value);
        }

        // PreGroundSlam 和 GroundSlam 的 OnEnter 都走这里
        private static void OnEnterPostfix(object __instance)
        {
            // The parameter is typed object so one postfix fits both state types. OnExitPostfix
            // has no Enabled check, so ExitSlam runs on each exit whatever the config.
            if (!Enabled() || __instance == null)
            {
                return;
            }

            try
            {
                CharacterBody body = GetCharacterBody(__instance);
                if (body == null)
                {
                    return;
                }

                // MaxDuration is read on every entry, so a config change applies to the next slam.
                LoaderArmorCoordinator.EnterSlam(body, MaxDuration());

                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "雷霆一击护甲已登记到协调器（+200 护甲，" + MaxDuration().ToString("0.##")
                        + " 秒兜底），GroundSlam.OnExit 时清登记。");
                }
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "雷霆一击护甲：给予 buff 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // GroundSlam.OnExit：撤掉雷霆一击的护甲登记
        private static void OnExitPostfix(object __instance)
        {
            if (__instance == null)
            {
                return;
            }

            try
            {
                CharacterBody body = GetCharacterBody(__instance);
                if (body == null)
                {
                    return;
                }

                // 撤销交给协调器处理。
                LoaderArmorCoordinator.ExitSlam(body);
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "雷霆一击护甲：撤销 buff 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // 通过反射读 EntityState.characterBody
        private static CharacterBody GetCharacterBody(object state)
        {
            if (_characterBodyProperty == null)
            {
                _characterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");
            }
            // Gives null when the property is missing or its value is not a CharacterBody, and
            // both postfixes then do nothing.
            return _characterBodyProperty == null ? null : _characterBodyProperty.GetValue(state, null) as CharacterBody;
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
