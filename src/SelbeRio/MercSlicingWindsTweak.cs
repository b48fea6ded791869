/*
 * Adjusts one skill's projectiles at runtime through Harmony patches and reflection on game
 * fields. Init binds the config entries and resolves the reflected members. Patch then hooks three
 * places: blade Start (speed, collider size and the cast counter), overlap-attack Start (hit rate
 * scaled by the owner's attack speed, the expose bit stripped, hitboxes enlarged), and two
 * prefixes on HealthComponent.TakeDamageProcess (expose timing and slow on hit). The blade postfix
 * bumps a shared cast id, and the damage prefix reads it to decide first hits. Captured base
 * values and log-once flags are static and live for the whole process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SelbeRio
{
    // 「裂片之风」技能专属调整（通过反射读写字段）：
    //   1) 刀刃射弹（EvisProjectile）飞行速度按倍率放大（默认 x2）；
    //   2) 「裂片之风」伤害段数随攻击速度缩放：段数 = 原版段数 x 角色攻击速度倍率，
    //      重置间隔同比缩小。
    //   3) 「暴露」效果控制：
    //      「移除暴露」把原版那次暴露清掉；
    //      「首次命中暴露」改为每次施法对每个目标只在第一次命中时挂暴露，其余命中清除暴露位。
    //   4) 判定范围单独放大（见 BladeStartPostfix / WindStartPostfix）：
    //      刀刃放大 BoxCollider（或 SphereCollider），风场按 ProjectileOverlapAttack.HitboxOriginalScales /
    //      HitboxTransforms 倍率放大。两个倍率互相独立。
    //   5) 命中减速（见 SlowOnHitPrefix）：「裂片之风」刀刃 / 风场造成伤害后，若目标（不在排除名单、
    //      非大体型）速度超过 5 m/s，就钳到 5 m/s（保留速度方向、只截断速度大小）。
    public static class MercSlicingWindsTweak
    {
        private const string BladeName = "EvisProjectile";        // 「裂片之风」刀刃（prefab 名前缀）
        private const string WindName = "EvisOverlapProjectile";  // 「裂片之风」风场（prefab 名前缀）
        /// <summary>
        /// Matched with a bitwise AND against the uint value of the combo's damageType field, so
        /// only this one bit is read or changed and every other flag survives.
        /// </summary>
        private const uint ApplyMercExposeFlag = 8388608; // 0x0080_0000 ApplyMercExpose
        private const float SlowSpeedThreshold = 5.0f;    // 命中减速阈值：目标速度超过 5 m/s 才钳到 5 m/s（保留速度方向、只截速度大小）

        /// <summary>
        /// Each config getter falls back to a hard-coded default when its entry is null, so the
        /// patches still behave sensibly if Init has not run.
        /// </summary>
        private static ConfigEntry<float> _speedMultiplier;
        private static ConfigEntry<bool> _scaleHitCount;
        private static ConfigEntry<bool> _removeExpose;
        private static ConfigEntry<bool> _exposeOnFirstHit;
        private static ConfigEntry<float> _bladeRadiusMultiplier;
        private static ConfigEntry<float> _windRadiusMultiplier;
        private static ManualLogSource _log;

        // 施法循环 id：刀刃一次 Start = 一次施法。BladeStartPostfix 自增它作为「新施法」
        // 的记号 —— HealthComponent.TakeDamageProcess 上据此判定「本段伤害是不是这次施法的第一段」。
        private static int _castId;
        /// <summary>
        /// In seconds of Time.time. Example: a target first hit at t=10 is not a first hit again at
        /// t=15 within the same cast, but is again at t=16.1.
        /// </summary>
        private const float SameCastWindow = 6.0f; // 同一目标两次命中间隔超过此秒数，视为新一轮的首次命中

        // ---------------- 反射字段 / 方法 ----------------
        private static FieldInfo _speedField;              // ProjectileSimple.desiredForwardSpeed
        private static MethodInfo _setForwardSpeed;        // ProjectileSimple.SetForwardSpeed
        private static FieldInfo _fireFrequencyField;      // ProjectileOverlapAttack.fireFrequency（段数）
        private static FieldInfo _resetIntervalField;      // ProjectileOverlapAttack.resetInterval
        private static FieldInfo _attackField;             // ProjectileOverlapAttack.attack
        private static FieldInfo _hitboxOriginalScalesField;
        private static FieldInfo _hitboxTransformsField;
        private static FieldInfo _projDamageTypeField;     // ProjectileDamage.damageType
        private static FieldInfo _overlapDamageTypeField;  // OverlapAttack.damageType
        private static FieldInfo _damageInfoTypeField;     // DamageInfo.damageType（伤害事件里真正生效的那一个）
        private static FieldInfo _comboDamageTypeField;    // DamageTypeCombo.damageType（"ApplyMercExpose" 位所在的字段）
        private static FieldInfo _healthDamageInfoField;   // HealthComponent.damageInfo

        /// <summary>
        /// Base values start negative as a "not captured yet" marker. The first matching instance
        /// fills them, and later instances compute from them instead of from their own current
        /// values, so multipliers never compound.
        /// </summary>
        private static float _baseSpeed = -1f;
        private static float _baseFireFrequency = -1f;
        private static float _baseResetInterval = -1f;
        /// <summary>
        /// Only the x component is tested as the marker. A sphere radius is stored in all three
        /// components so the same field serves both collider kinds.
        /// </summary>
        private static Vector3 _baseColliderSize = new Vector3(-1, -1, -1);
        private static bool _baselineLogged;
        private static bool _exposeClearedLogged;
        private static bool _exposeAppliedLogged;
        private static bool _slowLogged; // 命中减速只在首次成功触发时记一次日志
        // 「首次命中暴露」：记录目标（target instanceID → castId）和该目标最近一次被判为首次命中的时间。
        // 按「(目标, 本次施法循环)」只暴露一次。castId 由 BladeStartPostfix 自增得到。
        private static readonly Dictionary<int, int> _exposeCast = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> _exposeAt = new Dictionary<int, float>();

        /// <summary>
        /// Must run before any patched method fires for the reflected fields to be available. Every
        /// field lookup may yield null; each feature checks its own fields later and silently does
        /// nothing, while the errors below report which ones failed.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _speedMultiplier = cfg.Bind("SlicingWinds", "ProjectileSpeedMultiplier", 2.0f,
                "「裂片之风」刀刃射弹的飞行速度倍率。2 = 翻倍（原版 90），1 = 原版。");
            _scaleHitCount = cfg.Bind("SlicingWinds", "ScaleHitCountWithAttackSpeed", true,
                "「裂片之风」的伤害段数是否随攻击速度缩放：段数 = 原版 8 段 x 角色攻击速度倍率。\n"
                + "关掉则保持原版的固定 8 段。");
            _removeExpose = cfg.Bind("SlicingWinds", "RemoveExpose", false,
                "是否移除「裂片之风」原版的「暴露」效果（原版是最后一次打击才给敌人挂暴露）。\n"
                + "默认 false = 完全保留原版时机；true = 清掉原版那次暴露（配合 ApplyExposeOnFirstHit 变首击暴露）。");
            _exposeOnFirstHit = cfg.Bind("SlicingWinds", "ApplyExposeOnFirstHit", false,
                "「裂片之风」是否改为首次命中就给敌人挂「暴露」：每次施法对每个敌人只挂一次。\n"
                + "默认 false = 保持原版时机；true = 第一下就暴露（需同时开启 RemoveExpose）。");
            _bladeRadiusMultiplier = cfg.Bind("SlicingWinds", "BladeRadiusMultiplier", 2.0f,
                "「裂片之风」刀刃本体飞行时的判定范围倍率（改的是 BoxCollider 尺寸）。\n"
                + "2 = 扩大 100%，1.5 = 扩大 50%，1 = 原版。");
            _windRadiusMultiplier = cfg.Bind("SlicingWinds", "WindRadiusMultiplier", 1.25f,
                "「裂片之风」风场的伤害判定范围倍率（改的是 ProjectileOverlapAttack 的 HitBox 缩放）。\n"
                + "1.25 = 扩大 25%，1.5 = 扩大 50%，1 = 原版。");

            // Each AccessTools lookup returns null instead of throwing when the member is absent,
            // which is why they are all checked afterwards.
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
            if (_damageInfoTypeField != null)
            {
                // The combo field is looked up on whatever type DamageInfo.damageType actually
                // has, so the expose bit helpers depend on this earlier lookup having succeeded.
                _comboDamageTypeField = AccessTools.Field(_damageInfoTypeField.FieldType, "damageType"); // 按 DamageInfo.damageType 的实际字段类型取
            }
            if (_attackField != null)
            {
                // Resolved on the runtime type of the attack field, so overlap damage type
                // stripping is skipped when the attack field is not found.
                _overlapDamageTypeField = AccessTools.Field(_attackField.FieldType, "damageType");
            }
            if (_speedField == null) Log(LogLevel.Error, "字段定位失败：ProjectileSimple.desiredForwardSpeed，速度调整不会生效。");
            if (_setForwardSpeed == null) Log(LogLevel.Error, "方法定位失败：ProjectileSimple.SetForwardSpeed，速度调整不会生效。");
            if (_fireFrequencyField == null || _resetIntervalField == null)
                Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.fireFrequency / resetInterval，段数调整不会生效。");
            if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null)
                Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.HitboxOriginalScales / HitboxTransforms，判定范围不会生效。");
            if (_comboDamageTypeField == null)
                Log(LogLevel.Error, "字段定位失败：DamageTypeCombo.damageType，移除「暴露」不会生效。");
        }

        /// <summary>
        /// Builds a one-line status string from current config values, using the same defaults as
        /// the patches when an entry is unbound.
        /// </summary>
        public static string Summary()
        {
            float speed = _speedMultiplier == null ? 2.0f : _speedMultiplier.Value;
            string count = _scaleHitCount == null || _scaleHitCount.Value ? "随攻速" : "固定";
            bool first = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
            bool remove = _removeExpose != null && _removeExpose.Value;
            // First-hit expose takes precedence in the label even if RemoveExpose is off, while
            // the prefix itself still only sets the bit when ApplyExposeOnFirstHit is on.
            string expose = first ? "首击暴露" : remove ? "无暴露" : "原版暴露";
            float bladeRadius = _bladeRadiusMultiplier == null ? 2.0f : _bladeRadiusMultiplier.Value;
            float windRadius = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
            return " [裂片之风:速度 x" + speed.ToString("0.##") + " 段数" + count + " 判定 刀刃x" + bladeRadius.ToString("0.##")
                + "/风场x" + windRadius.ToString("0.##") + " " + expose + " 命中高速敌人减速至5m/s(大体型无效)]";
        }

        /// <summary>
        /// Each target is patched independently, so a missing method disables only its own feature.
        /// The early return below skips both damage prefixes together, because they share the same
        /// target method.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            MethodInfo bladeStart = AccessTools.Method(typeof(ProjectileSimple), "Start");
            if (bladeStart == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileSimple.Start。");
            }
            else
            {
                harmony.Patch(bladeStart, postfix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), nameof(BladeStartPostfix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileSimple.Start <- BladeStartPostfix()（裂片之风刀刃提速 + 判定放大）");
            }

            MethodInfo windStart = AccessTools.Method(typeof(ProjectileOverlapAttack), "Start");
            if (windStart == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileOverlapAttack.Start。");
            }
            else
            {
                harmony.Patch(windStart, postfix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), nameof(WindStartPostfix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileOverlapAttack.Start <- WindStartPostfix()（裂片之风段数随攻速 + 去原版暴露 + 判定放大）");
            }

            // 暴露时机控制与命中减速：刀刃和风场的伤害都经过 HealthComponent.TakeDamageProcess，
            // 在这里按 inflictor 名筛出「裂片之风」的伤害，清除或置上「暴露」位，并对目标减速。
            MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (takeDamage == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 HealthComponent.TakeDamageProcess（暴露时机控制）。");
                return;
            }
            // Both prefixes are attached to the same method and each filters on the inflictor name
            // itself, so neither depends on the other having run.
            harmony.Patch(takeDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), nameof(ExposeControlPrefix))));
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- ExposeControlPrefix()（裂片之风首击暴露）");
            harmony.Patch(takeDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(MercSlicingWindsTweak), nameof(SlowOnHitPrefix))));
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- SlowOnHitPrefix()（裂片之风命中减速至 5m/s，大体型无效）");
        }

        public static void BladeStartPostfix(ProjectileSimple __instance)
        {
            try
            {
                if (__instance == null) return;
                GameObject go = __instance.gameObject;
                if (go == null || !go.name.StartsWith(BladeName, StringComparison.Ordinal)) return; // 只动「裂片之风」刀刃
                // Blades that match the name but lack this component are left untouched and do not
                // advance the cast counter.
                if (go.GetComponent<ProjectileExplosion>() == null) return;     // 只处理带 ProjectileExplosion 的刀刃

                _castId++; // 「新施法开始」记号：TakeDamageProcess 里据此判定「是不是本次施法的第一段」。

                if (_speedField != null && _setForwardSpeed != null)
                {
                    // Convert.ToSingle accepts the boxed field value whatever its numeric type; a
                    // failure here is caught by the outer handler and logged as a warning.
                    float curSpeed = Convert.ToSingle(_speedField.GetValue(__instance));
                    if (_baseSpeed < 0) _baseSpeed = curSpeed;
                    float mul = _speedMultiplier == null ? 1.0f : _speedMultiplier.Value;
                    // A zero or negative multiplier is treated as 1, keeping the vanilla speed.
                    // Example: base 90 with multiplier 2 gives 180.
                    if (mul <= 0) mul = 1.0f;
                    float newSpeed = _baseSpeed * mul;
                    _speedField.SetValue(__instance, newSpeed);
                    // The field is written and SetForwardSpeed is also called, so the change is
                    // carried both by the stored value and by whatever that method does with it.
                    _setForwardSpeed.Invoke(__instance, new object[] { newSpeed });
                }

                ScaleBladeCollider(go);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「裂片之风」刀刃处理异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 刀刃「本体飞行」时的判定范围：以首次记录的原版尺寸乘倍率覆盖 BoxCollider（无则 SphereCollider）。
        private static void ScaleBladeCollider(GameObject go)
        {
            // Same guard as the speed: multiplier 0 or below becomes 1. Example: a box of size (1,
            // 1, 2) with multiplier 2 becomes (2, 2, 4).
            float mul = _bladeRadiusMultiplier == null ? 2.0f : _bladeRadiusMultiplier.Value;
            if (mul <= 0) mul = 1.0f;
            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box != null)
            {
                if (_baseColliderSize.x < 0) _baseColliderSize = box.size;
                // Assigned from the captured base, not from box.size, so a blade whose collider
                // already differs is still reset to base times multiplier.
                box.size = _baseColliderSize * mul;
                LogThrottled("「裂片之风」刀刃判定范围：原版 " + _baseColliderSize.ToString("0.##") + " → " + box.size.ToString("0.##") + "（x" + mul.ToString("0.##") + "）。");
            }
            else
            {
                SphereCollider sph = go.GetComponent<SphereCollider>();
                if (sph != null)
                {
                    // A sphere has only a radius, so x alone carries the base value and the radius
                    // scales linearly with the multiplier.
                    if (_baseColliderSize.x < 0) _baseColliderSize = new Vector3(sph.radius, sph.radius, sph.radius);
                    sph.radius = _baseColliderSize.x * mul;
                }
            }
        }

        /// <summary>
        /// Runs after every overlap-attack Start but acts only on matching names. Its steps are
        /// independent: hit rate scaling, expose removal, hitbox scaling, then a one-time baseline
        /// log.
        /// </summary>
        public static void WindStartPostfix(ProjectileOverlapAttack __instance)
        {
            try
            {
                if (__instance == null) return;
                GameObject go = __instance.gameObject;
                if (go == null || !go.name.StartsWith(WindName, StringComparison.Ordinal)) return; // 只动「裂片之风」风场

                // 段数随攻击速度缩放
                if (_fireFrequencyField != null && _resetIntervalField != null)
                {
                    float curFreq = Convert.ToSingle(_fireFrequencyField.GetValue(__instance));
                    float curInt = Convert.ToSingle(_resetIntervalField.GetValue(__instance));
                    // Captured from the first wind only. Later winds always start from these
                    // values, so toggling the config between casts never stacks.
                    if (_baseFireFrequency < 0) _baseFireFrequency = curFreq;
                    if (_baseResetInterval < 0) _baseResetInterval = curInt;

                    // The scaling defaults to on when the entry is missing. When it is off the
                    // fields keep whatever the instance already had.
                    if (_scaleHitCount == null || _scaleHitCount.Value)
                    {
                        // Attack speed is floored at 0.1, so the division below never divides by
                        // zero.
                        float attackSpeed = GetOwnerAttackSpeed(go);
                        float newFreq = _baseFireFrequency * attackSpeed;
                        // Example: base frequency 8 at attack speed 1.5 gives 12. At the 0.1
                        // attack speed floor it would be 0.8, and the 0.5 floor applies below 5
                        // base times 0.1.
                        if (newFreq < 0.5f) newFreq = 0.5f;
                        // The reset interval shrinks by the same factor. Example: base 0.2 at
                        // attack speed 2 gives 0.1.
                        float newInt = _baseResetInterval / attackSpeed;
                        // Only reached when the base interval was 0 or less; the interval then
                        // falls back to one period of the new frequency, e.g. 1/12 for 12.
                        if (newInt <= 0f) newInt = 1f / newFreq;
                        _fireFrequencyField.SetValue(__instance, newFreq);
                        _resetIntervalField.SetValue(__instance, newInt);
                        LogThrottled("「裂片之风」段数随攻击速度生效：攻击速度 x" + attackSpeed.ToString("0.##")
                            + "，原版 " + _baseFireFrequency.ToString("0.##") + " 段 → 本次 " + newFreq.ToString("0.##") + " 段（重置间隔 "
                            + _baseResetInterval.ToString("0.###") + " → " + newInt.ToString("0.###") + "）。");
                    }
                }

                // Expose stripping and hitbox scaling run even when hit count scaling is disabled
                // or its fields are missing.
                RemoveExposeFromWind(__instance);
                ScaleWindHitboxes(__instance);
                LogBaselineOnce();
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「裂片之风」风场处理异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 去掉原版「暴露」：清除风场 ProjectileDamage.damageType 和 OverlapAttack.damageType 上的暴露位并写回。
        private static void RemoveExposeFromWind(ProjectileOverlapAttack instance)
        {
            // This strips the bit from the projectile itself; the damage prefix separately clears
            // or sets it per hit.
            if (_removeExpose == null || !_removeExpose.Value) return;

            ProjectileDamage pd = instance.GetComponent<ProjectileDamage>();
            if (pd != null && _projDamageTypeField != null)
            {
                object combo = _projDamageTypeField.GetValue(pd);
                // Because GetValue hands back a separate object, the edited value has to be
                // written back with SetValue; the write happens only when the bit was actually
                // present.
                if (ClearExposeFlag(combo))
                {
                    // ProjectileDamage is a component (a reference), so setting the field on pd
                    // changes the live projectile directly.
                    _projDamageTypeField.SetValue(pd, combo);
                }
            }

            if (_attackField != null && _overlapDamageTypeField != null)
            {
                object attack = _attackField.GetValue(instance);
                if (attack != null)
                {
                    object combo = _overlapDamageTypeField.GetValue(attack);
                    if (ClearExposeFlag(combo))
                    {
                        // The attack object is changed in place through its reference, so it is
                        // not reassigned back onto the instance.
                        _overlapDamageTypeField.SetValue(attack, combo);
                    }
                }
            }
        }

        // 判定范围单独放大：HitboxTransforms 的每个 HitBox 用 HitboxOriginalScales 里的原版尺寸乘倍率覆盖，
        // 而不是在当前缩放上叠乘。
        private static void ScaleWindHitboxes(ProjectileOverlapAttack instance)
        {
            if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null) return;
            float mul = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
            if (mul <= 0) mul = 1.0f;

            // The "as" casts yield null rather than throwing if the stored value is another type,
            // which leads to the warning path.
            Vector3[] orig = _hitboxOriginalScalesField.GetValue(instance) as Vector3[];
            Transform[] hitBoxes = _hitboxTransformsField.GetValue(instance) as Transform[];
            if (orig == null || hitBoxes == null)
            {
                Log(LogLevel.Warning, "「裂片之风」判定范围：HitboxOriginalScales / HitboxTransforms 取不到，跳过放大。");
                return;
            }
            // Walks only the shorter of the two arrays, so mismatched lengths never index past
            // either one.
            for (int i = 0; i < hitBoxes.Length && i < orig.Length; i++)
            {
                if (hitBoxes[i] == null) continue;
                // Scale comes from the recorded original, so repeated Starts give the same size.
                // Example: an original of (4, 4, 4) with multiplier 1.25 becomes (5, 5, 5).
                hitBoxes[i].localScale = orig[i] * mul;
            }
            LogThrottled("「裂片之风」风场判定范围：HitBox 数量 " + hitBoxes.Length + "，缩放 x" + mul.ToString("0.##") + "。");
        }

        // HealthComponent.TakeDamageProcess 的 prefix：对「裂片之风」刀刃 / 风场产生的伤害做处理。
        //   - 首次命中暴露开启且本次是该目标在本次施法中的首次命中：置上 0x0080_0000 位；
        //   - 其余情况：清掉 0x0080_0000 位。
        // 同时改写 damageInfo 和目标 HealthComponent.damageInfo 字段上的标志。
        public static void ExposeControlPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                // With RemoveExpose on alone, every hit from this skill has the bit cleared. With
                // ApplyExposeOnFirstHit on, the first hit per target and cast gets it set and
                // later hits get it cleared.
                bool remove = _removeExpose != null && _removeExpose.Value;
                bool firstHit = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
                // When both options are off, the damage passes through unchanged, keeping vanilla
                // expose timing.
                if (!remove && !firstHit) return;

                GameObject inflictor = damageInfo.inflictor;
                if (inflictor == null) return;
                string iname = inflictor.name;
                // The prefixes match by name prefix, so cloned instances whose names extend the
                // prefab name still match.
                if (!iname.StartsWith(BladeName, StringComparison.Ordinal) && !iname.StartsWith(WindName, StringComparison.Ordinal)) return;

                // The first-hit bookkeeping below is skipped when the fields are missing, so no
                // records are written in that case.
                if (_damageInfoTypeField == null || _comboDamageTypeField == null) return;

                // 首次命中判定：(目标, 本次施法循环) 第一次命中才算「暴露」
                bool isFirstHit = IsFirstHitOfCast(__instance);
                // isFirstHit is computed even when only removal is on, so the per-target records
                // are updated in both modes.
                bool wantExpose = firstHit && isFirstHit;

                object info = damageInfo;
                object infoCombo = _damageInfoTypeField.GetValue(info);
                // Setting the bit returns false when it is already present, and clearing returns
                // false when it is absent, so a write happens only on a real change.
                bool changedInfo = wantExpose ? SetExposeFlag(infoCombo) : ClearExposeFlag(infoCombo);
                if (changedInfo)
                {
                    _damageInfoTypeField.SetValue(info, infoCombo);
                    // Assigning back through the ref parameter passes the edited value on to the
                    // original method.
                    damageInfo = (DamageInfo)info;
                }

                // 同步目标身上的 HealthComponent.damageInfo
                if (_healthDamageInfoField != null && __instance != null)
                {
                    // The same bit decision is mirrored onto the component's own damageInfo field,
                    // with the same change-only write.
                    object hcInfo = _healthDamageInfoField.GetValue(__instance);
                    object hcCombo = _damageInfoTypeField.GetValue(hcInfo);
                    bool changedHc = wantExpose ? SetExposeFlag(hcCombo) : ClearExposeFlag(hcCombo);
                    if (changedHc)
                    {
                        _damageInfoTypeField.SetValue(hcInfo, hcCombo);
                        _healthDamageInfoField.SetValue(__instance, hcInfo);
                    }
                }

                // Each log-once flag is latched for the whole process, so only the first
                // qualifying event of each kind is reported.
                if (wantExpose && !_exposeAppliedLogged)
                {
                    _exposeAppliedLogged = true;
                    Log(LogLevel.Info, "「裂片之风」首击暴露已生效：本次伤害来自 " + iname + "，已给目标加上「暴露」（ApplyMercExpose）。本次施法序号 " + _castId + "。");
                }
                else if (!wantExpose && !isFirstHit && !_exposeClearedLogged)
                {
                    _exposeClearedLogged = true; // 只记一次，避免刷屏
                    Log(LogLevel.Info, "「裂片之风」后续伤害段已清掉「暴露」标志位（本次施法只暴露一次）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「裂片之风」暴露控制异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 命中减速：只处理 inflictor 名以「裂片之风」刀刃（BladeName）或风场（WindName）开头的伤害。
        public static void SlowOnHitPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                // Runs for every hit from this skill regardless of the expose settings; it has no
                // config switch of its own.
                GameObject inflictor = damageInfo.inflictor;
                if (inflictor == null) return;
                string iname = inflictor.name;
                if (!iname.StartsWith(BladeName, StringComparison.Ordinal) && !iname.StartsWith(WindName, StringComparison.Ordinal)) return;

                // Dead targets and components without a body are skipped before any velocity is
                // read.
                CharacterBody body = __instance != null ? __instance.body : null;
                if (body == null || !__instance.alive) return;
                // 排除名单里的角色直接返回，不动它们。
                if (RallaTra.Shared.ExcludedPullBodies.IsExcluded(body)) return;
                // The enum is compared by its integer value, so only the two lowest hull classes
                // are ever slowed.
                if ((int)body.hullClassification > 1) return; // 0=Small 1=Medium；更大的体型不动

                // 速度：优先 motor.velocity，否则 rigidbody.velocity
                Vector3 velocity = Vector3.zero;
                // When a motor exists its velocity is used even if a rigidbody is also present.
                // Bodies with neither leave the method without changes.
                CharacterMotor motor = body.characterMotor;
                Rigidbody rb = body.rigidbody;
                if (motor != null) velocity = motor.velocity;
                else if (rb != null) velocity = rb.velocity;
                else return;

                // Magnitude covers all three axes, so vertical speed such as falling also counts
                // toward the threshold.
                float speed = velocity.magnitude;
                if (speed <= SlowSpeedThreshold) return;

                // 保留速度方向，把大小钳到阈值（本来就慢于阈值的那些不动）。
                Vector3 clamped = velocity.normalized * SlowSpeedThreshold;
                // The clamped value goes back to the same source it was read from.
                if (motor != null) motor.velocity = clamped;
                else if (rb != null) rb.velocity = clamped;

                if (!_slowLogged)
                {
                    _slowLogged = true;
                    Log(LogLevel.Info, "「裂片之风」命中减速已生效：来自 " + iname + "，目标速度 " + speed.ToString("0.#")
                        + " → " + SlowSpeedThreshold.ToString("0.#") + " m/s（大体型不减速）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「裂片之风」命中减速异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 判定「这次『裂片之风』伤害是不是该目标在本次施法中的首次命中」：
        //   目标没有记录、记录的 castId 不是当前施法，或距上次记录已超过 SameCastWindow 秒时返回 true，
        //   并把目标记为当前施法；否则返回 false。
        private static bool IsFirstHitOfCast(HealthComponent victim)
        {
            // A null victim is never a first hit, so it never gets the expose bit and creates no
            // record.
            if (victim == null) return false;
            // Records are keyed by the component's instance ID, so each health component is
            // tracked separately.
            int id = victim.GetInstanceID();
            float now = Time.time;
            // A record from an older cast id counts as "not in this cast", so a new blade Start
            // re-enables the first hit for every target.
            bool inCast = _exposeCast.TryGetValue(id, out int last) && last == _castId;
            // A missing time defaults far in the past, so the window test passes on a target's
            // first sighting.
            float prevAt = _exposeAt.TryGetValue(id, out float prev) ? prev : -999f;
            // Example: the cast id is 5 and the target was recorded under 5 at t=10. A hit at t=12
            // returns false; a hit at t=17 returns true and re-records the target.
            bool first = !inCast || (now - prevAt) > SameCastWindow;
            if (first)
            {
                _exposeCast[id] = _castId;
                _exposeAt[id] = now;
                // Pruning runs only after a new record, so the tables are checked on growth rather
                // than on every hit.
                PruneExposeRecords();
            }
            return first;
        }

        private static void PruneExposeRecords()
        {
            // Below 64 targets nothing is removed. Above that, records from the current cast
            // survive, so the tables can still grow if one cast touches many targets.
            if (_exposeCast.Count < 64) return;
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, int> kv in _exposeCast)
            {
                if (kv.Value != _castId) expired.Add(kv.Key); // 记录攒多了就清掉不属于本次施法的旧记录
            }
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated; both tables drop the same keys to stay
            // aligned.
            for (int i = 0; i < expired.Count; i++) { _exposeCast.Remove(expired[i]); _exposeAt.Remove(expired[i]); }
        }

        // combo 是装箱后的 DamageTypeCombo；damageType 命中 0x0080_0000 时把它清掉并写回装箱实例。
        // 返回是否真的修改过（true）。
        private static bool ClearExposeFlag(object combo)
        {
            // A missing reflected field or a null value means "nothing changed", so callers skip
            // their write-back.
            if (combo == null || _comboDamageTypeField == null) return false;
            uint val;
            // Convert.ToUInt32 turns the boxed enum into its numeric value; a value that cannot be
            // converted is treated as unchanged instead of throwing.
            try { val = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo)); }
            catch (Exception) { return false; }
            if ((val & ApplyMercExposeFlag) == 0) return false; // 没置位，不动
            uint cleared = val & ~ApplyMercExposeFlag; // 只清 ApplyMercExpose(0x0080_0000) 单个比特
            // Enum.ToObject rebuilds a value of the field's own enum type from the raw bits, which
            // SetValue needs to accept the assignment.
            _comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, cleared));
            return true;
        }

        // 把 0x0080_0000 置位（OR，不丢其它标志位）并写回装箱实例。
        // 返回是否真的修改过（true）。
        private static bool SetExposeFlag(object combo)
        {
            if (combo == null || _comboDamageTypeField == null) return false;
            uint val;
            try { val = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo)); }
            catch (Exception) { return false; }
            // An already set bit reports no change, so callers skip a needless write-back.
            if ((val & ApplyMercExposeFlag) != 0) return false;
            uint setBit = val | ApplyMercExposeFlag;
            _comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, setBit));
            return true;
        }

        // 取射弹 owner 身上 CharacterBody 的 attackSpeed（最低 0.1，取不到则为 1）
        private static float GetOwnerAttackSpeed(GameObject projectile)
        {
            // A projectile without a controller or owner falls back to attack speed 1, which
            // leaves the base hit rate and interval unchanged.
            ProjectileController pc = projectile.GetComponent<ProjectileController>();
            if (pc == null || pc.owner == null) return 1.0f;
            CharacterBody body = pc.owner.GetComponent<CharacterBody>();
            if (body == null) return 1.0f;
            float spd = body.attackSpeed;
            // The floor keeps the interval division in WindStartPostfix finite and bounds how far
            // the hit count can shrink.
            if (spd < 0.1f) spd = 0.1f;
            return spd;
        }

        private static void LogBaselineOnce()
        {
            if (_baselineLogged) return;
            // Waits for a successful capture so the logged baseline is never the negative marker;
            // the blade speed part is added only if a blade has been seen.
            if (_baseFireFrequency < 0) return; // 没成功捕获过一次数值，就不刷日志，等下一次风场 Start
            _baselineLogged = true;
            Log(LogLevel.Info, "「裂片之风」原版数值已记录：风场段数 " + _baseFireFrequency.ToString("0.##") + " 段/秒（重置间隔 " + _baseResetInterval.ToString("0.###") + "）" + (_baseSpeed >= 0 ? "，刀刃速度 " + _baseSpeed.ToString("0.##") : "") + "。");
        }

        // 3 秒节流一次的日志，专门留给「每次风场 Start 都会触发」的记录，避免日志被刷爆
        private static float _lastLogAt = -999f;
        /// <summary>
        /// One timestamp is shared by every caller, so a blade message can hold back a wind message
        /// logged within the same 3 seconds.
        /// </summary>
        private static void LogThrottled(string message)
        {
            if (Time.time - _lastLogAt < 3f) return;
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }
        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped when no logger was given to Init, and each gets a fixed tag
            // prefix.
            if (_log != null) _log.Log(level, "[SelbeRio] " + message);
        }
    }
}
