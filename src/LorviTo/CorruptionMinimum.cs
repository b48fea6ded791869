/*
 * Stops void items from raising the Void survivor's minimum corruption by repeatedly rewriting
 * each VoidSurvivorController's minimumCorruptionPerVoidItem field to 0. No Harmony patch is used:
 * Tick does all the work and has to be called repeatedly. Init only binds the option and logs an
 * error once if the field cannot be found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// 虚空物品对腐化值下限的贡献。
    ///
    /// 把 VoidSurvivorController.minimumCorruptionPerVoidItem 写成 0，
    /// 虚空物品就不再提升腐化值下限。
    /// </summary>
    public static class CorruptionMinimum
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 3;
        private const float ScanInterval = 0.5f;

        /// <summary>
        /// Looked up once at class load; when it is null, Tick returns immediately and the feature
        /// has no effect.
        /// </summary>
        private static readonly FieldInfo PerVoidItemField = AccessTools.Field(
            typeof(VoidSurvivorController), "minimumCorruptionPerVoidItem");

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static float _scanTimer;
        private static int _diagCount;

        public static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "DisableVoidItemMinimumCorruption", true,
                "是否让虚空物品不再提升腐化值下限。true = 下限恒为 0（原版每件约 +2%）；false = 保持原版。");
            if (PerVoidItemField == null)
            {
                Log(LogLevel.Error,
                    "腐化值下限补丁失败：取不到 VoidSurvivorController.minimumCorruptionPerVoidItem。");
            }
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "腐化值下限：保持原版（每件虚空物品约 +2%）。";
            }
            return "腐化值下限：虚空物品不再提升，恒为 0。";
        }

        /// <summary>
        /// 每 0.5 秒扫一遍带 VoidSurvivorController 的角色，
        /// 把每件虚空物品贡献的腐化值下限写回 0。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled || PerVoidItemField == null)
            {
                return;
            }
            // The countdown uses scaled deltaTime, so scans slow down when the game's time scale
            // is reduced and stop when it is zero.
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f)
            {
                return;
            }
            // The timer resets to the full interval rather than carrying the overshoot, so scans
            // are at least 0.5 s of scaled time apart.
            _scanTimer = ScanInterval;

            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                // Every body in the instance list is checked, with no server check, and only those
                // with a VoidSurvivorController are changed.
                VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
                if (controller == null)
                {
                    continue;
                }
                try
                {
                    float before = Convert.ToSingle(PerVoidItemField.GetValue(controller));
                    // Values already at zero are skipped, so after the first rewrite each
                    // controller costs only a read per scan and produces no log.
                    if (before == 0f)
                    {
                        continue;
                    }
                    PerVoidItemField.SetValue(controller, 0f);
                    if (_diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Info, "腐化值下限诊断 #" + _diagCount +
                            "：每件 " + before.ToString("0.###") + " → 0，" +
                            body.name + " 当前下限 " +
                            controller.minimumCorruption.ToString("0.##") + "。");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one controller is logged and the loop moves on to the next
                    // body.
                    Log(LogLevel.Warning, "腐化值下限改写异常（已忽略）—— " +
                        ex.GetType().Name + " " + ex.Message);
                }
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
