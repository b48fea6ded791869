/*
 * Replaces the shot interval of FireSnipeLight with a configured base interval divided by attack
 * speed. A Harmony postfix on GenericBulletBaseState.OnEnter runs after the original method has
 * set its timing fields. For exact FireSnipeLight instances it overwrites baseDuration and
 * duration through FieldInfos that EnsureFields resolves by reflection and caches on first use.
 * Init binds the config and rewrites two old values; the postfix reads the config on each shot.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using HarmonyLib;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// HH44（代号HH44神射手，M2 主炮）的射击间隔。
    ///
    /// 1.5.2 起按用户要求：
    ///   - 原版 H44 每 0.5 秒一发；
    ///   - tweak 默认让它 0.4 秒一发；
    ///   - 「射击间隔」概念没任何变化，只改数值。
    ///
    /// 补丁思路：
    ///   在 GenericBulletBaseState.OnEnter 末尾（Postfix，保证 base.OnEnter() 已经跑完），
    ///   运行时真实类型是 FireSnipeLight 时：
    ///     baseDuration = BaseInterval
    ///     duration     = BaseInterval / attackSpeedStat
    ///   这样攻速叠得住：基础 0.4s、攻速 ×1.5 → 每 0.267 秒一发。
    /// </summary>
    public static class HH44FireRate
    {
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";
        /// <summary>
        /// Fallback interval when the config entry is not bound, and the reference value in log
        /// text.
        /// </summary>
        private const float VanillaBaseInterval = 0.5f;         // 原版基础射击间隔

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseInterval;

        private static ManualLogSource _log;
        private static Type _fireSnipeLightType;              // 首次用到时解析并缓存
        private static bool _typeResolveFailedLogged;
        private static FieldInfo _baseDurationField;          // GenericBulletBaseState.baseDuration
        private static FieldInfo _attackSpeedField;           // GenericBulletBaseState.attackSpeedStat
        private static FieldInfo _durationField;              // GenericBulletBaseState.duration
        private static bool _fieldsResolveFailedLogged;
        private static bool _firstShotLogged;
        /// <summary>
        /// Starts at -999 so that the first throttled message is never suppressed.
        /// </summary>
        private static float _lastLogAt = -999f;

        /// <summary>
        /// Binds the HH44FireRate entries; when the old-value rewrite runs, _log is called
        /// directly, so the logger must already be non-null.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("HH44FireRate", "Enabled", true,
                "是否调整「代号HH44神射手」（替代 M2）那门 H44 的基础射击间隔。\n" +
                "true = 用下面 BaseInterval 作为基础间隔（1.5.2 起默认 0.4 秒一发，原版 0.5 秒一发）；\n" +
                "false = 完全保持原版节奏。");
            _baseInterval = cfg.Bind("HH44FireRate", "BaseInterval", 0.4f,
                "H44 在「没有任何攻击速度加成」时的射击间隔（秒）。\n" +
                "原版 0.5 秒一发。默认 0.4 = 每 0.4 秒一发（比原版快）。\n" +
                "调大 = 削弱（射得慢）；调小 = 加强（射得快）。\n" +
                "⚠️ 注意这里是「间隔秒数」，不是「每秒几发」：数值越大射得越慢。\n" +
                "攻击速度加成照常按比例缩短间隔：间隔 = BaseInterval / attackSpeedStat。\n" +
                "填 0.5 = 与原版一致；填 0 或负数 = 本功能不生效。");
            // 老配置迁移：旧版的 0.385 / 0.33 自动更新为 0.4。
            if (Mathf.Abs(_baseInterval.Value - 0.385f) < 0.0001f
                || Mathf.Abs(_baseInterval.Value - 0.33f) < 0.0001f)
            {
                // Values are matched within 0.0001 because floats read from the config file may
                // not be exact; assigning Value replaces the stored setting.
                float old = _baseInterval.Value;
                _baseInterval.Value = 0.4f;
                _log.LogInfo($"HH44 射速：旧配置 {old:0.###} 秒/发已更新为 0.4 秒/发。");
            }
        }

        /// <summary>是否启用（给日志/调试用）。</summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>写进启动日志的摘要。</summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return " [HH44射速:原版0.5s]";
            float i = _baseInterval == null ? VanillaBaseInterval : _baseInterval.Value;
            return $" [HH44射速:基础{i:0.###}s/发]";
        }

        public static void Patch(Harmony harmony)
        {
            // A failure here is only logged; the postfix is still installed and retries the lookup
            // on each shot.
            _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
            if (_fireSnipeLightType == null)
            {
                Log(LogLevel.Error, "HH44 射速补丁失败：找不到状态类型 EntityStates.Railgunner.Weapon.FireSnipeLight。");
            }

            Type baseStateType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            MethodInfo onEnter = baseStateType == null
                ? null
                : AccessTools.Method(baseStateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "HH44 射速补丁失败：找不到 EntityStates.GenericBulletBaseState.OnEnter。");
                return;
            }

            harmony.Patch(
                original: onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44FireRate), nameof(OnEnterPostfix))));
            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.GenericBulletBaseState.OnEnter <- HH44FireRate.OnEnterPostfix" +
                $"（仅对 {FireSnipeLightTypeName} 生效，重写基础射击间隔）");
        }

        /// <summary>
        /// GenericBulletBaseState.OnEnter 的 Postfix：当运行时真实类型是 FireSnipeLight 时，
        /// 在 base.OnEnter() 跑完之后，把 baseDuration 改成 BaseInterval，duration 改成 BaseInterval / 当前攻速。
        /// </summary>
        public static void OnEnterPostfix(GenericBulletBaseState __instance)
        {
            try
            {
                // Disabled or uninitialized config leaves the original timing in place.
                if (_enabled == null || !_enabled.Value) return;
                if (__instance == null) return;

                float interval = _baseInterval == null ? VanillaBaseInterval : _baseInterval.Value;
                // Zero or a negative interval switches the feature off, which also keeps duration
                // from becoming zero or negative.
                if (interval <= 0f) return;

                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                    if (_fireSnipeLightType == null)
                    {
                        if (!_typeResolveFailedLogged)
                        {
                            _typeResolveFailedLogged = true;
                            Log(LogLevel.Warning, $"HH44 射速未生效：解析不出 {FireSnipeLightTypeName}。");
                        }
                        return;
                    }
                }

                // Only the exact FireSnipeLight type is changed; other bullet states keep their
                // timing.
                if (__instance.GetType() != _fireSnipeLightType) return;
                if (!EnsureFields()) return;

                // The unboxing cast needs the field to hold exactly a float; any other type
                // throws, and the catch below logs it.
                float attackSpeedStat = (float)_attackSpeedField.GetValue(__instance);
                // A non-positive attack speed is treated as 1 to avoid dividing by zero. Example:
                // interval 0.4 with attack speed 1.5 gives 0.267 s; attack speed 0 gives 0.4 s.
                if (attackSpeedStat <= 0f) attackSpeedStat = 1f;

                float originalBaseDuration = (float)_baseDurationField.GetValue(__instance);
                _baseDurationField.SetValue(__instance, interval);

                // duration is computed here from the interval instead of from baseDuration,
                // because the original OnEnter has already derived duration from the old base
                // value.
                float newDuration = interval / attackSpeedStat;
                _durationField.SetValue(__instance, newDuration);

                if (!_firstShotLogged)
                {
                    _firstShotLogged = true;
                    Log(LogLevel.Info,
                        $"HH44 射速已生效：基础间隔 {originalBaseDuration:0.###}s → {interval:0.###}s" +
                        $"（原版 {VanillaBaseInterval:0.###}s）；当前攻速 {attackSpeedStat:0.##} → 实际间隔 {newDuration:0.###}s。");
                }
                else
                {
                    LogThrottled($"HH44 开火：攻速 {attackSpeedStat:0.##} → 间隔 {newDuration:0.###}s");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"HH44 射速改写异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>
        /// Fast path once all three fields are cached; otherwise all three are looked up again on
        /// every call until each is found. Partial results are kept, false is returned, and the
        /// error is logged once.
        /// </summary>
        private static bool EnsureFields()
        {
            if (_baseDurationField != null && _attackSpeedField != null && _durationField != null) return true;

            Type baseStateType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (baseStateType == null) return false;

            _baseDurationField = FindField(baseStateType, "baseDuration");
            _attackSpeedField = FindField(baseStateType, "attackSpeedStat");
            _durationField = FindField(baseStateType, "duration");

            if (_baseDurationField == null || _attackSpeedField == null || _durationField == null)
            {
                if (!_fieldsResolveFailedLogged)
                {
                    _fieldsResolveFailedLogged = true;
                    Log(LogLevel.Error,
                        $"HH44 射速未生效：取不到字段 baseDuration / attackSpeedStat / duration" +
                        $"（baseDuration={(_baseDurationField == null ? "缺失" : "OK")}，" +
                        $"attackSpeedStat={(_attackSpeedField == null ? "缺失" : "OK")}，" +
                        $"duration={(_durationField == null ? "缺失" : "OK")}）。");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks up the base types because GetField with NonPublic does not return private fields
        /// declared on a base class; returns null if no type in the chain declares the name.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            Type current = type;
            while (current != null)
            {
                FieldInfo f = current.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
                current = current.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Allows at most one message every 3 seconds; messages inside that gap are dropped, not
        /// queued.
        /// </summary>
        private static void LogThrottled(string message)
        {
            if (Time.time - _lastLogAt < 3f) return;
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
