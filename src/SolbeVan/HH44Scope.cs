/*
 * Keeps the HH44 scope states from acting like a scope: Patch hooks the scope states' OnEnter,
 * their StartScopeParamsOverride and the overlay controller's OnInstanceAdded through Harmony. The
 * hooks do nothing until Init binds the config, because they read a null _enabled as off. On scope
 * entry the postfix drops the crosshair override, disables the overlay controller's images and
 * renderers, and records the controller in _pending. OnInstanceAdded strips instances as they
 * register, and Tick sweeps the recorded controllers again until each one's window expires. Every
 * hook catches and logs its own exceptions, so the game's method still runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace SolbeVan
{
    /// <summary>
    /// 代号 HH44「神射手」（替代 M2）本体不开镜。
    ///
    /// 进入瞄准镜状态后：
    ///   - 去掉瞄准镜画面（Image / RawImage 与 Renderer），可选保留弱点查看器（RoR2.UI.SniperTargetViewer）；
    ///   - 跳过 StartScopeParamsOverride（不变焦）；
    ///   - 可选撤掉瞄准镜准星（crosshairOverrideRequest）。
    /// 画面实例在 RoR2.HudOverlay.OverlayController.OnInstanceAdded 登记前后各处理一次，消除首帧闪现；
    /// 之后在宽限窗口内由 Tick 按固定间隔反复补扫。
    /// </summary>
    public static class HH44Scope
    {
        /// <summary>
        /// These are resolved by name with AccessTools.TypeByName during Patch. If a name does not
        /// resolve, the matching patch logs an error and is skipped.
        /// </summary>
        private const string BaseScopeStateTypeName = "EntityStates.Railgunner.Scope.BaseScopeState";
        private const string BaseWindUpTypeName = "EntityStates.Railgunner.Scope.BaseWindUp";
        private const string SniperTargetViewerTypeName = "RoR2.UI.SniperTargetViewer";
        private const string OverlayControllerTypeName = "RoR2.HudOverlay.OverlayController";

        // 画面实例名里含这一段就视为 HH44 的瞄准镜画面。
        private const string LightOverlayNameMarker = "ScopeLightOverlay";
        // 状态类型名里含这一段就视为 HH44 的瞄准镜状态。
        private const string LightScopeMarker = "Light";

        // 收实例的宽限窗口（一次开镜后在这段时间内反复补扫）。
        private const float ReapplyWindow = 8f;
        /// <summary>
        /// While any controller is pending, sweeps run at most every 0.02 s of unscaled time, which
        /// is about 50 per real second.
        /// </summary>
        private const float ReapplyInterval = 0.02f;
        /// <summary>
        /// Tick returns early until unscaled time reaches this value. It starts at 0, so the first
        /// Tick with pending work sweeps at once.
        /// </summary>
        private static float _nextReapply;

        /// <summary>
        /// Init binds these. Summary and IsEnabled read a null entry as its default. The hooks read
        /// a null _enabled, _hideOverlay or _disableZoom as off, but a null _keepWeakPoints or
        /// _removeCrosshair as on.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hideOverlay;
        private static ConfigEntry<bool> _keepWeakPoints;
        private static ConfigEntry<bool> _disableZoom;
        private static ConfigEntry<bool> _removeCrosshair;
        private static ManualLogSource _log;

        /// <summary>
        /// _viewerType caches the weak-point viewer type, and _viewerTypeResolved records that the
        /// lookup already ran. A failed lookup (null) is therefore not repeated, and its warning
        /// appears only once.
        /// </summary>
        private static Type _viewerType;
        private static bool _viewerTypeResolved;
        /// <summary>
        /// One-shot flags: each success message guarded by one of these is logged only the first
        /// time it applies in the process.
        /// </summary>
        private static bool _logged;
        private static bool _earlyLogged;
        private static bool _zoomLogged;

        /// <summary>
        /// Binds the five options under the HH44Scope section and stores the logger. Log drops
        /// every message until this has run.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("HH44Scope", "Enabled", true,
                "是否让「代号HH44神射手」（替代 M2）不再进入瞄准镜贴图。\n" +
                "true = 使用时只把武器切换成那门 380% 的快速磁轨炮，去掉瞄准镜画面（暗角/刻度）与变焦，\n" +
                "       只保留准星变化与敌人弱点标记；false = 完全保持原版（照常开镜）。");
            _hideOverlay = cfg.Bind("HH44Scope", "HideScopeOverlay", true,
                "是否去掉瞄准镜的画面（暗角、刻度那一层）。\n" +
                "true = 去掉画面（默认），只保留准星变化、弱点标记与武器切换；\n" +
                "false = 保留原版瞄准镜画面（照常开镜）。");
            _keepWeakPoints = cfg.Bind("HH44Scope", "KeepWeakPoints", true,
                "仅在 HideScopeOverlay = true 时生效：去掉画面的同时保留敌人的弱点标记。\n" +
                "true = 弱点照常显示（推荐）；false = 连弱点标记一起去掉。");
            _disableZoom = cfg.Bind("HH44Scope", "DisableCameraZoom", true,
                "是否取消开镜时的镜头参数覆盖（拉近 / 变焦）。true = 视野不变，像没开镜一样。");
            _removeCrosshair = cfg.Bind("HH44Scope", "RemoveScopeCrosshair", false,
                "是否去掉开镜时换上的瞄准镜准星。false = 保留原版瞄准镜准星（默认）；\n" +
                "true = 用回普通准星。");
        }

        /// <summary>是否启用本功能。</summary>
        public static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>日志汇总用的一截字符串。</summary>
        public static string Summary()
        {
            // Null entries are read as defaults here. A null _removeCrosshair reports the plain
            // crosshair, which matches ScopeOnEnterPostfix disposing the override in that case.
            if (_enabled == null || !_enabled.Value)
                return " [HH44:原版开镜]";
            return " [HH44:不开镜"
                + (_hideOverlay == null || _hideOverlay.Value ? "/无瞄准镜画面" : "/保留画面")
                + ((_keepWeakPoints == null || _keepWeakPoints.Value) ? "/保留弱点" : "/不保留弱点")
                + ((_disableZoom == null || _disableZoom.Value) ? "/不变焦" : "/保留变焦")
                + ((_removeCrosshair == null || _removeCrosshair.Value) ? "/普通准星" : "/瞄准镜准星") + "]";
        }

        /// <summary>
        /// A missing BaseScopeState aborts all patching. A missing BaseWindUp skips only its
        /// OnEnter postfix, and a missing StartScopeParamsOverride skips only the zoom prefix. A
        /// missing OnInstanceAdded ends the method after the other patches are already in place.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            Type state = AccessTools.TypeByName(BaseScopeStateTypeName);
            Type windUp = AccessTools.TypeByName(BaseWindUpTypeName);
            if (state == null)
            {
                Log(LogLevel.Error, "「HH44 不开镜」补丁失败：找不到 " + BaseScopeStateTypeName + "。");
                return;
            }

            // Both state types get the same postfix, and IsLightScope inside it filters by the
            // runtime type. Patching a base OnEnter therefore reaches derived states whose OnEnter
            // runs this base implementation.
            PatchOne(harmony, state, "OnEnter", "ScopeOnEnterPostfix",
                BaseScopeStateTypeName + ".OnEnter（建出瞄准镜画面后立刻处理）");
            if (windUp != null)
                PatchOne(harmony, windUp, "OnEnter", "ScopeOnEnterPostfix",
                    BaseWindUpTypeName + ".OnEnter（起手阶段）");

            // FindMethod walks up the base types and returns the first declaration it finds,
            // starting from BaseScopeState.
            MethodInfo overrideParams = FindMethod(state, "StartScopeParamsOverride");
            if (overrideParams == null)
            {
                Log(LogLevel.Error, "「HH44 不开镜」补丁失败：找不到 " + BaseScopeStateTypeName + ".StartScopeParamsOverride。");
            }
            else
            {
                harmony.Patch(overrideParams,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), "StartScopeParamsOverridePrefix")));
                Log(LogLevel.Info, "补丁已挂载：" + BaseScopeStateTypeName
                    + ".StartScopeParamsOverride <- StartScopeParamsOverridePrefix（跳过变焦）");
            }

            Type overlayController = AccessTools.TypeByName(OverlayControllerTypeName);
            MethodInfo instanceAdded = overlayController == null
                ? null : AccessTools.Method(overlayController, "OnInstanceAdded");
            if (instanceAdded == null)
            {
                Log(LogLevel.Error, "「HH44 不开镜」补丁失败：找不到 " + OverlayControllerTypeName
                    + ".OnInstanceAdded，无法消除瞄准镜首帧闪现。");
                return;
            }
            // Both the prefix and the postfix strip. The instance is cleaned before the
            // controller's own registration code runs, and again right after that code returns.
            harmony.Patch(instanceAdded,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), "OverlayInstanceAddedPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), "OverlayInstanceAddedPostfix")));
            Log(LogLevel.Info, "补丁已挂载：" + OverlayControllerTypeName
                + ".OnInstanceAdded <- OverlayInstanceAddedPrefix/Postfix（实例登记那一刻去掉瞄准镜画面，消除首帧闪现）");
        }

        /// <summary>一次 Patch 调用的封装：缺方法只打日志不抛错。</summary>
        private static void PatchOne(Harmony harmony, Type type, string methodName, string postfixName, string label)
        {
            MethodInfo target = FindMethod(type, methodName);
            if (target == null)
            {
                Log(LogLevel.Error, "「HH44 不开镜」补丁失败：找不到 " + label + "。");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), postfixName)));
            Log(LogLevel.Info, "补丁已挂载：" + label + " <- " + postfixName);
        }

        /// <summary>
        /// Harmony fills __instance with the overlay controller and __args with the original call's
        /// arguments. The first argument is taken as the GameObject being added.
        /// </summary>
        public static void OverlayInstanceAddedPrefix(object __instance, object[] __args)
        {
            StripRegisteredOverlay(__instance, __args, "登记前");
        }

        public static void OverlayInstanceAddedPostfix(object __instance, object[] __args)
        {
            StripRegisteredOverlay(__instance, __args, "登记后");
        }

        /// <summary>
        /// Both config checks must pass, and the first argument must be a GameObject that
        /// IsLightOverlay recognises. Exceptions are logged as warnings and swallowed, so
        /// OnInstanceAdded itself still runs.
        /// </summary>
        private static void StripRegisteredOverlay(object controller, object[] args, string when)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                    return;
                if (_hideOverlay == null || !_hideOverlay.Value)
                    return;
                if (args == null || args.Length == 0)
                    return;
                GameObject instance = args[0] as GameObject;
                if (instance == null || !IsLightOverlay(controller, instance))
                    return;
                bool viewerFound;
                int stripped = StripInstance(instance, out viewerFound);
                // This is logged once, and only when something was actually disabled. The second
                // pass over the same instance finds everything already off, returns 0 and stays
                // silent.
                if (!_earlyLogged && stripped > 0)
                {
                    _earlyLogged = true;
                    Log(LogLevel.Info, "HH44 不开镜：瞄准镜实例" + when + "已去掉画面 " + instance.name
                        + "，关掉显示组件 " + stripped + " 个" + (viewerFound ? "，弱点查看器已保留" : "")
                        + "（在渲染之前，0 帧闪现）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「HH44 不开镜」处理瞄准镜实例异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// An instance counts as a scope overlay if ScopeLightOverlay appears in its name (ignoring
        /// case), or if its controller is already in _pending, compared by reference. The second
        /// case catches instances without the marker whose controller ScopeOnEnterPostfix recorded.
        /// </summary>
        private static bool IsLightOverlay(object controller, GameObject go)
        {
            if (go != null && !string.IsNullOrEmpty(go.name)
                && go.name.IndexOf(LightOverlayNameMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (controller != null)
            {
                for (int i = 0; i < _pending.Count; i++)
                {
                    PendingOverlay pending = _pending[i];
                    if (pending != null && pending.controller == controller)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 关掉画面实例里的 Image / RawImage 与 Renderer；保留弱点时跳过弱点查看器所在的子树。
        /// 返回关掉的组件数。
        /// </summary>
        private static int StripInstance(GameObject go, out bool viewerFound)
        {
            // The viewer subtree is spared only when weak points are kept and the viewer type
            // resolves. Otherwise viewerType stays null and every image and renderer is disabled.
            viewerFound = false;
            Type viewerType = (_keepWeakPoints == null || _keepWeakPoints.Value) ? ResolveViewerType() : null;
            Transform viewerRoot = null;
            if (viewerType != null)
            {
                Component[] viewers = go.GetComponentsInChildren(viewerType, true);
                // Only the first viewer found, inactive children included, defines the spared
                // subtree. Any other viewer outside it is stripped like the rest.
                if (viewers != null && viewers.Length != 0 && viewers[0] != null)
                {
                    viewerRoot = viewers[0].transform;
                    viewerFound = true;
                }
            }

            // Example: two enabled Images outside the viewer, one inside it and one enabled
            // Renderer outside give a count of 3. Components that are already disabled are
            // skipped, so the count is only what this call switched off.
            int count = 0;
            // The short type name must match exactly. Image and RawImage from any namespace are
            // disabled, but subclasses with other names are not.
            foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour == null || !behaviour.enabled)
                    continue;
                if (viewerRoot != null && IsUnder(behaviour.transform, viewerRoot))
                    continue;
                string typeName = behaviour.GetType().Name;
                if (typeName == "Image" || typeName == "RawImage")
                {
                    behaviour.enabled = false;
                    count++;
                }
            }
            // Every enabled Renderer outside the viewer subtree is disabled, whatever its concrete
            // type.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                if (viewerRoot != null && IsUnder(renderer.transform, viewerRoot))
                    continue;
                renderer.enabled = false;
                count++;
            }
            return count;
        }

        /// <summary>
        /// The crosshair is handled before the overlay check, so RemoveScopeCrosshair works even
        /// when HideScopeOverlay is false. After the immediate strip, the state's overlayController
        /// is queued with an expiry ReapplyWindow seconds of Time.time ahead. Entering again adds a
        /// second entry for the same controller, and each entry is swept until it expires.
        /// </summary>
        public static void ScopeOnEnterPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                    return;
                if (!IsLightScope(__instance))
                    return;
                if (_removeCrosshair == null || _removeCrosshair.Value)
                    DisposeCrosshairOverride(__instance);
                if (_hideOverlay == null || !_hideOverlay.Value)
                    return;
                object controller = GetFieldValue(__instance, "overlayController");
                if (controller == null)
                    return;
                StripOverlay(controller);
                PendingOverlay pending = new PendingOverlay
                {
                    controller = controller,
                    expireAt = UnityEngine.Time.time + ReapplyWindow
                };
                _pending.Add(pending);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「HH44 不开镜」进入瞄准镜时处理异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Returning false skips StartScopeParamsOverride, so no camera override starts.
        /// EndScopeParamsOverride is called first with zero smoothing to drop any override already
        /// active. Every early path and the exception path return true, so the game's method runs
        /// unchanged.
        /// </summary>
        public static bool StartScopeParamsOverridePrefix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                    return true;
                if (_disableZoom == null || !_disableZoom.Value)
                    return true;
                if (!IsLightScope(__instance))
                    return true;
                EndScopeParamsOverride(__instance, 0f);
                if (!_zoomLogged)
                {
                    _zoomLogged = true;
                    Log(LogLevel.Info, "HH44 不变焦：已跳过镜头参数覆盖，视野不再被拉近。");
                }
                return false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「HH44 不开镜」取消变焦异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// smoothTime is passed when the found method takes parameters, and nothing is passed when
        /// it takes none. This fits a method with no parameters or a single float one.
        /// </summary>
        private static void EndScopeParamsOverride(object state, float smoothTime)
        {
            MethodInfo end = FindMethod(state.GetType(), "EndScopeParamsOverride");
            if (end == null)
                return;
            object[] parameters = end.GetParameters().Length == 0 ? null : new object[] { smoothTime };
            end.Invoke(state, parameters);
        }

        /// <summary>在宽限窗口内按固定间隔补扫已登记的瞄准镜画面。</summary>
        public static void Tick()
        {
            // Expiry uses Time.time, the scaled clock expireAt was built from, while the throttle
            // uses unscaled time. With a lowered Time.timeScale the 8-second window lasts longer
            // in real time, but sweeps still come every 0.02 real seconds.
            try
            {
                if (_pending.Count == 0)
                    return;
                if (UnityEngine.Time.unscaledTime < _nextReapply)
                    return;
                _nextReapply = UnityEngine.Time.unscaledTime + ReapplyInterval;
                // The loop runs backwards so RemoveAt cannot shift entries not yet visited. For
                // example, an entry made at Time.time 10 is swept until 18 and removed on the
                // first sweep after that.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    PendingOverlay pending = _pending[i];
                    if (pending == null || pending.controller == null || UnityEngine.Time.time > pending.expireAt)
                        _pending.RemoveAt(i);
                    else
                        StripOverlay(pending.controller);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「HH44 不开镜」复查异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Matches Light anywhere in the runtime type name, ignoring case. States whose names
        /// contain only Heavy are left untouched by every hook.
        /// </summary>
        private static bool IsLightScope(object state)
        {
            string name = state.GetType().Name;
            return !string.IsNullOrEmpty(name) && name.IndexOf(LightScopeMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads the controller's instancesList property and strips each GameObject in it. Items
        /// that are not GameObjects are skipped, and a missing or unreadable property does nothing.
        /// When a viewer was kept, the controller's alpha is forced to 1 so the kept viewer is
        /// drawn at full opacity.
        /// </summary>
        private static void StripOverlay(object controller)
        {
            IEnumerable instances = GetPropertyValue(controller, "instancesList") as IEnumerable;
            if (instances == null)
                return;
            foreach (object item in instances)
            {
                GameObject instance = item as GameObject;
                if (instance == null)
                    continue;
                bool viewerFound;
                int stripped = StripInstance(instance, out viewerFound);
                if (viewerFound)
                    SetOverlayAlpha(controller, 1f);
                if (!_logged && (stripped > 0 || viewerFound))
                {
                    _logged = true;
                    Log(LogLevel.Info, "HH44 不开镜：已处理瞄准镜画面 " + instance.name + "，关掉显示组件 " + stripped
                        + " 个，弱点查看器" + (viewerFound ? "已保留（alpha 保持 1）" : "不在画面里（显示组件已全部关闭）") + "。");
                }
            }
        }

        /// <summary>
        /// Calls Dispose on the state's crosshairOverrideRequest when both exist, then writes the
        /// value back. If the field holds a value type, GetValue returned a boxed copy and Dispose
        /// changed only that copy; SetValue stores the change back in the state.
        /// </summary>
        private static void DisposeCrosshairOverride(object state)
        {
            FieldInfo field = FindField(state.GetType(), "crosshairOverrideRequest");
            if (field == null)
                return;
            object request = field.GetValue(state);
            if (request == null)
                return;
            MethodInfo dispose = FindMethod(request.GetType(), "Dispose");
            if (dispose == null)
                return;
            dispose.Invoke(request, null);
            field.SetValue(state, request);
        }

        private static void SetOverlayAlpha(object controller, float alpha)
        {
            PropertyInfo property = FindProperty(controller.GetType(), "alpha");
            if (property == null || !property.CanWrite)
                return;
            property.SetValue(controller, alpha, null);
        }

        /// <summary>
        /// The type is looked up only once, and a null result is cached too. With a null result,
        /// StripInstance behaves as if weak points were not kept.
        /// </summary>
        private static Type ResolveViewerType()
        {
            if (_viewerTypeResolved)
                return _viewerType;
            _viewerTypeResolved = true;
            _viewerType = AccessTools.TypeByName(SniperTargetViewerTypeName);
            if (_viewerType == null)
                Log(LogLevel.Warning, "找不到 " + SniperTargetViewerTypeName
                    + "，弱点标记将随瞄准镜画面一起被隐藏（可把 KeepWeakPoints 设为 false 明确这一行为）。");
            return _viewerType;
        }

        /// <summary>
        /// Walks parent links starting from transform itself, so a component on the viewer's own
        /// GameObject also counts as under it.
        /// </summary>
        private static bool IsUnder(Transform transform, Transform ancestor)
        {
            if (transform == null || ancestor == null)
                return false;
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current == ancestor)
                    return true;
            }
            return false;
        }

        private static object GetFieldValue(object instance, string name)
        {
            FieldInfo field = FindField(instance.GetType(), name);
            return field == null ? null : field.GetValue(instance);
        }

        private static object GetPropertyValue(object instance, string name)
        {
            PropertyInfo property = FindProperty(instance.GetType(), name);
            if (property == null || !property.CanRead)
                return null;
            return property.GetValue(instance, null);
        }

        /// <summary>
        /// DeclaredOnly is used on each level because GetField on a derived type does not return
        /// private fields declared on its base types. The most derived declaration wins.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Uses the same level-by-level walk as FindField, so private methods declared on base
        /// state types are found too.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                    return method;
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                    return property;
            }
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }

        /// <summary>
        /// Controllers recorded by ScopeOnEnterPostfix. IsLightOverlay reads this list and Tick
        /// prunes it.
        /// </summary>
        private static readonly List<PendingOverlay> _pending = new List<PendingOverlay>();

        /// <summary>
        /// One recorded controller, plus the Time.time after which Tick drops it.
        /// </summary>
        private sealed class PendingOverlay
        {
            public object controller;
            public float expireAt;
        }
    }
}
