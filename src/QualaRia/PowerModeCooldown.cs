/*
 * Sets the cooldown of the power mode skill by writing baseRechargeInterval on its SkillDef once
 * the skill catalog exists. Patch hooks SkillCatalog.Init with a postfix that calls TryApply. Tick
 * gives a second chance when the catalog was built before the hook ran. The static _applied flag
 * makes the change happen once. Failed lookups leave _applied false so later Tick calls retry,
 * while _failedLogged keeps the warning to a single line.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RallaTra.Shared;
using UnityEngine;

namespace QualaRia
{
    /// <summary>强力模式（专长技能第二阶段）的冷却：5 秒 → 0。</summary>
    internal static class PowerModeCooldown
    {
        // 强力模式 SkillDef 的 skillNameToken，原版 baseRechargeInterval = 5
        internal const string PowerModeToken = "TOOLBOT_SPECIAL_ALT_NAME";
        private const float VanillaCooldown = 5f;
        private const float DefaultCooldown = 0f;

        private const string Section = "特殊技能.强力模式";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;       // 是否改强力模式冷却
        private static ConfigEntry<float> _cooldown;     // 新冷却（秒）：默认 0，原版 5
        private static bool _applied;            // 是否已经改过 SkillDef
        private static bool _failedLogged;       // 查表失败只报一次，免得刷日志

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "Enabled", true,
                "是否把多功能枪兵「强力模式」的冷却时间改为下面的值（原版 5 秒）。");
            _cooldown = config.Bind(Section, "Cooldown", DefaultCooldown,
                "强力模式的冷却时间（秒）。默认 0，原版 5。");
        }

        internal static string Summary()
        {
            // Returns a fragment with a leading space, or an empty string, so it can be appended
            // directly to another summary line.
            return Enabled() ? " [强力模式冷却:" + VanillaCooldown.ToString("0") + "s→" + Cooldown().ToString("0.##") + "s]" : "";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!Enabled())
            {
                // 关掉本功能：一个补丁都不挂，强力模式照原版 5 秒冷却。
                Log(LogLevel.Info, "强力模式冷却：按配置保持原版（5 秒）。");
                return;
            }

            // SkillCatalog.Init postfix —— 目录建好后一次性改掉。
            var initMethod = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (initMethod == null)
            {
                Log(LogLevel.Error, "强力模式冷却补丁失败：取不到 SkillCatalog.Init。");
                return;
            }
            // Attaching the hook does not touch the SkillDef yet; the cooldown changes only when
            // Init finishes or Tick finds the catalog ready.
            harmony.Patch(initMethod, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(PowerModeCooldown), nameof(SkillCatalogInitPostfix))));

            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- PowerModeCooldown.SkillCatalogInitPostfix（强力模式冷却 "
                + VanillaCooldown.ToString("0") + "s → " + Cooldown().ToString("0.##") + "s）");
        }

        /// <summary>定期调用：目录已建好但还没改过就现在改。</summary>
        internal static void Tick()
        {
            // skillsDefined.available marks the catalog as built; until then, Tick does not
            // attempt TryApply.
            if (!_applied && SkillCatalog.skillsDefined.available)
            {
                TryApply();                 // 目录已建好（万一错过了 Init）：现在改
            }
        }

        private static void SkillCatalogInitPostfix()
        {
            TryApply();
        }

        private static void TryApply()
        {
            // Guards both callers, so the postfix and Tick together apply the change at most once.
            if (!Enabled() || _applied)
            {
                return;
            }
            try
            {
                var skillDef = SkillShared.FindSkillDef(PowerModeToken);   // 按 skillNameToken 查表
                if (skillDef == null)
                {
                    // _failedLogged is shared with the catch below. After the first warning of
                    // either kind, later failures are silent even though retries continue.
                    if (!_failedLogged)
                    {
                        _failedLogged = true;
                        Log(LogLevel.Warning, "强力模式冷却：技能目录里找不到 " + PowerModeToken + "，冷却没改。");
                    }
                    return;
                }

                var previous = skillDef.baseRechargeInterval;
                var cooldown = Cooldown();
                // Writes to the SkillDef object itself, so anything reading baseRechargeInterval
                // from it afterwards sees the new cooldown.
                skillDef.baseRechargeInterval = cooldown;
                // Set only after the write succeeds; a lookup miss or an exception leaves it false
                // so the next Tick tries again.
                _applied = true;

                Log(LogLevel.Info, "强力模式 SkillDef「" + skillDef.skillName + "」（" + skillDef.skillNameToken + "）冷却 "
                    + previous.ToString("0.##") + "s → " + cooldown.ToString("0.##") + "s（原版 " + VanillaCooldown.ToString("0") + "s）。");
            }
            catch (System.Exception ex)
            {
                // 别让改 SkillDef 的异常影响 Init 的 hook
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "强力模式冷却：改 SkillDef 异常 —— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static bool Enabled()
        {
            // A missing entry counts as enabled, so TryApply called before Init still applies the
            // default cooldown.
            return _enabled == null || _enabled.Value;
        }

        private static float Cooldown()
        {
            // Negative settings clamp to 0, e.g. -3 gives 0. Before Init, the default 0 is used.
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
