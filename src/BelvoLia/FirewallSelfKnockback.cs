/*
 * Scales the Firewall shield's self-knockback by changing a static force field on the FireShield
 * entity state only while its FireProjectile method runs. Init binds the multiplier, then Patch
 * attaches a Harmony prefix and postfix around that method. The prefix reads the field, keeps the
 * original in Harmony's __state and writes the scaled value; the postfix writes the original back.
 * Because the field is static, anything that reads it during that call sees the scaled value. Init
 * must run before Patch, otherwise the 1.5 default is used.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BelvoLia
{
    // OP「FIREWALL」ALT-SHIFT 释放护盾时给自己的反向推力（反向速度）改为可配置，缺省 ×1.5。
    //
    // 推力取自 EntityStates.DroneTech.Weapon.FireShield 的静态字段 selfKnockbackForce。
    //
    // 实现：用 prefix/postfix 包住 FireProjectile，临时改静态字段再还原，只选 FireShield 这一个状态；
    // 乘数 ≤ 0 时保持原版（目标状态找不到也不打补丁）。
    internal static class FirewallSelfKnockback
    {
        private const string Section = "Operator";
        private const string StateName = "EntityStates.DroneTech.Weapon.FireShield";
        private const string FieldName = "selfKnockbackForce";
        private const string MethodName = "FireProjectile";
        private const float DefaultMultiplier = 1.5f;

        /// <summary>
        /// Null until Init runs; Multiplier() then falls back to DefaultMultiplier.
        /// </summary>
        private static ConfigEntry<float> _multiplier;
        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first successful boost, so the before and after values are logged only
        /// once per process.
        /// </summary>
        private static bool _reported;

        // EntityStates.DroneTech.Weapon.FireShield.selfKnockbackForce（静态字段）
        private static readonly Type StateType = AccessTools.TypeByName(StateName);
        /// <summary>
        /// Resolved once at type initialization. It is null if either the state type or the field
        /// is missing, and both Patch and the prefix check for that.
        /// </summary>
        private static readonly FieldInfo KnockbackField = StateType != null
            ? AccessTools.Field(StateType, FieldName) : null;

        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _multiplier = cfg.Bind(
                Section,
                "FirewallSelfKnockbackMultiplier",
                DefaultMultiplier,
                "ALT-SHIFT「FIREWALL」释放护盾时，给角色自身的反向推力（反向速度）的倍率。\n" +
                "1.5 = 原版的 1.5 倍。1 = 保持原版；0 或负数 = 不改动。");
        }

        internal static string Summary()
        {
            float m = Multiplier();
            // Returns an empty string when disabled, so the combined load message simply leaves
            // this module out; for example, 1.5 formats as ×1.5.
            return m <= 0f ? "" : " [防火墙反向推力:×" + m.ToString("0.##") + "]";
        }

        private static float Multiplier()
        {
            return _multiplier == null ? DefaultMultiplier : _multiplier.Value;
        }

        internal static void Patch(Harmony harmony)
        {
            // Checked only at patch time: a multiplier of 0 or below here leaves the method
            // unpatched for the whole session, so raising it later has no effect.
            if (Multiplier() <= 0f)
            {
                Log(LogLevel.Info, "防火墙反向推力：按配置保持原版。");
                return;
            }
            if (StateType == null || KnockbackField == null)
            {
                Log(LogLevel.Error, "防火墙反向推力补丁失败：取不到 EntityStates.DroneTech.Weapon.FireShield.selfKnockbackForce。");
                return;
            }
            MethodInfo fire = AccessTools.Method(StateType, MethodName);
            if (fire == null)
            {
                Log(LogLevel.Error, "防火墙反向推力补丁失败：取不到 EntityStates.DroneTech.Weapon.FireShield.FireProjectile。");
                return;
            }
            harmony.Patch(fire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallSelfKnockback), nameof(FireProjectilePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallSelfKnockback), nameof(FireProjectilePostfix))));
            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.DroneTech.Weapon.FireShield.FireProjectile <- " +
                "FireProjectilePrefix/Postfix（反向推力 ×" + Multiplier().ToString("0.##") + "）");
        }

        // prefix：临时把 selfKnockbackForce 乘上配置倍率；返回本次实际用的原值供 postfix 还原。
        public static void FireProjectilePrefix(out float __state)
        {
            // The multiplier is read again on every call, so setting it to 0 or below after
            // patching stops the boost. NaN tells the postfix that there is nothing to restore.
            if (KnockbackField == null || Multiplier() <= 0f)
            {
                __state = float.NaN;
                return;
            }
            try
            {
                float original = Convert.ToSingle(KnockbackField.GetValue(null));
                __state = original;
                // For example, an original force of 10 with the default 1.5 becomes 15 for this
                // call, and the postfix sets it back to 10.
                float boosted = original * Multiplier();
                KnockbackField.SetValue(null, boosted);
                if (!_reported)
                {
                    _reported = true;
                    Log(LogLevel.Info,
                        "防火墙反向推力：" + original.ToString("0.###") + " → " + boosted.ToString("0.###") +
                        "（×" + Multiplier().ToString("0.##") + "）。");
                }
            }
            catch (Exception ex)
            {
                // NaN here keeps the postfix from writing back a value that was never saved.
                __state = float.NaN;
                Log(LogLevel.Warning, "防火墙反向推力改动异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void FireProjectilePostfix(float __state)
        {
            // Harmony passes the prefix's out value into this parameter. Restoring the saved value
            // keeps the multiplier from compounding across repeated calls.
            if (KnockbackField == null || float.IsNaN(__state)) return;
            try
            {
                KnockbackField.SetValue(null, __state);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙反向推力还原异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
