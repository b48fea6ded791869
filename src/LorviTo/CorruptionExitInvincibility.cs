/*
 * Grants the Void survivor a short HiddenInvincibility buff when it leaves corruption. It does
 * this through a Harmony postfix on CorruptionTransitionBase.OnExit that acts only when the
 * exiting state is exactly ExitCorruptionTransition. The state types, the characterBody getter and
 * the entering state's lingeringInvincibilityDuration field are resolved by name once, at class
 * initialization. Patch gives up with an error log if the base type, the exit type or OnExit
 * cannot be found. The buff is added only on the server, with the configured duration read at each
 * exit.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LorviTo
{
    /// <summary>
    /// 从腐化状态退出之后是否获得无敌。
    ///
    /// 挂在 CorruptionTransitionBase.OnExit 的 Postfix 上，只对 ExitCorruptionTransition 生效。
    ///
    /// 拿到 CharacterBody 之后给它挂 RoR2Content.Buffs.HiddenInvincibility。
    /// </summary>
    public static class CorruptionExitInvincibility
    {
        private const string Section = "VoidFiend";
        private const float DefaultDuration = 0.5f;
        private const int DiagnosticCount = 5;

        /// <summary>
        /// Resolved by name so this class needs no direct reference to these state types; each is
        /// null when its name is not found.
        /// </summary>
        private static readonly Type ExitType =
            AccessTools.TypeByName("EntityStates.VoidSurvivor.ExitCorruptionTransition");
        private static readonly Type EnterType =
            AccessTools.TypeByName("EntityStates.VoidSurvivor.EnterCorruptionTransition");
        private static readonly FieldInfo LingeringField = EnterType != null
            ? AccessTools.Field(EnterType, "lingeringInvincibilityDuration")
            : null;
        /// <summary>
        /// The postfix receives the state as object, so characterBody is read through this getter.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;

        private static ManualLogSource _log;
        private static int _applyCount;
        private static int _diagCount;
        private static bool _vanillaLogged;

        public static bool IsEnabled
        {
            // Defaults to enabled before Init binds the entry.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "CorruptionExitInvincibilityEnabled", true,
                "从腐化状态退出时是否获得一段无敌（和进入腐化时那类无敌一样）。");
            _duration = cfg.Bind(Section, "CorruptionExitInvincibilityDuration", DefaultDuration,
                "退出腐化后的无敌持续多少秒。原版进入腐化时用的是 0.5 秒，这里默认跟它一致。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "退出腐化无敌：按配置保持原版。");
                return;
            }

            Type transitionBase = AccessTools.TypeByName(
                "EntityStates.VoidSurvivor.CorruptionTransitionBase");
            if (transitionBase == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 CorruptionTransitionBase。");
                return;
            }
            if (ExitType == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 ExitCorruptionTransition。");
                return;
            }

            MethodInfo onExit = AccessTools.Method(transitionBase, "OnExit");
            if (onExit == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 CorruptionTransitionBase.OnExit。");
                return;
            }
            // The base method is patched, so the postfix fires for every transition state that
            // runs it; the type check inside the postfix narrows it down.
            harmony.Patch(onExit,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(CorruptionExitInvincibility), "OnExitPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：VoidSurvivor.CorruptionTransitionBase.OnExit <- OnExitPostfix"
                + "（退出腐化后 " + Duration().ToString("0.##") + " 秒无敌）" + VanillaNote());
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                // Returns an empty string when off and text with a leading space when on, so the
                // result can be appended directly to another summary line.
                return "";
            }
            return " [退出腐化:" + Duration().ToString("0.##") + "s无敌]";
        }

        private static void OnExitPostfix(object __instance)
        {
            if (!IsEnabled || __instance == null)
            {
                return;
            }
            // OnExit 是基类方法，进入腐化那条路径（EnterCorruptionTransition）依然会调用它。
            // 只在真正的退出状态下给无敌。
            if (__instance.GetType() != ExitType)
            {
                return;
            }
            // Buffs are added only where NetworkServer is active; on clients the postfix does
            // nothing.
            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody body = CharacterBodyGetter != null
                ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody
                : null;
            if (body == null)
            {
                return;
            }

            float duration = Duration();
            // A duration of 0 or below turns the effect off without unpatching, for example when
            // the config is set to 0 at runtime.
            if (duration <= 0f)
            {
                return;
            }

            // With the default 0.5 the body stays invincible for half a second, counted from the
            // moment the exit state ends.
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration);
            _applyCount++;
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "退出腐化无敌 #" + _diagCount +
                    "：已给 " + body.name + " 挂 " + duration.ToString("0.##") +
                    " 秒 HiddenInvincibility（累计 " + _applyCount + " 次）。");
            }
        }

        private static float Duration()
        {
            return _duration == null ? DefaultDuration : _duration.Value;
        }

        /// <summary>
        /// 进入腐化时自带的无敌时长只有日志用途，只记一次日志。
        /// </summary>
        private static string VanillaNote()
        {
            if (LingeringField == null)
            {
                return "";
            }
            try
            {
                // GetValue(null) reads the field as static; if it is an instance field this throws
                // and the catch returns an empty note.
                float vanilla = Convert.ToSingle(LingeringField.GetValue(null));
                // The separate log line is written at most once, but the returned note is rebuilt
                // on every call.
                if (!_vanillaLogged)
                {
                    _vanillaLogged = true;
                    Log(LogLevel.Info, "退出腐化无敌：原版进入腐化时的残留无敌是 " +
                        vanilla.ToString("0.##") + " 秒。");
                }
                return "（原版进入腐化 " + vanilla.ToString("0.##") + "s）";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
