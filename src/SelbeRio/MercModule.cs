/*
 * Wires the Merc tweaks together. Init stores the config and logger and initializes each tweak
 * module. It then creates one Harmony instance under the plugin GUID, applies the patches, and
 * writes a single load line that joins every module's Summary. Tick forwards to four modules'
 * repeating methods.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using HarmonyLib;

namespace SelbeRio
{
    /// <summary>
    /// PluginName is also read by the modules' Log helpers as their message prefix.
    /// </summary>
    class MercModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.merc";
        public const string PluginName = "SelbeRio";
        public const string PluginVersion = "1.22.0";

        /// <summary>
        /// These are kept only to pass into the modules; they are assigned before any module Init
        /// reads them.
        /// </summary>
        ConfigFile Config;
        ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            MercEvisTweak.Init(Config, Logger);
            MercEviscerateNoHurtbox.Init(Config, Logger);
            MercSlicingWindsTweak.Init(Config, Logger);
            MercSlicingWindsArmorBreak.Init(Config, Logger);

            MercSecondaryTweaks.Init(Config, Logger);
            MercUtilityTweaks.Init(Config, Logger);
            MercShiftParry.Init(Config, Logger);
            MercParrySound.Init(Config, Logger);    // 破招音效
            MercBodyStatsTweaks.Init(Config, Logger);
            MercWhirlwindAgile.Init(Config, Logger);

            // One Harmony instance, identified by the plugin GUID, owns every patch applied below.
            var harmony = new Harmony(PluginGUID);
            // Each module's Init comes before its Patch. MercExposeCripple relies on this because
            // its transpiler bakes the configured bonus in at patch time.
            EvisZeroArmorDouble.Init(Config, Logger);   // 剔除内脏：对护甲 <= 0 的目标双倍伤害
            EvisZeroArmorDouble.Patch(harmony);
            MercExposeBleed.Init(Config, Logger);       // 暴露出血：剔骨命中带暴露的敌人时施加 SuperBleed
            MercExposeBleed.Patch(harmony);
            MercSlicingWindsTweak.Patch(harmony);
            MercSlicingWindsArmorBreak.Patch(harmony);
            MercExposeCripple.Init(Config, Logger);     // 暴露额外伤害改造：削减消耗暴露的加值倍率，可选必定暴击
            // An exception thrown from this Patch is not caught here, so the Patch calls after it
            // would not run.
            MercExposeCripple.Patch(harmony);
            MercUtilityTweaks.Patch(harmony);
            MercShiftParry.Patch(harmony);
            MercSecondaryTweaks.Patch(harmony);
            MercBodyStatsTweaks.Patch(harmony);
            MercWhirlwindAgile.Patch(harmony);
            MercEviscerateNoHurtbox.Patch(harmony);

            // This line comes after all Init calls, so each Summary reads bound entries. A module
            // whose entries are still null reports its defaults, or, for MercParrySound, an empty
            // string.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。" + MercEvisTweak.Summary() + EvisZeroArmorDouble.Summary() + MercExposeBleed.Summary() + MercSlicingWindsTweak.Summary() + MercSlicingWindsArmorBreak.Summary() + MercExposeCripple.Summary() + MercSecondaryTweaks.Summary() + MercUtilityTweaks.Summary() + MercBodyStatsTweaks.Summary() + MercWhirlwindAgile.Summary() + MercShiftParry.Summary() + MercParrySound.Summary() + MercEviscerateNoHurtbox.Summary());
        }

        /// <summary>
        /// Tick only forwards to the modules' per-tick methods and holds no state of its own.
        /// </summary>
        public void Tick()
        {
            MercEvisTweak.ApplyRadii();
            MercSecondaryTweaks.ApplyCoefficients();
            MercUtilityTweaks.ApplyCoefficients();
            MercEviscerateNoHurtbox.Tick();
        }
    }
}
