/*
 * Loads the Operator modules in a set order: every module binds its settings first, then each
 * Harmony patch is applied, then one load line is written that joins every module's summary.
 * Patches are applied through a single Harmony instance keyed by PluginGUID. Tick is the per-frame
 * hook that drives the two modules needing periodic work.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace BelvoLia
{
    // OP 模块：初始化各子模块的配置、统一挂 Harmony 补丁、把各模块的 Summary 汇总写入日志，
    // 并提供每帧 Tick 入口。具体逻辑见各模块文件。
    internal class OperatorModule
    {
        /// <summary>
        /// Used as the Harmony instance ID, so every patch from this module is registered under it.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.operator";
        public const string PluginName = "BelvoLia";
        public const string PluginVersion = "1.1.2";

        // 共享的 ConfigFile
        private ConfigFile Config;
        // 共享的 ManualLogSource
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Every Init runs before any Patch, because patch methods such as
            // FirewallSelfKnockback.Patch read bound settings to decide whether to patch.
            FirewallCooldown.Init(Config, Logger);
            FirewallRework.Init(Config, Logger);
            FirewallSelfKnockback.Init(Config, Logger);
            FirewallFrontalBlock.Init(Config, Logger);
            FirewallIgnite.Init(Config, Logger);
            AmpCoreIgnite.Init(Config, Logger);
            OperatorPaintStun.Init(Config, Logger);
            OperatorSkillDump.Init(Config, Logger);
            AscentRecall.Init(Config, Logger);
            AscentProtocolTweak.Init(Config, Logger);
            OperatorAutoDroneUpgrade.Init(Config, Logger);
            AdminOverrideTier.Init(Logger);

            Harmony harmony = new Harmony(PluginGUID);
            // Harmony 补丁各自单独包 try/catch：某一处挂补丁抛异常只记 error，不影响其它模块。
            SafePatch("防火墙冷却", () => FirewallCooldown.Patch(harmony));
            SafePatch("防火墙重做", () => FirewallRework.Patch(harmony));
            SafePatch("防火墙反向推力", () => FirewallSelfKnockback.Patch(harmony));
            SafePatch("防火墙正面格挡", () => FirewallFrontalBlock.Patch(harmony));
            SafePatch("防火墙满蓄力点燃", () => FirewallIgnite.Patch(harmony));
            SafePatch("增幅核心满蓄力点燃", () => AmpCoreIgnite.Patch(harmony));
            SafePatch("替换 M2 眩晕/点燃", () => OperatorPaintStun.Patch(harmony));
            // Called without SafePatch, so an exception here leaves Init and skips every later
            // patch and the load message.
            OperatorSkillDump.Patch(harmony);
            SafePatch("SHIFT 空中接人", () => AscentRecall.Patch(harmony));
            SafePatch("上升协议搭乘强化", () => AscentProtocolTweak.Patch(harmony));
            SafePatch("管理员覆写等阶增幅", () => AdminOverrideTier.Patch(harmony));
            // Modules whose Summary returns an empty string drop out of this line.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。" +
                           FirewallCooldown.Summary() + FirewallRework.Summary() + FirewallSelfKnockback.Summary() +
                           FirewallFrontalBlock.Summary() + FirewallIgnite.Summary() +
                           AmpCoreIgnite.Summary() + OperatorPaintStun.Summary() + OperatorSkillDump.Summary() +
                           AscentRecall.Summary() + AscentProtocolTweak.Summary() +
                           OperatorAutoDroneUpgrade.Summary() + AdminOverrideTier.Summary());
        }

        // SafePatch：单项补丁独立 try/catch
        private void SafePatch(string label, Action patch)
        {
            // Catches only exceptions thrown while the patch is applied; errors inside patched
            // methods at runtime are handled by each module.
            try { patch(); }
            catch (Exception patchEx)
            {
                Logger.LogError(PluginName + "：「" + label + "」挂补丁时抛异常，已跳过 —— " +
                                patchEx.GetType().Name + " " + patchEx.Message);
            }
        }

        // 每帧入口：FirewallRework.Tick + OperatorAutoDroneUpgrade.Tick。
        public void Tick()
        {
            // Must be called every frame by the plugin. OperatorAutoDroneUpgrade throttles itself
            // to its configured interval, so calling it often costs only a time check.
            FirewallRework.Tick();
            OperatorAutoDroneUpgrade.Tick();
        }
    }
}
