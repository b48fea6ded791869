/*
 * Changes what happens when a victim carrying MercExpose is hit. A transpiler rewrites the flat
 * bonus coefficient inside HealthComponent.TakeDamageProcess, and a prefix can force that hit to
 * be a critical. Init must run before Patch, because the transpiler reads the bonus once, when
 * Harmony applies the patch, and bakes it into the IL; later edits to that setting need a restart.
 * The prefix reads its setting on every call and acts only on non-crit hits from a Merc attacker
 * on an exposed victim. Logging is a one-time notice, then messages throttled to one per three
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 改「暴露」被消耗时的额外伤害：
    ///     在 HealthComponent.TakeDamageProcess 里把那笔加值的系数 3.5 改成配置值——只动那一个 ldc.r4 操作数，
    ///     原版的消耗/减CD/特效一律保留。
    ///     另外可让雇佣兵消耗暴露的这一击必定暴击。
    /// </summary>
    public static class MercExposeCripple
    {
        /// <summary>原版硬编码的加值系数。</summary>
        private const float VanillaBonusMultiplier = 3.5f;

        /// <summary>
        /// This value is read only inside the transpiler, so it takes effect once per game launch.
        /// </summary>
        private static ConfigEntry<float> _bonusMultiplier;
        private static ConfigEntry<bool> _critEnabled;

        private static ManualLogSource _log;
        /// <summary>
        /// The field may be null if HealthComponent has no field named damageInfo, and then the
        /// write-back is skipped.
        /// </summary>
        private static FieldInfo _damageInfoField;
        private static bool _critLogged;
        /// <summary>
        /// Starting at -999 lets the first throttled message through immediately, since any
        /// Time.time minus -999 exceeds three.
        /// </summary>
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // The field is looked up once here instead of on every hit.
            _damageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");
            _bonusMultiplier = cfg.Bind(
                "MercExpose", "ExposeDamageBonusMultiplier", 1f,
                "消耗暴露时那笔「额外伤害」的系数（以攻击者的面板伤害 damage 为基数，是加值不是乘法）。\n" +
                "原版是 3.5（+350%），这里默认 1（+100%）。改这一项需要重启游戏才生效（在补丁里写死进 IL）。");
            _critEnabled = cfg.Bind(
                "MercExpose", "ExposeConsumeCrit", true,
                "消耗敌人身上的「暴露」时，这一击是否必定暴击。true = 必暴，false = 保持原版暴击判定。");
        }

        /// <summary>
        /// 启动日志里的配置摘要。
        /// </summary>
        public static string Summary()
        {
            var mult = _bonusMultiplier == null ? 1f : _bonusMultiplier.Value;
            var crit = _critEnabled == null || _critEnabled.Value;
            // Example: a multiplier of 1 prints "+100%" and 3.5 prints "+350%". The crit marker is
            // appended only when forced crits are on.
            return " [暴露消耗:+" + (mult * 100f).ToString("0") + "%" + (crit ? "/必暴" : "") + "]";
        }

        public static void Patch(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (target == null)
            {
                Log(LogLevel.Error, "「暴露消耗改造」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
                return;
            }

            var prefix = AccessTools.Method(typeof(MercExposeCripple), nameof(ExposeConsumeCritPrefix));
            var transpiler = AccessTools.Method(typeof(MercExposeCripple), nameof(ExposeBonusTranspiler));

            // The prefix and transpiler are applied in one call. Unlike MercExposeBleed.Patch,
            // there is no try/catch, so a Harmony failure here propagates into MercModule.Init.
            harmony.Patch(target, prefix: new HarmonyMethod(prefix), transpiler: new HarmonyMethod(transpiler));
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- ExposeConsumeCritPrefix() + ExposeBonusTranspiler（消耗暴露：必暴 + 加值倍率改 1.0，原版消耗/减CD/特效保留）");
        }

        // 参数名必须是 __instance / damageInfo——Harmony 按参数名匹配原方法的形参
        public static void ExposeConsumeCritPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                // Only an explicit false disables this; a null entry, before Init, counts as
                // enabled.
                if (_critEnabled != null && !_critEnabled.Value)
                {
                    return; // 关了就完全保留原版行为
                }

                if (__instance == null || __instance.body == null)
                {
                    return;
                }

                var exposeBuff = RoR2Content.Buffs.MercExpose;
                if (exposeBuff == null)
                {
                    return;
                }

                var victimBody = __instance.body;
                // As in MercExposeBleed, either buff check counts, and the prefix runs before the
                // original method, so it sees the buff as it is before that method runs.
                if (!(victimBody.HasBuff(exposeBuff.buffIndex) || victimBody.HasUnmanagedBuff(exposeBuff)))
                {
                    return; // 目标身上没有暴露 → 不动原版逻辑
                }

                // Non-Merc attackers still get the rewritten bonus from the transpiler; only the
                // forced crit is limited to Merc.
                if (!IsMercAttacker(damageInfo.attacker))
                {
                    return; // 只改雇佣兵造成的暴露消耗
                }

                // An already-critical hit skips both the write-back and the logging, so log counts
                // reflect only hits this code changed.
                if (damageInfo.crit)
                {
                    return; // 本来就暴击，不用改
                }

                // damageInfo is passed by ref, so the original method receives this crit flag.
                damageInfo.crit = true;

                // 同时写回 HealthComponent 上名为 damageInfo 的字段（存在时）
                if (_damageInfoField != null)
                {
                    // Any exception from SetValue is swallowed, so a failed write-back never stops
                    // the crit already set on damageInfo.
                    try { _damageInfoField.SetValue(__instance, damageInfo); } catch { /* 忽略写回失败 */ }
                }

                if (!_critLogged)
                {
                    _critLogged = true;
                    Log(LogLevel.Info, "「消耗暴露必暴」已生效：目标带 MercExpose，这一击的 crit 已强制置 true。");
                }
                else
                {
                    LogThrottled("「消耗暴露必暴」：又一击消耗暴露并强制暴击。");
                }
            }
            catch (Exception e)
            {
                // 绝不能让补丁异常把伤害管线打断
                Log(LogLevel.Warning, "「消耗暴露必暴」结算异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 把 HealthComponent.TakeDamageProcess 里暴露加值的系数 3.5 改成配置值：
        /// 每读到一条操作数为 MercExpose 字段的指令后，把随后第一个值为 3.5 的 ldc.r4 改掉。
        /// 预期只命中 1 处，否则记日志。
        /// </summary>
        public static IEnumerable<CodeInstruction> ExposeBonusTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The list is materialised so operands can be edited in place and the same list
            // returned to Harmony.
            var codes = new List<CodeInstruction>(instructions);
            // The bonus is captured once, when Harmony runs the transpiler, and written into the
            // IL as a constant.
            var bonus = _bonusMultiplier == null ? 1f : _bonusMultiplier.Value;

            bool seenExposeRef = false;
            int edited = 0;

            for (int i = 0; i < codes.Count; i++)
            {
                var ci = codes[i];

                // Any instruction whose operand is a field named MercExpose arms the search, for
                // example the load of RoR2Content.Buffs.MercExpose.
                if (ci.operand is FieldInfo fi && string.Equals(fi.Name, "MercExpose", StringComparison.Ordinal))
                {
                    seenExposeRef = true;
                    continue;
                }

                // A float within 0.0001 of 3.5 matches. The flag is cleared after each edit, so
                // each MercExpose reference arms at most one replacement. Example: a MercExpose
                // load, other code, then ldc.r4 3.5 becomes ldc.r4 1. A later 3.5 stays unless
                // another MercExpose reference comes before it.
                if (seenExposeRef && ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f &&
                    !(Mathf.Abs(f - VanillaBonusMultiplier) > 0.0001f))
                {
                    ci.operand = bonus;
                    seenExposeRef = false;
                    edited++;
                }
            }

            // The list is returned whatever the count. With 0 edits the vanilla 3.5 stays, and
            // with 2 or more every matched constant has been replaced; either way only a warning
            // is logged.
            if (edited == 1)
            {
                Log(LogLevel.Info, "暴露额外伤害已改写：" + VanillaBonusMultiplier.ToString("0.##") + " → " + bonus.ToString("0.##") + "（加值伤害，原版消耗/减CD/特效保留；不再挂残废；消耗暴露必暴）。");
            }
            else
            {
                Log(LogLevel.Warning, "暴露额外伤害改写异常：命中 " + edited + " 处（预期 1 处），伤害倍率可能仍是原版的 " + VanillaBonusMultiplier.ToString("0.##") + " 倍。请把这条日志连同游戏版本一起反馈。");
            }

            return codes;
        }

        /// <summary>
        /// 雇佣兵：CharacterBody.baseNameToken 含 "MERC"，或 GameObject 名以 MercBody 开头。
        /// </summary>
        private static bool IsMercAttacker(GameObject attacker)
        {
            // Null attackers are never treated as Merc, so the forced crit is skipped.
            if (attacker == null)
            {
                return false;
            }

            var body = attacker.GetComponent<CharacterBody>();
            if (body != null && !string.IsNullOrEmpty(body.baseNameToken))
            {
                // The match is a case-insensitive substring, so any body token containing "merc"
                // anywhere qualifies.
                if (body.baseNameToken.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            // This is the fallback when no body or token matched; a Unity clone name such as
            // "MercBody(Clone)" still passes the prefix check.
            return attacker.name.StartsWith("MercBody", StringComparison.OrdinalIgnoreCase);
        }

        private static void LogThrottled(string message)
        {
            // Messages inside the three-second window are dropped, not queued.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }

            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, "[" + MercModule.PluginName + "] " + message);
        }
    }
}
