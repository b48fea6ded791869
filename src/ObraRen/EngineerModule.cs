/*
 * Coordinates the engineer feature set. Init hands the shared config and logger to each submodule
 * and creates one Harmony instance. It applies the patch-based modules through SafePatch, so one
 * failure does not stop the rest, then logs a single startup line built from each module's
 * Summary. Tick forwards the per-frame call to the modules that poll. Init has to run before Tick,
 * since the modules rely on state that Init sets up.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ObraRen
{
    /// <summary>
    /// 工程师主题模块：统一初始化工程师相关的各子模块、挂补丁，并逐帧调度。
    /// </summary>
    internal class EngineerModule
    {
        /// <summary>
        /// This GUID also serves as the Harmony instance ID, which tags every patch applied here.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.engineer";
        public const string PluginName = "ObraRen";
        public const string PluginVersion = "1.16.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // All Init calls come before any Patch call, so patch methods such as the
            // fortification passive already see their bound config values.
            EngineerShoulderTurrets.Init(Config, Logger);
            EngineerWalkerTurretAI.Init(Config, Logger);
            EngineerShoulderHarpoons.Init(Config, Logger);
            EngineerTurretPair.Init(Config, Logger);
            EngineerLysateCell.Init(Config, Logger);
            EngineerWalkerTurretStats.Init(Config, Logger);
            EngineerBubbleShieldArmor.Init(Config, Logger);
            EngineerPressureMine.Init(Config, Logger);
            EngiLaserCutterRadius.Init(Config, Logger);
            EngiLaserCutterPierce.Init(Config, Logger);
            EngineerFortificationPassive.Init(Config, Logger);

            EngineerTurretArmor.Init(Config, Logger);

            // Only the modules wrapped below are patched from here; the others are initialized
            // and, where listed, ticked.
            Harmony harmony = new Harmony(PluginGUID);
            SafePatch("泡泡护盾护甲", delegate { EngineerBubbleShieldArmor.Patch(harmony); });
            SafePatch("移动炮台数值", delegate { EngineerWalkerTurretStats.Patch(harmony); });
            SafePatch("压力地雷", delegate { EngineerPressureMine.Patch(harmony); });
            SafePatch("激光切割机判定半径", delegate { EngiLaserCutterRadius.Patch(harmony); });
            SafePatch("激光切割机穿透友方", delegate { EngiLaserCutterPierce.Patch(harmony); });
            SafePatch("被动·设防专家", delegate { EngineerFortificationPassive.Patch(harmony); });

            // Each Summary returns either an empty string or a bracketed segment, so the segments
            // join into one line.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + EngineerShoulderTurrets.Summary() + EngineerWalkerTurretAI.Summary()
                + EngineerShoulderHarpoons.Summary() + EngineerTurretPair.Summary()
                + EngineerLysateCell.Summary()
                + EngineerWalkerTurretStats.Summary() + EngineerBubbleShieldArmor.Summary()
                + EngineerPressureMine.Summary() + EngiLaserCutterRadius.Summary()
                + EngiLaserCutterPierce.Summary()
                + EngineerFortificationPassive.Summary() + EngineerTurretArmor.Summary());
        }

        public void Tick()
        {
            // The order here sets the order in which modules act each frame; the fortification
            // passive's Tick becomes a no-op once its slot is filled.
            EngineerShoulderTurrets.Tick();
            EngineerWalkerTurretAI.Tick();
            EngineerTurretPair.Tick();
            EngineerShoulderHarpoons.Tick();
            EngineerBubbleShieldArmor.Tick();
            EngineerFortificationPassive.Tick();
            EngineerTurretArmor.Tick();
        }

        private void SafePatch(string label, Action patch)
        {
            try
            {
                // Any exception from a module's Patch is caught and logged with its label, and the
                // remaining patches still run.
                patch();
            }
            catch (Exception ex)
            {
                Logger.LogError(PluginName + "：「" + label + "」挂补丁时抛异常，已跳过该模块 —— " + ex.GetType().Name + " " + ex.Message);
            }
        }
    }
}
