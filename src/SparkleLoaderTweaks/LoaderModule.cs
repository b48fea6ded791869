/*
 * Wires the loader tweaks together: Init binds every component's config, creates one Harmony
 * instance under PluginGUID, installs the patches, then logs a banner built from each component's
 * Summary. Tick passes each frame on to the components that poll.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工的改动集合：Init 里读配置、挂 Harmony 补丁并打一行启动横幅；
    /// Tick 每帧驱动护甲协调器和需要轮询的各项改动。
    /// </summary>
    internal class LoaderModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.loader";
        public const string PluginName = "SparkleLoaderTweaks";
        public const string PluginVersion = "1.5.1";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Attached first so that calls reaching the coordinator from patched code can already
            // log.
            LoaderArmorCoordinator.Attach(Logger);
            LoaderSecondaryStock.Init(Config, Logger);
            LoaderThunderGauntlet.Init(Config, Logger);
            LoaderFistVelocityDamage.Init(Config, Logger);       // 速度伤害加成倍率（默认 1 = 原版）
            LoaderZapFistSpeed.Init(Config, Logger);
            LoaderZapFistChargeSpeed.Init(Config, Logger);
            LoaderFistArmorBuff.Init(Config, Logger);            // 铁手套出拳挂 +200 护甲（Duration 秒）
            LoaderThunderslamArmor.Init(Config, Logger);
            LoaderPylonCooldown.Init(Config, Logger);

            // PluginGUID serves as the Harmony ID, so every patch below is installed under this
            // one ID.
            var harmony = new HarmonyLib.Harmony(PluginGUID);
            // Patching comes after every Init call, so patch code that reads config finds its
            // entries bound.
            LoaderZapFistSpeed.Patch(harmony);
            LoaderZapFistChargeSpeed.Patch(harmony);
            LoaderFistArmorBuff.Patch(harmony);
            LoaderThunderslamArmor.Patch(harmony);
            LoaderPylonCooldown.Patch(harmony);

            // The Summaries run after Init, so they show the values loaded from the config file
            // rather than fallbacks.
            Logger.LogInfo(
                PluginName + " v" + PluginVersion + " 已加载。" +
                LoaderSecondaryStock.Summary() +
                LoaderThunderGauntlet.Summary() +
                LoaderFistVelocityDamage.Summary() +
                LoaderZapFistSpeed.Summary() +
                LoaderZapFistChargeSpeed.Summary() +
                LoaderFistArmorBuff.Summary() +
                LoaderThunderslamArmor.Summary() +
                LoaderPylonCooldown.Summary());
        }

        public void Tick()
        {
            // Only these components are polled; LoaderFistArmorBuff works purely through its patch
            // and has no Tick.
            LoaderArmorCoordinator.Tick();
            LoaderSecondaryStock.Tick();
            LoaderThunderGauntlet.Tick();
            LoaderFistVelocityDamage.Tick();  // velocityDamageCoefficient ×Multiplier（默认 1 = 原版，不改）
            LoaderPylonCooldown.Tick();
        }
    }
}
