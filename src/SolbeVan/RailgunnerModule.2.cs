/*
 * Sets up a group of Railgunner feature modules: Init hands each the shared config and logger,
 * applies their Harmony patches under one instance, then logs one line with each module's summary.
 * Tick and FixedTick forward to the modules that need repeated updates, so Init must run first to
 * store the settings those updates use.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SolbeVan
{
    class RailgunnerModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.railgunner";
        public const string PluginName = "SolbeVan";
        public const string PluginVersion = "1.28.6";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Every module's Init runs before any Patch call below, so settings are loaded before
            // patched code can run.
            PolarField.Init(Config, Logger);
            HH44FireRate.Init(Config, Logger);
            HH44AttackSpeed.Init(Config, Logger);
            HH44CritDamage.Init(Config, Logger);
            HH44Scope.Init(Config, Logger);
            CryochargeFrost.Init(Config, Logger);
            AttackRecoveryReset.Init(Config, Logger);
            InstantScope.Init(Config, Logger);
            GrayscaleFilter.Init(Config, Logger);
            TimeStopSound.Init(Config, Logger);

            // A single Harmony instance, identified by the plugin GUID, owns every patch applied
            // here.
            var harmony = new Harmony(PluginGUID);
            PolarField.Patch(harmony);
            TimeStop.Patch(harmony);
            HH44FireRate.Patch(harmony);
            HH44AttackSpeed.Patch(harmony);
            HH44CritDamage.Patch(harmony);
            HH44Scope.Patch(harmony);
            CryochargeFrost.Patch(harmony);
            InstantScope.Patch(harmony);

            // Each Summary string is appended directly to the message with no separator.
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。"
                + PolarField.Summary()
                + HH44FireRate.Summary()
                + HH44AttackSpeed.Summary()
                + HH44Scope.Summary()
                + CryochargeFrost.Summary()
                + AttackRecoveryReset.Summary()
                + InstantScope.Summary()
                + HH44CritDamage.Summary()
                + TimeStopSound.Summary());
        }

        /// <summary>
        /// Each call retries the cooldown patch and advances the scope module.
        /// </summary>
        public void Tick()
        {
            PolarField.TryPatchCooldown();
            HH44Scope.Tick();
        }

        /// <summary>
        /// Only the field module is advanced on the fixed step.
        /// </summary>
        public void FixedTick()
        {
            PolarField.Tick();
        }
    }
}
