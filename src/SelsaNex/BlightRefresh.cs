/*
 * Makes each new Blight application refresh the remaining time of every Blight stack already on
 * the target. ApplyDotDef sets resetTimerOnAdd on the Blight DotDef, both during Patch and again
 * after InitDotCatalog. A prefix and postfix on every AddDot overload raise all Blight stack
 * timers to the largest one. They also restore the controller's per-type Blight timer to its
 * pre-call value if the call raised it. DotController internals are reached by reflection through
 * static readonly fields, and the prefix passes its reading to the postfix through one static
 * field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelsaNex
{
    public static class BlightRefresh
    {
        private const string Section = "Acrid";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _catalogPatchApplied;
        /// <summary>
        /// Text shown in Summary; once ApplyDotDef reaches the Blight entry, it holds the before →
        /// after value of resetTimerOnAdd.
        /// </summary>
        private static string _catalogDetail = "还没跑 InitDotCatalog。";

        // DotDef.resetTimerOnAdd / dotDefs 按名字反射取。
        private static readonly FieldInfo DotDefsField = AccessTools.Field(typeof(RoR2.DotController), "dotDefs");
        private static readonly FieldInfo ResetTimerOnAddField = AccessTools.Field(typeof(RoR2.DotController.DotDef), "resetTimerOnAdd");

        // DotStack 是 DotController 的嵌套类型，用 GetNestedType 取，字段再按名字反射。
        private static readonly Type DotStackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo DotStackListField = AccessTools.Field(typeof(DotController), "dotStackList");
        /// <summary>
        /// Null when the nested type is not found, which makes Patch return before installing
        /// anything.
        /// </summary>
        private static readonly FieldInfo StackDotIndexField = DotStackType != null ? AccessTools.Field(DotStackType, "dotIndex") : null;
        private static readonly FieldInfo StackTimerField = DotStackType != null ? AccessTools.Field(DotStackType, "timer") : null;
        /// <summary>
        /// dotTimers is indexed by DotIndex; only the Blight slot is read or written here.
        /// </summary>
        private static readonly FieldInfo DotTimersField = AccessTools.Field(typeof(DotController), "dotTimers");

        // AddDot 触发前记下枯萎（DotIndex.Blight）现有计时；触发后若计时变大，退回原值。
        private static float _timerBefore = -1f;

        /// <summary>
        /// Returns false until Init has bound the entry, so every hook does nothing before then.
        /// </summary>
        public static bool IsEnabled { get { return _enabled != null && _enabled.Value; } }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "BlightRefreshesStacksEnabled", true,
                "枯萎（Blight）每次施加时，是否把目标身上已有的枯萎层一起刷新到满时间。\n" +
                "false = 保持原版，每层各算各的 5 秒。");
        }

        public static void Patch(Harmony harmony)
        {
            // The postfix needs all three members; if any is missing, nothing is patched and the
            // DotDef switch is not applied either.
            if (DotStackListField == null || StackTimerField == null || StackDotIndexField == null)
            {
                Log(LogLevel.Error, "枯萎续期补丁失败：取不到 DotController.dotStackList 或 DotStack 的 dotIndex / timer 字段。");
                return;
            }
            MethodInfo initDotCatalog = AccessTools.Method(typeof(DotController), "InitDotCatalog");
            // A missing InitDotCatalog only skips the re-apply after catalog init; the direct
            // ApplyDotDef call below still runs.
            if (initDotCatalog != null)
            {
                harmony.Patch(initDotCatalog,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), nameof(InitDotCatalogPostfix))));
            }

            int addDotPatched = 0;
            // Every declared overload named AddDot gets the same prefix and postfix, since both
            // find their input in __args by type rather than by parameter position.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(DotController)))
            {
                if (m == null || m.Name != "AddDot") continue;
                harmony.Patch(m,
                    prefix:  new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), nameof(AddDotPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(BlightRefresh), nameof(AddDotPostfix))));
                addDotPatched++;
            }

            Log(LogLevel.Info, "枯萎续期补丁已挂载：AddDot 重载 " + addDotPatched + " 个"
                + (initDotCatalog != null ? "，外加 InitDotCatalog。" : "（没找到 InitDotCatalog）。"));
            if (addDotPatched == 0) Log(LogLevel.Error, "枯萎续期补丁失败：没找到 DotController.AddDot。");

            // Applies the switch immediately; if dotDefs is not yet long enough, this returns
            // quietly and the InitDotCatalog postfix applies it later.
            ApplyDotDef();
        }

        public static string Summary()
        {
            return IsEnabled ? ("枯萎续期：每次施加枯萎时刷新已有层；DotDef 开关 " + _catalogDetail) : "枯萎续期：按配置关闭，保持原版（每层各算各的）。";
        }

        // ------------------------------------------------------------------ DotDef 开关

        private static void InitDotCatalogPostfix()
        {
            ApplyDotDef();
        }

        private static void ApplyDotDef()
        {
            if (DotDefsField == null || ResetTimerOnAddField == null) return;
            Array defs = DotDefsField.GetValue(null) as Array;
            // The Blight entry is addressed by its DotIndex value; an array too short to hold it
            // returns without touching _catalogDetail.
            if (defs == null || defs.Length <= (int)DotController.DotIndex.Blight) return;
            object def = defs.GetValue((int)DotController.DotIndex.Blight);
            if (def == null) return;

            bool originalValue = (bool)ResetTimerOnAddField.GetValue(def);
            // The desired value is the config toggle itself, and the write is skipped when it
            // already matches; original false with the feature on records "False → True".
            bool wanted = IsEnabled;
            if (originalValue != wanted) ResetTimerOnAddField.SetValue(def, wanted);
            _catalogPatchApplied = true;
            _catalogDetail = originalValue + " → " + wanted;
        }

        // ------------------------------------------------------------------ AddDot 同层刷新

        private static void AddDotPrefix(DotController __instance, object[] __args)
        {
            // Reset first so that a non-Blight or skipped call never leaves a stale reading for
            // the postfix.
            _timerBefore = -1f;
            if (__instance == null || !IsEnabled || __args == null || !IsBlightArgs(__args)) return;
            _timerBefore = ReadTypeTimer(__instance);
        }

        private static void AddDotPostfix(DotController __instance, object[] __args)
        {
            if (__instance == null || !IsEnabled || __args == null) return;
            if (!IsBlightArgs(__args)) return;
            IEnumerable stacks = DotStackListField.GetValue(__instance) as IEnumerable;
            if (stacks == null) return;

            // 先收集所有枯萎层，记剩余计时的最大值。
            List<object> blightStacks = new List<object>();
            float maxTimer = -1f;
            // Each stack object is read by reflection for its dotIndex and timer; entries of other
            // DoT types are ignored.
            foreach (object stack in stacks)
            {
                if (stack == null) continue;
                DotController.DotIndex idx = (DotController.DotIndex)StackDotIndexField.GetValue(stack);
                if (idx != DotController.DotIndex.Blight) continue;
                blightStacks.Add(stack);
                // This is the largest remaining timer, usually the stack that was
                // just added.
                maxTimer = Math.Max(maxTimer, (float)StackTimerField.GetValue(stack));
            }
            // 只一层 → 无需刷新
            if (blightStacks.Count < 2 || maxTimer < 0f) return;

            // 把每层枯萎的计时刷到最大值
            for (int j = 0; j < blightStacks.Count; j++)
            {
                // Example: stacks at 1.2 s, 3.0 s and 5.0 s all become 5.0 s, and a stack within
                // 0.001 s of the maximum is left unwritten.
                float timer = (float)StackTimerField.GetValue(blightStacks[j]);
                if (timer < maxTimer - 0.001f) StackTimerField.SetValue(blightStacks[j], maxTimer);
            }

            // 若枯萎的类型计时被加大，则退回原值——仅在原值有效(≥0)时写回。
            float timerAfter = ReadTypeTimer(__instance);
            // For example, a reading of 2.0 before and 5.0 after writes 2.0 back, while an after
            // value of 2.0 or lower is left alone.
            if (_timerBefore >= 0f && timerAfter > _timerBefore + 0.0001f) WriteTypeTimer(__instance, _timerBefore);
        }

        // ------------------------------------------------------------------ reflection helpers

        private static bool IsBlightArgs(object[] args)
        {
            // Any argument of type DotIndex equal to Blight marks the call as a Blight
            // application; arguments of other types are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is DotController.DotIndex && (DotController.DotIndex)args[i] == DotController.DotIndex.Blight) return true;
            }
            return false;
        }

        private static float ReadTypeTimer(DotController controller)
        {
            // Returns -1 as a no-value marker when the field, the array or the Blight slot is
            // unavailable; Convert.ToSingle turns the boxed numeric element into a float.
            if (DotTimersField == null || controller == null) return -1f;
            Array timers = DotTimersField.GetValue(controller) as Array;
            int index = (int)DotController.DotIndex.Blight;
            if (timers == null || timers.Length <= index) return -1f;
            return Convert.ToSingle(timers.GetValue(index));
        }

        private static void WriteTypeTimer(DotController controller, float value)
        {
            // Uses the same guards as ReadTypeTimer, so it does nothing when the Blight slot
            // cannot be reached.
            if (DotTimersField == null || controller == null) return;
            Array timers = DotTimersField.GetValue(controller) as Array;
            int index = (int)DotController.DotIndex.Blight;
            if (timers == null || timers.Length <= index) return;
            timers.SetValue(value, index);
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently when no logger has been supplied.
            if (_log != null) _log.Log(level, message);
        }
    }
}
