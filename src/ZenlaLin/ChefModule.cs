/*
 * Changes the Chef's oil fire pools and its roll skill by attaching Harmony patches to game
 * methods. ChefModule.Init calls each static class's Init first, then runs each Patch through
 * SafePatch with one shared Harmony instance, and finally logs the joined Summary strings. Init
 * must come before Patch, because the fire-pool Patch methods call their logger without a null
 * check. Each patch method catches its own exceptions and logs a warning, so a failure inside one
 * patched call does not break the game method around it. Several patches log only their first one
 * or five runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ZenlaLin
{
	/// <summary>
	/// Doubles the lifetime of the damage zone that each OilController owns, and writes the new
	/// value both to the zone and to the controller's own private lifetime field.
	/// </summary>
	public static class ChefFirePoolDuration
	{
		private const float DurationScale = 2f;

		/// <summary>
		/// Maps each zone instance to the lifetime it had the first time it was seen. If the same
		/// object is enabled again, the base value is read from here and not from the zone. Without
		/// it, the zone's already-doubled lifetime would be doubled again each time, giving 4x,
		/// then 8x.
		/// </summary>
		private static readonly Dictionary<ProjectileDotZone, float> _original = new Dictionary<ProjectileDotZone, float>();

		private static ManualLogSource _log;

		private static FieldInfo _zoneField;

		private static FieldInfo _lifetimeField;

		/// <summary>
		/// Caps the informational log at five entries.
		/// </summary>
		private static int _logged;

		public static void Init(ManualLogSource logger)
		{
			_log = logger;
		}

		/// <summary>
		/// Finds the private fields and OnEnable by reflection and attaches the postfix. If any of
		/// them is missing, it logs an error and returns with nothing patched.
		/// </summary>
		public static void Patch(Harmony harmony)
		{
			Type oilType = typeof(OilController);
			_zoneField = AccessTools.Field(oilType, "projectileDotZone");
			_lifetimeField = AccessTools.Field(oilType, "lifetime");
			if (_zoneField == null || _lifetimeField == null)
			{
				_log.LogError("厨师火池时长补丁失败：找不到 OilController.projectileDotZone / lifetime。");
				return;
			}
			MethodInfo methodInfo = AccessTools.Method(oilType, "OnEnable");
			if (methodInfo == null)
			{
				_log.LogError("厨师火池时长补丁失败：找不到 OilController.OnEnable。");
				return;
			}
			harmony.Patch(methodInfo, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefFirePoolDuration), "OnEnablePostfix")));
			_log.LogInfo("补丁已挂载：OilController.OnEnable <- OnEnablePostfix（火池持续时间 ×2，普通/点燃/强化同样生效）");
		}

		/// <summary>
		/// Runs after every OilController.OnEnable. A missing zone is skipped silently, and any
		/// exception is only logged as a warning.
		/// </summary>
		private static void OnEnablePostfix(OilController __instance)
		{
			try
			{
				ProjectileDotZone zone = _zoneField.GetValue(__instance) as ProjectileDotZone;
				if (zone == null)
				{
					return;
				}
				if (!_original.TryGetValue(zone, out var baseLifetime))
				{
					baseLifetime = zone.lifetime;
					_original[zone] = baseLifetime;
				}
				// Example: a zone first seen with lifetime 4 gets 8, and the controller field is
				// set to the same 8 so the two stay in step.
				float lifetime = baseLifetime * DurationScale;
				zone.lifetime = lifetime;
				_lifetimeField.SetValue(__instance, lifetime);
				if (_logged < 5)
				{
					_logged++;
					_log.LogInfo("厨师火池：持续时间 " + baseLifetime.ToString("0.###") + "s → " + lifetime.ToString("0.###") + "s（×2，含强化）。");
				}
			}
			catch (Exception ex)
			{
				if (_log != null)
				{
					_log.LogWarning("厨师火池时长补丁异常（已忽略）——" + ex.GetType().Name + " " + ex.Message);
				}
			}
		}

		public static string Summary()
		{
			return " [火池:持续时间×2]";
		}
	}
	/// <summary>
	/// Replaces the total damage of the Burn stack that a fire-pool hit applies. The damage is
	/// computed in a prefix on ProcessHitEnemy and handed to a prefix on InflictDot through static
	/// fields.
	/// </summary>
	public static class ChefFirePoolIgniteDamage
	{
		/// <summary>
		/// Example: an attacker with a damage stat of 20 gets a Burn total of 20 × 1.2 = 24.
		/// </summary>
		private const float IgniteDamageCoefficient = 1.2f;

		private static ManualLogSource _log;

		/// <summary>
		/// This flag is true only between ProcessHitEnemy's prefix and postfix, and only for a
		/// qualifying hit. The first Burn InflictDot in that window uses it and clears it.
		/// </summary>
		private static bool _pending;

		private static float _pendingTotalDamage;

		private static int _logged;

		public static void Init(ManualLogSource logger)
		{
			_log = logger;
		}

		public static void Patch(Harmony harmony)
		{
			// Both methods are looked up by exact parameter types. InflictDot takes its info by
			// ref, so MakeByRefType is needed for the overload to match.
			MethodInfo processHitEnemy = AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy", new Type[]
			{
				typeof(DamageInfo),
				typeof(GameObject)
			});
			MethodInfo inflictDot = AccessTools.Method(typeof(DotController), "InflictDot", new Type[] { typeof(InflictDotInfo).MakeByRefType() });
			if (processHitEnemy == null || inflictDot == null)
			{
				_log.LogError("厨师火池点燃伤害补丁失败：取不到 GlobalEventManager.ProcessHitEnemy 或 DotController.InflictDot。");
				return;
			}
			harmony.Patch(processHitEnemy, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChefFirePoolIgniteDamage), "ProcessHitEnemyPrefix")), postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefFirePoolIgniteDamage), "ProcessHitEnemyPostfix")));
			harmony.Patch(inflictDot, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChefFirePoolIgniteDamage), "InflictDotPrefix")));
			_log.LogInfo("补丁已挂载：GlobalEventManager.ProcessHitEnemy <- ProcessHitEnemyPrefix/Postfix；DotController.InflictDot <- InflictDotPrefix（火池每层点燃总伤害 = 玩家伤害属性 ×" + IgniteDamageCoefficient.ToString("0.##") + "）");
		}

		private static void ProcessHitEnemyPrefix(DamageInfo damageInfo, GameObject victim)
		{
			// Clears the flag first, so an early return can never leave a stale value from an
			// earlier hit.
			_pending = false;
			try
			{
				// DoT ticks carry a dotIndex. Only direct hits with no DoT pass this check, so the
				// pool's own burn ticks never re-arm the flag.
				if (damageInfo.dotIndex != DotController.DotIndex.None)
				{
					return;
				}
				if (damageInfo.damageType.damageType.HasFlag(DamageType.IgniteOnHit))
				{
					GameObject inflictor = damageInfo.inflictor;
					// The hit counts as a fire-pool hit only when it ignites on hit and its
					// inflictor carries an OilController.
					if (inflictor != null && inflictor.GetComponent<OilController>() != null)
					{
						GameObject attacker = damageInfo.attacker;
						if (attacker != null)
						{
							CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
							if (attackerBody != null)
							{
								// The attacker's damage stat is read at hit time. Without a
								// CharacterBody, nothing is armed.
								_pendingTotalDamage = attackerBody.damage * IgniteDamageCoefficient;
								_pending = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_pending = false;
				if (_log != null)
				{
					_log.LogWarning("厨师火池点燃伤害 前缀异常（已忽略）——" + ex.GetType().Name + " " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Clears the flag after the hit is processed. If no Burn was applied during the hit, a
		/// later Burn from another source is left unchanged.
		/// </summary>
		private static void ProcessHitEnemyPostfix()
		{
			_pending = false;
		}

		/// <summary>
		/// Takes the info by ref, so the overwritten totalDamage reaches InflictDot's own body.
		/// </summary>
		private static void InflictDotPrefix(ref InflictDotInfo inflictDotInfo)
		{
			// A DoT that is not Burn leaves the flag set, so a Burn applied later within the same
			// hit still gets the new value.
			if (!_pending || inflictDotInfo.dotIndex != DotController.DotIndex.Burn)
			{
				return;
			}
			// Cleared before the write, so at most one Burn stack per hit is changed.
			_pending = false;
			try
			{
				// Used only for the log. A null totalDamage is shown as 0.
				float previous = (inflictDotInfo.totalDamage.HasValue ? inflictDotInfo.totalDamage.Value : 0f);
				inflictDotInfo.totalDamage = _pendingTotalDamage;
				if (_logged < 5)
				{
					_logged++;
					_log.LogInfo("厨师火池：每层点燃总伤害 " + previous.ToString("0.###") + " → " + _pendingTotalDamage.ToString("0.###") + "（玩家伤害属性的 120%，火池本跳伤害未改）。");
				}
			}
			catch (Exception ex)
			{
				if (_log != null)
				{
					_log.LogWarning("厨师火池点燃伤害 补丁异常（已忽略）——" + ex.GetType().Name + " " + ex.Message);
				}
			}
		}

		public static string Summary()
		{
			return " [火池点燃:每层120%伤害属性]";
		}
	}
	internal class ChefModule
	{
		public const string PluginGUID = "com.obbenor.rallatra.chef";

		public const string PluginName = "ZenlaLin";

		public const string PluginVersion = "1.1.0";

		private ConfigFile Config;

		private ManualLogSource Logger;

		/// <summary>
		/// The Inits run first so that every config entry and logger is in place before any patch
		/// method reads it.
		/// </summary>
		public void Init(ConfigFile config, ManualLogSource logger)
		{
			Config = config;
			Logger = logger;
			ChefSearDamage.Init(Config, Logger);
			ChefDice.Init(Config, Logger);
			ChefSearInterrupt.Init(Config, Logger);
			ChefRolyPolyCharge.Init(Config, Logger);
			ChefRolyPolyPull.Init(Config, Logger);
			ChefRolyPolyNoBleed.Init(Config, Logger);
			ChefRolyPolyNoSlopeLaunch.Init(Logger);
			ChefFirePoolDuration.Init(Logger);
			ChefFirePoolIgniteDamage.Init(Logger);
			Harmony harmony = new Harmony(PluginGUID);
			SafePatch("炙烤伤害倍率", delegate
			{
				ChefSearDamage.Patch(harmony);
			});
			SafePatch("庖丁厨刀", delegate
			{
				ChefDice.Patch(harmony);
			});
			SafePatch("庖丁打断炙烤", delegate
			{
				ChefSearInterrupt.Patch(harmony);
			});
			SafePatch("强化翻滚蓄力", delegate
			{
				ChefRolyPolyCharge.Patch(harmony);
			});
			SafePatch("强化翻滚吸附", delegate
			{
				ChefRolyPolyPull.Patch(harmony);
			});
			SafePatch("强化翻滚去流血", delegate
			{
				ChefRolyPolyNoBleed.Patch(harmony);
			});
			SafePatch("翻滚斜坡起飞", delegate
			{
				ChefRolyPolyNoSlopeLaunch.Patch(harmony);
			});
			SafePatch("火池持续时间", delegate
			{
				ChefFirePoolDuration.Patch(harmony);
			});
			SafePatch("火池点燃伤害", delegate
			{
				ChefFirePoolIgniteDamage.Patch(harmony);
			});
			// Classes turned off in the config return an empty summary, so their tag drops out of
			// this line.
			Logger.LogInfo("ZenlaLin v1.1.0 已加载。" + ChefSearDamage.Summary() + ChefDice.Summary() + ChefSearInterrupt.Summary() + ChefRolyPolyCharge.Summary() + ChefRolyPolyPull.Summary() + ChefRolyPolyNoBleed.Summary() + ChefRolyPolyNoSlopeLaunch.Summary() + ChefFirePoolDuration.Summary() + ChefFirePoolIgniteDamage.Summary());
		}

		/// <summary>
		/// Catches an exception thrown while attaching a patch, so the later patches in Init are
		/// still attempted. The label is used only in the error message.
		/// </summary>
		private void SafePatch(string label, Action patch)
		{
			try
			{
				patch();
			}
			catch (Exception ex)
			{
				Logger.LogError("ZenlaLin：「" + label + "」挂补丁时抛异常，已跳过 —— " + ex.GetType().Name + " " + ex.Message);
			}
		}
	}
	/// <summary>
	/// Shortens the charge time of the boosted roll by multiplying the duration that
	/// StartChargeRolyPoly has just set.
	/// </summary>
	public static class ChefRolyPolyCharge
	{
		private const string Section = "实用技能.翻滚";

		private const string RolyPolyTypeName = "EntityStates.Chef.RolyPoly";

		/// <summary>
		/// Example: a 1 s charge × 0.01 gives 0.01 s.
		/// </summary>
		private const float DefaultBoostedScale = 0.01f;

		private static ConfigEntry<bool> _enabled;

		private static ConfigEntry<float> _scale;

		private static ManualLogSource _log;

		private static FieldInfo _hasBoost;

		private static MethodInfo _setChargeDuration;

		private static MethodInfo _getChargeDuration;

		private static bool _logged;

		public static void Init(ConfigFile cfg, ManualLogSource logger)
		{
			_log = logger;
			_enabled = cfg.Bind<bool>(Section, "RolyPolyBoostedChargeEnabled", true, "是否缩短强化版「翻滚 / RolyPoly」的蓄力时间。false = 原版。");
			_scale = cfg.Bind<float>(Section, "RolyPolyBoostedChargeScale", DefaultBoostedScale, "强化版「翻滚 / RolyPoly」的蓄力时间 = 原版 × 这个值。\n0.01 = 约一帧、瞬间完成蓄力（默认）；1 = 跟原版一样。");
		}

		public static string Summary()
		{
			if (!IsEnabled)
			{
				return "";
			}
			return " [强化翻滚:蓄力×" + Scale().ToString("0.##") + "]";
		}

		/// <summary>
		/// Returns true before Init has bound the entry, so the feature defaults to on.
		/// </summary>
		private static bool IsEnabled
		{
			get
			{
				if (_enabled != null)
				{
					return _enabled.Value;
				}
				return true;
			}
		}

		/// <summary>
		/// A configured value of zero or less falls back to the default. For example, 0 or −1
		/// becomes 0.01.
		/// </summary>
		private static float Scale()
		{
			float scale = ((_scale != null) ? _scale.Value : DefaultBoostedScale);
			if (scale <= 0f)
			{
				scale = DefaultBoostedScale;
			}
			return scale;
		}

		/// <summary>
		/// The state type, its hasBoost field and the chargeDuration property accessors are all
		/// found by name at runtime. If the accessors are missing, no patch is attached.
		/// </summary>
		public static void Patch(Harmony harmony)
		{
			if (!IsEnabled)
			{
				Log(LogLevel.Info, "强化翻滚蓄力：按配置保持原版，不挂补丁。");
				return;
			}
			Type type = AccessTools.TypeByName(RolyPolyTypeName);
			if (type == null)
			{
				Log(LogLevel.Error, "强化翻滚蓄力补丁失败：找不到 EntityStates.Chef.RolyPoly。");
				return;
			}
			_hasBoost = AccessTools.Field(type, "hasBoost");
			_getChargeDuration = AccessTools.Method(type, "get_chargeDuration");
			_setChargeDuration = AccessTools.Method(type, "set_chargeDuration");
			if (_setChargeDuration == null || _getChargeDuration == null)
			{
				Log(LogLevel.Error, "强化翻滚蓄力补丁失败：取不到 chargeDuration 的读写方法。");
			}
			else
			{
				harmony.Patch(AccessTools.Method(type, "StartChargeRolyPoly"), postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefRolyPolyCharge), "StartChargePostfix")));
				Log(LogLevel.Info, "补丁已挂载：EntityStates.Chef.RolyPoly.StartChargeRolyPoly <- 强化翻滚蓄力时间 ×" + Scale().ToString("0.##"));
			}
		}

		/// <summary>
		/// Leaves the charge unchanged unless hasBoost resolved and reads as true. A non-bool
		/// duration is also left as it is.
		/// </summary>
		private static void StartChargePostfix(object __instance)
		{
			if (!IsEnabled || __instance == null)
			{
				return;
			}
			try
			{
				if (_hasBoost == null)
				{
					return;
				}
				object value = _hasBoost.GetValue(__instance);
				if (!(value is bool) || !(bool)value)
				{
					return;
				}
				object durationValue = _getChargeDuration.Invoke(__instance, null);
				if (durationValue is float)
				{
					float duration = (float)durationValue;
					// Example: a duration of 0.5 s with scale 0.01 is set to 0.005 s.
					float scaled = duration * Scale();
					_setChargeDuration.Invoke(__instance, new object[] { scaled });
					if (!_logged)
					{
						_logged = true;
						Log(LogLevel.Info, "强化翻滚：蓄力时间 " + duration.ToString("0.###") + "s → " + scaled.ToString("0.###") + "s（×" + Scale().ToString("0.##") + "）。");
					}
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "强化翻滚蓄力后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null)
			{
				_log.Log(level, message);
			}
		}
	}
	/// <summary>
	/// Removes bleed from the boosted roll by clearing a damage-type bit on the whirlwind
	/// projectile prefab and on the state's OverlapAttack.
	/// </summary>
	internal static class ChefRolyPolyNoBleed
	{
		private const string Section = "实用技能.翻滚";

		private const string RolyPolyTypeName = "EntityStates.Chef.RolyPoly";

		/// <summary>
		/// The damage-type flag cleared with a bitwise AND NOT. The DoT index next to it is
		/// compared with the explosion's dotIndex.
		/// </summary>
		private const int BleedOnHitBit = 1024;

		private const int DotIndexBleed = 1;

		private static ConfigEntry<bool> _enabled;

		private static ManualLogSource _log;

		private static FieldInfo _prefabField;

		private static FieldInfo _attackField;

		private static bool _logged;

		internal static void Init(ConfigFile config, ManualLogSource log)
		{
			_log = log;
			_enabled = config.Bind<bool>(Section, "RolyPolyNoBleed", true, "是否移除强化版「翻滚 / RolyPoly」原版自带的旋转流血效果。");
		}

		private static bool Enabled
		{
			get
			{
				if (_enabled != null)
				{
					return _enabled.Value;
				}
				return true;
			}
		}

		internal static string Summary()
		{
			if (!Enabled)
			{
				return "";
			}
			return " [强化翻滚:不再施加流血]";
		}

		internal static void Patch(Harmony harmony)
		{
			if (!Enabled)
			{
				Log(LogLevel.Info, "强化翻滚去流血：按配置保持原版，不挂补丁。");
				return;
			}
			Type type = AccessTools.TypeByName(RolyPolyTypeName);
			if (type == null)
			{
				Log(LogLevel.Error, "强化翻滚去流血补丁失败：找不到 EntityStates.Chef.RolyPoly。");
				return;
			}
			_prefabField = AccessTools.Field(type, "projectilePrefab");
			_attackField = AccessTools.Field(type, "attack");
			if (_prefabField == null || _attackField == null)
			{
				Log(LogLevel.Error, "强化翻滚去流血补丁失败：取不到 projectilePrefab / attack 字段。");
				return;
			}
			// Each method is patched only if found, so one can be attached without the other.
			MethodInfo startRolyPoly = AccessTools.Method(type, "StartRolyPoly");
			MethodInfo performAttack = AccessTools.Method(type, "PerformAttack");
			if (startRolyPoly != null)
			{
				harmony.Patch(startRolyPoly, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefRolyPolyNoBleed), "StartPostfix")));
			}
			if (performAttack != null)
			{
				harmony.Patch(performAttack, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefRolyPolyNoBleed), "PerformPostfix")));
			}
			Log(LogLevel.Info, "补丁已挂载：RolyPoly.StartRolyPoly / PerformAttack <- 强化翻滚去流血（清 whirlwind prefab 的 ProjectileDamage.damageType / applyDot + attack.damageType）。");
		}

		/// <summary>
		/// Edits the components of the referenced prefab object. Clearing a bit that is already
		/// clear changes nothing, so running this on every roll start is harmless. The diagnostic
		/// line is logged only once.
		/// </summary>
		private static void StartPostfix(object __instance)
		{
			if (!Enabled || __instance == null)
			{
				return;
			}
			try
			{
				GameObject prefab = _prefabField.GetValue(__instance) as GameObject;
				if (prefab == null)
				{
					if (!_logged)
					{
						_logged = true;
						Log(LogLevel.Warning, "强化翻滚去流血诊断：projectilePrefab 为 null（EntityStateConfiguration 尚未填充？）。");
					}
					return;
				}
				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				stringBuilder.Append("prefab=").Append(prefab.name);
				ProjectileDamage projectileDamage = prefab.GetComponent<ProjectileDamage>();
				if (projectileDamage != null)
				{
					DamageTypeCombo combo = projectileDamage.damageType;
					int bits = (int)combo.damageType;
					stringBuilder.Append(" ProjectileDamage.damageType=").Append(bits);
					// Example: bits 1056 (1024 | 32) become 32. Any other flags are kept.
					if ((bits & BleedOnHitBit) != 0)
					{
						combo.damageType = (DamageType)(bits & ~BleedOnHitBit);
						// The edited local combo is stored back, so the component holds the
						// cleared value.
						projectileDamage.damageType = combo;
						stringBuilder.Append("->").Append((int)combo.damageType);
					}
				}
				else
				{
					stringBuilder.Append(" 无ProjectileDamage");
				}
				ProjectileExplosion explosion = prefab.GetComponent<ProjectileExplosion>();
				if (explosion != null)
				{
					stringBuilder.Append(" applyDot=").Append(explosion.applyDot).Append(" dotIndex=")
						.Append((int)explosion.dotIndex);
					// Only explosions that apply the bleed DoT are turned off. Any other DoT kind
					// is left on.
					if (explosion.applyDot && explosion.dotIndex == (DotController.DotIndex)DotIndexBleed)
					{
						explosion.applyDot = false;
						stringBuilder.Append("->applyDot=false");
					}
				}
				if (!_logged)
				{
					_logged = true;
					Log(LogLevel.Info, "强化翻滚去流血诊断：" + stringBuilder.ToString());
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "强化翻滚去流血异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		/// <summary>
		/// Clears the same bit on the state's OverlapAttack after each PerformAttack.
		/// </summary>
		private static void PerformPostfix(object __instance)
		{
			if (!Enabled || __instance == null)
			{
				return;
			}
			try
			{
				OverlapAttack attack = _attackField.GetValue(__instance) as OverlapAttack;
				if (attack != null)
				{
					DamageTypeCombo damageType = attack.damageType;
					int bits = (int)damageType.damageType;
					if ((bits & BleedOnHitBit) != 0)
					{
						damageType.damageType = (DamageType)(bits & ~BleedOnHitBit);
						attack.damageType = damageType;
					}
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "强化翻滚去流血（attack）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null)
			{
				_log.Log(level, message);
			}
		}
	}
	internal static class ChefRolyPolyNoSlopeLaunch
	{
		private const string RolyPolyTypeName = "EntityStates.Chef.RolyPoly";

		private static readonly PropertyInfo CharacterMotorProperty = AccessTools.Property(typeof(EntityState), "characterMotor");

		/// <summary>
		/// Null when no isAuthority getter exists. In that case the postfix skips the authority
		/// check and runs on every instance.
		/// </summary>
		private static readonly PropertyInfo IsAuthorityProperty = ((AccessTools.PropertyGetter(typeof(EntityState), "isAuthority") != null) ? typeof(EntityState).GetProperty("isAuthority", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null);

		private static readonly MethodInfo GetDeltaTimeMethod = AccessTools.Method(typeof(EntityState), "GetDeltaTime");

		private static readonly MethodInfo FixedUpdateMethod = AccessTools.Method(typeof(ChefRolyPolyNoSlopeLaunch), "RolyPolyFixedUpdatePostfix");

		private static ManualLogSource _log;

		private static bool _logged;

		internal static void Init(ManualLogSource logger)
		{
			_log = logger;
		}

		internal static string Summary()
		{
			return " [翻滚斜坡起飞:已禁用]";
		}

		internal static void Patch(Harmony harmony)
		{
			Type type = AccessTools.TypeByName(RolyPolyTypeName);
			if (type == null)
			{
				Log(LogLevel.Error, "翻滚斜坡修正失败：找不到 EntityStates.Chef.RolyPoly。");
				return;
			}
			if (CharacterMotorProperty == null)
			{
				Log(LogLevel.Error, "翻滚斜坡修正失败：取不到 EntityState.characterMotor。");
				return;
			}
			MethodInfo methodInfo = AccessTools.Method(type, "RolyPolyFixedUpdate");
			if (methodInfo == null)
			{
				Log(LogLevel.Error, "翻滚斜坡修正失败：取不到 RolyPolyFixedUpdate。");
			}
			else
			{
				harmony.Patch(methodInfo, postfix: new HarmonyMethod(FixedUpdateMethod));
				Log(LogLevel.Info, "补丁已挂载：EntityStates.Chef.RolyPoly.RolyPolyFixedUpdate <- RolyPolyFixedUpdatePostfix（照搬 toolbot 运输模式：水平位移走 rootMotion，velocity.y 不动）");
			}
		}

		/// <summary>
		/// On each roll fixed update, moves the horizontal velocity into rootMotion for this step
		/// and keeps only the vertical velocity. Gravity on y still applies, while slopes can no
		/// longer turn horizontal speed into lift.
		/// </summary>
		private static void RolyPolyFixedUpdatePostfix(object __instance)
		{
			try
			{
				if (__instance == null || CharacterMotorProperty == null)
				{
					return;
				}
				// Instances that report no authority are skipped. If the value is not a bool, the
				// check is ignored.
				if (IsAuthorityProperty != null)
				{
					object value = IsAuthorityProperty.GetValue(__instance, null);
					if (value is bool)
					{
						bool isAuthority = (bool)value;
						if (!isAuthority)
						{
							return;
						}
					}
				}
				CharacterMotor motor = CharacterMotorProperty.GetValue(__instance, null) as CharacterMotor;
				if (motor == null)
				{
					return;
				}
				Vector3 velocity = motor.velocity;
				// With no horizontal speed there is nothing to move, so the motor is left
				// untouched.
				if (velocity.x != 0f || velocity.z != 0f)
				{
					// Uses the state's own positive delta time if it has one, and falls back to
					// the fixed physics step otherwise.
					float deltaTime = Time.fixedDeltaTime;
					if (GetDeltaTimeMethod != null)
					{
						object deltaValue = GetDeltaTimeMethod.Invoke(__instance, null);
						if (deltaValue is float)
						{
							float stateDelta = (float)deltaValue;
							if (stateDelta > 0f)
							{
								deltaTime = stateDelta;
							}
						}
					}
					// Example: velocity (10, 3, 0) with dt 0.02 adds (0.2, 0, 0) to rootMotion and
					// leaves velocity at (0, 3, 0).
					motor.rootMotion += new Vector3(velocity.x, 0f, velocity.z) * deltaTime;
					motor.velocity = new Vector3(0f, velocity.y, 0f);
					if (!_logged)
					{
						_logged = true;
						Log(LogLevel.Info, "翻滚斜坡修正已生效：水平位移改走 rootMotion、velocity.y 保留（照搬 toolbot 运输模式，重力正常，普通/强化翻滚都不再斜坡起飞）。");
					}
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "翻滚斜坡修正后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		/// <summary>
		/// Drops messages when Init has not set a logger.
		/// </summary>
		private static void Log(LogLevel level, string message)
		{
			if (_log != null)
			{
				_log.Log(level, message);
			}
		}
	}
}
