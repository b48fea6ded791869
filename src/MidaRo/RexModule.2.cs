/*
 * Sets up the Rex adjustment features. Init passes the shared config file and logger to each
 * feature, then patches them all through one Harmony instance and logs a single load line built
 * from each feature's Summary. Every Init call runs before any Patch call, because a Patch can
 * depend on state its Init created, as RexFruitHarvest.Patch depends on the buff its Init
 * registered.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MidaRo
{
    // 雷克斯（Treebot）调整模块。
    internal class RexModule
    {
        /// <summary>
        /// Also serves as the Harmony instance id, so every patch attached below is registered
        /// under this one id.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.rex";
        public const string PluginName = "MidaRo";
        public const string PluginVersion = "1.15.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            RexEntangle.Init(Config, Logger);
            RexSyringe.Init(Config, Logger);
            RexSyringeRecoil.Init(Config, Logger);
            RexSelfHarm.Init(Config, Logger);
            RexFruitHarvest.Init(Config, Logger);
            RexBrambleVolley.Init(Config, Logger);

            var harmony = new Harmony(PluginGUID);
            RexEntangle.Patch(harmony);
            RexSyringe.Patch(harmony);
            RexSyringeRecoil.Patch(harmony);
            RexSelfHarm.Patch(harmony);
            RexFruitHarvest.Patch(harmony);
            RexBrambleVolley.Patch(harmony);

            // The fragments are joined without separators; RexFruitHarvest's fragment begins with
            // a space to keep the parts apart.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。" + RexEntangle.Summary() + RexSyringe.Summary() + RexSyringeRecoil.Summary() + RexSelfHarm.Summary() + RexFruitHarvest.Summary() + RexBrambleVolley.Summary());
        }
    }
}
