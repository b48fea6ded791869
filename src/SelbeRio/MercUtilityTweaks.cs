/*
 * Overrides the damage coefficients of two Mercenary dash states, and can let Blinding Assault
 * chain its next dash without landing a hit. All of this is driven by BepInEx config entries bound
 * in Init. Init must run before Patch and ApplyCoefficients: it sets the logger, binds the entries
 * and looks up the static Assaulter field. Patch installs prefixes on AuthorityModifyOverlapAttack
 * of FocusedAssaultDash and Assaulter2, which both funnel into ApplyInstanceCoefficient, and a
 * postfix on Assaulter2.OnEnter that sets grantAnotherDash. ApplyCoefficients separately
 * overwrites the static Assaulter coefficient. Each path turns exceptions into a single log line,
 * and one-shot flags limit every baseline log to one line.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using UnityEngine;
using BepInEx.Logging;

namespace SelbeRio
{
    /// <summary>
    /// 雇佣兵辅助技能的 3 个改动，参数全部放 BepInEx 配置文件（改完重开游戏生效）：
    ///
    /// 一、盲目突击（EntityStates.Merc.Assaulter2）——「BlindingAssault」配置节：
    ///     伤害系数可配，默认 4（= 400%），在 AuthorityModifyOverlapAttack 前缀里写回实例字段；
    ///     另外把 EntityStates.Merc.Assaulter 的静态 damageCoefficient 也覆写成同一个值。
    /// 二、凝神一击（EntityStates.Merc.FocusedAssaultDash）——「FocusedAssault」配置节：
    ///     可配，默认 8（= 800%），逻辑同上。
    /// 三、盲目突击免命中续段 —— 开关 RemoveHitRequirement，默认 true：
    ///     Assaulter2.OnEnter 之后把实例字段 grantAnotherDash 置 true（原版要命中才给）。
    ///
    /// 反射取不到或出任何异常时只打一条日志，游戏继续原版；首次写入时打一条基准日志，
    /// 方便确认系数真的被改到。
    /// </summary>
    public static class MercUtilityTweaks
    {
        /// <summary>
        /// Values are read at each use. A coefficient of 0 or below means the game's own value is
        /// left alone.
        /// </summary>
        private static ConfigEntry<float> _blindingCoefficient;   // 盲目突击每段系数，默认 4
        private static ConfigEntry<bool> _removeHitRequirement;   // 盲目突击免命中续段开关，默认 true
        private static ConfigEntry<float> _focusedCoefficient;    // 凝神一击系数，默认 8
        private static ManualLogSource _log;

        // Assaulter 的静态伤害系数；取不到时为 null（跳过静态部分）
        private static FieldInfo _assaulterStaticField;
        // 静态原版基准值只记录/打印一次（首次写入时）
        private static bool _assaulterStaticLogged;

        // 各状态的原版基准值（首次写入时打一条 BepInEx 日志，方便确认补丁真的生效）
        private static bool _focusedLogged;
        /// <summary>
        /// Passed by ref into ApplyInstanceCoefficient so the shared helper can flip the flag that
        /// belongs to the calling prefix.
        /// </summary>
        private static bool _blindingLogged;
        // 免命中续段生效日志只打印一次
        private static bool _dashGrantedLogged;

        /// <summary>
        /// 配置入口（启动时调用一次），声明后 BepInEx 会把 [BlindingAssault]、[FocusedAssault]
        /// 写进配置文件，用户首次运行后可以改数值再重开生效。
        /// </summary>
        public static void Init(
            ConfigFile cfg,
            ManualLogSource logger)
        {
            // The logger is stored first so the warning below can go through Log, which silently
            // drops messages while _log is null.
            _log = logger;
            // If the file already holds this section and key, Bind uses that value instead of the
            // default 4, so a user's edit takes effect on the next launch.
            _blindingCoefficient = cfg.Bind(
                "BlindingAssault", "DamageCoefficient", 4f,
                "「盲目突击」每段冲刺的伤害系数（百分比）。4 = 400%（原版是 3 = 300%）。\n"
                + "填 0 或负数 = 不改这项，保持原版 300%。");
            _removeHitRequirement = cfg.Bind(
                "BlindingAssault", "RemoveHitRequirement", true,
                "是否移除「必须命中敌人才能进行下一段突击」的限制。\n"
                + "true = 不管有没有打中都给下一段（原版只有命中才追加充能），false = 保持原版。");
            _focusedCoefficient = cfg.Bind(
                "FocusedAssault", "DamageCoefficient", 8f,
                "「凝神一击」的伤害系数（百分比）。8 = 800%（原版是 7 = 700%）。\n"
                + "填 0 或负数 = 不改这项，保持原版 700%。");

            // Assaulter 的静态伤害系数字段（仅 damageCoefficient）。
            Type assaulter = AccessTools.TypeByName("EntityStates.Merc.Assaulter");
            // TypeByName gives null when the type cannot be found, which leaves the static field
            // null; ApplyCoefficients then returns at once.
            if (assaulter != null)
            {
                _assaulterStaticField = AccessTools.Field(assaulter, "damageCoefficient");
            }
            // Covers both cases: the type is missing, or the type exists but has no
            // damageCoefficient field.
            if (_assaulterStaticField == null)
            {
                Log(LogLevel.Warning, "盲目突击静态伤害系数取不到（EntityStates.Merc.Assaulter.damageCoefficient），只改 Assaulter2 的实例系数；通常不影响效果。");
            }
        }

        /// <summary>启动横幅里的一行摘要（显示当前生效的数值）。</summary>
        public static string Summary()
        {
            // Null entries mean Init has not run; the banner then shows the defaults 4 and 8.
            float blinding = _blindingCoefficient == null ? 4f : _blindingCoefficient.Value;
            float focused = _focusedCoefficient == null ? 8f : _focusedCoefficient.Value;
            // Example: a coefficient of 4 prints (4 * 100).ToString("0") + "%" = "400%", while 0
            // or -1 prints the vanilla label instead. A null hit-requirement entry still shows the
            // no-hit tag.
            return " [盲目突击:"
                   + (blinding > 0f ? (blinding * 100f).ToString("0") + "%" : "原版 300%")
                   + "]"
                   + " [凝神一击:"
                   + (focused > 0f ? (focused * 100f).ToString("0") + "%" : "原版 700%")
                   + "]"
                   + (_removeHitRequirement == null || _removeHitRequirement.Value
                      ? " [突击:免命中续段]"
                      : "");
        }

        /// <summary>
        /// 把 Assaulter 的静态伤害系数覆写成「盲目突击」的配置值。
        /// </summary>
        public static void ApplyCoefficients()
        {
            // Returns when Init found no static field, or when Init has not run yet.
            if (_assaulterStaticField == null)
            {
                return;
            }
            float blindingCoeff = _blindingCoefficient == null ? 4f : _blindingCoefficient.Value;
            // A configured value of 0 or below means keep the game's own static value.
            if (blindingCoeff <= 0f)
            {
                return;
            }
            try
            {
                // GetValue(null) reads a static field. Convert.ToSingle turns the boxed value into
                // a float so it can be compared.
                float baseline = Convert.ToSingle(_assaulterStaticField.GetValue(null));
                // A non-positive baseline is treated as not read, so nothing is written.
                if (baseline <= 0f)
                {
                    return;
                }
                // Only the first call that gets this far logs, even if later calls see a different
                // baseline.
                if (!_assaulterStaticLogged)
                {
                    _assaulterStaticLogged = true;
                    Log(LogLevel.Info,
                        "盲目突击静态伤害系数基准 = " + baseline.ToString("0.##") +
                        "（= " + (baseline * 100f).ToString("0") + "%），将覆写为 " + blindingCoeff.ToString("0.##") + "。");
                }
                // Example: baseline 3 and config 4 differ by 1, so 4 is written. A later call that
                // reads 4 finds a difference of 0 and writes nothing.
                if (Mathf.Abs(baseline - blindingCoeff) > 0.0001f)
                {
                    _assaulterStaticField.SetValue(null, blindingCoeff);
                }
            }
            catch (Exception e)
            {
                // The static field keeps whatever value it had, and the game carries on.
                Log(LogLevel.Warning, "盲目突击静态伤害系数覆写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // =====================================================================
        // 补丁：把凝神一击 / 盲目突击实例系数写成配置值（默认 8 / 4），并挂免命中续段
        // =====================================================================
        public static void Patch(Harmony harmony)
        {
            // Each PatchInstance call stands alone: a missing target only skips that one prefix,
            // and the OnEnter postfix below is still attempted.
            PatchInstance(harmony, "EntityStates.Merc.FocusedAssaultDash", nameof(FocusedAssaultDamagePrefix), "凝神一击伤害系数");
            PatchInstance(harmony, "EntityStates.Merc.Assaulter2", nameof(BlindingAssaultDamagePrefix), "盲目突击伤害系数");

            // 「免命中续段」：补 Assaulter2.OnEnter 后缀，冲刺开始即把 grantAnotherDash 置 true。
            Type t = AccessTools.TypeByName("EntityStates.Merc.Assaulter2");
            // Null-safe chain: a missing type and a missing method both end up as target == null.
            MethodInfo target = t == null ? null : AccessTools.Method(t, "OnEnter");
            if (target == null)
            {
                Log(LogLevel.Error, "「免命中续段」补丁失败：找不到 EntityStates.Merc.Assaulter2.OnEnter。");
                return;
            }
            try
            {
                // Harmony fills the postfix's object __instance parameter with the Assaulter2
                // state that just ran OnEnter.
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(MercUtilityTweaks), nameof(Assaulter2OnEnterPostfix))));
                Log(LogLevel.Info, "补丁已挂载：Assaulter2.OnEnter <- Assaulter2OnEnterPostfix()（盲目突击免命中续段）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "「免命中续段」补丁挂载失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Resolves typeName.AuthorityModifyOverlapAttack and hooks the named prefix from this
        /// class onto it. Any lookup or Patch failure is logged as an error, and that target stays
        /// unpatched.
        /// </summary>
        private static void PatchInstance(Harmony harmony, string typeName, string prefixName, string label)
        {
            Type t = AccessTools.TypeByName(typeName);
            MethodInfo target = t == null ? null : AccessTools.Method(t, "AuthorityModifyOverlapAttack");
            if (target == null)
            {
                Log(LogLevel.Error, label + "补丁失败：找不到 " + typeName + ".AuthorityModifyOverlapAttack。");
                return;
            }
            try
            {
                // A prefix runs before the original method body, so the instance field is already
                // rewritten when that body executes.
                harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(MercUtilityTweaks), prefixName)));
                Log(LogLevel.Info, "补丁已挂载：" + typeName + ".AuthorityModifyOverlapAttack <- " + prefixName + "()（" + label + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, label + "补丁挂载失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 两个前缀都按实例字段覆写（__instance 是 object，一次性读值/写值）。
        public static void FocusedAssaultDamagePrefix(object __instance)
        {
            // The fallback 8 is used only when the config entry is null.
            ApplyInstanceCoefficient(__instance, _focusedCoefficient, 8f, "凝神一击", ref _focusedLogged);
        }
        public static void BlindingAssaultDamagePrefix(object __instance)
        {
            // Same helper, with the Blinding Assault entry, fallback 4 and its own log flag.
            ApplyInstanceCoefficient(__instance, _blindingCoefficient, 4f, "盲目突击", ref _blindingLogged);
        }

        /// <summary>
        /// Assaulter2.OnEnter 的后缀：开关打开时把实例字段 grantAnotherDash 置 true，
        /// 效果 = 冲刺开始即视为可追加下一段（原版要命中敌人才给）。
        /// 字段用 __instance.GetType() 反射取，取不到就跳过；异常只打日志。
        /// </summary>
        public static void Assaulter2OnEnterPostfix(object __instance)
        {
            try
            {
                // A null entry (Init not run) also returns here. The field is only set once the
                // switch is bound and reads true.
                if (_removeHitRequirement == null || !_removeHitRequirement.Value || __instance == null)
                {
                    return;
                }
                // The field is looked up on the runtime type at every call and is not cached. A
                // missing field is a silent no-op.
                FieldInfo field = AccessTools.Field(__instance.GetType(), "grantAnotherDash");
                if (field == null)
                {
                    return;
                }
                // Runs after the original OnEnter has finished, so any value OnEnter assigned to
                // grantAnotherDash is overwritten with true.
                field.SetValue(__instance, true);
                if (!_dashGrantedLogged)
                {
                    _dashGrantedLogged = true;
                    Log(LogLevel.Info, "盲目突击「免命中续段」已生效：冲刺开始即视为可追加下一段（原版要命中才给，grantAnotherDash = true）。");
                }
            }
            catch (Exception e)
            {
                // Swallowed so a reflection failure never breaks the dash state.
                Log(LogLevel.Warning, "盲目突击「免命中续段」异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 读实例字段 damageCoefficient，与配置系数（配置缺失时用 fallback）不同就写值，
        /// 首次写入打基准日志。任何异常只打一条 Warning，绝不阻断原版挥动。
        /// </summary>
        private static void ApplyInstanceCoefficient(
            object instance,
            ConfigEntry<float> entry,
            float fallback,
            string label,
            ref bool logged)
        {
            try
            {
                // Called from both prefixes at every AuthorityModifyOverlapAttack, so the early
                // returns keep the common path cheap.
                float coefficient = entry == null ? fallback : entry.Value;
                if (coefficient <= 0f || instance == null)
                {
                    return;
                }
                // Looked up on the runtime type of the state object. If the field is missing, the
                // instance is left untouched.
                FieldInfo field = AccessTools.Field(instance.GetType(), "damageCoefficient");
                if (field == null)
                {
                    return;
                }
                // Reads the value the state currently holds, before this prefix changes it.
                float baseline = Convert.ToSingle(field.GetValue(instance));
                // baseline <= 0 视为没拿到基准，不写，保持游戏原值。
                if (baseline <= 0f)
                {
                    return;
                }
                if (!logged)
                {
                    // The flag is passed by ref, so setting it here updates the caller's static
                    // field (_focusedLogged or _blindingLogged).
                    logged = true;
                    Log(LogLevel.Info,
                        label + "原版伤害系数基准 = " + baseline.ToString("0.##") +
                        "（= " + (baseline * 100f).ToString("0") + "%），将覆写为 " + coefficient.ToString("0.##") + "（= " + (coefficient * 100f).ToString("0") + "%）。");
                }
                // Example: an Assaulter2 field reading 3 with config 4 logs "3 (= 300%)… 4 (=
                // 400%)" once and writes 4. If the field already reads 4, the difference is 0 and
                // no write happens.
                if (Mathf.Abs(baseline - coefficient) > 0.0001f)
                {
                    field.SetValue(instance, coefficient);
                }
            }
            catch (Exception e)
            {
                // Any reflection or conversion error is logged as a warning and the original
                // method then runs with its own value.
                Log(LogLevel.Warning, label + "伤害系数覆写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Every message gets the "[SelbeRio] " prefix. Messages are dropped while no logger is
        /// attached.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, "[SelbeRio] " + message);
            }
        }
    }
}
