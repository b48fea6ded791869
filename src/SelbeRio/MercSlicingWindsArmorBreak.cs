/*
 * Adds the Pulverized armor-break debuff to enemies hit by the Mercenary's slicing-winds
 * projectiles. Init binds the two config entries and uses reflection to find the nested
 * damage-type field. Patch then hooks a prefix onto HealthComponent.TakeDamageProcess. For each
 * hit, the prefix checks the inflictor's name and the expose flag bit, and then adds a timed buff
 * to the victim's body. If Init has not run, the prefix does nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
	public static class MercSlicingWindsArmorBreak
	{
		private const string Section = "SlicingWindsArmorBreak";

		private const string BladeName = "EvisProjectile";

		private const string WindName = "EvisOverlapProjectile";

		private const uint ApplyMercExposeFlag = 8388608u;

		private static ConfigEntry<bool> _enabled;

		private static ConfigEntry<float> _duration;

		private static ManualLogSource _log;

		private static FieldInfo _damageInfoTypeField;

		private static FieldInfo _comboDamageTypeField;

		private static bool _loggedFirst;

		private static float _lastLogAt = -999f;

		public static void Init(ConfigFile cfg, ManualLogSource logger)
		{
			_log = logger;
			// Both entries are stored under the Section key, but the literal is written out again
			// here.
			_enabled = cfg.Bind("SlicingWindsArmorBreak", "Enabled", true, "「裂片之风」命中敌人时，是否施加原版的护甲破裂 debuff（Pulverized，护甲 -60）。\ntrue = 施加；false = 保持原版（不施加）。");
			_duration = cfg.Bind("SlicingWindsArmorBreak", "DurationSeconds", 8f, "护甲破裂的持续时间（秒）。8 = 与「粉碎之正义」原版一致。\n填 0 或负数 = 不施加。");
			_damageInfoTypeField = AccessTools.Field(typeof(DamageInfo), "damageType");
			if (_damageInfoTypeField != null)
			{
				// The field is looked up on the type of DamageInfo.damageType itself, because the
				// flag bits sit in an inner field that is also named damageType. AppliesExpose
				// reads both fields in that order.
				_comboDamageTypeField = AccessTools.Field(_damageInfoTypeField.FieldType, "damageType");
			}
			if (_damageInfoTypeField == null || _comboDamageTypeField == null)
			{
				Log(LogLevel.Warning, "「护甲破裂」找不到 DamageInfo.damageType 字段，无法识别暴露那一下，本功能不会生效。");
			}
		}

		public static string Summary()
		{
			// If Init has not run, this falls back to enabled and 8 seconds. A duration of 7.5
			// formats as "7.5s" and 8 as "8s".
			bool enabled = _enabled == null || _enabled.Value;
			float duration = ((_duration == null) ? 8f : _duration.Value);
			if (!enabled)
			{
				return " [裂片之风护甲破裂:关]";
			}
			return " [裂片之风护甲破裂:" + duration.ToString("0.#") + "s]";
		}

		public static void Patch(Harmony harmony)
		{
			MethodBase methodBase = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", null, null);
			if (methodBase == null)
			{
				Log(LogLevel.Warning, "「护甲破裂」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
				return;
			}
			try
			{
				// This is registered as a prefix, so it runs before the original method on every
				// damage call.
				harmony.Patch(methodBase, new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsArmorBreak), "TakeDamageProcessPrefix", null, null)));
				Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix()（裂片之风护甲破裂）");
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "「护甲破裂」补丁挂载失败：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		public static void TakeDamageProcessPrefix(HealthComponent __instance, DamageInfo damageInfo)
		{
			try
			{
				// Hits with zero or negative damage, rejected hits and victims without a body are
				// skipped.
				if (_enabled == null || !_enabled.Value || __instance == null || __instance.body == null || damageInfo.damage <= 0f || damageInfo.rejected)
				{
					return;
				}
				float duration = ((_duration == null) ? 8f : _duration.Value);
				if (duration <= 0f)
				{
					return;
				}
				GameObject inflictor = damageInfo.inflictor;
				if (inflictor == null)
				{
					return;
				}
				string inflictorName = inflictor.name;
				// The names are matched by prefix, so instantiated copies whose names carry a
				// suffix such as Unity's "(Clone)" still match.
				if (!inflictorName.StartsWith("EvisProjectile", StringComparison.Ordinal) && !inflictorName.StartsWith("EvisOverlapProjectile", StringComparison.Ordinal))
				{
					return;
				}
				if (!AppliesExpose(damageInfo))
				{
					return;
				}
				BuffDef pulverized = RoR2Content.Buffs.Pulverized;
				if (pulverized == null)
				{
					return;
				}
				// The debuff is added again on every qualifying hit.
				__instance.body.AddTimedBuff(pulverized, duration);
				// The first application is always logged. Later ones are logged only when at least
				// 5 seconds of Time.time have passed since _lastLogAt.
				if (!_loggedFirst)
				{
					_loggedFirst = true;
					Log(LogLevel.Info, "「裂片之风护甲破裂」已生效：来自 " + inflictorName + " 的挂暴露那一下给目标施加 Pulverized（-60 护甲）" + duration.ToString("0.#") + "s。");
				}
				else if (Time.time - _lastLogAt >= 5f)
				{
					_lastLogAt = Time.time;
					Log(LogLevel.Info, "「裂片之风护甲破裂」：又有目标被施加护甲破裂。");
				}
			}
			catch (Exception ex)
			{
				// The exception is caught here so that an error in this code does not escape into
				// the damage call.
				Log(LogLevel.Error, "「护甲破裂」结算异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		private static bool AppliesExpose(DamageInfo damageInfo)
		{
			// If the reflection in Init failed, no hit counts as applying expose, so the feature
			// stays inactive.
			if (_damageInfoTypeField == null || _comboDamageTypeField == null)
			{
				return false;
			}
			try
			{
				object value = _damageInfoTypeField.GetValue(damageInfo);
				if (value == null)
				{
					return false;
				}
				// The nested damageType value is masked with ApplyMercExposeFlag (0x800000); only hits
				// carrying that bit get the debuff.
				return (Convert.ToUInt32(_comboDamageTypeField.GetValue(value)) & ApplyMercExposeFlag) != 0;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void Log(LogLevel level, string message)
		{
			ManualLogSource log = _log;
			if (log != null)
			{
				// Every message gets the mod prefix. If Init has not set a logger yet, the message
				// is dropped.
				log.Log(level, "[SelbeRio] " + message);
			}
		}
	}
}
