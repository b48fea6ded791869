/*
 * Ties the False Son features together. Init hands the same config and logger to each feature's
 * Init, then creates one Harmony instance keyed by PluginGUID and lets each feature install its
 * patches. Finally it logs one load line with every feature's Summary appended. The Init calls
 * come first because Patch methods such as ChargedSlamCharge.Patch read the bound config.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NorneTec
{
    internal class FalseSonModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.falseson";
        public const string PluginName = "NorneTec";
        public const string PluginVersion = "1.0.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            this.Config = config;
            this.Logger = logger;

            ChargedSlamCharge.Init(this.Config, this.Logger);
            SlamAirNoHop.Init(this.Config, this.Logger);
            LunarStakeSprint.Init(this.Config, this.Logger);
            StepBrothersHitRefund.Init(this.Config, this.Logger);
            GrowthByLevel.Init(this.Config, this.Logger);
            LunarSpikesDump.Init(this.Config, this.Logger);
            LunarSpikesCooldown.Init(this.Config, this.Logger);
            LaserFatherStrike.Init(this.Config, this.Logger);
            LaserFatherAttack.Init(this.Config, this.Logger);

            // All features share this one Harmony ID, so their patches are registered under a
            // single owner.
            Harmony harmony = new Harmony(FalseSonModule.PluginGUID);
            ChargedSlamCharge.Patch(harmony);
            SlamAirNoHop.Patch(harmony);
            LunarStakeSprint.Patch(harmony);
            StepBrothersHitRefund.Patch(harmony);
            GrowthByLevel.Patch(harmony);
            LunarSpikesDump.Patch(harmony);
            LunarSpikesCooldown.Patch(harmony);
            LaserFatherStrike.Patch(harmony);
            LaserFatherAttack.Patch(harmony);

            this.Logger.LogInfo(FalseSonModule.PluginName + " v" + FalseSonModule.PluginVersion + " 已加载。"
                + ChargedSlamCharge.Summary()
                + SlamAirNoHop.Summary()
                + LunarStakeSprint.Summary()
                + StepBrothersHitRefund.Summary()
                + GrowthByLevel.Summary()
                + LunarSpikesDump.Summary()
                + LunarSpikesCooldown.Summary()
                + LaserFatherStrike.Summary()
                + LaserFatherAttack.Summary());
        }
    }
}
