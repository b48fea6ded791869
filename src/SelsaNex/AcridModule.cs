/*
 * Entry point for the three Acrid features. It stores the config and logger and calls each
 * feature's Init before any Patch, so config entries are bound when Patch reads them. It then
 * installs all patches under one Harmony id and logs the combined summaries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SelsaNex
{
	internal class AcridModule
	{
		public const string PluginGUID = "com.obbenor.rallatra.acrid";
		public const string PluginName = "SelsaNex";
		public const string PluginVersion = "1.0.0";

		private ConfigFile Config;
		private ManualLogSource Logger;

		public void Init(ConfigFile config, ManualLogSource logger)
		{
			Config = config;
			Logger = logger;

			BlightRefresh.Init(Config, Logger);
			BisonSteakDrop.Init(Config, Logger);
			FrenziedLeapDamage.Init(Config, Logger);

			Harmony harmony = new Harmony(PluginGUID);
			BlightRefresh.Patch(harmony);
			BisonSteakDrop.Patch(harmony);
			FrenziedLeapDamage.Patch(harmony);

			Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。" + BlightRefresh.Summary() + BisonSteakDrop.Summary() + FrenziedLeapDamage.Summary());
		}
	}
}
