/*
 * Scales how often two skills' damage zones tick according to their caster's attack speed. Harmony
 * hooks on ProjectileDotZone.Start and FixedUpdate both call TryApply. TryApply first identifies
 * the zone by a fragment of its GameObject name. If that fails, it falls back to a short cast
 * window set by hooks on ArrowRain.DoFireArrowRain and AimMortar2.ModifyProjectile. The first time
 * a zone is adjusted, its base fireFrequency and resetFrequency are stored under its instance ID.
 * Every later call rewrites both values as base times the scale. All of this state is static and
 * shared by every zone, and nothing runs until Init has bound the config entries that Ready reads.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Treebot.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RallaTra.Shared;
using UnityEngine;

namespace RallaTra.Shared
{
	// 伤害区域攻速（模块 ZoneAttackSpeed）：让「持续伤害区域」类技能受攻击速度影响——
	// 攻速越高，区域跳伤害的频率越高。本模块只改区域「跳伤害」与「重置」频率，不碰 attackSpeed。
	//
	// 区域的跳伤害频率在 RoR2.Projectile.ProjectileDotZone 上，两技能共用同一类型：
	//   fireFrequency  = 每秒触发几次伤害
	//   resetFrequency = 每秒解除「本次已受伤」标记的次数
	internal static class ZoneAttackSpeed
	{
		/// <summary>
		/// This is the ID of the Harmony instance that Init creates for this module only.
		/// </summary>
		public const string PluginGUID = "com.obbenor.rallatra.zoneattackspeed";
		private const string SectionName = "ZoneAttackSpeed.伤害区域攻速";
		private const string ArrowRainFragment = "HuntressArrowRain"; // 女猎人 R「箭雨」区域射弹名片段
		private const string DrillFragment = "TreebotMortarRain";      //「命令:钻孔」区域射弹名片段
		/// <summary>
		/// A zone whose name does not match can still be assigned to a skill cast this many seconds
		/// earlier or less.
		/// </summary>
		private const float PendingWindow = 1.5f;                       // 施法记录的有效秒数
		/// <summary>
		/// ReportSeen logs the first 40 distinct names. After that the set keeps growing, but
		/// nothing more is logged.
		/// </summary>
		private const int MaxSeenLog = 40;                              // 「见到的伤害区域」清单上限

		private static ManualLogSource _log;
		private static ConfigEntry<bool> _enabled;
		private static ConfigEntry<bool> _arrowRainEnabled;
		private static ConfigEntry<bool> _drillEnabled;
		private static ConfigEntry<float> _attackSpeedScale;
		private static ConfigEntry<bool> _diagnostics;

		// 基础速率按区域对象记一次，每帧从基础速率推回目标速率。
		private static readonly Dictionary<int, float> _baseFrequency = new Dictionary<int, float>();
		/// <summary>
		/// Keyed by Unity instance ID. An entry in _baseFrequency also marks a zone as already
		/// adjusted, and this lets TryApply use the cast-window fallback on that zone in later
		/// frames.
		/// </summary>
		private static readonly Dictionary<int, float> _baseReset = new Dictionary<int, float>();

		// 「见到的伤害区域」清单：只在诊断开时（默认开）报一次。
		private static readonly HashSet<string> _loggedApplied = new HashSet<string>();
		private static readonly HashSet<string> _seenNames = new HashSet<string>();

		// 施法记录：技能状态经 outer 拿到施法者 body，记下施法时刻与攻速。
		private static float _arrowRainPendingUntil = -1f;
		/// <summary>
		/// These start at -1, so no window is open before the first cast. TryApply compares them
		/// with Time.time.
		/// </summary>
		private static float _drillPendingUntil = -1f;
		private static float _arrowRainPendingSpeed;
		private static float _drillPendingSpeed;
		/// <summary>
		/// True only while Postfix_DotZoneStart is running. It lets the cast-window fallback reach
		/// a new zone that has no base entry yet.
		/// </summary>
		private static bool _zoneStarting;

		/// <summary>
		/// Binds every config entry before installing the patches, because every hook reads these
		/// entries once it can fire.
		/// </summary>
		public static void Init(ConfigFile config, ManualLogSource log)
		{
			_log = log;
			_enabled = config.Bind(SectionName, "Enabled", true, "是否让「持续伤害区域」类技能受攻击速度影响（攻速越高，区域里跳伤害的频率越高）。");
			_arrowRainEnabled = config.Bind(SectionName, "ArrowRainEnabled", true, "女猎人 R「箭雨」是否受攻击速度影响。");
			_drillEnabled = config.Bind(SectionName, "DrillEnabled", true, "雷克斯 M2「命令：钻孔」是否受攻击速度影响。");
			_attackSpeedScale = config.Bind(SectionName, "AttackSpeedScale", 1f, "攻速收益倍率：有效攻速 = 1 + 倍率 x (攻击速度 - 1)。1 = 攻速 2.0 时跳伤害频率翻倍（总伤害 x2）；0 = 完全不受攻速影响。");
			_diagnostics = config.Bind(SectionName, "Diagnostics", true, "是否在日志里报出见到的伤害区域射弹名（排查「没生效」用的）。true = 报（默认）；false = 不报。");
			Harmony harmony = new Harmony(PluginGUID);
			Patch(harmony);
			Log(LogLevel.Message, "伤害区域攻速模块已加载。" + Summary());
		}

		public static string Summary()
		{
			// Returns an empty string when Init has not run yet.
			if (_enabled == null) return string.Empty;
			if (!_enabled.Value) return " [伤害区域攻速:关闭]";
			return " [伤害区域攻速:开启 箭雨=" + (_arrowRainEnabled.Value ? "是" : "否")
				+ " 钻孔=" + (_drillEnabled.Value ? "是" : "否")
				+ " 收益倍率=" + _attackSpeedScale.Value.ToString("0.##") + "]";
		}

		public static void Patch(Harmony harmony)
		{
			// 两类通用信号都打在 ProjectileDotZone 上：箭雨 / 钻孔的区域都是这个类型。
			PatchOne(harmony, typeof(ProjectileDotZone), "Start", "Postfix_DotZoneStart");
			// PatchOne registers both hooks as prefixes, so the handler named Postfix_DotZoneStart
			// actually runs before Start.
			PatchOne(harmony, typeof(ProjectileDotZone), "FixedUpdate", "Prefix_DotZoneFixedUpdate");

			// 箭雨施法窗口：Prefix 处拿施法者 body，设一个极短的 pending 窗口记下施法者攻速，
			// 供区域信号槽兜底识别 / 算倍率。
			MethodInfo arrowDoFire = AccessTools.Method(typeof(ArrowRain), "DoFireArrowRain");
			// If this method is missing, the only result is a warning. Identifying zones by name
			// still works.
			if (arrowDoFire != null)
			{
				harmony.Patch(arrowDoFire, prefix: new HarmonyMethod(typeof(ZoneAttackSpeed).GetMethod("Prefix_DoFireArrowRain", BindingFlags.NonPublic | BindingFlags.Static)));
				Log(LogLevel.Message, "补丁已挂载：ArrowRain.DoFireArrowRain <- Prefix_DoFireArrowRain()");
			}
			else
			{
				Log(LogLevel.Warning, "伤害区域攻速：取不到 ArrowRain.DoFireArrowRain，箭雨的施法窗口兜底不可用。");
			}

			// 钻孔：ModifyProjectile 后缀处记录施法者 body，供区域信号槽兜底识别 / 算倍率。
			MethodInfo drillModify = AccessTools.Method(typeof(AimMortar2), "ModifyProjectile");
			if (drillModify != null)
			{
				harmony.Patch(drillModify, postfix: new HarmonyMethod(typeof(ZoneAttackSpeed).GetMethod("Postfix_AimMortar2ModifyProjectile", BindingFlags.NonPublic | BindingFlags.Static)));
				Log(LogLevel.Message, "补丁已挂载：AimMortar2.ModifyProjectile <- Postfix_AimMortar2ModifyProjectile()");
			}
			else
			{
				Log(LogLevel.Warning, "伤害区域攻速：取不到 AimMortar2.ModifyProjectile，钻孔的施法窗口兜底不可用。");
			}
		}

		private static void PatchOne(Harmony harmony, System.Type type, string methodName, string patchName)
		{
			MethodInfo original = AccessTools.Method(type, methodName);
			if (original == null)
			{
				Log(LogLevel.Warning, "伤害区域攻速：取不到 " + type.Name + "." + methodName + "，" + patchName + " 未挂载。");
				return;
			}
			// The handler is looked up by name as a private static method of this class, so
			// patchName must match one exactly.
			harmony.Patch(original, prefix: new HarmonyMethod(typeof(ZoneAttackSpeed).GetMethod(patchName, BindingFlags.NonPublic | BindingFlags.Static)));
			Log(LogLevel.Message, "补丁已挂载：" + type.Name + "." + methodName + " <- " + patchName + "()");
		}

		// 箭雨施法窗口：记下施法者 body 与施法时刻。
		private static void Prefix_DoFireArrowRain(ArrowRain __instance)
		{
			try
			{
				if (!Ready() || !_arrowRainEnabled.Value || __instance == null) return;
				// A second cast inside the window overwrites both the end time and the recorded
				// speed. If no body is found, the speed is recorded as 0, and TryApply then reads
				// it from the zone's owner instead.
				_arrowRainPendingUntil = Time.time + PendingWindow;
				_arrowRainPendingSpeed = BodyAttackSpeed(SkillShared.GetBody(__instance));
			}
			catch (System.Exception e) { Log(LogLevel.Error, "伤害区域攻速（箭雨施法记录）异常: " + e); }
		}

		// 钻孔：AimMortar2.ModifyProjectile 处取施法者 body 并记一个 pending。
		private static void Postfix_AimMortar2ModifyProjectile(object __instance)
		{
			try
			{
				// The hook sits on AimMortar2, but it records a cast only when the instance is an
				// AimMortarRain.
				if (!Ready() || !_drillEnabled.Value || !(__instance is AimMortarRain)) return;
				EntityState state = __instance as EntityState;
				if (state == null) return;
				_drillPendingUntil = Time.time + PendingWindow;
				_drillPendingSpeed = BodyAttackSpeed(SkillShared.GetBody(state));
			}
			catch (System.Exception e) { Log(LogLevel.Error, "伤害区域攻速（钻孔施法记录）异常: " + e); }
		}

		// 信号槽一（区域射弹 Start 前）：先调一次。
		private static void Postfix_DotZoneStart(ProjectileDotZone __instance)
		{
			// The finally block clears the flag even if the call throws, so later FixedUpdate
			// calls do not count as a zone start.
			_zoneStarting = true;
			try { TryApply(__instance); }
			finally { _zoneStarting = false; }
		}

		// 信号槽二（每帧 FixedUpdate 前）：从基础频率重采样到目标——攻速变化直接跟随
		// （无需重挂区域），且多次写入是幂等覆盖，不会累乘。
		private static void Prefix_DotZoneFixedUpdate(ProjectileDotZone __instance)
		{
			// Runs every physics step, so a change in attack speed takes effect on the next tick.
			// Each write starts from the stored base, so the scale is not applied again and again.
			TryApply(__instance);
		}

		private static void TryApply(ProjectileDotZone zone)
		{
			if (!Ready() || zone == null) return;
			try
			{
				// A name match takes priority over the cast window, and the arrow rain fragment is
				// checked before the drill fragment.
				string name = zone.gameObject != null ? zone.gameObject.name : string.Empty;
				bool arrowRain = false;
				bool drill = false;

				// 优先按区域射弹名识别；名字兜不到时按「技能近期施法记录」兜底。
				if (!string.IsNullOrEmpty(name))
				{
					if (_arrowRainEnabled.Value && name.IndexOf(ArrowRainFragment, System.StringComparison.OrdinalIgnoreCase) >= 0)
					{
						arrowRain = true;
					}
					else if (_drillEnabled.Value && name.IndexOf(DrillFragment, System.StringComparison.OrdinalIgnoreCase) >= 0)
					{
						drill = true;
					}
				}

				// attackSpeed 先取施法记录，取不到再从射弹 owner body 读。
				float attackSpeed = 0f;
				// The cast-window fallback runs only when the name matched nothing, and only for a
				// zone that is starting now or was already adjusted. If both windows are open,
				// arrow rain wins.
				if (!arrowRain && !drill && (_zoneStarting || _baseFrequency.ContainsKey(zone.GetInstanceID())))
				{
					float now = Time.time;
					if (_arrowRainEnabled.Value && now <= _arrowRainPendingUntil)
					{
						arrowRain = true;
						attackSpeed = _arrowRainPendingSpeed;
					}
					else if (_drillEnabled.Value && now <= _drillPendingUntil)
					{
						drill = true;
						attackSpeed = _drillPendingSpeed;
					}
				}

				// Called before the unmatched early return, so zones that are not adjusted are
				// still reported.
				ReportSeen(name, arrowRain || drill, zone);
				// Once a zone's cast window has closed and its name does not match, it returns
				// here and keeps the last frequencies written to it.
				if (!arrowRain && !drill) return;

				// After a name match the speed is still 0, so it is read from the zone's owner. If
				// that also gives 0, the zone is left unchanged.
				if (attackSpeed <= 0f) attackSpeed = OwnerAttackSpeed(zone);
				if (attackSpeed <= 0f) return;
				// Example: with a multiplier of 0.5 and attack speed 2, the scale is 1 + 0.5 × 1 =
				// 1.5. With a multiplier of 2 and attack speed 0.4, the result is -0.2, which is
				// raised to the 0.05 floor.
				float scale = Scale(attackSpeed);
				int key = zone.GetInstanceID();

				// The base is captured only on the first adjustment. For example, a base of 4 per
				// second at scale 2 becomes 8, and the next frame still gives 8, not 16.
				if (!_baseFrequency.ContainsKey(key))
				{
					_baseFrequency[key] = zone.fireFrequency;
					_baseReset[key] = zone.resetFrequency;
				}
				float baseFrequency = _baseFrequency[key];
				float baseReset = _baseReset[key];
				zone.fireFrequency = baseFrequency * scale;
				zone.resetFrequency = baseReset * scale;

				// Logs once for each combination of kind, name and scale rounded to two decimals,
				// so each new attack-speed level adds one line.
				LogOnce(name, arrowRain, scale, attackSpeed, baseFrequency, baseReset);
			}
			catch (System.Exception e) { Log(LogLevel.Error, "伤害区域攻速调整异常: " + e); }
		}

		// 「见到的伤害区域」清单：诊断开时每个区域射弹名只报一次。
		private static void ReportSeen(string name, bool matched, ProjectileDotZone zone)
		{
			if (_diagnostics == null || !_diagnostics.Value) return;
			if (string.IsNullOrEmpty(name)) return;
			// HashSet.Add returns false for a name it already holds, so each name gets at most one
			// line.
			if (!_seenNames.Add(name)) return;
			if (_seenNames.Count > MaxSeenLog) return;
			Log(LogLevel.Message, "见到伤害区域射弹「" + name + "」：跳伤害频率 " + zone.fireFrequency.ToString("0.##")
				+ " / 秒，目标重置频率 " + zone.resetFrequency.ToString("0.##") + " / 秒，持续 "
				+ zone.lifetime.ToString("0.##") + " 秒 —— " + (matched ? "已按攻速调整。" : "不是箭雨 / 钻孔，不处理。"));
		}

		private static void LogOnce(string name, bool arrowRain, float scale, float speed, float baseFrequency, float baseReset)
		{
			string key = (arrowRain ? "A:" : "D:") + name + "|" + scale.ToString("0.##");
			if (!_loggedApplied.Add(key)) return;
			string tag = arrowRain ? "箭雨" : "命令：钻孔";
			// The interval text is left out when the base frequency is zero or negative, where
			// 1/base would be meaningless. Example: a base of 4 at scale 2 gives 0.25s -> 0.125s.
			string detail = baseFrequency > 0f
				? "（每跳间隔 " + (1f / baseFrequency).ToString("0.###") + "s -> " + (1f / (baseFrequency * scale)).ToString("0.###") + "s）"
				: string.Empty;
			Log(LogLevel.Message, tag + "：伤害区域「" + name + "」攻击速度 " + speed.ToString("0.##")
				+ " → 跳伤害频率 x" + scale.ToString("0.##") + detail
				+ "，目标重置频率 " + baseReset.ToString("0.###") + " -> " + (baseReset * scale).ToString("0.###") + " / 秒");
		}

		private static bool Ready()
		{
			// Returns false before Init runs, so every hook does nothing until then.
			return _enabled != null && _enabled.Value;
		}

		// 有效攻速 = 1 + 收益倍率 x (攻击速度 - 1)，下限 0.05。
		private static float Scale(float attackSpeed)
		{
			float s = 1f + (_attackSpeedScale.Value * (attackSpeed - 1f));
			return s > 0.05f ? s : 0.05f;
		}

		// 施法者 owner body 的攻击速度（0 = 取不到）。
		private static float BodyAttackSpeed(CharacterBody body)
		{
			return body != null ? body.attackSpeed : 0f;
		}

		// 经区域挂着的射弹控制器反查施法者 body。
		private static float OwnerAttackSpeed(ProjectileDotZone zone)
		{
			// Finds the caster through the zone's ProjectileController owner. It returns 0 when
			// there is no controller, no owner, or no CharacterBody.
			ProjectileController controller = zone.GetComponent<ProjectileController>();
			if (controller == null || controller.owner == null) return 0f;
			CharacterBody body = controller.owner.GetComponent<CharacterBody>();
			return body != null ? body.attackSpeed : 0f;
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null) _log.Log(level, message);
		}
	}
}
