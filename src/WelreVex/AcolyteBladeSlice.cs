/*
 * Gives the acolyte's blade combos larger reach, faster movement and bigger slash effects while
 * its form controller reports echo form, and flattens the sprint strike into a horizontal dash.
 * Patch looks up types, fields and methods by name and attaches Harmony hooks. The combo OnEnter
 * postfix records the original values in a SavedBoost keyed by the state, and the OnExit prefix
 * writes them back. Hitbox enlargement from both Enter/Exit and OverlapAttack.Fire goes through
 * one reference-counted transform map. Effect scaling works in steps: a PlayAttackEffect depth
 * counter opens a window, SpawnEffect scales and marks the EffectData, Clone passes the mark on,
 * and EffectComponent.Reset enlarges marked instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace WelreVex;

// ---------------------------------------------------------------------------
//  灵魂回响形态下刃切的判定范围 / 位移 / 斩击特效 ×1.5，「向前斩击」改为水平向前位移。
//
//  刃切 = BaseBladeCombo / BaseBackBladeCombo 的 forwardSpeed/upSpeed/attack；
//  向前斩击 = BladeSprintStrike.dashVector（SetDashVector 之后抹掉竖直分量，
//  FixedUpdate 里再把 CharacterMotor.velocity.y 清零，避免爬斜坡）。
//
//  判定盒：OverlapAttack.Fire 的 prefix 临时放大 hitBoxGroup.hitBoxes 的
//  localScale，postfix 立即还原；Enter/Exit 期间同样按引用计数放大/还原。
// ---------------------------------------------------------------------------
internal static class AcolyteBladeSlice
{
    /// <summary>
    /// Looked up once when the class is first used. If the lookup returns null, IsEcho always
    /// returns false, so none of the echo-only boosts apply.
    /// </summary>
    private static readonly Type FormControllerType = AccessTools.TypeByName("RoR2.AcolyteFormController");
    private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");
    private static readonly PropertyInfo IsEchoProperty = FormControllerType != null
        ? AccessTools.Property(FormControllerType, "isEchoForm")
        : null;

    /// <summary>
    /// Read through reflection so the sprint FixedUpdate postfix can reach the state's motor.
    /// </summary>
    private static readonly PropertyInfo CharacterMotorProperty =
        AccessTools.Property(typeof(EntityState), "characterMotor");

    /// <summary>
    /// Snapshot for one combo state instance: the speed fields with their original values to
    /// restore on exit, the attack whose Fire calls are enlarged, and the hitbox transforms this
    /// state holds a reference on.
    /// </summary>
    private sealed class SavedBoost
    {
        public System.Reflection.FieldInfo forwardField, upField;
        public float forward, up;
        public OverlapAttack attack;
        /// <summary>
        /// Counts every non-null hitbox, including repeats of the same transform. It is only used
        /// in the first log message.
        /// </summary>
        public int hitBoxCount;
        /// <summary>
        /// Each transform is added once, so a single state adds at most one reference per
        /// transform.
        /// </summary>
        public List<Transform> touchedHitboxes = new();
    }

    // 用引用计数 map 持有原始 Scale 与当前放大持有人数，最后一个持有人退出时还原。
    private sealed class HitboxScaleEntry
    {
        /// <summary>
        /// Scale recorded by the first holder. Every holder scales from this value and not from the
        /// current localScale, so two holders still give ×1.5 rather than ×2.25.
        /// </summary>
        public Vector3 original;
        public int refs;
    }
    /// <summary>
    /// A weak table, so a state object that is dropped without running OnExit is not kept alive by
    /// this map.
    /// </summary>
    private static readonly ConditionalWeakTable<object, SavedBoost> _boosts = new();
    private static readonly object _boostMarker = new object();
    /// <summary>
    /// Used as a set of attacks that currently belong to a boosted state. The value is always
    /// _boostMarker.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> _boostedAttacks = new();
    /// <summary>
    /// A strong dictionary. An entry stays until its refs count falls to zero, and then the
    /// original scale is restored.
    /// </summary>
    private static readonly Dictionary<Transform, HitboxScaleEntry> _scaledHitboxes = new();
    /// <summary>
    /// Marks EffectData objects whose scale has already been multiplied, so that a repeated
    /// SpawnEffect does not compound it and so Reset can recognise them.
    /// </summary>
    private static readonly ConditionalWeakTable<EffectData, object> _scaledEffectDatas = new();
    private static readonly object _effectDataMarker = new object();

    private const float RangeMultiplier = 1.5f;
    private const float MoveMultiplier = 1.5f;

    private static ManualLogSource _log;
    private static bool _logged;
    private static bool _loggedFire;
    private static bool _loggedEffect;
    /// <summary>
    /// Nesting depth of PlayAttackEffect calls on boosted states. SpawnEffectPrefix only scales
    /// while this is above zero.
    /// </summary>
    private static int _effectScaleDepth;
    private static bool _loggedEffectReset;
    private static bool _loggedSlope;

    private static FieldInfo _dashFieldSprint;
    private static FieldInfo _attackFieldCombo;
    private static FieldInfo _hitBoxGroupField;
    private static FieldInfo _forwardFieldCombo;
    private static FieldInfo _upFieldCombo;
    private static FieldInfo _forwardFieldBack;
    private static FieldInfo _upFieldBack;
    private static FieldInfo _attackFieldBack;
    private static FieldInfo _effectDataScaleField;
    private static FieldInfo _effectComponentDataField;
    private static FieldInfo _applyScaleField;

    internal static void Init(ConfigFile config, ManualLogSource log)
    {
        // Only the logger is kept. Until this runs, Log drops every message.
        _log = log;
    }

    internal static string Summary()
    {
        return " [刃切:向前斩击水平前冲,灵魂回响下三变体判定范围×1.5/位移×1.5/斩击特效×1.5]";
    }

    /// <summary>
    /// If any of the three state types is missing, nothing is patched. After that, each hook is
    /// independent: a missing method or field only logs a warning and the remaining hooks are still
    /// attached.
    /// </summary>
    internal static void Patch(Harmony harmony)
    {
        var comboType = AccessTools.TypeByName("EntityStates.Acolyte.Weapon.BaseBladeCombo");
        var backComboType = AccessTools.TypeByName("EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo");
        var sprintType = AccessTools.TypeByName("EntityStates.Acolyte.Weapon.BladeSprintStrike");
        if (comboType == null || backComboType == null || sprintType == null)
        {
            Log(LogLevel.Error, "刃切补丁失败：取不到 BaseBladeCombo / BaseBackBladeCombo / BladeSprintStrike。");
            return;
        }

        _dashFieldSprint = AccessTools.Field(sprintType, "dashVector");
        _attackFieldCombo = AccessTools.Field(comboType, "attack");
        _forwardFieldCombo = AccessTools.Field(comboType, "forwardSpeed");
        _upFieldCombo = AccessTools.Field(comboType, "upSpeed");
        _attackFieldBack = AccessTools.Field(backComboType, "attack");
        _forwardFieldBack = AccessTools.Field(backComboType, "forwardSpeed");
        _upFieldBack = AccessTools.Field(backComboType, "upSpeed");
        _hitBoxGroupField = AccessTools.Field(typeof(OverlapAttack), "hitBoxGroup");
        _effectDataScaleField = AccessTools.Field(typeof(EffectData), "scale");

        var setDash = AccessTools.Method(sprintType, "SetDashVector");
        if (setDash != null && _dashFieldSprint != null)
        {
            harmony.Patch(setDash,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(SprintDashPostfix))));
            Log(LogLevel.Info, "补丁已挂载：BladeSprintStrike.SetDashVector <- SprintDashPostfix（向前斩击水平前冲）。");
        }
        else
        {
            Log(LogLevel.Warning, "向前斩击水平化补丁失败：取不到 SetDashVector / dashVector。");
        }

        PatchBoost(harmony, comboType, "BaseBladeCombo");
        PatchBoost(harmony, backComboType, "BaseBackBladeCombo");

        MethodInfo fire = null;
        // Looks for the parameterless Fire overload explicitly, taking the first instance method
        // that matches by name and having no arguments.
        foreach (var m in typeof(OverlapAttack).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (m.Name == "Fire" && m.GetParameters().Length == 0)
            {
                fire = m;
                break;
            }
        }
        if (fire != null)
        {
            harmony.Patch(fire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(FirePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(FirePostfix))));
            Log(LogLevel.Info, "补丁已挂载：OverlapAttack.Fire <- 回响刃切判定盒×1.5（判定瞬间放大）。");
        }
        else
        {
            Log(LogLevel.Warning, "回响刃切判定范围补丁失败：取不到 OverlapAttack.Fire。");
        }

        _effectComponentDataField = AccessTools.Field(typeof(EffectComponent), "effectData");
        // Matches the SpawnEffect overload by its exact parameter types (prefab, data, transmit
        // flag).
        var spawnEffect = AccessTools.Method(typeof(EffectManager), "SpawnEffect",
            new[] { typeof(GameObject), typeof(EffectData), typeof(bool) });
        if (spawnEffect != null && _effectDataScaleField != null)
        {
            harmony.Patch(spawnEffect,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(SpawnEffectPrefix))));
            Log(LogLevel.Info, "补丁已挂载：EffectManager.SpawnEffect <- 回响刃切特效×1.5。");
        }
        else
        {
            Log(LogLevel.Warning, "回响刃切特效补丁失败：取不到 SpawnEffect / EffectData.scale。");
        }

        var clone = AccessTools.Method(typeof(EffectData), "Clone");
        if (clone != null)
        {
            harmony.Patch(clone,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(ClonePostfix))));
            Log(LogLevel.Info, "补丁已挂载：EffectData.Clone <- 回响特效标记传递。");
        }
        else
        {
            Log(LogLevel.Warning, "回响刃切特效标记补丁失败：取不到 EffectData.Clone。");
        }

        _applyScaleField = AccessTools.Field(typeof(EffectComponent), "applyScale");
        var reset = AccessTools.Method(typeof(EffectComponent), "Reset");
        // The Reset hooks need all three members. The success path returns early, so the warning
        // below is only logged when something is missing.
        if (reset != null && _applyScaleField != null && _effectComponentDataField != null)
        {
            harmony.Patch(reset,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(EffectResetPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(EffectResetPostfix))));
            Log(LogLevel.Info, "补丁已挂载：EffectComponent.Reset <- 回响刃切特效强制应用缩放。");
            return;
        }
        Log(LogLevel.Warning, "回响刃切特效缩放补丁失败：取不到 EffectComponent.Reset / applyScale / effectData。");
    }

    /// <summary>
    /// OnEnter and OnExit must both exist, because a boost that is applied but never undone would
    /// leave speeds and hitboxes enlarged. PlayAttackEffect and FixedUpdate are optional.
    /// </summary>
    private static void PatchBoost(Harmony harmony, Type type, string label)
    {
        var onEnter = AccessTools.Method(type, "OnEnter");
        var onExit = AccessTools.Method(type, "OnExit");
        var playEffect = AccessTools.Method(type, "PlayAttackEffect");
        if (onEnter == null || onExit == null)
        {
            Log(LogLevel.Warning, "刃切回响翻倍补丁失败：取不到 " + label + ".OnEnter/OnExit。");
            return;
        }
        harmony.Patch(onEnter,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(BladeEnterPostfix))));
        harmony.Patch(onExit,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(BladeExitPrefix))));
        if (playEffect != null)
        {
            // A finalizer is used instead of a postfix so that Harmony still runs the depth
            // decrement when PlayAttackEffect throws. Otherwise the counter could stay raised and
            // enlarge unrelated effects.
            harmony.Patch(playEffect,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(EffectPrefix))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(EffectFinalizer))));
        }
        var fixedUpdate = AccessTools.Method(type, "FixedUpdate");
        if (fixedUpdate != null)
        {
            // This postfix is attached to the combo base types, and it picks out the sprint
            // strikes itself by their runtime type name.
            harmony.Patch(fixedUpdate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteBladeSlice), nameof(SprintFixedUpdatePostfix))));
        }
        Log(LogLevel.Info, "补丁已挂载：" + label + ".OnEnter/OnExit/PlayAttackEffect/FixedUpdate <- 判定位移翻倍+向前斩击水平化。");
    }

    /// <summary>
    /// Runs after SetDashVector whether or not echo form is active. A vector with a vertical part
    /// loses it and is renormalised. For example, (0.6, 0.8, 0) becomes (0.6, 0, 0) and then (1, 0,
    /// 0). A purely vertical or zero vector is written back as zero. A horizontal vector is left as
    /// it is, length included.
    /// </summary>
    private static void SprintDashPostfix(object __instance)
    {
        if (_dashFieldSprint == null) return;
        var dash = (Vector3)_dashFieldSprint.GetValue(__instance);
        if (Mathf.Abs(dash.y) > 0f || dash.sqrMagnitude <= 0f)
        {
            dash.y = 0f;
            if (dash.sqrMagnitude > 0f) dash.Normalize();
            _dashFieldSprint.SetValue(__instance, dash);
        }
    }

    /// <summary>
    /// Goes from state to characterBody, then to the form controller component, then to isEchoForm.
    /// If any link is missing, or the value is not a bool, the result is false.
    /// </summary>
    private static bool IsEcho(object state)
    {
        if (FormControllerType == null || CharacterBodyProperty == null || IsEchoProperty == null || state == null)
            return false;
        var body = CharacterBodyProperty.GetValue(state) as CharacterBody;
        if (body == null) return false;
        var controller = body.GetComponent(FormControllerType);
        if (controller == null) return false;
        object value = IsEchoProperty.GetValue(controller, null);
        return value is bool b && b;
    }

    private static void BladeEnterPostfix(object __instance)
    {
        // An existing snapshot means the state was already boosted. Skipping it keeps a repeated
        // OnEnter from multiplying 1.5 onto values that are already 1.5×, and keeps _boosts.Add
        // from throwing on a duplicate key.
        if (!IsEcho(__instance) || _boosts.TryGetValue(__instance, out _)) return;
        // A state counts as a back-combo when its type name starts with "Back" or any of its base
        // types is named BaseBackBladeCombo. The fields were resolved on the base types, so they
        // work on subclass instances.
        bool isBack = _attackFieldBack != null && (
            __instance.GetType().Name.StartsWith("Back") || IsSubclassOf(__instance.GetType(), "BaseBackBladeCombo"));
        var attackF = isBack ? _attackFieldBack : _attackFieldCombo;
        // Each combo knows its direction, so boost speed per-axis instead of guessing.
        var forwardF = isBack ? _forwardFieldBack : _forwardFieldCombo;
        var upF = isBack ? _upFieldBack : _upFieldCombo;
        var s = new SavedBoost { forwardField = forwardF, upField = upF };
        // For example, forwardSpeed 10 is saved as 10 and set to 15. BladeExitPrefix later writes
        // the 10 back.
        if (forwardF != null) { s.forward = (float)forwardF.GetValue(__instance); forwardF.SetValue(__instance, s.forward * MoveMultiplier); }
        if (upF != null)      { s.up = (float)upF.GetValue(__instance);             upF.SetValue(__instance, s.up * MoveMultiplier); }

        object atkObj = attackF != null ? attackF.GetValue(__instance) : null;
        s.attack = atkObj as OverlapAttack;
        if (s.attack != null)
        {
            // Always mark boost candidates so Fire can find them.
            _boostedAttacks.Add(s.attack, _boostMarker);
            // Enlarges this attack's hitboxes for the whole state, in addition to the per-Fire
            // enlargement.
            var hbgObj = _hitBoxGroupField != null ? _hitBoxGroupField.GetValue(s.attack) : null;
            if (hbgObj is HitBoxGroup hbg && hbg.hitBoxes != null)
            {
                foreach (var hb in hbg.hitBoxes)
                {
                    if (hb == null || hb.transform == null) continue;
                    s.hitBoxCount++;
                    var tr = hb.transform;

                    // 引用计数：最后一个退出时还原原始 Scale、移除 map 条目
                    if (!_scaledHitboxes.TryGetValue(tr, out var entry))
                    {
                        entry = new HitboxScaleEntry { original = tr.localScale, refs = 0 };
                        _scaledHitboxes[tr] = entry;
                    }
                    if (!s.touchedHitboxes.Contains(tr))
                    {
                        // Scaling from entry.original gives the same ×1.5 whether this is the
                        // first holder or a later one.
                        tr.localScale = entry.original * RangeMultiplier;
                        entry.refs++;
                        s.touchedHitboxes.Add(tr); // Exit 还原用的 reference
                    }
                }
            }
        }
        _boosts.Add(__instance, s);

        if (!_logged)
        {
            _logged = true;
            Log(LogLevel.Info,
                $"灵魂回响刃切生效：状态={__instance.GetType().Name}，位移 ×{MoveMultiplier:0.#}，" +
                $"判定盒 ×{RangeMultiplier:0.#}（{s.hitBoxCount} 个 HitBox），特效 ×{RangeMultiplier:0.#}。");
        }
    }

    private static void BladeExitPrefix(object __instance)
    {
        if (!_boosts.TryGetValue(__instance, out var s)) return;
        // Restored in a prefix, so the original values are back in place before OnExit itself
        // runs.
        if (s.forwardField != null) s.forwardField.SetValue(__instance, s.forward);
        if (s.upField != null)      s.upField.SetValue(__instance, s.up);
        // Once the attack is removed from the set, later Fire calls on it are no longer enlarged.
        if (s.attack != null) _boostedAttacks.Remove(s.attack);

        // 引用计数还原 hitbox Scale（与 Enter 时 refs++ 配对）：仅最后一个放大持有人
        // 退出时还原原始 localScale，避免共享 prefab 的 Scale 抖动。
        foreach (var tr in s.touchedHitboxes)
        {
            if (tr == null) continue;
            if (_scaledHitboxes.TryGetValue(tr, out var entry))
            {
                entry.refs--;
                // For example, if two states share a transform, refs is 2. The first exit leaves
                // it at 1 and still scaled, and the second exit brings it to 0, restores the scale
                // and deletes the entry.
                if (entry.refs <= 0)
                {
                    tr.localScale = entry.original;
                    _scaledHitboxes.Remove(tr);
                }
            }
        }
        _boosts.Remove(__instance);
    }

    // 判定瞬间放大：尚未被放大的 HitBox 临时 ×RangeMultiplier，Fire 返回后立即还原。
    private static void FirePrefix(object __instance, ref List<Transform> __state)
    {
        var attack = __instance as OverlapAttack;
        if (attack == null || !_boostedAttacks.TryGetValue(attack, out _)) return;
        var hbg = (_hitBoxGroupField != null ? _hitBoxGroupField.GetValue(attack) : null) as HitBoxGroup;
        if (hbg == null || hbg.hitBoxes == null) return;

        var scaled = new List<Transform>();
        foreach (var hb in hbg.hitBoxes)
        {
            if (hb == null || hb.transform == null) continue;
            var tr = hb.transform;
            if (scaled.Contains(tr) || _scaledHitboxes.ContainsKey(tr)) continue;
            if (!_scaledHitboxes.TryGetValue(tr, out var entry))
            {
                entry = new HitboxScaleEntry { original = tr.localScale, refs = 0 };
                _scaledHitboxes[tr] = entry;
            }
            tr.localScale = entry.original * RangeMultiplier;
            entry.refs++;
            scaled.Add(tr);
        }
        // On every early return __state stays null, and FirePostfix then does nothing.
        __state = scaled;

        if (!_loggedFire && scaled.Count > 0)
        {
            _loggedFire = true;
            Log(LogLevel.Info,
                $"回响刃切判定生效：OverlapAttack.Fire 放大 {scaled.Count} 个 HitBox ×{RangeMultiplier:0.#}（Fire 后立即还原）。");
        }
    }

    /// <summary>
    /// Gives back the references that FirePrefix took. Because the prefix only scaled transforms
    /// that had no entry, each one normally drops from 1 to 0 and gets its original scale back
    /// right away.
    /// </summary>
    private static void FirePostfix(List<Transform> __state)
    {
        if (__state == null) return;
        foreach (var tr in __state)
        {
            if (tr == null) continue;
            if (_scaledHitboxes.TryGetValue(tr, out var entry))
            {
                entry.refs--;
                if (entry.refs <= 0)
                {
                    tr.localScale = entry.original;
                    _scaledHitboxes.Remove(tr);
                }
            }
        }
    }

    private static void EffectPrefix(object __instance)
    {
        // Only PlayAttackEffect calls on states that have a snapshot open the scaling window.
        // Nested calls stack.
        if (_boosts.TryGetValue(__instance, out _)) _effectScaleDepth++;
    }

    private static void EffectFinalizer(Exception __exception, object __instance)
    {
        // Decrements only under the same condition as the prefix, and never below zero.
        if (_effectScaleDepth > 0 && __instance != null && _boosts.TryGetValue(__instance, out _))
            _effectScaleDepth--;
    }

    private static void SpawnEffectPrefix(EffectData effectData)
    {
        // Outside a boosted PlayAttackEffect call the depth is zero, so effects spawned anywhere
        // else are left alone.
        if (_effectScaleDepth <= 0 || effectData == null) return;
        // For example, a data scale of 2 becomes 3 and the data is marked. Spawning the same
        // EffectData again leaves it at 3.
        if (_effectDataScaleField != null && !_scaledEffectDatas.TryGetValue(effectData, out _))
        {
            float scale = (float)_effectDataScaleField.GetValue(effectData);
            _effectDataScaleField.SetValue(effectData, scale * RangeMultiplier);
            _scaledEffectDatas.Add(effectData, _effectDataMarker);
        }
        if (!_loggedEffect)
        {
            _loggedEffect = true;
            Log(LogLevel.Info, $"回响刃切特效生效：EffectData.scale ×{RangeMultiplier:0.#}，克隆标记已写入。");
        }
    }

    /// <summary>
    /// Passes the scaled mark from the source to the copy, so Reset treats the copy as enlarged and
    /// SpawnEffectPrefix does not multiply it again.
    /// </summary>
    private static void ClonePostfix(EffectData __instance, ref EffectData __result)
    {
        if (__result == null) return;
        if (_scaledEffectDatas.TryGetValue(__instance, out _) && !_scaledEffectDatas.TryGetValue(__result, out _))
            _scaledEffectDatas.Add(__result, _effectDataMarker);
    }

    /// <summary>
    /// Runs after the original FixedUpdate on every tick, so any vertical velocity set that tick is
    /// removed, whatever the form. It acts only on the two sprint-strike type names.
    /// </summary>
    private static void SprintFixedUpdatePostfix(object __instance)
    {
        string name = __instance.GetType().Name;
        if (name != "BladeSprintStrike" && name != "BackBladeSprintStrike") return;
        if (CharacterMotorProperty == null) return;
        var motor = CharacterMotorProperty.GetValue(__instance) as CharacterMotor;
        if (motor == null) return;
        var velocity = motor.velocity;
        if (Mathf.Abs(velocity.y) > 0f)
        {
            velocity.y = 0f;
            motor.velocity = velocity;
            if (!_loggedSlope)
            {
                _loggedSlope = true;
                Log(LogLevel.Info, "向前斩击斜坡修正生效：每帧将 CharacterMotor.velocity.y 清零（水平冲刺）。");
            }
        }
    }

    /// <summary>
    /// __state tells the postfix whether this component's data carries the scaled mark. It forces
    /// applyScale on and then sets the data's scale to exactly RangeMultiplier instead of
    /// multiplying it. For example, a stored 3 becomes 1.5.
    /// </summary>
    private static void EffectResetPrefix(object __instance, ref bool __state)
    {
        __state = false;
        if (_effectComponentDataField == null || _applyScaleField == null) return;
        var data = _effectComponentDataField.GetValue(__instance) as EffectData;
        if (data == null || !_scaledEffectDatas.TryGetValue(data, out _)) return;
        __state = true;
        if (!(bool)_applyScaleField.GetValue(__instance))
            _applyScaleField.SetValue(__instance, true);
        if (_effectDataScaleField != null)
            _effectDataScaleField.SetValue(data, RangeMultiplier);
    }

    private static void EffectResetPostfix(object __instance, bool __state)
    {
        if (!__state) return;
        var component = __instance as Component;
        if (component == null || component.transform == null) return;
        var tr = component.transform;
        // Set after the original Reset, so this uniform (1.5, 1.5, 1.5) is the value that remains
        // on the instance.
        tr.localScale = Vector3.one * RangeMultiplier;
        // Includes inactive children. In Unity, Hierarchy scaling mode makes each particle system
        // follow the enlarged transform scale.
        var particles = tr.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var ps in particles)
        {
            if (ps == null) continue;
            var main = ps.main;
            if (main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        if (!_loggedEffectReset)
        {
            _loggedEffectReset = true;
            Log(LogLevel.Info,
                "回响刃切特效实例已放大：prefab=" + component.gameObject.name +
                "，localScale=" + tr.localScale.ToString("0.#") +
                "，粒子系统 " + particles.Length + " 个。");
        }
    }

    /// <summary>
    /// Compares simple type names only and starts from the base type, so the type itself never
    /// matches and namespaces are ignored.
    /// </summary>
    private static bool IsSubclassOf(Type t, string baseName)
    {
        for (var bt = t != null ? t.BaseType : null; bt != null; bt = bt.BaseType)
        {
            if (bt.Name == baseName) return true;
        }
        return false;
    }

    private static void Log(LogLevel level, string message)
    {
        // Messages logged before Init are dropped without error.
        if (_log != null) _log.Log(level, message);
    }
}
