/*
 * Wires the Enforcer tweak classes into one load step and a Tick call. Init first hands every
 * class the config and logger, since their Patch and Summary methods read the bound entries. It
 * then attaches all Harmony patches through one Harmony instance keyed by PluginGUID. The patches
 * run in three try blocks, so an exception in the first group stops the rest of that group but not
 * the fall-cap or tackle-reflect patches. Afterwards one info line joins the version with every
 * class's Summary text.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;

namespace RenroVia
{
    internal class EnforcerModule
    {
        /// <summary>
        /// Also used as the Harmony ID, so every patch from this module is registered under it.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.enforcer";
        public const string PluginName = "RenroVia";
        public const string PluginVersion = "1.0.12";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;
            // 先初始化：挂补丁和 Summary() 都要读各模块的配置。
            EnforcerRallyTurretRepair.Init(Config, Logger);
            EnforcerKineticShieldBlock.Init(Config, Logger);
            EnforcerKineticExplosionStun.Init(Config, Logger);
            EnforcerBigManPush.Init(Config, Logger);
            EnforcerPassiveShieldBlock.Init(Config, Logger);
            EnforcerFallDamageReduction.Init(Config, Logger);
            EnforcerBigManFallCap.Init(Config, Logger);
            EnforcerRipcordTweaks.Init(Config, Logger);
            EnforcerKineticSurgeTweaks.Init(Config, Logger);
            EnforcerRallyTurretBarrier.Init(Config, Logger);
            EnforcerShieldTackleReflect.Init(Config, Logger);

            // A single instance holds every patch made below.
            Harmony harmony = new Harmony(EnforcerModule.PluginGUID);
            // A throw inside this block skips the Patch calls after it; for example, a throw in
            // EnforcerBigManPush.Patch leaves the passive shield, fall reduction, ripcord, surge
            // and barrier patches unapplied.
            try
            {
                EnforcerRallyTurretRepair.Patch(harmony);
                EnforcerKineticShieldBlock.Patch(harmony);
                EnforcerKineticExplosionStun.Patch(harmony);
                EnforcerBigManPush.Patch(harmony);
                EnforcerPassiveShieldBlock.Patch(harmony);
                EnforcerFallDamageReduction.Patch(harmony);
                EnforcerRipcordTweaks.Patch(harmony);
                EnforcerKineticSurgeTweaks.Patch(harmony);
                EnforcerRallyTurretBarrier.Patch(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError(EnforcerModule.PluginName + "：「集结据点修塔 / 浪涌防护格挡」挂补丁时抛异常 —— " + e.GetType().Name + " " + e.Message);
            }
            // Kept in its own block so that a failure in the group above does not stop this patch,
            // and a failure here does not stop the next.
            try
            {
                EnforcerBigManFallCap.Patch(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError(EnforcerModule.PluginName + "：「大块头坠地冲击封顶」挂补丁时抛异常 —— " + e.GetType().Name + " " + e.Message);
            }
            try
            {
                EnforcerShieldTackleReflect.Patch(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError(EnforcerModule.PluginName + "：「护盾擒拿格挡反伤」挂补丁时抛异常 —— " + e.GetType().Name + " " + e.Message);
            }

            // Runs even when patching threw, so the summary lists configured features whether or
            // not their patches attached.
            Logger.LogInfo(EnforcerModule.PluginName + " v" + EnforcerModule.PluginVersion + " 已加载。"
                           + EnforcerRallyTurretRepair.Summary()
                           + EnforcerKineticShieldBlock.Summary()
                           + EnforcerKineticExplosionStun.Summary()
                           + EnforcerBigManPush.Summary()
                           + EnforcerPassiveShieldBlock.Summary()
                           + EnforcerFallDamageReduction.Summary()
                           + EnforcerBigManFallCap.Summary()
                           + EnforcerShieldTackleReflect.Summary()
                           + EnforcerRipcordTweaks.Summary()
                           + EnforcerKineticSurgeTweaks.Summary()
                           + EnforcerRallyTurretBarrier.Summary());
        }

        /// <summary>
        /// Only these two classes are ticked; the others get no per-call work from this module.
        /// </summary>
        public void Tick()
        {
            EnforcerRipcordTweaks.Tick();
            EnforcerRallyTurretBarrier.Tick();
        }
    }
}
