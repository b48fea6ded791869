/*
 * Shortens the Drifter's secondary skill cooldown and scales up the search and launch parameters
 * of the junk cube knocked away by its primary. The cooldown is written once onto the SkillDef
 * found by its name token, first from a SkillCatalog.Init postfix and then, if that found nothing,
 * from Tick() every thirtieth call until an attempt succeeds; _cooldownApplied then stops both
 * paths. The cube changes come from a prefix on Launched.OnEnter that scales searchDistance,
 * searchAngle and launchHSpeed on each launched state instance, except for tornado and freefall
 * launches. Init must bind the config before Patch installs the hooks.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace EvveTor
{
    // =====================================================================================
    //  漂泊者 M2「清理」冷却 + M1「钝击」垃圾方块的检测范围与飞行速度
    //
    // 1. M2「清理」（技能名 DRIFTER_SECONDARY_NAME）的冷却：
    //    只调 baseRechargeInterval（可配置，默认 4 秒；原版 6 秒）。
    //    挂在 SkillCatalog.Init 上；若 Init 已经跑完，Tick() 里定期补扫。
    //
    // 2. 垃圾方块被 M1 打飞时（EntityStates.JunkCube.Launched.OnEnter 的 prefix）：
    //    searchDistance / searchAngle 按 JunkCubeLockScale 缩放，
    //    launchHSpeed 按 JunkCubeLaunchSpeedScale 缩放；
    //    龙卷风发射与自由下落两种情况不碰。
    // =====================================================================================
    internal static class DrifterSecondaryTweaks
    {
        // ---------- 配置 ----------
        private const string Section = "Drifter";
        /// <summary>
        /// Matched with an ordinal, exact comparison; the first def in allSkillDefs with this token
        /// is the one changed.
        /// </summary>
        private const string CleanupToken = "DRIFTER_SECONDARY_NAME";
        private const float VanillaCleanupCooldown = 6f;
        private const float TargetCleanupCooldown = 4f; // 配置可调

        // ---------- 类成员 ----------
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _cleanupCooldown;
        private static ConfigEntry<float> _cubeLockScale;
        private static ConfigEntry<float> _cubeSpeedScale;

        /// <summary>
        /// One-shot flag: once it is true, neither the postfix nor Tick touches the def again, so a
        /// value changed afterward is not rewritten.
        /// </summary>
        private static bool _cooldownApplied;
        /// <summary>
        /// Counts Tick calls and stops advancing once the cooldown is applied.
        /// </summary>
        private static int _frames;
        /// <summary>
        /// A budget of three messages shared by all three log sites in LaunchedOnEnterPrefix. For
        /// example, the first launch can spend two of them (range and speed) and the next launch
        /// the last one.
        /// </summary>
        private static int _lockLogCount;

        internal static bool IsEnabled => _enabled == null || _enabled.Value;

        // =========================================================================
        //  公共入口
        // =========================================================================
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "SecondaryTweaksEnabled", true,
                "是否调整 M2「清理」的冷却时间，以及「垃圾方块」被 M1 打飞后的检测范围与飞行速度。");
            _cleanupCooldown = config.Bind(Section, "CleanupCooldown", TargetCleanupCooldown,
                "M2「清理」的冷却时间（秒）。4 = 4 秒；6 = 原版。");
            _cubeLockScale = config.Bind(Section, "JunkCubeLockScale", 2f,
                "垃圾方块被 M1 钝击打飞后的目标检测范围倍率：2 = 距离与角度都扩大 100%（准星旁边也能检测到）；1 = 原版。");
            _cubeSpeedScale = config.Bind(Section, "JunkCubeLaunchSpeedScale", 2f,
                "垃圾方块被 M1 钝击打飞后飞向目标的水平速度倍率：2 = 原版的两倍；1 = 原版。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return "";
            return " [清理:冷却" + CleanupCooldown().ToString("0.##") + "秒]"
                + " [垃圾方块:检测x" + LockScale().ToString("0.##")
                + ",飞行速度x" + SpeedScale().ToString("0.##") + "]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "漂泊者 M2：按配置保持原版，不挂补丁。");
                return;
            }

            // ---- 清理冷却 ----
            var initOriginal = AccessTools.Method(typeof(SkillCatalog), "Init");
            // If Init does not resolve, no postfix is installed, but Tick still retries as long as
            // the tweaks are enabled.
            if (initOriginal != null)
            {
                var initPost = AccessTools.Method(typeof(DrifterSecondaryTweaks), nameof(SkillCatalogInitPostfix));
                harmony.Patch(initOriginal, postfix: new HarmonyMethod(initPost));
            }
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- DrifterSecondaryTweaks.SkillCatalogInitPostfix"
                + "（清理：冷却 " + CleanupCooldown().ToString() + " 秒）");

            // ---- 垃圾方块检测范围 + 飞行速度 ----
            var launchedOnEnterOriginal = AccessTools.Method(typeof(EntityStates.JunkCube.Launched), "OnEnter");
            // A missing Launched.OnEnter ends Patch here; the cooldown hook above is already in
            // place.
            if (launchedOnEnterOriginal == null)
            {
                Log(LogLevel.Error, "垃圾方块补丁失败：取不到 Launched.OnEnter，检测范围与飞行速度没改。");
                return;
            }
            var prefix = AccessTools.Method(typeof(DrifterSecondaryTweaks), nameof(LaunchedOnEnterPrefix));
            harmony.Patch(launchedOnEnterOriginal, prefix: new HarmonyMethod(prefix));
            Log(LogLevel.Info, "补丁已挂载：Launched.OnEnter <- DrifterSecondaryTweaks.LaunchedOnEnterPrefix"
                + "（垃圾方块：检测 x" + LockScale().ToString("0.##") + "，飞行速度 x" + SpeedScale().ToString("0.##") + "）");
        }

        // =========================================================================
        //  清理冷却 —— SkillCatalog.Init 补丁
        // =========================================================================
        private static void SkillCatalogInitPostfix()
        {
            TryApplyCooldown();
        }

        // 冷却还没改成功时，每 30 次调用补扫一次。
        internal static void Tick()
        {
            if (_cooldownApplied || !IsEnabled) return;
            // The counter is incremented first, so calls 30, 60, 90 and so on reach
            // TryApplyCooldown while every other call returns here.
            if ((_frames = _frames + 1) % 30 != 0) return;

            TryApplyCooldown();
        }

        // =========================================================================
        //  清理冷却
        // =========================================================================
        private static void TryApplyCooldown()
        {
            if (_cooldownApplied || !IsEnabled) return;
            try
            {
                SkillDef cleanup = FindByToken(CleanupToken);
                // Returning leaves _cooldownApplied false, which keeps Tick retrying.
                if (cleanup == null) return; // 可能还没装载，稍后 Tick 里重试

                float vanilla = cleanup.baseRechargeInterval;
                // No clamping: the configured value is written as-is, including zero or negative
                // values.
                cleanup.baseRechargeInterval = CleanupCooldown();
                // Set only after the write succeeds; an exception leaves it false so that Tick
                // retries.
                _cooldownApplied = true;
                Log(LogLevel.Info, "「清理」冷却：" + vanilla.ToString("0.##") + " → "
                    + cleanup.baseRechargeInterval.ToString("0.##") + " 秒（token " + CleanupToken + "）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「清理」改冷却时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // =========================================================================
        //  垃圾方块检测范围 + 飞行速度 —— Launched.OnEnter prefix
        // =========================================================================
        private static void LaunchedOnEnterPrefix(EntityStates.JunkCube.Launched __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null) return;
                // Tornado and freefall launches keep their own values.
                if (__instance.isTornadoLaunch || __instance.isFreefall) return;

                float lockScale = LockScale();
                float speedScale = SpeedScale();

                // 检测范围（距离 + 角度）：只有倍率为正且不等于 1 时才改。
                if (lockScale > 0f && lockScale != 1f)
                {
                    // For example, with a scale of 2, a distance of 20 and an angle of 30 become
                    // 40 and 60. A scale of 0 or below, or exactly 1, leaves both fields
                    // unchanged.
                    float vanillaDist = __instance.searchDistance;
                    float vanillaAngle = __instance.searchAngle;
                    __instance.searchDistance = vanillaDist * lockScale;
                    __instance.searchAngle = vanillaAngle * lockScale;
                    if (_lockLogCount < 3)
                    {
                        _lockLogCount++;
                        Log(LogLevel.Info, "垃圾方块检测：距离 " + vanillaDist.ToString("0.##") + " → "
                            + __instance.searchDistance.ToString("0.##") + "，角度 " + vanillaAngle.ToString("0.##")
                            + " → " + __instance.searchAngle.ToString("0.##")
                            + "（x" + lockScale.ToString("0.##") + "）。");
                    }
                }

                // 飞行速度：同样只有倍率为正且不等于 1 时才改 launchHSpeed。
                if (speedScale > 0f && speedScale != 1f)
                {
                    // Same rule for the horizontal launch speed: it is multiplied only for a
                    // positive scale other than 1.
                    float vanilla = __instance.launchHSpeed;
                    __instance.launchHSpeed = vanilla * speedScale;
                    if (_lockLogCount < 3)
                    {
                        _lockLogCount++;
                        Log(LogLevel.Info, "垃圾方块飞行速度：" + vanilla.ToString("0.##") + " → "
                            + __instance.launchHSpeed.ToString("0.##") + "（x" + speedScale.ToString("0.##") + "）。");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors draw from the same three-message budget, so they can go unlogged once
                // earlier launches have used it up.
                if (_lockLogCount < 3)
                {
                    _lockLogCount++;
                    Log(LogLevel.Warning, "垃圾方块发射参数异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        // =========================================================================
        //  小工具
        // =========================================================================
        private static SkillDef FindByToken(string token)
        {
            // A null catalog returns null, and the caller retries on a later Tick.
            if (SkillCatalog.allSkillDefs == null) return null;
            foreach (var skillDef in SkillCatalog.allSkillDefs)
            {
                if (skillDef != null && string.Equals(skillDef.skillNameToken, token, StringComparison.Ordinal))
                    return skillDef;
            }
            return null;
        }

        private static float CleanupCooldown()
        {
            if (_cleanupCooldown == null) return TargetCleanupCooldown;
            // Not validated; any float from the config is returned.
            return _cleanupCooldown.Value;
        }

        // 垃圾方块发射参数的配置值
        private static float LockScale() { if (_cubeLockScale == null) return 2f; return _cubeLockScale.Value; }
        /// <summary>
        /// Falls back to 2 before Init. The prefix treats values at or below 0, or exactly 1, as no
        /// change.
        /// </summary>
        private static float SpeedScale() { if (_cubeSpeedScale == null) return 2f; return _cubeSpeedScale.Value; }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped until Init stores the logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
