/*
 * Makes each use of the secondary tazer fire two projectiles by hooking FireTazer.Fire with a
 * Harmony postfix. On the first Fire of a given state instance, the postfix clears the instance's
 * hasFired flag, pushes its delay back by the configured interval and, if needed, stretches its
 * duration, so the same state reaches its fire point again. A per-instance counter stops the
 * second Fire from queuing a third. Every Fire, enabled or not, also records the projectile
 * prefab, which the chain-lightning patch reads through TazerPrefab to recognise tazer
 * projectiles.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Captain.Weapon;
using HarmonyLib;
using UnityEngine;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// M2「能量电镖」一次技能连续射出两枚射弹。
    /// FireTazer.Fire 的 Postfix 在同一个状态实例第一次开火后，把 hasFired 复位并把 delay 推后，
    /// 让状态自己再开一次火；第二次开火不再排队。
    /// 同时记住电镖射弹的 prefab，供闪电链补丁识别电镖。
    /// </summary>
    internal static class CaptainTazerBurst
    {
        /// <summary>电镖射弹在游戏里的对象名，供闪电链补丁做最后兜底（不区分大小写）。</summary>
        internal const string TazerProjectileName = "CaptainTazer";

        // ---- 与插件主类共享的日志源（插件 Awake 里会设好）----
        private static ManualLogSource _log;

        // ---- cfg ----
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Seconds added to the state's delay for the second shot, read through SecondShotDelay,
        /// which clamps negatives to zero.
        /// </summary>
        private static ConfigEntry<float> _secondShotDelay;

        // ---- 运行时状态 ----
        private static GameObject _tazerPrefab;           // 首次 Fire 时记住的电镖 prefab
        /// <summary>
        /// Counts scheduled second shots across all states; it is used only to decide when
        /// FirePostfix logs.
        /// </summary>
        private static int _scheduledCount;               // 累计「排了第二枚」的次数（日志用）
        /// <summary>
        /// Each of these flags keeps one message (the missing-field error, the prefab notice) to a
        /// single log line.
        /// </summary>
        private static bool _missingFieldLogged;
        private static bool _prefabLogged;

        // ---- 反射到的 FireTazer 字段 ----
        private static readonly FieldInfo _hasFiredField = AccessTools.Field(typeof(FireTazer), "hasFired");
        private static readonly FieldInfo _delayField = AccessTools.Field(typeof(FireTazer), "delay");
        private static readonly FieldInfo _durationField = AccessTools.Field(typeof(FireTazer), "duration");
        private static readonly FieldInfo _projectilePrefabField = AccessTools.Field(typeof(FireTazer), "projectilePrefab");

        // ---- 每个 FireTazer 实例的 Fire 次数 ----
        private static readonly ConditionalWeakTable<FireTazer, StrongBox<int>> _fireCounts =
            new ConditionalWeakTable<FireTazer, StrongBox<int>>();
        /// <summary>
        /// The weak table keys the counts by state instance without keeping finished states alive,
        /// and StrongBox lets FirePostfix bump the stored int in place; reusing this delegate
        /// avoids building a new one on each GetValue call.
        /// </summary>
        private static readonly ConditionalWeakTable<FireTazer, StrongBox<int>>.CreateValueCallback _makeCount =
            new ConditionalWeakTable<FireTazer, StrongBox<int>>.CreateValueCallback(MakeCount);

        /// <summary>
        /// Every new state starts at zero fires, and its first Fire raises the count to 1.
        /// </summary>
        private static StrongBox<int> MakeCount(FireTazer state) { return new StrongBox<int>(0); }

        /// <summary>
        /// Null until a Fire has run and found a non-null prefab.
        /// </summary>
        internal static GameObject TazerPrefab { get { return _tazerPrefab; } }

        // =================================================================

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            // False by default in the config, although IsEnabled treats a missing entry (before
            // Init) as on.
            _enabled = config.Bind(
                "Secondary.能量电镖", "Enabled", false,
                "是否让 M2「能量电镖」一次技能连续射出两枚射弹。false = 只射一枚（原版）。");
            _secondShotDelay = config.Bind(
                "Secondary.能量电镖", "SecondShotDelay", 0.1f,
                "第二枚射弹相对第一枚的延迟（秒）。0.1 = 连发间隔 0.1 秒；0 = 几乎同时射出。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return " [M2电镖:原版单发]";
            return " [M2电镖:连发 2 枚，间隔 " + SecondShotDelay().ToString("0.##") + "s]";
        }

        /// <summary>
        /// Returns true when Init has not run yet, so in that case the burst counts as active.
        /// </summary>
        internal static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        private static float SecondShotDelay()
        {
            // Falls back to 0.1 s without a config entry; a negative setting becomes 0, which puts
            // the second shot at the original delay.
            return _secondShotDelay == null ? 0.1f : Math.Max(0f, _secondShotDelay.Value);
        }

        // =================================================================
        //  挂载
        // =================================================================

        internal static void Patch(Harmony harmony)
        {
            // The hook is attached regardless of Enabled, because the postfix also records the
            // prefab that the chain-lightning patch depends on; the burst itself is gated inside
            // FirePostfix.
            MethodInfo fireMethod = AccessTools.Method(typeof(FireTazer), "Fire");
            if (fireMethod == null)
            {
                Log(LogLevel.Error, "M2 电镖补丁失败：取不到 EntityStates.Captain.Weapon.FireTazer.Fire，连发和闪电链都不会生效。");
                return;
            }
            try
            {
                harmony.Patch(fireMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainTazerBurst), "FirePostfix")));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.Captain.Weapon.FireTazer.Fire <- CaptainTazerBurst.FirePostfix（记住电镖 prefab + 排入第二枚）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error,
                    "M2 电镖补丁失败（FireTazer.Fire 没挂上，连发和闪电链都会失效）—— " +
                    ex.GetType().Name + " " + ex.Message);
            }
        }

        // =================================================================
        //  运行时
        // =================================================================

        /// <summary>
        /// FireTazer.Fire 的 Postfix。记住电镖 prefab；同一状态实例第一次开火后，
        /// 复位 hasFired 并把 delay 推后一个间隔，让状态再开一次火（必要时延长 duration）。
        /// </summary>
        public static void FirePostfix(FireTazer __instance)
        {
            try
            {
                if (__instance == null) return;

                // Runs before the Enabled check so the prefab is learned even with the burst
                // turned off.
                LearnPrefab();
                if (!IsEnabled) return;

                // The first Fire on this instance stores 1; the re-fire set up below stores 2 and
                // returns at the next check.
                var box = _fireCounts.GetValue(__instance, _makeCount);
                box.Value += 1;

                // 只有这个状态实例的第一次开火才安排第二枚，第二枚自己的 Fire 不再排队。
                if (box.Value > 1) return;

                if (_hasFiredField == null || _delayField == null)
                {
                    if (!_missingFieldLogged)
                    {
                        _missingFieldLogged = true;
                        Log(LogLevel.Error, "M2 电镖：取不到 FireTazer 的 hasFired / delay 字段，连发不会生效。");
                    }
                    return;
                }

                float interval = SecondShotDelay();
                // Example: a delay of 0.1 s and the default 0.1 s interval give a new delay of 0.2
                // s.
                float newDelay = (float)_delayField.GetValue(__instance) + interval;

                // These two writes are what re-arm the same state for its second shot.
                _hasFiredField.SetValue(__instance, false);
                _delayField.SetValue(__instance, newDelay);

                // Keeps the state from ending before the second shot: with newDelay 0.2, a
                // duration of 0.15 is raised to 0.25, while a duration of 0.3 is left alone.
                if (_durationField != null && (float)_durationField.GetValue(__instance) < newDelay + 0.05f)
                    _durationField.SetValue(__instance, newDelay + 0.05f);

                _scheduledCount++;
                // Logs the first scheduling and then every twentieth one.
                if (_scheduledCount == 1 || (_scheduledCount % 20) == 0)
                {
                    Log(LogLevel.Info,
                        "M2「能量电镖」已排入第二枚射弹（间隔 " + interval.ToString("0.##") +
                        " 秒，累计 " + _scheduledCount + " 次）。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure here does not propagate out of
                // the patched Fire.
                Log(LogLevel.Warning, "M2 电镖：编排第二枚射弹时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }


        // =================================================================
        //  工具
        // =================================================================

        /// <summary>从 FireTazer.projectilePrefab 记下电镖射弹 prefab（闪电链靠这个认电镖）。</summary>
        private static void LearnPrefab()
        {
            try
            {
                // Once a prefab is stored, this returns at once, so the lookup repeats only until
                // it first succeeds.
                if (_tazerPrefab != null || _projectilePrefabField == null) return;
                // A null target reads projectilePrefab as a static field of FireTazer.
                GameObject p = _projectilePrefabField.GetValue(null) as GameObject;
                if (p == null) return;
                _tazerPrefab = p;
                if (!_prefabLogged)
                {
                    _prefabLogged = true;
                    Log(LogLevel.Info, "已记住「能量电镖」的射弹 prefab: " + p.name);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "记住电镖 prefab 时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---- 日志门面（交由主类设好的 _log；未设时静默）----
        internal static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
