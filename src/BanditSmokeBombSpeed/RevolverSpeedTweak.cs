/*
 * Speeds up the revolver sidearm states with a Harmony postfix on BaseSidearmState.OnEnter. The
 * postfix divides the state's duration field by a configured multiplier after OnEnter has set it.
 * Patch installs nothing when Enabled is false at patch time, and the postfix checks Enabled again
 * on every entry. OnlySpeedUpWindUp limits the change to BasePrepSidearmRevolverState instances.
 * The multiplier is ignored when it is not positive or lies within 0.001 of 1.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 左轮动画加速 —— 熄灯与亡命徒（两个 R 技能）
    ///
    /// 两个 R 技能的各阶段都继承自 EntityStates.Bandit2.Weapon.BaseSidearmState。
    /// 对 BaseSidearmState.OnEnter 打 Postfix —— 进入阶段时把 duration 除以倍率，
    /// 动画与状态时长随之变快。
    /// </summary>
    public static class RevolverSpeedTweak
    {
        /// <summary>
        /// Read both when patching and on every state entry.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> AnimationSpeedMultiplier;
        internal static ConfigEntry<bool> OnlySpeedUpWindUp;

        private static ManualLogSource _log;

        // 整局只打一次生效日志
        private static bool _logged;

        /// <summary>
        /// Null if the field is absent, in which case the postfix returns without changing
        /// anything.
        /// </summary>
        private static readonly FieldInfo DurationField =
            AccessTools.Field(typeof(BaseSidearmState), "duration");

        // ==================================================================
        // 1) 读取配置
        // ==================================================================
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            // Stored so Patch and the postfix can log. Log drops messages while this is null.
            _log = logger;

            Enabled = config.Bind(
                "Revolver Speed",
                "Enabled",
                false,
                "是否加速熄灯与亡命徒（两个 R 技能）的动画。\n" +
                "false = 保持游戏原版速度（v3.12.0 起的默认值）；true = 启用加速。");

            // Durations are divided by this value, so 2 halves each affected state's duration and
            // 0.5 doubles it.
            AnimationSpeedMultiplier = config.Bind(
                "Revolver Speed",
                "AnimationSpeedMultiplier",
                2f,
                "熄灯与亡命徒（两个 R 技能）的动画与状态时长倍率。\n" +
                "2 = 抬枪 / 开火 / 收枪全部按两倍速播放，按下 R 到打出伤害的时间缩短一半。\n" +
                "1 = 保持原版速度。数值越大越快（0.5 = 放慢一倍）。");

            OnlySpeedUpWindUp = config.Bind(
                "Revolver Speed",
                "OnlySpeedUpWindUp",
                false,
                "只加快「抬枪」这一段（也就是真正影响出伤害速度的阶段）。\n" +
                "开启后开火与收枪动画维持原版速度；关闭则三个阶段一起加速。");
        }

        // ==================================================================
        // 2) 补丁挂载
        // ==================================================================
        public static void Patch(Harmony harmony)
        {
            // A missing Enabled entry counts as enabled here, so the patch is still installed.
            if (Enabled != null && !Enabled.Value)
            {
                Log(LogLevel.Info, "左轮动画加速：已关闭（Enabled = false），熄灯 / 亡命徒维持原版速度");
                return;
            }

            string targetTag = "BaseSidearmState.OnEnter";
            // Patching the base OnEnter covers every state that inherits it.
            MethodInfo original = AccessTools.Method(
                typeof(BaseSidearmState),
                "OnEnter");
            MethodInfo postfix = AccessTools.Method(
                typeof(RevolverSpeedTweak),
                nameof(OnEnterPostfix));

            if (original == null)
            {
                Log(LogLevel.Error, $"补丁失败：找不到目标方法 {targetTag}");
                return;
            }

            // Checked separately so a renamed postfix is reported by name, not as a Harmony
            // exception.
            if (postfix == null)
            {
                Log(LogLevel.Error, $"补丁失败：找不到补丁方法 {nameof(OnEnterPostfix)}");
                return;
            }

            try
            {
                // Errors from Harmony are logged and swallowed, so the plugin keeps loading.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Info, $"补丁已挂载：{targetTag} <- {nameof(OnEnterPostfix)}()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"补丁异常：{targetTag} -- {ex.Message}");
            }
        }

        /// <summary>
        /// 每次进入一个左轮阶段都会跑到这里。把 duration 除以倍率即可让
        /// 动画与状态时长同步变快。
        /// </summary>
        public static void OnEnterPostfix(object __instance)
        {
            // Harmony passes the state as object. Type checks below use is, and the duration goes
            // through reflection.
            if (__instance == null || DurationField == null || AnimationSpeedMultiplier == null)
            {
                return;
            }

            // Enabled 关闭时保持原版速度
            if (Enabled != null && !Enabled.Value)
            {
                // This check lets Enabled reading false after patching stop the speed-up on the
                // next state entry.
                return;
            }

            float multiplier = AnimationSpeedMultiplier.Value;
            if (multiplier <= 0f || Math.Abs(multiplier - 1f) < 0.001f)
            {
                // Example: 2 halves every affected duration, 1 or 0 changes nothing, and a
                // negative value is ignored.
                return;
            }

            // 只加速抬枪阶段（BasePrepSidearmRevolverState），开火 / 收枪保持原版速度
            if (OnlySpeedUpWindUp != null && OnlySpeedUpWindUp.Value
                && !(__instance is BasePrepSidearmRevolverState))
            {
                // With the option on, every state that is not a wind-up state keeps its original
                // duration.
                return;
            }

            try
            {
                float current = Convert.ToSingle(DurationField.GetValue(__instance));
                // Example: a duration of 0.6 s with multiplier 2 becomes 0.3 s.
                DurationField.SetValue(__instance, current / multiplier);

                // Only the first successful change is logged, showing the state type and its old
                // and new duration.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info,
                        $"左轮加速补丁已生效：{__instance.GetType().Name} 的时长 "
                        + $"{current:0.###}s -> {current / multiplier:0.###}s"
                        + $"（x{multiplier:0.##}，动画同步加速）");
                }
            }
            catch (Exception ex)
            {
                // A failed read or write is logged as a warning, and the state keeps whatever
                // duration it already had.
                Log(LogLevel.Warning, $"左轮加速补丁写入 duration 失败：{ex.Message}");
            }
        }

        // ==================================================================
        // 对外摘要
        // ==================================================================
        public static string Summary()
        {
            // A missing Enabled entry reads as disabled here, even though Patch treats it as
            // enabled.
            if (Enabled == null || !Enabled.Value)
            {
                return "R 技能动画：保持游戏原版速度（加速已关闭；把 [Revolver Speed] Enabled 改成 true 可重新启用）。";
            }

            if (AnimationSpeedMultiplier == null)
            {
                return "左轮加速：未初始化。";
            }

            // The reported fraction is 1 ÷ multiplier, for example 2 gives 0.5.
            return $"R 技能动画：熄灯 / 亡命徒 x{AnimationSpeedMultiplier.Value:0.##}"
                + $"（{(OnlySpeedUpWindUp != null && OnlySpeedUpWindUp.Value ? "仅抬枪阶段" : "抬枪 / 开火 / 收枪")}，"
                + $"按下 R 到出伤害的时间缩短为原来的 {1f / AnimationSpeedMultiplier.Value:0.##}）";
        }

        private static void Log(LogLevel level, string message)
        {
            // A silent no-op until Init has stored a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
