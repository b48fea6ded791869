/*
 * Adds Frost buff stacks to targets hit by a Railgunner attack carrying the Freeze2s damage flag,
 * on top of that flag's own freeze. Patch attaches a postfix to GlobalEventManager.OnHitEnemy. The
 * postfix receives the hit's arguments and filters by server, damage flag, attacker body name and
 * a living victim, then calls AddTimedBuff once per configured stack. Init must run before hits
 * arrive, because unbound entries leave the postfix doing nothing. Stack count and duration are
 * clamped when read, and logging is limited to one detailed line, one missing-buff warning and a
 * periodic running count.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    /// <summary>
    /// 低温充能给目标补「霜冻」层。
    ///
    /// 做法：在 RoR2.GlobalEventManager.OnHitEnemy 的 Postfix 里，
    /// 判断本次伤害是不是「低温充能」（DamageType.Freeze2s 且 attacker 是 RailgunnerBody），
    /// 是的话再给被打目标补 N 层霜冻（DLC2Content.Buffs.Frost），原版的 2 秒冰冻照常生效。
    /// </summary>
    public static class CryochargeFrost
    {
        private const string RailgunnerBodyName = "RailgunnerBody";

        // ---------- 开关 ----------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _stacks;
        private static ConfigEntry<float> _duration;

        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first successful application; later applications only add to
        /// _appliedCount, which is logged at most every five seconds.
        /// </summary>
        private static bool _appliedLogged;
        private static bool _frostMissingLogged;
        private static int _appliedCount;

        /// <summary>
        /// Binds entries under the Cryocharge section; the values are read again on every hit.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "Cryocharge", "Enabled", true,
                "是否让「低温充能」（替代 R，2000% 伤害）在命中时给予目标「霜冻」。\n" +
                "true = 命中即叠霜冻；false = 完全保持原版（只有原版的 2 秒冰冻）。"
            );
            _stacks = cfg.Bind(
                "Cryocharge", "FrostStacks", 4,
                "每次命中给几层霜冻。4 = 一次命中 4 层。\n" +
                "提示：霜冻叠到 6 层会由游戏本体自动转成冰冻；\n" +
                "想让低温充能「一发冻住」，把这里填 6 或更多（穿透打多个目标也是各给这么多次）。"
            );
            _duration = cfg.Bind(
                "Cryocharge", "FrostDuration", 10f,
                "每层霜冻的持续时间（秒）。10 = 命中后 10 秒内一直挂着这些层。"
            );
        }

        /// <summary>
        /// Treats an unbound entry as enabled, unlike the postfix and Summary, which treat it as
        /// off.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [低温充能:原版未改动]";
            }
            // Shows the clamped stack count and duration, 4 and 10 with defaults; a configured
            // duration of 0 shows as 0.05.
            return " [低温充能:命中给" + Stacks() + "层霜冻×" + StackDuration().ToString("0.##") + "秒]";
        }

        public static void Patch(Harmony harmony)
        {
            // AccessTools.Method looks the method up by name whatever its visibility; if it is
            // absent an error is logged and nothing is patched.
            System.Reflection.MethodInfo target = AccessTools.Method(typeof(GlobalEventManager), "OnHitEnemy");
            if (target == null)
            {
                Log(LogLevel.Error,
                    "「低温充能霜冻」补丁失败：找不到 RoR2.GlobalEventManager.OnHitEnemy。");
                return;
            }

            harmony.Patch(
                target,
                postfix: new HarmonyMethod(typeof(CryochargeFrost).GetMethod("OnHitEnemyPostfix"))
            );
            Log(LogLevel.Info,
                "补丁已挂载：RoR2.GlobalEventManager.OnHitEnemy <- OnHitEnemyPostfix（低温充能命中后补霜冻）");
        }

        /// <summary>
        /// ★ RoR2.GlobalEventManager.OnHitEnemy 的 Postfix；参数按 __args 取（[0] = DamageInfo，[1] = 被打的目标）。
        /// 1）只做服务端：AddTimedBuff 要在服务端挂。
        /// 2）只认「低温充能」：damageType 里带 Freeze2s。
        /// 3）只认磁轨炮手：attacker 的 CharacterBody 名字里含 RailgunnerBody。
        /// 4）给目标挂 FrostStacks 层霜冻，每层各自持续 FrostDuration 秒（AddTimedBuff 调 N 次）。
        /// </summary>
        public static void OnHitEnemyPostfix(object[] __args)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return;
                }

                // AddTimedBuff is applied on the server, so hits processed on a client are
                // ignored.
                if (!NetworkServer.active)
                {
                    return;
                }

                if (__args == null || __args.Length < 2)
                {
                    return;
                }

                DamageInfo info = __args[0] as DamageInfo;
                GameObject victim = __args[1] as GameObject;
                if (info == null || victim == null)
                {
                    return;
                }

                // 2) 低温充能 = damageType 里的 Freeze2s 位
                if ((info.damageType.damageType & DamageType.Freeze2s) == 0)
                {
                    return;
                }

                // 3) 只认磁轨炮手
                GameObject atk = info.attacker;
                CharacterBody attackerBody = atk == null ? null : atk.GetComponent<CharacterBody>();
                if (attackerBody == null)
                {
                    return;
                }
                string attackerName = attackerBody.name;
                // Case-insensitive substring test on the GameObject name, so a name with a suffix
                // such as (Clone) still matches.
                if (string.IsNullOrEmpty(attackerName)
                    || attackerName.IndexOf(RailgunnerBodyName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                // When the buff definition is null the warning is logged once and every such hit
                // returns here.
                BuffDef frostDef = DLC2Content.Buffs.Frost;
                if (frostDef == null)
                {
                    if (!_frostMissingLogged)
                    {
                        _frostMissingLogged = true;
                        Log(LogLevel.Warning, "低温充能霜冻未生效：DLC2Content.Buffs.Frost 取不到（可能没装 DLC2）。");
                    }
                    return;
                }

                CharacterBody victimBody = victim.GetComponent<CharacterBody>();
                // Victims that are dead or have no health component get no stacks.
                if (victimBody == null
                    || victimBody.healthComponent == null
                    || !victimBody.healthComponent.alive)
                {
                    return;
                }

                int stacks = Stacks();
                if (stacks <= 0)
                {
                    return;
                }
                float dur = StackDuration();
                // One AddTimedBuff call per stack, each with its own timer; with defaults a hit
                // adds 4 stacks of 10 seconds each.
                for (int i = 0; i < stacks; i++)
                {
                    victimBody.AddTimedBuff(frostDef, dur);
                }

                // Counts hits that received stacks, not the number of stacks.
                _appliedCount++;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info,
                        "低温充能已给予霜冻：" + stacks + " 层 × " + dur.ToString("0.##")
                        + " 秒 -> " + victimBody.name + "（原版的 2 秒冰冻照常生效）。");
                }
                else if (Time.time - _lastLogAt > 5f)
                {
                    // _lastLogAt starts at -999, so the first count line after the detailed one is
                    // written at once, then at most one per five seconds of Time.time.
                    _lastLogAt = Time.time;
                    LogThrottled("低温充能霜冻累计生效 " + _appliedCount + " 次。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「低温充能霜冻」命中后处理异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static int Stacks()
        {
            // Unbound falls back to 4; a negative value becomes 0, which makes the postfix skip
            // the victim.
            int v = _stacks == null ? 4 : _stacks.Value;
            return Math.Max(0, v);
        }

        private static float StackDuration()
        {
            float v = _duration == null ? 10f : _duration.Value;
            // Floors the duration at 0.05 seconds, so 0 or a negative value still gives a
            // short-lived stack.
            return v > 0.05f ? v : 0.05f;
        }

        private static float _lastLogAt = -999f;
        /// <summary>
        /// Does no throttling itself; the five-second gate sits in the postfix.
        /// </summary>
        private static void LogThrottled(string message)
        {
            Log(LogLevel.Info, message);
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
