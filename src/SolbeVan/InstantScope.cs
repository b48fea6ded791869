/*
 * Shortens the Railgunner scope wind-up and wind-down states while a time stop is active, only for
 * the character that cast it. Patch adds an OnEnter postfix to each base state type. Each postfix
 * runs after OnEnter has set the state's duration: it checks its config flag and
 * TimeStop.IsActive, resolves the reflected fields once and confirms the state belongs to
 * TimeStop.Caster. It then lowers duration to the target from ResolveTarget. Both postfixes share
 * the InstantScopeDuration setting and the cached fields.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine.SceneManagement;

namespace SolbeVan
{
    /// <summary>
    /// 时间停止（极性力场装置）生效期间，把「开镜动画」与「收镜动画」直接压到 1 帧。
    ///
    /// 时间停止期间世界时间被放慢，EntityStates.Railgunner.Scope.BaseWindUp / BaseWindDown 的
    /// duration 会被拉长上百倍，表现为开镜后半天开不了枪、收镜后再也开不了镜。
    /// 这里在两者的 OnEnter 之后把 duration 改成配置的秒数（默认一个物理步长），
    /// 只处理发动时间停止的那名角色。
    /// </summary>
    public static class InstantScope
    {
        private const string BaseWindUpTypeName = "EntityStates.Railgunner.Scope.BaseWindUp";
        private const string BaseWindDownTypeName = "EntityStates.Railgunner.Scope.BaseWindDown";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _instantExit;
        private static ConfigEntry<float> _durationSeconds;
        private static ManualLogSource _log;

        /// <summary>
        /// Resolve caches these on the first postfix call that passes the config and time-stop
        /// checks. _resolved stays true even when a lookup fails, so a missing field is never
        /// searched for again.
        /// </summary>
        private static FieldInfo _durationField;
        private static FieldInfo _windDownDurationField;
        private static FieldInfo _outerField;
        private static bool _resolved;

        /// <summary>
        /// Binds three options in the Scope section. ResolveTarget reads InstantScopeDuration for
        /// both wind-up and wind-down.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("Scope", "InstantScopeDuringTimeStop", true,
                "时间停止（极性力场装置）生效期间，是否把<b>打开瞄准镜的动画压到 1 帧</b>。\n" +
                "true = 压缩（默认）：原版开镜要播一段起镜动画，时间被放慢到 0.01 倍之后这段会被拉长 100 倍，\n" +
                "       表现为「先开时间停止再按 M2，半天开不了枪」；开启后瞄具瞬间就位，可以马上射击。\n" +
                "false = 保持原版，起镜动画照常播完（时间停止期间会非常慢）。\n" +
                "只在时间停止期间生效，平时完全不影响手感。");
            _instantExit = cfg.Bind("Scope", "InstantScopeExitDuringTimeStop", true,
                "时间停止生效期间，是否把<b>退出瞄准镜的收镜动画也压到 1 帧</b>。\n" +
                "true = 压缩（默认）：原版松开 M2 之后要先播一段收镜动画（WindDownScopeHeavy / Light），\n" +
                "       时间被放慢之后这段会被拉长上百倍，状态机一直卡在收镜里 ——\n" +
                "       表现就是「时间停止中退出瞄准镜后，再也开不了镜」；开启后收镜立刻结束，可以马上再开镜。\n" +
                "false = 保持原版，收镜动画照常播完（时间停止期间会非常慢）。");
            _durationSeconds = cfg.Bind("Scope", "InstantScopeDuration", 0f,
                "上面那项开启时，开镜动画改成多少<b>秒</b>。\n" +
                "0 或负数 = 1 帧（默认，等于当前一个物理步长 Time.fixedDeltaTime），最跟手；\n" +
                "填 0.1 之类的小数 = 按这个秒数播完（时间停止期间它也会被按真实时间走完）。");
        }

        /// <summary>
        /// The wind-down patch is attempted only after the wind-up one succeeds, because a missing
        /// BaseWindUp.OnEnter returns before BaseWindDown is looked up. Any exception is logged and
        /// ends patching.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            try
            {
                Type windUp = AccessTools.TypeByName(BaseWindUpTypeName);
                MethodInfo onEnter = windUp == null ? null : AccessTools.Method(windUp, "OnEnter");
                if (onEnter == null)
                {
                    Log(BepInEx.Logging.LogLevel.Error,
                        "「瞬间开镜」补丁失败：找不到 " + BaseWindUpTypeName + ".OnEnter（时间停止期间开镜会非常慢）。");
                    return;
                }
                harmony.Patch(onEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(InstantScope), "WindUpOnEnterPostfix")));
                Log(BepInEx.Logging.LogLevel.Info,
                    "补丁已挂载：" + BaseWindUpTypeName + ".OnEnter <- WindUpOnEnterPostfix（时间停止期间开镜动画压到 1 帧）");

                Type windDown = AccessTools.TypeByName(BaseWindDownTypeName);
                MethodInfo windDownEnter = windDown == null ? null : AccessTools.Method(windDown, "OnEnter");
                if (windDownEnter == null)
                {
                    Log(BepInEx.Logging.LogLevel.Error,
                        "「瞬间收镜」补丁失败：找不到 " + BaseWindDownTypeName + ".OnEnter（时间停止期间退出瞄准镜后可能开不了镜）。");
                    return;
                }
                harmony.Patch(windDownEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(InstantScope), "WindDownOnEnterPostfix")));
                Log(BepInEx.Logging.LogLevel.Info,
                    "补丁已挂载：" + BaseWindDownTypeName + ".OnEnter <- WindDownOnEnterPostfix（时间停止期间收镜动画压到 1 帧）");
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "「瞬间开镜」补丁异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Reads duration after OnEnter has computed it, so the stretched value is what gets
        /// compared. Resolve runs before IsCaster because IsCaster needs the outer field that
        /// Resolve caches. Nothing changes when ResolveTarget returns -1.
        /// </summary>
        public static void WindUpOnEnterPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                    return;
                if (!TimeStop.IsActive)
                    return;
                Resolve(__instance);
                if (!IsCaster(__instance))
                    return;
                if (_durationField == null)
                    return;
                // The unboxing cast expects duration to be a float. Any other type throws, and the
                // catch below logs it.
                float before = (float)_durationField.GetValue(__instance);
                float after = ResolveTarget(before);
                if (after < 0f)
                    return;
                _durationField.SetValue(__instance, after);
                Log(BepInEx.Logging.LogLevel.Info,
                    "极性力场：开镜动画 " + before.ToString("0.###") + "s -> " + after.ToString("0.####")
                    + "s（1 帧），瞄准镜立刻就能开火。");
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "「瞬间开镜」异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Only InstantScopeExitDuringTimeStop gates this, so it acts even when
        /// InstantScopeDuringTimeStop is false.
        /// </summary>
        public static void WindDownOnEnterPostfix(object __instance)
        {
            try
            {
                if (_instantExit == null || !_instantExit.Value || __instance == null)
                    return;
                if (!TimeStop.IsActive)
                    return;
                Resolve(__instance);
                if (!IsCaster(__instance))
                    return;
                if (_windDownDurationField == null)
                    return;
                float before = (float)_windDownDurationField.GetValue(__instance);
                float after = ResolveTarget(before);
                if (after < 0f)
                    return;
                _windDownDurationField.SetValue(__instance, after);
                Log(BepInEx.Logging.LogLevel.Info,
                    "极性力场：收镜动画 " + before.ToString("0.###") + "s -> " + after.ToString("0.####")
                    + "s（1 帧），退出瞄准镜后可以马上再开镜。");
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "「瞬间收镜」异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>目标时长；&lt; 0 表示不改（已经不大于目标了）。</summary>
        private static float ResolveTarget(float before)
        {
            // Example with the setting at 0 and fixedDeltaTime at 0.02: a duration of 3 becomes
            // 0.02, while a duration of 0.015 returns -1 and is left alone. A setting of 0.1
            // against a duration of 0.05 also returns -1, since it would lengthen the state.
            float requested = _durationSeconds == null ? 0f : _durationSeconds.Value;
            // 配置项 <= 0 时走默认值 = 物理步长 Time.fixedDeltaTime。
            float after = requested > 0f ? requested : UnityEngine.Time.fixedDeltaTime;
            if (after <= 0f)
                after = UnityEngine.Time.fixedDeltaTime;
            // Rejects a non-positive target, and any target that is not shorter than the current
            // duration.
            if (after <= 0f || after >= before)
                return -1f;
            return after;
        }

        /// <summary>只处理发动时间停止的那名角色；施放者或本状态的角色未知时照常处理。</summary>
        private static bool IsCaster(object state)
        {
            CharacterBody caster = TimeStop.Caster;
            if (caster == null)
                return true;
            CharacterBody body = GetBody(state);
            return body == null || body == caster;
        }

        /// <summary>首次调用时反射取 duration 与 outer 字段。</summary>
        private static void Resolve(object instance)
        {
            if (_resolved)
                return;
            _resolved = true;
            Type windUp = AccessTools.TypeByName(BaseWindUpTypeName);
            _durationField = windUp == null ? null : AccessTools.Field(windUp, "duration");
            Type windDown = AccessTools.TypeByName(BaseWindDownTypeName);
            _windDownDurationField = windDown == null ? null : AccessTools.Field(windDown, "duration");
            // outer is searched along the first instance's type chain, and the loop stops at the
            // first type that yields it. The result is reused for every later state of either
            // type.
            for (Type t = instance == null ? null : instance.GetType(); t != null && _outerField == null; t = t.BaseType)
                _outerField = AccessTools.Field(t, "outer");
        }

        private static CharacterBody GetBody(object state)
        {
            if (_outerField == null)
                return null;
            // The CharacterBody is taken from the state machine's GameObject. The method returns
            // null if the field value is not an EntityStateMachine or has no GameObject.
            EntityStateMachine machine = _outerField.GetValue(state) as RoR2.EntityStateMachine;
            if (machine == null || machine.gameObject == null)
                return null;
            return machine.gameObject.GetComponent<CharacterBody>();
        }

        /// <summary>日志汇总用的一截字符串。</summary>
        public static string Summary()
        {
            // Only the wind-up switch decides on or off here. The exit part is reported only
            // inside the enabled branch, and reads as on when its entry is unbound.
            if (_enabled == null || !_enabled.Value)
                return " [瞬间开镜:关]";
            bool exitOn = _instantExit == null || _instantExit.Value;
            return " [瞬间开镜:时间停止期间开镜 1 帧" + (exitOn ? "+收镜 1 帧" : "") + "]";
        }

        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
