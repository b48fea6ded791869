/*
 * Freezes marked character bodies in place for a limited span of unscaled time, and restores them
 * afterwards. Mark records a deadline per body and, the first time, takes a Snapshot of its
 * velocity, view, pose, rigidbody, kinematic motor and animators, then halts the animators. Tick,
 * driven externally, restores bodies whose deadline has passed and re-applies the freeze to the
 * rest each call: zeroed velocity, pinned pose and view, scaled turn speed and slowed skill
 * recharge. EnforceTransforms re-pins poses at most once per frame, and reflection helpers expose
 * private stat and state-age fields to other code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SolbeVan
{
    internal static class ObjectTimeStopClock
    {
        /// <summary>
        /// Deadline per body, in Time.unscaledTime seconds; a body counts as slowed only while the
        /// current unscaled time is below this value.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> _until = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// State captured on a body's first Mark; it stays until Restore, so later Marks that
        /// extend the deadline reuse the original pose and velocity.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Snapshot> _snapshots = new Dictionary<CharacterBody, Snapshot>();

        /// <summary>
        /// Scratch list reused by Tick so that expired bodies can be removed from _until after
        /// enumeration rather than during it.
        /// </summary>
        private static readonly List<CharacterBody> _expired = new List<CharacterBody>();

        /// <summary>
        /// Reflected auto-property backing fields by property name; a failed lookup is cached as
        /// null and never retried.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _statFields = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Reflected KinematicCharacterMotor fields by name; a null entry means the field was not
        /// found and writes to it are skipped.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _kccFields = new Dictionary<string, FieldInfo>();

        private static FieldInfo _fixedAgeField;

        /// <summary>
        /// Each *Resolved flag marks that the matching reflection lookup has been attempted once,
        /// so a null result is not looked up again.
        /// </summary>
        private static bool _fixedAgeResolved;

        private static FieldInfo _rechargeField;

        private static bool _rechargeResolved;

        private static PropertyInfo _kccMotorProperty;

        private static bool _kccMotorResolved;

        private static FieldInfo _previousPositionField;

        private static bool _previousPositionResolved;

        /// <summary>
        /// Run seen on the last Tick; when Run.instance changes, every frozen body is restored and
        /// the tables cleared.
        /// </summary>
        private static Run _run;

        /// <summary>
        /// The *Logged flags let each message be written at most once; ClearAll does not reset
        /// them.
        /// </summary>
        private static bool _appliedLogged;

        private static bool _restoredLogged;

        private static bool _viewLockedLogged;

        private static bool _errorLogged;

        /// <summary>
        /// Time.frameCount of the last EnforceTransforms pass, starting at -1 so the first call
        /// always runs.
        /// </summary>
        private static int _enforceFrame = -1;

        /// <summary>
        /// Counts entries still in _until, which may include bodies whose deadline passed but that
        /// Tick has not yet restored.
        /// </summary>
        internal static bool AnySlowed => ObjectTimeStop.IsActive && _until.Count > 0;

        internal static int Count => _until.Count;

        /// <summary>
        /// Everything needed to hold a body still and to put it back; each *Captured flag tells
        /// whether the values beside it were filled.
        /// </summary>
        private sealed class Snapshot
        {
            internal Animator[] Animators;

            /// <summary>
            /// Filled lazily by the first Apply, not by Mark, and written back by Restore.
            /// </summary>
            internal float TurnSpeedBase;

            internal bool TurnCaptured;

            internal CharacterMotor Motor;

            internal Vector3 FrozenVelocity;

            internal bool VelocityCaptured;

            internal CharacterDirection Direction;

            internal InputBankTest InputBank;

            internal float FrozenYaw;

            internal float FrozenPitch;

            internal Vector3 FrozenAimDirection;

            /// <summary>
            /// Set when either a CharacterDirection or an InputBankTest was present, so either of
            /// its two sources may be null.
            /// </summary>
            internal bool ViewCaptured;

            internal AimAnimator[] AimAnimators;

            /// <summary>
            /// Enabled state of each AimAnimator, same index as AimAnimators, restored when the
            /// freeze ends.
            /// </summary>
            internal bool[] AimAnimatorEnabled;

            internal bool AimAnimatorsCaptured;

            internal Transform BodyTransform;

            internal Vector3 FrozenPosition;

            internal Quaternion FrozenRotation;

            internal Rigidbody BodyRigidbody;

            internal Vector3 FrozenRigidbodyVelocity;

            internal Vector3 FrozenAngularVelocity;

            internal bool TransformCaptured;

            internal KinematicCharacterMotor KccMotor;

            internal Vector3 FrozenBaseVelocity;

            internal bool KccCaptured;

            /// <summary>
            /// Only used in the first-application log message.
            /// </summary>
            internal bool KccTransformMatchesBody;

            /// <summary>
            /// Enabled flags parallel to Animators by index; speeds are kept separately in
            /// AnimatorBases keyed by animator.
            /// </summary>
            internal bool[] AnimatorEnabled;

            internal bool AnimatorsCaptured;

            internal readonly Dictionary<Animator, float> AnimatorBases = new Dictionary<Animator, float>();
        }

        /// <summary>
        /// Requires both the global effect to be active and an unexpired deadline; with the effect
        /// inactive, every body reads as not slowed even if entries remain.
        /// </summary>
        internal static bool IsSlowed(CharacterBody body)
        {
            if (body == null || !ObjectTimeStop.IsActive)
            {
                return false;
            }
            return _until.TryGetValue(body, out float until) && Time.unscaledTime < until;
        }

        /// <summary>
        /// Reads a "Motor" property declared on CharacterMotor's base type by reflection; returns
        /// null when the motor is null, the property is missing or the read throws.
        /// </summary>
        private static KinematicCharacterMotor ResolveKccMotor(CharacterMotor motor)
        {
            if (motor == null)
            {
                return null;
            }
            if (!_kccMotorResolved)
            {
                _kccMotorResolved = true;
                Type type = typeof(CharacterMotor).BaseType;
                if (type != null)
                {
                    _kccMotorProperty = type.GetProperty("Motor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (_kccMotorProperty == null)
            {
                return null;
            }
            try
            {
                return _kccMotorProperty.GetValue(motor, null) as KinematicCharacterMotor;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers animators from the body's own hierarchy and from its model locator's animator
        /// and model hierarchy, with inactive objects included; the HashSet drops duplicates where
        /// the model sits under the body.
        /// </summary>
        private static Animator[] CollectAnimators(CharacterBody body)
        {
            HashSet<Animator> set = new HashSet<Animator>();
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(includeInactive: true))
            {
                if (animator != null)
                {
                    set.Add(animator);
                }
            }
            // A failure while walking the model locator is swallowed, so the animators already
            // found on the body are still returned.
            try
            {
                ModelLocator modelLocator = body.modelLocator;
                if (modelLocator != null)
                {
                    Animator modelAnimator = modelLocator.modelAnimator;
                    if (modelAnimator != null)
                    {
                        set.Add(modelAnimator);
                    }
                    Transform modelTransform = modelLocator.modelTransform;
                    if (modelTransform != null)
                    {
                        foreach (Animator childAnimator in modelTransform.GetComponentsInChildren<Animator>(includeInactive: true))
                        {
                            if (childAnimator != null)
                            {
                                set.Add(childAnimator);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            Animator[] result = new Animator[set.Count];
            set.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Sets speed to zero and disables each captured animator; it is called every freeze pass,
        /// so an animator that other code resumes is halted again.
        /// </summary>
        private static void FreezeAnimators(Snapshot snapshot)
        {
            if (!snapshot.AnimatorsCaptured || snapshot.Animators == null)
            {
                return;
            }
            for (int i = 0; i < snapshot.Animators.Length; i++)
            {
                Animator animator = snapshot.Animators[i];
                if (animator != null)
                {
                    if (animator.speed != 0f)
                    {
                        animator.speed = 0f;
                    }
                    if (animator.enabled)
                    {
                        animator.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lookup result, null included, is cached so each field name is reflected only once.
        /// </summary>
        private static FieldInfo KccField(string name)
        {
            if (!_kccFields.TryGetValue(name, out FieldInfo field))
            {
                field = typeof(KinematicCharacterMotor).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _kccFields[name] = field;
            }
            return field;
        }

        /// <summary>
        /// Silently does nothing when the field is absent or the write throws.
        /// </summary>
        private static void SetKccField(KinematicCharacterMotor motor, string name, object value)
        {
            FieldInfo fieldInfo = KccField(name);
            if (fieldInfo == null)
            {
                return;
            }
            try
            {
                fieldInfo.SetValue(motor, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overwrites the kinematic motor's internal simulation and tick poses with the frozen pose
        /// and zeroes its base velocity, so its own position and rotation state stays at the frozen
        /// pose instead of carrying the body elsewhere. Any field that cannot be found is skipped.
        /// </summary>
        private static void AlignKcc(Snapshot snapshot)
        {
            KinematicCharacterMotor kccMotor = snapshot.KccMotor;
            if (kccMotor == null)
            {
                return;
            }
            kccMotor.BaseVelocity = Vector3.zero;
            SetKccField(kccMotor, "_initialSimulationPosition", snapshot.FrozenPosition);
            SetKccField(kccMotor, "_transientPosition", snapshot.FrozenPosition);
            SetKccField(kccMotor, "InitialTickPosition", snapshot.FrozenPosition);
            SetKccField(kccMotor, "_initialSimulationRotation", snapshot.FrozenRotation);
            SetKccField(kccMotor, "InitialTickRotation", snapshot.FrozenRotation);
            if (snapshot.Motor != null)
            {
                // CharacterMotor's previousPosition is also pinned to the frozen position.
                if (!_previousPositionResolved)
                {
                    _previousPositionResolved = true;
                    _previousPositionField = typeof(CharacterMotor).GetField("previousPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_previousPositionField != null)
                {
                    try
                    {
                        _previousPositionField.SetValue(snapshot.Motor, snapshot.FrozenPosition);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deadlines only grow: Mark(b, 10) then Mark(b, 8) leaves 10, while a later Mark(b, 12)
        /// raises it to 12. Nothing happens when the body is null or the effect is inactive.
        /// </summary>
        internal static void Mark(CharacterBody body, float until)
        {
            if (body == null || !ObjectTimeStop.IsActive)
            {
                return;
            }
            if (!_until.TryGetValue(body, out float value) || until > value)
            {
                _until[body] = until;
            }
            // A body that is already frozen keeps its first snapshot; only the deadline changes.
            if (_snapshots.ContainsKey(body))
            {
                return;
            }
            Snapshot snapshot = new Snapshot();
            _snapshots[body] = snapshot;
            CharacterMotor characterMotor = body.characterMotor;
            if (characterMotor != null)
            {
                snapshot.Motor = characterMotor;
                snapshot.FrozenVelocity = characterMotor.velocity;
                snapshot.VelocityCaptured = true;
            }
            CharacterDirection characterDirection = body.characterDirection;
            if (characterDirection != null)
            {
                snapshot.Direction = characterDirection;
                snapshot.FrozenYaw = characterDirection.yaw;
                snapshot.FrozenPitch = characterDirection.pitch;
                snapshot.ViewCaptured = true;
            }
            InputBankTest inputBank = body.inputBank;
            if (inputBank != null)
            {
                snapshot.InputBank = inputBank;
                snapshot.FrozenAimDirection = inputBank.aimDirection;
                snapshot.ViewCaptured = true;
            }
            if (snapshot.ViewCaptured)
            {
                // Aim animators are collected only when some view source exists, so on Restore
                // they are re-enabled only in that case.
                snapshot.AimAnimators = body.GetComponentsInChildren<AimAnimator>(includeInactive: true);
                snapshot.AimAnimatorEnabled = new bool[snapshot.AimAnimators.Length];
                for (int i = 0; i < snapshot.AimAnimators.Length; i++)
                {
                    snapshot.AimAnimatorEnabled[i] = snapshot.AimAnimators[i] != null && snapshot.AimAnimators[i].enabled;
                }
                snapshot.AimAnimatorsCaptured = true;
            }
            snapshot.BodyTransform = body.transform;
            snapshot.FrozenPosition = snapshot.BodyTransform.position;
            snapshot.FrozenRotation = snapshot.BodyTransform.rotation;
            snapshot.TransformCaptured = true;
            snapshot.BodyRigidbody = body.rigidbody;
            if (snapshot.BodyRigidbody != null)
            {
                snapshot.FrozenRigidbodyVelocity = snapshot.BodyRigidbody.velocity;
                snapshot.FrozenAngularVelocity = snapshot.BodyRigidbody.angularVelocity;
            }
            // Returns null when there is no CharacterMotor, in which case no kinematic state is
            // captured or aligned.
            snapshot.KccMotor = ResolveKccMotor(snapshot.Motor);
            if (snapshot.KccMotor != null)
            {
                snapshot.FrozenBaseVelocity = snapshot.KccMotor.BaseVelocity;
                snapshot.KccCaptured = true;
                snapshot.KccTransformMatchesBody = snapshot.KccMotor.transform == snapshot.BodyTransform;
            }
            snapshot.Animators = CollectAnimators(body);
            snapshot.AnimatorEnabled = new bool[snapshot.Animators.Length];
            // Null entries leave AnimatorEnabled[j] false and get no speed entry in AnimatorBases.
            for (int j = 0; j < snapshot.Animators.Length; j++)
            {
                Animator animator = snapshot.Animators[j];
                if (animator != null)
                {
                    snapshot.AnimatorEnabled[j] = animator.enabled;
                    snapshot.AnimatorBases[animator] = animator.speed;
                }
            }
            snapshot.AnimatorsCaptured = true;
            FreezeAnimators(snapshot);
            // _until already holds the body here, so stat code that checks IsSlowed during this
            // recalculation treats it as slowed.
            ForceRecalculate(body);
            // Logs a one-time summary of the first freeze: captured speed, whether view was
            // locked, the time-scale factor, animator count and kinematic motor sync.
            if (!_appliedLogged)
            {
                _appliedLogged = true;
                ObjectTimeStop.Log(LogLevel.Info, "极性力场：减速首次生效（" + (body.name ?? "?") + "），已记录运动方向 / 速度 = " + (snapshot.VelocityCaptured ? (snapshot.FrozenVelocity.magnitude.ToString("0.##") + " m/s") : (snapshot.BodyRigidbody != null ? ("刚体 " + snapshot.FrozenRigidbodyVelocity.magnitude.ToString("0.##") + " m/s") : "无 CharacterMotor / Rigidbody")) + "；视角已锁定" + (snapshot.ViewCaptured ? "" : "（无 CharacterDirection / InputBank，跳过）") + "；状态时钟 / 移速 / 动画 / 冷却 → ×" + ObjectTimeStop.TimeScaleFactor.ToString("0.##") + "；动画定格 " + snapshot.Animators.Length + " 个 Animator（已禁用组件）；KCC 内部位置 " + (snapshot.KccCaptured ? (snapshot.KccTransformMatchesBody ? "已同步" : "已同步（motor 与 body 不同物体）") : "未取到") + "。");
            }
        }

        /// <summary>
        /// Clears everything when the Run changes, ticks projectiles, then restores expired bodies
        /// and re-applies the freeze to the rest. Any exception aborts the rest of this call and is
        /// logged once as a warning.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (Run.instance != _run)
                {
                    _run = Run.instance;
                    ClearAll();
                }
                ObjectTimeStopProjectiles.Tick();
                if (_until.Count == 0)
                {
                    return;
                }
                float unscaledTime = Time.unscaledTime;
                _expired.Clear();
                // Expired keys are only collected here; Restore removes from _until, which would
                // break this enumeration if done inline.
                foreach (KeyValuePair<CharacterBody, float> item in _until)
                {
                    if (unscaledTime >= item.Value)
                    {
                        _expired.Add(item.Key);
                    }
                }
                for (int i = 0; i < _expired.Count; i++)
                {
                    Restore(_expired[i]);
                }
                _expired.Clear();
                // Safe to enumerate now because Apply does not add or remove dictionary entries.
                foreach (KeyValuePair<CharacterBody, float> entry in _until)
                {
                    Apply(entry.Key);
                }
            }
            catch (Exception ex)
            {
                LogOnce("停止效果刷新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Re-applies the freeze each call. Turn speed becomes base times factor, e.g. 360 at
        /// factor 0.25 gives 90. Velocity, pose and view are forced back to their snapshot values.
        /// </summary>
        private static void Apply(CharacterBody body)
        {
            if (!IsSlowed(body) || !_snapshots.TryGetValue(body, out Snapshot snapshot))
            {
                return;
            }
            float factor = ObjectTimeStop.TimeScaleFactor;
            CharacterDirection characterDirection = body.characterDirection;
            if (characterDirection != null)
            {
                if (!snapshot.TurnCaptured)
                {
                    snapshot.TurnSpeedBase = characterDirection.turnSpeed;
                    snapshot.TurnCaptured = true;
                }
                characterDirection.turnSpeed = snapshot.TurnSpeedBase * factor;
            }
            // Skill recharge is pushed back by the share of this frame the body should not get:
            // with deltaTime 0.02 and factor 0.25, 0.015 is subtracted, leaving a net 0.005 of
            // progress. A factor of 1 or more gives no rewind.
            RewindCooldowns(body, Time.deltaTime * (1f - factor));
            if (snapshot.VelocityCaptured && snapshot.Motor != null)
            {
                snapshot.Motor.velocity = Vector3.zero;
            }
            FreezeTransform(snapshot);
            if (snapshot.ViewCaptured)
            {
                if (snapshot.Direction != null)
                {
                    snapshot.Direction.yaw = snapshot.FrozenYaw;
                    snapshot.Direction.pitch = snapshot.FrozenPitch;
                }
                if (snapshot.InputBank != null)
                {
                    snapshot.InputBank.aimDirection = snapshot.FrozenAimDirection;
                }
                // Aim animators are disabled, not restored, on every pass while the view is
                // locked.
                if (snapshot.AimAnimatorsCaptured)
                {
                    for (int i = 0; i < snapshot.AimAnimators.Length; i++)
                    {
                        if (snapshot.AimAnimators[i] != null)
                        {
                            snapshot.AimAnimators[i].enabled = false;
                        }
                    }
                }
                if (!_viewLockedLogged)
                {
                    _viewLockedLogged = true;
                    ObjectTimeStop.Log(LogLevel.Info, "极性力场：视角已锁定（身体朝向 yaw/pitch + 瞄准方向 + AimAnimator 全停），停止中的目标无法转动。");
                }
            }
        }

        /// <summary>
        /// Halts animators, then pins the body transform and, when the rigidbody sits on that same
        /// transform, the rigidbody pose as well, then aligns the kinematic motor. Velocities are
        /// zeroed only on non-kinematic rigidbodies.
        /// </summary>
        private static void FreezeTransform(Snapshot snapshot)
        {
            FreezeAnimators(snapshot);
            if (!snapshot.TransformCaptured || snapshot.BodyTransform == null)
            {
                return;
            }
            Rigidbody bodyRigidbody = snapshot.BodyRigidbody;
            if (bodyRigidbody != null)
            {
                if (!bodyRigidbody.isKinematic)
                {
                    bodyRigidbody.velocity = Vector3.zero;
                    bodyRigidbody.angularVelocity = Vector3.zero;
                }
                if (bodyRigidbody.transform == snapshot.BodyTransform)
                {
                    bodyRigidbody.position = snapshot.FrozenPosition;
                    bodyRigidbody.rotation = snapshot.FrozenRotation;
                }
            }
            snapshot.BodyTransform.position = snapshot.FrozenPosition;
            snapshot.BodyTransform.rotation = snapshot.FrozenRotation;
            AlignKcc(snapshot);
        }

        /// <summary>
        /// Extra pinning pass callable from other points in the frame; the frameCount guard makes
        /// repeated calls in one frame no-ops.
        /// </summary>
        internal static void EnforceTransforms()
        {
            if (_enforceFrame == Time.frameCount)
            {
                return;
            }
            _enforceFrame = Time.frameCount;
            if (_until.Count == 0 || !ObjectTimeStop.IsActive)
            {
                return;
            }
            foreach (KeyValuePair<CharacterBody, Snapshot> snapshot in _snapshots)
            {
                if (IsSlowed(snapshot.Key))
                {
                    FreezeTransform(snapshot.Value);
                }
            }
        }

        /// <summary>
        /// Lowers baseRechargeStopwatch on the four main skills by amount, clamped at 0: 0.01 minus
        /// 0.015 becomes 0. Null skills, a missing field or a non-float value are skipped.
        /// </summary>
        private static void RewindCooldowns(CharacterBody body, float amount)
        {
            if (amount <= 0f)
            {
                return;
            }
            SkillLocator skillLocator = body.skillLocator;
            if (skillLocator == null)
            {
                return;
            }
            if (!_rechargeResolved)
            {
                _rechargeField = AccessTools.Field(typeof(GenericSkill), "baseRechargeStopwatch");
                _rechargeResolved = true;
            }
            if (_rechargeField == null)
            {
                return;
            }
            GenericSkill[] skills = new GenericSkill[4] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special };
            foreach (GenericSkill genericSkill in skills)
            {
                if (genericSkill == null)
                {
                    continue;
                }
                try
                {
                    object value = _rechargeField.GetValue(genericSkill);
                    if (value is float)
                    {
                        float remaining = (float)value - amount;
                        _rechargeField.SetValue(genericSkill, (remaining < 0f) ? 0f : remaining);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Removes the body from _until first, so IsSlowed is false during the recalculation below.
        /// A body with no snapshot is only removed.
        /// </summary>
        private static void Restore(CharacterBody body)
        {
            _until.Remove(body);
            if (!_snapshots.TryGetValue(body, out Snapshot snapshot))
            {
                return;
            }
            _snapshots.Remove(body);
            // Speeds come from AnimatorBases and enabled flags from the parallel array; animators
            // destroyed in the meantime are skipped.
            foreach (KeyValuePair<Animator, float> animatorBase in snapshot.AnimatorBases)
            {
                if (animatorBase.Key != null)
                {
                    animatorBase.Key.speed = animatorBase.Value;
                }
            }
            if (snapshot.AnimatorsCaptured && snapshot.Animators != null && snapshot.AnimatorEnabled != null)
            {
                for (int i = 0; i < snapshot.Animators.Length; i++)
                {
                    Animator animator = snapshot.Animators[i];
                    if (animator != null && i < snapshot.AnimatorEnabled.Length)
                    {
                        animator.enabled = snapshot.AnimatorEnabled[i];
                    }
                }
            }
            if (snapshot.TurnCaptured && body != null && body.characterDirection != null)
            {
                body.characterDirection.turnSpeed = snapshot.TurnSpeedBase;
            }
            // The body is set back to the frozen pose, not to wherever it was moved during the
            // freeze.
            if (snapshot.TransformCaptured && snapshot.BodyTransform != null)
            {
                snapshot.BodyTransform.position = snapshot.FrozenPosition;
                snapshot.BodyTransform.rotation = snapshot.FrozenRotation;
                if (snapshot.BodyRigidbody != null && snapshot.BodyRigidbody.transform == snapshot.BodyTransform)
                {
                    snapshot.BodyRigidbody.position = snapshot.FrozenPosition;
                    snapshot.BodyRigidbody.rotation = snapshot.FrozenRotation;
                }
            }
            // AlignKcc zeroes BaseVelocity, so the captured base velocity is written back only
            // after it.
            AlignKcc(snapshot);
            if (snapshot.KccCaptured && snapshot.KccMotor != null)
            {
                snapshot.KccMotor.BaseVelocity = snapshot.FrozenBaseVelocity;
            }
            ForceRecalculate(body);
            // Rigidbody and motor velocities captured at Mark are handed back, so the body resumes
            // with its pre-freeze motion.
            if (snapshot.BodyRigidbody != null && !snapshot.BodyRigidbody.isKinematic)
            {
                snapshot.BodyRigidbody.velocity = snapshot.FrozenRigidbodyVelocity;
                snapshot.BodyRigidbody.angularVelocity = snapshot.FrozenAngularVelocity;
            }
            if (snapshot.VelocityCaptured && snapshot.Motor != null)
            {
                snapshot.Motor.velocity = snapshot.FrozenVelocity;
                if (!_restoredLogged)
                {
                    _restoredLogged = true;
                    ObjectTimeStop.Log(LogLevel.Info, "极性力场：立场结束，运动方向 / 速度已恢复为被停止之前的值（" + snapshot.FrozenVelocity.magnitude.ToString("0.##") + " m/s）。");
                }
            }
            // View values are written once more from the snapshot, and aim animators return to
            // their recorded enabled states.
            if (snapshot.ViewCaptured)
            {
                if (snapshot.Direction != null)
                {
                    snapshot.Direction.yaw = snapshot.FrozenYaw;
                    snapshot.Direction.pitch = snapshot.FrozenPitch;
                }
                if (snapshot.InputBank != null)
                {
                    snapshot.InputBank.aimDirection = snapshot.FrozenAimDirection;
                }
                if (snapshot.AimAnimatorsCaptured)
                {
                    for (int j = 0; j < snapshot.AimAnimators.Length; j++)
                    {
                        if (snapshot.AimAnimators[j] != null)
                        {
                            snapshot.AimAnimators[j].enabled = snapshot.AimAnimatorEnabled[j];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always clears projectile state. Keys are copied to a list because Restore removes
        /// entries from _until while iterating.
        /// </summary>
        internal static void ClearAll()
        {
            ObjectTimeStopProjectiles.ClearAll();
            if (_until.Count <= 0)
            {
                return;
            }
            List<CharacterBody> list = new List<CharacterBody>(_until.Keys);
            for (int i = 0; i < list.Count; i++)
            {
                Restore(list[i]);
            }
            // Both tables are emptied after restoring, dropping any snapshot that had no deadline
            // entry.
            _until.Clear();
            _snapshots.Clear();
        }

        /// <summary>
        /// Marks stats dirty and recalculates immediately; exceptions are swallowed so a failing
        /// recalculation does not stop a freeze or a restore.
        /// </summary>
        private static void ForceRecalculate(CharacterBody body)
        {
            try
            {
                body.MarkAllStatsDirty();
                body.RecalculateStats();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Multiplies the compiler backing field of a CharacterBody auto-property in place, e.g. a
        /// value of 7 with factor 0.25 becomes 1.75. A missing field or a non-float value leaves
        /// the body unchanged.
        /// </summary>
        internal static void ScaleStat(CharacterBody body, string propertyName, float factor)
        {
            if (!_statFields.TryGetValue(propertyName, out FieldInfo field))
            {
                field = AccessTools.Field(typeof(CharacterBody), "<" + propertyName + ">k__BackingField");
                _statFields[propertyName] = field;
            }
            if (field != null && field.GetValue(body) is float)
            {
                field.SetValue(body, (float)field.GetValue(body) * factor);
            }
        }

        /// <summary>
        /// Returns 0 when the field cannot be found, the state is null or the stored value is not a
        /// float.
        /// </summary>
        internal static float ReadFixedAge(EntityState state)
        {
            ResolveFixedAge();
            if (_fixedAgeField == null || state == null)
            {
                return 0f;
            }
            object value = _fixedAgeField.GetValue(state);
            if (!(value is float))
            {
                return 0f;
            }
            return (float)value;
        }

        /// <summary>
        /// Writes the fixedAge backing field directly; a missing field or null state makes this a
        /// no-op.
        /// </summary>
        internal static void WriteFixedAge(EntityState state, float value)
        {
            ResolveFixedAge();
            if (_fixedAgeField != null && state != null)
            {
                _fixedAgeField.SetValue(state, value);
            }
        }

        private static void ResolveFixedAge()
        {
            if (!_fixedAgeResolved)
            {
                _fixedAgeResolved = true;
                _fixedAgeField = AccessTools.Field(typeof(EntityState), "<fixedAge>k__BackingField");
            }
        }

        /// <summary>
        /// Finds the CharacterBody on the state machine's object, or else on a parent, and asks
        /// IsSlowed; an empty _until short-circuits to false.
        /// </summary>
        internal static bool IsSlowedState(EntityState state)
        {
            if (state == null || _until.Count == 0)
            {
                return false;
            }
            EntityStateMachine outer = state.outer;
            if (outer == null || outer.gameObject == null)
            {
                return false;
            }
            GameObject gameObject = outer.gameObject;
            CharacterBody characterBody = gameObject.GetComponent<CharacterBody>();
            if (characterBody == null)
            {
                characterBody = gameObject.GetComponentInParent<CharacterBody>();
            }
            return characterBody != null && IsSlowed(characterBody);
        }

        /// <summary>
        /// Only the first message ever passed here is written, as a warning, and the flag is never
        /// reset.
        /// </summary>
        internal static void LogOnce(string message)
        {
            if (!_errorLogged)
            {
                _errorLogged = true;
                ObjectTimeStop.Log(LogLevel.Warning, "极性力场：" + message);
            }
        }
    }
}
