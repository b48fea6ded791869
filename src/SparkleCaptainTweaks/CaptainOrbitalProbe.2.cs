/*
 * Raises the captain's orbital probe damage and changes its cooldown from config. Init binds four
 * settings. Patch, when damage is enabled, hooks a prefix onto AimThrowableBase.FireProjectile;
 * the prefix overwrites damageCoefficient on CallAirstrike1/2/3 instances just before they fire
 * and records the first value it sees as the base. Tick is called repeatedly and polls the skill
 * catalog at most once per second until it finds the utility SkillDef by token. It then sets that
 * SkillDef's baseRechargeInterval and has live captain bodies recalculate their utility skill.
 * Init should run before Patch so that the config, not the fallback defaults, decides whether the
 * hook is installed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Captain.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SparkleCaptainTweaks
{
    // Shift「轨道探测器」：每台伤害改成配置的百分比（默认 2000%），冷却改成配置的秒数（默认 20 秒）。
    // 伤害：挂 AimThrowableBase.FireProjectile 的 prefix，只对 CallAirstrike1/2/3 改写 damageCoefficient。
    // 冷却：Tick 里每秒尝试一次，在技能目录里找到对应 SkillDef 后改 baseRechargeInterval，并让场上船长重算技能数值。
    internal static class CaptainOrbitalProbe
    {
        /// <summary>
        /// FindUtilitySkillDef matches this token by exact ordinal comparison. When more than one
        /// SkillDef carries it, the extra selection rules there pick one.
        /// </summary>
        private const string UtilityToken = "CAPTAIN_UTILITY_NAME";
        /// <summary>
        /// Summary shows this value until the prefix has captured a real base, so 10 × 100 reads as
        /// 1000%.
        /// </summary>
        private const float VanillaDamageCoefficient = 10f;
        /// <summary>
        /// Used only in the cooldown log message; the value actually written comes from Cooldown().
        /// </summary>
        private const float VanillaCooldown = 11f;
        /// <summary>
        /// Tick gives up after this many catalog misses. At one attempt per second of Time.time,
        /// that is about 30 seconds.
        /// </summary>
        private const int MaxCooldownAttempts = 30;

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _damageEnabled;
        private static ConfigEntry<float> _damagePercent;
        private static ConfigEntry<bool> _cooldownEnabled;
        private static ConfigEntry<float> _cooldown;

        /// <summary>
        /// These throttle the log: the first damage rewrite is logged in full, then every 20th one
        /// is counted through _damageAppliedCount.
        /// </summary>
        private static bool _damageAppliedLogged;
        private static int _damageAppliedCount;
        /// <summary>
        /// Once _cooldownDone is set, Tick stops for good: the cooldown was written, already
        /// matched, or the search was abandoned. _nextCooldownAttempt and _cooldownAttempts pace
        /// the search and cap it.
        /// </summary>
        private static bool _cooldownDone;
        private static bool _cooldownFailedLogged;
        private static float _nextCooldownAttempt;
        private static int _cooldownAttempts;

        // 原版伤害系数（第一次读到的那份）。
        private static float _base = -1f;

        /// <summary>
        /// Resolved once when the class initializes. If the field is absent this is null, Patch
        /// installs nothing and the prefix returns early.
        /// </summary>
        private static readonly FieldInfo _damageField =
            AccessTools.Field(typeof(AimThrowableBase), "damageCoefficient");

        /// <summary>
        /// Binds the four settings. Until this runs, the getters below fall back to damage on,
        /// 2000%, cooldown on and 20 s.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _damageEnabled = config.Bind("Utility.轨道探测器", "DamageEnabled", true,
                "是否把 Shift「轨道探测器」的伤害从每台 1000% 提升到 2000%。");
            _damagePercent = config.Bind("Utility.轨道探测器", "DamagePercent", 2000f,
                "每台轨道探测器的伤害百分比。2000 = 每台 2000% 伤害；1000 = 原版。");
            _cooldownEnabled = config.Bind("Utility.轨道探测器", "CooldownEnabled", true,
                "是否把 Shift「轨道探测器」的冷却时间从 11 秒提升到 20 秒。");
            _cooldown = config.Bind("Utility.轨道探测器", "Cooldown", 20f,
                "Shift「轨道探测器」的冷却时间（秒）。20 = 20 秒；11 = 原版。");
        }

        // 状态行用的摘要
        internal static string Summary()
        {
            string damage = " [Shift伤害:原版1000%]";
            string cooldown = " [Shift冷却:原版11s]";
            if (DamageEnabled)
            {
                // Once a probe has fired, the captured base is used, e.g. 10 shows as "1000% →
                // 2000%". Before that, VanillaDamageCoefficient is shown.
                float baseCoefficient = _base > 0f ? _base : VanillaDamageCoefficient;
                damage = " [Shift伤害:" + (baseCoefficient * 100f).ToString("0") + "% → " + DamagePercent().ToString("0") + "%]";
            }
            if (CooldownEnabled)
            {
                cooldown = " [Shift冷却:11s → " + Cooldown().ToString("0.##") + "s]";
            }
            return damage + cooldown;
        }

        /// <summary>
        /// The null checks let these be read before Init; both enabled flags default to true.
        /// </summary>
        private static bool DamageEnabled => _damageEnabled == null || _damageEnabled.Value;
        private static bool CooldownEnabled => _cooldownEnabled == null || _cooldownEnabled.Value;
        private static float DamagePercent() => _damagePercent == null ? 2000f : _damagePercent.Value;
        /// <summary>
        /// Negative config values are clamped, e.g. -5 becomes 0 seconds.
        /// </summary>
        private static float Cooldown() => _cooldown == null ? 20f : Math.Max(0f, _cooldown.Value);

        /// <summary>
        /// Installs only the damage hook; the cooldown needs no patch because Tick edits the
        /// SkillDef directly. The enable flag is read here once, so toggling it later only changes
        /// the prefix's own early return.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!DamageEnabled)
            {
                Log(LogLevel.Message, "Shift 探测器伤害：按配置保持原版，不挂补丁。");
                return;
            }
            if (_damageField == null)
            {
                Log(LogLevel.Error, "Shift 探测器伤害补丁失败：取不到 AimThrowableBase.damageCoefficient。");
                return;
            }
            MethodInfo target = AccessTools.Method(typeof(AimThrowableBase), "FireProjectile");
            if (target == null)
            {
                Log(LogLevel.Error, "Shift 探测器伤害补丁失败：取不到 AimThrowableBase.FireProjectile。");
                return;
            }
            // The prefix runs before every FireProjectile of any AimThrowableBase subclass, so the
            // type filter lives inside the prefix.
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainOrbitalProbe), nameof(FireProjectilePrefix))));
            Log(LogLevel.Message,
                "补丁已挂载：EntityStates.AimThrowableBase.FireProjectile <- CaptainOrbitalProbe.FireProjectilePrefix（每台探测器伤害 → " + DamagePercent().ToString("0") + "%）");
        }

        // 每帧调用；每秒最多尝试一次改冷却，成功或放弃后不再尝试。
        internal static void Tick()
        {
            // This early exit matters because the method is called every frame.
            if (!CooldownEnabled || _cooldownDone) return;
            // _nextCooldownAttempt starts at 0, so the first call tries immediately. After that,
            // attempts are one second apart.
            if (Time.time < _nextCooldownAttempt) return;
            _nextCooldownAttempt = Time.time + 1f;
            _cooldownAttempts++;
            try
            {
                SkillDef def = FindUtilitySkillDef();
                if (def == null)
                {
                    // Misses before the 30th attempt return quietly and retry a second later. At
                    // the cap, the search is marked done so it stops.
                    if (_cooldownAttempts >= MaxCooldownAttempts && !_cooldownFailedLogged)
                    {
                        _cooldownFailedLogged = true;
                        _cooldownDone = true;
                        Log(LogLevel.Warning,
                            "Shift「轨道探测器」在技能目录里没找到（试了 " + _cooldownAttempts + " 次，token CAPTAIN_UTILITY_NAME），冷却改动未生效，伤害改动不受影响。");
                    }
                    return;
                }
                float oldCooldown = def.baseRechargeInterval;
                float newCooldown = Cooldown();
                // A match within 0.001 s counts as already applied, and nothing is written or
                // refreshed, e.g. a config value of 11 against an interval of 11.
                if (Math.Abs(oldCooldown - newCooldown) < 0.001f)
                {
                    _cooldownDone = true;
                    return;
                }
                // The SkillDef is written first so that the recalculation in RefreshCaptainBodies
                // reads the new interval.
                def.baseRechargeInterval = newCooldown;
                _cooldownDone = true;
                Log(LogLevel.Message,
                    "Shift「轨道探测器」冷却已改：" + oldCooldown.ToString("0.##") + " 秒 → " + newCooldown.ToString("0.##") +
                    " 秒（SkillDef: " + def.skillName + "，原版 " + VanillaCooldown.ToString("0.##") + "）。");
                RefreshCaptainBodies();
            }
            catch (Exception e)
            {
                // Only the first exception is logged. _cooldownDone stays false, so Tick keeps
                // trying on its one-second schedule.
                if (!_cooldownFailedLogged)
                {
                    _cooldownFailedLogged = true;
                    Log(LogLevel.Warning, "改 Shift 冷却时异常（下一帧会重试一次）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // 按 token 找 Shift 技能：优先激活状态是 SetupAirstrike 的那个，否则取冷却最长的。
        private static SkillDef FindUtilitySkillDef()
        {
            IEnumerable<SkillDef> all = SkillCatalog.allSkillDefs;
            if (all == null) return null;
            SkillDef best = null;
            foreach (SkillDef def in all)
            {
                if (def == null) continue;
                if (!string.Equals(def.skillNameToken, UtilityToken, StringComparison.Ordinal)) continue;
                // Defs with a near-zero recharge are skipped, so a variant with no real cooldown
                // is never picked.
                if (def.baseRechargeInterval <= 0.001f) continue;
                string stateName = StateTypeName(def);
                // The first def whose activation state name contains SetupAirstrike wins at once.
                // Otherwise the loop keeps the longest recharge, e.g. intervals 5 and 11 yield the
                // 11 s one; null is returned when no def matches.
                if (!string.IsNullOrEmpty(stateName) && stateName.IndexOf("SetupAirstrike", StringComparison.Ordinal) >= 0)
                {
                    return def;
                }
                if (best == null || def.baseRechargeInterval > best.baseRechargeInterval)
                {
                    best = def;
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers the serialized type name and falls back to the resolved type's full name. Any
        /// exception yields null, which leaves that def competing on recharge length only.
        /// </summary>
        private static string StateTypeName(SkillDef def)
        {
            try
            {
                string typeName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(typeName)) return typeName;
                Type stateType = def.activationState.stateType;
                return stateType != null ? stateType.FullName : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 让场上已经存在的船长按新冷却重算 Shift 技能数值。
        private static void RefreshCaptainBodies()
        {
            try
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null) return;
                int count = 0;
                foreach (CharacterBody body in bodies)
                {
                    if (body == null || body.skillLocator == null) continue;
                    // Bodies are matched by a GameObject name containing CaptainBody, so
                    // instantiated copies named "CaptainBody(Clone)" also match.
                    if (body.name == null || body.name.IndexOf("CaptainBody", StringComparison.Ordinal) < 0) continue;
                    GenericSkill utility = body.skillLocator.utility;
                    if (utility == null) continue;
                    // Only the utility slot is recalculated, because its SkillDef is the one that
                    // changed.
                    utility.RecalculateValues();
                    count++;
                }
                if (count > 0)
                {
                    Log(LogLevel.Message, "已让场上 " + count + " 个船长按新冷却重算技能数值。");
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed here; Tick has already set _cooldownDone, so the
                // refresh is not retried.
                Log(LogLevel.Warning, "刷新船长技能数值时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // prefix：探测器发射前，把 damageCoefficient 改成配置的百分比；并记下原版基准。
        public static void FireProjectilePrefix(AimThrowableBase __instance)
        {
            try
            {
                // The config is rechecked on every shot, unlike in Patch, so disabling it at
                // runtime leaves later shots untouched.
                if (!DamageEnabled || __instance == null || _damageField == null) return;
                // Other throwables that share AimThrowableBase pass through unchanged.
                if (!(__instance is CallAirstrike1) && !(__instance is CallAirstrike2) && !(__instance is CallAirstrike3)) return;

                // Captured from the first probe before it is overwritten. Because this block runs
                // only once, later instances never supply the base.
                if (_base < 0f)
                {
                    _base = (float)_damageField.GetValue(__instance);
                    Log(LogLevel.Message, "Shift「轨道探测器」原版伤害系数 = " + _base.ToString("0.###") + "（原版 10 = 1000%；若不是 10 说明游戏改过数值，百分比仍按百分比生效）。");
                }
                // Converts the percent to a coefficient: 2000 → 20, on the same scale where 10 =
                // 1000%.
                float want = DamagePercent() / 100f;
                // Set on each instance before the original FireProjectile runs. The value is
                // assigned outright rather than multiplied, so it never compounds across shots.
                _damageField.SetValue(__instance, want);

                // The first rewrite gets a full log line, then one line is written every 20 shots.
                _damageAppliedCount++;
                if (!_damageAppliedLogged)
                {
                    _damageAppliedLogged = true;
                    Log(LogLevel.Message,
                        "Shift「轨道探测器」伤害已生效：" + (_base * 100f).ToString("0") + "% → " + (want * 100f).ToString("0") +
                        "% 每台（" + __instance.GetType().Name + "）。");
                }
                else if (_damageAppliedCount % 20 == 0)
                {
                    Log(LogLevel.Message,
                        "Shift「轨道探测器」伤害已应用 " + _damageAppliedCount + " 次，当前每台 " + (want * 100f).ToString("0") + "%。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "Shift 探测器：改写伤害系数时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Messages are dropped silently if Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
