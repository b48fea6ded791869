/*
 * Scales self-inflicted damage by the victim's armor before HealthComponent.TakeDamageProcess
 * runs. A prefix classifies the hit and, when the module is enabled, multiplies damageInfo.damage
 * in place; a finalizer then resets the shared tag.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace RallaTra.Shared
{
	// 自伤护甲（模块 SelfDamageRespectsArmor）：技能自伤也按受害者护甲减伤，和别的伤害一样。
	// 技能自伤的特征（见 MidaRo/RexSelfHarm.cs 开头）：没有 attacker 也没有 inflictor，
	// 且 damageType 含 NonLethal 并 procCoefficient == 0，或 damageTypeExtended 含 SojournVehicleDamage 位。
	// 结算这一下期间 SelfDamageTag.Active 为 true（前缀置上，Finalizer 清回，抛异常也清）。
	internal static class SelfDamageRespectsArmor
	{
		public const string PluginGUID = "com.obbenor.rallatra.selfdamagearmor";
		private const string SectionName = "SelfDamageRespectsArmor.自伤护甲";

		private static ManualLogSource _log;
		private static ConfigEntry<bool> _enabled;

		public static void Init(ConfigFile config, ManualLogSource log)
		{
			_log = log;
			_enabled = config.Bind(SectionName, "Enabled", true, "技能自伤是否也按受害者护甲减伤（和被敌人打一样）。false = 保持原版。");
			// Patching happens inside Init under this module's own Harmony id.
			Patch(new Harmony(PluginGUID));
			Log(LogLevel.Message, "自伤护甲模块已加载。" + Summary());
		}

		public static string Summary()
		{
			if (_enabled == null) return string.Empty;
			return _enabled.Value ? " [自伤护甲:开启]" : " [自伤护甲:关闭]";
		}

		private static void Patch(Harmony harmony)
		{
			MethodInfo original = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) });
			if (original == null)
			{
				Log(LogLevel.Warning, "自伤护甲：取不到 HealthComponent.TakeDamageProcess，技能自伤不按护甲减伤。");
				return;
			}
			harmony.Patch(original,
				prefix: new HarmonyMethod(AccessTools.Method(typeof(SelfDamageRespectsArmor), nameof(TakeDamageProcessPrefix))),
				finalizer: new HarmonyMethod(AccessTools.Method(typeof(SelfDamageRespectsArmor), nameof(TakeDamageProcessFinalizer))));
			Log(LogLevel.Message, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix() / TakeDamageProcessFinalizer()");
		}

		private static void TakeDamageProcessPrefix(HealthComponent __instance, DamageInfo damageInfo)
		{
			// The tag is set before the enabled check, so it marks self-damage even when armor
			// scaling is turned off.
			if (!IsSelfDamage(damageInfo)) return;
			SelfDamageTag.Active = true;
			if (_enabled == null || !_enabled.Value || __instance == null || __instance.body == null) return;
			// Example: armor 50 gives 100/150, about 0.67, so 30 damage becomes about 20.
			damageInfo.damage *= ArmorMultiplier(__instance.body.armor);
		}

		private static Exception TakeDamageProcessFinalizer(Exception __exception)
		{
			SelfDamageTag.Active = false;
			// Returning the caught exception unchanged lets it propagate as it would without the
			// patch; it is null when there was none.
			return __exception;
		}

		private static bool IsSelfDamage(DamageInfo damageInfo)
		{
			// Any attacker or inflictor rules the hit out, whatever its damage flags.
			if (damageInfo == null || damageInfo.attacker != null || damageInfo.inflictor != null) return false;
			bool nonLethalNoProc = (damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && damageInfo.procCoefficient == 0f;
			bool sojourn = (damageInfo.damageType.damageTypeExtended & DamageTypeExtended.SojournVehicleDamage) != 0;
			return nonLethalNoProc || sojourn;
		}

		// 护甲减伤：护甲 100 → 伤害 ×0.5；负护甲反过来增伤（-100 → ×1.5）。
		private static float ArmorMultiplier(float armor)
		{
			// Armor -50 gives 2 - 100/150, about 1.33; armor 0 gives exactly 1, and both branches
			// meet there.
			return armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null) _log.Log(level, message);
		}
	}
}
