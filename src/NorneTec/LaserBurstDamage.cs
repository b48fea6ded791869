/*
 * Overwrites the static damage coefficient of the False Son laser burst state through reflection,
 * so every burst reads the configured value. Init binds three config entries and should run before
 * Patch and Summary read them; until then each getter falls back to enabled, growth scaling on and
 * a base of 10. Patch looks up FireBurstLaser and OnEnter by name and hooks both to
 * EnsureCoefficient. EnsureCoefficient computes the target, compares it with the field and writes
 * only when they differ. Growth is read on each call from the calling state's body, so the shared
 * static field holds whatever the latest caller computed.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    // R「激光迸射」（Laser Burst）伤害修改。
    //
    // LaserFatherBurst.damageCoefficient 是静态字段，原版 12.5（1250%）。
    // 挂在 LaserFatherBurst.FireBurstLaser（prefix）和 OnEnter（postfix）上，每次都把它写成设定的基础倍率；
    // LaserBurstGrowthScalingEnabled = true 时再乘 (1 + 成长 × 0.125)，8 成长翻倍。
    public static class LaserBurstDamage
    {
        /// <summary>
        /// Same section string as the other FalseSon patches, so key names must not clash within
        /// it.
        /// </summary>
        private const string Section = "FalseSon";
        /// <summary>
        /// Used only as the fallback when the field read is not a float, and in log text; it is
        /// never written to the field.
        /// </summary>
        private const float VanillaCoefficient = 12.5f;
        private const float DefaultCoefficient = 10f;
        /// <summary>
        /// Each growth point adds 12.5% of the base: growth 4 with base 10 gives 10 × (1 + 0.5) =
        /// 15.
        /// </summary>
        private const float GrowthScalePerPoint = 0.125f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _coefficient;
        private static ConfigEntry<bool> _growthScaling;
        private static ManualLogSource _log;
        /// <summary>
        /// One-shot flags, so each of the two log messages appears once per process rather than on
        /// every burst.
        /// </summary>
        private static bool _logged;
        private static bool _growthLogged;

        /// <summary>
        /// Bind creates each key with its default if it is absent. Later reads go through .Value,
        /// so EnsureCoefficient sees the value current at each call.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "LaserBurstDamageEnabled",
                true,
                "R「激光迸射」是否把伤害倍率改成下面那个值（原版 1250%）。\n"
                + "true = 改成设定的倍率；false = 保持原版 1250%。");
            _coefficient = cfg.Bind(
                Section,
                "LaserBurstDamageCoefficient",
                DefaultCoefficient,
                "R「激光迸射」的基础伤害倍率。原版 12.5（1250%），默认改成 10（1000%）。\n"
                + "该值直接乘角色攻击力（damageStat），不再随成长变化。");
            _growthScaling = cfg.Bind(
                Section,
                "LaserBurstGrowthScalingEnabled",
                false,
                "激光迸射的实际倍率是否受成长提升。现版本固定为基础倍率，不再随成长变化。");
        }

        /// <summary>
        /// Base 10 renders as 1000%; the growth suffix is appended only while scaling is on.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [激光迸射:原版倍率]";
            string s = " [激光迸射:伤害" + (Target() * 100f).ToString("0") + "%";
            if (GrowthScaling()) s += ",成长+12.5%/点";
            return s + "]";
        }

        /// <summary>
        /// A null entry means Init has not run yet, and that case counts as enabled.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Because of the null-as-true rule, growth scaling counts as on before Init even though
        /// the bound default is false.
        /// </summary>
        private static bool GrowthScaling() => _growthScaling == null || _growthScaling.Value;
        private static float Target()
        {
            // Zero or negative values fall back to 10, so a config of 0 or -5 still yields 10 and
            // the target is always positive.
            float v = _coefficient == null ? DefaultCoefficient : _coefficient.Value;
            return v > 0f ? v : DefaultCoefficient;
        }

        /// <summary>
        /// The enable switch is checked once here; if it is off, no hook is installed at all. A
        /// missing field or FireBurstLaser also stops all hooking, while a missing OnEnter leaves
        /// only the prefix in place.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled) { Log(LogLevel.Info, "激光迸射伤害：按配置保持原版 1250%。"); return; }
            if (DamageField == null)
            { Log(LogLevel.Error, "激光迸射伤害补丁失败：取不到 LaserFatherBurst.damageCoefficient。"); return; }
            MethodInfo target = AccessTools.Method(BurstType, "FireBurstLaser");
            if (target == null)
            { Log(LogLevel.Error, "激光迸射伤害补丁失败：取不到 LaserFatherBurst.FireBurstLaser。"); return; }
            // The prefix writes the field before FireBurstLaser's body runs, so that same call
            // already uses the new value.
            harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstDamage), nameof(EnsureCoefficientPrefix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherBurst.FireBurstLaser <- EnsureCoefficientPrefix"
                + "（读伤害系数前写回 " + (Target() * 100f).ToString("0") + "% 基础倍率"
                + (GrowthScaling() ? "，再按成长 ×12.5%/点加成" : "") + "）");

            MethodInfo onEnter = AccessTools.Method(BurstType, "OnEnter");
            if (onEnter == null)
            { Log(LogLevel.Warning, "激光迸射伤害：取不到 OnEnter，仅 FireBurstLaser 补丁生效。"); return; }
            // The OnEnter postfix writes the field again as soon as the state has entered, before
            // any fire.
            harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstDamage), nameof(EnsureCoefficientPostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherBurst.OnEnter <- EnsureCoefficientPostfix"
                + "（兜底，伤害倍率 " + (Target() * 100f).ToString("0") + "%）");
        }

        // damageCoefficient 是 LaserFatherBurst 的静态字段，写一次全局生效。
        public static void EnsureCoefficientPrefix(object __instance) { EnsureCoefficient(__instance); }
        public static void EnsureCoefficientPostfix(object __instance) { EnsureCoefficient(__instance); }

        /// <summary>
        /// Example with base 10, scaling on and growth 2: 10 × (1 + 0.25) = 12.5. If the field
        /// already reads 12.5, Approximately skips the write. Any exception is logged as a warning
        /// and swallowed, so the patched game method still runs.
        /// </summary>
        private static void EnsureCoefficient(object state)
        {
            try
            {
                // Rechecked on every call, so turning the switch off after patching stops further
                // writes.
                if (!IsEnabled || DamageField == null) return;
                int growth = GrowthOf(state);
                float coefficient = Target() * (1f + (GrowthScaling() ? growth * GrowthScalePerPoint : 0f));
                // A non-float read is treated as 12.5, but only for the comparison and the log.
                float current = DamageField.GetValue(null) is float v ? v : VanillaCoefficient;
                if (!Mathf.Approximately(current, coefficient))
                    DamageField.SetValue(null, coefficient);
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "激光迸射伤害：原版 " + (VanillaCoefficient * 100f).ToString("0")
                        + "% → 基础 " + (Target() * 100f).ToString("0") + "%（读取到原值 " + (current * 100f).ToString("0") + "%），成长加成 "
                        + (GrowthScaling() ? (growth * GrowthScalePerPoint * 100f).ToString("0") + "%" : "关闭") + "。");
                }
                // Logged separately at the first call with positive growth, because the first log
                // may have come at growth 0.
                if (GrowthScaling() && growth > 0 && !_growthLogged)
                {
                    _growthLogged = true;
                    Log(LogLevel.Info, "激光迸射成长加成：成长 " + growth + " × 基础 " + (Target() * 100f).ToString("0")
                        + "% × 12.5% = +" + (growth * GrowthScalePerPoint * Target() * 100f).ToString("0")
                        + "%，实际 " + (coefficient * 100f).ToString("0") + "%（8 成长翻倍）。");
                }
            }
            catch (Exception e)
            { Log(LogLevel.Warning, "激光迸射伤害异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
        }

        // 经 state.characterBody 找到 FalseSonController，读 growthLevel。
        private static int GrowthOf(object state)
        {
            // Each missing link, from scaling being off to a body without the controller, returns
            // 0, which keeps the factor at 1.
            if (!GrowthScaling() || state == null || CharacterBodyProperty == null || ControllerType == null
                || GrowthLevelProperty == null) return 0;
            var body = CharacterBodyProperty.GetValue(state, null) as CharacterBody;
            if (body == null) return 0;
            var ctrl = body.GetComponent(ControllerType);
            if (ctrl == null) return 0;
            object g = GrowthLevelProperty.GetValue(ctrl, null);
            // A non-int result, including null, also counts as 0.
            return g is int n ? n : 0;
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }

        /// <summary>
        /// Resolved once by full type name when the class initializes. A null here leaves
        /// DamageField null, and then Patch installs nothing.
        /// </summary>
        private static readonly Type BurstType = AccessTools.TypeByName("EntityStates.FalseSon.LaserFatherBurst");
        private static readonly FieldInfo DamageField = BurstType == null ? null : AccessTools.Field(BurstType, "damageCoefficient");
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        private static readonly PropertyInfo GrowthLevelProperty = ControllerType == null ? null : AccessTools.Property(ControllerType, "growthLevel");
        /// <summary>
        /// Looked up on the EntityState base type, so GrowthOf can read the body from any state
        /// instance.
        /// </summary>
        private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");
    }
}
