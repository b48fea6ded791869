/*
 * Multiplies the final damage of critical hits from the FireSnipeLight shot by a configured
 * factor, using Harmony patches that share static state. FirePrefix runs before
 * GenericBulletBaseState.OnEnter and FireBullet and, only for instances whose exact runtime type
 * is FireSnipeLight, records the owning GameObject, its name and Time.time, and sets a firing
 * flag. FireClearingPostfix clears that flag afterwards. TakeDamagePrefix scales damageInfo.damage
 * when the attacker is the recorded owner, the hit is a crit, and either the flag is still set or
 * the last shot is within the window. Without Init, _enabled stays null and TakeDamagePrefix does
 * nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// HH44（代号HH44神射手，M2 主炮）的暴击伤害：暴击时最终伤害再乘一个倍率（默认 1.5x，与原版
    /// Supercharge 一致）。
    ///
    /// 实现分两层：
    /// ① 开火钩子：在 GenericBulletBaseState.OnEnter / FireBullet 上挂前缀，运行时真实类型是
    ///    FireSnipeLight 时记录施法者 GameObject、名字与开火时间，并标记「正在开火」；后缀清除该标记。
    /// ② 伤害结算：HealthComponent.TakeDamage 前缀里，若正在开火或仍在时间窗口内，且
    ///    DamageInfo.attacker 就是最近一次 HH44 的施法者，暴击时 damageInfo.damage *= multiplier。
    /// </summary>
    public static class HH44CritDamage
    {
        /// <summary>
        /// Compared with the exact runtime type of each bullet state, so subclasses of
        /// FireSnipeLight never match.
        /// </summary>
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";

        /// <summary>
        /// Null until Init binds them; readers fall back to 1.5 for the multiplier and 0.25 seconds
        /// for the window.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<float> _window;

        private static ManualLogSource _log;

        // FireSnipeLight 类型：首次用到时按名字解析并缓存。
        private static Type _fireSnipeLightType;
        private static bool _typeFailedLogged;

        // 最近一次 HH44 开火记录（attacker GameObject + 时间戳）
        private static GameObject _lastFireOwner;
        /// <summary>
        /// Cached as a string so the mismatch warning can print the last shooter without reading
        /// the GameObject again.
        /// </summary>
        private static string _lastFireOwnerName;
        /// <summary>
        /// True between FirePrefix and FireClearingPostfix of a FireSnipeLight call; while it is
        /// set, TakeDamagePrefix skips the time-window check entirely.
        /// </summary>
        private static bool _firing;

        // EntityState.outer 字段（反射取，首次用到时解析并缓存）
        private static FieldInfo _outerField;
        private static bool _outerFieldFailedLogged;

        /// <summary>
        /// Each flag lets its log message appear once; they are static, so they stay set for the
        /// rest of the process.
        /// </summary>
        private static bool _firstFireLogged;
        private static bool _firstCritLogged;
        private static bool _hitLogged;
        private static bool _mismatchLogged;

        /// <summary>
        /// Binds the three entries in the HH44Crit section; the bonus is off by default, so
        /// TakeDamagePrefix only acts once Enabled is set true.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("HH44Crit", "Enabled", false,
                "是否让「代号HH44神射手」拥有 Supercharge（默认 R）那样的特性：" +
                "<b>暴击时最终伤害 ×1.5</b>。\n" +
                "1.5.0 起按用户要求默认关闭：HH44 不再具有 150% 弱点伤害（暴击只有原版的 2 倍）。\n" +
                "true = 重新开启；false = 保持原版（默认）。");
            _multiplier = cfg.Bind("HH44Crit", "CritDamageMultiplier", 1.5f,
                "HH44 伤害<b>暴击时</b>额外乘多少倍。\n" +
                "1.5 = 与原版 Supercharge 一致（默认）：原版暴击是 2 倍，开启后变成 2 × 1.5 = 3 倍；\n" +
                "1 = 关闭这个加成；2 = 暴击变成 4 倍。只对 HH44 打出去的那发生效。");
            _window = cfg.Bind("HH44Crit", "FireWindow", 0.25f,
                "判定「这次伤害是 HH44 打出去的」的时间窗口（秒）。\n" +
                "HH44 是即时命中（开火同帧结算伤害），0.25 秒足够覆盖；调大只会让别的主武器伤害更容易被误判。");
        }

        /// <summary>是否启用（给日志用）。</summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>写进启动日志的摘要。</summary>
        public static string Summary()
        {
            // Also reports unchanged when Init has not run, matching TakeDamagePrefix, which
            // returns early in that case.
            if (_enabled == null || !_enabled.Value) return " [HH44暴击:未改动]";
            float m = _multiplier == null ? 1.5f : _multiplier.Value;
            return $" [HH44暴击:最终伤害×{m:0.##}]";
        }

        /// <summary>
        /// The damage hook and the fire hooks are installed independently; if one lookup fails, its
        /// error is logged and the other part is still patched.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // ---- 结算伤害处加成 ----
            MethodInfo take = AccessTools.Method(typeof(HealthComponent), "TakeDamage",
                new[] { typeof(DamageInfo) }, null);
            if (take == null)
            {
                Log(LogLevel.Error, "HH44 暴击伤害补丁失败：找不到 RoR2.HealthComponent.TakeDamage(DamageInfo)。");
            }
            else
            {
                harmony.Patch(
                    original: take,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44CritDamage), nameof(TakeDamagePrefix))));
                Log(LogLevel.Info,
                    $"补丁已挂载：RoR2.HealthComponent.TakeDamage <- TakeDamagePrefix（" +
                    $"HH44 暴击时最终伤害 ×{(_multiplier == null ? 1.5f : _multiplier.Value):0.##}）");
            }

            // ---- 开火钩子（记录最近一次 HH44 开火）----
            Type bulletBaseStateType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (bulletBaseStateType == null) {
                Log(LogLevel.Error, "HH44 暴击伤害补丁失败：找不到 EntityStates.GenericBulletBaseState。");
            } else {
                MethodInfo onEnter = AccessTools.Method(bulletBaseStateType, "OnEnter");
                // Looks first for the exact FireBullet(Ray) overload.
                MethodInfo fire = AccessTools.Method(bulletBaseStateType, "FireBullet",
                    new[] { typeof(Ray) }, null);
                if (fire == null)
                {
                    // Fallback: accept a FireBullet method only when exactly one instance method
                    // of that name is found; with zero or several, fire stays null and no overload
                    // is guessed.
                    int count = 0;
                    foreach (var m in bulletBaseStateType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.Name != "FireBullet") continue;
                        fire = m;
                        count++;
                    }
                    if (count != 1) fire = null;
                }
                // The same prefix and postfix pair goes on both OnEnter and FireBullet, so a shot
                // is recorded whichever of them is found.
                if (onEnter != null)
                {
                    harmony.Patch(
                        original: onEnter,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44CritDamage), nameof(FirePrefix))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44CritDamage), nameof(FireClearingPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：EntityStates.GenericBulletBaseState.OnEnter <- FirePrefix（在打出伤害之前记录 HH44 开火）");
                }
                // FireBullet：这是真正发射那一发的方法，伤害就是从这里打出去的。
                if (fire != null)
                {
                    harmony.Patch(
                        original: fire,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44CritDamage), nameof(FirePrefix))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44CritDamage), nameof(FireClearingPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：EntityStates.GenericBulletBaseState.FireBullet <- FirePrefix（真正的那一发，伤害从这里出去）");
                }
                // Only when neither hook could be installed is this treated as a failure; one of
                // them is enough to record shots.
                if (onEnter == null && fire == null)
                    Log(LogLevel.Error, "HH44 暴击伤害补丁失败：EntityStates.GenericBulletBaseState 上找不到 OnEnter / FireBullet。");
            }
        }

        /// <summary>开火前缀：运行时真实类型是 FireSnipeLight 时，记录施法者与开火时间，并标记正在开火。</summary>
        public static void FirePrefix(EntityStates.GenericBulletBaseState __instance)
        {
            // Every step is wrapped so that an exception here is logged and swallowed instead of
            // reaching the game's state code.
            try
            {
                if (__instance == null) return;
                // Resolved lazily and cached; while resolution keeps failing, the cache stays null
                // and lookup is retried on each call, but the warning is logged once.
                Type t = _fireSnipeLightType;
                if (t == null)
                {
                    t = AccessTools.TypeByName(FireSnipeLightTypeName);
                    _fireSnipeLightType = t;
                }
                if (t == null)
                {
                    if (!_typeFailedLogged)
                    {
                        _typeFailedLogged = true;
                        Log(LogLevel.Warning, "HH44 暴击伤害未生效：解析不出 EntityStates.Railgunner.Weapon.FireSnipeLight。");
                    }
                    return;
                }
                if (__instance.GetType() != t) return;

                // The owner comes from the state's outer state machine; when it is null, the
                // previous record is left untouched.
                GameObject owner = GetOwnerGameObject(__instance);
                if (owner == null) return;

                _lastFireOwner = owner;
                _lastFireOwnerName = owner.name;
                // Time.time is the same for the whole frame, so damage dealt in the frame of the
                // shot gives a time difference of 0.
                _lastFireAt = Time.time;
                _firing = true;
                if (!_firstFireLogged)
                {
                    _firstFireLogged = true;
                    Log(LogLevel.Info, $"HH44 开火已识别到（{owner.name}），暴击时最终伤害会额外 ×{(_multiplier == null ? 1.5f : _multiplier.Value):0.##}。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"HH44 暴击伤害：识别开火异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>伤害结算前缀：攻击者是最近一次 HH44 的施法者且这次是暴击时，最终伤害乘上倍率。</summary>
        public static void TakeDamagePrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                // Disabled or not initialized means the damage passes through unchanged.
                if (((object)_enabled == null) || !_enabled.Value) return;
                // A missing owner means no FireSnipeLight shot has been recorded yet.
                GameObject own = _lastFireOwner;
                if (own == null) return;

                // Example with window 0.25: shot at t=10.0, damage at 10.2 passes, damage at 10.3
                // returns. A negative window is clamped to 0, so outside the flag only hits in the
                // shot's own frame pass.
                if (!_firing)
                {
                    float win = _window == null ? 0.25f : Mathf.Max(0f, _window.Value);
                    if (Time.time - _lastFireAt > win) return;
                }

                GameObject att = damageInfo.attacker;
                // The object casts compare references directly and bypass Unity's overloaded == on
                // GameObject; a null attacker never matches a non-null owner.
                if ((object)att != (object)own)
                {
                    // Any damage by another attacker while the window is open reaches this branch,
                    // including damage unrelated to this weapon; the warning is written once.
                    if (!_mismatchLogged)
                    {
                        _mismatchLogged = true;
                        Log(LogLevel.Warning, $"HH44 暴击伤害没吃到窗口内的攻击者：这次 attacker={(att == null ? "空" : att.name)}，而最近一次 HH44 开火的是 {_lastFireOwnerName ?? "?"}。");
                    }
                    return;
                }

                // Logged for the first matching hit, whether or not it is a crit.
                if (!_hitLogged)
                {
                    _hitLogged = true;
                    Log(LogLevel.Info,
                        $"HH44 命中已到达伤害结算口：伤害={damageInfo.damage:0.##}，暴击={(damageInfo.crit ? "是" : "否")}，伤害类型={damageInfo.damageType.damageType}。");
                }
                if (!damageInfo.crit) return;  // 只对 HH44 的暴击伤害加成

                float multiplier = _multiplier == null ? 1.5f : _multiplier.Value;
                // A multiplier of zero, a negative value or one within 0.0001 of 1 leaves the
                // damage as it is.
                if (multiplier <= 0f || Mathf.Abs(multiplier - 1f) < 0.0001f) return;

                float before = damageInfo.damage;
                // Example with the default 1.5: a critical hit carrying damage 100 leaves this
                // prefix carrying 150.
                damageInfo.damage = before * multiplier;

                if (!_firstCritLogged)
                {
                    _firstCritLogged = true;
                    Log(LogLevel.Info, $"HH44 暴击伤害已生效：{before:0.##} -> {damageInfo.damage:0.##}（×{multiplier:0.##}）。");
                }
                else if (Time.time - _lastCritLogAt > 3f)
                {
                    _lastCritLogAt = Time.time;
                    Log(LogLevel.Info, $"HH44 暴击：{before:0.##} -> {damageInfo.damage:0.##}");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"HH44 暴击伤害异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>开火后缀：FireSnipeLight 的 OnEnter / FireBullet 跑完后清除「正在开火」标记。</summary>
        public static void FireClearingPostfix(EntityStates.GenericBulletBaseState __instance)
        {
            try
            {
                // If the type was never resolved, FirePrefix never set the flag for this call, so
                // there is nothing to clear.
                Type t = _fireSnipeLightType;
                if (t == null || __instance == null) return;
                if (__instance.GetType() == t) _firing = false;
            }
            catch (Exception e)
            {
                // The flag is cleared even on failure, so it cannot stay true and keep the window
                // check switched off.
                _firing = false;
                Log(LogLevel.Warning, $"HH44 暴击伤害：清理开火标记异常（已忽略）：{e.GetType().Name}");
            }
        }

        /// <summary>取状态所属 EntityStateMachine 的 GameObject（即施法者）。</summary>
        private static GameObject GetOwnerGameObject(object state)
        {
            // Any failure yields null, which FirePrefix treats as no owner.
            try
            {
                RoR2.EntityStateMachine m = GetOuterMachine(state);
                if (m == null) return null;
                return m.gameObject;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"HH44 暴击伤害：取施法者异常（已忽略）：{e.GetType().Name} {e.Message}");
                return null;
            }
        }

        /// <summary>反射读 EntityState.outer 字段（沿继承链查找，结果缓存）。</summary>
        private static RoR2.EntityStateMachine GetOuterMachine(object state)
        {
            // The search starts at EntityState and walks up the base types; after one failure,
            // _outerFieldFailedLogged stops every later search.
            FieldInfo f = _outerField;
            if (f == null && !_outerFieldFailedLogged)
            {
                for (Type t = typeof(EntityState); t != null; t = t.BaseType)
                {
                    f = t.GetField("outer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null) break;
                }
                if (f == null)
                {
                    _outerFieldFailedLogged = true;
                    Log(LogLevel.Warning, "HH44 暴击伤害未生效：取不到 EntityState.outer 字段。");
                    return null;
                }
                _outerField = f;
            }
            // Reached with f null only after a failed search, so later calls return null without
            // reflecting again.
            if (f == null) return null;
            // The as cast yields null when the field does not hold an EntityStateMachine.
            return f.GetValue(state) as RoR2.EntityStateMachine;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Starts at -999 so that the first window check treats the last shot as long past.
        /// </summary>
        private static float _lastFireAt = -999f;
        private static float _lastCritLogAt = -999f;
    }
}
