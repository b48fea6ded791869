/*
 * Sets up the Acrid features and adjusts how Blight damage-over-time stacks keep their timers.
 * AcridModule.Init binds every feature's config first, then patches all of them through one
 * Harmony instance and logs their summaries. BlightRefresh writes the configured resetTimerOnAdd
 * into the Blight DotDef, both right after patching and after every InitDotCatalog. It wraps every
 * declared AddDot overload: the prefix records the per-type Blight timer, and the postfix aligns
 * all Blight stacks to the largest timer and restores that per-type timer if it grew. The static
 * _timerBefore is the only link between the prefix and the postfix.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelsaNex
{
    /// <summary>
    /// 克罗格（Acrid）模块入口：读取配置并挂载各项补丁。
    /// </summary>
    internal class AcridModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.acrid";
        public const string PluginName = "SelsaNex";
        public const string PluginVersion = "1.0.7";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;
            // All Init calls come before any Patch call. For example, BlightRefresh.Patch ends in
            // ApplyDotDef, which reads IsEnabled and so needs the config entry already bound.
            BlightRefresh.Init(Config, Logger);
            RavenousBiteRework.Init(Config, Logger);
            FrenziedLeapSkillDef.Init(Config, Logger);
            FrenziedLeapDamage.Init(Config, Logger);
            FrenziedLeapCooldownRefund.Init(Config, Logger);

            // A single Harmony instance, identified by PluginGUID, is shared by every feature's
            // Patch.
            Harmony harmony = new Harmony(PluginGUID);

            BlightRefresh.Patch(harmony);
            RavenousBiteRework.Patch(harmony);
            FrenziedLeapSkillDef.Patch(harmony);
            FrenziedLeapDamage.Patch(harmony);
            FrenziedLeapCooldownRefund.Patch(harmony);
            Logger.LogInfo("SelsaNex v" + PluginVersion + " 已加载。" + BlightRefresh.Summary() + RavenousBiteRework.Summary() + FrenziedLeapSkillDef.Summary() + FrenziedLeapDamage.Summary() + FrenziedLeapCooldownRefund.Summary());

        }
    }

    /// <summary>
    /// 枯萎（Blight）续期：每次施加枯萎后，把目标身上已有的所有枯萎层的 timer
    /// 拉齐到其中最大的那个值；同时按配置写 Blight 那份 DotDef 的 resetTimerOnAdd，
    /// 并在 AddDot 把 dotTimers[Blight] 调高时写回施加前的值。
    /// </summary>
    public static class BlightRefresh
    {
        private const string Section = "Acrid";

        /// <summary>
        /// 是否启用枯萎续期；同时决定写入 Blight DotDef 的 resetTimerOnAdd。
        /// </summary>
        private static ConfigEntry<bool> _resetTimerOnAdd;
        private static ManualLogSource _log;

        private static bool _dotDefPatchApplied = false;
        private static string _dotDefPatchDetail = "还没跑 InitDotCatalog。";

        /// <summary>
        /// Reads false when Init has not run, so every hook below then does nothing.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _resetTimerOnAdd != null && _resetTimerOnAdd.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _resetTimerOnAdd = cfg.Bind(Section, "BlightRefreshesStacksEnabled", true, "枯萎（Blight）每次施加时，是否把目标身上已有的枯萎层一起刷新到满时间。\nfalse = 保持原版，每层各算各的 5 秒。");
        }

        public static void Patch(Harmony harmony)
        {
            // Only the stack-list and stack fields are mandatory. The DotDef and per-type timer
            // parts return quietly later if their fields are missing.
            if (DotStackListField == null || StackTimerField == null || StackDotIndexField == null)
            {
                Log(LogLevel.Error, "枯萎续期补丁失败：取不到 DotController.dotStackList 或 DotStack 的 dotIndex / timer 字段。");
                return;
            }

            MethodInfo initDotCatalog = AccessTools.Method(typeof(DotController), "InitDotCatalog");
            if (initDotCatalog != null)
            {
                // Writes the flag again each time InitDotCatalog runs, in case dotDefs is
                // populated after the direct ApplyDotDef call at the end of Patch.
                harmony.Patch(initDotCatalog,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), "InitDotCatalogPostfix")));
            }

            int addDotCount = 0;
            // Every declared overload named AddDot gets the same prefix and postfix. The pair
            // reads arguments through __args, so the differing signatures do not matter.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(DotController)))
            {
                if (method == null || method.Name != "AddDot")
                {
                    continue;
                }
                harmony.Patch(method,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), "AddDotPrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), "AddDotPostfix")));
                addDotCount++;
            }

            Log(LogLevel.Info, "枯萎续期补丁已挂载：AddDot 重载 " + addDotCount + " 个" + (initDotCatalog != null ? "，外加 InitDotCatalog。" : "（没找到 InitDotCatalog）。"));
            if (addDotCount == 0)
            {
                Log(LogLevel.Error, "枯萎续期补丁失败：没找到 DotController.AddDot。");
            }

            // The direct call covers the case where the catalog is already initialised before
            // Patch runs.
            ApplyDotDef();
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "枯萎续期：按配置关闭，保持原版（每层各算各的）。";
            }
            return "枯萎续期：每次施加枯萎时刷新已有层；DotDef 开关 " + _dotDefPatchDetail;
        }

        private static void InitDotCatalogPostfix()
        {
            ApplyDotDef();
        }

        /// <summary>
        /// 把 Blight 那份 DotDef 的 resetTimerOnAdd 写成当前配置值，并记下改动前后的值。
        /// </summary>
        private static void ApplyDotDef()
        {
            if (DotDefsField == null || ResetTimerOnAddField == null)
            {
                return;
            }

            // dotDefs is indexed by the Blight DotIndex cast to int. A missing or too-short array
            // leaves the flag untouched.
            Array defs = DotDefsField.GetValue(null) as Array;
            if (defs == null || defs.Length <= (int)DotController.DotIndex.Blight)
            {
                return;
            }

            object blightDef = defs.GetValue((int)DotController.DotIndex.Blight);
            if (blightDef == null)
            {
                return;
            }

            bool current = (bool)ResetTimerOnAddField.GetValue(blightDef);
            bool want = IsEnabled;
            if (current != want)
            {
                ResetTimerOnAddField.SetValue(blightDef, want);
            }

            // The detail records the old and new flag values, for example "False → True", and
            // Summary shows it.
            _dotDefPatchApplied = true;
            _dotDefPatchDetail = current + " → " + want;
        }

        /// <summary>
        /// AddDot 施加枯萎前记下 dotTimers[Blight] 的值。
        /// </summary>
        private static void AddDotPrefix(object[] __args, DotController __instance)
        {
            // Cleared first, so a value from an earlier non-Blight or disabled call can never be
            // restored by this call's postfix.
            _timerBefore = -1f;
            if (__instance == null || !IsEnabled || __args == null || !IsBlightArgs(__args))
            {
                return;
            }

            _timerBefore = ReadTypeTimer(__instance);
        }

        /// <summary>
        /// AddDot 施加枯萎后：把所有枯萎层的 timer 拉齐到最大值；
        /// 若 dotTimers[Blight] 比施加前变大，则写回施加前的值。
        /// </summary>
        private static void AddDotPostfix(object[] __args, DotController __instance)
        {
            if (__instance == null || !IsEnabled || __args == null)
            {
                return;
            }
            if (!IsBlightArgs(__args))
            {
                return;
            }

            IEnumerable stackList = DotStackListField.GetValue(__instance) as IEnumerable;
            if (stackList == null)
            {
                return;
            }

            // Collects the Blight stacks and the largest timer among them. maxTimer stays -1 when
            // there are none.
            List<object> blightStacks = new List<object>();
            float maxTimer = -1f;
            foreach (object stack in stackList)
            {
                if (stack != null && (DotController.DotIndex)StackDotIndexField.GetValue(stack) == DotController.DotIndex.Blight)
                {
                    blightStacks.Add(stack);
                    maxTimer = Math.Max(maxTimer, (float)StackTimerField.GetValue(stack));
                }
            }
            // With fewer than two Blight stacks there is nothing to align. Example: timers 1.2,
            // 3.0 and 5.0 all become 5.0.
            if (blightStacks.Count < 2 || maxTimer < 0f)
            {
                return;
            }

            for (int i = 0; i < blightStacks.Count; i++)
            {
                // The 0.001 tolerance skips stacks already equal to the maximum, avoiding
                // redundant reflective writes.
                if ((float)StackTimerField.GetValue(blightStacks[i]) < maxTimer - 0.001f)
                {
                    StackTimerField.SetValue(blightStacks[i], maxTimer);
                }
            }

            float timerAfter = ReadTypeTimer(__instance);
            // The restore happens only if the prefix read a real value and the timer rose.
            // Example: 2.0 before and 5.0 after writes 2.0 back; a drop is left alone.
            if (_timerBefore >= 0f && timerAfter > _timerBefore + 0.0001f)
            {
                WriteTypeTimer(__instance, _timerBefore);
            }
        }

        /// <summary>
        /// Scans every argument for a boxed Blight DotIndex, so the test works whichever position
        /// the index has in an overload.
        /// </summary>
        private static bool IsBlightArgs(object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is DotController.DotIndex && (DotController.DotIndex)args[i] == DotController.DotIndex.Blight)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when the field, array or slot is missing. The postfix's _timerBefore &gt;= 0
        /// check treats that as "no value".
        /// </summary>
        private static float ReadTypeTimer(DotController controller)
        {
            if (DotTimersField == null || controller == null)
            {
                return -1f;
            }
            Array timers = DotTimersField.GetValue(controller) as Array;
            int index = (int)DotController.DotIndex.Blight;
            if (timers == null || timers.Length <= index)
            {
                return -1f;
            }
            // Convert.ToSingle reads the element whatever its numeric type, since the array is
            // accessed untyped.
            return Convert.ToSingle(timers.GetValue(index));
        }

        private static void WriteTypeTimer(DotController controller, float value)
        {
            if (DotTimersField == null || controller == null)
            {
                return;
            }
            Array timers = DotTimersField.GetValue(controller) as Array;
            int index = (int)DotController.DotIndex.Blight;
            if (timers == null || timers.Length <= index)
            {
                return;
            }
            timers.SetValue(value, index);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        private static readonly FieldInfo DotDefsField = AccessTools.Field(typeof(DotController), "dotDefs");
        private static readonly FieldInfo ResetTimerOnAddField = AccessTools.Field(typeof(DotController.DotDef), "resetTimerOnAdd");
        private static readonly FieldInfo DotStackListField = AccessTools.Field(typeof(DotController), "dotStackList");
        /// <summary>
        /// The nested-type lookup includes non-public types. If it fails, both stack fields are
        /// null and Patch aborts.
        /// </summary>
        private static readonly Type DotStackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo StackDotIndexField = DotStackType != null ? AccessTools.Field(DotStackType, "dotIndex") : null;
        private static readonly FieldInfo StackTimerField = DotStackType != null ? AccessTools.Field(DotStackType, "timer") : null;
        private static readonly FieldInfo DotTimersField = AccessTools.Field(typeof(DotController), "dotTimers");

        /// <summary>
        /// A single static slot shared by all controllers. It holds only the value from the most
        /// recent AddDot prefix.
        /// </summary>
        private static float _timerBefore = -1f;
    }
}
