/*
 * Shortens the firing interval of the FireSnipeLight state by giving it more benefit from attack
 * speed; it is off by default. Patch resolves the state type by name and attaches a postfix to
 * GenericBulletBaseState.OnEnter. That postfix runs for every state derived from the base, so it
 * filters to exact FireSnipeLight instances itself. It reads attackSpeedStat and writes duration
 * through FieldInfo handles cached by EnsureFields, setting duration to baseDuration divided by an
 * effective attack speed chosen by ScaleBonusOnly. Failed type and field lookups are retried on
 * later shots, with each failure logged once.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 让「HH44」（EntityStates.Railgunner.Weapon.FireSnipeLight）在攻击速度上获得额外收益。
    /// 默认关闭（Enabled = false），改 true 恢复此逻辑。
    ///
    /// 做法：给 EntityStates.GenericBulletBaseState.OnEnter 挂 Postfix，只对类型正好是 FireSnipeLight 的实例生效，
    /// 按有效攻速重写 duration：
    ///     duration = baseDuration / 有效攻速
    ///   · ScaleBonusOnly = true：有效攻速 = 1 + 倍率 × (attackSpeedStat − 1)（攻速不超过 1 时与原版一致）；
    ///   · ScaleBonusOnly = false：有效攻速 = attackSpeedStat × 倍率。
    /// attackSpeedStat / duration 两个字段走反射读写。
    /// </summary>
    public static class HH44AttackSpeed
    {
        // ---------- 类型名 ----------
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";

        // ---------- 开关 ----------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<bool> _scaleBonusOnly;

        private static ManualLogSource _log;

        // 运行期反射拿到的类型与字段句柄（缓存一次即可）
        private static Type _fireSnipeLightType;
        private static bool _typeResolveFailedLogged;
        private static FieldInfo _attackSpeedField;     // attackSpeedStat
        private static FieldInfo _durationField;        // duration
        /// <summary>
        /// Keeps the missing-field error to a single log line, although the lookup itself is
        /// retried on every shot.
        /// </summary>
        private static bool _fieldsResolveFailedLogged;
        private static bool _firstShotLogged;

        /// <summary>
        /// Binds entries under the HH44 section; Enabled defaults to false, so no shot is changed
        /// until it is turned on.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "HH44", "Enabled", false,
                "【已移除的特性】是否让 HH44 从攻击速度上获得额外收益。\n" +
                "v1.28.0 起默认 false：这条「额外攻速收益」已经不要了，HH44 的新特性改成\n" +
                "「暴击时最终伤害 ×1.5」（见配置段 [HH44Crit]，与 Supercharge 一样）。\n" +
                "改回 true 可以恢复旧的攻速增强。"
            );
            _multiplier = cfg.Bind(
                "HH44", "AttackSpeedMultiplier", 1.5f,
                "HH44 从攻击速度「加成部分」上获得的额外倍率。\n" +
                "有效攻速 = 1 + 倍率 × (attackSpeedStat − 1)：\n" +
                "  基础间隔 0.5 秒；+100% 攻速时有效攻速 1 + 1.5×1 = 2.5，间隔 0.2 秒（原版 0.25 秒）；\n" +
                "  +200% 攻速时有效攻速 4，间隔 0.125 秒（原版 0.167 秒）；0 攻速加成时与原版一致。"
            );
            _scaleBonusOnly = cfg.Bind(
                "HH44", "ScaleBonusOnly", true,
                "true = 只放大「攻速加成部分」：有效攻速 = 1 + 倍率 × (attackSpeedStat − 1)\n" +
                "（+100% 攻速时有效攻速 2.5，间隔 0.2 秒；0 攻速加成时与原版一致）。\n" +
                "false = 直接把 attackSpeedStat 整体乘倍率（间隔恒为原版的 1 / 倍率，\n" +
                "  +100% 攻速时间隔 0.167 秒，但 0 攻速加成时也比原版快 50%）。"
            );
        }

        /// <summary>
        /// Treats an unbound entry as enabled, while the postfix and Summary treat it as off.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [HH44:原版未改动]";
            }
            // Uses the same 1.5 fallback as the postfix when the entry is unbound.
            float m = _multiplier == null ? 1.5f : _multiplier.Value;
            bool bonusOnly = _scaleBonusOnly != null && _scaleBonusOnly.Value;
            return " [HH44:攻速收益×" + m.ToString("0.##") + (bonusOnly ? "（仅加成部分）" : "（整体）") + "]";
        }

        public static void Patch(Harmony harmony)
        {
            // 目标类型按名字解析
            _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);

            if (_fireSnipeLightType == null)
            {
                Log(LogLevel.Error, "HH44 补丁失败：找不到状态类型 " + FireSnipeLightTypeName + "。");
            }

            // 挂在 EntityStates.GenericBulletBaseState.OnEnter 上
            System.Type genericType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            // A null type gives a null target, so both lookup failures share one error path.
            MethodInfo target = genericType == null ? null : AccessTools.Method(genericType, "OnEnter", null, null);
            if (target == null)
            {
                Log(LogLevel.Error, "HH44 补丁失败：找不到 " + GenericBulletBaseStateTypeName + ".OnEnter。");
                return;
            }

            harmony.Patch(
                target,
                postfix: new HarmonyMethod(typeof(HH44AttackSpeed).GetMethod("OnEnterPostfix"))
            );
            Log(LogLevel.Info,
                "补丁已挂载："
                + GenericBulletBaseStateTypeName + ".OnEnter <- OnEnterPostfix"
                + "（仅对 " + FireSnipeLightTypeName + " 生效，重写 duration）");
        }

        /// <summary>
        /// ★ GenericBulletBaseState.OnEnter 的 Postfix：实例类型正好是 FireSnipeLight 时，按有效攻速重写 duration。
        /// </summary>
        public static void OnEnterPostfix(EntityStates.GenericBulletBaseState __instance)
        {
            try
            {
                // Disabled, unbound or null instance: the duration computed by OnEnter is left as
                // is.
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }

                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                    if (_fireSnipeLightType == null)
                    {
                        if (!_typeResolveFailedLogged)
                        {
                            _typeResolveFailedLogged = true;
                            Log(LogLevel.Warning, "HH44 未生效：解析不出 " + FireSnipeLightTypeName + "。");
                        }
                        return;
                    }
                }

                // 只改 FireSnipeLight 实例（类型完全相等）
                if (__instance.GetType() != _fireSnipeLightType)
                {
                    return;
                }

                float multiplier = _multiplier == null ? 1.5f : _multiplier.Value;
                // A zero or negative multiplier leaves the shot unchanged.
                if (multiplier <= 0f)
                {
                    return;
                }

                if (!EnsureFields())
                {
                    return;
                }

                // baseDuration is read directly; attackSpeedStat and duration go through the
                // cached FieldInfo handles.
                float baseDuration = __instance.baseDuration;
                float attackSpeed = (float)_attackSpeedField.GetValue(__instance);
                // A nonpositive attack speed is treated as 1, which also keeps vanillaDuration
                // finite.
                if (attackSpeed <= 0f)
                {
                    attackSpeed = 1f;
                }

                bool bonusOnly = _scaleBonusOnly != null && _scaleBonusOnly.Value;
                float effectiveSpeed;
                if (bonusOnly)
                {
                    // Only the part above 1 is scaled. Example: attackSpeedStat 2 with multiplier
                    // 1.5 gives 1 + 1.5 × 1 = 2.5. At or below 1 the stat passes through
                    // unchanged, so an unbuffed shot matches vanilla. A multiplier under 1 slows
                    // buffed shots: 3 with 0.5 gives 2.
                    effectiveSpeed = attackSpeed > 1f ? 1f + multiplier * (attackSpeed - 1f) : attackSpeed;
                }
                else
                {
                    // Scales the whole stat: attackSpeedStat 1 with multiplier 1.5 gives 1.5, so
                    // even unbuffed shots are faster.
                    effectiveSpeed = attackSpeed * multiplier;
                }
                // The 0.01 floor limits the duration to at most 100 times baseDuration.
                if (effectiveSpeed < 0.01f)
                {
                    effectiveSpeed = 0.01f;
                }

                // Used only for logging. Example: baseDuration 0.5 and attack speed 2 give 0.25
                // here, while effective speed 2.5 gives 0.2 below.
                float vanillaDuration = baseDuration / attackSpeed;
                float newDuration = baseDuration / effectiveSpeed;
                // The postfix runs after OnEnter, so this overwrites the duration the base state
                // stored.
                _durationField.SetValue(__instance, newDuration);

                if (!_firstShotLogged)
                {
                    _firstShotLogged = true;
                    Log(LogLevel.Info,
                        "HH44 攻速改写已生效：基础间隔 " + baseDuration.ToString("0.###")
                        + "s / 攻速 " + attackSpeed.ToString("0.##")
                        + " → 原版 " + vanillaDuration.ToString("0.###") + "s → 实际 " + newDuration.ToString("0.###") + "s"
                        + (bonusOnly ? "（仅放大加成部分）" : "（整体×" + multiplier.ToString("0.##") + "）") + "。");
                }
                else
                {
                    // Later shots are logged at most once every three seconds.
                    LogThrottled("HH44 开火：攻速 " + attackSpeed.ToString("0.##") + " → 间隔 "
                        + newDuration.ToString("0.###") + "s（原版 " + vanillaDuration.ToString("0.###") + "s）");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "HH44 攻速改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Caches both handles once found; if either is missing, both are looked up again on the
        /// next shot, and the error is logged only the first time.
        /// </summary>
        private static bool EnsureFields()
        {
            if (_attackSpeedField != null && _durationField != null)
            {
                return true;
            }

            // The lookup starts at GenericBulletBaseState and FindField walks up from there.
            Type genericType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (genericType == null)
            {
                return false;
            }

            _attackSpeedField = FindField(genericType, "attackSpeedStat");
            _durationField = FindField(genericType, "duration");
            if (_attackSpeedField == null || _durationField == null)
            {
                if (!_fieldsResolveFailedLogged)
                {
                    _fieldsResolveFailedLogged = true;
                    Log(LogLevel.Error,
                        "HH44 未生效：取不到字段 attackSpeedStat / duration"
                        + "（attackSpeedStat=" + (_attackSpeedField == null ? "缺失" : "OK")
                        + "，duration=" + (_durationField == null ? "缺失" : "OK") + "）。");
                }
                return false;
            }
            return true;
        }

        /// <summary>沿继承链向上找字段。</summary>
        private static FieldInfo FindField(Type type, string name)
        {
            // Type.GetField does not return private fields declared on base types, so each level
            // is searched in turn; the first match wins, and null is returned once the chain ends.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static float _lastLogAt = -999f;
        private static void LogThrottled(string message)
        {
            // Gate of three seconds of Time.time; _lastLogAt starts at -999, so the first call
            // always logs.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
