/*
 * Runs a per-object time stop around one caster. Start records the caster, team, real-time
 * deadline, stage and the cast skill's current state, then hands freezing to ObjectTimeStop.Begin
 * and grants fall-damage immunity. Tick, called repeatedly while active, ends the stop on
 * ObjectTimeStop ending, a stage change, expiry without extension or caster death; otherwise it
 * pushes the deadline to ObjectTimeStop, holds filtered cooldowns, releases the cast state and
 * logs diagnostics. End clears the deadline and schedules the immunity release, which GuardTick
 * later performs. The class also holds a global time-scale path with caster compensation, Harmony
 * postfixes and a local Freeze/Unfreeze of GameObjects, all sharing the same static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolbeVan
{
    public static class TimeStop
    {
        public const string ModeFreeze = "Freeze";
        public const string ModeScale = "Scale";
        public const string ModeBoth = "Both";

        /// <summary>
        /// Logger stored by Init; Log silently drops messages while this is null.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource _log;

        /// <summary>
        /// Caster body and its GameObject, set by Start; End leaves them in place and only
        /// ExitScale clears them.
        /// </summary>
        private static RoR2.CharacterBody _caster;
        private static GameObject _casterObject;
        /// <summary>
        /// Deadline in Time.unscaledTime seconds; any value above zero means a stop is running, and
        /// zero means idle.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Target Time.timeScale for the scale path; it also shortens camera transition end times
        /// in the override postfixes.
        /// </summary>
        private static float _timeScale = 0.01f;
        /// <summary>
        /// Values captured by EnterScale and written back by ExitScale and GuardUnityTimestep.
        /// </summary>
        private static float _savedTimeScale = 1f;
        private static float _savedFixedDelta = 0.02f;
        private static float _savedMaxDelta = 0.3333f;
        /// <summary>
        /// Multiplier applied to the caster's stats, animators, gravity, turn speed and
        /// projectiles; 1 leaves them unchanged.
        /// </summary>
        private static float _boost = 1f;
        private static float _baseGravityScale = 1f;
        /// <summary>
        /// Stage that was current at Start; Tick ends the stop once Stage.instance differs.
        /// </summary>
        private static RoR2.Stage _startStage;
        /// <summary>
        /// Guards the Start info log so it appears once per process, not once per stop.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// _scaleApplied marks that Time values are currently overridden; _timestepDirty marks that
        /// they may need checking by GuardUnityTimestep.
        /// </summary>
        private static bool _scaleApplied;
        private static bool _timestepDirty;
        private static bool _compensateJump;
        /// <summary>
        /// Move speed written by RecalculateStatsPostfix; CompensateCaster forces a recalculation
        /// when the live value falls below half of it.
        /// </summary>
        private static float _compensatedMoveSpeed;
        /// <summary>
        /// Set when the motor's original gravityScale has been saved, so later calls do not save an
        /// already boosted value.
        /// </summary>
        private static bool _gravityCaptured;
        /// <summary>
        /// Velocity scale bookkeeping: RestoreCasterVelocity divides the stored motor's velocity by
        /// _scaledFactor exactly once.
        /// </summary>
        private static bool _velocityScaled;
        private static RoR2.CharacterMotor _scaledMotor;
        private static float _scaledFactor = 1f;
        /// <summary>
        /// Cap on downward speed, in metres per second, applied after the velocity scale is undone.
        /// </summary>
        private const float MaxSafeFallSpeed = 80f;
        /// <summary>
        /// Turn speed saved on the first compensation pass and restored by RestoreTurnSpeed.
        /// </summary>
        private static float _baseTurnSpeed = 720f;
        private static bool _turnCaptured;
        /// <summary>
        /// Cached Animator list plus the body it was collected from; a different body triggers a
        /// new collection.
        /// </summary>
        private static Animator[] _casterAnimators;
        private static RoR2.CharacterBody _animatorOwner;
        /// <summary>
        /// Backing-field lookups keyed by stat name; a null result is cached too, so a missing
        /// field is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _statFields =
            new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Caster's team, compared against bodies and projectile TeamFilters when allies are exempt
        /// from freezing.
        /// </summary>
        private static RoR2.TeamIndex _casterTeam = TeamIndex.Neutral;
        private static bool _scaleLogged;
        private static bool _compensateLogged;
        /// <summary>
        /// Ordinal prefixes matched against a state's full type name; the last entry has no
        /// trailing dot, so it matches any name that begins with it.
        /// </summary>
        private static readonly string[] CompensatedStateTypePrefixes = new string[]
        {
            "EntityStates.Railgunner.Scope.",
            "EntityStates.Railgunner.Reload.",
            "EntityStates.Railgunner.Weapon.ActiveReload",
        };
        /// <summary>
        /// KinematicCharacterMotor private fields for the forced-unground timer, resolved once by
        /// ResolveUngroundFields.
        /// </summary>
        private static FieldInfo _ungroundTimeField;
        private static FieldInfo _ungroundFlagField;
        private static bool _ungroundResolved;
        private static bool _ungroundLogged;
        /// <summary>
        /// EntityState.fixedAge field, resolved once; a failed lookup stays null and is not
        /// retried.
        /// </summary>
        private static FieldInfo _fixedAgeField;
        private static bool _fixedAgeResolved;
        private static bool _stateClockLogged;
        private static bool _stateClockErrorLogged;
        /// <summary>
        /// Camera override reflection: the handle's target field, the override type and its two
        /// end-time fields.
        /// </summary>
        private static FieldInfo _overrideTargetField;
        private static FieldInfo _overrideEnterEndField;
        private static FieldInfo _overrideExitEndField;
        private static bool _cameraResolved;
        private static Type _overrideType;
        private static bool _cameraLogged;
        private static bool _ignoreFallDamage;
        /// <summary>
        /// Holds a boxed BuffDef or BuffIndex read from GlobalEventManager, or null when neither is
        /// found.
        /// </summary>
        private static object _fallBuff;
        /// <summary>
        /// Set after the first lookup so FallDamageBuff reads the field only once, even when the
        /// result is null.
        /// </summary>
        private static bool _fallBuffLooked;
        private static bool _fallBuffApplied;
        /// <summary>
        /// Bit ORed into the caster's bodyFlags when the buff route is not available.
        /// </summary>
        private const int BodyFlagIgnoreFallDamage = 1;
        /// <summary>
        /// Raw bodyFlags value from before the bit was set; _bodyFlagsSaved says it holds a value
        /// to write back.
        /// </summary>
        private static int _savedBodyFlagsRaw;
        private static bool _bodyFlagsSaved;
        /// <summary>
        /// Real time at which GuardTick removes immunity; zero means no release is pending.
        /// </summary>
        private static float _fallImmunityReleaseAt;
        /// <summary>
        /// Body that received immunity, kept separately so the release reaches it even after
        /// _caster changes.
        /// </summary>
        private static RoR2.CharacterBody _fallImmunityBody;
        /// <summary>
        /// Seconds of real time the immunity is kept after End.
        /// </summary>
        private const float FallImmunityGrace = 2f;
        /// <summary>
        /// Exact short type names that Freeze leaves enabled, checked after the direct type tests
        /// in IsProtected.
        /// </summary>
        private static readonly HashSet<string> ProtectedTypeNames = new HashSet<string>
        {
            "HurtBoxGroup", "HealthBar", "PositionIndicator", "VFXAttributes",
            "ProjectileGhostController", "ModelPanelParameters", "HudElement",
            "NetworkIdentity", "NetworkTransform", "NetworkAnimator", "AIOwnership",
        };

        /// <summary>
        /// Record of everything Freeze changed on one GameObject, so Unfreeze can put each value
        /// back.
        /// </summary>
        private sealed class FrozenTarget
        {
            public GameObject gameObject;
            /// <summary>
            /// Only behaviours that were enabled when frozen, so Unfreeze never turns on one that
            /// was already off.
            /// </summary>
            public List<MonoBehaviour> disabled = new List<MonoBehaviour>();
            /// <summary>
            /// Parallel lists: animatorSpeeds[i] is the speed animators[i] had before it was set to
            /// zero.
            /// </summary>
            public List<Animator> animators = new List<Animator>();
            public List<float> animatorSpeeds = new List<float>();
            public Rigidbody rigidbody;
            /// <summary>
            /// Freeze records only bodies that were not kinematic, so this holds false for every
            /// recorded body.
            /// </summary>
            public bool rigidbodyWasKinematic;
            public Vector3 rigidbodyVelocity;
            public Vector3 rigidbodyAngularVelocity;
        }

        /// <summary>
        /// _frozen keeps the undo records in order; _frozenObjects gives fast membership tests so
        /// an object is never frozen twice.
        /// </summary>
        private static readonly List<FrozenTarget> _frozen = new List<FrozenTarget>();
        private static readonly HashSet<GameObject> _frozenObjects = new HashSet<GameObject>();

        /// <summary>
        /// Unboosted animator speeds, used to re-derive the boosted value and to restore it in
        /// RestoreCasterVisuals.
        /// </summary>
        private static readonly Dictionary<Animator, float> _animatorBases = new Dictionary<Animator, float>();
        /// <summary>
        /// Caster projectiles whose speed has already been multiplied, so each is boosted once and
        /// divided back once.
        /// </summary>
        private static readonly HashSet<RoR2.Projectile.ProjectileSimple> _boostedProjectiles =
            new HashSet<RoR2.Projectile.ProjectileSimple>();

        /// <summary>
        /// baseRechargeStopwatch field, resolved on the first FreezeCasterCooldowns call that
        /// passes its early checks.
        /// </summary>
        private static FieldInfo _cdStopwatchField;

        /// <summary>
        /// Options copied from Start; allies here means bodies or projectiles on the caster's team.
        /// </summary>
        private static bool _freezeProjectiles = true;
        private static bool _freezeAllies = true;
        /// <summary>
        /// When true, CompensateCaster recalculates stats if the live move speed has dropped below
        /// half the compensated value.
        /// </summary>
        public static bool ForceCompensate = true;

        /// <summary>
        /// Must run before Patch, which passes this logger on to ObjectTimeStop.Init.
        /// </summary>
        public static void Init(BepInEx.Logging.ManualLogSource logger)
        {
            _log = logger;
        }

        public static bool IsActive { get { return _until > 0f; } }
        /// <summary>
        /// Seconds left in real time, clamped at zero; for example, a deadline of 105 read at 102
        /// gives 3.
        /// </summary>
        public static float Remaining { get { return _until > 0f ? Mathf.Max(0f, _until - Time.unscaledTime) : 0f; } }
        /// <summary>
        /// Reads as null when idle even though the _caster field may still hold the last body.
        /// </summary>
        public static RoR2.CharacterBody Caster { get { return _until > 0f ? _caster : null; } }
        public static bool IsBoosting { get { return false; } }
        public static float Boost { get { return 1f; } }

        /// <summary>
        /// Chooses which caster skills keep their cooldown still during a stop; when it throws,
        /// FreezeCasterCooldowns leaves that skill alone while AdvanceCooldowns advances it.
        /// </summary>
        public static Func<RoR2.GenericSkill, bool> FreezeCooldownFilter;
        /// <summary>
        /// Called when the deadline passes; a positive return extends the stop by that many
        /// seconds, and zero, a negative value or an exception ends it.
        /// </summary>
        public static Func<float> ExtendOnExpire;
        /// <summary>
        /// Read once by Start, so it must be set before the call; later changes do not affect the
        /// running stop.
        /// </summary>
        public static RoR2.GenericSkill CastSkill;
        /// <summary>
        /// Real seconds after the start at which TryReleaseSkillState returns the cast skill to its
        /// main state; zero or less turns that off.
        /// </summary>
        public static float ReleaseSkillStateAfter = 0.1f;
        private const float DiagnoseInterval = 1f;
        private static float _nextDiagnose;
        private static bool _skillStateReleased;
        /// <summary>
        /// Total length including extensions, so _until minus _duration always gives the start
        /// time.
        /// </summary>
        private static float _duration;
        private static RoR2.GenericSkill _castSkill;
        /// <summary>
        /// Type of the cast skill's state at Start; the release only interrupts a state of this
        /// same type.
        /// </summary>
        private static Type _castStateType;

        /// <summary>
        /// Installs only ObjectTimeStop's patches and logs the method in use.
        /// </summary>
        public static void Patch(HarmonyLib.Harmony harmony)
        {
            ObjectTimeStop.Init(_log);
            ObjectTimeStop.Patch(harmony);
            Log(BepInEx.Logging.LogLevel.Info,
                "时间停止实现：逐对象停止（全图 / Player 阵营以外 / ×0），施法者与其它玩家天然正常；已停用全局时间缩放与全部补偿补丁。");
        }

        /// <summary>
        /// Postfixes EntityState.FixedUpdate; if the method cannot be found it logs an error and
        /// patches nothing.
        /// </summary>
        private static void PatchStateClock(HarmonyLib.Harmony harmony)
        {
            var fixedUpdate = AccessTools.Method(typeof(EntityStates.EntityState), "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(BepInEx.Logging.LogLevel.Error,
                    "「状态计时补偿」补丁失败：取不到 EntityStates.EntityState.FixedUpdate。");
                return;
            }
            harmony.Patch(fixedUpdate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(TimeStop), "EntityStateFixedUpdatePostfix")));
            Log(BepInEx.Logging.LogLevel.Info,
                "补丁已挂载：EntityStates.EntityState.FixedUpdate <- EntityStateFixedUpdatePostfix（时间停止期间，施法者身上不吃攻速的状态按真实时间走）");
        }

        /// <summary>
        /// Adds fixedDeltaTime × (_boost − 1) to fixedAge for the caster's matching states, so
        /// their timers advance _boost times per step; with a boost of 4 and a 0.02 step, each step
        /// adds 0.06 on top of the normal 0.02.
        /// </summary>
        public static void EntityStateFixedUpdatePostfix(EntityStates.EntityState __instance)
        {
            try
            {
                if (!IsBoosting || __instance == null || _casterObject == null) return;
                var machine = __instance.outer;
                // Only state machines on the caster's own GameObject are touched.
                if (machine == null || machine.gameObject != _casterObject) return;
                if (!IsCompensatedState(__instance.GetType())) return;

                var ageField = ResolveFixedAgeField();
                if (ageField == null) return;
                float extra = Time.fixedDeltaTime * (_boost - 1f);
                if (extra <= 0f) return;

                // Convert.ToSingle unboxes the reflected value whatever numeric type it carries.
                float age = Convert.ToSingle(ageField.GetValue(__instance));
                ageField.SetValue(__instance, age + extra);
                if (!_stateClockLogged)
                {
                    _stateClockLogged = true;
                    Log(BepInEx.Logging.LogLevel.Info,
                        "状态计时补偿已生效：" + __instance.GetType().Name + " 的 fixedAge 每步额外 +"
                        + extra.ToString("0.####") + " 秒（按真实时间推进，换弹 / 瞄准镜不会卡住）。");
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is logged; later ones are swallowed without output.
                if (!_stateClockErrorLogged)
                {
                    _stateClockErrorLogged = true;
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "状态计时补偿异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static bool IsCompensatedState(Type stateType)
        {
            // A null type or an empty name counts as not compensated.
            string full = stateType == null ? null : stateType.FullName;
            if (string.IsNullOrEmpty(full)) return false;
            for (int i = 0; i < CompensatedStateTypePrefixes.Length; i++)
                if (full.StartsWith(CompensatedStateTypePrefixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        private static FieldInfo ResolveFixedAgeField()
        {
            if (_fixedAgeResolved) return _fixedAgeField;
            _fixedAgeResolved = true;
            var t = typeof(EntityStates.EntityState);
            // Tries a plain field first, then the compiler backing field of an auto-property.
            _fixedAgeField = AccessTools.Field(t, "fixedAge") ?? AccessTools.Field(t, "<fixedAge>k__BackingField");
            if (_fixedAgeField == null)
                Log(BepInEx.Logging.LogLevel.Warning,
                    "状态计时补偿未生效：取不到 EntityState.fixedAge（时间停止期间换弹 / 瞄准镜可能卡住，其余功能不受影响）。");
            return _fixedAgeField;
        }

        /// <summary>
        /// Postfixes both override methods; if either is missing it logs an error and patches
        /// neither.
        /// </summary>
        private static void PatchCameraTransitions(HarmonyLib.Harmony harmony)
        {
            var t = typeof(RoR2.CameraTargetParams);
            var add = AccessTools.Method(t, "AddParamsOverride");
            var remove = AccessTools.Method(t, "RemoveParamsOverride");
            if (add == null || remove == null)
            {
                Log(BepInEx.Logging.LogLevel.Error,
                    "「镜头过渡补偿」补丁失败：取不到 CameraTargetParams 的 AddParamsOverride / RemoveParamsOverride。");
                return;
            }
            harmony.Patch(add,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(TimeStop), "AddParamsOverridePostfix")));
            harmony.Patch(remove,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(TimeStop), "RemoveParamsOverridePostfix")));
            Log(BepInEx.Logging.LogLevel.Info,
                "补丁已挂载：RoR2.CameraTargetParams.AddParamsOverride / RemoveParamsOverride <- AddParamsOverridePostfix / RemoveParamsOverridePostfix（时间停止期间镜头过渡按真实时间走）");
        }

        /// <summary>
        /// Argument index 1 is read as the transition duration, and the override behind the
        /// returned handle gets enterEndTime = Time.time + duration × _timeScale; with 0.5 s and a
        /// scale of 0.01 that is 0.005 scaled seconds, which passes in 0.5 real seconds.
        /// </summary>
        public static void AddParamsOverridePostfix(object[] __args, object __result)
        {
            try
            {
                if (!IsBoosting) return;
                float duration = ArgAsFloat(__args, 1);
                // A missing, non-float or zero duration leaves the override untouched.
                if (duration <= 0f) return;
                object handle = OverrideTarget(__result);
                if (handle == null) return;
                var enterEnd = ResolveOverrideField(ref _overrideEnterEndField, "enterEndTime");
                if (enterEnd == null) return;
                enterEnd.SetValue(handle, Time.time + duration * _timeScale);
                LogCameraFixOnce("淡入");
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "镜头过渡补偿异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void RemoveParamsOverridePostfix(object[] __args)
        {
            try
            {
                if (!IsBoosting) return;
                float duration = ArgAsFloat(__args, 1);
                if (duration <= 0f) return;
                // Removal has no useful return value, so the handle is taken from the first
                // argument.
                object handle = OverrideTarget(__args == null || __args.Length == 0 ? null : __args[0]);
                if (handle == null) return;
                var exitEnd = ResolveOverrideField(ref _overrideExitEndField, "exitEndTime");
                if (exitEnd == null) return;
                exitEnd.SetValue(handle, Time.time + duration * _timeScale);
                LogCameraFixOnce("淡出");
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "镜头过渡补偿异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the handle and override types by name on the first call; if either is missing,
        /// every later call returns null without retrying.
        /// </summary>
        private static object OverrideTarget(object handle)
        {
            if (handle == null) return null;
            if (!_cameraResolved)
            {
                _cameraResolved = true;
                var handleType = AccessTools.TypeByName("CameraParamsOverrideHandle");
                var overrideType = AccessTools.TypeByName("CameraParamsOverride");
                _overrideTargetField = handleType == null ? null : AccessTools.Field(handleType, "target");
                if (_overrideTargetField == null || overrideType == null)
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "镜头过渡补偿未生效：取不到 CameraParamsOverrideHandle.target / CameraParamsOverride。");
                _overrideType = overrideType;
            }
            if (_overrideTargetField == null || _overrideType == null) return null;
            return _overrideTargetField.GetValue(handle);
        }

        /// <summary>
        /// Only a non-null result is cached; a null lookup is retried on the next call.
        /// </summary>
        private static FieldInfo ResolveOverrideField(ref FieldInfo cache, string name)
        {
            if (cache != null) return cache;
            cache = _overrideType == null ? null : AccessTools.Field(_overrideType, name);
            return cache;
        }

        /// <summary>
        /// Out-of-range index or a non-float value yields 0, which both postfixes treat as no
        /// transition.
        /// </summary>
        private static float ArgAsFloat(object[] args, int index)
        {
            if (args == null || index < 0 || index >= args.Length) return 0f;
            object v = args[index];
            return v is float f ? f : 0f;
        }

        private static void LogCameraFixOnce(string direction)
        {
            if (_cameraLogged) return;
            _cameraLogged = true;
            Log(BepInEx.Logging.LogLevel.Info,
                "镜头过渡补偿已生效：镜头参数" + direction + "按真实时间走完（时间停止期间开镜 / 收镜的视角缩放不会卡住）。");
        }

        /// <summary>
        /// Replaces any running stop, then records the new caster and options and starts
        /// ObjectTimeStop; any exception is logged and leaves whatever state was already written.
        /// </summary>
        public static void Start(
            RoR2.CharacterBody caster, float duration, string mode, float timeScale,
            bool compensateJump, bool freezeProjectiles, bool freezeAllies, bool ignoreFallDamage)
        {
            try
            {
                // End runs first so ObjectTimeStop is stopped and the previous immunity is queued
                // for release before the shared fields are overwritten.
                if (_until > 0f) End();
                if (caster == null || caster.gameObject == null)
                {
                    Log(BepInEx.Logging.LogLevel.Warning, "时间停止未触发：认不出施法者（为避免把自己也冻住，本次跳过）。");
                    return;
                }

                _compensateJump = false;

                _caster = caster;
                _casterObject = caster == null ? null : caster.gameObject;
                _casterTeam = caster != null && caster.teamComponent != null
                    ? caster.teamComponent.teamIndex : TeamIndex.Neutral;
                _freezeProjectiles = freezeProjectiles;
                _freezeAllies = freezeAllies;
                _ignoreFallDamage = ignoreFallDamage;
                // A negative duration becomes zero, which puts the deadline at the current time,
                // so the next Tick treats the stop as expired.
                _duration = Mathf.Max(0f, duration);
                // Unscaled time keeps the deadline independent of any Time.timeScale change.
                _until = Time.unscaledTime + _duration;
                // Zero makes the first Diagnose call log right away.
                _nextDiagnose = 0f;
                _skillStateReleased = false;
                _startStage = RoR2.Stage.instance;
                _compensatedMoveSpeed = 0f;
                _castSkill = CastSkill;
                _castStateType = null;
                if (_castSkill != null)
                {
                    var machine = _castSkill.stateMachine;
                    // Captured here so TryReleaseSkillState can tell whether the skill is still in
                    // the state it was cast from.
                    if (machine != null && machine.state != null) _castStateType = machine.state.GetType();
                }

                // ObjectTimeStop gets the same deadline; Tick keeps it in sync after extensions.
                ObjectTimeStop.Begin(caster, _until, freezeProjectiles);
                // Runs after _caster and _ignoreFallDamage are set, since it reads both.
                ApplyFallDamageImmunity();
                if (!_logged)
                {
                    _logged = true;
                    Log(BepInEx.Logging.LogLevel.Info,
                        "时间停止开始：" + Mathf.Max(0f, duration).ToString("0.##")
                        + " 秒，方式=逐对象停止（全图 / Player 阵营以外 / ×0），施法者 "
                        + (_casterObject == null ? "未知" : _casterObject.name)
                        + " 与其它玩家不受影响；无全局时间缩放、无属性补偿。");
                }
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Error,
                    "开始时间停止异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// The buff is tried first; the bodyFlags bit is used only when no usable buff is found or
        /// adding it fails. A release still pending from the previous stop is carried out first.
        /// </summary>
        private static void ApplyFallDamageImmunity()
        {
            // Does nothing unless the option is on and a caster exists.
            if (!_ignoreFallDamage || _caster == null) return;
            // A release still pending from the previous stop is carried out now; otherwise
            // SetBodyFlag would see _bodyFlagsSaved already true and keep the older saved value.
            if (_fallBuffApplied || _bodyFlagsSaved) RestoreFallDamageImmunity();
            _fallImmunityBody = _caster;
            // Cancels any scheduled release, so GuardTick does not remove the immunity just
            // granted.
            _fallImmunityReleaseAt = 0f;
            if (TryAddFallDamageBuff()) return;
            SetBodyFlag(BodyFlagIgnoreFallDamage, true);
        }

        /// <summary>
        /// Starts the grace timer only when a buff or flag was actually applied; with a grace of 2
        /// s, an End at real time 50 releases at 52.
        /// </summary>
        private static void ScheduleFallImmunityRelease()
        {
            if (!_ignoreFallDamage) return;
            if (!_fallBuffApplied && !_bodyFlagsSaved) return;
            _fallImmunityReleaseAt = Time.unscaledTime + FallImmunityGrace;
        }

        /// <summary>
        /// Only place where a scheduled release is carried out, so it has to be called regularly,
        /// including after the stop has ended.
        /// </summary>
        public static void GuardTick()
        {
            try
            {
                if (_fallImmunityReleaseAt > 0f && Time.unscaledTime >= _fallImmunityReleaseAt)
                    RestoreFallDamageImmunity();
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "守卫检查异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only after a scale was applied, once it has been undone and no stop is active; a
        /// fixed step below half the saved one, such as 0.0002 against 0.02, or a timeScale off by
        /// more than 0.0001, counts as leftover and is written back.
        /// </summary>
        private static void GuardUnityTimestep()
        {
            if (!_timestepDirty || _scaleApplied || IsActive) return;
            bool fixedStepBroken = Time.fixedDeltaTime < _savedFixedDelta * 0.5f;
            bool scaleBroken = Mathf.Abs(Time.timeScale - _savedTimeScale) > 0.0001f;
            if (!fixedStepBroken && !scaleBroken)
            {
                _timestepDirty = false;
                return;
            }
            Log(BepInEx.Logging.LogLevel.Warning,
                "Unity 时间参数残留（FixedUpdate 频率会被压到原来的几分之一）：timeScale "
                + Time.timeScale.ToString("0.####") + " -> " + _savedTimeScale.ToString("0.####")
                + "，fixedDeltaTime " + Time.fixedDeltaTime.ToString("0.######")
                + " -> " + _savedFixedDelta.ToString("0.######") + "，已强制还原。");
            Time.timeScale = _savedTimeScale;
            Time.fixedDeltaTime = _savedFixedDelta;
            _timestepDirty = false;
        }

        /// <summary>
        /// Undoes whichever immunity route was used, on the recorded body or else the caster, then
        /// clears the schedule.
        /// </summary>
        private static void RestoreFallDamageImmunity()
        {
            if (!_ignoreFallDamage) return;
            RoR2.CharacterBody body = _fallImmunityBody != null ? _fallImmunityBody : _caster;
            if (_fallBuffApplied)
            {
                // The flag is cleared before removal, so a removal that throws is not retried.
                _fallBuffApplied = false;
                if (body != null && _fallBuff != null)
                {
                    try
                    {
                        var def = _fallBuff as RoR2.BuffDef;
                        // Removes through the same BuffDef or BuffIndex overload that
                        // TryAddFallDamageBuff used to add it.
                        if (def != null) body.RemoveBuff(def);
                        else if (_fallBuff is RoR2.BuffIndex) body.RemoveBuff((RoR2.BuffIndex)_fallBuff);
                    }
                    catch (Exception ex)
                    {
                        Log(BepInEx.Logging.LogLevel.Warning,
                            "移除无视摔落伤害 buff 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                    }
                }
            }
            if (_bodyFlagsSaved)
            {
                _bodyFlagsSaved = false;
                if (body != null)
                {
                    FieldInfo flags = BodyFlagsField();
                    if (flags != null)
                    {
                        // Writes back the whole value saved before the bit was set, converted back
                        // to the field's enum type.
                        try { flags.SetValue(body, Enum.ToObject(flags.FieldType, _savedBodyFlagsRaw)); }
                        catch (Exception ex)
                        {
                            Log(BepInEx.Logging.LogLevel.Warning,
                                "恢复 bodyFlags 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                        }
                    }
                }
            }
            _fallImmunityReleaseAt = 0f;
            _fallImmunityBody = null;
        }

        /// <summary>
        /// Returns true only when the buff was added; an unknown value type or an exception returns
        /// false so the caller falls back to bodyFlags.
        /// </summary>
        private static bool TryAddFallDamageBuff()
        {
            object buff = FallDamageBuff();
            if (buff == null || _caster == null) return false;
            try
            {
                var def = buff as RoR2.BuffDef;
                if (def != null) _caster.AddBuff(def);
                else if (buff is RoR2.BuffIndex) _caster.AddBuff((RoR2.BuffIndex)buff);
                else
                {
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "IgnoreFallDamage 的类型不认识（" + buff.GetType().Name + "），改用 bodyFlags 兜底。");
                    return false;
                }
                _fallBuffApplied = true;
                Log(BepInEx.Logging.LogLevel.Info,
                    "时间停止：施法者本轮无视摔落伤害（官方 buff，" + buff.GetType().Name + "）。");
                return true;
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "套用无视摔落伤害 buff 失败（改用 bodyFlags）：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the static GlobalEventManager.IgnoreFallDamage field once and keeps it only if it
        /// is a BuffDef or BuffIndex.
        /// </summary>
        private static object FallDamageBuff()
        {
            if (_fallBuffLooked) return _fallBuff;
            _fallBuffLooked = true;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(RoR2.GlobalEventManager), "IgnoreFallDamage");
                object value = field == null ? null : field.GetValue(null);
                _fallBuff = (value is RoR2.BuffDef || value is RoR2.BuffIndex) ? value : null;
                if (_fallBuff == null)
                    Log(BepInEx.Logging.LogLevel.Warning, "GlobalEventManager.IgnoreFallDamage 拿不到可用的 buff（"
                        + (field == null ? "字段不存在" : "实际类型 " + (value == null ? "null" : value.GetType().Name))
                        + "），改用 bodyFlags 兜底。");
            }
            catch (Exception ex)
            {
                _fallBuff = null;
                Log(BepInEx.Logging.LogLevel.Warning,
                    "读取 GlobalEventManager.IgnoreFallDamage 异常：" + ex.GetType().Name + " " + ex.Message);
            }
            return _fallBuff;
        }

        /// <summary>
        /// Saves the original value only on the first set, then ORs or clears the bit; for example,
        /// a current value of 4 with bit 1 becomes 5.
        /// </summary>
        private static void SetBodyFlag(int bit, bool on)
        {
            if (_caster == null) return;
            FieldInfo flags = BodyFlagsField();
            if (flags == null) return;
            try
            {
                // The enum is read as an int through Convert and written back through
                // Enum.ToObject, so the bit arithmetic works whatever the enum type is.
                int current = Convert.ToInt32(flags.GetValue(_caster));
                if (on && !_bodyFlagsSaved)
                {
                    _savedBodyFlagsRaw = current;
                    _bodyFlagsSaved = true;
                }
                int next = on ? (current | bit) : (current & ~bit);
                flags.SetValue(_caster, Enum.ToObject(flags.FieldType, next));
                if (on)
                    Log(BepInEx.Logging.LogLevel.Info, "时间停止：施法者本轮无视摔落伤害（bodyFlags 兜底）。");
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "修改 bodyFlags 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Looked up on every call; there is no cache.
        /// </summary>
        private static FieldInfo BodyFlagsField()
        {
            return AccessTools.Field(typeof(RoR2.CharacterBody), "bodyFlags");
        }

        /// <summary>
        /// Marks stats dirty and recalculates; each step has its own catch, so a failed
        /// recalculation is still logged after marking succeeded.
        /// </summary>
        private static void ForceRecalculateStats()
        {
            if (_caster == null) return;
            try
            {
                _caster.MarkAllStatsDirty();
                try { _caster.RecalculateStats(); }
                catch (Exception ex)
                {
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "属性重算异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "标记属性变脏异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Zeroing _until makes IsActive false and Caster null, and Tick returns at once from then
        /// on; the caster fields themselves stay set.
        /// </summary>
        public static void End()
        {
            _until = 0f;
            ObjectTimeStop.End();
            ScheduleFallImmunityRelease();
        }

        /// <summary>
        /// For each slot skill the filter selects, takes dt seconds back off baseRechargeStopwatch,
        /// clamped at zero; 1.5 with dt 0.02 becomes 1.48, and 0.01 becomes 0.
        /// </summary>
        private static void FreezeCasterCooldowns(float dt)
        {
            if (dt <= 0f || _caster == null || FreezeCooldownFilter == null) return;
            var locator = _caster.skillLocator;
            if (locator == null) return;
            if (_cdStopwatchField == null)
                _cdStopwatchField = AccessTools.Field(typeof(RoR2.GenericSkill), "baseRechargeStopwatch");
            if (_cdStopwatchField == null) return;

            // Only the four slot skills are handled; other skills on the body are ignored.
            var skills = new RoR2.GenericSkill[4] { locator.primary, locator.secondary, locator.utility, locator.special };
            for (int i = 0; i < skills.Length; i++)
            {
                var skill = skills[i];
                if (skill == null) continue;
                bool subtract;
                // A filter exception skips that skill instead of stopping the loop.
                try { subtract = FreezeCooldownFilter(skill); } catch (Exception) { continue; }
                if (!subtract) continue;
                try
                {
                    var value = _cdStopwatchField.GetValue(skill);
                    if (value is float)
                    {
                        float stopwatch = (float)value - dt;
                        // Non-float values are left as they are.
                        _cdStopwatchField.SetValue(skill, stopwatch < 0f ? 0f : stopwatch);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// End conditions are checked first, so a stop that is over never refreshes ObjectTimeStop
        /// or touches cooldowns; any exception is logged and the stop keeps running.
        /// </summary>
        public static void Tick(float refreshInterval)
        {
            if (_until <= 0f) return;
            try
            {
                // Keeps this class in step when ObjectTimeStop has ended its own side.
                if (!ObjectTimeStop.IsActive) { End(); return; }
                if (RoR2.Stage.instance != _startStage) { End(); return; }
                // On expiry an extension moves both the deadline and _duration, keeping the start
                // time fixed: start 5, duration 5, deadline 10, extend 3 gives deadline 13,
                // duration 8, start still 5.
                if (Time.unscaledTime >= _until)
                {
                    float extend = 0f;
                    if (ExtendOnExpire != null)
                    {
                        try { extend = ExtendOnExpire(); }
                        catch (Exception ex)
                        {
                            extend = 0f;
                            Log(BepInEx.Logging.LogLevel.Warning,
                                "时间停止续期异常（按到期处理）：" + ex.GetType().Name + " " + ex.Message);
                        }
                    }
                    if (extend > 0f)
                    {
                        _until = Time.unscaledTime + extend;
                        _duration += extend;
                        ObjectTimeStop.SetUntil(_until);
                    }
                    else
                    {
                        End(); return;
                    }
                }
                // A destroyed, healthless or dead caster ends the stop.
                if (_caster == null || _caster.healthComponent == null || !_caster.healthComponent.alive)
                {
                    End(); return;
                }
                ObjectTimeStop.SetUntil(_until);
                // Each call takes back one fixed step of recharge from the selected skills.
                FreezeCasterCooldowns(Time.fixedDeltaTime);
                TryReleaseSkillState();
                Diagnose();
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "时间停止刷新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Fires once per stop at start time plus ReleaseSkillStateAfter; a start at 5 with 0.1
        /// fires from 5.1, and the flag is set before the attempt so a failure is not retried.
        /// </summary>
        private static void TryReleaseSkillState()
        {
            if (_skillStateReleased || ReleaseSkillStateAfter <= 0f || _castSkill == null) return;
            if (Time.unscaledTime < (_until - _duration + ReleaseSkillStateAfter)) return;
            _skillStateReleased = true;
            try
            {
                var machine = _castSkill.stateMachine;
                if (machine == null || machine.state == null) return;
                // If no state was captured at Start, any current state is sent to main.
                if (_castStateType != null && machine.state.GetType() != _castStateType) return;
                string name = machine.state.GetType().Name;
                machine.SetNextStateToMain();
                Log(BepInEx.Logging.LogLevel.Info,
                    "极性力场：技能动作已收尾（" + name + " -> 主状态），时间停止期间你可以完全自由行动。");
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "收尾技能动作异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// The state name is read on every call, but the log line is limited to one per
        /// DiagnoseInterval real seconds.
        /// </summary>
        private static void Diagnose()
        {
            try
            {
                if (_caster == null) return;
                var locator = _caster.skillLocator;
                var utility = locator == null ? null : locator.utility;
                var skillMachine = utility == null ? null : utility.stateMachine;
                string state = "?";
                if (skillMachine != null && skillMachine.state != null) state = skillMachine.state.GetType().Name;
                if (Time.unscaledTime < _nextDiagnose) return;
                _nextDiagnose = Time.unscaledTime + DiagnoseInterval;
                string cd = utility == null ? "?" : utility.cooldownRemaining.ToString("0.##") + "s";
                Log(BepInEx.Logging.LogLevel.Info,
                      "[诊断] 剩 " + (_until - Time.unscaledTime).ToString("0.##")
                    + "s | 移速 " + _caster.moveSpeed.ToString("0.#")
                    + "（补偿目标 " + _compensatedMoveSpeed.ToString("0.#") + "） | timeScale " + Time.timeScale.ToString("0.####")
                    + " | 状态 " + state + " | 冷却剩余 " + cd);
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "诊断异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current Time values, then scales fixedDeltaTime by the same factor as
        /// timeScale so the number of fixed steps per real second stays the same; 0.02 × 0.01 =
        /// 0.0002, floored at 0.0001.
        /// </summary>
        private static void EnterScale()
        {
            if (_scaleApplied) return;
            _savedTimeScale = Time.timeScale;
            _savedFixedDelta = Time.fixedDeltaTime;
            _savedMaxDelta = Time.maximumDeltaTime;
            Time.timeScale = _timeScale;
            Time.fixedDeltaTime = Mathf.Max(0.0001f, _savedFixedDelta * _timeScale);
            // maximumDeltaTime is written back with its own saved value.
            Time.maximumDeltaTime = _savedMaxDelta;
            _scaleApplied = true;
            _timestepDirty = true;
            // Reset right before the check, so the message is logged on every entry into scaling.
            _scaleLogged = false;
            if (_caster != null) _caster.MarkAllStatsDirty();
            if (!_scaleLogged)
            {
                _scaleLogged = true;
                Log(BepInEx.Logging.LogLevel.Info,
                    "时间缩放已启用：timeScale " + _savedTimeScale.ToString("0.###") + " -> " + _timeScale.ToString("0.####")
                    + "，fixedDeltaTime " + _savedFixedDelta.ToString("0.####") + " -> "
                    + Time.fixedDeltaTime.ToString("0.#####")
                    + "（步频保持 " + Mathf.RoundToInt(1f / Time.fixedDeltaTime * _timeScale).ToString()
                    + " 次/秒，画面不会卡顿）");
            }
        }

        /// <summary>
        /// Enters scaling if needed; otherwise re-applies the target values when something else has
        /// changed them.
        /// </summary>
        private static void MaintainScale()
        {
            if (!_scaleApplied) { EnterScale(); return; }
            float targetDelta = Mathf.Max(0.0001f, _savedFixedDelta * _timeScale);
            if (Mathf.Abs(Time.timeScale - _timeScale) > 0.00001f) Time.timeScale = _timeScale;
            if (Mathf.Abs(Time.fixedDeltaTime - targetDelta) > 0.0000001f) Time.fixedDeltaTime = targetDelta;
        }

        /// <summary>
        /// Restores the Time values if scaling was applied, undoes every caster adjustment and
        /// boosted projectile, then clears the caster, stage and cast skill fields.
        /// </summary>
        private static void ExitScale()
        {
            if (_scaleApplied)
            {
                Time.timeScale = _savedTimeScale;
                Time.fixedDeltaTime = _savedFixedDelta;
                Time.maximumDeltaTime = _savedMaxDelta;
                _scaleApplied = false;
                _timestepDirty = false;
            }
            RestoreCasterVelocity();
            RestoreGravity();
            RestoreTurnSpeed();
            RestoreCasterVisuals();
            RestoreBoostedProjectiles();
            _animatorBases.Clear();
            _casterAnimators = null;
            _animatorOwner = null;
            _boostedProjectiles.Clear();
            // Recalculation lets stats be rebuilt without the compensation multipliers.
            if (_caster != null)
            {
                _caster.MarkAllStatsDirty();
                try { _caster.RecalculateStats(); }
                catch (Exception ex)
                {
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "属性重算异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            _compensatedMoveSpeed = 0f;
            _caster = null;
            _casterObject = null;
            _startStage = null;
            _castSkill = null;
            _castStateType = null;
        }

        /// <summary>
        /// Applies _boost to the caster's animators, gravity and turn speed, advances unfrozen
        /// cooldowns, shortens the unground timer and speeds up the caster's projectiles.
        /// </summary>
        private static void CompensateCaster()
        {
            RoR2.CharacterBody body = _caster;
            if (body == null) return;

            if (ForceCompensate && _compensatedMoveSpeed > 0f && body.moveSpeed < _compensatedMoveSpeed * 0.5f)
                ForceRecalculateStats();

            // Animators are collected again whenever the body changes, including inactive
            // children.
            if (_casterAnimators == null || _animatorOwner != body)
            {
                _casterAnimators = body.GetComponentsInChildren<Animator>(true);
                _animatorOwner = body;
            }
            for (int i = 0; i < _casterAnimators.Length; i++)
            {
                var anim = _casterAnimators[i];
                if (anim == null) continue;
                float current = anim.speed;
                float baseline;
                // A speed that no longer equals baseline × _boost means something else set it, so
                // it becomes the new baseline; baseline 1 with boost 4 gives 4, and a game value
                // of 1.2 gives a new baseline of 1.2 and a speed of 4.8.
                if (!_animatorBases.TryGetValue(anim, out baseline)
                    || Mathf.Abs(current - baseline * _boost) > 0.0001f)
                    baseline = current;
                _animatorBases[anim] = baseline;
                anim.speed = baseline * _boost;
            }
            var motor = body.characterMotor;
            if (motor != null)
            {
                if (!_gravityCaptured)
                {
                    _baseGravityScale = motor.gravityScale;
                    _gravityCaptured = true;
                }
                // Gravity scales with the square of the boost when jumps are compensated, because
                // running motion k times faster needs k² times the acceleration to keep the same
                // arc.
                motor.gravityScale = _compensateJump
                    ? (_baseGravityScale * _boost * _boost)
                    : _baseGravityScale;
            }
            var dir = body.characterDirection;
            if (dir != null)
            {
                if (!_turnCaptured)
                {
                    _baseTurnSpeed = dir.turnSpeed;
                    _turnCaptured = true;
                }
                dir.turnSpeed = _baseTurnSpeed * _boost;
            }
            if (!_compensateLogged)
            {
                _compensateLogged = true;
                Log(BepInEx.Logging.LogLevel.Info,
                    "施法者补偿已生效：移速×" + _boost.ToString("0.##")
                    + "（" + body.moveSpeed.ToString("0.##") + "）"
                    + "、加速度×" + (_boost * _boost).ToString("0.##")
                    + "（" + body.acceleration.ToString("0.##") + "）"
                    + "、攻速×" + _boost.ToString("0.##")
                        + "、重力×" + (_compensateJump ? (_boost * _boost).ToString("0.##") : "1")
                    + "、转身×" + _boost.ToString("0.##") + "。");
            }

            // The extra time is the part removed by scaling: with an unscaled delta of 0.016 and a
            // scale of 0.01, 0.016 × 0.01 + 0.01584 = 0.016.
            AdvanceCooldowns(body, Time.unscaledDeltaTime * (1f - _timeScale));
            CompensateUnground();
            BoostOwnProjectiles();
        }

        /// <summary>
        /// Takes an extra fixedDeltaTime × (_boost − 1) off the motor's forced-unground counter
        /// each call and clears the flag once the counter reaches zero.
        /// </summary>
        private static void CompensateUnground()
        {
            if (_boost <= 1.0001f) return;
            RoR2.CharacterMotor motor = _caster == null ? null : _caster.characterMotor;
            if (motor == null) return;
            KinematicCharacterController.KinematicCharacterMotor kcm = motor.Motor;
            if (kcm == null) return;
            if (!ResolveUngroundFields()) return;

            float counter = (float)_ungroundTimeField.GetValue(kcm);
            bool must = (bool)_ungroundFlagField.GetValue(kcm);
            // An expired counter with the flag still set is cleared here as well.
            if (counter <= 0f)
            {
                if (must) _ungroundFlagField.SetValue(kcm, false);
                return;
            }
            float extra = Time.fixedDeltaTime * (_boost - 1f);
            if (extra <= 0f) return;
            counter -= extra;
            if (counter <= 0f)
            {
                counter = 0f;
                _ungroundFlagField.SetValue(kcm, false);
            }
            _ungroundTimeField.SetValue(kcm, counter);
            if (!_ungroundLogged)
            {
                _ungroundLogged = true;
                Log(BepInEx.Logging.LogLevel.Info,
                    "时间停止：起跳的「强制离地」计时器已按真实时间补推进（每步额外减 " + extra.ToString("0.####") + "s），落地后可以立刻再跳。");
            }
        }

        /// <summary>
        /// Resolves both fields once; if either is missing, the warning is logged once and every
        /// later call returns false.
        /// </summary>
        private static bool ResolveUngroundFields()
        {
            if (_ungroundResolved) return _ungroundTimeField != null && _ungroundFlagField != null;
            _ungroundResolved = true;
            var t = typeof(KinematicCharacterController.KinematicCharacterMotor);
            _ungroundTimeField = AccessTools.Field(t, "_mustUngroundTimeCounter");
            _ungroundFlagField = AccessTools.Field(t, "_mustUnground");
            if (_ungroundTimeField == null || _ungroundFlagField == null)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "「落地后再跳」补偿未生效：取不到 KCC 的 _mustUnground / _mustUngroundTimeCounter 字段（时间停止期间落地后可能跳不起来）。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds extra to the recharge stopwatch of each slot skill the filter does not select; the
        /// field is looked up on every call.
        /// </summary>
        private static void AdvanceCooldowns(RoR2.CharacterBody body, float extra)
        {
            if (extra <= 0f) return;
            var locator = body.skillLocator;
            if (locator == null) return;
            FieldInfo f = AccessTools.Field(typeof(RoR2.GenericSkill), "baseRechargeStopwatch");
            if (f == null) return;
            var skills = new RoR2.GenericSkill[4] { locator.primary, locator.secondary, locator.utility, locator.special };
            for (int i = 0; i < skills.Length; i++)
            {
                var skill = skills[i];
                if (skill == null) continue;
                if (FreezeCooldownFilter != null)
                {
                    try { if (FreezeCooldownFilter(skill)) continue; }
                    catch (Exception) { }
                }
                try
                {
                    object value = f.GetValue(skill);
                    if (value is float)
                        f.SetValue(skill, (float)value + extra);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Multiplies desiredForwardSpeed of each caster-owned ProjectileSimple by _boost once,
        /// then calls SetForwardSpeed through reflection so the new speed takes effect.
        /// </summary>
        private static void BoostOwnProjectiles()
        {
            if (_casterObject == null) return;
            System.Collections.IEnumerable instances = GetProjectileInstances();
            if (instances == null) return;
            foreach (var item in instances)
            {
                var controller = item as RoR2.Projectile.ProjectileController;
                if (controller == null || controller.gameObject == null) continue;
                if (controller.owner != _casterObject) continue;
                var simple = controller.GetComponent<RoR2.Projectile.ProjectileSimple>();
                if (simple == null) continue;
                // The set stops a projectile from being boosted again on later calls.
                if (_boostedProjectiles.Contains(simple)) continue;
                try
                {
                    simple.desiredForwardSpeed *= _boost;
                    var setSpeed = AccessTools.Method(typeof(RoR2.Projectile.ProjectileSimple), "SetForwardSpeed");
                    if (setSpeed != null) setSpeed.Invoke(simple, null);
                    _boostedProjectiles.Add(simple);
                }
                catch (Exception ex)
                {
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "射弹提速异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes each stored baseline back, skipping animators that have been destroyed.
        /// </summary>
        private static void RestoreCasterVisuals()
        {
            foreach (var pair in _animatorBases)
            {
                Animator anim = pair.Key;
                if (anim != null) anim.speed = pair.Value;
            }
        }

        /// <summary>
        /// Scales the motor's velocity once per stop and records the factor, so
        /// RestoreCasterVelocity can divide by the same value.
        /// </summary>
        private static void ScaleCasterVelocityUp(float factor)
        {
            if (Mathf.Abs(factor - 1f) < 0.0001f) return;
            if (_velocityScaled) return;
            RoR2.CharacterMotor motor = _caster == null ? null : _caster.characterMotor;
            if (motor == null) return;
            motor.velocity *= factor;
            _scaledMotor = motor;
            _scaledFactor = factor;
            _velocityScaled = true;
        }

        /// <summary>
        /// Divides by the recorded factor, falling back to the caster's current motor; with a
        /// factor of 4, a y velocity of −400 becomes −100 and is then capped at −80.
        /// </summary>
        private static void RestoreCasterVelocity()
        {
            if (!_velocityScaled) return;
            _velocityScaled = false;
            RoR2.CharacterMotor motor = _scaledMotor;
            _scaledMotor = null;
            if (motor == null) motor = _caster == null ? null : _caster.characterMotor;
            if (motor == null || Mathf.Abs(_scaledFactor - 1f) < 0.0001f) return;
            motor.velocity /= _scaledFactor;
            if (motor.velocity.y < -MaxSafeFallSpeed)
            {
                float was = motor.velocity.y;
                motor.velocity = new Vector3(motor.velocity.x, -MaxSafeFallSpeed, motor.velocity.z);
                Log(BepInEx.Logging.LogLevel.Warning,
                    "时间停止结束：下坠速度 " + was.ToString("0.##")
                    + " m/s 不正常（已压回 " + MaxSafeFallSpeed.ToString() + " m/s），避免巨额摔落伤害。");
            }
        }

        /// <summary>
        /// Writes back the captured turn speed and clears the capture so the next stop records a
        /// fresh value.
        /// </summary>
        private static void RestoreTurnSpeed()
        {
            if (!_turnCaptured) return;
            RoR2.CharacterDirection dir = _caster == null ? null : _caster.characterDirection;
            if (dir != null) dir.turnSpeed = _baseTurnSpeed;
            _turnCaptured = false;
        }

        /// <summary>
        /// Divides each tracked projectile's speed by _boost and reapplies it; ExitScale clears the
        /// set afterwards.
        /// </summary>
        private static void RestoreBoostedProjectiles()
        {
            if (_boostedProjectiles.Count == 0) return;
            var setSpeed = AccessTools.Method(typeof(RoR2.Projectile.ProjectileSimple), "SetForwardSpeed");
            foreach (var simple in _boostedProjectiles)
            {
                if (simple == null) continue;
                try
                {
                    simple.desiredForwardSpeed /= _boost;
                    if (setSpeed != null) setSpeed.Invoke(simple, null);
                }
                catch (Exception ex)
                {
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "射弹速度还原异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes back the saved gravity scale and clears the capture flag.
        /// </summary>
        private static void RestoreGravity()
        {
            if (!_gravityCaptured) return;
            RoR2.CharacterBody body = _caster;
            RoR2.CharacterMotor motor = body == null ? null : body.characterMotor;
            if (motor != null) motor.gravityScale = _baseGravityScale;
            _gravityCaptured = false;
        }

        /// <summary>
        /// After the game recalculates the caster's stats, scales the backing fields: with a boost
        /// of 2, moveSpeed 7 becomes 14, attackSpeed doubles and acceleration 80 becomes 320.
        /// </summary>
        public static void RecalculateStatsPostfix(RoR2.CharacterBody __instance)
        {
            try
            {
                if (!IsBoosting || __instance == null) return;
                if (__instance != _caster) return;
                ScaleStat(__instance, "moveSpeed", _boost);
                ScaleStat(__instance, "attackSpeed", _boost);
                ScaleStat(__instance, "acceleration", _boost * _boost);
                if (_compensateJump)
                    ScaleStat(__instance, "jumpPower", _boost);
                // Recorded so CompensateCaster can detect a later recalculation that dropped the
                // boost.
                _compensatedMoveSpeed = __instance.moveSpeed;
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning,
                    "施法者属性补偿异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Scales the compiler backing field of a CharacterBody auto-property; a missing field or a
        /// non-float value leaves the stat unchanged.
        /// </summary>
        private static void ScaleStat(RoR2.CharacterBody body, string propertyName, float factor)
        {
            FieldInfo field;
            if (!_statFields.TryGetValue(propertyName, out field))
            {
                field = AccessTools.Field(typeof(RoR2.CharacterBody), "<" + propertyName + ">k__BackingField");
                _statFields[propertyName] = field;
            }
            if (field == null) return;
            object value = field.GetValue(body);
            if (value is float) field.SetValue(body, (float)value * factor);
        }

        /// <summary>
        /// Freezes every eligible body, then, if enabled, every eligible projectile from
        /// ProjectileController's instance list.
        /// </summary>
        private static void FreezeExisting()
        {
            foreach (var body in RoR2.CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.gameObject == null) continue;
                if (ShouldFreezeBody(body)) Freeze(body.gameObject);
            }
            if (!_freezeProjectiles) return;
            System.Collections.IEnumerable instances = GetProjectileInstances();
            if (instances == null) return;
            foreach (var item in instances)
            {
                var controller = item as RoR2.Projectile.ProjectileController;
                if (controller == null || controller.gameObject == null) continue;
                if (ShouldFreezeProjectile(controller)) Freeze(controller.gameObject);
            }
        }

        /// <summary>
        /// Skips objects already frozen, the caster, and caster-team bodies when allies are exempt.
        /// </summary>
        private static bool ShouldFreezeBody(RoR2.CharacterBody body)
        {
            GameObject go = body.gameObject;
            if (_frozenObjects.Contains(go)) return false;
            if (go == _casterObject) return false;
            if (!_freezeAllies && body.teamComponent != null && body.teamComponent.teamIndex == _casterTeam) return false;
            return true;
        }

        /// <summary>
        /// Skips objects already frozen and the caster's own projectiles, and caster-team
        /// projectiles when allies are exempt.
        /// </summary>
        private static bool ShouldFreezeProjectile(RoR2.Projectile.ProjectileController controller)
        {
            GameObject go = controller.gameObject;
            if (_frozenObjects.Contains(go)) return false;
            if (controller.owner == _casterObject) return false;
            if (!_freezeAllies)
            {
                var team = go.GetComponent<RoR2.TeamFilter>();
                if (team != null && team.teamIndex == _casterTeam) return false;
            }
            return true;
        }

        /// <summary>
        /// Disables enabled unprotected behaviours, sets animator speeds to zero, pauses playing
        /// particle systems and makes a moving rigidbody kinematic, recording each change for
        /// Unfreeze.
        /// </summary>
        private static void Freeze(GameObject go)
        {
            FrozenTarget target = new FrozenTarget();
            target.gameObject = go;

            // The true argument includes inactive children.
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                if (behaviour == null || !behaviour.enabled) continue;
                if (IsProtected(behaviour)) continue;
                behaviour.enabled = false;
                target.disabled.Add(behaviour);
            }

            Animator[] anims = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < anims.Length; i++)
            {
                Animator anim = anims[i];
                if (anim == null || !anim.enabled) continue;
                target.animators.Add(anim);
                target.animatorSpeeds.Add(anim.speed);
                anim.speed = 0f;
            }

            ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                var ps = particles[i];
                if (ps != null && ps.isPlaying) ps.Pause();
            }

            Rigidbody rb = go.GetComponent<Rigidbody>();
            // Only the root object's rigidbody is handled, and only if it was not kinematic; its
            // velocities are saved before being zeroed.
            if (rb != null && !rb.isKinematic)
            {
                target.rigidbody = rb;
                target.rigidbodyWasKinematic = rb.isKinematic;
                target.rigidbodyVelocity = rb.velocity;
                target.rigidbodyAngularVelocity = rb.angularVelocity;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }

            _frozen.Add(target);
            _frozenObjects.Add(go);
        }

        /// <summary>
        /// Restores the rigidbody first, then animator speeds by index, then re-enables the
        /// recorded behaviours, skipping any that have been destroyed.
        /// </summary>
        private static void Unfreeze(FrozenTarget target)
        {
            if (target == null) return;
            if (target.rigidbody != null)
            {
                target.rigidbody.isKinematic = target.rigidbodyWasKinematic;
                target.rigidbody.velocity = target.rigidbodyVelocity;
                target.rigidbody.angularVelocity = target.rigidbodyAngularVelocity;
            }
            for (int i = 0; i < target.animators.Count; i++)
            {
                Animator anim = target.animators[i];
                if (anim != null) anim.speed = target.animatorSpeeds[i];
            }
            for (int i = 0; i < target.disabled.Count; i++)
            {
                MonoBehaviour behaviour = target.disabled[i];
                if (behaviour != null) behaviour.enabled = true;
            }
        }

        /// <summary>
        /// The is tests also match derived classes; the name set catches other types by exact short
        /// name.
        /// </summary>
        private static bool IsProtected(MonoBehaviour behaviour)
        {
            if (behaviour is RoR2.HealthComponent) return true;
            if (behaviour is RoR2.CharacterBody) return true;
            if (behaviour is RoR2.HurtBox) return true;
            if (behaviour is RoR2.TeamFilter) return true;
            if (behaviour is RoR2.SkillLocator) return true;
            if (behaviour is RoR2.CharacterModel) return true;
            if (behaviour is RoR2.ModelLocator) return true;
            if (behaviour is RoR2.CharacterDeathBehavior) return true;
            if (behaviour is RoR2.DeathRewards) return true;
            if (behaviour is RoR2.Inventory) return true;
            if (behaviour is RoR2.EquipmentSlot) return true;
            if (behaviour is RoR2.MinionOwnership) return true;
            if (behaviour is RoR2.InputBankTest) return true;
            if (behaviour is RoR2.CameraTargetParams) return true;
            if (behaviour is RoR2.SfxLocator) return true;
            if (behaviour is ChildLocator) return true;
            if (behaviour is RoR2.Projectile.ProjectileController) return true;
            return ProtectedTypeNames.Contains(behaviour.GetType().Name);
        }

        private static FieldInfo _projectileListField;
        private static bool _projectileListResolved;

        /// <summary>
        /// Reads the static instanceList field once; a missing field or a failed read yields null,
        /// which callers treat as no projectiles.
        /// </summary>
        private static System.Collections.IEnumerable GetProjectileInstances()
        {
            if (!_projectileListResolved)
            {
                _projectileListResolved = true;
                _projectileListField = AccessTools.Field(typeof(RoR2.Projectile.ProjectileController), "instanceList");
                if (_projectileListField == null)
                    Log(BepInEx.Logging.LogLevel.Warning,
                        "找不到 ProjectileController 的实例表（射弹不会单独处理，其余功能不受影响）。");
            }
            if (_projectileListField == null) return null;
            try { return _projectileListField.GetValue(null) as System.Collections.IEnumerable; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Messages are discarded until Init has provided a logger.
        /// </summary>
        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
