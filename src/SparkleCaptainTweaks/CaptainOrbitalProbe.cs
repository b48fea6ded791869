/*
 * Raises the per-probe damage of the Captain's orbital probe utility and changes its cooldown,
 * charge count and probes per use, driven by the BepInEx entries bound in Init. Damage uses a
 * Harmony prefix on AimThrowableBase.FireProjectile that, only for the CallAirstrike1–3 states,
 * overwrites the instance damageCoefficient before the original body runs. Cooldown, stock and
 * strikes are handled by Tick, which must be called repeatedly and edits the SkillDef objects from
 * SkillCatalog once they can be found, then recalculates the utility skill on Captain bodies
 * already present. If Init has not run, every getter falls back to its default and counts the
 * feature as enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using EntityStateCaptainWeapon = global::EntityStates.Captain.Weapon;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SparkleCaptainTweaks;// 船长「轨道探测器」（Shift 副技能）增强：每台伤害 + 更短冷却/更多充能 + 更少的每次投放台数。

internal static class CaptainOrbitalProbe
{
    // Shift「轨道探测器」的技能名 token；只按这个识别，不动船长其它技能。
    private const string UtilityToken = "CAPTAIN_UTILITY_NAME";
    // 原版数值：伤害系数 10 = 1000%；冷却 11 秒、充能 1 层、每次 3 台。
    private const float VanillaDamageCoefficient = 10f;
    private const float VanillaCooldown = 11f;

    private static ManualLogSource _log;

    // BepInEx 配置：伤害和冷却各一个开关，外加对应数值。
    private static ConfigEntry<bool> _damageEnabled;
    private static ConfigEntry<float> _damagePercent;

    private static ConfigEntry<bool> _cooldownEnabled;
    private static ConfigEntry<float> _cooldown;
    private static ConfigEntry<int> _maxStock;
    private static ConfigEntry<int> _strikesPerUse;     // 单次投放的探测器数量（原版 3，上限 3）。
    /// <summary>
    /// Only the first damage override writes a detailed log line; the counter then drives a
    /// progress line every 20th application.
    /// </summary>
    private static bool _damageAppliedLogged;
    private static int _damageAppliedCount;

    // 技能数据在游戏第一次加载好之前读不到，所以冷却这一项放到场景里「轮询」直到找到技能为止。
    private static bool _cooldownDone;
    private static bool _cooldownFailedLogged;
    /// <summary>
    /// Time.time before which Tick skips work, so at most one search runs per second.
    /// </summary>
    private static float _nextCooldownAttempt;
    private static int _cooldownAttempts;
    /// <summary>
    /// At one attempt per second, Tick gives up after roughly 30 seconds of Time.time without
    /// finding the skill.
    /// </summary>
    private const int MaxCooldownAttempts = 30;

    /// <summary>
    /// Resolved once at type initialisation; null if the field does not exist, which Patch checks
    /// before installing the prefix.
    /// </summary>
    private static readonly FieldInfo _damageField = AccessTools.Field(typeof(global::EntityStates.AimThrowableBase), "damageCoefficient");
    /// <summary>
    /// -1 means not yet captured; the first CallAirstrike shot stores the coefficient it had before
    /// the override.
    /// </summary>
    private static float _base = -1f;

    // =====================================================================
    // 启动：挂上配置项
    // =====================================================================

    internal static void Init(ConfigFile config, ManualLogSource log)
    {
        _log = log;

        _damageEnabled = config.Bind("Utility.轨道探测器", "DamageEnabled", true,
            "是否把 Shift「轨道探测器」的伤害从每台 1000% 提升到 2000%。");
        _damagePercent = config.Bind("Utility.轨道探测器", "DamagePercent", 2000f,
            "每台轨道探测器的伤害百分比。2000 = 每台 2000% 伤害；1000 = 原版。");

        _cooldownEnabled = config.Bind("Utility.轨道探测器", "CooldownEnabled", true,
            "是否调整 Shift「轨道探测器」（冷却 / 充能层数 / 每次投放台数）。");
        _cooldown = config.Bind("Utility.轨道探测器", "Cooldown", 7f,
            "Shift「轨道探测器」的冷却时间（秒）。7 = 7 秒；11 = 原版。");
        _maxStock = config.Bind("Utility.轨道探测器", "MaxStock", 3,
            "Shift「轨道探测器」的初始充能层数。3 = 3 层；1 = 原版。");
        _strikesPerUse = config.Bind("Utility.轨道探测器", "StrikesPerUse", 1,
            "每次使用 Shift「轨道探测器」投放的探测器台数。1 = 每次 1 台；3 = 原版一次 3 台。");
    }

    internal static string Summary()
    {
        string damage = " [Shift伤害:原版1000%]";
        string cooldown = " [Shift冷却:原版11s]";
        string charge = " [Shift充能:原版1层]";
        string strikes = " [Shift每次:原版3台]";
        if (DamageEnabled)
        {
            // Until a probe has fired, _base is still -1, so the summary assumes 10; with 2000
            // configured it reads "1000% → 2000%".
            float baseCoefficient = _base > 0f ? _base : VanillaDamageCoefficient;
            damage = " [Shift伤害:" + (baseCoefficient * 100f).ToString("0") + "% → " + DamagePercent().ToString("0") + "%]";
        }

        if (CooldownEnabled)
        {
            // The left-hand values are fixed text and are not read from the SkillDef.
            cooldown = " [Shift冷却:11s → " + Cooldown().ToString("0.##") + "s]";
            charge = " [Shift充能:1层 → " + MaxStock().ToString() + "层]";
            strikes = " [Shift每次:3台 → " + StrikesPerUse().ToString() + "台]";
        }

        return damage + cooldown + charge + strikes;
    }

    /// <summary>
    /// Both toggles count as enabled when Init has not bound their entries.
    /// </summary>
    private static bool DamageEnabled { get { return _damageEnabled == null || _damageEnabled.Value; } }
    private static bool CooldownEnabled { get { return _cooldownEnabled == null || _cooldownEnabled.Value; } }

    private static float DamagePercent()
    {
        return _damagePercent == null ? 2000f : _damagePercent.Value;
    }

    private static float Cooldown()
    {
        // Negative configured cooldowns are clamped to 0.
        return _cooldown == null ? 7f : Math.Max(0f, _cooldown.Value);
    }

    private static int MaxStock()
    {
        int value = _maxStock != null ? _maxStock.Value : 3;
        // Values below 1 become 1, so 0 or -2 both give one charge.
        return value < 1 ? 1 : value;
    }

    private static int StrikesPerUse()
    {
        int value = _strikesPerUse != null ? _strikesPerUse.Value : 1;
        // For example, 5 becomes 3 and 0 becomes 1.
        return value < 1 ? 1 : (value > 3 ? 3 : value);   // 取值范围 1～3。
    }

    // =====================================================================
    // 补丁接入
    // =====================================================================

    internal static void Patch(Harmony harmony)
    {
        // The prefix is only installed if damage is enabled at patch time; it also rechecks
        // DamageEnabled on every call, so turning it off later stops the override.
        if (!DamageEnabled)
        {
            Log(LogLevel.Message, "Shift 探测器伤害：按配置保持原版，不挂补丁。");
        }
        else if (_damageField == null)
        {
            Log(LogLevel.Error, "Shift 探测器伤害补丁失败：取不到 AimThrowableBase.damageCoefficient。");
        }
        else
        {
            MethodInfo target = AccessTools.Method(typeof(global::EntityStates.AimThrowableBase), "FireProjectile");
            if (target == null)
            {
                Log(LogLevel.Error, "Shift 探测器伤害补丁失败：取不到 AimThrowableBase.FireProjectile。");
            }
            else
            {
                // As a prefix it writes the coefficient before FireProjectile's own body runs and
                // reads it.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainOrbitalProbe), nameof(FireProjectilePrefix))));

                Log(LogLevel.Message, "补丁已挂载：" + target.DeclaringType + "." + target.Name + " <- " + typeof(CaptainOrbitalProbe).Name + "." + nameof(FireProjectilePrefix) + "（每台探测器伤害 → " + DamagePercent().ToString("0") + "%）");
            }
        }
    }

    // =====================================================================
    // 轮询式 Tick：把 Shift「轨道探测器」的冷却 / 充能改掉
    // =====================================================================
    //
    // 冷却 / 充能由 Shift 技能 SkillDef 的 baseRechargeInterval + baseMaxStock 控制；
    // 技能目录加载后才找得到，所以每秒重试一次，最多 30 次。

    internal static void Tick()
    {
        // While disabled, no attempts are counted and the throttle time does not advance.
        if (!CooldownEnabled)
        {
            return;
        }

        if (_cooldownDone)
        {
            return;
        }

        if (Time.time < _nextCooldownAttempt)
        {
            return;
        }
        // Attempts are counted only when a search actually runs, not on every throttled call.
        _nextCooldownAttempt = Time.time + 1f;
        _cooldownAttempts++;

        try
        {
            // ① 在目录里找 token == CAPTAIN_UTILITY_NAME、冷却 > 0、状态类是 SetupAirstrike 的 SkillDef；
            // ② 找不到再退回 token 相同、冷却最长的那个。
            SkillDef skillDef = FindUtilitySkillDef();
            if (skillDef == null)
            {
                // After the limit is reached, the failure is logged once and _cooldownDone stops
                // further Ticks; the damage prefix does not depend on this path.
                if (_cooldownAttempts >= MaxCooldownAttempts && !_cooldownFailedLogged)
                {
                    _cooldownFailedLogged = true;
                    _cooldownDone = true;
                    Log(LogLevel.Warning, "Shift「轨道探测器」在技能目录里没找到（试了 " + _cooldownAttempts + " 次，token " + UtilityToken + "），冷却 / 充能 / 每次台数改动未生效，伤害改动不受影响。");
                }

                return;
            }

            float oldRecharge = skillDef.baseRechargeInterval;
            float newRecharge = Cooldown();
            int oldStock = skillDef.baseMaxStock;
            bool changed = false;

            // A tolerance of 0.001 keeps float rounding from counting as a change.
            if (Math.Abs(oldRecharge - newRecharge) >= 0.001f)
            {
                skillDef.baseRechargeInterval = newRecharge;
                changed = true;
            }

            if (oldStock != MaxStock())
            {
                skillDef.baseMaxStock = MaxStock();
                changed = true;
            }

            // 每次投放台数：改投放技能 SkillDef 的 baseMaxStock。
            SkillDef airstrikeSkill = FindCallAirstrikeSkillDef();
            // -1 means the strike count was left alone, which drops that part from the log line.
            int oldStrikes = -1;
            // If the call skill is not found, the strike count is skipped, and _cooldownDone is
            // still set below, so it is not searched for again.
            if (airstrikeSkill != null && airstrikeSkill.baseMaxStock != StrikesPerUse())
            {
                oldStrikes = airstrikeSkill.baseMaxStock;
                airstrikeSkill.baseMaxStock = StrikesPerUse();
                changed = true;
            }

            // Set even when nothing changed, so values that already match count as done.
            _cooldownDone = true;

            if (changed)
            {
                Log(LogLevel.Message, "Shift「轨道探测器」已改：冷却 " + oldRecharge.ToString("0.##") + " → " + newRecharge.ToString("0.##") + " 秒，充能 " + oldStock + " → " + MaxStock() + " 层" + (oldStrikes >= 0 ? "，每次投放 " + oldStrikes + " → " + StrikesPerUse() + " 台" : "") + "（SkillDef: " + skillDef.skillName + "）。");
            }

            // 场上已经存在的船长，把技能现场刷一遍新冷却（已加载角色）。
            RefreshCaptainBodies();
        }
        catch (Exception ex)
        {
            // Only the first exception is logged; _cooldownDone stays false, so the search runs
            // again on the next Tick after the one-second wait.
            if (!_cooldownFailedLogged)
            {
                _cooldownFailedLogged = true;
                Log(LogLevel.Warning, "改 Shift 冷却时异常（下一帧会重试一次）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    // 投放技能的 SkillDef：先读 SetupAirstrike.primarySkillDef（静态字段）并核对 token；
    // 取不到就在目录里找 token 相同、冷却为 0、充能 > 1 的那个。
    private static SkillDef FindCallAirstrikeSkillDef()
    {
        // First choice is the static SetupAirstrike.primarySkillDef, accepted only if its name
        // token matches the utility token.
        try
        {
            FieldInfo field = AccessTools.Field(typeof(EntityStateCaptainWeapon.SetupAirstrike), "primarySkillDef");
            SkillDef skillDef = field != null ? field.GetValue(null) as SkillDef : null;
            if (skillDef != null && string.Equals(skillDef.skillNameToken, UtilityToken, StringComparison.Ordinal))
            {
                return skillDef;
            }
        }
        catch (Exception)
        {
            // 静态字段一开始可能是 null，退回目录扫描。
        }

        try
        {
            IEnumerable<SkillDef> catalog = SkillCatalog.allSkillDefs;
            if (catalog != null)
            {
                foreach (SkillDef skillDef in catalog)
                {
                    // Zero cooldown with more than one charge picks the call skill out of entries
                    // sharing the token; the utility itself has a positive cooldown.
                    if (skillDef != null
                        && string.Equals(skillDef.skillNameToken, UtilityToken, StringComparison.Ordinal)
                        && skillDef.baseRechargeInterval <= 0.001f && skillDef.baseMaxStock > 1)
                    {
                        return skillDef;   // 投放技能：冷却为 0、充能 > 1。
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    private static SkillDef FindUtilitySkillDef()
    {
        // A null catalog returns null, which Tick treats as not found yet and retries.
        IEnumerable<SkillDef> catalog = SkillCatalog.allSkillDefs;
        if (catalog == null)
        {
            return null;
        }

        SkillDef fallback = null;   // 退回项：token 相同、冷却 > 0 里冷却最长的那个。
        foreach (SkillDef skillDef in catalog)
        {
            if (skillDef == null)
            {
                continue;
            }

            if (!string.Equals(skillDef.skillNameToken, UtilityToken, StringComparison.Ordinal))
            {
                continue;
            }

            // Drops zero-cooldown entries such as the call skill, so only the skill that actually
            // recharges can be picked.
            if (skillDef.baseRechargeInterval <= 0.001f)
            {
                continue;
            }

            string stateType = StateTypeName(skillDef);
            // A substring match accepts both short and fully qualified state type names.
            if (!string.IsNullOrEmpty(stateType) && stateType.IndexOf("SetupAirstrike", StringComparison.Ordinal) >= 0)
            {
                return skillDef;   // 「轨道探测器」本体（SetupAirstrike）。
            }

            // With no SetupAirstrike match, the longest cooldown wins; entries with 11 s and 4 s
            // give the 11 s one.
            if (fallback == null || skillDef.baseRechargeInterval > fallback.baseRechargeInterval)
            {
                fallback = skillDef;
            }
        }

        return fallback;
    }

    // 技能被点后会启动的状态类型名：activationState 是 SerializableEntityStateType。
    private static string StateTypeName(SkillDef def)
    {
        // Prefers the serialized typeName string and falls back to the resolved Type's FullName;
        // any exception while reading gives null, which the caller treats as no match.
        try
        {
            string typeName = def.activationState.typeName;
            if (!string.IsNullOrEmpty(typeName))
            {
                return typeName;
            }

            Type type = def.activationState.stateType;
            return type != null ? type.FullName : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Captain bodies are picked by "CaptainBody" in the GameObject name, which also matches clone
    /// names. RecalculateValues on each utility GenericSkill makes bodies that spawned before the
    /// SkillDef edit rebuild their skill values from it.
    /// </summary>
    private static void RefreshCaptainBodies()
    {
        try
        {
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
            {
                return;
            }

            int refreshed = 0;
            foreach (CharacterBody body in bodies)
            {
                if (body == null || body.skillLocator == null || body.name == null || body.name.IndexOf("CaptainBody", StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                GenericSkill utility = body.skillLocator.utility;
                if (utility != null)
                {
                    utility.RecalculateValues();
                    refreshed++;
                }
            }

            if (refreshed > 0)
            {
                Log(LogLevel.Message, "已让场上 " + refreshed + " 个船长按新冷却重算技能数值。");
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, "刷新船长技能数值时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
        }
    }

    // =====================================================================
    // Prefix：每次 FireProjectile 把伤害系数改成配置值
    // =====================================================================

    public static void FireProjectilePrefix(AimThrowableBase __instance)
    {
        try
        {
            // AimThrowableBase is a shared base class, so the type checks below keep other
            // throwable states at their own damage.
            if (!DamageEnabled || __instance == null || _damageField == null)
            {
                return;
            }

            if (!(__instance is EntityStateCaptainWeapon.CallAirstrike1) && !(__instance is EntityStateCaptainWeapon.CallAirstrike2) && !(__instance is EntityStateCaptainWeapon.CallAirstrike3))
            {
                return;
            }

            // Read once from the first matching instance before it is overwritten, so _base holds
            // the game's value.
            if (_base < 0f)
            {
                _base = (float)_damageField.GetValue(__instance);
                Log(LogLevel.Message, "Shift「轨道探测器」原版伤害系数 = " + _base.ToString("0.###") + "（原版 10 = 1000%；若不是 10 说明游戏改过数值，百分比仍按百分比生效）。");
            }

            // Percent to coefficient: 2000 gives 20, and 1000 gives the vanilla 10.
            float target = DamagePercent() / 100f;
            _damageField.SetValue(__instance, target);
            _damageAppliedCount++;
            if (!_damageAppliedLogged)
            {
                _damageAppliedLogged = true;
                Log(LogLevel.Message, "Shift「轨道探测器」伤害已生效：" + (_base * 100f).ToString("0") + "% → " + (target * 100f).ToString("0") + "% 每台（" + __instance.GetType().Name + "）。");
            }
            else if (_damageAppliedCount % 20 == 0)
            {
                Log(LogLevel.Message, "Shift「轨道探测器」伤害已应用 " + _damageAppliedCount + " 次，当前每台 " + (target * 100f).ToString("0") + "%。");
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, "Shift 探测器：改写伤害系数时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
        }
    }

    // =====================================================================
    // 工具
    // =====================================================================

    private static void Log(LogLevel level, string message)
    {
        // Calls made before Init has stored the logger are silently dropped.
        if (_log != null)
        {
            _log.Log(level, message);
        }
    }
}
