/*
 * Wires all the MUL-T adjustments together under one config file and one Harmony instance. Init
 * first binds every module's config entries, then patches each module with the shared Harmony
 * object, and finally writes one load message built from every module's summary. Binding must come
 * before patching, because the Patch methods shown read their enabled flag. Tick forwards to
 * ToolSwapCooldown and PowerModeCooldown.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QualaRia
{
    /// <summary>多功能枪兵武器调整。</summary>
    internal class ToolbotModule
    {
        /// <summary>
        /// Also serves as the Harmony ID, so every patch installed here is registered under this
        /// one identifier.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.toolbot";
        public const string PluginName = "QualaRia";
        public const string PluginVersion = "1.2.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Each of these calls only binds config entries, so the order among them does not
            // matter; all of them must finish before the Patch calls below.
            ToolbotDamage.Init(Config, Logger);
            ScrapLauncherFireRate.Init(Config, Logger);
            ScrapLauncherHoming.Init(Config, Logger);
            ScrapLauncherBurst.Init(Config, Logger);
            RebarPuncherFireRate.Init(Config, Logger);
            BuzzsawDamage.Init(Config, Logger);
            NailgunProcCoefficient.Init(Config, Logger);
            BlastCanisterChildProc.Init(Config, Logger);
            ScrapLauncherPocketIcbm.Init(Config, Logger);
            TransportModeDamage.Init(Config, Logger);
            ToolSwapCooldown.Init(Config, Logger);
            PowerModeCooldown.Init(Config, Logger);

            Harmony harmony = new Harmony(PluginGUID);
            ToolbotDamage.Patch(harmony);
            ScrapLauncherFireRate.Patch(harmony);
            ScrapLauncherHoming.Patch(harmony);
            ScrapLauncherBurst.Patch(harmony);
            RebarPuncherFireRate.Patch(harmony);
            BuzzsawDamage.Patch(harmony);
            NailgunProcCoefficient.Patch(harmony);
            BlastCanisterChildProc.Patch(harmony);
            ScrapLauncherPocketIcbm.Patch(harmony);
            TransportModeDamage.Patch(harmony);
            ToolSwapCooldown.Patch(harmony);
            PowerModeCooldown.Patch(harmony);
            // The summaries are concatenated with no separator in between, in the same order as
            // patching.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + ToolbotDamage.Summary()
                + ScrapLauncherFireRate.Summary()
                + ScrapLauncherHoming.Summary()
                + ScrapLauncherBurst.Summary()
                + RebarPuncherFireRate.Summary()
                + BuzzsawDamage.Summary()
                + NailgunProcCoefficient.Summary()
                + BlastCanisterChildProc.Summary()
                + ScrapLauncherPocketIcbm.Summary()
                + TransportModeDamage.Summary()
                + ToolSwapCooldown.Summary()
                + PowerModeCooldown.Summary());
        }

        public void Tick()
        {
            ToolSwapCooldown.Tick();
            PowerModeCooldown.Tick();
        }
    }
}
