/*
 * Overrides the lunge speed of the Loader's alternate utility punch through a Harmony prefix on
 * the shared charged-fist OnEnter. Patch looks up both speed fields and the method by reflection
 * and skips hooking if any of them is missing, so the prefix can rely on the fields existing. Each
 * time the state is entered, the prefix checks the instance's concrete type. It then writes the
 * configured speed into both the minimum and the maximum before the original OnEnter runs.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工的替代 Shift「雷电铁手套」（SwingZapFist）出拳速度加快。
    ///
    /// 实现：给 EntityStates.Loader.BaseSwingChargedFist.OnEnter() 挂一个前缀补丁，
    /// 实例是 SwingZapFist 时把它的 minLungeSpeed / maxLungeSpeed 覆写成配置值（默认 90；设 0 或负数则不改）。
    /// 取不到字段或方法时只打一行日志就放弃本补丁，其余代码照常工作。
    /// </summary>
    internal static class LoaderZapFistSpeed
    {
        /// <summary>
        /// These are instance fields, so every new state instance has to be written again; the
        /// prefix does this on each entry.
        /// </summary>
        private static readonly FieldInfo MinLungeField = AccessTools.Field(typeof(EntityStates.Loader.BaseSwingChargedFist), "minLungeSpeed");
        private static readonly FieldInfo MaxLungeField = AccessTools.Field(typeof(EntityStates.Loader.BaseSwingChargedFist), "maxLungeSpeed");

        private const float VanillaZapSpeed = 70f;   // 雷电铁手套原版出拳速度

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _speed;
        private static bool _originalLogged;
        private static bool _appliedLogged;
        private static bool _failedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("辅助技能.铁手套出拳速度", "Enabled", true,
                "是否提高替代 Shift「雷电铁手套」的出拳速度（连带提高它的伤害）。");
            _speed = config.Bind("辅助技能.铁手套出拳速度", "LungeSpeed", 90f,
                "雷电铁手套的出拳速度（m/s）。原版固定 70，填 90 = 和充能铁手套满蓄力一样。\n"
                + "最终伤害 = 0.1 × 基础伤害 + 出拳速度 × 0.3 × 基础伤害。\n"
                + "填 0 或负数 = 不改，保持原版 70。");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                // Returning here leaves OnEnter unpatched, so OnEnterPrefix never runs with null
                // fields.
                if (MinLungeField == null || MaxLungeField == null)
                { _failedLogged = true; Log(LogLevel.Error, "铁手套出拳速度：取不到 BaseSwingChargedFist.minLungeSpeed / maxLungeSpeed，改动不生效。"); return; }
                var onEnter = AccessTools.Method(typeof(EntityStates.Loader.BaseSwingChargedFist), "OnEnter");
                if (onEnter == null) { _failedLogged = true; Log(LogLevel.Error, "铁手套出拳速度：找不到 BaseSwingChargedFist.OnEnter()。"); return; }
                var prefix = AccessTools.Method(typeof(LoaderZapFistSpeed), nameof(OnEnterPrefix));
                // The prefix returns void, so the original OnEnter always runs afterwards and sees
                // the overwritten speeds.
                harmony.Patch(onEnter, prefix: new HarmonyMethod(prefix));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.Loader.BaseSwingChargedFist.OnEnter() <- LoaderZapFistSpeed.OnEnterPrefix()（雷电铁手套出拳速度覆写）");
            }
            catch (Exception e) { _failedLogged = true; Log(LogLevel.Error, "铁手套出拳速度：挂载 OnEnter 前缀补丁失败 —— " + e.GetType().Name + " " + e.Message); }
        }

        internal static string Summary()
        {
            if (!Enabled) return " [铁手套出拳速度:原版]";
            float s = Speed();
            if (s <= 0f) return " [铁手套出拳速度:原版 70]";
            return " [雷电铁手套出拳速度:70 → " + s.ToString("0.###") + " m/s]";
        }

        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// A missing entry gives 90. The value is not clamped; zero or below means the fields are
        /// left alone.
        /// </summary>
        private static float Speed() { return _speed == null ? 90f : _speed.Value; }

        // 只在实例确实是 SwingZapFist 时才改字段，不影响共用同一个 OnEnter 的充能版铁手套。
        private static void OnEnterPrefix(object __instance)
        {
            if (!Enabled) return;
            // The `is` check also accepts any subclass of SwingZapFist.
            if (__instance == null || !(__instance is EntityStates.Loader.SwingZapFist)) return;
            float s = Speed();
            if (s <= 0f) return;
            try
            {
                // The original speed is read from the minimum field only. It is compared with 70
                // once, on the first entry.
                float lungeCur = (float)MinLungeField.GetValue(__instance);
                if (!_originalLogged)
                {
                    _originalLogged = true;
                    if (Math.Abs(lungeCur - VanillaZapSpeed) > 0.01f)
                        Log(LogLevel.Warning, "雷电铁手套的原版出拳速度是 " + lungeCur.ToString("0.##") + "（原版应为 70，若不是说明游戏改过数值，仍会被覆写成 " + s.ToString("0.##") + "）。");
                    else
                        Log(LogLevel.Info, "雷电铁手套原版出拳速度 = " + lungeCur.ToString("0.##") + " m/s（固定值，不随蓄力变化）。");
                }
                // The write is skipped only when both fields already match the target.
                if (Math.Abs(lungeCur - s) <= 0.01f && Math.Abs((float)MaxLungeField.GetValue(__instance) - s) <= 0.01f) return;   // 已经是目标值，不用写入
                MinLungeField.SetValue(__instance, s);
                MaxLungeField.SetValue(__instance, s);
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    // Example: s = 90 gives 10 + 90×30 = 2710 percent, and s = 70 gives 2110. This
                    // is the config formula 0.1 + speed×0.3 written as a percentage of base
                    // damage.
                    Log(LogLevel.Info, "雷电铁手套出拳速度已改为 " + s.ToString("0.##") + " m/s（伤害随之提升到 " + (10f + s * 30f).ToString("0") + "% 基础伤害；充能铁手套不受影响）。");
                }
            }
            catch (Exception e)
            {
                // Only the first write failure is logged; later entries still try the write.
                if (!_failedLogged) { _failedLogged = true; Log(LogLevel.Warning, "铁手套出拳速度：写入 minLungeSpeed / maxLungeSpeed 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message); }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
