/*
 * Overrides the recharge interval of the shared Loader special SkillDef once the skill catalog
 * exists. Init binds the config and Patch attaches SkillCatalogInitPostfix after
 * SkillCatalog.Init. Tick is a per-frame fallback. Both routes end in TryApply, which writes the
 * value once and sets _applied, so every later call returns early. Because the SkillDef is one
 * global asset, the change reaches every Loader that uses it.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Skills;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工 · R「M551 电塔」的冷却时间（运行时把 SkillCatalog 里的 SkillDef 改掉）。
    ///
    /// SkillDef 是共享的 ScriptableObject，这里直接改全局那一份的 baseRechargeInterval。
    ///
    /// 用 Harmony Postfix 挂在 SkillCatalog.Init() 之后改一次；
    /// 另外 Tick() 做兜底：SkillCatalog 可用而还没改成功时再试一次。
    /// </summary>
    internal static class LoaderPylonCooldown
    {
        // 按语言表 token 找到电塔技能。
        internal const string PylonToken = "LOADER_SPECIAL_NAME";

        private const string Section = "特殊技能.电塔冷却";

        /// <summary>
        /// Only used in log and summary text; the value actually replaced is read from the SkillDef
        /// in TryApply.
        /// </summary>
        private const float VanillaCooldown = 20f;

        // 本模组的默认冷却：15 秒。
        private const float DefaultCooldown = 15f;

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _cooldown;
        /// <summary>
        /// Set after a successful write and checked by both TryApply and Tick, so later edits to
        /// Cooldown are not written again by this class.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Keeps the not-found or exception warning to a single log line even though Tick may retry
        /// every frame.
        /// </summary>
        private static bool _failedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(Section, "Enabled", true,
                "是否把 R「M551 电塔」的冷却时间改为下面的值（原版 20 秒）。");

            // 默认 15。
            _cooldown = config.Bind(Section, "Cooldown", DefaultCooldown,
                "M551 电塔的冷却时间（秒）。默认 15，原版 20。");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                // The method is looked up by name, so a missing method gives null and the patch is
                // skipped with an error instead of throwing.
                var skillCatalogInit = AccessTools.Method(typeof(RoR2.Skills.SkillCatalog), "Init");
                if (skillCatalogInit == null)
                {
                    Log(LogLevel.Error, "电塔冷却：取不到 SkillCatalog.Init，冷却没改。");
                    return;
                }

                harmony.Patch(skillCatalogInit, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(LoaderPylonCooldown), nameof(SkillCatalogInitPostfix))));

                Log(LogLevel.Info,
                    "补丁已挂载：SkillCatalog.Init <- M551 电塔冷却 " + VanillaCooldown.ToString("0")
                    + "s → " + Cooldown().ToString("0.##") + "s。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "电塔冷却：挂载补丁失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static string Summary()
        {
            return Enabled()
                ? " [电塔冷却:" + VanillaCooldown.ToString("0") + "s→" + Cooldown().ToString("0.##") + "s]"
                : " [电塔冷却:原版]";
        }

        private static bool Enabled()
        {
            // An unbound config, before Init runs, counts as enabled.
            return _enabled == null || _enabled.Value;
        }

        private static float Cooldown()
        {
            // Clamped to at least 0.1 s, so a config value of 0 or -5 becomes 0.1; without binding
            // the 15 s default is used.
            return _cooldown == null ? DefaultCooldown : UnityEngine.Mathf.Max(0.1f, _cooldown.Value);
        }

        // SkillCatalog.Init() 刚结束时会调到这里。
        private static void SkillCatalogInitPostfix()
        {
            TryApply();
        }

        // 每帧兜底：万一 Init 补丁没赶上，等到 SkillCatalog 可用再改一次。
        internal static void Tick()
        {
            // Each frame only the cheap availability flag is tested; once _applied is true the
            // whole call is one bool check.
            if (!_applied && RoR2.Skills.SkillCatalog.skillsDefined.available)
            {
                TryApply();
            }
        }

        private static void TryApply()
        {
            if (!Enabled() || _applied)
            {
                return;
            }

            try
            {
                SkillDef def = RallaTra.Shared.SkillShared.FindSkillDef(PylonToken);
                // A null result leaves _applied false, so Tick keeps retrying on later frames
                // while the warning is logged only once.
                if (def == null)
                {
                    if (!_failedLogged)
                    {
                        _failedLogged = true;
                        Log(LogLevel.Warning, "电塔冷却：技能目录里找不到 " + PylonToken + "，冷却没改。");
                    }
                    return;
                }

                // Captured before the write only for the log line, e.g. 20 → 15.
                float from = def.baseRechargeInterval;
                float to = Cooldown();
                def.baseRechargeInterval = to;
                // Set only after the write; an exception earlier leaves it false so a later Tick
                // tries again.
                _applied = true;

                Log(LogLevel.Info, "M551 电塔 SkillDef「" + def.skillName + "」冷却 "
                    + from.ToString("0.##") + "s → " + to.ToString("0.##") + "s（原版 " + VanillaCooldown.ToString("0") + "s）。");
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "电塔冷却：改 SkillDef 异常 —— " + e.GetType().Name + " " + e.Message);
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
