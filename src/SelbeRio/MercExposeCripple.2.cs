/*
 * Changes what happens when a hit consumes MercExpose, using three Harmony pieces on
 * HealthComponent.TakeDamageProcess. The transpiler runs once, when Patch installs it, and writes
 * the bonus multiplier into the method's IL. The prefix and postfix run on every hit and pass a
 * single bool between them through Harmony's __state. The prefix decides whether the target had
 * the buff and the attacker qualifies; the postfix adds the timed Cripple only when that bool is
 * set and the hit was not rejected. Init must run before Patch, because the transpiler reads the
 * multiplier config at that point.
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
    /// 雇佣兵「暴露」(MercExpose) 消耗改造，挂在 HealthComponent.TakeDamageProcess 上：
    ///
    ///  ① Transpiler：把 MercExpose 字段引用之后的第一个 ldc.r4 3.5（消耗暴露时那笔额外伤害的系数）
    ///     改成配置倍率。倍率取 0 等于取消那 350% 的额外伤害。
    ///
    ///  ② Prefix 记下「进入时目标已带 MercExpose、且攻击者符合条件」，Postfix 在这一下伤害
    ///     没有被拒绝时给目标挂上限时「残废」(Cripple)。想只改伤害不挂残废，就把 ApplyCripple 设为 false。
    /// </summary>
    public static class MercExposeCripple
    {
        private const uint ApplyMercExposeFlag = 8388608u;
        /// <summary>
        /// Used both to find the constant in the IL and in the log messages that compare the old
        /// and new values.
        /// </summary>
        private const float VanillaBonusMultiplier = 3.5f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<bool> _requireMercAttacker;
        private static ConfigEntry<float> _bonusMultiplier;
        private static ManualLogSource _log;
        /// <summary>
        /// Both caches start null and are filled by ResolveBuff on its first success; a failed
        /// lookup stores nothing, so the search, including its warning dump, repeats on later
        /// calls.
        /// </summary>
        private static BuffDef _exposeDef;
        private static BuffDef _crippleDef;
        private static bool _appliedLogged;

        /// <summary>
        /// Shared by LogThrottled; starting far in the past lets the first throttled message
        /// through.
        /// </summary>
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("MercExpose", "ApplyCripple", true,
                "雇佣兵消耗敌人身上的「暴露」时，是否改为给这名敌人挂「残废」（降低移动速度和护甲）。\n" +
                "true = 消耗暴露的那一下附带残废，false = 不挂残废。");
            _duration = cfg.Bind("MercExpose", "CrippleDuration", 3f,
                "「残废」的持续时间（秒）。3 = 3 秒。");
            _requireMercAttacker = cfg.Bind("MercExpose", "RequireMercAttacker", true,
                "是否只在攻击者是雇佣兵时才挂残废。true = 只有雇佣兵消耗暴露才触发；\n" +
                "false = 任何人（含队友、召唤物）消耗暴露都会触发。");
            _bonusMultiplier = cfg.Bind("MercExpose", "ExposeDamageBonusMultiplier", 0f,
                "消耗暴露时那笔「额外伤害」的系数（以攻击者的面板伤害 damage 为基数，是加值不是乘法）。\n" +
                "0 = 取消原版那 350% 的额外伤害（默认）；3.5 = 保持原版；其它值自行调整。\n" +
                "改这一项需要重启游戏才生效（它在补丁里被写死进 IL）。");
        }

        public static string Summary()
        {
            string bonus = " [暴露:消耗时" + (_bonusMultiplier == null ? 0f : _bonusMultiplier.Value).ToString("0.##") + "倍额外伤害";
            if (_enabled == null || !_enabled.Value)
            {
                return bonus + "/无残废]";
            }
            // With bonus 0 and duration 3 this prints " [暴露:消耗时0倍额外伤害/残废 3秒]".
            float secs = _duration == null ? 2f : _duration.Value;
            return bonus + "/残废 " + secs.ToString("0.##") + "秒]";
        }

        public static void Patch(Harmony harmony)
        {
            // There is no enable check here: all three pieces are always installed. ApplyCripple
            // is read per hit in the prefix, so it can be toggled live, while the bonus multiplier
            // cannot.
            MethodInfo target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (target == null)
            {
                Log(LogLevel.Warning, "「暴露消耗改造」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(MercExposeCripple), nameof(CrippleExposedPrefix));
            MethodInfo postfix = AccessTools.Method(typeof(MercExposeCripple), nameof(CrippleExposedPostfix));
            MethodInfo transpiler = AccessTools.Method(typeof(MercExposeCripple), nameof(ExposeBonusTranspiler));
            harmony.Patch(target,
                prefix: new HarmonyMethod(prefix),
                postfix: new HarmonyMethod(postfix),
                transpiler: new HarmonyMethod(transpiler));
            Log(LogLevel.Message, "补丁已挂载：HealthComponent.TakeDamageProcess <- CrippleExposedPrefix/Postfix + ExposeBonusTranspiler（消耗暴露：取消额外伤害、改挂残废）");
        }

        // ---------------------------------------------------------------- 残废：前置抓取 / 后置施加
        /// <summary>
        /// 前置：记下「本次进入 TakeDamageProcess 时，目标身上已经带着 MercExpose，且攻击者符合条件」。
        /// 前置没触发 / 出错时 __state 一律为 false，Postfix 据此直接跳过。
        /// </summary>
        public static void CrippleExposedPrefix(HealthComponent __instance, DamageInfo damageInfo, ref bool __state)
        {
            __state = false;
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }
                CharacterBody body = __instance.body;
                if (body == null)
                {
                    return;
                }
                // The buff is checked before the original method runs, so the result reflects the
                // target's state on entry, whatever the damage processing later does to the buff.
                BuffDef expose = ResolveBuff(ref _exposeDef, "MercExpose");
                if (expose == null || !body.HasBuff(expose.buffIndex))
                {
                    return;
                }
                // Checked after the buff test, so the attacker lookup only happens for targets
                // that carry MercExpose.
                if (!IsMercAttacker(damageInfo.attacker))
                {
                    return;
                }
                __state = true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「暴露消耗改造」Prefix 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 后置：这一下伤害没有被拒绝时，给目标挂上配置时长的残废。
        /// 用 AddTimedBuff：按配置的秒数挂上限时残废。
        /// </summary>
        public static void CrippleExposedPostfix(HealthComponent __instance, DamageInfo damageInfo, bool __state)
        {
            if (!__state)
            {
                return;
            }
            try
            {
                if (__instance == null)
                {
                    return;
                }
                if (damageInfo.rejected)
                {
                    // 这一下伤害被拒绝 → 不挂残废
                    return;
                }
                CharacterBody body = __instance.body;
                if (body == null)
                {
                    return;
                }
                // Cripple is resolved only when a consuming hit actually lands, so its first
                // lookup and any failure warning appear at that moment.
                BuffDef cripple = ResolveBuff(ref _crippleDef, "Cripple");
                if (cripple == null)
                {
                    return;
                }
                float seconds = _duration == null ? 2f : _duration.Value;
                // A duration of 0 or below turns the cripple off while the prefix stays active.
                if (seconds <= 0f)
                {
                    return;
                }
                body.AddTimedBuff(cripple, seconds);
                // The first application logs once with the buff index; every later one goes
                // through the 3 second throttle.
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Message,
                        "「消耗暴露」已触发：目标被挂上 " + seconds.ToString("0.##") + " 秒残废（Cripple，BuffIndex " +
                        ((int)cripple.buffIndex) + "）。");
                }
                else
                {
                    LogThrottled("「消耗暴露」已触发：挂上 " + seconds.ToString("0.##") + " 秒残废。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「暴露消耗改造」Postfix 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- 额外伤害：IL 改成配置倍率
        /// <summary>
        /// Transpiler：把 `MercExpose 字段引用` 之后的第一个 `ldc.r4 3.5` 改成配置倍率。
        ///
        /// 定位方式不用绝对指令序号，而是：
        ///   1. 先找名为 MercExpose 的字段引用；
        ///   2. 再找它之后的第一个 `ldc.r4 3.5`。
        /// 命中次数不是 1 时记一条警告。
        /// </summary>
        public static IEnumerable<CodeInstruction> ExposeBonusTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied into a list so operands can be edited in place and the same sequence
            // returned.
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // With no config bound the bonus becomes 0, which removes the extra damage.
            float multiplier = _bonusMultiplier == null ? 0f : _bonusMultiplier.Value;

            bool seenMercExpose = false;
            int patched = 0;
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction ins = list[i];

                // Any instruction whose operand is a field named MercExpose arms the search,
                // whatever its opcode or declaring type; that field instruction itself is never
                // changed.
                FieldInfo field = ins.operand as FieldInfo;
                if (field != null && string.Equals(field.Name, "MercExpose", StringComparison.Ordinal))
                {
                    seenMercExpose = true;
                    continue;
                }

                // Traced: a MercExpose field reference followed later by ldc.r4 3.5 gets that
                // operand set to the multiplier. A further 3.5 is changed only if a new MercExpose
                // reference comes before it, which is how more than one hit can be counted.
                if (seenMercExpose &&
                    ins.opcode == OpCodes.Ldc_R4 &&
                    ins.operand is float operand &&
                    Mathf.Abs(operand - VanillaBonusMultiplier) <= 0.0001f)
                {
                    ins.operand = multiplier;
                    seenMercExpose = false; // 只改紧随其后的那一个「3.5」，不往后蔓延
                    patched++;
                }
            }

            // Edits already made stay in the returned list even when the count is not 1; with 0
            // hits the method comes back unchanged.
            if (patched == 1)
            {
                Log(LogLevel.Message, "暴露额外伤害已改写：" + VanillaBonusMultiplier.ToString("0.##") + " → " +
                    multiplier.ToString("0.##") + "（0 = 取消那 350% 加成，改为挂残废；暴露消耗与冷却缩减保持原版）。");
            }
            else
            {
                Log(LogLevel.Warning, "暴露额外伤害改写异常：命中 " + patched + " 处（预期 1 处），伤害加成可能仍是原版的 " +
                    VanillaBonusMultiplier.ToString("0.##") + " 倍。请把这条日志连同游戏版本一起反馈。");
            }
            return list;
        }

        // ---------------------------------------------------------------- 攻击者判定
        /// <summary>
        /// 攻击者是雇佣兵（RequireMercAttacker 为 false 时一律放行）。
        ///
        /// 身份判定优先用攻击者身体的 baseNameToken，名字里带 MERC 就算雇佣兵；
        /// 否则退回到对象名前缀 MercBody。
        /// </summary>
        private static bool IsMercAttacker(GameObject attacker)
        {
            // With the check turned off every attacker passes, including a null one.
            if (_requireMercAttacker != null && !_requireMercAttacker.Value)
            {
                return true;
            }

            if (attacker == null)
            {
                return false;
            }

            CharacterBody body = attacker.GetComponent<CharacterBody>();
            if (body != null)
            {
                string token = body.baseNameToken;
                if (!string.IsNullOrEmpty(token) && token.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            // Fallback when there is no body or its token lacks MERC.
            return attacker.name.StartsWith("MercBody", StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------- BuffDef 定位
        /// <summary>
        /// 定位一个 BuffDef。先按几个常见名字查 BuffCatalog，查不到再枚举 BuffCatalog 按资产名子串匹配。
        /// 连枚举都找不到时把前 40 个资产名打进日志方便人工确认。
        /// </summary>
        private static BuffDef ResolveBuff(ref BuffDef cache, string keyword)
        {
            if (cache != null)
            {
                return cache;
            }

            // For keyword Cripple the candidates are bdCripple, Cripple,
            // RoR2/Base/Buffs/bdCripple.asset and RoR2/Base/Buffs/bdCripple, tried in that order
            // until one resolves to a definition.
            string[] names =
            {
                "bd" + keyword, keyword,
                "RoR2/Base/Buffs/bd" + keyword + ".asset", "RoR2/Base/Buffs/bd" + keyword
            };
            for (int i = 0; i < names.Length; i++)
            {
                BuffIndex index = BuffCatalog.FindBuffIndex(names[i]);
                if ((int)index <= 0)
                {
                    continue;
                }
                BuffDef def = BuffCatalog.GetBuffDef(index);
                if (def != null)
                {
                    cache = def;
                    Log(LogLevel.Message, "BuffDef 已定位：" + keyword + " 按名字 " + names[i] + " 命中，BuffIndex " + (int)index + "。");
                    return def;
                }
            }

            // Fallback: the first definition in catalog order whose asset name contains the
            // keyword, ignoring case, wins, so a longer name that happens to contain it can be
            // chosen.
            BuffDef[] all = GetAllBuffDefs();
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    BuffDef def = all[i];
                    if (def == null || string.IsNullOrEmpty(def.name))
                    {
                        continue;
                    }
                    if (def.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        cache = def;
                        Log(LogLevel.Message, "BuffDef 已定位：" + keyword + " 按资产名 " + def.name + " 命中，BuffIndex " + (int)def.buffIndex + "。");
                        return def;
                    }
                }
            }

            // Nothing is cached on failure, so this warning and the name dump come back on every
            // call that reaches here.
            Log(LogLevel.Warning, "BuffDef 定位失败：" + keyword + "，相关功能不会生效。已扫描的 BuffDef 数量：" +
                (all == null ? "null" : all.Length.ToString()) + "，前 40 个资产名：");
            if (all != null)
            {
                for (int i = 0; i < all.Length && i < 40; i++)
                {
                    if (all[i] != null)
                    {
                        Log(LogLevel.Warning, "    [" + i + "] " + (string.IsNullOrEmpty(all[i].name) ? "(空)" : all[i].name));
                    }
                }
            }
            return null;
        }

        private static BuffDef[] GetAllBuffDefs()
        {
            // Reads the static buffDefs array by reflection; a missing field, or a value of
            // another type, yields null and the callers fall through to the failure path.
            FieldInfo field = AccessTools.Field(typeof(BuffCatalog), "buffDefs");
            if (field == null)
            {
                Log(LogLevel.Warning, "BuffDef 定位失败：反射拿不到 BuffCatalog.buffDefs。");
                return null;
            }
            return field.GetValue(null) as BuffDef[];
        }

        private static void LogThrottled(string message)
        {
            // Drops any message that arrives within 3 seconds of Time.time after the last one
            // written.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }
            _lastLogAt = Time.time;
            Log(LogLevel.Message, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, "[SelbeRio] " + message);
            }
        }
    }
}
