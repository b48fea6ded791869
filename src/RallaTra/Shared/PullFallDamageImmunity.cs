/*
 * Keeps a per-body count of active holds. A Harmony postfix on
 * GlobalEventManager.IsImmuneToFallDamage reports any body that has an entry as immune. Every Add
 * must be paired with a Remove for the same body.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace RallaTra.Shared
{
	// 被吸附（取消重力）期间免疫坠落伤害：吸附开始时 Add，结束时 Remove。
	// 按次数计：两个吸附源同时拉着同一个敌人时，两个都 Remove 之后才恢复坠落伤害。
	// 判定挂在 GlobalEventManager.IsImmuneToFallDamage 的后缀上（和 NorneTec/SlamFallDamageImmunity 一样）。
	internal static class PullFallDamageImmunity
	{
		private static ManualLogSource _log;

		// 按 body 的 InstanceId 记「正被几个吸附源拉着」。
		private static readonly Dictionary<int, int> Holds = new Dictionary<int, int>();

		/// <summary>
		/// Two Add calls for the same body leave a count of 2; one Remove brings it to 1 and the
		/// body stays immune.
		/// </summary>
		public static void Add(CharacterBody body)
		{
			if (body == null) return;
			int key = body.GetInstanceID();
			Holds.TryGetValue(key, out int count);
			Holds[key] = count + 1;
		}

		public static void Remove(CharacterBody body)
		{
			if (body == null) return;
			int key = body.GetInstanceID();
			// A Remove without a matching Add is ignored, so the count never goes below zero.
			if (!Holds.TryGetValue(key, out int count)) return;
			// The key is deleted at the last Remove, so the postfix only needs a ContainsKey test.
			if (count <= 1) Holds.Remove(key);
			else Holds[key] = count - 1;
		}

		public static void Patch(Harmony harmony, ManualLogSource log)
		{
			_log = log;
			MethodInfo method = AccessTools.Method(typeof(GlobalEventManager), "IsImmuneToFallDamage");
			if (method == null)
			{
				Log(LogLevel.Warning, "吸附坠落免疫补丁跳过：取不到 GlobalEventManager.IsImmuneToFallDamage。");
				return;
			}
			harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(PullFallDamageImmunity), nameof(IsImmuneToFallDamagePostfix))));
			Log(LogLevel.Info, "补丁已挂载：GlobalEventManager.IsImmuneToFallDamage <- PullFallDamageImmunity（吸附期间免疫坠落伤害）");
		}

		private static void IsImmuneToFallDamagePostfix(CharacterBody body, ref bool __result)
		{
			// 只会把 false 改成 true，原本就免疫的不动。
			if (__result || body == null) return;
			if (Holds.ContainsKey(body.GetInstanceID())) __result = true;
		}

		private static void Log(LogLevel level, string message)
		{
			if (_log != null) _log.Log(level, message);
		}
	}
}
