/*
 * Starts the Merc tweaks. Init binds each tweak's config, creates one Harmony instance under
 * PluginGUID, applies every tweak's patches through it, and logs one line built from all their
 * Summary() suffixes. Tick forwards to the three tweaks that reapply values.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SelbeRio;

internal class MercModule
{
	public const string PluginGUID = "com.obbenor.rallatra.merc";

	public const string PluginName = "SelbeRio";

	public const string PluginVersion = "1.19.0";

	private ConfigFile Config;

	private global::BepInEx.Logging.ManualLogSource Logger;

	public void Init(ConfigFile config, global::BepInEx.Logging.ManualLogSource logger)
	{
		Config = config;
		Logger = logger;
		// Each tweak that is patched below has its Init called first; MercEvisTweak is only
		// initialised and summarised here and has no patch step.
		MercEvisTweak.Init(Config, Logger);
		MercSlicingWindsTweak.Init(Config, Logger);
		MercSecondaryTweaks.Init(Config, Logger);
		MercUtilityTweaks.Init(Config, Logger);
		MercBodyStatsTweaks.Init(Config, Logger);
		MercWhirlwindAgile.Init(Config, Logger);
		Harmony harmony = new Harmony(PluginGUID);
		EvisZeroArmorDouble.Init(Config, Logger);
		EvisZeroArmorDouble.Patch(harmony);
		MercSlicingWindsTweak.Patch(harmony);
		MercExposeCripple.Init(Config, Logger);
		MercExposeCripple.Patch(harmony);
		MercUtilityTweaks.Patch(harmony);
		MercSecondaryTweaks.Patch(harmony);
		MercBodyStatsTweaks.Patch(harmony);
		MercWhirlwindAgile.Patch(harmony);
		Logger.LogInfo("SelbeRio v1.19.0 已加载。" + MercEvisTweak.Summary() + EvisZeroArmorDouble.Summary() + MercSlicingWindsTweak.Summary() + MercExposeCripple.Summary() + MercSecondaryTweaks.Summary() + MercUtilityTweaks.Summary() + MercBodyStatsTweaks.Summary() + MercWhirlwindAgile.Summary());
	}

	/// <summary>
	/// Does no work of its own beyond the three Apply calls, so their effect depends on how often
	/// the owner calls it.
	/// </summary>
	public void Tick()
	{
		MercEvisTweak.ApplyRadii();
		MercSecondaryTweaks.ApplyCoefficients();
		MercUtilityTweaks.ApplyCoefficients();
	}
}
