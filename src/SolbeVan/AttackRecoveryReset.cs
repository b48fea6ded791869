/*
 * Cuts short the caster's current attack state the moment a time stop begins, and acts only on the
 * server. OnTimeStopBegun turns the configured keyword text into a list and collects the caster's
 * EntityStateMachine components. It hands the one named Weapon to ResetIfMatch, which sends that
 * machine back to its main state when the current state's class name contains any keyword. When
 * ResetReload is on, the machine named Reload gets the same treatment with the single keyword
 * Reloading. Init must run first to bind the config entries; until then OnTimeStopBegun returns at
 * once and Summary reports the feature as off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    /// <summary>
    /// 「极性力场装置」生效的瞬间重置「当前这次攻击的后摇」。
    ///
    /// 做法：时间停止开始时由 OnTimeStopBegun 调进来（只在服务端动手），在施放者身上找名为 Weapon 的状态机，
    /// 当前状态类名里含配置关键字（默认 FireSnipe / ActiveReload / FirePistol）时直接让它回到主状态。
    /// 可选：把 Reload 状态机上的 Reloading 也一起重置（默认关闭）。
    ///
    /// 每次生效只清一次（触发一次清一次），不会持续干预你的操作。
    /// </summary>
    public static class AttackRecoveryReset
    {
        private const string WeaponMachineName = "Weapon";
        private const string ReloadMachineName = "Reload";
        private const string DefaultStates = "FireSnipe,ActiveReload,FirePistol";
        private const string ReloadingStateName = "Reloading";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _states;
        private static ConfigEntry<bool> _resetReload;
        private static ManualLogSource _log;
        /// <summary>
        /// Shared by every caster and never reset, so the machine list is written to the log only
        /// for the first caster that gets this far in the process.
        /// </summary>
        private static bool _listedOnce;
        /// <summary>
        /// Binds the entries under the AttackRecovery section; their values are read on each call
        /// rather than cached, so a changed value applies from the next time stop.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "AttackRecovery",
                "ResetAttackRecovery",
                true,
                "「极性力场装置」生效的瞬间，是否重置一次<b>当前这次攻击的后摇</b>。\n" +
                "true = 重置（默认）：开枪 / 狙击打出去之后的收枪动作与拉栓会被立刻收尾，你能马上接着开火；\n" +
                "false = 保持原版，后摇照常播完。\n" +
                "每次施放只清一次（触发一次清一次），不会持续干预你的操作。"
            );
            _states = cfg.Bind(
                "AttackRecovery",
                "ResetAttackRecoveryStates",
                DefaultStates,
                "上面那项开启时，只清理「状态类名里含这些关键字」的状态（逗号分隔）。\n" +
                "默认 FireSnipe,ActiveReload,FirePistol —— 也就是狙击的射击后摇（FireSnipeHeavy / Light / Super / Cryo）、\n" +
                "拉栓（ActiveReload）与主武器射击（FirePistol）。\n" +
                "蓄力 / 起手（WindupSnipe、ChargeSnipe）与开镜不在列表里，所以蓄力途中按 Shift 不会被打断。"
            );
            _resetReload = cfg.Bind(
                "AttackRecovery",
                "ResetReload",
                false,
                "是否连<b>装填</b>也一起重置（默认关闭）。\n" +
                "装填是另一套机制：狙击打完之后 Reload 状态机会进入 Reloading，它一进来就把主武器\n" +
                "SetSkillOverride 成「空枪」，要等它结束才恢复 —— 这才是射击后最影响手感的那段等待。\n" +
                "true = 把这段也一起跳过（打断时它自己会 UnsetSkillOverride，主武器立刻可用）；\n" +
                "false = 只清攻击后摇，装填照常（默认）。"
            );
        }

        /// <summary>
        /// 时间停止开始时调用（caster = 施放者）。只在服务端动手。
        /// </summary>
        public static void OnTimeStopBegun(RoR2.CharacterBody caster)
        {
            try
            {
                // Null entries mean Init has not run, which counts as disabled here.
                if (caster == null || _enabled == null || !_enabled.Value)
                {
                    return;
                }

                // State machines are driven only on the server; on a client the call does nothing.
                if (!NetworkServer.active)
                {
                    return;
                }

                // Falls back to the default list when the entry is unbound; an entry that is empty
                // or holds only separators yields no keywords and ends the call here, so the
                // Reload step is skipped too.
                List<string> keywords = Split(_states == null ? DefaultStates : _states.Value);
                if (keywords.Count == 0)
                {
                    return;
                }

                // Only machines on the caster's own GameObject are searched, not those on child
                // objects.
                EntityStateMachine[] machines = caster.GetComponents<EntityStateMachine>();
                if (machines == null || machines.Length == 0)
                {
                    return;
                }

                if (!_listedOnce)
                {
                    _listedOnce = true;
                    ListMachines(machines);
                }

                // A body without a machine named exactly Weapon skips this step but can still
                // reach the Reload step below.
                EntityStateMachine weapon = FindMachine(machines, WeaponMachineName);
                if (weapon != null)
                {
                    ResetIfMatch(weapon, keywords, "攻击后摇");
                }

                if (_resetReload != null && _resetReload.Value)
                {
                    EntityStateMachine reload = FindMachine(machines, ReloadMachineName);
                    if (reload != null)
                    {
                        // Matching is by case-insensitive substring, so any Reload-machine state
                        // whose class name contains Reloading is reset.
                        ResetIfMatch(reload, new List<string> { ReloadingStateName }, "装填");
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "重置攻击后摇异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Acts only on the state active at this instant, so each call is a single reset and a
        /// later attack is untouched. Example: with keywords FireSnipe and ActiveReload, a state
        /// class FireSnipeHeavy matches FireSnipe and the machine goes to main; a ChargeSnipe state
        /// matches nothing and keeps running.
        /// </summary>
        private static void ResetIfMatch(EntityStateMachine machine, List<string> keywords, string what)
        {
            EntityState state = machine.state;
            if (state == null)
            {
                return;
            }

            string typeName = state.GetType().Name;
            if (!Contains(keywords, typeName))
            {
                return;
            }

            // Requests the machine's main state, ending the current state early; the log line
            // follows the request.
            machine.SetNextStateToMain();
            Log(
                LogLevel.Info,
                "极性力场：已重置" + what + "（" + machine.customName + " 上的 " + typeName + "），现在可以马上接着攻击。"
            );
        }

        /// <summary>按 customName 找状态机（大小写敏感）。</summary>
        private static EntityStateMachine FindMachine(EntityStateMachine[] all, string customName)
        {
            foreach (EntityStateMachine m in all)
            {
                // Ordinal comparison, so a machine named weapon or WEAPON does not match.
                if (m != null && string.Equals(m.customName, customName, StringComparison.Ordinal))
                {
                    return m;
                }
            }
            return null;
        }

        private static List<string> Split(string raw)
        {
            List<string> keywords = new List<string>();
            if (string.IsNullOrEmpty(raw))
            {
                return keywords;
            }

            // Accepts ASCII comma, full-width comma, semicolon and space as separators and drops
            // empty pieces, so FireSnipe,,ActiveReload gives two keywords.
            foreach (string part in raw.Split(new char[] { ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    keywords.Add(trimmed);
                }
            }
            return keywords;
        }

        private static bool Contains(List<string> keywords, string value)
        {
            // A null or empty type name never matches.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (string keyword in keywords)
            {
                // Case-insensitive substring test: FireSnipe matches both FireSnipeLight and
                // firesnipecryo; the first hit ends the loop.
                if (value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>把这具身体上所有状态机的 customName + 当前状态类型各打一遍。</summary>
        private static void ListMachines(EntityStateMachine[] all)
        {
            // Has its own catch, so a failure while reading a machine's state loses only this log
            // line and not the reset that follows in OnTimeStopBegun.
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("磁轨炮手身上的状态机：");
                foreach (EntityStateMachine m in all)
                {
                    if (m == null)
                    {
                        continue;
                    }

                    sb.Append(m.customName);
                    sb.Append("=");
                    // A machine with no current state is shown with a placeholder instead of
                    // throwing.
                    sb.Append(m.state == null ? "空" : m.state.GetType().Name);
                    sb.Append("  ");
                }
                Log(LogLevel.Info, sb.ToString());
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "列出状态机异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Returns a short status tag; the off text appears both when the option is disabled and
        /// before Init.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [重置后摇:关]";
            }
            return " [重置后摇:每次生效重置一次]";
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
