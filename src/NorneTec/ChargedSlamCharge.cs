/*
 * Shortens False Son's charged slam by scaling ClubSwing3's chargeDuration and ClubSwing's
 * secondaryAltCooldownDuration by one configured multiplier. The charge animation can optionally
 * be sped up by the inverse factor. ClubSwing3 is found by name, and all of its members are
 * reached through reflection handles that may be null; the patch methods check these before
 * installing postfixes. When Init has not run, the property helpers fall back to enabled and the
 * default multiplier. Patch installs nothing when disabled, and both postfixes recheck IsEnabled
 * on each call and log and swallow any exception.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.FalseSon;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 虚假子嗣「蓄力砸击」的蓄力补丁。
    /// 用 Harmony 挂 EntityStates.FalseSon.ClubSwing3.OnEnter 的 Postfix，把 chargeDuration 乘上
    /// 配置的系数，并可选地同步加快蓄力动画；
    /// 另外挂 ClubSwing.OnEnter 的 Postfix，把 secondaryAltCooldownDuration 按同一系数缩短。
    /// </summary>
    public static class ChargedSlamCharge
    {
        private const float DefaultMultiplier = 0.5f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<bool> _speedUpAnimation;
        private static ManualLogSource _log;

        /// <summary>
        /// Resolved by name when the class initialises. When it is null, every ClubSwing3 handle
        /// below is null too.
        /// </summary>
        private static readonly Type ClubSwing3Type =
            AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");

        /// <summary>
        /// chargeDuration is reached as a property, through its getter and setter methods.
        /// </summary>
        private static readonly MethodInfo ChargeDurationGetter =
            ClubSwing3Type != null
                ? AccessTools.PropertyGetter(ClubSwing3Type, "chargeDuration")
                : null;

        private static readonly MethodInfo ChargeDurationSetter =
            ClubSwing3Type != null
                ? AccessTools.PropertySetter(ClubSwing3Type, "chargeDuration")
                : null;

        /// <summary>状态里的 animator 字段，用来调整蓄力动画的播放倍率。</summary>
        private static readonly FieldInfo AnimatorField =
            ClubSwing3Type != null ? AccessTools.Field(ClubSwing3Type, "animator") : null;

        /// <summary>蓄力动画那一段的播放倍率参数。</summary>
        private static readonly FieldInfo PlaybackRateHashField =
            ClubSwing3Type != null ? AccessTools.Field(ClubSwing3Type, "ChargeSwingPlaybackRateHash") : null;

        /// <summary>蓄力开始动画那一段的播放倍率参数。</summary>
        private static readonly FieldInfo IntroPlaybackRateHashField =
            ClubSwing3Type != null ? AccessTools.Field(ClubSwing3Type, "ChargeSwingIntroPlaybackRateHash") : null;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("FalseSon", "SlamChargeEnabled", true,
                "虚假子嗣的蓄力砸击（长按 M1 再按 M2 那招）是否缩短蓄力时间。");
            _multiplier = cfg.Bind("FalseSon", "SlamChargeMultiplier", DefaultMultiplier,
                "蓄力时间倍率。0.5 = 减半，1 = 原版，0.25 = 只要四分之一的时间就能蓄满。");
            _speedUpAnimation = cfg.Bind("FalseSon", "SlamChargeSpeedUpAnimation", true,
                "是否把蓄力动画的播放速度一起加快，让动作和蓄力条同步。");
        }

        /// <summary>
        /// Text appended to the module's load log line.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [蓄力砸击:原版未改动]";
            }
            return " [蓄力砸击:蓄力时间 ×" + Multiplier().ToString("0.##") + "]";
        }

        private static bool IsEnabled
        {
            // Treats a missing config entry as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// Non-positive values fall back to 0.5. For example, 0 becomes 0.5, so the duration never
        /// reaches zero and 1/multiplier stays finite.
        /// </summary>
        private static float Multiplier()
        {
            float value = _multiplier != null ? _multiplier.Value : DefaultMultiplier;
            return value > 0f ? value : DefaultMultiplier;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "蓄力砸击：按配置保持原版，不挂补丁。");
                return;
            }

            // The two patches are independent; if one is skipped, the other is still attempted.
            PatchChargeState(harmony);
            PatchClubSwing(harmony);
        }

        /// <summary>
        /// 补的是蓄力状态：缩短 chargeDuration 并同步加快动画。
        /// </summary>
        private static void PatchChargeState(Harmony harmony)
        {
            if (ClubSwing3Type == null)
            {
                Log(LogLevel.Error, "蓄力砸击补丁失败：取不到 EntityStates.FalseSon.ClubSwing3 类型。");
                return;
            }
            if (ChargeDurationGetter == null || ChargeDurationSetter == null)
            {
                Log(LogLevel.Error, "蓄力砸击补丁失败：取不到 ClubSwing3.chargeDuration 属性。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(ClubSwing3Type, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "蓄力砸击补丁失败：取不到 ClubSwing3.OnEnter。");
                return;
            }

            MethodInfo postfix = AccessTools.Method(typeof(ChargedSlamCharge), nameof(ClubSwing3OnEnterPostfix));
            harmony.Patch(onEnter, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.ClubSwing3.OnEnter <- ClubSwing3OnEnterPostfix（蓄力时间 ×"
                + Multiplier().ToString("0.##") + "）");
        }

        /// <summary>
        /// 补的是 ClubSwing 里的间隔门槛：把 <c>secondaryAltCooldownDuration</c> 按同一倍率缩短。
        /// </summary>
        private static void PatchClubSwing(Harmony harmony)
        {
            // AltCooldownField is initialised with the other static fields before this method can
            // run, even though it is declared further down.
            if (AltCooldownField == null)
            {
                Log(LogLevel.Warning,
                    "蓄力砸击（间隔门槛）补丁跳过：取不到 ClubSwing.secondaryAltCooldownDuration。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(typeof(EntityStates.FalseSon.ClubSwing), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "蓄力砸击（间隔门槛）补丁跳过：取不到 ClubSwing.OnEnter。");
                return;
            }

            MethodInfo postfix = AccessTools.Method(typeof(ChargedSlamCharge), nameof(ClubSwingOnEnterPostfix));
            harmony.Patch(onEnter, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.ClubSwing.OnEnter <- ClubSwingOnEnterPostfix（砸击间隔 ×"
                + Multiplier().ToString("0.##") + "）");
        }

        /// <summary>
        /// 状态 OnEnter 之后的后缀：读出 chargeDuration，乘上倍率后写回，再按需加快动画。
        /// </summary>
        private static void ClubSwing3OnEnterPostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }

                // Example: a 1.0 second charge with multiplier 0.5 is written back as 0.5.
                float original = Convert.ToSingle(ChargeDurationGetter.Invoke(__instance, null));
                float scaled = original * Multiplier();

                // Skips the write when the multiplier leaves the value unchanged, as at 1.
                if (Math.Abs(original - scaled) > 0.0001f)
                {
                    ChargeDurationSetter.Invoke(__instance, new object[] { scaled });
                }

                // The animation is always passed to scaling; at multiplier 1 the factor is 1 and
                // the rates stay the same.
                ScaleChargeAnimation(__instance, Multiplier());
            }
            catch (Exception ex)
            {
                // 不让一次异常冒泡到原版的状态机里。
                Log(LogLevel.Warning,
                    "蓄力砸击蓄力补丁异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// OnEnter 之后的后缀：把 <c>secondaryAltCooldownDuration</c> 缩短。
        /// </summary>
        private static void ClubSwingOnEnterPostfix(EntityStates.FalseSon.ClubSwing __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }

                // The cooldown field is read through reflection even though the instance is typed.
                float original = Convert.ToSingle(AltCooldownField.GetValue(__instance));
                float scaled = original * Multiplier();

                if (Math.Abs(original - scaled) > 0.0001f)
                {
                    AltCooldownField.SetValue(__instance, scaled);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning,
                    "蓄力砸击间隔补丁异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 把 ChargeSwing / Intro 两段动画的播放倍率参数乘上 1/multiplier。
        /// </summary>
        private static bool ScaleChargeAnimation(object instance, float multiplier)
        {
            // Returns false when nothing was scaled; the caller ignores the result.
            if (!SpeedUpAnimation
                || AnimatorField == null
                || PlaybackRateHashField == null)
            {
                return false;
            }

            Animator animator = AnimatorField.GetValue(instance) as Animator;
            if (animator == null)
            {
                return false;
            }

            // Example: multiplier 0.5 gives factor 2, so the animation plays twice as fast to fill
            // half the charge time.
            float factor = 1f / multiplier;
            // The hash fields are static, hence GetValue(null). The current animator value is
            // multiplied, so this builds on whatever rate OnEnter already set.
            animator.SetFloat(Convert.ToInt32(PlaybackRateHashField.GetValue(null)),
                animator.GetFloat(Convert.ToInt32(PlaybackRateHashField.GetValue(null))) * factor);

            // The intro rate is optional; only the main charge rate is required.
            if (IntroPlaybackRateHashField != null)
            {
                animator.SetFloat(Convert.ToInt32(IntroPlaybackRateHashField.GetValue(null)),
                    animator.GetFloat(Convert.ToInt32(IntroPlaybackRateHashField.GetValue(null))) * factor);
            }

            return true;
        }

        private static bool SpeedUpAnimation
        {
            get { return _speedUpAnimation == null || _speedUpAnimation.Value; }
        }

        private static readonly FieldInfo AltCooldownField =
            AccessTools.Field(typeof(EntityStates.FalseSon.ClubSwing), "secondaryAltCooldownDuration");

        /// <summary>
        /// Does nothing before Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
