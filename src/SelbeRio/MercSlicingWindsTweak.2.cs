/*
 * Retunes two skill projectiles at runtime through three Harmony hooks, recognising them only by
 * name prefix. Init binds the config entries and resolves private members by reflection, and it
 * has to run before Patch, because each hook skips any work whose reflected member is null. The
 * blade postfix raises the blade's speed, enlarges its collider and advances a shared cast
 * counter. The wind postfix scales hit frequency by the owner's attack speed, strips the expose
 * bit and enlarges the hitboxes. The damage prefix uses the cast counter and per-victim records so
 * that, per target, only the first hit of a cast carries expose.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Reflection;
using UnityEngine;

namespace SelbeRio
{
	// ---- 「裂片之风」飞行速度 + 段数 ----
	public static class MercSlicingWindsTweak
	{
		/// <summary>
		/// Matched with an ordinal StartsWith, so names with a suffix after the prefix, such as
		/// Unity's "(Clone)", still match.
		/// </summary>
		private const string BladeName = "EvisProjectile";
		private const string WindName = "EvisOverlapProjectile";

		// 配置项（Mod 启动时绑定）----
		private static ConfigEntry<float> _speedMultiplier;
		/// <summary>
		/// The config entries are read on every hook call, so a changed value applies to the next
		/// projectile spawned. A null entry, before Init, falls back to the same defaults used in
		/// the bindings.
		/// </summary>
		private static ConfigEntry<bool> _scaleHitCount;
		private static ConfigEntry<bool> _removeExpose;
		private static ConfigEntry<bool> _exposeOnFirstHit;
		private static ConfigEntry<float> _bladeRadiusMultiplier;
		private static ConfigEntry<float> _windRadiusMultiplier;
		private static ManualLogSource _log;

		// 暴露控制：同一次「裂片之风」只让**第一段**伤害带上「暴露」，其余清掉。
		// 按受击目标记录施法序号；超过 6 秒视为新的一次施法。
		private static readonly System.Collections.Generic.Dictionary<int, int> _exposeCast = new System.Collections.Generic.Dictionary<int, int>();
		/// <summary>
		/// Keyed by the same HealthComponent instance id as _exposeCast. Both dictionaries are
		/// written in IsFirstHitOfCast and pruned together.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<int, float> _exposeAt = new System.Collections.Generic.Dictionary<int, float>();
		/// <summary>
		/// Advanced once per qualifying blade start and compared with each victim's recorded id to
		/// detect a new cast.
		/// </summary>
		private static int _castId;
		private const float SameCastWindow = 6f;

		// 刀刃速度用的反射（SetForwardSpeed 是 void，没有 ref 参数，不能用前缀回写）----
		private static FieldInfo _speedField;
		private static MethodInfo _setForwardSpeed;

		// 风场段数用的反射----
		private static FieldInfo _fireFrequencyField;
		/// <summary>
		/// fireFrequency and resetInterval are scaled in opposite directions by the same
		/// attack-speed factor.
		/// </summary>
		private static FieldInfo _resetIntervalField;

		// 刀刃/风场判定放大用的反射（运行时缩放碰撞体，不改预制体，不影响其他角色）----
		private static FieldInfo _attackField;           // ProjectileOverlapAttack.attack（OverlapAttack）
		/// <summary>
		/// Paired index by index with _hitboxTransformsField; ScaleWindHitboxes walks only the
		/// shorter of the two arrays.
		/// </summary>
		private static FieldInfo _hitboxOriginalScalesField;
		private static FieldInfo _hitboxTransformsField;
		private static FieldInfo _projDamageTypeField;   // ProjectileDamage.damageType（DamageTypeCombo）
		private static FieldInfo _overlapDamageTypeField; // OverlapAttack.damageType（DamageTypeCombo）

		// 「暴露」控制用的反射：TakeDamageProcess 的 damageInfo 是 ref 参数，得把 combo.damageType 直接改掉
		private static FieldInfo _damageInfoTypeField;        // DamageInfo.damageType
		private static FieldInfo _comboDamageTypeField;       // DamageTypeCombo.damageType
		private static FieldInfo _healthDamageInfoField;      // HealthComponent.damageInfo

		private static bool _baselineLogged;

		/// <summary>
		/// Lookup failures are only logged, never thrown, so the mod loads even when members are
		/// missing and the affected features do nothing.
		/// </summary>
		public static void Init(ConfigFile cfg, ManualLogSource logger)
		{
			_log = logger;

			_speedMultiplier = cfg.Bind("SlicingWinds", "ProjectileSpeedMultiplier", 2f,
				"「裂片之风」刀刃射弹的飞行速度倍率。2 = 翻倍（原版 90），1 = 原版。");
			_scaleHitCount = cfg.Bind("SlicingWinds", "ScaleHitCountWithAttackSpeed", true,
				"「裂片之风」的伤害段数是否随攻击速度缩放：段数 = 原版 8 段 x 角色攻击速度倍率。\n" +
				"关掉则保持原版的固定 8 段。");
			_removeExpose = cfg.Bind("SlicingWinds", "RemoveExpose", true,
				"是否移除「裂片之风」原版的「暴露」效果（原版是最后一次打击才给敌人挂暴露）。\n" +
				"true = 清掉原版那次暴露（配合 ApplyExposeOnFirstHit 就变成首次命中暴露），false = 完全保留原版。");
			_exposeOnFirstHit = cfg.Bind("SlicingWinds", "ApplyExposeOnFirstHit", true,
				"「裂片之风」是否改为首次命中就给敌人挂「暴露」：每次施法对每个敌人只挂一次。\n" +
				"true = 第一下就暴露（与原版「最后一下才暴露」不同），false = 不额外施加。");
			_bladeRadiusMultiplier = cfg.Bind("SlicingWinds", "BladeRadiusMultiplier", 2f,
				"「裂片之风」刀刃本体飞行时的判定范围倍率（改的是 BoxCollider 尺寸）。\n" +
				"2 = 扩大 100%，1.5 = 扩大 50%，1 = 原版。");
			_windRadiusMultiplier = cfg.Bind("SlicingWinds", "WindRadiusMultiplier", 1.25f,
				"「裂片之风」风场的伤害判定范围倍率（改的是 ProjectileOverlapAttack 的 HitBox 缩放）。\n" +
				"1.25 = 扩大 25%，1.5 = 扩大 50%，1 = 原版。");

			_speedField = AccessTools.Field(typeof(ProjectileSimple), "desiredForwardSpeed");
			_setForwardSpeed = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");
			_fireFrequencyField = AccessTools.Field(typeof(ProjectileOverlapAttack), "fireFrequency");
			_resetIntervalField = AccessTools.Field(typeof(ProjectileOverlapAttack), "resetInterval");
			_attackField = AccessTools.Field(typeof(ProjectileOverlapAttack), "attack");
			_hitboxOriginalScalesField = AccessTools.Field(typeof(ProjectileOverlapAttack), "HitboxOriginalScales");
			_hitboxTransformsField = AccessTools.Field(typeof(ProjectileOverlapAttack), "HitboxTransforms");
			_projDamageTypeField = AccessTools.Field(typeof(ProjectileDamage), "damageType");
			_damageInfoTypeField = AccessTools.Field(typeof(DamageInfo), "damageType");
			_healthDamageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");
			// damageType 的字段类型是 DamageTypeCombo（一个 struct）。
			// ProjectileDamage / OverlapAttack 里各自有同名字段，所以移除「暴露」要同时处理多处。
			if (_damageInfoTypeField != null)
			{
				// Resolved from the declared type of DamageInfo.damageType, so the inner flags
				// field of the combo struct is found without naming that struct.
				_comboDamageTypeField = AccessTools.Field(_damageInfoTypeField.FieldType, "damageType");
			}
			if (_attackField != null)
			{
				_overlapDamageTypeField = AccessTools.Field(_attackField.FieldType, "damageType");
			}

			// Each hook checks its own references for null, so these errors describe exactly which
			// feature is inert.
			if (_speedField == null) Log(LogLevel.Error, "字段定位失败：ProjectileSimple.desiredForwardSpeed，速度调整不会生效。");
			if (_setForwardSpeed == null) Log(LogLevel.Error, "方法定位失败：ProjectileSimple.SetForwardSpeed，速度调整不会生效。");
			if (_fireFrequencyField == null || _resetIntervalField == null) Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.fireFrequency / resetInterval，段数调整不会生效。");
			if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null) Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.HitboxOriginalScales / HitboxTransforms，判定范围不会生效。");
			if (_comboDamageTypeField == null) Log(LogLevel.Error, "字段定位失败：DamageTypeCombo.damageType，移除「暴露」不会生效。");
		}

		public static string Summary()
		{
			float speed = _speedMultiplier == null ? 2f : _speedMultiplier.Value;
			string hits = _scaleHitCount == null || _scaleHitCount.Value ? "随攻速" : "固定";
			bool firstHit = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
			bool strip = _removeExpose == null || _removeExpose.Value;
			// firstHit takes precedence over strip. With the defaults the result reads ' [裂片之风:速度
			// x2 段数随攻速 判定 刀刃x2/风场x1.25 首击暴露]'.
			string exposePart = firstHit ? "首击暴露" : (strip ? "无暴露" : "原版暴露");
			float bladeR = _bladeRadiusMultiplier == null ? 2f : _bladeRadiusMultiplier.Value;
			float windR = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
			return " [裂片之风:速度 x" + speed.ToString("0.##") + " 段数" + hits + " 判定 刀刃x" + bladeR.ToString("0.##") + "/风场x" + windR.ToString("0.##") + " " + exposePart + "]";
		}

		/// <summary>
		/// Patches the Start methods shared by every projectile of these types, so the postfixes
		/// filter by name. Each hook is attached independently, so a missing target disables only
		/// its own feature.
		/// </summary>
		public static void Patch(Harmony harmony)
		{
			// 加速 + 放大刀刃：用后置补丁，放在原版逻辑算完之后再改
			MethodInfo bladeStart = AccessTools.Method(typeof(ProjectileSimple), "Start");
			if (bladeStart == null)
			{
				Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileSimple.Start。");
			}
			else
			{
				// The postfix is looked up by its name string, so renaming BladeStartPostfix
				// silently yields a null method.
				harmony.Patch(bladeStart,
					postfix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), "BladeStartPostfix")));
				Log(LogLevel.Info, "补丁已挂载：ProjectileSimple.Start <- BladeStartPostfix()（裂片之风刀刃提速 + 判定放大）");
			}

			// 段数 + 去暴露 + 风场判定放大：overlap attack 的 Start
			MethodInfo windStart = AccessTools.Method(typeof(ProjectileOverlapAttack), "Start");
			if (windStart == null)
			{
				Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileOverlapAttack.Start。");
			}
			else
			{
				harmony.Patch(windStart,
					postfix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), "WindStartPostfix")));
				Log(LogLevel.Info, "补丁已挂载：ProjectileOverlapAttack.Start <- WindStartPostfix()（裂片之风段数随攻速 + 去原版暴露 + 判定放大）");
			}

			// 暴露时机控制：在 HealthComponent.TakeDamageProcess 入口改 ref damageInfo 里的 damageType
			MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
			if (takeDamage == null)
			{
				Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 HealthComponent.TakeDamageProcess（暴露时机控制）。");
			}
			else
			{
				// The prefix receives damageInfo by ref, so an assignment to it reaches the
				// original TakeDamageProcess.
				harmony.Patch(takeDamage,
					prefix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), "ExposeControlPrefix")));
				Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- ExposeControlPrefix()（裂片之风首击暴露）");
			}
		}

		// ---- 刀刃射弹：Start 结束后，把飞行速度抬到原来的倍数 ----
		public static void BladeStartPostfix(ProjectileSimple __instance)
		{
			try
			{
				if (__instance == null) return;
				GameObject go = __instance.gameObject;
				if (go == null || !go.name.StartsWith(BladeName, StringComparison.Ordinal)) return;
				// 防止误伤其他带 ProjectileSimple 的弹体（敌人的子弹等）
				if (go.GetComponent<ProjectileExplosion>() == null) return;

				// Runs before the speed and collider work, so a new cast id opens for every
				// qualifying blade even when speed reflection failed.
				_castId++; // 刀刃在风之前发射，用它开启一次新的暴露窗口

				if (_speedField != null && _setForwardSpeed != null)
				{
					float curSpeed = Convert.ToSingle(_speedField.GetValue(__instance));
					// The first blade's speed becomes the shared baseline, and every later blade
					// is set to baseline times multiplier, e.g. 90 x 2 = 180, whatever its own
					// current value.
					if (_baseSpeed < 0f) _baseSpeed = curSpeed;

					float mult = _speedMultiplier == null ? 1f : _speedMultiplier.Value;
					// A zero or negative multiplier falls back to 1, which keeps the baseline
					// speed.
					if (mult <= 0f) mult = 1f;

					float newSpeed = _baseSpeed * mult;
					_speedField.SetValue(__instance, newSpeed);
					// The field and the method receive the same value, so the stored speed and the
					// applied speed agree.
					_setForwardSpeed.Invoke(__instance, new object[] { newSpeed });
				}

				// The collider is scaled even when the speed step was skipped.
				ScaleBladeCollider(go);
			}
			catch (Exception ex)
			{
				// The exception is swallowed so that it never propagates out of the patched Start.
				Log(LogLevel.Warning, "「裂片之风」刀刃处理异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		// 刀刃判定范围：直接改本体碰撞体尺寸，跟随刀刃一起飞；不改预制体，不影响其他角色。
		// 优先处理 BoxCollider，其次 SphereCollider。
		private static void ScaleBladeCollider(GameObject go)
		{
			float mult = _bladeRadiusMultiplier == null ? 2f : _bladeRadiusMultiplier.Value;
			if (mult <= 0f) mult = 1f;
			BoxCollider box = go.GetComponent<BoxCollider>();
			if (box != null)
			{
				// An x below zero marks the baseline as unset. The first blade's box size is
				// stored, and every blade gets baseline times multiplier, e.g. (1,1,1) x 2 =
				// (2,2,2), so the scaling never compounds.
				if (_baseColliderSize.x < 0f) _baseColliderSize = box.size;
				box.size = _baseColliderSize * mult;
				LogThrottled("「裂片之风」刀刃判定范围：原版 " + _baseColliderSize.ToString("0.##") + " → " + box.size.ToString("0.##") + "（x" + mult.ToString("0.##") + "）。");
				// A blade with both collider types has only its box scaled.
				return;
			}
			SphereCollider sphere = go.GetComponent<SphereCollider>();
			if (sphere != null)
			{
				// The sphere radius is stored in all three components of the same baseline the box
				// branch uses, so whichever collider type is seen first sets it.
				if (_baseColliderSize.x < 0f) _baseColliderSize = new Vector3(sphere.radius, sphere.radius, sphere.radius);
				sphere.radius = _baseColliderSize.x * mult;
			}
		}

		// ---- 风场：Start 结束后，按攻击速度重算段数；再去掉原版暴露 ----
		// 公式：段数 = 原版段数(8) x 角色攻击速度倍率。
		// fireFrequency 乘以攻速倍率，resetInterval 除以攻速倍率。
		public static void WindStartPostfix(ProjectileOverlapAttack __instance)
		{
			try
			{
				if (__instance == null) return;
				GameObject go = __instance.gameObject;
				if (go == null || !go.name.StartsWith(WindName, StringComparison.Ordinal)) return;

				// 1. 段数随攻速
				if (_fireFrequencyField != null && _resetIntervalField != null)
				{
					float curFreq = Convert.ToSingle(_fireFrequencyField.GetValue(__instance));
					float curReset = Convert.ToSingle(_resetIntervalField.GetValue(__instance));
					// The baselines come from the first wind seen and feed every later
					// calculation.
					if (_baseFireFrequency < 0f) _baseFireFrequency = curFreq;
					if (_baseResetInterval < 0f) _baseResetInterval = curReset;

					if (_scaleHitCount == null || _scaleHitCount.Value)
					{
						float atkSpeed = GetOwnerAttackSpeed(go);
						// For example, a base frequency of 8 with attack speed 1.5 gives 12, and a
						// reset of 0.125 becomes about 0.083.
						float newFreq = _baseFireFrequency * atkSpeed;
						// Attack speed is floored at 0.1, so this clamp applies whenever base
						// times speed falls below 0.5.
						if (newFreq < 0.5f) newFreq = 0.5f; // 防止攻速过低导致段数趋近 0/无限
						float newReset = _baseResetInterval / atkSpeed;
						// Attack speed is always at least 0.1, so this fallback fires only when
						// the base reset is zero or negative, e.g. a base reset of 0 with newFreq
						// 12 gives 1/12.
						if (newReset <= 0f) newReset = 1f / newFreq;

						_fireFrequencyField.SetValue(__instance, newFreq);
						_resetIntervalField.SetValue(__instance, newReset);
						LogThrottled("「裂片之风」段数随攻击速度生效：攻击速度 x" + atkSpeed.ToString("0.##") + "，原版 " + _baseFireFrequency.ToString("0.##") + " 段 → 本次 " + newFreq.ToString("0.##") + " 段（重置间隔 " + _baseResetInterval.ToString("0.###") + " → " + newReset.ToString("0.###") + "）。");
					}
				}

				// 2. 去掉原版「暴露」
				RemoveExposeFromWind(__instance);

				// 3. 风场判定范围
				ScaleWindHitboxes(__instance);

				// Logs once, after a wind has supplied the baselines.
				LogBaselineOnce();
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "「裂片之风」风场处理异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		// 风场原版的 damageType 含 ApplyMercExpose（暴露）；
		// 这里把 ProjectileDamage 和 OverlapAttack 两处的那一位都清掉。
		private static void RemoveExposeFromWind(ProjectileOverlapAttack instance)
		{
			// When this is off, the wind keeps its original expose bit, and the prefix still
			// decides per hit.
			if (_removeExpose == null || !_removeExpose.Value) return;

			ProjectileDamage projDamage = instance.GetComponent<ProjectileDamage>();
			if (projDamage != null && _projDamageTypeField != null)
			{
				object combo = _projDamageTypeField.GetValue(projDamage);
				// The field returns a boxed copy of the struct. ClearExposeFlag edits that box, so
				// it has to be written back.
				if (ClearExposeFlag(combo)) _projDamageTypeField.SetValue(projDamage, combo);
			}

			if (_attackField != null && _overlapDamageTypeField != null)
			{
				object attack = _attackField.GetValue(instance);
				if (attack != null)
				{
					object combo = _overlapDamageTypeField.GetValue(attack);
					// Written back only when a bit was actually cleared.
					if (ClearExposeFlag(combo)) _overlapDamageTypeField.SetValue(attack, combo);
				}
			}
		}

		// 风场判定放大：运行时把每个 HitBox 的缩放按原始 localScale（HitboxOriginalScales）乘倍率，不改预制体。
		private static void ScaleWindHitboxes(ProjectileOverlapAttack instance)
		{
			if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null) return;

			float mult = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
			if (mult <= 0f) mult = 1f;

			// The "as" casts give null on a type mismatch, which falls into the warning branch.
			Vector3[] scales = _hitboxOriginalScalesField.GetValue(instance) as Vector3[];
			Transform[] boxes = _hitboxTransformsField.GetValue(instance) as Transform[];
			if (scales == null || boxes == null)
			{
				Log(LogLevel.Warning, "「裂片之风」判定范围：HitboxOriginalScales / HitboxTransforms 取不到，跳过放大。");
				return;
			}

			int n = Mathf.Min(boxes.Length, scales.Length);
			for (int i = 0; i < n; i++)
			{
				Transform box = boxes[i];
				if (box == null) continue;
				// Scales from the stored originals, so a repeated call never compounds, e.g.
				// (2,2,2) x 1.25 = (2.5,2.5,2.5).
				box.localScale = scales[i] * mult;
			}
			LogThrottled("「裂片之风」风场判定范围：HitBox 数量 " + boxes.Length.ToString() + "，缩放 x" + mult.ToString("0.##") + "。");
		}

		// 清掉 ApplyMercExpose 位。
		private static bool ClearExposeFlag(object combo)
		{
			// Returns false, meaning no write-back, for a null combo, an unresolved field, or a
			// value that Convert.ToUInt32 rejects, such as one that overflows uint.
			if (combo == null || _comboDamageTypeField == null) return false;
			uint flags;
			try { flags = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo)); }
			catch (Exception) { return false; }
			if ((flags & ApplyMercExposeFlag) == 0) return false;
			// Enum.ToObject rebuilds the value as the field's own enum type, so it can be stored
			// by SetValue. For example, flags of mask|1 become 1.
			_comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, flags & ~ApplyMercExposeFlag));
			return true;
		}

		// 把 ApplyMercExpose 位加回去（自己写位掩码）。
		private static bool SetExposeFlag(object combo)
		{
			if (combo == null || _comboDamageTypeField == null) return false;
			uint flags;
			try { flags = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo)); }
			catch (Exception) { return false; }
			// When the bit is already set, nothing is written.
			if ((flags & ApplyMercExposeFlag) != 0) return false;
			_comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, flags | ApplyMercExposeFlag));
			return true;
		}

		// ---- 「暴露」控制：每次施法对每个目标只让第一段带上暴露 ----
		public static void ExposeControlPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
		{
			try
			{
				// strip defaults to on and firstHit to off while the config is unbound. With both
				// off, every hit passes through unchanged.
				bool strip = _removeExpose == null || _removeExpose.Value;
				bool firstHit = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
				if (!strip && !firstHit) return;

				GameObject inflictor = damageInfo.inflictor;
				if (inflictor == null) return;
				string inflictorName = inflictor.name;
				// Only damage whose inflictor is a blade or wind object is touched.
				if (!(inflictorName.StartsWith(BladeName, StringComparison.Ordinal) || inflictorName.StartsWith(WindName, StringComparison.Ordinal))) return;
				if (_damageInfoTypeField == null || _comboDamageTypeField == null) return;

				// Called for every matching hit, even when firstHit is off, so the per-victim
				// records stay current.
				bool first = IsFirstHitOfCast(__instance);
				// Only a first hit with firstHit on gets the bit set. Every other matching hit has
				// it cleared, including when strip is off but firstHit is on.
				bool wantsExpose = firstHit && first;

				// Boxing lets reflection edit the value, and the reassignment through ref carries
				// the result out, whether DamageInfo is a class or a struct.
				object di = damageInfo;
				object combo = _damageInfoTypeField.GetValue(di);
				bool changed = wantsExpose ? SetExposeFlag(combo) : ClearExposeFlag(combo);
				if (changed) { _damageInfoTypeField.SetValue(di, combo); damageInfo = (DamageInfo)di; }

				// HealthComponent.damageInfo 里的 combo 也一并改掉。
				if (_healthDamageInfoField != null && __instance != null)
				{
					object hdi = _healthDamageInfoField.GetValue(__instance);
					object hdiCombo = _damageInfoTypeField.GetValue(hdi);
					if (wantsExpose ? SetExposeFlag(hdiCombo) : ClearExposeFlag(hdiCombo))
					{
						_damageInfoTypeField.SetValue(hdi, hdiCombo);
						// The edited copy is stored back on the component so both damage records
						// agree.
						_healthDamageInfoField.SetValue(__instance, hdi);
					}
				}

				// Each of these two messages is logged at most once per session.
				if (wantsExpose && !_exposeAppliedLogged)
				{
					_exposeAppliedLogged = true;
					Log(LogLevel.Info, "「裂片之风」首击暴露已生效：本次伤害来自 " + inflictorName + "，已给目标加上「暴露」（ApplyMercExpose）。本次施法序号 " + _castId.ToString() + "。");
				}
				else if (!wantsExpose && !first && !_exposeClearedLogged)
				{
					_exposeClearedLogged = true;
					Log(LogLevel.Info, "「裂片之风」后续伤害段已清掉「暴露」标志位（本次施法只暴露一次）。");
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Warning, "「裂片之风」暴露控制异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
			}
		}

		// 当前伤害是不是某次「裂片之风」施放对该目标的**第一下**。
		// 判定方式：同一目标上记录的施法序号与当前不同，或距上次记录超过 6 秒。
		private static bool IsFirstHitOfCast(HealthComponent victim)
		{
			// A null victim counts as a later hit, so its expose bit is cleared.
			if (victim == null) return false;
			int key = victim.GetInstanceID();
			float now = Time.time;

			int castKnown; bool sameCast = _exposeCast.TryGetValue(key, out castKnown);
			// A missing timestamp becomes -999, so it always counts as expired.
			float last; float lastAt = _exposeAt.TryGetValue(key, out last) ? last : -999f;
			// For example, a victim recorded with cast 5 at t=10 and hit at t=12 under cast 5 is
			// not first. Under cast 6 it is first, and at t=17 it is first because 7 > 6.
			bool first = !sameCast || castKnown != _castId || (now - lastAt) > SameCastWindow;
			// The timestamp is refreshed only on a first hit, so the window is measured from that
			// first hit.
			if (first) { _exposeCast[key] = _castId; _exposeAt[key] = now; PruneExposeRecords(); }
			return first;
		}

		private static void PruneExposeRecords()
		{
			// 条目达到 64 个时，清掉不属于当前施法序号的记录。
			if (_exposeCast.Count < 64) return;
			// Keys are collected first, because removing from a Dictionary while enumerating it
			// throws.
			System.Collections.Generic.List<int> dead = new System.Collections.Generic.List<int>();
			foreach (System.Collections.Generic.KeyValuePair<int, int> kv in _exposeCast)
			{
				// Entries for the current cast id survive, so if 64 or more all belong to it,
				// nothing is removed.
				if (kv.Value != _castId) dead.Add(kv.Key);
			}
			for (int i = 0; i < dead.Count; i++) { _exposeCast.Remove(dead[i]); _exposeAt.Remove(dead[i]); }
		}

		// 飞行物所有者的攻速倍率。
		private static float GetOwnerAttackSpeed(GameObject projectile)
		{
			// A missing controller, owner or body yields 1, which leaves the hit count unscaled.
			ProjectileController ctrl = projectile.GetComponent<ProjectileController>();
			if (ctrl == null || ctrl.owner == null) return 1f;
			CharacterBody body = ctrl.owner.GetComponent<CharacterBody>();
			if (body == null) return 1f;
			float v = body.attackSpeed;
			if (v < 0.1f) v = 0.1f;
			return v;
		}

		private static void LogBaselineOnce()
		{
			if (_baselineLogged) return;
			if (_baseFireFrequency < 0f) return;
			_baselineLogged = true;
			// The blade speed part is omitted until a blade has been seen.
			Log(LogLevel.Info, "「裂片之风」原版数值已记录：风场段数 " + _baseFireFrequency.ToString("0.##") + " 段/秒（重置间隔 " + _baseResetInterval.ToString("0.###") + "）" + (_baseSpeed < 0f ? "" : "，刀刃速度 " + _baseSpeed.ToString("0.##")) + "。");
		}

		// bool 状态标记：一直刷会把日志塞满；这里只打印一次
		private static bool _exposeClearedLogged;
		private static bool _exposeAppliedLogged;

		/// <summary>
		/// A negative value means no baseline has been captured yet.
		/// </summary>
		private static float _baseSpeed = -1f;
		private static float _baseFireFrequency = -1f;
		private static float _baseResetInterval = -1f;

		/// <summary>
		/// The same mask is used by ClearExposeFlag and SetExposeFlag against the flags after
		/// conversion to uint.
		/// </summary>
		private const uint ApplyMercExposeFlag = 8388608u; // 1<<23，ApplyMercExpose

		private static Vector3 _baseColliderSize = new Vector3(-1f, -1f, -1f);
		// 日志节流：避免每段伤害都刷日志
		private static float _lastLogAt = -999f;

		/// <summary>
		/// A single throttle is shared by all callers, and calls inside the window are dropped, not
		/// queued. For example, after a log at t=10, a call at t=12 is lost and one at t=13.1
		/// prints.
		/// </summary>
		private static void LogThrottled(string message)
		{
			const float throttle = 3f;
			if (Time.time - _lastLogAt < throttle) return;
			_lastLogAt = Time.time;
			Log(LogLevel.Info, message);
		}

		private static void Log(LogLevel level, string message)
		{
			// Nothing is logged before Init sets _log.
			if (_log != null) _log.Log(level, "[SelbeRio] " + message);
		}
	}
}
