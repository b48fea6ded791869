/*
 * Reworks MUL-T's transport-mode ramming damage through two independent patches. A postfix on
 * ToolbotDash.GetDamageBoostFromSpeed replaces the game's boost with one computed from the motor's
 * real velocity plus root motion, and records that speed in _lastSpeed. A prefix on
 * ToolbotDashImpact.OnEnter then rewrites the static knockback coefficient and, reusing
 * _lastSpeed, the impact state's damageBoostFromSpeed before the original OnEnter runs. Either
 * patch can be disabled, or fail to resolve, without stopping the other.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 运输模式（SHIFT）伤害调整。
    /// 伤害加成改按实际运动速度（velocity + rootMotion/dt）计算：`（ChargeCoefficient + 每 m/s 加成 × 速度）/ ChargeCoefficient`。
    /// <br/>
    /// 两个行为参数可单独关闭：`TransportModeSpeedDamageEnabled` 控制速度伤害，`TransportModeKnockbackDamageEnabled` 控制被逼停时的额外伤害。
    /// </summary>
    public static class TransportModeDamage
    {
        private const string Section = "Toolbot";
        /// <summary>
        /// Used when chargeDamageCoefficient cannot be read or is not above 0.01, which keeps the
        /// boost division away from zero.
        /// </summary>
        private const float FallbackChargeCoefficient = 2.5f;
        private const float DefaultSpeedDamage = 0.3f;
        private const float VanillaKnockbackMultiplier = 4f;
        private const float DefaultKnockbackMultiplier = 2f;
        /// <summary>
        /// Applies separately to each of the two log counters; neither counter is ever reset.
        /// </summary>
        private const int MaxLogs = 10;

        /// <summary>
        /// The characterBody getter on EntityState, invoked on the untyped __instance to reach the
        /// dashing body.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        private static readonly FieldInfo RootMotionField =
            AccessTools.Field(typeof(CharacterMotor), "rootMotion");
        /// <summary>
        /// Both coefficient fields are accessed with GetValue(null), so they are treated as static
        /// fields of ToolbotDash.
        /// </summary>
        private static readonly FieldInfo ChargeCoefficientField =
            AccessTools.Field(typeof(ToolbotDash), "chargeDamageCoefficient");
        private static readonly FieldInfo KnockbackCoefficientField =
            AccessTools.Field(typeof(ToolbotDash), "knockbackDamageCoefficient");
        private static readonly FieldInfo DamageBoostField =
            AccessTools.Field(typeof(ToolbotDashImpact), "damageBoostFromSpeed");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _speedDamage;
        private static ConfigEntry<float> _extraMultiplier;
        private static ConfigEntry<bool> _knockbackEnabled;
        private static ConfigEntry<float> _knockbackCoefficient;
        private static ManualLogSource _log;
        private static int _logCount;
        private static int _knockbackLogCount;
        /// <summary>
        /// Speed from the most recent boost computation, shared by every dashing body.
        /// ImpactOnEnterPrefix reuses it, so it stays 0 until the speed postfix has run at least
        /// once.
        /// </summary>
        private static float _lastSpeed;

        /// <summary>
        /// Returns false until Init binds the entry.
        /// </summary>
        public static bool IsEnabled { get { return _enabled != null && _enabled.Value; } }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section,
                "TransportModeSpeedDamageEnabled",
                true,
                "是否把运输模式（SHIFT）的伤害加成改成按实际运动速度计算。false = 原版（按移动速度属性）。");
            _speedDamage = cfg.Bind(
                Section,
                "TransportModeSpeedDamagePerMps",
                DefaultSpeedDamage,
                "运输模式（SHIFT）撞击时每 1 m/s 的实际运动速度额外加多少「倍攻击力」。"
                    + "0.3 = 每 1 m/s +30%×攻击力（速度 32 m/s 时：冲刺 250% + 960% = 1210%）。"
                    + "0 = 不做速度加成。");
            _extraMultiplier = cfg.Bind(
                Section,
                "TransportModeSpeedDamageExtraMultiplier",
                1f,
                "运输模式（SHIFT）伤害的整体额外倍率，在速度加成算完之后再乘。1 = 不加不减。");
            _knockbackEnabled = cfg.Bind(
                Section,
                "TransportModeKnockbackDamageEnabled",
                true,
                "是否调整运输模式（SHIFT）被重型敌人逼停时造成的额外伤害。false = 原版（4 倍）。");
            _knockbackCoefficient = cfg.Bind(
                Section,
                "TransportModeKnockbackDamageMultiplier",
                DefaultKnockbackMultiplier,
                "运输模式（SHIFT）被重型敌人逼停时，额外造成的伤害相当于「这次撞击正常伤害」的几倍。"
                    + "2 = 2 倍（推荐），4 = 原版。会跟着速度加成一起放大。");
        }

        public static void Patch(Harmony harmony)
        {
            // The speed and knockback halves use if/else rather than early returns, so disabling
            // or failing one still lets the other be installed.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "运输模式伤害加成：按配置保持原版（按移动速度属性），不挂补丁。");
            }
            else
            {
                MethodInfo target = AccessTools.Method(typeof(ToolbotDash), "GetDamageBoostFromSpeed");
                if (target == null)
                {
                    Log(LogLevel.Error, "运输模式伤害加成补丁失败：取不到 ToolbotDash.GetDamageBoostFromSpeed。");
                }
                else
                {
                    MethodInfo post = AccessTools.Method(typeof(TransportModeDamage), "GetDamageBoostFromSpeedPostfix");
                    harmony.Patch(target, postfix: new HarmonyMethod(post));
                    Log(LogLevel.Info, "运输模式伤害加成补丁已挂载：ToolbotDash.GetDamageBoostFromSpeed，每 1 m/s +"
                        + (SpeedDamage() * 100f).ToString("0") + "%×攻击力。");
                }
            }

            if (!KnockbackEnabled())
            {
                Log(LogLevel.Info, "运输模式逼停额外伤害：按配置保持原版（4 倍）。");
            }
            else if (KnockbackCoefficientField == null)
            {
                Log(LogLevel.Error, "运输模式撞停伤害补丁失败：取不到 ToolbotDash.knockbackDamageCoefficient。");
            }
            else
            {
                MethodInfo target = AccessTools.Method(typeof(ToolbotDashImpact), "OnEnter");
                if (target == null)
                {
                    Log(LogLevel.Error, "运输模式撞停伤害补丁失败：取不到 ToolbotDashImpact.OnEnter。");
                }
                else
                {
                    MethodInfo prefix = AccessTools.Method(typeof(TransportModeDamage), "ImpactOnEnterPrefix");
                    harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                    Log(LogLevel.Info, "运输模式逼停额外伤害补丁已挂载：ToolbotDashImpact.OnEnter，相当于正常撞击伤害的 "
                        + VanillaKnockbackMultiplier.ToString("0") + " 倍 → " + Knockback().ToString("0.##") + " 倍。");
                }
            }
        }

        public static string Summary()
        {
            // The knockback clause is appended only when that feature is on.
            string s = IsEnabled
                ? "运输模式伤害加成：改为按实际运动速度（velocity + rootMotion/dt），每 1m/s +" + (SpeedDamage() * 100f).ToString("0") + "%×攻击力"
                : "运输模式伤害：原版（按移动速度属性加成）";
            if (KnockbackEnabled())
            {
                s += "；逼停额外伤害：正常撞击的 " + VanillaKnockbackMultiplier.ToString("0")
                    + " 倍 → " + Knockback().ToString("0.##") + " 倍";
            }
            return s + "。";
        }

        // 按实际速度重算加成：（冲刺系数 + 每 m/s 加成 × 速度）/ 冲刺系数，至少为 1，再乘整体额外倍率。
        private static void GetDamageBoostFromSpeedPostfix(object __instance, ref float __result)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            try
            {
                float physical;
                float rootSpeed;
                // usedSpeed is the magnitude of the summed vectors, so physical plus rootSpeed in
                // the log can exceed it when the two vectors point different ways.
                float usedSpeed = CurrentSpeed(__instance, out physical, out rootSpeed);
                _lastSpeed = usedSpeed;

                float chargeCoefficient = ChargeCoefficient();
                float speedBonus = SpeedDamage() * usedSpeed;
                // With the defaults (coefficient 2.5, 0.3 per m/s, 32 m/s) this gives (2.5 + 9.6)
                // / 2.5 = 4.84, turning the dash's 250% into 1210%. SpeedDamage is never negative
                // and speed is a magnitude, so here the ratio is already at least 1.
                float boost = (chargeCoefficient + speedBonus) / chargeCoefficient;
                if (boost < 1f)
                {
                    boost = 1f;
                }
                // The game's own result is discarded. The extra multiplier is applied after the
                // floor of 1 and is not clamped, so it scales the final value directly.
                __result = boost * ExtraMultiplier();

                if (_logCount < MaxLogs)
                {
                    _logCount++;
                    Log(LogLevel.Info, "运输模式速度：物理 " + physical.ToString("0.##")
                        + " + rootMotion " + rootSpeed.ToString("0.##")
                        + " = 实际 " + usedSpeed.ToString("0.##")
                        + " m/s → 冲刺系数 " + chargeCoefficient.ToString("0.##")
                        + " + " + speedBonus.ToString("0.##")
                        + " = " + (chargeCoefficient + speedBonus).ToString("0.##")
                        + "（" + ((chargeCoefficient + speedBonus) * 100f).ToString("0") + "%）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "运输模式伤害加成补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 进入撞击状态前，把逼停额外伤害系数改为 冲刺系数 × 倍数，并按上次记录的速度写入伤害加成。
        private static void ImpactOnEnterPrefix(object __instance)
        {
            // Runs as a prefix, so the values written below are in place before the original
            // OnEnter reads them.
            if (!KnockbackEnabled() || KnockbackCoefficientField == null)
            {
                return;
            }
            try
            {
                // Read before overwriting. After the first impact this holds the value written
                // last time, so only the first log line shows the game's own coefficient.
                float vanilla = Convert.ToSingle(KnockbackCoefficientField.GetValue(null));
                float chargeCoefficient = ChargeCoefficient();
                // For example, 2.5 × 2 = 5, so a forced stop adds 500%; a multiplier of 4 would
                // give 10.
                float newValue = chargeCoefficient * Knockback();
                KnockbackCoefficientField.SetValue(null, newValue);

                // Uses _lastSpeed from the latest speed postfix call rather than this impact's own
                // motion, with the same boost formula; when _lastSpeed is 0 the boost is 1.
                float speedBonus = SpeedDamage() * _lastSpeed;
                float boost = (chargeCoefficient + speedBonus) / chargeCoefficient;
                if (boost < 1f)
                {
                    boost = 1f;
                }
                // The boost is written only when the speed feature is on. With it off, the impact
                // keeps its own boost while the knockback coefficient is still changed.
                if (DamageBoostField != null && __instance != null && IsEnabled)
                {
                    DamageBoostField.SetValue(__instance, boost * ExtraMultiplier());
                }

                if (_knockbackLogCount < MaxLogs)
                {
                    _knockbackLogCount++;
                    Log(LogLevel.Info, "运输模式逼停：额外伤害系数 " + (vanilla * 100f).ToString("0")
                        + "% → " + (newValue * 100f).ToString("0")
                        + "%（= 正常撞击 " + ((chargeCoefficient + speedBonus) * 100f).ToString("0")
                        + "% × " + Knockback().ToString("0.##") + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "运输模式逼停额外伤害补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static float CurrentSpeed(object state, out float physical, out float rootSpeed)
        {
            physical = 0f;
            rootSpeed = 0f;
            if (CharacterBodyGetter == null)
            {
                return 0f;
            }
            CharacterBody body = CharacterBodyGetter.Invoke(state, null) as CharacterBody;
            // Returning 0 when the body or motor is missing makes the boost exactly 1 before the
            // extra multiplier.
            if (body == null || body.characterMotor == null)
            {
                return 0f;
            }
            CharacterMotor motor = body.characterMotor;
            physical = motor.velocity.magnitude;

            // rootMotion 是本帧额外给的位移（米），转成 m/s 要除以 deltaTime。
            Vector3 root = Vector3.zero;
            if (RootMotionField != null)
            {
                object value = RootMotionField.GetValue(motor);
                if (value is Vector3)
                {
                    root = (Vector3)value;
                }
            }
            // The frame time falls back from deltaTime to fixedDeltaTime to 1/60 s, so a zero or
            // tiny value cannot inflate the division. Example: 0.5 m of root motion in a 0.02 s
            // frame counts as 25 m/s.
            float dt = Time.deltaTime;
            if (dt < 0.0001f)
            {
                dt = Time.fixedDeltaTime;
            }
            if (dt < 0.0001f)
            {
                dt = 0.016666668f;
            }
            rootSpeed = root.magnitude / dt;
            return (motor.velocity + root / dt).magnitude;
        }

        private static float ChargeCoefficient()
        {
            float value = FallbackChargeCoefficient;
            if (ChargeCoefficientField != null)
            {
                try
                {
                    value = Convert.ToSingle(ChargeCoefficientField.GetValue(null));
                }
                catch (Exception) { value = FallbackChargeCoefficient; }
            }
            // Falls back to 2.5 for a missing field, a failed read, or a value at or below 0.01.
            return value > 0.01f ? value : FallbackChargeCoefficient;
        }

        private static float SpeedDamage()
        {
            // Negative config values clamp to 0, which turns the speed bonus off.
            return (_speedDamage == null) ? DefaultSpeedDamage : Mathf.Max(0f, _speedDamage.Value);
        }

        private static float ExtraMultiplier()
        {
            return (_extraMultiplier == null) ? 1f : _extraMultiplier.Value;
        }

        private static bool KnockbackEnabled()
        {
            // Returns false until Init binds the entry, matching IsEnabled.
            return _knockbackEnabled != null && _knockbackEnabled.Value;
        }

        private static float Knockback()
        {
            return (_knockbackCoefficient == null) ? DefaultKnockbackMultiplier : _knockbackCoefficient.Value;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
