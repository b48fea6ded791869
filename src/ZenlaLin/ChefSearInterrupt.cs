/*
 * Lets a press of the primary skill cut the Chef's Sear short, without a primary held since the
 * start doing so. Patch installs three postfixes on the Sear state. OnEnter records whether
 * primary was down, FixedUpdate marks when it is seen released, and GetMinimumInterruptPriority
 * lowers the result to Any once a fresh press is seen. The per-instance flags live in a
 * ConditionalWeakTable keyed by the state object; a state with no entry keeps its original
 * priority.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using EntityStates;

namespace ZenlaLin
{
    /// <summary>
    /// 按实体状态实例记录的运行时状态：进入炙烤时主键是否已按着，以及之后是否松开过。
    /// 由 ChefSearInterrupt 用 ConditionalWeakTable 维持（不写进实体状态类型体）。
    /// </summary>
    internal sealed class ChefSearRuntime
    {
        /// <summary>OnEnter 时主键是否已按着。</summary>
        public bool StartedDown;
        /// <summary>是否已经观察到主键在炙烤过程中松开过。</summary>
        public bool Released;
        public ChefSearRuntime() { }
    }

    /// <summary>
    /// 「次要技能.炙烤」分组：让按下 M1「庖丁 / Dice」可以直接打断【厨师原装次要技能 炙烤 / Sear】。
    ///   • OnEnter：记下进入炙烤时主键（M1）是不是本来就按着；
    ///   • 每帧 FixedUpdate：主键一旦没按着，就把 Released 置位；
    ///   • GetMinimumInterruptPriority 后缀：主键按着，且不是从进入时就一直按着，
    ///     就返回 <see cref="InterruptPriority.Any"/>，允许打断。
    /// 这样进入炙烤时本来就按着的 M1 不会立刻打断它；松开后再按下才会打断。
    /// </summary>
    public static class ChefSearInterrupt
    {
        private const string Section = "次要技能.炙烤";
        private const string SearTypeName = "EntityStates.Chef.Sear";
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Getter of EntityState.characterBody, resolved once in Patch; IsPrimaryDown reports not
        /// pressed while it is null.
        /// </summary>
        private static MethodInfo _getCharacterBody;
        /// <summary>
        /// Caps the interrupt info line at five for the session; _errorCount does the same for the
        /// warnings of all three postfixes together.
        /// </summary>
        private static int _logCount;
        private static int _errorCount;

        /// <summary>
        /// Weak keys mean an entry lives only as long as its state instance, so nothing has to be
        /// removed when the state exits.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ChefSearRuntime> _states = new ConditionalWeakTable<object, ChefSearRuntime>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SearInterruptibleByDiceEnabled", true,
                "炙烤（原装 / 强化）过程中，按下 M1「庖丁 / Dice」是否直接打断炙烤。false = 原版（此时用不了庖丁）。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return "";
            return " [炙烤:可被庖丁打断]";
        }

        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "炙烤：按配置保持原版（不可被庖丁打断），不挂补丁。");
                return;
            }

            var stateType = AccessTools.TypeByName(SearTypeName);
            if (stateType == null)
            {
                Log(LogLevel.Error, "炙烤打断补丁失败：找不到 " + SearTypeName + "。");
                return;
            }
            _getCharacterBody = AccessTools.Method(typeof(EntityState), "get_characterBody");
            harmony.Patch(AccessTools.Method(stateType, "OnEnter"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefSearInterrupt), nameof(OnEnterPostfix))));
            harmony.Patch(AccessTools.Method(stateType, "FixedUpdate"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefSearInterrupt), nameof(FixedUpdatePostfix))));
            harmony.Patch(AccessTools.Method(stateType, "GetMinimumInterruptPriority"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefSearInterrupt), nameof(GetMinimumInterruptPriorityPostfix))));

            Log(LogLevel.Info, "补丁已挂载：" + SearTypeName + ".OnEnter / FixedUpdate / GetMinimumInterruptPriority <- 庖丁可打断炙烤");
        }

        private static void OnEnterPostfix(object __instance)
        {
            if (!IsEnabled || __instance == null) return;
            try
            {
                // Reuses an existing entry if the same instance is entered again, resetting both
                // flags so earlier presses don't carry over.
                var st = GetOrCreate(__instance);
                st.Released = false;
                st.StartedDown = IsPrimaryDown(__instance);
            }
            catch (Exception ex) { LogError("炙烤 OnEnter 后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static void FixedUpdatePostfix(object __instance)
        {
            if (!IsEnabled || __instance == null) return;

            try
            {
                ChefSearRuntime st;
                if (!_states.TryGetValue(__instance, out st))
                    return;
                // Released is one-way: once primary is seen up during this entry, it stays true
                // until the next OnEnter.
                if (!IsPrimaryDown(__instance))
                    st.Released = true;
            }
            catch (Exception ex) { LogError("炙烤 FixedUpdate 后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// 主键按着，且不是从进入炙烤起一直按着，就把最低打断优先级降到 Any。
        /// </summary>
        private static void GetMinimumInterruptPriorityPostfix(object __instance, ref InterruptPriority __result)
        {
            if (!IsEnabled || __instance == null) return;
            try
            {
                ChefSearRuntime st;
                if (!_states.TryGetValue(__instance, out st)) return;
                if (!IsPrimaryDown(__instance)) return;
                // Example: primary held at entry gives StartedDown true, so keeping it held
                // changes nothing. Once a tick sees it up, Released is true, and pressing again
                // lowers the result to Any. Entering with primary up lets the first press
                // interrupt.
                if (st.StartedDown && !st.Released) return;

                // Only lowers the priority; in every other case the value from the original method
                // is kept.
                __result = InterruptPriority.Any;
                if (_logCount < 5)
                {
                    _logCount++;
                    Log(LogLevel.Info, "炙烤：检测到 M1「庖丁」，把最低打断优先级临时降到 Any，允许打断。");
                }
            }
            catch (Exception ex) { LogError("炙烤 GetMinimumInterruptPriority 后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static bool IsPrimaryDown(object stateInstance)
        {
            if (_getCharacterBody == null) return false;
            var body = _getCharacterBody.Invoke(stateInstance, null) as CharacterBody;
            if (body == null || body.inputBank == null) return false;
            // Uses the held state of skill1 rather than a just-pressed edge, so while the key
            // stays down the priority stays at Any.
            return body.inputBank.skill1.down;
        }

        private static ChefSearRuntime GetOrCreate(object instance)
        {
            ChefSearRuntime st;
            if (_states.TryGetValue(instance, out st)) return st;
            st = new ChefSearRuntime();
            _states.Add(instance, st);
            return st;
        }

        private static void LogError(string message)
        {
            if (_errorCount < 5)
            {
                _errorCount++;
                Log(LogLevel.Warning, message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
