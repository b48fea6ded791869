/*
 * Multiplies the damage of hits whose attacker is in the Mercenary's Evis state, but only when the
 * struck target's combined armor is zero or below. Init stores the logger, resolves the damageInfo
 * field handle and binds the config. Patch installs the prefix unconditionally, and the prefix
 * re-reads the switch and multiplier on every hit, so config changes apply without re-patching.
 * Each hit passes a chain of early returns (disabled, neutral multiplier, no attacker, attacker
 * not in Evis, positive armor) before its damage is scaled. Any exception is logged and swallowed
 * so the original damage processing still runs.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using EntityStates.Merc;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// Eviscerate (剔除内脏) — damage multiplier against targets whose armor is 0 or negative.
    ///
    /// A Harmony prefix on HealthComponent.TakeDamageProcess raises damageInfo.damage before the
    /// original method reads it, when one of the attacker's state machines is currently in the Evis
    /// state and the target's armor (body armor plus adaptive armor) is <= 0.
    /// </summary>
    public static class EvisZeroArmorDouble
    {
        private static ConfigEntry<bool> _enable;
        private static ConfigEntry<float> _multiplier;
        private static ManualLogSource _log;
        private static int _appliedHits;
        private static FieldInfo _damageInfoField;
        /// <summary>
        /// Starts far in the past so the first qualifying hit always logs; later logs are spaced at
        /// least 3 seconds of Time.time apart.
        /// </summary>
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            // Resolved once; if HealthComponent has no field by that name the handle stays null
            // and the prefix skips the write-back.
            _damageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");

            _enable = cfg.Bind("EvisZeroArmorDouble", "EnableDoubleDamage", true,
                "剔除内脏是否对护甲 <= 0 的目标造成双倍伤害。true = 启用，false = 原版行为。");
            _multiplier = cfg.Bind("EvisZeroArmorDouble", "DoubleDamageMultiplier", 2f,
                "对护甲 <= 0 的目标的伤害倍率。2 = 双倍伤害，1 = 原版。");

            Log(LogLevel.Message, "剔除内脏「零/负护甲双倍伤害」已载入：" + (IsEnabled() ? "已启用" : "已禁用（只剩半径改动）"));
        }

        public static bool IsEnabled()
        {
            return _enable == null || _enable.Value;
        }

        public static string Summary()
        {
            // With the switch on and multiplier 2 this yields " [零护甲双倍:开 x2]"; a multiplier of 0
            // or below drops the x part.
            string state = (_enable != null && _enable.Value) ? "开" : "关";
            float mult = _multiplier == null ? 2f : _multiplier.Value;
            return " [零护甲双倍:" + state + (mult > 0f ? " x" + mult.ToString("0.##") : "") + "]";
        }

        /// <summary>
        /// Prefix hook on HealthComponent.TakeDamageProcess. Raising damageInfo.damage here means the
        /// original method works with the multiplied value.
        /// </summary>
        public static void TakeDamageProcessPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                if (!IsEnabled()) { return; }
                float mult = _multiplier == null ? 2f : _multiplier.Value;
                // A multiplier of 1 would change nothing and 0 or below counts as off; any other
                // positive value applies, so 0.5 halves the damage instead of doubling it.
                if (mult <= 0f || mult == 1f) { return; }
                if (__instance == null || damageInfo.attacker == null) { return; }

                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                if (attackerBody == null || !IsEvisAttacker(attackerBody)) { return; }

                float effectiveArmor = TargetArmor(__instance);
                // Worked case: body armor -10 plus adaptive armor 0 gives -10, which passes, so
                // damage 100 with multiplier 2 becomes 200; armor 5 returns with the damage
                // untouched.
                if (effectiveArmor > 0f) { return; }

                float original = damageInfo.damage;
                damageInfo.damage = original * mult;
                // Keep the HealthComponent's `damageInfo` field in sync, if it exists.
                if (_damageInfoField != null)
                {
                    // Reflection failures here are ignored; the damage on the argument has already
                    // been changed either way.
                    try { _damageInfoField.SetValue(__instance, damageInfo); } catch { }
                }

                _appliedHits++;
                if (Time.time - _lastLogAt >= 3f)
                {
                    _lastLogAt = Time.time;
                    Log(LogLevel.Message,
                        "剔除内脏「零护甲双倍伤害」已生效：目标护甲 " + effectiveArmor.ToString("0.##")
                        + "（<= 0）→ 伤害由 " + original.ToString("0.##") + " 变为 " + damageInfo.damage.ToString("0.##")
                        + "（x" + mult.ToString("0.##") + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "双倍伤害结算异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool IsEvisAttacker(CharacterBody attackerBody)
        {
            if (attackerBody == null) { return false; }
            // Every component is scanned because a body can hold several state machines; a match
            // on any one is enough, and the is test also accepts states derived from Evis.
            Component[] comps = attackerBody.GetComponents<Component>();
            if (comps == null) { return false; }
            for (int i = 0; i < comps.Length; i++)
            {
                EntityStateMachine sm = comps[i] as EntityStateMachine;
                if (sm == null) { continue; }
                try
                {
                    // Reading one machine's state may throw; that machine is skipped and the scan
                    // goes on.
                    if (sm.state is Evis) { return true; }
                }
                catch { }
            }
            return false;
        }

        private static float TargetArmor(HealthComponent healthComponent)
        {
            float armor = 0f;
            if (healthComponent == null) { return armor; }
            if (healthComponent.body != null)
            {
                armor = healthComponent.body.armor;
            }
            // The adaptive armor field is looked up by reflection on every call; if it is absent
            // or cannot be converted to float, only body armor counts, and a missing body
            // contributes 0.
            FieldInfo adaptiveField = AccessTools.Field(typeof(HealthComponent), "adaptiveArmorValue");
            if (adaptiveField != null)
            {
                try { armor += Convert.ToSingle(adaptiveField.GetValue(healthComponent)); }
                catch { }
            }
            return armor;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) { _log.Log(level, "[SelbeRio] " + message); }
        }

        public static void Patch(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (target == null)
            {
                Log(LogLevel.Warning, "双倍伤害补丁失败：找不到 HealthComponent.TakeDamageProcess。");
                return;
            }
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(EvisZeroArmorDouble), nameof(TakeDamageProcessPrefix)));
            harmony.Patch(target, prefix: prefix);
            Log(LogLevel.Message, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix()（零/负护甲双倍伤害）");
        }
    }
}
