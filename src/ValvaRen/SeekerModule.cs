/*
 * Contains two types. SeekerBaseDamage is a prefix on CharacterBody.RecalculateStats: for a body
 * identified as the Seeker, it writes baseDamage 12 and levelDamage 2.4 by reflection before the
 * stats are computed. SeekerModule.Init first calls Init with the shared config and logger on each
 * of seven feature classes. It then calls Patch on each of them with one shared Harmony instance,
 * and finally logs one line joining their Summary strings.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace ValvaRen
{
	// 探寻者基础攻击力：baseDamage 11 -> 12，每级成长 levelDamage 2.2 -> 2.4。
	// 在 CharacterBody.RecalculateStats 前经反射写入两个字段。
	internal static class SeekerBaseDamage
	{
		private const string SeekerNameToken = "SEEKER_BODY_NAME";
		private const string SeekerBodyPrefabName = "SeekerBody";
		private const float VanillaBaseDamage = 11f;
		private const float VanillaLevelDamage = 2.2f;
		private const float TargetBaseDamage = 12f;
		private const float TargetLevelDamage = 2.4f;
		/// <summary>
		/// Only the first three Seeker recalculations are logged, counting calls whether or not
		/// they wrote anything.
		/// </summary>
		private const int DiagnosticCount = 3;

		/// <summary>
		/// Resolved once. If either field is missing, Patch logs an error and installs nothing.
		/// </summary>
		private static readonly FieldInfo BaseDamageField = AccessTools.Field(typeof(CharacterBody), "baseDamage");
		private static readonly FieldInfo LevelDamageField = AccessTools.Field(typeof(CharacterBody), "levelDamage");
		private static ManualLogSource _log;
		private static int _diagCount;

		/// <summary>
		/// Only stores the logger. The config is not read.
		/// </summary>
		internal static void Init(ConfigFile config, ManualLogSource log)
		{
			// 硬编码数值，无配置项。
			_log = log;
		}

		internal static string Summary()
		{
			return " [探寻者攻击力:" + VanillaBaseDamage.ToString("0.#")
				+ "(每级 +" + VanillaLevelDamage.ToString("0.#") + ")→" + TargetBaseDamage.ToString("0.#")
				+ "(每级 +" + TargetLevelDamage.ToString("0.#") + ")]";
		}

		internal static void Patch(Harmony harmony)
		{
			if (BaseDamageField == null || LevelDamageField == null)
			{
				Log(LogLevel.Error, "探寻者攻击力补丁失败：取不到 CharacterBody 的 baseDamage / levelDamage。");
				return;
			}

			MethodInfo recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
			if (recalc == null)
			{
				Log(LogLevel.Error, "探寻者攻击力补丁失败：取不到 CharacterBody.RecalculateStats。");
				return;
			}

			// A prefix, so the new values are in place before RecalculateStats reads them to
			// compute damage.
			harmony.Patch(recalc, prefix: new HarmonyMethod(AccessTools.Method(typeof(SeekerBaseDamage), "RecalculateStatsPrefix")));
			Log(LogLevel.Message, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPrefix"
				+ "（探寻者基础攻击力 " + VanillaBaseDamage.ToString("0.#") + " → " + TargetBaseDamage.ToString("0.#")
				+ "，每级 +" + VanillaLevelDamage.ToString("0.#") + " → +" + TargetLevelDamage.ToString("0.#") + "）。");
		}

		private static void RecalculateStatsPrefix(CharacterBody __instance)
		{
			// Runs on every RecalculateStats call for every body, and returns straight away for
			// bodies that are not the Seeker.
			if (__instance == null || !IsSeeker(__instance)) return;
			try
			{
				float before = Convert.ToSingle(BaseDamageField.GetValue(__instance));
				float beforeLevel = Convert.ToSingle(LevelDamageField.GetValue(__instance));
				// Writes only when either value differs by more than 0.0001, and then writes both.
				// Later recalculations find the targets already set and skip SetValue.
				if (Math.Abs(before - TargetBaseDamage) > 0.0001f || Math.Abs(beforeLevel - TargetLevelDamage) > 0.0001f)
				{
					BaseDamageField.SetValue(__instance, TargetBaseDamage);
					LevelDamageField.SetValue(__instance, TargetLevelDamage);
				}
				// The "before" values logged after the first write are already the target values.
				if (_diagCount < DiagnosticCount)
				{
					_diagCount++;
					Log(LogLevel.Message, "探寻者攻击力 #" + _diagCount.ToString()
						+ "：基础伤害 " + before.ToString("0.##") + " → " + TargetBaseDamage.ToString("0.##")
						+ "，每级 " + beforeLevel.ToString("0.##") + " → " + TargetLevelDamage.ToString("0.##")
						+ "（等级 " + __instance.level.ToString("0") + "）。");
				}
			}
			catch (Exception e) { Log(LogLevel.Error, "探寻者攻击力补丁出错：" + e.GetType().Name + " " + e.Message); }
		}

		private static bool IsSeeker(CharacterBody body)
		{
			string nameToken = body.baseNameToken;
			// An exact ordinal match on the name token comes first. Otherwise the GameObject name
			// is checked for the prefix case-insensitively, so "SeekerBody(Clone)" matches.
			if (!String.IsNullOrEmpty(nameToken) && String.Equals(nameToken, SeekerNameToken, StringComparison.Ordinal)) return true;
			return !String.IsNullOrEmpty(body.name) && body.name.StartsWith(SeekerBodyPrefabName, StringComparison.OrdinalIgnoreCase);
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null) _log.Log(level, message);
		}
	}

	internal class SeekerModule
	{
		public const string PluginGUID = "com.obbenor.rallatra.seeker";
		public const string PluginName = "ValvaRen";
		public const string PluginVersion = "1.1.3";

		private ConfigFile Config;
		private ManualLogSource Logger;

		/// <summary>
		/// Every class is initialized before any patch is installed, so config entries and loggers
		/// are in place before the hooks can run.
		/// </summary>
		public void Init(ConfigFile config, ManualLogSource logger)
		{
			Config = config;
			Logger = logger;

			SeekerBaseDamage.Init(Config, Logger);
			SoulSpiralBarrier.Init(Config, Logger);
			SeekerProjectilePull.Init(Config, Logger);
			SeekerSpiritPunchTiming.Init(Config, Logger);
			SeekerSojournSelfDamage.Init(Config, Logger);
			SeekerPalmBlastTweaks.Init(Config, Logger);
			SeekerSojournArmorEquipment.Init(Config, Logger);

			// All seven feature classes share this one Harmony ID.
			Harmony harmony = new Harmony(PluginGUID);
			SeekerBaseDamage.Patch(harmony);
			SoulSpiralBarrier.Patch(harmony);
			SeekerProjectilePull.Patch(harmony);
			SeekerSpiritPunchTiming.Patch(harmony);
			SeekerSojournSelfDamage.Patch(harmony);
			SeekerPalmBlastTweaks.Patch(harmony);
			SeekerSojournArmorEquipment.Patch(harmony);

			Logger.LogInfo("ValvaRen v" + PluginVersion + " 已加载。" + SeekerBaseDamage.Summary() + SoulSpiralBarrier.Summary() + SeekerProjectilePull.Summary() + SeekerSpiritPunchTiming.Summary() + SeekerSojournSelfDamage.Summary() + SeekerPalmBlastTweaks.Summary() + SeekerSojournArmorEquipment.Summary());
		}
	}
}
