/*
 * Wires three Operator features into the plugin. It hands each feature the config and logger,
 * creates one Harmony instance keyed by PluginGUID, patches each feature, then logs one summary
 * line. Every feature's Init runs before any Patch, so the patches see bound config values.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BelvoLia
{
    internal class OperatorModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.operator";
        public const string PluginName = "BelvoLia";
        public const string PluginVersion = "1.0.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;
            FirewallAttackSpeed.Init(Config, Logger);
            OperatorPaintStun.Init(Config, Logger);
            OperatorSkillDump.Init(Config, Logger);

            Harmony harmony = new Harmony(PluginGUID);
            FirewallAttackSpeed.Patch(harmony);
            // Only this patch is wrapped in SafePatch; an exception from either of the other two
            // propagates out of Init.
            SafePatch("替换 M2 眩晕", delegate { OperatorPaintStun.Patch(harmony); });
            OperatorSkillDump.Patch(harmony);

            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。" + FirewallAttackSpeed.Summary() + OperatorPaintStun.Summary() + OperatorSkillDump.Summary());
        }

        /// <summary>
        /// Runs the action and turns any exception into one error line tagged with the label.
        /// </summary>
        private void SafePatch(string label, System.Action patch)
        {
            try
            {
                patch();
            }
            catch (System.Exception e)
            {
                Logger.LogError(PluginName + "：「" + label + "」挂补丁时抛异常，已跳过 —— " + e.GetType().Name + " " + e.Message);
            }
        }
    }
}
