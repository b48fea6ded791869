/*
 * Adds a SuperBleed damage-over-time to a victim when it carries MercExpose and the attacker has
 * some state machine currently in a state named Evis. Init binds three config entries that Summary
 * and the Harmony prefix read live on every call. Before Init runs, both fall back to enabled, 15
 * s and ×1. TakeDamageProcessPrefix runs ahead of the game's own damage processing, so it sees the
 * victim's buffs as they are before that method runs. It never changes damageInfo. Logging is one
 * message on the first bleed, then at most one follow-up every five seconds.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 「剔骨」命中带「暴露」的敌人时，给对方施加「出血」（盗贼的 SuperBleed）。
    /// 出血时长 = 配置的时长 × 本次伤害的触发系数，每跳伤害按配置的倍率。
    /// </summary>
    public static class MercExposeBleed
    {
        /// <summary>
        /// All three entries share this section, so renaming it makes BepInEx bind fresh defaults
        /// instead of the user's saved values.
        /// </summary>
        private const string Section = "MercExposeBleed";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _bleedDuration;
        private static ConfigEntry<float> _bleedDamageMultiplier;

        private static ManualLogSource _log;
        /// <summary>
        /// The first-bleed message goes through _loggedFirst and never sets _lastLogAt. Because
        /// _lastLogAt starts at -999, the second bleed passes the five-second check at once: with
        /// Time.time at 10, 10 - (-999) = 1009 ≥ 5.
        /// </summary>
        private static bool _loggedFirst;
        private static float _lastLogAt = -999f;

        /// <summary>
        /// Call this before Patch so the prefix reads bound entries rather than its built-in
        /// fallbacks.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "Enabled", true,
                "「剔骨」命中带「暴露」的敌人时，是否施加出血（盗贼的 SuperBleed）。\n" +
                "true = 施加出血；false = 保持原版（命中暴露不再触发额外效果）。");
            _bleedDuration = cfg.Bind(Section, "BleedDuration", 15f,
                "出血的持续时间（秒）。15 = 与盗贼暴击出血一致；实际时长 = 本值 × 本次伤害的触发系数。\n" +
                "填 0 或负数 = 不施加出血。");
            _bleedDamageMultiplier = cfg.Bind(Section, "BleedDamageMultiplier", 1f,
                "出血每跳伤害的倍率。1 = 与盗贼暴击出血一致。");
        }

        /// <summary>
        /// 启动日志里的配置摘要。
        /// </summary>
        public static string Summary()
        {
            // A null entry means Init has not run yet, so the summary reports the same defaults
            // Bind would create.
            var enabled = _enabled == null || _enabled.Value;
            var seconds = _bleedDuration == null ? 15f : _bleedDuration.Value;
            var mult = _bleedDamageMultiplier == null ? 1f : _bleedDamageMultiplier.Value;
            if (!enabled) return " [暴露出血:关]";
            // Formatting example: 15 seconds and ×1 print as "15s ×1", and 7.5 seconds with ×1.25
            // print as "7.5s ×1.25".
            return " [暴露出血:剔骨 " + seconds.ToString("0.#") + "s ×" + mult.ToString("0.##") + "]";
        }

        public static void Patch(Harmony harmony)
        {
            // If the method cannot be found, nothing is patched and only an error is logged; the
            // rest of the plugin keeps loading.
            var target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (target == null)
            {
                Log(LogLevel.Error, "「暴露出血」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
                return;
            }

            try
            {
                // Harmony binds the prefix's parameters by name, so __instance and damageInfo must
                // keep those exact names.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MercExposeBleed), nameof(TakeDamageProcessPrefix))));
                Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix()（暴露出血）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "「暴露出血」补丁挂载失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        public static void TakeDamageProcessPrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            try
            {
                // The cheap config and null checks come first, before any buff lookup or component
                // scan on the attacker.
                if (_enabled == null || !_enabled.Value) return;
                if (__instance == null || __instance.body == null) return;

                var seconds = _bleedDuration == null ? 15f : _bleedDuration.Value;
                if (seconds <= 0f) return;

                var exposeBuff = RoR2Content.Buffs.MercExpose;
                if (exposeBuff == null) return;

                var victimBody = __instance.body;
                // Either the indexed buff or the unmanaged buff check counts as exposed; the bleed
                // is skipped only when both are false.
                if (!(victimBody.HasBuff(exposeBuff.buffIndex) || victimBody.HasUnmanagedBuff(exposeBuff)))
                {
                    return; // 目标身上没有暴露 → 原版行为
                }

                // Damage with no attacker object never bleeds, because InflictDot is given the
                // attacker to credit for the DoT.
                var attacker = damageInfo.attacker;
                if (attacker == null)
                {
                    return;
                }

                // 只限「剔骨」造成的伤害：看攻击者状态机当前状态的类型名是不是 "Evis"。
                if (!IsEvisDamage(attacker))
                {
                    return;
                }

                // The per-tick multiplier is read live, so config changes apply to the next hit
                // without re-patching.
                var mult = _bleedDamageMultiplier == null ? 1f : _bleedDamageMultiplier.Value;
                // This is the bleed duration in seconds. For example, 15 s ×
                // proc 1.0 gives 15, and 15 s × proc 0.5 gives 7.5. A negative proc coefficient is
                // clamped to 0 and the next line returns.
                float bleedDuration = seconds * Mathf.Max(0f, damageInfo.procCoefficient);
                // With a proc coefficient of 0, bleedDuration is 0 and no DoT is applied even
                // though the hit itself still lands.
                if (bleedDuration <= 0f) return;

                // 没有命中的 hurtbox 时退回目标的主 hurtbox
                uint? maxStacks = null;
                // maxStacks stays null, so no explicit stack limit is passed to InflictDot.
                var hurtBox = damageInfo.inflictedHurtbox != null ? damageInfo.inflictedHurtbox : victimBody.mainHurtBox;
                DotController.InflictDot(victimBody.gameObject,
                    attacker,
                    hurtBox,
                    DotController.DotIndex.SuperBleed,
                    bleedDuration,
                    mult,
                    maxStacks);

                // The first message records the actual duration, for example 7.5 s for
                // BleedDuration 15 and proc 0.5; later messages omit the numbers.
                if (!_loggedFirst)
                {
                    _loggedFirst = true;
                    Log(LogLevel.Info,
                        "「暴露出血」已生效：剔骨命中带 MercExpose 的目标，施加 SuperBleed " +
                        bleedDuration.ToString("0.##") + "s ×" + mult.ToString("0.##") + "。");
                }
                else if (Time.time - _lastLogAt >= 5f)
                {
                    _lastLogAt = Time.time;
                    Log(LogLevel.Info, "「暴露出血」：又有一名暴露目标被剔骨挂上出血。");
                }
            }
            catch (Exception e)
            {
                // 绝不能让补丁异常把伤害管线打断
                Log(LogLevel.Warning, "「暴露出血」结算异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 攻击者的任一状态机当前状态类型名为 "Evis" 时，视为剔骨造成的伤害。
        /// </summary>
        private static bool IsEvisDamage(GameObject attacker)
        {
            // Every EntityStateMachine on the attacker is checked, so an Evis state in any of them
            // counts, not only in the body's main machine.
            var machines = attacker.GetComponents<EntityStateMachine>();
            if (machines == null) return false;
            for (int i = 0; i < machines.Length; i++)
            {
                var sm = machines[i];
                if (sm == null) continue;
                try
                {
                    var state = sm.state;
                    // Only the simple type name is compared, so a state class named Evis in any
                    // namespace would also match.
                    if (state != null && state.GetType().Name == "Evis")
                    {
                        return true;
                    }
                }
                catch
                {
                    // 状态机刚销毁时访问 state 可能抛异常，忽略即可
                }
            }
            // This is also the result when the attacker has no state machines or every state read
            // threw.
            return false;
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently until Init has supplied a logger; each one is prefixed
            // with the plugin name.
            if (_log != null) _log.Log(level, "[" + MercModule.PluginName + "] " + message);
        }
    }
}
