/*
 * Shortens the cooldown of MUL-T's retool skill by editing its SkillDef once the skill catalog
 * exists. Init binds the config, and Patch installs a postfix on SkillCatalog.Init. That postfix
 * and Tick both lead into TryApply, which writes baseRechargeInterval and then sets _applied, so
 * every later call does nothing. A failure produces a single warning through _failedLogged, while
 * Tick keeps retrying on each call until a write succeeds.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RallaTra.Shared;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// 把多功能枪兵「更换工具」（`TOOLBOT_SPECIAL_NAME`）的冷却改短（`ToolSwapCooldown`）。
    /// <br/>
    /// 原版冷却 0.5 秒。
    /// <br/>
    /// 改法：靠 `SkillCatalog.Init` 的 postfix 抓一次 SkillDef 引用，之后改 `baseRechargeInterval`。
    /// </summary>
    internal static class ToolSwapCooldown
    {
        private const string Section = "特殊技能.更换工具";
        /// <summary>
        /// Used only in messages and the summary; the actual value written comes from Cooldown().
        /// </summary>
        private const float VanillaCooldown = 0.5f;
        private const float DefaultCooldown = 0f;
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;            // 是否改冷却
        private static ConfigEntry<float> _cooldown;          // 改成的冷却（秒）
        /// <summary>
        /// Set only after a successful write; until then Tick retries on every call once the
        /// catalog is available.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Shared by the not-found and exception paths, so at most one warning is logged in total.
        /// </summary>
        private static bool _failedLogged;

        internal const string RetoolToken = "TOOLBOT_SPECIAL_NAME";

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "Enabled", true,
                "是否把多功能枪兵「更换工具」的冷却时间改为下面的值（原版 0.5 秒）。");
            _cooldown = config.Bind(Section, "Cooldown", DefaultCooldown,
                "更换工具的冷却时间（秒）。默认 0，原版 0.5。");
        }

        internal static string Summary()
        {
            // Returns an empty string when disabled; the leading space lets the text be appended
            // directly onto the module's load message.
            return Enabled() ? " [更换工具冷却:" + VanillaCooldown.ToString("0.#") + "s→" + Cooldown().ToString("0.##") + "s]" : "";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!Enabled())
            {
                Log(LogLevel.Info, "更换工具冷却：按配置保持原版（0.5 秒）。");
                return;
            }
            MethodInfo method = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (method == null)
            {
                Log(LogLevel.Error, "更换工具冷却补丁失败：取不到 SkillCatalog.Init。");
                return;
            }
            MethodInfo post = AccessTools.Method(typeof(ToolSwapCooldown), "SkillCatalogInitPostfix");
            harmony.Patch(method, postfix: new HarmonyMethod(post));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- ToolSwapCooldown.SkillCatalogInitPostfix（更换工具冷却 " + VanillaCooldown.ToString("0.#") + "s → " + Cooldown().ToString("0.##") + "s）");
        }

        // Tick 里兜底：理论上 Init 之后 SkillCatalog.skillsDefined 已经 available，这里只是防止顺序问题。
        internal static void Tick()
        {
            // The availability check avoids searching before skills are defined. When the feature
            // is off, TryApply returns at once.
            if (!_applied && SkillCatalog.skillsDefined.available)
            {
                TryApply();
            }
        }

        private static void SkillCatalogInitPostfix()
        {
            TryApply();
        }

        // 只改技能目录里的同一个 SkillDef 对象；已应用就跳过。
        private static void TryApply()
        {
            if (!Enabled() || _applied)
            {
                return;
            }
            try
            {
                SkillDef skillDef = SkillShared.FindSkillDef(RetoolToken);
                if (skillDef == null)
                {
                    if (!_failedLogged)
                    {
                        _failedLogged = true;
                        Log(LogLevel.Warning, "更换工具冷却：技能目录里找不到 " + RetoolToken + "，冷却没改。");
                    }
                    return;
                }

                float before = skillDef.baseRechargeInterval;
                float target = Cooldown();
                // The interval is written on the object found in the catalog, so anything that
                // references this SkillDef sees the new value.
                skillDef.baseRechargeInterval = target;
                _applied = true;
                Log(LogLevel.Info, "更换工具 SkillDef「" + skillDef.skillName + "」（" + skillDef.skillNameToken + "）冷却 " + before.ToString("0.##") + "s → " + target.ToString("0.##") + "s（原版 " + VanillaCooldown.ToString("0.#") + "s）。");
            }
            catch (Exception ex)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "更换工具冷却：改 SkillDef 异常 —— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static bool Enabled()
        {
            // Returns true before Init binds the entry.
            return _enabled == null || _enabled.Value;
        }

        private static float Cooldown()
        {
            // Negative config values clamp to 0 (for example, −1 gives 0 seconds); before Init the
            // default of 0 is used.
            return _cooldown == null ? DefaultCooldown : Mathf.Max(0f, _cooldown.Value);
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
