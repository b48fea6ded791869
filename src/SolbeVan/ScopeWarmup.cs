/*
 * Moves the one-time setup cost of the Railgunner scope entity states from the first scope-in of a
 * run to the start of that run. Init binds two config switches, and Patch hooks timing probes onto
 * the scope states' OnEnter. Each Tick resets per-run state when Run.instance changes, then builds
 * the states once per run through EntityStateCatalog.InstantiateState via reflection. Each
 * distinct prefab they reference is instantiated, rendered once by a private off-screen camera,
 * and queued for destruction after KeepSeconds. Once the local player's body exists, the heavy
 * wind-up state's camera params are applied as an override on its CameraTargetParams and removed
 * two frames later. Tick also watches frame times after the run's first wind-up, and every step
 * catches and logs its own failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SolbeVan
{
    /// <summary>
    /// 开镜卡顿预热。
    ///
    /// 瞄准镜画面 scopeOverlayPrefab、瞄准镜准星 crosshairOverridePrefab、起镜特效 windupEffectPrefab
    /// 在第一次开镜时才被真正建出来，表现就是「第一次打开 M99 会卡一下」。
    ///
    /// 做法：在每局刚开始（Run.instance 是新的那一帧）临时建出这几个预制体的实例，
    /// 用一台只看隐藏层的离屏相机渲染一帧，过一小段时间再销毁；
    /// 另外在本地玩家的相机上叠一次 M99 的镜头参数，隔两帧再移除。
    ///
    /// 任何一步出问题都静默回退到原版行为：最坏的结果就是首次开镜仍然会卡一下。
    /// </summary>
    public static class ScopeWarmup
    {
        // 开镜耗时探针：给「起镜」和「瞄准镜」的 OnEnter 各量一次耗时，超过阈值才写一行日志，不改变任何行为。
        private const string WindUpHeavyTypeName = "EntityStates.Railgunner.Scope.WindUpScopeHeavy";
        /// <summary>
        /// WarmUp instantiates these five state types, and only the heavy wind-up one also supplies
        /// camera params. A name that AccessTools.TypeByName cannot resolve is skipped, not treated
        /// as an error.
        /// </summary>
        private const string ActiveHeavyTypeName = "EntityStates.Railgunner.Scope.ActiveScopeHeavy";
        private const string WindDownHeavyTypeName = "EntityStates.Railgunner.Scope.WindDownScopeHeavy";
        private const string WindUpLightTypeName = "EntityStates.Railgunner.Scope.WindUpScopeLight";
        private const string ActiveLightTypeName = "EntityStates.Railgunner.Scope.ActiveScopeLight";

        // 预热实例建出来之后保留的秒数，之后再统一销毁。
        private const float KeepSeconds = 0.5f;

        // 开镜函数耗时超过这个才记日志。
        private const double SlowThresholdMs = 100.0;

        /// <summary>
        /// Null until Init runs; Tick and Summary both treat a null entry as switched off.
        /// </summary>
        private static ConfigEntry<bool> _enabled;          // 总开关
        /// <summary>
        /// Log drops messages while this is null, that is, before Init.
        /// </summary>
        private static ManualLogSource _log;

        // ---- 相机预热 ----
        //
        // 在本地玩家的 CameraTargetParams 上用 AddParamsOverride 叠一次 M99 的镜头参数，两帧后用
        // RemoveParamsOverride 移除。相关类型用反射去取，签名对不上就静默不做这一步。
        // 签名：
        //   CameraTargetParams.AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration) -> CameraParamsOverrideHandle
        //   CameraTargetParams.RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration)
        //   CameraParamsOverrideRequest { CharacterCameraParamsData cameraParamsData; int priority; ... }
        private static ConfigEntry<bool> _prewarmCamera;        // 是否也预热「切相机参数」那一步
        private static CharacterCameraParams _heavyCameraParams; // 从 WindUpScopeHeavy 实例上取到的镜头参数
        private static CameraTargetParams _warmupTarget;        // 本次在哪个相机上叠的（局内的本地玩家）
        private static object _warmupHandle;                    // AddParamsOverride 返回的 CameraParamsOverrideHandle
        private static bool _warmupActive;                      // 是否有一个叠着的 override 正在等待移除
        private static int _warmupRemoveFrame = -1;             // 到这一帧就移除 override
        private static bool _cameraWarmed;                      // 本局相机预热已经做完
        private static bool _cameraWarmFailed;                  // 本局相机预热已经失败，不再重试
        /// <summary>
        /// Tick's run-change block does not clear this flag, so the info line about the camera
        /// override appears once per process, not once per run.
        /// </summary>
        private static bool _cameraWarmLogged;                  // 「已预热」只记一次
        /// <summary>
        /// ResolveCameraApi caches its verdict: once _cameraApiResolved is set the lookup never
        /// runs again, and _cameraApiFailed decides the answer for the rest of the process.
        /// </summary>
        private static bool _cameraApiResolved;                 // 签名是否已经对过
        private static bool _cameraApiFailed;                   // 签名对不上，静默不做这步
        private static MethodInfo _addParamsOverride;           // CameraTargetParams.AddParamsOverride(...)
        private static MethodInfo _removeParamsOverride;        // CameraTargetParams.RemoveParamsOverride(...)
        private static Type _overrideRequestType;               // CameraParamsOverrideRequest
        private static FieldInfo _requestDataField;             // CameraParamsOverrideRequest.cameraParamsData
        private static FieldInfo _requestPriorityField;         // CameraParamsOverrideRequest.priority
        private static FieldInfo _cameraParamsDataField;        // CharacterCameraParams.data
        /// <summary>
        /// RenderOnceOffscreen uses this layer index both for the instance subtree and for its
        /// camera's culling mask, so the temporary camera draws only objects on this layer.
        /// </summary>
        private const int WarmupLayer = 31;

        // ---- 反射解析 EntityStateCatalog.InstantiateState ----
        private static bool _resolved;
        /// <summary>
        /// Filled by Resolve. _takesRawType picks the call shape in InstantiateState: true passes
        /// the System.Type directly, false wraps it through _stateTypeCtor first. Once
        /// _resolveFailed is set, every later Resolve returns false without retrying.
        /// </summary>
        private static MethodInfo _instantiateState;
        private static ConstructorInfo _stateTypeCtor;
        private static bool _takesRawType;
        private static bool _resolveFailed;

        // 瞄准镜相关的预制体字段名，各状态类型上同名。
        // 字段类型不一定是 GameObject，下面用「取字段值 + 按类型转换成 GameObject」的方式统一收。
        private static readonly string[] PrefabFieldNames =
        {
            "scopeOverlayPrefab",      // 瞄准镜画面
            "crosshairOverridePrefab", // 瞄准镜准星
            "windupEffectPrefab",      // 起镜特效
        };

        // 实例先放在远离场景的位置。
        private static readonly Vector3 HiddenPosition = new Vector3(0f, -10000f, 0f);

        // 临时实例池：到 _destroyAt 之后逐个销毁。
        private static float _destroyAt;
        /// <summary>
        /// Every instance created by InstantiateHidden lands here. FlushPending destroys them all
        /// in one pass after _destroyAt, and any later WarmUp that creates something moves that
        /// deadline for the whole list.
        /// </summary>
        private static readonly List<GameObject> _pending = new List<GameObject>();

        /// <summary>
        /// Per-run flags, cleared in Tick when Run.instance changes. _logged and _warned keep
        /// WarmUp to one info and one warning per run, _warmed stops WarmUp from running twice in a
        /// run, and _warmedRun is the run they belong to (null while out of a run).
        /// </summary>
        private static bool _logged;
        private static bool _warned;
        private static bool _warmed;
        private static Run _warmedRun;

        /// <summary>
        /// Must run before Tick does anything: it stores the logger and binds both entries in the
        /// Scope section, each defaulting to true. The first switch gates everything Tick does, and
        /// the second gates only the camera override step.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("Scope", "PrewarmScopeAssets", true,
                "每局开始时是否<b>提前把开镜用到的资源建一遍再收掉</b>（预热）。\n" +
                "true = 预热（默认）：RoR2 的瞄准镜画面 / 瞄准镜准星 / 起镜特效都是按需加载的，\n" +
                "       每局第一次开镜要把资源包读进来，表现为「第一次在时间停止里打开 M99 会卡几秒」；\n" +
                "       预热把这几次读取挪到开局（玩家还没开始打架）悄悄做完，之后开镜就不会再卡。\n" +
                "false = 不预热，保持原版行为（每局第一次开镜仍会卡一下）。");
            // 出问题时这一块可以单独关掉（PrewarmCameraParams = false）。
            _prewarmCamera = cfg.Bind("Scope", "PrewarmCameraParams", true,
                "是否在每局开局也<b>提前应用一次 M99 的镜头参数</b>（第一人称 / 变焦）。\n" +
                "true = 预热（默认）：M99 的开镜卡顿真正发生在「第一次切到瞄准镜的镜头参数」这一步，\n" +
                "       只预热模型和贴图吃不到这段开销；这里会在开局悄悄切一次再切回来。\n" +
                "false = 不预热相机（每局第一次开 M99 仍可能卡几秒）。");
        }

        /// <summary>
        /// Reads only the first switch; before Init the entry is null and the off text is returned.
        /// </summary>
        public static string Summary()
        {
            return _enabled != null && _enabled.Value ? " [开镜预热:每局开局静默建一次]" : " [开镜预热:关]";
        }

        /// <summary>
        /// Both probes share one try block, so an exception while hooking the first leaves the
        /// second unhooked. A missing type or method is handled inside Probe and does not throw.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            try
            {
                Probe(harmony, "EntityStates.Railgunner.Scope.BaseWindUp", "WindUpPrefix", "WindUpPostfix");
                Probe(harmony, "EntityStates.Railgunner.Scope.BaseScopeState", "ScopePrefix", "ScopePostfix");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "开镜耗时探针挂载失败（不影响功能）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the type by full name and its OnEnter, then attaches this class's parameterless
        /// static prefix and postfix by method name. They only start and read a stopwatch, so the
        /// original OnEnter runs unchanged.
        /// </summary>
        private static void Probe(Harmony harmony, string typeName, string prefixName, string postfixName)
        {
            Type type = AccessTools.TypeByName(typeName);
            MethodInfo original = type == null ? null : AccessTools.Method(type, "OnEnter");
            if (original == null) { Log(LogLevel.Warning, "开镜耗时探针跳过：" + typeName + ".OnEnter 没找到。"); return; }
            harmony.Patch(original,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ScopeWarmup), prefixName)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ScopeWarmup), postfixName)));
        }

        /// <summary>
        /// The prefix and postfix bracket one OnEnter call with a shared static stopwatch; Reset
        /// comes before Start so each measurement begins at zero.
        /// </summary>
        public static void WindUpPrefix() { _windupWatch.Reset(); _windupWatch.Start(); }
        public static void WindUpPostfix()
        {
            // Report stops the watch first, so the window bookkeeping below is not counted. The
            // window opens only on a run's first wind-up, because _lastScopeEnterAt is -1 after a
            // run change: a first wind-up at unscaledTime 20 watches frames until 23, and later
            // wind-ups leave it alone.
            Report("起镜 BaseWindUp.OnEnter", _windupWatch);
            // 本局第一次起镜：从这里开始观察一段时间内最慢的一帧。
            if (!_hitchReported && _lastScopeEnterAt < 0f)
            { _lastScopeEnterAt = UnityEngine.Time.unscaledTime; _hitchWatchUntil = _lastScopeEnterAt + HitchWatchWindow; _worstFrameInWindow = 0f; }
        }
        public static void ScopePrefix() { _scopeWatch.Reset(); _scopeWatch.Start(); }
        public static void ScopePostfix() { Report("瞄准镜 BaseScopeState.OnEnter", _scopeWatch); }

        // ---- 卡顿帧观察 ----
        private static float _hitchWatchUntil;
        /// <summary>
        /// Largest unscaledDeltaTime seen while the window is open; ReportWindow logs it once the
        /// window closes.
        /// </summary>
        private static float _worstFrameInWindow;
        private static bool _hitchReported;
        private static float _lastScopeEnterAt = -1f;          // 本局第一次起镜的那一帧（unscaledTime）
        private const float HitchThreshold = 0.15f;            // 一帧超过这个（150 ms）才算一次卡顿
        private const float HitchIgnoreAbove = 30f;            // 超过这个的整帧挂起不算
        private const float HitchWatchWindow = 3f;             // 首次起镜后观察的秒数
        /// <summary>
        /// Tick's run-change block does not clear this count, so the MaxHitchLogs cap counts across
        /// runs.
        /// </summary>
        private static int _hitchLogs;                         // 已记录的卡顿帧数（只记前几次，避免刷屏）
        private const int MaxHitchLogs = 5;

        /// <summary>
        /// Classifies the last frame by unscaledDeltaTime, so a changed time scale does not hide a
        /// hitch. Frames under 0.15 s or over 30 s are not hitches: dt 0.2 s logs "200 ms", and dt
        /// 0.1 s does not. Past the log cap, hitches are no longer logged, but every path still
        /// ends in ReportWindow, so the worst-frame window sees every frame.
        /// </summary>
        private static void WatchFrameHitch()
        {
            float now = UnityEngine.Time.unscaledTime;
            float dt = UnityEngine.Time.unscaledDeltaTime;
            if (dt < HitchThreshold || dt > HitchIgnoreAbove)
            {
                // 不算卡顿的帧只更新观察窗
                ReportWindow(now);
                return;
            }
            if (_hitchLogs >= MaxHitchLogs) { ReportWindow(now); return; }
            _hitchLogs++;
            // The time since the first wind-up is added only after a wind-up has happened this
            // run; before that the field holds -1.
            string sinceStart = _lastScopeEnterAt > 0f ? "，距本局首次起镜 " + (now - _lastScopeEnterAt).ToString("0.##") + " 秒" : "";
            Log(LogLevel.Warning, "[卡顿] 这一帧花了 " + (dt * 1000f).ToString("0") + " ms" + sinceStart
                + "，timeScale " + UnityEngine.Time.timeScale.ToString("0.####")
                + "，fixedDelta " + UnityEngine.Time.fixedDeltaTime.ToString("0.#####")
                + "，maxDelta " + UnityEngine.Time.maximumDeltaTime.ToString("0.####")
                + (TimeStop.IsActive ? "，时间停止中" : "，时间正常") + "。");
            ReportWindow(now);
        }

        /// <summary>
        /// Does nothing until a first wind-up opens the window, and nothing after its single
        /// report. The current frame is folded into the maximum before the deadline check, so the
        /// frame that crosses _hitchWatchUntil still counts. The maximum is then logged in ms and
        /// in seconds, once per run.
        /// </summary>
        private static void ReportWindow(float now)
        {
            if (_lastScopeEnterAt < 0f || _hitchReported) return;
            if (_worstFrameInWindow < UnityEngine.Time.unscaledDeltaTime)
            { _worstFrameInWindow = UnityEngine.Time.unscaledDeltaTime; }
            if (now < _hitchWatchUntil) return;
            _hitchReported = true;
            Log(LogLevel.Info, "[开镜卡顿实测] 本局首次起镜后 " + HitchWatchWindow.ToString("0.#") + " 秒内最慢的一帧是 "
                + (_worstFrameInWindow * 1000f).ToString("0") + " ms（" + _worstFrameInWindow.ToString("0.###") + " 秒）。");
        }

        // ---- 开镜耗时探针 ----

        private static readonly Stopwatch _windupWatch = new Stopwatch();
        /// <summary>
        /// One stopwatch per hooked OnEnter, shared by every instance of those states.
        /// </summary>
        private static readonly Stopwatch _scopeWatch = new Stopwatch();

        /// <summary>
        /// Logs only at or above SlowThresholdMs: 250 ms is logged, 80 ms is not. TimeStop.IsActive
        /// changes only the wording of the message.
        /// </summary>
        private static void Report(string label, Stopwatch watch)
        {
            watch.Stop();
            double ms = watch.Elapsed.TotalMilliseconds;
            if (ms < SlowThresholdMs) return;
            Log(LogLevel.Warning, "[开镜耗时] " + label + " 花了 " + ms.ToString("0") + " ms"
                + (TimeStop.IsActive ? "（当时正在时间停止中）" : "") + "。");
        }

        /// <summary>
        /// Relies on being called once per frame: the frame-count deadline for the camera override,
        /// the delta-time hitch check and the destroy timer all advance only through these calls.
        /// Any exception is caught and logged as a warning, so a failure here never reaches the
        /// caller.
        /// </summary>
        public static void Tick()
        {
            try
            {
                // Everything below, hitch watching and instance cleanup included, is gated by the
                // master switch.
                if (_enabled == null || !_enabled.Value) return;

                // 预热实例到时间后再销毁
                FlushPending();

                // 每帧量一次帧间隔，只在超阈值时写一行
                WatchFrameHitch();

                // Run.instance 变了就是新开一局（或回到菜单）
                Run run = Run.instance;
                // Comparing references catches both a new run and leaving one (Run.instance
                // becomes null). The reset also drops the camera override bookkeeping and the
                // heavy camera params, so the next run reads them again from freshly built states.
                if (!ReferenceEquals(run, _warmedRun))
                {
                    _warmedRun = run;
                    _logged = false;
                    _warned = false;
                    _warmed = false;
                    _lastScopeEnterAt = -1f;
                    _hitchReported = false;
                    _heavyCameraParams = null;
                    _cameraWarmed = false;
                    _cameraWarmFailed = false;
                    _warmupActive = false;
                    _warmupTarget = null;
                }

                // 不在局内就什么都不做
                if (run == null) return;

                // WarmUp runs at most once per run: _warmed is set even when nothing was created
                // or Resolve failed, so an empty result is not retried. After that, only the
                // camera step keeps ticking.
                if (_warmed) { TickCameraWarmup(); return; }
                WarmUp();
                _warmed = true;
                // 相机预热要等本地玩家的身体出现，所以之后每帧都再试一次，成功一次就不再做。
                TickCameraWarmup();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "开镜预热异常（已忽略，最坏只是首次开镜仍会卡一下）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a new array on each call, listing the five state type names that WarmUp walks.
        /// </summary>
        private static string[] StateTypeNames()
        {
            return new string[]
            {
                WindUpHeavyTypeName, ActiveHeavyTypeName, WindDownHeavyTypeName,
                WindUpLightTypeName, ActiveLightTypeName,
            };
        }

        /// <summary>
        /// For each state type that resolves, builds a state object through the catalog, reads the
        /// three prefab fields, and instantiates each prefab once. The seen set skips a prefab
        /// shared by several states, so an overlay referenced by both a heavy and a light state is
        /// created only once. The destroy deadline is set only when something was created.
        /// </summary>
        private static void WarmUp()
        {
            if (!Resolve()) return;

            int created = 0;
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (string stateTypeName in StateTypeNames())
            {
                Type stateType = AccessTools.TypeByName(stateTypeName);
                if (stateType == null) continue;

                object state = InstantiateState(stateType);
                if (state == null) continue;

                // 从 WindUpScopeHeavy 实例上取一份镜头参数，供相机预热使用
                if (stateTypeName == WindUpHeavyTypeName && _heavyCameraParams == null)
                {
                    // FindField walks base classes, so a cameraParams field declared on a shared
                    // base state is found. A value of another type leaves _heavyCameraParams null,
                    // and the camera step then never starts this run.
                    FieldInfo cpField = FindField(state.GetType(), "cameraParams");
                    if (cpField != null) _heavyCameraParams = cpField.GetValue(state) as CharacterCameraParams;
                }

                foreach (string field in PrefabFieldNames)
                {
                    GameObject prefab = ReadPrefab(state, field);
                    // seen.Add returns false for a prefab already handled in this pass.
                    if (prefab == null || !seen.Add(prefab)) continue;
                    if (InstantiateHidden(prefab)) created++;
                }
            }

            if (created > 0)
            {
                // For example, unscaledTime 12.0 gives a destroy deadline of 12.5, which
                // FlushPending checks on each tick.
                _destroyAt = Time.unscaledTime + KeepSeconds;
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "开镜预热完成：已提前建出 " + created + " 个开镜资源（瞄准镜画面 / 准星 / 起镜特效），本局首次开镜不会再卡。");
                }
            }
            else if (!_warned)
            {
                // 状态类型或字段名对不上时只是「没预热到」，报一次就行。
                _warned = true;
                Log(LogLevel.Warning, "开镜预热没有取到任何资源（状态类型或字段名对不上？），本局首次开镜可能仍会卡一下，其余功能不受影响。");
            }
        }

        // ---- 相机预热（叠上 → 两帧后移除）----

        private static void TickCameraWarmup()
        {
            // Works in two phases: while an override is applied it waits for the frame deadline
            // and removes it; otherwise it tries to apply one. It needs the heavy camera params
            // from WarmUp, a matched API and a local body with CameraTargetParams, and until that
            // body exists it returns and tries again on the next tick.
            if (_prewarmCamera == null || !_prewarmCamera.Value) return;

            if (_warmupActive)
            {
                // An override added on frame 100 gets _warmupRemoveFrame 102, so it stays through
                // frames 100 and 101 and is removed on the first tick at frame 102 or later.
                if (Time.frameCount < _warmupRemoveFrame) return;
                RemoveCameraWarmup();
                return;
            }

            if (_cameraWarmed || _cameraWarmFailed) return;
            if (_heavyCameraParams == null) return;
            if (!ResolveCameraApi()) return;

            CameraTargetParams target = FindLocalCameraTarget();
            if (target == null) return;

            try
            {
                // Activator.CreateInstance returns a boxed object, and FieldInfo.SetValue writes
                // into that same box, so the data and priority reach the request passed to Invoke.
                // The transition duration of 0 makes the switch immediate.
                object request = Activator.CreateInstance(_overrideRequestType);
                _requestDataField.SetValue(request, ReadCameraParamsData(_heavyCameraParams));
                _requestPriorityField.SetValue(request, 100);
                // The handle is kept as object because its type is known only through reflection;
                // RemoveCameraWarmup passes it back unchanged.
                _warmupHandle = _addParamsOverride.Invoke(target, new object[] { request, 0f });
                _warmupTarget = target;
                _warmupActive = true;
                _warmupRemoveFrame = Time.frameCount + 2;
                if (!_cameraWarmLogged)
                {
                    _cameraWarmLogged = true;
                    Log(LogLevel.Info, "开镜相机预热：已在开局提前应用一次 M99 的镜头参数（第一人称 / 变焦），这段一次性开销不会再留到第一次开镜。");
                }
            }
            catch (Exception ex)
            {
                // A failure marks the step failed for this run so it is not retried every frame;
                // the next run change clears the flag.
                _cameraWarmFailed = true;
                Log(LogLevel.Warning, "开镜相机预热失败（已忽略，最坏只是首次开镜仍会卡一下）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void RemoveCameraWarmup()
        {
            // _warmupActive is cleared and _cameraWarmed is set whether or not the remove call
            // succeeds, since its exceptions are swallowed, so the step never repeats within the
            // run.
            _warmupActive = false;
            try
            {
                if (_warmupTarget != null && _warmupHandle != null && _removeParamsOverride != null)
                    _removeParamsOverride.Invoke(_warmupTarget, new object[] { _warmupHandle, 0f });
            }
            catch (Exception) { }
            _warmupTarget = null;
            _cameraWarmed = true;
            Log(LogLevel.Info, "开镜相机预热完成：已恢复原本的镜头参数。");
        }

        private static bool ResolveCameraApi()
        {
            // Resolves once per process: the request type through AccessTools.TypeByName, its two
            // instance fields, and the add and remove pair on CameraTargetParams.
            if (_cameraApiResolved) return !_cameraApiFailed;
            _cameraApiResolved = true;

            _overrideRequestType = AccessTools.TypeByName("CameraParamsOverrideRequest");
            if (_overrideRequestType == null) { MarkCameraApiFailed("找不到 CameraParamsOverrideRequest"); return false; }
            _requestDataField = _overrideRequestType.GetField("cameraParamsData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _requestPriorityField = _overrideRequestType.GetField("priority", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // 只挑两个参数、且第一个参数类型对得上的重载
            foreach (MethodInfo m in typeof(CameraTargetParams).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name == "AddParamsOverride")
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType == _overrideRequestType)
                        _addParamsOverride = m;
                }
                else if (m.Name == "RemoveParamsOverride")
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Remove is matched against the add method's return type, the handle type,
                    // which needs AddParamsOverride to have been found earlier in the GetMethods
                    // enumeration.
                    if (ps.Length == 2 && _addParamsOverride != null && ps[0].ParameterType == _addParamsOverride.ReturnType)
                        _removeParamsOverride = m;
                }
            }
            // All four pieces are required; a missing one marks the API failed for the rest of the
            // process.
            if (_addParamsOverride == null || _removeParamsOverride == null || _requestDataField == null || _requestPriorityField == null)
            { MarkCameraApiFailed("CameraTargetParams.AddParamsOverride / RemoveParamsOverride 签名对不上"); return false; }

            return true;
        }
        /// <summary>
        /// Logs only once, since ResolveCameraApi never repeats its lookup.
        /// </summary>
        private static void MarkCameraApiFailed(string reason) { _cameraApiFailed = true; Log(LogLevel.Warning, "开镜相机预热未生效：" + reason + "（首次开镜可能仍会卡一下）。"); }

        /// <summary>
        /// Reads the "data" field by reflection and caches its FieldInfo on first use. A missing
        /// field, or a value of another type, yields a default CharacterCameraParamsData, which is
        /// then sent in the request as is.
        /// </summary>
        private static CharacterCameraParamsData ReadCameraParamsData(CharacterCameraParams cameraParams)
        {
            if (_cameraParamsDataField == null)
                _cameraParamsDataField = typeof(CharacterCameraParams).GetField("data", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return _cameraParamsDataField == null ? default : _cameraParamsDataField.GetValue(cameraParams) is CharacterCameraParamsData d ? d : default;
        }

        /// <summary>
        /// Walks PlayerCharacterMasterController.instances and returns the CameraTargetParams of
        /// the first local player whose master has a spawned body carrying one. It returns null
        /// while no such body exists, and TickCameraWarmup then retries later.
        /// </summary>
        private static CameraTargetParams FindLocalCameraTarget()
        {
            IList<PlayerCharacterMasterController> instances = PlayerCharacterMasterController.instances;
            if (instances == null) return null;
            for (int i = 0; i < instances.Count; i++)
            {
                PlayerCharacterMasterController pcmc = instances[i];
                if (pcmc == null || !pcmc.isLocalPlayer) continue;
                var master = pcmc.master;
                if (master == null) continue;
                GameObject body = master.GetBodyObject();
                if (body == null) continue;
                CameraTargetParams target = body.GetComponent<CameraTargetParams>();
                if (target != null) return target;
            }
            return null;
        }

        /// <summary>
        /// Nothing is destroyed before the deadline; after it, every queued instance is destroyed
        /// in one pass and the list is cleared. Entries already destroyed elsewhere compare equal
        /// to null through Unity's overloaded operator and are skipped.
        /// </summary>
        private static void FlushPending()
        {
            if (_pending.Count == 0) return;
            if (Time.unscaledTime < _destroyAt) return;
            for (int i = 0; i < _pending.Count; i++)
            {
                GameObject go = _pending[i];
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            _pending.Clear();
        }

        /// <summary>
        /// Needs a successful Resolve. With the Type overload the type is passed directly;
        /// otherwise a SerializableEntityStateType is built from it first and passed to the catalog
        /// instead.
        /// </summary>
        private static object InstantiateState(Type stateType)
        {
            if (_takesRawType) return _instantiateState.Invoke(null, new object[] { stateType });
            object serializable = _stateTypeCtor.Invoke(new object[] { stateType });
            return _instantiateState.Invoke(null, new object[] { serializable });
        }

        /// <summary>
        /// Returns the field value when it is a GameObject. Otherwise it calls the first public
        /// static op_Implicit on the value's runtime type that returns GameObject and accepts that
        /// type. A missing field, a null value, no conversion or a throwing conversion all give
        /// null, which WarmUp skips.
        /// </summary>
        private static GameObject ReadPrefab(object state, string fieldName)
        {
            FieldInfo field = FindField(state.GetType(), fieldName);
            if (field == null) return null;
            object value = field.GetValue(state);
            GameObject go = value as GameObject;
            if (go != null) return go;
            if (value == null) return null;

            // 字段不是 GameObject 时，找「静态 op_Implicit(类型)->GameObject」的转换并调用。
            Type type = value.GetType();
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (method.Name != "op_Implicit" || method.ReturnType != typeof(GameObject)) continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length != 1 || !ps[0].ParameterType.IsAssignableFrom(type)) continue;
                try { return method.Invoke(null, new object[] { value }) as GameObject; }
                catch (Exception) { return null; }
            }
            return null;
        }

        private static bool InstantiateHidden(GameObject prefab)
        {
            // Spawned at HiddenPosition; HideAndDontSave keeps it out of the hierarchy and out of
            // saved scenes, so its cleanup goes through _pending and FlushPending.
            GameObject go = UnityEngine.Object.Instantiate(prefab, HiddenPosition, Quaternion.identity);
            if (go == null) return false;
            go.hideFlags = HideFlags.HideAndDontSave;
            // Queued before any further step, so the instance is still destroyed later if a later
            // step throws. Rendering happens at HiddenPosition first, and only then is the
            // instance moved in front of the main camera.
            _pending.Add(go);

            // 带 Canvas 的实例立刻把排版跑一遍
            if (go.GetComponentInChildren<Canvas>(true) != null)
            {
                // Exceptions from the canvas pass are ignored, and the instance still goes on to
                // be rendered.
                try { Canvas.ForceUpdateCanvases(); } catch (Exception) { }
            }

            // 在实例销毁之前用离屏相机当场渲染一帧
            RenderOnceOffscreen(go);

            // 再把实例缩到极小、停在主相机前方
            ParkInFrontOfCamera(go);

            return true;
        }

        /// <summary>
        /// 把预热实例停在主相机正前方 0.35 米处，缩到几乎看不见，并关掉所有渲染器的阴影。
        /// 没有主相机、或实例自带相机时不动它。
        /// </summary>
        private static void ParkInFrontOfCamera(GameObject instance)
        {
            Camera mainCam = Camera.main;
            if (mainCam == null) return;
            if (instance.GetComponentInChildren<Camera>(true) != null) return;   // 不改自带相机的实例
            Transform t = instance.transform;
            // The instance sits 0.35 units along the main camera's forward with its rotation
            // matched. The 1e-5 scale shrinks a 1-unit object to 0.00001 units.
            t.position = mainCam.transform.position + mainCam.transform.forward * 0.35f;
            t.rotation = mainCam.transform.rotation;
            // 尺寸压到最小，即使被看到也几乎不占画面
            t.localScale = Vector3.one * 1e-5f;
            // The true argument includes inactive children, so their shadows are switched off too.
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        /// <summary>
        /// 用一台专门为预热开的临时相机渲染一帧到 64×64 的临时贴图，渲染完立刻收掉相机和贴图。
        /// </summary>
        private static void RenderOnceOffscreen(GameObject instance)
        {
            GameObject camGo = null;
            Camera cam = null;
            RenderTexture rt = null;
            try
            {
                // 把整个实例子树挪进预热层
                SetLayerRecursively(instance, WarmupLayer);

                camGo = new GameObject("ScopeWarmupCamera");
                camGo.hideFlags = HideFlags.HideAndDontSave;
                cam = camGo.AddComponent<Camera>();
                cam.enabled = false;                // 只手动渲染
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.clear;
                cam.cullingMask = 1 << WarmupLayer; // 只看得见预热层
                // With orthographic size 10 the view covers 20 units vertically. The camera sits
                // 10 units behind HiddenPosition on z and looks along +z under identity rotation,
                // so the instance lies 10 units ahead, inside the 0.01 to 1000 clip range.
                cam.orthographic = true;
                cam.orthographicSize = 10f;
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 1000f;
                camGo.transform.position = HiddenPosition + new Vector3(0f, 0f, -10f);
                camGo.transform.rotation = Quaternion.identity;

                // A 64×64 ARGB32 target with a 16-bit depth buffer; Render draws into it, and its
                // pixels are never read back.
                rt = new RenderTexture(64, 64, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "开镜预热：离屏渲染失败（已忽略，最坏只是首次开镜仍会卡一下）：" + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // The target texture is detached before the texture is released and destroyed.
                // Because this runs in finally, both the camera object and the texture are
                // scheduled for destruction whether or not rendering threw.
                if (cam != null) cam.targetTexture = null;
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (camGo != null) UnityEngine.Object.Destroy(camGo);
            }
        }

        /// <summary>
        /// The true argument includes inactive children, and the result also holds the root's own
        /// Transform, so the root changes layer too.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                t.gameObject.layer = layer;
            }
        }

        // ---- 反射解析 ----

        private static bool Resolve()
        {
            // 只解析一次；失败也不每帧重试，省得刷屏。
            if (_resolved) return !_resolveFailed;
            // Marked resolved before searching, so a failure is reported once and never retried.
            _resolved = true;

            // 候选一：EntityStateCatalog.InstantiateState(Type)
            MethodInfo[] methods = typeof(EntityStateCatalog).GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Candidate one takes priority: it is the first one-parameter InstantiateState whose
            // parameter type is System.Type.
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != "InstantiateState") continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length != 1) continue;
                if (ps[0].ParameterType == typeof(Type))
                {
                    _instantiateState = method;
                    _takesRawType = true;
                    break;
                }
            }

            // 候选二：EntityStateCatalog.InstantiateState(SerializableEntityStateType)，再用 Type 构造参数。
            if (_instantiateState == null)
            {
                Type serializableType = typeof(EntityStates.SerializableEntityStateType);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "InstantiateState") continue;
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length != 1) continue;
                    if (ps[0].ParameterType == serializableType)
                    {
                        _instantiateState = method;
                        break;
                    }
                }

                // The constructor taking a Type is searched only on this path, since the raw-Type
                // call never needs it.
                ConstructorInfo[] ctors = serializableType.GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < ctors.Length; i++)
                {
                    ParameterInfo[] ps = ctors[i].GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(Type))
                    {
                        _stateTypeCtor = ctors[i];
                        break;
                    }
                }
            }
            // Fails when no overload matched, or when the serializable overload matched but no
            // Type constructor exists to build its argument.
            if (_instantiateState == null || (!_takesRawType && _stateTypeCtor == null))
            {
                _resolveFailed = true;
                Log(LogLevel.Warning, "开镜预热未生效：取不到 EntityStateCatalog.InstantiateState（本局首次开镜可能仍会卡一下，其余功能不受影响）。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks from the runtime type up through every base class with DeclaredOnly, which lets it
        /// find private instance fields declared on a base class; the first match, closest to the
        /// runtime type, wins.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Drops messages silently until Init has stored a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
