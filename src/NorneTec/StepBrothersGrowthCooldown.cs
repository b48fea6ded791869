/*
 * Makes the StepBrothers utility skill's cooldown shrink with the controller's growth level, using
 * base × divisor / (divisor + growth). Init binds the switch, the base and the divisor, and Patch
 * attaches a postfix to RoR2.FalseSonController.Update. On each Update the postfix reads the
 * controller's characterBody and growthLevel by reflection and takes the body's utility
 * GenericSkill. It checks the skill's name token, then writes overriddenRechargeInterval and calls
 * RecalculateValues. The write is skipped when the stored override already matches, so the refresh
 * and its log line happen only when the result changes.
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
/// 「兄弟之路」（SHIFT）的冷却改由「成长」属性决定：
/// 冷却 = 基础值 ×（除数 /（除数 + 成长））。
/// 怎么改的：在 RoR2.FalseSonController.Update 之后写 GenericSkill.overriddenRechargeInterval，
/// 再用 RecalculateValues() 刷新技能数值。
/// </summary>
public static class StepBrothersGrowthCooldown
{
    private const string Section = "FalseSon";
    /// <summary>
    /// The skill is identified by this token alone, compared case-insensitively, so any other
    /// utility skill keeps its own cooldown.
    /// </summary>
    private const string NameToken = "FALSESON_UTILITY_NAME";
    private const float DefaultBaseCooldown = 8f;
    /// <summary>
    /// With base 8 and divisor 8, growth 8 gives 8 × 8 / 16 = 4 seconds.
    /// </summary>
    private const float DefaultDivisor = 8f;

    private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
    /// <summary>
    /// If this field is missing, the body is null on every call and the postfix returns without
    /// doing anything.
    /// </summary>
    private static readonly FieldInfo? CharacterBodyField = ControllerType == null
        ? null
        : AccessTools.Field(ControllerType, "characterBody");
    /// <summary>
    /// If this getter is missing, growth stays 0 and the cooldown equals the base.
    /// </summary>
    private static readonly MethodInfo? GrowthLevelGetter = ControllerType == null
        ? null
        : AccessTools.PropertyGetter(ControllerType, "growthLevel");

    private static ConfigEntry<bool>? _enabled;   // 总开关
    private static ConfigEntry<float>? _baseCooldown;  // 「兄弟之路」的基础冷却（成长 0 时的秒数）
    private static ConfigEntry<float>? _divisor;  // 冷却公式里的除数
    private static ManualLogSource? _log;

    /// <summary>绑定配置（只绑定，不挂补丁）。</summary>
    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(
            Section, "StepBrothersGrowthCooldownEnabled", true,
            "SHIFT「兄弟之路」的冷却是否改由「成长」缩短。");
        _baseCooldown = cfg.Bind(
            Section, "StepBrothersGrowthCooldownBase", DefaultBaseCooldown,
            "「兄弟之路」的基础冷却（秒），也就是 0 成长时的冷却。");
        _divisor = cfg.Bind(
            Section, "StepBrothersGrowthCooldownDivisor", DefaultDivisor,
            "冷却公式里的除数：冷却 = 基础 ×（除数 /（除数 + 成长））。8 = 0 成长 8 秒、8 成长 4 秒、40 成长 1.33 秒。");
    }

    /// <summary>返回一行配置摘要。</summary>
    public static string Summary()
    {
        if (!IsEnabled)
        {
            return " [兄弟之路冷却:原版]";
        }
        // Uses the sanitized values, so with defaults it shows 8×(8/(8+…)); 0.## drops trailing
        // zeros.
        return $" [兄弟之路冷却:{BaseCooldown():0.##}×({Divisor():0.##}/({Divisor():0.##}+成长))]";
    }

    // ================= 总控：只有配置允许时才生效 =================

    private static bool IsEnabled => _enabled == null || _enabled.Value;

    /// <summary>实际要写入的基础值（配置有默认值，这里只做无效值兜底）。</summary>
    private static float BaseCooldown()
    {
        float value = _baseCooldown != null ? _baseCooldown.Value : DefaultBaseCooldown;
        return value > 0f ? value : DefaultBaseCooldown;
    }

    /// <summary>实际使用的除数（配置有默认值，这里只做无效值兜底）。</summary>
    private static float Divisor()
    {
        float value = _divisor != null ? _divisor.Value : DefaultDivisor;
        // Rejecting zero and negatives keeps divisor / (divisor + growth) at or below 1 for
        // non-negative growth, so the cooldown never exceeds the base.
        return value > 0f ? value : DefaultDivisor;
    }

    /// <summary>把 Update 后缀补丁挂到 RoR2.FalseSonController.Update。</summary>
    public static void Patch(Harmony harmony)
    {
        if (!IsEnabled)
        {
            Log(LogLevel.Info, "兄弟之路冷却：按配置保持原版。");
            return;
        }
        if (ControllerType == null)
        {
            Log(LogLevel.Error, "兄弟之路冷却补丁失败：取不到 RoR2.FalseSonController 类型。");
            return;
        }
        MethodInfo update = AccessTools.Method(ControllerType, "Update");
        if (update == null)
        {
            Log(LogLevel.Error, "兄弟之路冷却补丁失败：取不到 FalseSonController.Update。");
            return;
        }
        harmony.Patch(
            update,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(StepBrothersGrowthCooldown), nameof(UpdatePostfix))));
        Log(LogLevel.Info, $"补丁已挂载：FalseSonController.Update <- StepBrothersGrowthCooldown.UpdatePostfix（兄弟之路冷却 = {BaseCooldown():0.##}×({Divisor():0.##}/({Divisor():0.##}+成长))）");
    }

    // ================= 补丁：Update 后缀，重算冷却覆写值 =================

    /// <summary>FalseSonController.Update 后缀：按当前成长重算「兄弟之路」覆写冷却。</summary>
    private static void UpdatePostfix(object __instance)
    {
        if (!IsEnabled || __instance == null)
        {
            return;
        }
        try
        {
            CharacterBody? body = CharacterBodyField == null
                ? null
                : CharacterBodyField.GetValue(__instance) as CharacterBody;
            if (body == null || body.skillLocator == null)
            {
                return;
            }
            GenericSkill utility = body.skillLocator.utility;
            // Returns without touching the override when another skill sits in the utility slot.
            if (utility == null || !IsStepOfBrothers(utility.skillDef))
            {
                return;
            }

            int growth = 0;
            if (GrowthLevelGetter != null)
            {
                // Convert.ToInt32 accepts whatever numeric type the getter returns. A failing
                // invoke throws and is caught below.
                growth = Convert.ToInt32(GrowthLevelGetter.Invoke(__instance, null));
            }

            float baseValue = BaseCooldown();
            float divisor = Divisor();
            // Example: base 8, divisor 8, growth 40 gives 8 × 8 / 48 ≈ 1.33 seconds; growth is
            // promoted to float.
            float cooldown = baseValue * (divisor / (divisor + growth));
            float? current = utility.overriddenRechargeInterval;
            // This runs every frame, so without the 0.0001 tolerance check RecalculateValues and
            // the log line would run every frame too.
            if (current.HasValue && Math.Abs(current.Value - cooldown) < 0.0001f)
            {
                return;
            }
            utility.overriddenRechargeInterval = cooldown;
            // Called after the override is set so that the skill's recharge values are recomputed
            // from it.
            utility.RecalculateValues();
            Log(LogLevel.Info, $"兄弟之路冷却：成长 {growth} → {cooldown:0.##} 秒（{baseValue:0.##}×({divisor:0.##}/({divisor:0.##}+{growth})))。");
        }
        catch (Exception e)
        {
            // There is no once flag here, so an error that repeats is logged on every Update.
            Log(LogLevel.Warning, $"兄弟之路冷却补丁异常（已忽略）：{e.GetType().Name} {e.Message}");
        }
    }

    /// <summary>按 skillNameToken 判定是否「兄弟之路」。</summary>
    private static bool IsStepOfBrothers(SkillDef? def)
    {
        if (def == null)
        {
            return false;
        }
        // A null token does not equal NameToken, so it returns false.
        return string.Equals(def.skillNameToken, NameToken, StringComparison.OrdinalIgnoreCase);
    }

    private static void Log(LogLevel level, string message)
    {
        _log?.Log(level, message);
    }
}
