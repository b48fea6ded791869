/*
 * Wires up the Huntress tweaks. Init binds each feature's config, loads the passive's icon and
 * stat hook, then creates one Harmony instance and patches three features with it. Tick is the
 * polling entry point for work deferred until the game catalogs are ready.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BrareVex
{
    /// <summary>
    /// 女猎人模块：被动「老练」+ M1「扫射」攻速收益翻倍 + R「箭雨」强化 + Shift「闪现」调整。
    /// </summary>
    internal class HuntressModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.huntress";
        public const string PluginName = "BrareVex";
        public const string PluginVersion = "1.7.0";

        private ConfigFile Config;
        internal ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            HuntressSeasonedPassive.Init(Config, Logger);
            HuntressSeasonedPassive.LoadIcon();
            HuntressSeasonedPassive.RegisterStatHook();
            HuntressStrafeAttackSpeed.Init(Config, Logger);
            HuntressArrowRainTweaks.Init(Config, Logger);
            HuntressBlinkTweaks.Init(Config, Logger);

            // The feature Init calls come first because the Patch methods log through the logger
            // stored in Init.
            Harmony harmony = new Harmony(PluginGUID);
            HuntressStrafeAttackSpeed.Patch(harmony);
            HuntressArrowRainTweaks.Patch(harmony);
            HuntressBlinkTweaks.Patch(harmony);

            Logger.LogInfo("BrareVex v1.7.0 已加载。被动「老练」+ M1「扫射」攻速收益翻倍 + R「箭雨」强化 + Shift「闪现」调整。");
        }

        public void Tick()
        {
            // Called repeatedly. TryPatchCooldown keeps retrying until BodyCatalog is available,
            // then returns immediately once it has finished.
            HuntressSeasonedPassive.TryPatchPrefab();
            HuntressBlinkTweaks.TryPatchCooldown();
            HuntressSeasonedPassive.RefreshOnPlayerLevelChange();
        }
    }
}
