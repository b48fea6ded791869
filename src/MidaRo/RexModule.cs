/*
 * Wires the plugin's tweak classes together. Init hands each class the shared config file and
 * logger so it can bind its entries. A single Harmony instance named by the plugin GUID is then
 * passed to each class's Patch, and one log line joins every class's Summary string. The patches
 * and summaries read the bound entries, so every Init call comes before any Patch call. Tick
 * forwards the caller's periodic calls to the three classes that do ongoing work.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

using RoR2;

namespace MidaRo {
    internal class RexModule {
        /// <summary>
        /// Also used as the Harmony instance ID, so every patch applied below shares one owner.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.rex";
        public const string PluginName = "MidaRo";
        public const string PluginVersion = "1.25.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger) {
            Config = config;
            Logger = logger;
            RexEntangle.Init(Config, Logger);
            RexTendrilRecovery.Init(Config, Logger);
            RexSyringe.Init(Config, Logger);
            RexSyringeRecoil.Init(Config, Logger);
            RexSelfHarm.Init(Config, Logger);
            RexBrambleVolley.Init(Config, Logger);
            RexHarvestTweak.Init(Config, Logger);
            RexSeedBarrage.Init(Config, Logger);
            RexProliferation.Init(Config, Logger);
            RexFlowerSyringe.Init(Config, Logger);
            RexEntangleFlower.Init(Config, Logger);
            RexFlowerCloak.Init(Config, Logger);
            RexSkillDefs.Init(Config, Logger);
            RexFruitingDot.Init(Config, Logger);
            RexFruitPickupRadius.Init(Config, Logger);
            RexSonicBoomKnockback.Init(Config, Logger);
            RexSprintHurtbox.Init(Config, Logger);
            {
            // Patch calls follow the same order as Init; RexSprintHurtbox gets no Patch call here
            // and is only initialized, summarized and ticked.
            var harmony = new Harmony(PluginGUID);
            RexEntangle.Patch(harmony);
            RexTendrilRecovery.Patch(harmony);
            RexSyringe.Patch(harmony);
            RexSyringeRecoil.Patch(harmony);
            RexSelfHarm.Patch(harmony);
            RexBrambleVolley.Patch(harmony);
            RexHarvestTweak.Patch(harmony);
            RexSeedBarrage.Patch(harmony);
            RexProliferation.Patch(harmony);
            RexFlowerSyringe.Patch(harmony);
            RexEntangleFlower.Patch(harmony);
            RexFlowerCloak.Patch(harmony);
            RexSkillDefs.Patch(harmony);
            RexFruitingDot.Patch(harmony);
            RexFruitPickupRadius.Patch(harmony);
            RexSonicBoomKnockback.Patch(harmony);
            // Summaries are gathered after all patching, so those that depend on state set in
            // Patch, such as RexHarvestTweak's resolved state type, report the patch outcome.
            Logger.LogInfo("MidaRo v1.25.0 已加载。"
                + RexEntangle.Summary()
                + RexTendrilRecovery.Summary()
                + RexSyringe.Summary()
                + RexSyringeRecoil.Summary()
                + RexSelfHarm.Summary()
                + RexBrambleVolley.Summary()
                + RexHarvestTweak.Summary()
                + RexSeedBarrage.Summary()
                + RexProliferation.Summary()
                + RexFlowerSyringe.Summary()
                + RexEntangleFlower.Summary()
                + RexFlowerCloak.Summary()
                + RexSkillDefs.Summary()
                + RexFruitingDot.Summary()
                + RexFruitPickupRadius.Summary()
                + RexSonicBoomKnockback.Summary()
                + RexSprintHurtbox.Summary());
            }
        }

        /// <summary>
        /// Only these three classes need work on each tick; everything else acts through its
        /// patches.
        /// </summary>
        public void Tick() {
            RexSkillDefs.Tick();
            RexFruitingDot.Tick();
            RexSprintHurtbox.Tick();
        }
    }
}
