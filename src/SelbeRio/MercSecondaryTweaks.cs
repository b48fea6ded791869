using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SelbeRio;

public static class MercSecondaryTweaks
{
	private static readonly string[] WhirlwindTypeNames = new string[3] { "EntityStates.Merc.WhirlwindBase", "EntityStates.Merc.WhirlwindGround", "EntityStates.Merc.WhirlwindAir" };

	private static ConfigEntry<float> _whirlwindCoefficient;

	private static ConfigEntry<float> _uppercutCoefficient;

	private static global::BepInEx.Logging.ManualLogSource _log;

	private static int _whirlwindPatched;

	private static bool _whirlwindLogged;

	private static bool _whirlwindErrorLogged;

	private static float _whirlwindOriginal = -1f;

	private static FieldInfo _uppercutField;

	private static bool _uppercutLogged;

	private static float _uppercutOriginal = -1f;

	public static void Init(ConfigFile cfg, global::BepInEx.Logging.ManualLogSource logger)
	{
		_log = logger;
		_whirlwindCoefficient = cfg.Bind<float>("Whirlwind", "DamageCoefficient", 3.5f, "旋风斩每段挥砍的伤害系数（百分比）。3.5 = 350%（原版是 2 = 200%），段数仍是原版的 2 段。\n填 0 或负数 = 不改这项，保持原版 200%。");
		_uppercutCoefficient = cfg.Bind<float>("Uppercut", "DamageCoefficient", 7f, "升雷的单段伤害系数（百分比）。7 = 700%，原版是 5.5（550%）。\n填 0 或负数 = 不改这项，保持原版 550%。");
		_uppercutField = FindStaticFloatField("EntityStates.Merc.Uppercut", "升雷");
	}

	public static void Patch(Harmony harmony)
	{
		MethodInfo method = AccessTools.Method(typeof(MercSecondaryTweaks), "WhirlwindOnEnterPostfix");
		foreach (string typeName in WhirlwindTypeNames)
		{
			Type type = AccessTools.TypeByName(typeName);
			if (type != null)
			{
				MethodInfo methodInfo = AccessTools.Method(type, "OnEnter");
				// Only types that declare their own OnEnter are patched, so an inherited base
				// OnEnter is not patched again under a subclass name.
				if (methodInfo != null && methodInfo.DeclaringType == type)
				{
					harmony.Patch(methodInfo, postfix: new HarmonyMethod(method));
					_whirlwindPatched++;
					Log(global::BepInEx.Logging.LogLevel.Info, "补丁已挂载：" + typeName + ".OnEnter() <- WhirlwindOnEnterPostfix()（旋风斩每段伤害系数覆写）");
				}
			}
		}
		// Zero means none of the three types could be patched, so the whirlwind change has no
		// effect.
		if (_whirlwindPatched == 0)
		{
			Log(global::BepInEx.Logging.LogLevel.Error, "旋风斩伤害改动未生效：三个 Whirlwind 类里都没找到可挂的 OnEnter()。");
		}
	}

	public static string Summary()
	{
		// Before Init the config entries are null, so the config defaults are shown.
		float whirlwind = ((_whirlwindCoefficient == null) ? 3.5f : _whirlwindCoefficient.Value);
		float uppercut = ((_uppercutCoefficient == null) ? 7f : _uppercutCoefficient.Value);
		return " [旋风斩:" + ((whirlwind > 0f) ? ((whirlwind * 100f).ToString("0") + "%") : "原版 200%") + "] [升雷:" + ((uppercut > 0f) ? ((uppercut * 100f).ToString("0") + "%") : "原版 550%") + "]";
	}

	public static void ApplyCoefficients()
	{
		float target = ((_uppercutCoefficient == null) ? 7f : _uppercutCoefficient.Value);
		ApplyStatic(_uppercutField, target, "升雷", ref _uppercutLogged, ref _uppercutOriginal);
	}

	public static void WhirlwindOnEnterPostfix(object __instance)
	{
		float coefficient = ((_whirlwindCoefficient == null) ? 3.5f : _whirlwindCoefficient.Value);
		// Zero or a negative setting keeps the game's own coefficient.
		if (coefficient <= 0f || __instance == null)
		{
			return;
		}
		Type type = __instance.GetType();
		try
		{
			FieldInfo coefficientField = AccessTools.Field(type, "baseDamageCoefficient");
			FieldInfo attackField = AccessTools.Field(type, "overlapAttack");
			if (coefficientField == null || attackField == null)
			{
				return;
			}
			float original = Convert.ToSingle(coefficientField.GetValue(__instance));
			// A non-positive original is left alone; it would make the division below by zero or
			// flip the sign.
			if (original <= 0f)
			{
				return;
			}
			OverlapAttack attack = attackField.GetValue(__instance) as OverlapAttack;
			if ((object)attack == null)
			{
				return;
			}
			// Only the first coefficient seen is kept as the original and logged; later entries
			// already carry the overridden value.
			if (!_whirlwindLogged)
			{
				_whirlwindLogged = true;
				_whirlwindOriginal = original;
				Log(global::BepInEx.Logging.LogLevel.Info, "旋风斩原版伤害系数基准 = " + original.ToString("0.##") + "（= " + (original * 100f).ToString("0") + "%），将覆写为 " + coefficient.ToString("0.##") + "（= " + (coefficient * 100f).ToString("0") + "%）。");
			}
			// Once the field holds the target, later calls skip the rescale, so damage is never
			// multiplied twice.
			if (Mathf.Abs(original - coefficient) > 0.0001f)
			{
				// OnEnter has already built the attack's damage from the old coefficient, so it is
				// rescaled rather than recomputed. Example: damage 200 at coefficient 2 with
				// target 3.5 gives 200 / 2 * 3.5 = 350.
				attack.damage = attack.damage / original * coefficient;
				coefficientField.SetValue(__instance, coefficient);
			}
		}
		catch (Exception ex)
		{
			// The postfix runs on every whirlwind entry, so a failure is reported only once.
			if (!_whirlwindErrorLogged)
			{
				_whirlwindErrorLogged = true;
				Log(global::BepInEx.Logging.LogLevel.Warning, "旋风斩伤害覆写异常：" + ex.GetType().Name + " " + ex.Message);
			}
		}
	}

	private static void ApplyStatic(FieldInfo field, float target, string label, ref bool logged, ref float original)
	{
		if (field == null || target <= 0f)
		{
			return;
		}
		try
		{
			float current = Convert.ToSingle(field.GetValue(null));
			if (!(current <= 0f))
			{
				if (!logged)
				{
					logged = true;
					original = current;
					Log(global::BepInEx.Logging.LogLevel.Info, label + "原版伤害系数基准 = " + current.ToString("0.##") + "（= " + (current * 100f).ToString("0") + "%），将覆写为 " + target.ToString("0.##") + "（= " + (target * 100f).ToString("0") + "%）。");
				}
				// The field is static, so one write changes every later use of this state. Tick
				// calls this repeatedly, but once the value matches the target, nothing is
				// written.
				if (Mathf.Abs(current - target) > 0.0001f)
				{
					field.SetValue(null, target);
				}
			}
		}
		catch (Exception ex)
		{
			Log(global::BepInEx.Logging.LogLevel.Warning, label + "伤害系数覆写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
		}
	}

	/// <summary>
	/// Returns null when the type or field is missing; ApplyStatic then does nothing.
	/// </summary>
	private static FieldInfo FindStaticFloatField(string typeName, string label)
	{
		Type type = AccessTools.TypeByName(typeName);
		if (type == null)
		{
			Log(global::BepInEx.Logging.LogLevel.Warning, label + "伤害改动未生效：找不到类型 " + typeName + "。");
			return null;
		}
		FieldInfo fieldInfo = AccessTools.Field(type, "baseDamageCoefficient");
		if (fieldInfo == null)
		{
			Log(global::BepInEx.Logging.LogLevel.Warning, label + "伤害改动未生效：反射拿不到 " + typeName + ".baseDamageCoefficient。");
		}
		return fieldInfo;
	}

	private static void Log(global::BepInEx.Logging.LogLevel level, string message)
	{
		if (_log != null)
		{
			_log.Log(level, "[SelbeRio] " + message);
		}
	}
}
