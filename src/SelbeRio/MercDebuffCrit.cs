/*
 * Forces a hit to be critical when the target has Cripple or MercExpose and an EntityStateMachine
 * on the attacker is currently in a state whose type is named "Evis". Init must run before Patch:
 * it caches the config switch, the logger and the reflected damageInfo field. Patch then attaches
 * the prefix to HealthComponent.TakeDamageProcess. The prefix sets crit and logs the change
 * through two static throttle fields. Failures at any step are logged or swallowed, so the hit
 * keeps its original crit.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using System.Reflection;
using UnityEngine;

namespace SelbeRio
{
	// 独立模块：「剔骨」攻击带「残废」或「暴露」的敌人时必定暴击。
	public static class MercDebuffCrit
	{
		private const string Section = "MercDebuffCrit";
		private static ConfigEntry<bool> _enabled;
		private static ManualLogSource _log;
		private static FieldInfo _damageInfoField;

		public static void Init(ConfigFile cfg, ManualLogSource logger)
		{
			_log = logger;
			// If the field is not found this stays null, and the prefix then skips the reflective
			// write-back.
			_damageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");
			_enabled = cfg.Bind(Section, "Enabled", true,
				"「剔骨」攻击带「残废」或「暴露」的敌人时是否必定暴击（凝神一击已移除这条，不受本开关影响）。\n" +
				"true = 强制暴击（原版盗贼背刺被动同款做法），false = 保持原版暴击判定。");
		}

		/// <summary>
		/// A null entry means Init has not run yet, and that counts as enabled, just as the prefix
		/// treats it.
		/// </summary>
		public static string Summary()
			=> (_enabled == null || _enabled.Value) ? " [残废/暴露必暴击:剔骨]" : " [残废/暴露必暴击:关]";

		public static void Patch(Harmony harmony)
		{
			MethodBase takeDamageProcess = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
			// Without the target method nothing is patched, and the switch has no effect.
			if (takeDamageProcess == null)
			{
				Log(LogLevel.Error, "「残废/暴露必定暴击」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
				return;
			}
			try
			{
				harmony.Patch(takeDamageProcess,
					prefix: new HarmonyMethod(AccessTools.Method(typeof(MercDebuffCrit), nameof(TakeDamageProcessPrefix))));
				Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix()（残废/暴露必定暴击）");
			}
			catch (System.Exception e)
			{
				Log(LogLevel.Error, "「残废/暴露必定暴击」补丁挂载失败：" + e.GetType().Name + " " + e.Message);
			}
		}

		// prefix：命中带 Cripple/MercExpose 的 CharacterBody、且攻击者身上挂着「剔骨」(Evis) 状态机时，
		// 把这一发的 damageInfo.crit 强制成 true。
		public static void TakeDamageProcessPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
		{
			try
			{
				// As in Summary, only an explicit false disables the prefix.
				if (_enabled != null && !_enabled.Value)
				{
					return;
				}
				if (__instance == null || __instance.body == null)
				{
					return;
				}

				BuffDef cripple = RoR2Content.Buffs.Cripple;
				BuffDef expose = RoR2Content.Buffs.MercExpose;
				// Either buff alone is enough, and a null BuffDef counts as absent.
				bool hasCripple = cripple != null && __instance.body.HasBuff(cripple.buffIndex);
				bool hasExpose = expose != null && __instance.body.HasBuff(expose.buffIndex);
				if (!hasCripple && !hasExpose)
				{
					return;
				}

				GameObject attacker = damageInfo.attacker;
				if (attacker == null)
				{
					return;
				}
				// 只认「剔骨」技能本体挥出的那一发
				if (!IsSkillDamage(attacker))
				{
					return;
				}
				// A hit that is already a crit is left untouched and is not logged.
				if (damageInfo.crit)
				{
					return;  // 这一发已是暴击，保持原样
				}

				// The reflective write stores the modified damageInfo in the HealthComponent field
				// of the same name.
				damageInfo.crit = true;
				if (_damageInfoField != null)
				{
					try
					{
						_damageInfoField.SetValue(__instance, damageInfo);
					}
					catch
					{
						// 反射写回失败也不影响本次伤害
					}
				}

				// For example, Cripple without MercExpose gives "残废".
				string why = hasCripple && hasExpose ? "残废 + 暴露"
					: hasCripple ? "残废" : "暴露";
				// The first forced crit always logs. After that, Time.time must advance 5 seconds
				// since the last log. Because _lastLogAt starts at -999, the second hit logs at
				// once.
				if (!_loggedFirst)
				{
					_loggedFirst = true;
					Log(LogLevel.Info, "「残废/暴露必定暴击」已生效：目标带 " + why + "，剔骨这一发的 crit 已强制置 true。");
				}
				else if (Time.time - _lastLogAt >= 5f)
				{
					_lastLogAt = Time.time;
					Log(LogLevel.Info, "「残废/暴露必定暴击」：又命中一名带 " + why + " 的敌人。");
				}
			}
			catch (System.Exception e)
			{
				Log(LogLevel.Warning, "「残废/暴露必定暴击」结算异常（已忽略）：" + e.GetType().Name + " " + e.Message);
			}
		}

		// 一个 GameObject 身上是否正挂着「剔骨」技能的状态机
		private static bool IsSkillDamage(GameObject attacker)
		{
			// Every state machine is checked, and a match on the type name alone returns true.
			EntityStateMachine[] machines = attacker.GetComponents<EntityStateMachine>();
			if (machines == null)
			{
				return false;
			}
			for (int i = 0; i < machines.Length; i++)
			{
				EntityStateMachine sm = machines[i];
				if (sm == null)
				{
					continue;
				}
				try
				{
					EntityState state = sm.state;
					if (state != null && state.GetType().Name == "Evis")
					{
						return true;
					}
				}
				catch
				{
					// 判定失败 = 放行原版 crit
				}
			}
			return false;
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null)
			{
				_log.Log(level, "[SelbeRio] " + message);
			}
		}

		private static bool _loggedFirst;
		private static float _lastLogAt = -999f;
	}
}
