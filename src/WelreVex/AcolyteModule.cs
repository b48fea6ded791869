/*
 * Acts as the entry point for the Acolyte changes. Init hands the config and logger to each
 * feature class, registers the Grace stat hook, and then installs every feature's patches through
 * one Harmony instance named by PluginGUID. A summary line built from each class's Summary is
 * logged afterwards. Tick forwards to three of the feature classes in a fixed order.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace WelreVex
{
    /// <summary>「侍僧重做」模块：禁用恩典治疗原效果；恩典按已损失生命给攻速与护甲。</summary>
    internal class AcolyteModule
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.acolyte";
        public const string PluginName = "WelreVex";
        public const string PluginVersion = "1.0.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            this.Config = config;
            this.Logger = logger;

            // ── 先让各功能读取自己的配置，再挂载唯一一次 Harmony ──
            AcolyteGracePassive.Init(this.Config, this.Logger);
            AcolyteEchoBarrier.Init(this.Config, this.Logger);
            AcolyteStoredSouls.Init(this.Config, this.Logger);
            AcolyteBladeSlice.Init(this.Config, this.Logger);
            AcolyteJavelinDamage.Init(this.Config, this.Logger);
            AcolyteEchoCatchStock.Init(this.Config, this.Logger);
            AcolyteSoulJarWight.Init(this.Config, this.Logger);
            AcolyteSoulJarCooldown.Init(this.Config, this.Logger);
            // The stat hook is registered here once, separately from the Harmony patches.
            AcolyteGracePassive.RegisterStatHook();

            Harmony harmony = new Harmony(PluginGUID);
            // All Patch calls share one try, so an exception in one skips every Patch call after
            // it.
            try
            {
                AcolyteGracePassive.Patch(harmony);
                AcolyteEchoBarrier.Patch(harmony);
                AcolyteStoredSouls.Patch(harmony);
                AcolyteBladeSlice.Patch(harmony);
                AcolyteJavelinDamage.Patch(harmony);
                AcolyteEchoCatchStock.Patch(harmony);
                AcolyteSoulJarWight.Patch(harmony);
                AcolyteSoulJarCooldown.Patch(harmony);
            }
            catch (System.Exception e)
            {
                Logger.LogError(PluginName + "：「恩典禁用原效果 / 刃切与月刃标枪调整」挂补丁时抛异常 —— "
                    + e.GetType().Name + " " + e.Message);
            }
            // The summary is logged even when patching threw.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + AcolyteGracePassive.Summary() + AcolyteEchoBarrier.Summary()
                + AcolyteStoredSouls.Summary() + AcolyteBladeSlice.Summary()
                + AcolyteJavelinDamage.Summary() + AcolyteEchoCatchStock.Summary()
                + AcolyteSoulJarWight.Summary() + AcolyteSoulJarCooldown.Summary());
        }

        public void Tick()
        {
            // Grace cleanup runs before EchoBarrier.Tick in the same tick, so regainable health
            // granted on Echo entry is written after that tick's clearing.
            AcolyteGracePassive.Tick();
            AcolyteEchoBarrier.Tick();
            AcolyteStoredSouls.Tick();
        }
    }
}
