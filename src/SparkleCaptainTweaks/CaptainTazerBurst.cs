/*
 * Turns Captain's secondary fire into a two-shot burst and, in the same postfix, remembers the
 * projectile prefab read from FireTazer's static field. The Harmony postfix on FireTazer.Fire
 * counts calls per state instance in a weak table; only after the first call does it clear
 * hasFired, push delay back by the configured gap and stretch duration if needed. Later calls on
 * the same instance pass through untouched. The prefab is learned on every Fire, even when the
 * burst is off.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Captain.Weapon;
using HarmonyLib;
using UnityEngine;
using Math = System.Math;

namespace SparkleCaptainTweaks
{
    // M2「能量电镖」(FireTazer) ×2。
    //
    // 后缀挂 FireTazer.Fire()：顺手记住 projectilePrefab；开关开着时，每个状态实例的第一次 Fire()
    // 之后把 hasFired 复位、delay 加上 SecondShotDelay()，必要时延长 duration，让游戏自己再射一枚。
    internal static class CaptainTazerBurst
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _secondShotDelay;

        internal const string TazerProjectileName = "CaptainTazer";
        private static GameObject _tazerPrefab;
        /// <summary>
        /// Counts scheduled second shots only to throttle the log message.
        /// </summary>
        private static int _scheduledCount;
        private static bool _missingFieldLogged;
        private static bool _prefabLogged;

        // 每个 FireTazer 实例的 Fire() 调用计数。
        private static readonly ConditionalWeakTable<FireTazer, StrongBox<int>> _fireCounts =
            new ConditionalWeakTable<FireTazer, StrongBox<int>>();
        /// <summary>
        /// Cached delegate, so GetValue does not build a new callback on every Fire.
        /// </summary>
        private static readonly ConditionalWeakTable<FireTazer, StrongBox<int>>.CreateValueCallback _makeCount = MakeCount;
        /// <summary>
        /// Starts at 0, so the first Fire on a state brings its count to 1; the weak table lets
        /// entries go with their state instance.
        /// </summary>
        private static StrongBox<int> MakeCount(FireTazer state)
        {
            return new StrongBox<int>(0);
        }

        // 记住的电镖射弹 prefab。
        internal static GameObject TazerPrefab
        {
            get { return _tazerPrefab; }
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // Defaults to false, but IsEnabled reads true if Init never ran.
            _enabled = config.Bind("Secondary.能量电镖", "Enabled", false,
                "是否让 M2「能量电镖」一次技能连续射出两枚射弹。false = 只射一枚（原版，默认）。");
            _secondShotDelay = config.Bind("Secondary.能量电镖", "SecondShotDelay", 0.1f,
                "第二枚射弹相对第一枚的延迟（秒）。0.1 = 连发间隔 0.1 秒；0 = 几乎同时射出。");
        }

        internal static string Summary()
        {
            return IsEnabled
                ? " [M2电镖:连发 2 枚，间隔 " + SecondShotDelay().ToString("0.##") + "s]"
                : " [M2电镖:原版单发]";
        }

        internal static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// Negative settings clamp to 0, e.g. -0.2 gives 0; a missing entry gives 0.1.
        /// </summary>
        private static float SecondShotDelay()
        {
            if (_secondShotDelay == null)
            {
                return 0.1f;
            }

            return Math.Max(0f, _secondShotDelay.Value);
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo fireMethod = AccessTools.Method(typeof(FireTazer), "Fire");
            if (fireMethod == null)
            {
                Log(LogLevel.Error, "M2 电镖补丁失败：取不到 EntityStates.Captain.Weapon.FireTazer.Fire，连发和闪电链都不会生效。");
                return;
            }

            // Patch failures are logged as errors instead of propagating to the caller.
            try
            {
                harmony.Patch(
                    fireMethod,
                    postfix: new HarmonyMethod(typeof(CaptainTazerBurst), "FirePostfix"));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.Captain.Weapon.FireTazer.Fire <- CaptainTazerBurst.FirePostfix（记住电镖 prefab + 排入第二枚）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "M2 电镖补丁失败（FireTazer.Fire 没挂上，连发和闪电链都会失效）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Resolved once; hasFired and delay are required for the burst, while duration is
        /// optional.
        /// </summary>
        private static readonly FieldInfo _hasFiredField = AccessTools.Field(typeof(FireTazer), "hasFired");
        private static readonly FieldInfo _delayField = AccessTools.Field(typeof(FireTazer), "delay");
        private static readonly FieldInfo _durationField = AccessTools.Field(typeof(FireTazer), "duration");
        private static readonly FieldInfo _projectilePrefabField = AccessTools.Field(typeof(FireTazer), "projectilePrefab");

        // 从 FireTazer 的静态 projectilePrefab 字段记住电镖 prefab（只记一次）。
        private static void LearnPrefab()
        {
            try
            {
                // Learned only once; a later change to the static field is not picked up.
                if (_tazerPrefab != null || _projectilePrefabField == null)
                {
                    return;
                }

                // Static field, hence the null target.
                GameObject prefab = _projectilePrefabField.GetValue(null) as GameObject;
                if (prefab == null)
                {
                    return;
                }

                _tazerPrefab = prefab;
                if (!_prefabLogged)
                {
                    _prefabLogged = true;
                    Log(LogLevel.Info, "已记住「能量电镖」的射弹 prefab: " + prefab.name);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "记住电镖 prefab 时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void FirePostfix(FireTazer __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // Runs before the IsEnabled check so the prefab is learned even with the burst
                // off.
                LearnPrefab();
                if (!IsEnabled)
                {
                    return;
                }

                StrongBox<int> counter = _fireCounts.GetValue(__instance, _makeCount);
                counter.Value += 1;
                // Only the first Fire of each instance is re-armed, which limits the burst to two
                // shots.
                if (counter.Value > 1)
                {
                    // 第 2 下及以后完全交给游戏自己的 Fire。
                    return;
                }

                if (_hasFiredField == null || _delayField == null)
                {
                    if (!_missingFieldLogged)
                    {
                        _missingFieldLogged = true;
                        Log(LogLevel.Error, "M2 电镖：取不到 FireTazer 的 hasFired / delay 字段，连发不会生效。");
                    }
                    return;
                }

                float gap = SecondShotDelay();
                // The gap is added to the state's existing delay; e.g. a delay of 0.2 with the
                // default gap gives 0.3.
                float delay = (float)_delayField.GetValue(__instance) + gap;

                // Clearing hasFired re-arms this same state instance for a second Fire.
                _hasFiredField.SetValue(__instance, false);
                _delayField.SetValue(__instance, delay);

                if (_durationField != null)
                {
                    float duration = (float)_durationField.GetValue(__instance);
                    // Keeps duration at least 0.05 s past the new delay; e.g. delay 0.3 and
                    // duration 0.25 become duration 0.35.
                    if (duration < delay + 0.05f)
                    {
                        _durationField.SetValue(__instance, delay + 0.05f);
                    }
                }

                _scheduledCount++;
                // Logs on the first scheduled shot and then on every 20th.
                if (_scheduledCount == 1 || _scheduledCount % 20 == 0)
                {
                    Log(LogLevel.Info,
                        "M2「能量电镖」已排入第二枚射弹（间隔 " + gap.ToString("0.##") + " 秒，累计 " + _scheduledCount + " 次）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "M2 电镖：编排第二枚射弹时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Silent until Init supplies a logger.
        /// </summary>
        internal static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
