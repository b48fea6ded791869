/*
 * Stops time per object for each living character body not on the Player team and, optionally, for
 * projectiles not fired by that team, using Harmony patches on RoR2 and Unity code. Patch installs
 * the hooks once. Begin opens a session by creating an ObjectTimeStopHost: its Update rescans
 * every ScanInterval and ticks the clock, and its LateUpdate enforces transforms. Scan hands each
 * hit body to ObjectTimeStopClock.Mark with a short expiry, and the patched hooks ask
 * ObjectTimeStopClock whether their owner is slowed before zeroing speed, clocks, AI, state
 * machines or skill readiness. End, or destruction of the host, clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// Polarity Field 逐对象停止：
    /// 命中所有「非 Player 阵营」的角色 body、以及非 Player 阵营发射的射弹，
    /// 把它们自己的计时、速度、冷却、施法缩放到 TimeScaleFactor 倍（0 = 冻结）。
    /// 施法者自己的 teamIndex == Player，因而不在命中集合内、不受影响。
    /// 静态 + 加法：任何层的补丁失败只是「该层逐对象行为不生效」，游戏本身不变。
    /// </summary>
    internal static class ObjectTimeStop
    {
        /// <summary>非 Player 阵营的目标在极性力场中的时间倍率（0 = 完全冻结）。</summary>
        internal const float TimeScaleFactor = 0f;

        /// <summary>
        /// Set by Init. Log goes through a null-conditional call, so messages before Init are
        /// dropped instead of throwing.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// The running session's host object. IsActive needs it non-null, and OnHostDestroyed
        /// compares against it to ignore stale hosts.
        /// </summary>
        private static ObjectTimeStopHost _host;
        /// <summary>
        /// Expiry stored by Begin and SetUntil. Nothing in this class compares it with the current
        /// time: End and OnHostDestroyed zero it, which turns IsActive off.
        /// </summary>
        private static float _activeUntil;
        /// <summary>
        /// Replaced on every Begin, and read by Scan to decide whether projectiles are scanned too.
        /// </summary>
        private static bool _freezeProjectiles = true;
        /// <summary>
        /// Makes the velocity-lock message appear once. Nothing shown resets it, so later sessions
        /// stay silent.
        /// </summary>
        private static bool _velocityScaledLogged;
        /// <summary>
        /// FieldInfo for CharacterMotor's "body" member, looked up lazily by BodyOfMotor.
        /// </summary>
        private static FieldInfo _motorBodyField;

        /// <summary>每次扫描给命中目标的停止标记所延长的时长。</summary>
        internal const float RefreshGrace = 0.15f;
        /// <summary>
        /// Scans run every 0.05 s and each one passes now + 0.15 s as the mark's expiry. A scan at
        /// t = 10.00 passes 10.15 and the next, at 10.05, passes 10.20. A body that drops out of
        /// the hit set therefore keeps its last expiry, at most three scan intervals ahead.
        /// </summary>
        internal const float ScanInterval = 0.05f;

        /// <summary>
        /// SetUntil(0) also makes this false while the host still exists. Scan and the host's
        /// Update then do nothing.
        /// </summary>
        internal static bool IsActive => _host != null && _activeUntil > 0f;
        internal static void Init(ManualLogSource logger) => _log = logger;
        internal static void Log(LogLevel level, string message) => _log?.Log(level, message);

        /// <summary>
        /// Each layer is looked up separately, and a missing method only skips that layer. Only the
        /// motor patch and the hard-stop prefixes are wrapped in try/catch. An exception from the
        /// other harmony.Patch calls reaches the caller.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            // Projectile registration happens at Start, so a projectile spawned during a session
            // is known to ObjectTimeStopProjectiles before the next scan.
            var start = AccessTools.Method(typeof(ProjectileController), "Start");
            if (start != null)
            {
                harmony.Patch(start,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop),
                        nameof(ProjectileStartPostfix))));
                Log(LogLevel.Info, "补丁已挂载：RoR2.Projectile.ProjectileController.Start <- "
                    + "ObjectTimeStop.ProjectileStartPostfix()（登记射弹实例）");
            }
            else
                Log(LogLevel.Warning, "极性力场：取不到 ProjectileController.Start，射弹不会被冻结。");

            // 射弹销毁时注销，避免停止期间残留已销毁的实例。
            var drop = AccessTools.Method(typeof(ProjectileController), "OnDestroy");
            if (drop != null)
            {
                harmony.Patch(drop,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStopProjectiles),
                        nameof(ObjectTimeStopProjectiles.ProjectileDestroyPostfix))));
                Log(LogLevel.Info, "补丁已挂载：RoR2.Projectile.ProjectileController.OnDestroy <- "
                    + "ObjectTimeStopProjectiles.ProjectileDestroyPostfix()（射弹销毁时注销）");
            }

            // A postfix runs after RecalculateStats has written its results, so the scaled values
            // override this frame's computed stats.
            var stats = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            if (stats != null)
            {
                harmony.Patch(stats,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), nameof(StatsPostfix))));
                Log(LogLevel.Info, "补丁已挂载：RoR2.CharacterBody.RecalculateStats <- "
                    + "ObjectTimeStop.StatsPostfix()（停止中的目标移速/加速/跳跃归零）");
            }

            // The prefix captures fixedAge before FixedUpdate and the postfix overwrites it
            // afterward, so the two must be patched together on the same method.
            var fixedUpdate = AccessTools.Method(typeof(EntityState), "FixedUpdate");
            if (fixedUpdate != null)
            {
                harmony.Patch(fixedUpdate,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), nameof(StateClockPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), nameof(StateClockPostfix))));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.EntityState.FixedUpdate <- "
                    + "ObjectTimeStop.StateClockPrefix/Postfix()（状态时钟归零）");
            }

            var deltaTime = AccessTools.Method(typeof(EntityState), "GetDeltaTime");
            if (deltaTime != null)
            {
                harmony.Patch(deltaTime,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), nameof(StateDeltaTimePostfix))));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.EntityState.GetDeltaTime <- "
                    + "ObjectTimeStop.StateDeltaTimePostfix()（状态内部计时归零）");
            }

            // 停止中阵营的最终速度锁定。这个补丁只是加法——挂不上就只记一条 warning，其余所有功能照常。
            var motor = AccessTools.Method(typeof(CharacterMotor), nameof(CharacterMotor.UpdateVelocity),
                new[] { typeof(Vector3).MakeByRefType(), typeof(float) });
            // The lookup asks for the (ref Vector3, float) overload. If that exact signature is
            // absent, motor stays null and the layer is skipped without a warning.
            if (motor != null)
            {
                try
                {
                    harmony.Patch(motor,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), nameof(MotorVelocityPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：RoR2.CharacterMotor.UpdateVelocity <- "
                        + "ObjectTimeStop.MotorVelocityPostfix()（运动速度恒定为 0）");
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "极性力场：物理速度补丁挂载失败（其余功能不受影响）—— "
                        + ex.GetType().Name + " " + ex.Message);
                }
            }

            PatchHardStop(harmony);
        }

        /// <summary>
        /// End runs first so an earlier session's host and marks are torn down before the new
        /// expiry is stored. _reported is cleared so each target name is logged once per session.
        /// </summary>
        internal static void Begin(CharacterBody caster, float until, bool freezeProjectiles)
        {
            End();
            _activeUntil = until;
            _freezeProjectiles = freezeProjectiles;
            _reported.Clear();

            // Object.Destroy in End is deferred. When the old host's OnDestroy fires later, _host
            // already points at this new host, and OnHostDestroyed's reference check ignores the
            // old one.
            var go = new GameObject("SST_ObjectTimeStopHost");
            _host = go.AddComponent<ObjectTimeStopHost>();
            // The first scan and transform enforcement run immediately, so targets stop on the
            // same frame the session starts rather than at the host's first Update.
            Scan(Time.unscaledTime);
            ObjectTimeStopClock.EnforceTransforms();
            Log(LogLevel.Info, "极性力场：逐对象停止已生效 —— 全图 / Player 阵营以外 / ×"
                + TimeScaleFactor.ToString("0.##") + "，本次命中 " + ObjectTimeStopClock.Count
                + " 个目标、冻结 " + ObjectTimeStopProjectiles.FrozenCount + " 发非 Player 射弹；施法者 "
                + (caster == null ? "未知" : caster.GetDisplayName()) + " 不受影响。");
        }

        internal static void SetUntil(float until) => _activeUntil = until;

        /// <summary>宿主被意外销毁（场景重载 / 对象被删）时，把计时也一起清掉，绝不留幽灵状态。</summary>
        internal static void OnHostDestroyed(ObjectTimeStopHost host)
        {
            // Only the current host may clear state. A destroyed earlier host, for example one
            // replaced by Begin, returns here.
            if (!ReferenceEquals(_host, host)) return;
            _activeUntil = 0f;
            _host = null;
            ObjectTimeStopClock.ClearAll();
            ObjectTimeStopProjectiles.ReleaseAll();
            _hits.Clear();
            _bodyCache.Clear();
            Log(LogLevel.Warning, "极性力场：停止宿主意外销毁，已强制恢复所有目标。");
        }

        internal static void End()
        {
            // Nothing to undo. Calling End twice, or before any Begin, is a no-op.
            if (_host == null && _activeUntil <= 0f) return;
            // The counts are read before ClearAll and ReleaseAll so the log reports how many
            // objects were restored.
            int units = ObjectTimeStopClock.Count;
            int shots = ObjectTimeStopProjectiles.FrozenCount;
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host.gameObject);
                _host = null;
            }
            _activeUntil = 0f;
            ObjectTimeStopClock.ClearAll();
            ObjectTimeStopProjectiles.ReleaseAll();
            _hits.Clear();
            _bodyCache.Clear();
            if (units > 0 || shots > 0)
                Log(LogLevel.Info, "极性力场：停止结束，已恢复 " + units + " 个单位、" + shots
                    + " 发射弹（含速度 / 动画 / 位姿 / 组件）。");
        }

        /// <summary>扫描敌方目标并给每一个刷新停止标记。</summary>
        internal static void Scan(float now)
        {
            // The filter order matters. A missing teamComponent skips the body before teamIndex is
            // read, and dead or healthless bodies are never marked.
            if (!IsActive) return;
            // The expiry is based on the unscaled time passed in, so refreshing continues even
            // when Time.timeScale is zero.
            float until = now + RefreshGrace;
            _hits.Clear();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.teamComponent == null) continue;
                if (body.teamComponent.teamIndex == TeamIndex.Player) continue;      // Player 阵营（施法者自己）不停
                if (body.healthComponent == null || !body.healthComponent.alive) continue;
                _hits.Add(body);
            }
            for (int i = 0; i < _hits.Count; i++)
            {
                var body = _hits[i];
                // Deduplication is by GameObject name, so several clones of one enemy type produce
                // a single log line per session.
                string label = body.name ?? "?";
                if (_reported.Add(label))
                    Log(LogLevel.Info, "极性力场：停止命中 " + label + "（本轮累计 "
                        + _reported.Count + " 种目标）。");
                ObjectTimeStopClock.Mark(body, until);
            }
            // ScanAll receives the Player team and the same expiry used for bodies.
            if (_freezeProjectiles)
                ObjectTimeStopProjectiles.ScanAll(TeamIndex.Player, until);
        }

        // ------------------------------------------------------------ 射弹登记
        public static void ProjectileStartPostfix(ProjectileController __instance)
        {
            // Exceptions are swallowed so that a registration failure never breaks the game's own
            // projectile Start.
            try { ObjectTimeStopProjectiles.Register(__instance); }
            catch (Exception ex) { Log(LogLevel.Warning, "极性力场：登记射弹异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message); }
        }

        // ---------------------------------------------------------- 显式硬停
        // 只锁速度不够：要把 AI 的决策、状态机的推进与技能的起手一起挡住。
        // 范围完全由 CharacterBody 的停止标记决定；任何一层挂不上只记 warning。
        private static void PatchHardStop(Harmony harmony)
        {
            // The AI types are resolved by name. If a type is absent, the null MethodInfo goes to
            // PatchPrefix, which logs a warning and skips that layer.
            var aiFixed = AccessTools.TypeByName("RoR2.CharacterAI.BaseAI");
            PatchPrefix(harmony, aiFixed == null ? null : AccessTools.Method(aiFixed, "FixedUpdate"),
                nameof(AiFixedUpdatePrefix), "RoR2.CharacterAI.BaseAI.FixedUpdate");
            var wispAiFixed = AccessTools.TypeByName("RoR2.WispAI");
            PatchPrefix(harmony, wispAiFixed == null ? null : AccessTools.Method(wispAiFixed, "FixedUpdate"),
                nameof(WispAiFixedUpdatePrefix), "RoR2.WispAI.FixedUpdate");
            PatchPrefix(harmony, AccessTools.Method(typeof(EntityStateMachine), "Update"),
                nameof(StateMachineUpdatePrefix), "RoR2.EntityStateMachine.Update");
            PatchPrefix(harmony, AccessTools.Method(typeof(EntityStateMachine), "FixedUpdate"),
                nameof(StateMachineFixedUpdatePrefix), "RoR2.EntityStateMachine.FixedUpdate");
            PatchPrefix(harmony, AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.CanExecute)),
                nameof(CanExecutePrefix), "RoR2.GenericSkill.CanExecute");
            PatchPrefix(harmony, AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.IsReady)),
                nameof(IsReadyPrefix), "RoR2.GenericSkill.IsReady");
        }

        /// <summary>
        /// The hook name is resolved against ObjectTimeStop. Returning false from any of these
        /// prefixes makes Harmony skip the original method.
        /// </summary>
        private static void PatchPrefix(Harmony harmony, MethodInfo target, string hook, string label)
        {
            if (target == null)
            {
                Log(LogLevel.Warning, "极性力场：取不到 " + label + "，该层硬停未挂载。");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ObjectTimeStop), hook)));
                Log(LogLevel.Info, "补丁已挂载：" + label + " <- ObjectTimeStop." + hook
                    + "()（停止中的敌人无法决策 / 起手 / 推进状态）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "极性力场：" + label + " 硬停补丁挂载失败（其余功能不受影响）—— "
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>AI 决策层：停止中的 master 不再执行 AI 的 FixedUpdate。</summary>
        public static bool AiFixedUpdatePrefix(MonoBehaviour __instance)
        {
            // The AnySlowed check is a cheap exit, so nothing is looked up while no one is
            // stopped. On any exception the prefix returns true and the original AI runs normally.
            if (!ObjectTimeStopClock.AnySlowed) return true;
            // "body" lets the lookup fall back to a field or property of that name when no
            // CharacterBody sits on the component or its parents.
            try { return !ObjectTimeStopClock.IsSlowed(BodyOfComponent(__instance, "body")); }
            catch (Exception) { return true; }
        }

        /// <summary>WispAI 不经过 BaseAI.FixedUpdate，因此单独挂载。</summary>
        public static bool WispAiFixedUpdatePrefix(MonoBehaviour __instance)
        {
            if (!ObjectTimeStopClock.AnySlowed) return true;
            try { return !ObjectTimeStopClock.IsSlowed(BodyOfComponent(__instance, "body")); }
            catch (Exception) { return true; }
        }

        /// <summary>状态机 Update 层。</summary>
        public static bool StateMachineUpdatePrefix(MonoBehaviour __instance)
        {
            if (!ObjectTimeStopClock.AnySlowed) return true;
            // With a null member name only the component and its parents are searched, so a state
            // machine without a body in that hierarchy always runs.
            try { return !ObjectTimeStopClock.IsSlowed(BodyOfComponent(__instance, null)); }
            catch (Exception) { return true; }
        }

        public static bool StateMachineFixedUpdatePrefix(MonoBehaviour __instance)
        {
            if (!ObjectTimeStopClock.AnySlowed) return true;
            try { return !ObjectTimeStopClock.IsSlowed(BodyOfComponent(__instance, null)); }
            catch (Exception) { return true; }
        }

        public static bool CanExecutePrefix(GenericSkill __instance, ref bool __result)
        {
            if (!ObjectTimeStopClock.AnySlowed) return true;
            try
            {
                if (!ObjectTimeStopClock.IsSlowed(__instance == null ? null : __instance.characterBody)) return true;
                // Setting __result as well as skipping the original means callers see false
                // instead of the default bool value. A stopped enemy's skill therefore reports
                // that it cannot execute.
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        public static bool IsReadyPrefix(GenericSkill __instance, ref bool __result)
        {
            if (!ObjectTimeStopClock.AnySlowed) return true;
            try
            {
                if (!ObjectTimeStopClock.IsSlowed(__instance == null ? null : __instance.characterBody)) return true;
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }

        // 先在组件本身与父级上找 CharacterBody，找不到时再按成员名在字段与属性之间做反射兜底。
        private static CharacterBody BodyOfComponent(Component component, string memberName)
        {
            if (component == null) return null;
            // Results are cached per component, including null. A component whose body could not
            // be found is not searched again until End or OnHostDestroyed clears _bodyCache.
            if (_bodyCache.TryGetValue(component, out var cached)) return cached;
            var body = component.GetComponent<CharacterBody>();
            if (body == null) body = component.GetComponentInParent<CharacterBody>();
            if (body != null || memberName == null) { _bodyCache[component] = body; return body; }
            var type = component.GetType();
            // Reflection lookups are cached by type and member, for example
            // "RoR2.CharacterAI.BaseAI|body" for a BaseAI instance. Failed lookups are stored as
            // null too. These two caches are never cleared by End.
            string key = type.FullName + "|" + memberName;
            if (!_bodyFields.TryGetValue(key, out var field))
            {
                field = AccessTools.Field(type, memberName);
                _bodyFields[key] = field;
            }
            // The field is tried first. The property getter is only consulted when the field is
            // missing or resolves to no body.
            if (field != null)
            {
                body = ResolveBody(field.GetValue(component));
                if (body != null) { _bodyCache[component] = body; return body; }
            }
            if (!_bodyGetters.TryGetValue(key, out var getter))
            {
                getter = AccessTools.PropertyGetter(type, memberName);
                _bodyGetters[key] = getter;
            }
            if (getter != null)
            {
                try { body = ResolveBody(getter.Invoke(component, null)); }
                catch (Exception) { body = null; }
            }
            _bodyCache[component] = body;
            return body;
        }

        private static CharacterBody ResolveBody(object raw)
        {
            // The != null tests use Unity's overloaded equality, so a destroyed CharacterBody or
            // GameObject counts as null. Any other value resolves to null.
            if (raw is CharacterBody body && body != null) return body;
            if (raw is GameObject go && go != null) return go.GetComponent<CharacterBody>();
            return null;
        }

        // 缓存只是为了省反射；停止结束时清空。
        private static readonly Dictionary<Component, CharacterBody> _bodyCache = new Dictionary<Component, CharacterBody>();
        private static readonly Dictionary<string, FieldInfo> _bodyFields = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> _bodyGetters = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// 停止中阵营的最终物理速度兜底：在 CharacterMotor.UpdateVelocity 的 postfix 里每帧把速度钉成 0。
        /// </summary>
        public static void MotorVelocityPostfix(CharacterMotor __instance, ref Vector3 currentVelocity)
        {
            try
            {
                // This runs after UpdateVelocity has computed the velocity, so writing zero
                // through the ref parameter replaces whatever the motor worked out this step.
                if (!ObjectTimeStopClock.AnySlowed) return;
                var body = BodyOfMotor(__instance);
                if (!ObjectTimeStopClock.IsSlowed(body)) return;
                currentVelocity = Vector3.zero;
                if (!_velocityScaledLogged)
                {
                    _velocityScaledLogged = true;
                    Log(LogLevel.Info, "极性力场：停止中的敌人的运动速度已恒定锁定为 0"
                        + "（进入前的方向与速度已记录，立场结束后原样恢复）。");
                }
            }
            catch (Exception ex) { ObjectTimeStopClock.LogOnce("运动速度锁定异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static CharacterBody BodyOfMotor(CharacterMotor motor)
        {
            if (motor == null) return null;
            if (_motorBodyField == null) _motorBodyField = AccessTools.Field(typeof(CharacterMotor), "body");
            // If the "body" field cannot be found, the motor's own CharacterBody component is used
            // instead.
            return _motorBodyField != null ? _motorBodyField.GetValue(motor) as CharacterBody : motor.GetComponent<CharacterBody>();
        }

        /// <summary>停止中的目标的移速 / 加速度 / 跳跃力按 TimeScaleFactor 缩放。</summary>
        public static void StatsPostfix(CharacterBody __instance)
        {
            try
            {
                // With TimeScaleFactor 0, moveSpeed, acceleration and jumpPower all become 0 until
                // the next RecalculateStats after the body is no longer slowed.
                if (!ObjectTimeStopClock.AnySlowed) return;
                if (!ObjectTimeStopClock.IsSlowed(__instance)) return;
                ObjectTimeStopClock.ScaleStat(__instance, "moveSpeed",    TimeScaleFactor);
                ObjectTimeStopClock.ScaleStat(__instance, "acceleration", TimeScaleFactor);
                ObjectTimeStopClock.ScaleStat(__instance, "jumpPower",    TimeScaleFactor);
            }
            catch (Exception ex) { ObjectTimeStopClock.LogOnce("属性缩放异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        // ----------------------------------------------------- 状态逐对象时钟
        // 停止中的状态：FixedUpdate 前后记下并回写 fixedAge，只按 TimeScaleFactor 前进；GetDeltaTime 同样缩放。
        public static void StateClockPrefix(EntityState __instance, out float __state)
        {
            // Harmony passes __state from this prefix to the postfix. It stays 0 when nothing is
            // slowed, and the postfix returns early in that case as well.
            __state = 0f;
            try
            {
                if (!ObjectTimeStopClock.AnySlowed) return;
                // fixedAge is captured for every state while anything is slowed, because the
                // prefix cannot yet tell whether this state belongs to a stopped body.
                __state = ObjectTimeStopClock.ReadFixedAge(__instance);
            }
            catch (Exception) { }
        }

        public static void StateClockPostfix(EntityState __instance, float __state)
        {
            try
            {
                if (!ObjectTimeStopClock.AnySlowed) return;
                if (!ObjectTimeStopClock.IsSlowedState(__instance)) return;
                // The age is rebuilt from the captured value rather than from what FixedUpdate
                // produced. With a step of 0.02 s and factor 0, an age of 1.20 s before the call
                // is written back as 1.20 + 0.02 × 0 = 1.20, so the state never advances.
                ObjectTimeStopClock.WriteFixedAge(__instance, __state + Time.fixedDeltaTime * TimeScaleFactor);
            }
            catch (Exception ex) { ObjectTimeStopClock.LogOnce("状态时钟缩放异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        public static void StateDeltaTimePostfix(EntityState __instance, ref float __result)
        {
            try
            {
                // With factor 0 every delta the state asks for becomes 0, which stops timers that
                // bypass fixedAge.
                if (ObjectTimeStopClock.AnySlowed && ObjectTimeStopClock.IsSlowedState(__instance))
                    __result = __result * TimeScaleFactor;
            }
            catch (Exception ex) { ObjectTimeStopClock.LogOnce("状态 deltaTime 缩放异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Reused by every Scan to avoid allocating a list each time. It is cleared at the start of
        /// each scan and at session end.
        /// </summary>
        private static readonly List<CharacterBody> _hits = new List<CharacterBody>();
        /// <summary>
        /// Names already logged during this session. Cleared only by Begin.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>();
    }

    /// <summary>
    /// 临时计时宿主：定时重新扫描目标，并每帧推进停止状态与位姿锁定。
    /// </summary>
    internal sealed class ObjectTimeStopHost : MonoBehaviour
    {
        /// <summary>
        /// Starts at 0, so the first Update after creation scans immediately, in addition to
        /// Begin's own scan.
        /// </summary>
        private float _nextScan;

        private void Update()
        {
            if (!ObjectTimeStop.IsActive) return;
            // Unscaled time keeps the 50 ms cadence independent of Time.timeScale.
            float now = Time.unscaledTime;
            if (now >= _nextScan)
            {
                _nextScan = now + ObjectTimeStop.ScanInterval;
                ObjectTimeStop.Scan(now);       // 每 50ms 重新查一次
            }
            // Tick runs every frame, while scans run only every ScanInterval.
            ObjectTimeStopClock.Tick();
        }

        private void LateUpdate()
        {
            if (!ObjectTimeStop.IsActive) return;
            // Unity runs LateUpdate after every Update, so transforms are enforced after other
            // components have moved them this frame.
            ObjectTimeStopClock.EnforceTransforms();
        }

        /// <summary>
        /// Scene unloads and external deletions also arrive here, so static state cannot outlive
        /// its host.
        /// </summary>
        private void OnDestroy() => ObjectTimeStop.OnHostDestroyed(this);
    }
}
