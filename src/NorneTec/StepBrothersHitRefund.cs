/*
 * Gives the StepBrothers state a one-time charge refund on its first hit, using a prefix and a
 * postfix on the state's FixedUpdate. The prefix records hasHit before the original runs and the
 * postfix reads it again. Only a change from false to true within one call triggers the refund.
 * The refund adds recharge interval × fraction to the body's utility rechargeStopwatch, and only
 * while that skill is below maxStock. The pre-update value is kept in two static fields shared by
 * all instances, so each postfix pairs with the most recent prefix.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NorneTec;

/// <summary>
/// 「兄弟之路」（SHIFT）命中敌人后一次性返还一部分充能（默认 0.5 层）。
/// 怎么改的：
/// 1) 命中检测：反射读取状态的 hasHit，在 FixedUpdate 前缀/后缀各读一次；
///    仅当本帧从 false 跳到 true（第一次命中）时执行返还。
/// 2) 充能返还：把 GenericSkill.rechargeStopwatch 加上充能间隔 × 返还比例；
///    仅 stock 未满时执行，stock 满则不动。
/// </summary>
public static class StepBrothersHitRefund
{
    private const string Section = "FalseSon";
    private const float DefaultFraction = 0.5f;

    private static readonly Type StepBrothersType =
        AccessTools.TypeByName("EntityStates.FalseSon.StepBrothers");
    /// <summary>
    /// Read through a property getter; Patch refuses to patch if it is missing.
    /// </summary>
    private static readonly MethodInfo HasHitGetter = StepBrothersType == null
        ? null
        : AccessTools.PropertyGetter(StepBrothersType, "hasHit");
    /// <summary>
    /// Declared on the base EntityState type, so the getter works on any state instance passed in.
    /// </summary>
    private static readonly MethodInfo CharacterBodyGetter =
        AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");

    private static ConfigEntry<bool> _enabled;    // 总开关
    private static ConfigEntry<float> _fraction;  // 返还比例
    private static ManualLogSource _log;

    /// <summary>
    /// Static rather than per instance: it holds the value recorded by the prefix of the current
    /// FixedUpdate call.
    /// </summary>
    private static bool _hasHitBefore;            // 前缀记录的上一次值，用于判定「刚跳变到 true」
    /// <summary>
    /// False when the prefix could not read hasHit, so the postfix can tell a missing reading from
    /// a real false.
    /// </summary>
    private static bool _hasHitBeforeValid;       // 上一次反射读是否成功

    /// <summary>绑定配置（只绑定，不挂补丁）。</summary>
    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        // The default is off, but IsEnabled treats a null entry as on, so this only has effect
        // once Init has run.
        _enabled = cfg.Bind(
            Section, "StepBrothersRefundEnabled", false,
            "SHIFT「兄弟之路」命中敌人时，是否返还一部分充能。默认关（命中不返还），冷却改由「成长」缩短（见 StepBrothersGrowthCooldown）。");
        _fraction = cfg.Bind(
            Section, "StepBrothersRefundFraction", DefaultFraction,
            "命中一次返还多少层充能。0.5 = 半层，1 = 命中就白嫖一层。不管命中几个敌人都只算一次。");
    }

    /// <summary>返回一行配置摘要。</summary>
    public static string Summary()
    {
        if (!IsEnabled)
        {
            return " [兄弟之路:命中不返还]";
        }
        return $" [兄弟之路:命中返还 {Fraction():0.##} 层充能]";
    }

    // ================= 总控：只有配置允许时才生效 =================

    private static bool IsEnabled => _enabled == null || _enabled.Value;

    /// <summary>实际使用的返还比例（配置已有默认值，这里只做兜底）。</summary>
    private static float Fraction()
    {
        // Unlike the other modules there is no positivity guard: a fraction of 0 adds nothing, and
        // a negative one subtracts from the stopwatch.
        return _fraction == null ? DefaultFraction : _fraction.Value;
    }

    /// <summary>把命中检测前缀/后缀挂到 FixedUpdate。</summary>
    public static void Patch(Harmony harmony)
    {
        if (!IsEnabled)
        {
            Log(LogLevel.Info, "兄弟之路：按配置保持原版，命中不返还充能。");
            return;
        }
        if (StepBrothersType == null || HasHitGetter == null)
        {
            Log(LogLevel.Error, "兄弟之路补丁失败：取不到 EntityStates.FalseSon.StepBrothers / hasHit。");
            return;
        }
        MethodInfo fixedUpdate = AccessTools.Method(StepBrothersType, "FixedUpdate");
        if (fixedUpdate == null)
        {
            Log(LogLevel.Error, "兄弟之路补丁失败：取不到 StepBrothers.FixedUpdate。");
            return;
        }
        // Both patches go on the same method, so each FixedUpdate call brackets the original with
        // a read before and a read after.
        harmony.Patch(
            fixedUpdate,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(StepBrothersHitRefund), nameof(FixedUpdatePrefix))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(StepBrothersHitRefund), nameof(FixedUpdatePostfix))));
        Log(LogLevel.Info, $"补丁已挂载：FalseSon.StepBrothers.FixedUpdate <- FixedUpdatePrefix / FixedUpdatePostfix（命中返还 {Fraction():0.##} 层充能）");
    }

    /// <summary>FixedUpdate 前缀：记录 pre-update 的 hasHit，供后缀判定本帧是否为「第一次命中」。</summary>
    private static void FixedUpdatePrefix(object __instance)
    {
        try
        {
            // Reset first, so a failed read leaves the postfix skipping this call instead of using
            // the previous call's stale value.
            _hasHitBeforeValid = false;
            if (__instance == null || HasHitGetter == null)
            {
                return;
            }
            _hasHitBefore = Convert.ToBoolean(HasHitGetter.Invoke(__instance, null));
            _hasHitBeforeValid = true;
        }
        catch (Exception e)
        {
            Log(LogLevel.Warning, $"兄弟之路前缀异常（已忽略）：{e.GetType().Name} {e.Message}");
        }
    }

    /// <summary>FixedUpdate 后缀：只在 hasHit 从 false 跳到 true（第一次命中）时返还充能。</summary>
    private static void FixedUpdatePostfix(object __instance)
    {
        try
        {
            // _hasHitBeforeValid being true also means HasHitGetter was non-null in the prefix, so
            // the invoke below can use it.
            if (!IsEnabled || !_hasHitBeforeValid || __instance == null)
            {
                return;
            }
            bool nowHasHit = Convert.ToBoolean(HasHitGetter.Invoke(__instance, null));
            // Before false and now true triggers the refund. Once hasHit is already true it never
            // triggers again, however many enemies are hit later.
            if (_hasHitBefore || !nowHasHit)
            {
                return;
            }
            // 本帧第一次命中：characterBody -> skillLocator -> utility，返还充能。
            CharacterBody body = CharacterBodyGetter == null
                ? null
                : CharacterBodyGetter.Invoke(__instance, null) as CharacterBody;
            if (body == null || body.skillLocator == null)
            {
                return;
            }
            GenericSkill utility = body.skillLocator.utility;
            if (utility == null)
            {
                return;
            }
            // stock 未满才动计时；满则不动。
            if (utility.stock >= utility.maxStock)
            {
                return;
            }
            float interval = GetFinalRechargeInterval(utility);
            // Example: an interval of 8 seconds and a fraction of 0.5 add 4 seconds, half a
            // charge.
            float refund = interval * Fraction();
            // 等价于充能计时多走了返还比例那一段。
            utility.rechargeStopwatch += refund;
        }
        catch (Exception e)
        {
            Log(LogLevel.Warning, $"兄弟之路后缀异常（已忽略）：{e.GetType().Name} {e.Message}");
        }
    }

    /// <summary>取 GenericSkill 的充能间隔：先反射读 finalRechargeInterval，再试 GetFinalRechargeInterval()，最后兜底。</summary>
    private static float GetFinalRechargeInterval(GenericSkill skill)
    {
        // Looked up on every call. A non-positive reading falls through to the next source.
        FieldInfo finalField = AccessTools.Field(typeof(GenericSkill), "finalRechargeInterval");
        if (finalField != null)
        {
            float value = Convert.ToSingle(finalField.GetValue(skill));
            if (value > 0f)
            {
                return value;
            }
        }
        // Second source, used when the field is missing or holds zero or less.
        MethodInfo finalMethod = AccessTools.Method(typeof(GenericSkill), "GetFinalRechargeInterval");
        if (finalMethod != null)
        {
            float value = Convert.ToSingle(finalMethod.Invoke(skill, null));
            if (value > 0f)
            {
                return value;
            }
        }
        // 兜底读 baseRechargeInterval。
        return skill.baseRechargeInterval > 0f ? skill.baseRechargeInterval : 8f;
    }

    private static void Log(LogLevel level, string message)
    {
        _log?.Log(level, message);
    }
}
