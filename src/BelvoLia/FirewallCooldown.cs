/*
 * Overwrites the recharge interval of the FIREWALL utility skill with a configured number of
 * seconds once the skill catalog has been built. Patch installs a postfix on SkillCatalog.Init.
 * The postfix reads the setting when it runs, so a value of 0 or less leaves the catalog's
 * interval unchanged, and a later config change takes effect only if Init runs again.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Skills;

namespace BelvoLia
{
    // OP「FIREWALL」ALT-SHIFT（DRONETECH_UTILITY_ALT_NAME）的冷却时间改为可配置。
    // 架盾要耗 1 层（见 FirewallRework），所以这里的充能间隔决定多久能再举一次盾。
    //
    // 实现：SkillCatalog.Init 的 Postfix 里直接改共享 SkillDef 的 baseRechargeInterval；
    // 配置 ≤ 0 时保持原版（Postfix 里每次现读配置）。
    internal static class FirewallCooldown
    {
        private const string Section = "Operator";
        private const string SkillToken = "DRONETECH_UTILITY_ALT_NAME";

        private static ConfigEntry<float> _cooldown;
        private static ManualLogSource _log;

        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // The default of 0 means the postfix is installed but changes nothing.
            _cooldown = cfg.Bind(Section, "FirewallCooldown", 0f,
                "ALT-SHIFT「FIREWALL」的冷却时间（秒，每层的充能间隔）。\n0 或负数 = 保持原版（默认）。");
        }

        internal static string Summary()
        {
            return Cooldown() <= 0f ? " [防火墙冷却:原版]" : " [防火墙冷却:" + Cooldown().ToString("0.##") + "s]";
        }

        private static float Cooldown()
        {
            // Returns 0 before Init binds the entry, and every caller treats that as keeping the
            // original.
            return _cooldown == null ? 0f : _cooldown.Value;
        }

        internal static void Patch(Harmony harmony)
        {
            var skillCatalogInit = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (skillCatalogInit == null)
            {
                Log(LogLevel.Error, "防火墙冷却补丁失败：取不到 SkillCatalog.Init。");
                return;
            }
            harmony.Patch(skillCatalogInit, postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallCooldown), nameof(SkillCatalogInitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- SkillCatalogInitPostfix（防火墙冷却按配置改写，≤ 0 保持原版）");
        }

        private static void SkillCatalogInitPostfix()
        {
            try
            {
                if (Cooldown() <= 0f)
                {
                    return;
                }
                // Writing to the def rather than to one skill instance means every later reader of
                // this def sees the new interval.
                SkillDef def = RallaTra.Shared.SkillShared.FindSkillDef(SkillToken);
                if (def == null)
                {
                    Log(LogLevel.Warning, "防火墙冷却：技能目录里找不到 " + SkillToken + "，冷却没改。");
                    return;
                }
                float from = def.baseRechargeInterval;
                // Example: a setting of 4 replaces whatever interval the def had with 4 seconds
                // per charge, and the log shows the old value followed by 4s.
                def.baseRechargeInterval = Cooldown();
                Log(LogLevel.Info, "防火墙冷却：" + SkillToken + " " + from.ToString("0.##") + "s → " + def.baseRechargeInterval.ToString("0.##") + "s。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙冷却异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
