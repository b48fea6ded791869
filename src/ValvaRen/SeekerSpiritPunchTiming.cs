/*
 * Shortens the windup and recovery of the state type named by PunchStateName by Harmony-patching
 * its OnEnter, and can also throttle the primary skill so the attack cadence stays at its
 * unshortened value. Init must run before Patch: it binds the four settings that every later
 * property reads. Patch resolves the three reflected fields that the prefix and postfix use. The
 * prefix saves the original baseDuration and padding in Harmony's __state and scales baseDuration.
 * The postfix reads the resulting duration, rewrites padding, restores baseDuration and, when rate
 * keeping is on, stores a next-allowed time that the CanExecute prefix checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ValvaRen
{
    // ============================================================================
    // 缩短「灵魂之拳」（EntityStates.Seeker.SpiritPunch）的前摇与后摇：
    //   baseDuration          —— 出拳前摇，在 OnEnter 前按前摇倍率临时调小，OnEnter 后恢复
    //   paddingBetweenAttacks —— 收招后摇，在 OnEnter 后按前摇/后摇倍率重算
    //
    // 【攻击频率保护】开启时，出拳后在 SkillDef.CanExecute 里锁住主武器，
    // 直到记录的时间点。
    // ============================================================================
    internal static class SeekerSpiritPunchTiming
    {
        private const string PunchStateName = "EntityStates.Seeker.SpiritPunch";

        private const string BaseDurationFieldName = "baseDuration";
        private const string DurationFieldName = "duration";
        private const string PaddingFieldName = "paddingBetweenAttacks";

        // 出拳点在整套动作中所占的比例
        private const float FirePointRatio = 0.75f;

        /// <summary>
        /// Config entries stay null until Init; the properties at the bottom then read as enabled,
        /// rate keeping on and both scales 1.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _windupScale;
        private static ConfigEntry<float> _recoverScale;
        private static ConfigEntry<bool> _keepRate;
        private static ManualLogSource _log;

        /// <summary>
        /// Resolved once in Patch; if any is null, Patch returns before hooking, and the hooks also
        /// re-check them.
        /// </summary>
        private static FieldInfo _baseDurationField;
        private static FieldInfo _durationField;
        private static FieldInfo _paddingField;
        /// <summary>
        /// Lets the postfix's success message print only once per process.
        /// </summary>
        private static bool _reported;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(
                "主武器.灵魂之拳", "启用", true,
                "是否缩短「灵魂之拳」的前摇和后摇。\nfalse = 保持原版。");
            _windupScale = config.Bind(
                "主武器.灵魂之拳", "前摇倍率", 0.5f,
                "出拳前摇（按下攻击键到射弹飞出去）变成原来的多少倍。\n" +
                "0.5 = 只剩一半。1 = 不变。数值越小出拳越快。");
            _recoverScale = config.Bind(
                "主武器.灵魂之拳", "后摇倍率", 0.5f,
                "收招后摇（射弹飞出去到这个动作结束）变成原来的多少倍。\n" +
                "0.5 = 只剩一半。1 = 不变。数值越小收招越早。");
            _keepRate = config.Bind(
                "主武器.灵魂之拳", "保持攻击频率", true,
                "缩短前后摇本来会让攻击变快。" +
                "true = 把两次攻击之间的间隔钉在原版的数值上（攻速提升时两边一起变快，仍然相等）；\n" +
                "false = 不管，缩短多少就快多少。");
        }

        internal static string Summary()
        {
            // Yields an empty string when disabled, so the result can be appended without a check.
            if (!IsEnabled) return "";
            string pad = _keepRate != null && _keepRate.Value ? " 攻速不变" : "";
            return " [灵魂之拳:前摇×" + WindupScale.ToString("0.##")
                + " 后摇×" + RecoverScale.ToString("0.##") + pad + "]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "灵魂之拳：按配置保持原版（不改动前后摇）。");
                return;
            }

            // Resolved from a name string, so a missing state type ends patching here with an
            // error and installs no hooks.
            Type t = AccessTools.TypeByName(PunchStateName);
            if (t == null)
            {
                Log(LogLevel.Error, "灵魂之拳前后摇补丁失败：找不到状态类型 " + PunchStateName + "。");
                return;
            }
            _baseDurationField = AccessTools.Field(t, BaseDurationFieldName);
            _durationField = AccessTools.Field(t, DurationFieldName);
            _paddingField = AccessTools.Field(t, PaddingFieldName);
            if (_baseDurationField == null || _durationField == null || _paddingField == null)
            {
                Log(LogLevel.Error,
                    "灵魂之拳前后摇补丁失败：取不到 " + BaseDurationFieldName + " / "
                    + DurationFieldName + " / " + PaddingFieldName + "。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(t, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "灵魂之拳前后摇补丁失败：取不到 OnEnter。");
                return;
            }
            harmony.Patch(
                onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SeekerSpiritPunchTiming), "OnEnterPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SeekerSpiritPunchTiming), "OnEnterPostfix")));
            Log(LogLevel.Info, "补丁已挂载：" + t.Name + ".OnEnter <- OnEnterPrefix / OnEnterPostfix（缩短前摇与后摇）");

            // The CanExecute hook is installed only if rate keeping is on at patch time; if it is
            // turned on later, the postfix still records deadlines but nothing enforces them.
            if (!KeepRate) return;

            // 取不到 CanExecute 就放弃攻击频率保护
            MethodInfo canExec = AccessTools.Method(
                typeof(SkillDef), "CanExecute", new Type[] { typeof(GenericSkill) });
            if (canExec == null)
            {
                Log(LogLevel.Warning,
                    "灵魂之拳：取不到 SkillDef.CanExecute，攻击频率将不再受保护（会变快）。");
                return;
            }
            harmony.Patch(
                canExec,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SeekerSpiritPunchTiming), "CanExecutePrefix")));
            Log(LogLevel.Info,
                "补丁已挂载：RoR2.Skills.SkillDef.CanExecute <- CanExecutePrefix（出拳后锁住 M1，直到原版这套动作本该结束的时刻）");
        }

        // ------------------------------------------------------------------
        // 按技能实例记录下一次允许出拳的时间点。
        private static readonly Dictionary<int, float> NextAllowedTime = new Dictionary<int, float>();

        // ------------------------------------------------------------------
        // OnEnter 前：把 baseDuration 临时调小。
        private static void OnEnterPrefix(EntityState __instance, ref float[] __state)
        {
            // A null state tells the postfix to do nothing, so every early return below leaves
            // OnEnter unmodified.
            __state = null;
            try
            {
                if (!IsEnabled || _baseDurationField == null || _paddingField == null || __instance == null)
                {
                    return;
                }
                // Convert.ToSingle accepts the boxed field value whatever numeric type it is
                // stored as.
                float baseVal = Convert.ToSingle(_baseDurationField.GetValue(__instance));
                float padVal = Convert.ToSingle(_paddingField.GetValue(__instance));
                // Index 0 is the original baseDuration and index 1 the original padding; the
                // postfix relies on this order.
                __state = new float[] { baseVal, padVal };

                float w = WindupScale;
                // A scale within 0.0001 of 1 leaves the field untouched.
                if (Mathf.Abs(w - 1f) > 0.0001f)
                {
                    _baseDurationField.SetValue(__instance, baseVal * w);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning,
                    "灵魂之拳前摇异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // OnEnter 后：重算 paddingBetweenAttacks，把 baseDuration 恢复原值。
        private static void OnEnterPostfix(EntityState __instance, float[] __state)
        {
            try
            {
                if (!IsEnabled || _durationField == null || _paddingField == null
                    || __instance == null || __state == null || __state.Length < 2)
                {
                    return;
                }
                float w = WindupScale;
                float r = RecoverScale;
                float origPad = __state[1];

                // OnEnter 算出的时长（按缩短后的 baseDuration）
                float shortTotal = Convert.ToSingle(_durationField.GetValue(__instance));

                // OnEnter derived duration from the scaled baseDuration, so dividing by w recovers
                // the unscaled duration: duration 0.25 with w 0.5 gives 0.5. w is clamped to at
                // least 0.05, so this never divides by zero.
                float fullTotal = shortTotal / w;
                // Time is measured in units of the unscaled duration. The part before the fire
                // point (0.75) is scaled by w, and the rest plus the original padding by r.
                // Dividing by w converts that total to units of the shortened duration, and
                // subtracting 1 leaves the padding beyond it. With w 0.5, r 1 and padding 0:
                // (0.375 + 0.25) / 0.5 - 1 = 0.25.
                float newPad = (FirePointRatio * w
                                + (1f - FirePointRatio + origPad) * r) / w - 1f;
                // Goes negative when recovery is cut harder than windup. For example, w 1, r 0.5
                // and padding 0 give -0.125, so in this model recovery cannot end before the
                // shortened duration.
                if (newPad < 0f) newPad = 0f;

                _paddingField.SetValue(__instance, newPad);
                if (_baseDurationField != null)
                {
                    // Restores the field once OnEnter has consumed it, so only that call saw the
                    // scaled value.
                    _baseDurationField.SetValue(__instance, __state[0]);   // 恢复 baseDuration 原值
                }
                if (KeepRate)
                {
                    // The interval is the unshortened cycle, duration times one plus padding. For
                    // example, fullTotal 0.5 and padding 0.2 give 0.6 seconds, so shorter punches
                    // do not raise the attack rate.
                    RecordInterval(__instance, fullTotal * (1f + origPad));
                }

                if (!_reported)
                {
                    _reported = true;
                    Log(LogLevel.Info,
                        "灵魂之拳已生效 —— 前摇 ×" + w.ToString("0.##")
                        + "、后摇 ×" + r.ToString("0.##")
                        + "，两次攻击的间隔仍保持原版的 " + (fullTotal * (1f + origPad)).ToString("0.###")
                        + " 秒（攻速提升时自动一起变快）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning,
                    "灵魂之拳后摇异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        private static void RecordInterval(EntityState state, float interval)
        {
            // Looks up the body's primary GenericSkill, not whichever skill entered the state.
            // Without a body or primary slot nothing is recorded, and CanExecute stays
            // unrestricted.
            CharacterBody body = state.outer != null ? state.outer.GetComponent<CharacterBody>() : null;
            GenericSkill skill = body != null && body.skillLocator != null ? body.skillLocator.primary : null;
            if (skill == null)
            {
                return;
            }
            // Past 64 entries, only deadlines already reached are dropped, so active locks survive
            // even when the map stays above the limit.
            if (NextAllowedTime.Count > 64)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> kv in NextAllowedTime)
                {
                    if (Time.fixedTime >= kv.Value) stale.Add(kv.Key);
                }
                for (int i = 0; i < stale.Count; i++) NextAllowedTime.Remove(stale[i]);
            }
            // Keyed by the Unity instance ID; a later punch overwrites the earlier deadline.
            NextAllowedTime[skill.GetInstanceID()] = Time.fixedTime + interval;
        }

        // ------------------------------------------------------------------
        // SkillDef.CanExecute(GenericSkill) 前：时间线没走到就拒绝执行。
        private static bool CanExecutePrefix(object[] __args, ref bool __result)
        {
            try
            {
                if (!IsEnabled || !KeepRate || __args == null || __args.Length == 0)
                {
                    return true;
                }
                // A missing or non-GenericSkill argument is let through to the original.
                GenericSkill skill = __args[0] as GenericSkill;
                if (skill == null)
                {
                    return true;
                }
                float next;
                if (!NextAllowedTime.TryGetValue(skill.GetInstanceID(), out next))
                {
                    return true;      // 没记录过（初始状态）→ 一律放行
                }
                if (Time.fixedTime >= next)
                {
                    return true;      // 时间到了 → 放行
                }
                // Skipping the original with __result false reports the skill as unusable until
                // the stored fixedTime. This applies to any SkillDef whose CanExecute receives a
                // recorded GenericSkill instance.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                // An exception lets the original CanExecute run, so a failure removes the throttle
                // rather than locking the skill.
                Log(LogLevel.Warning,
                    "灵魂之拳攻击频率保护异常（已放行）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static bool KeepRate
        {
            get { return _keepRate == null || _keepRate.Value; }
        }

        private static float WindupScale
        {
            // Clamped to 0.05..1: values above 1 cannot lengthen the windup, and the floor keeps
            // the postfix's division by w finite.
            get { return Mathf.Clamp(_windupScale == null ? 1f : _windupScale.Value, 0.05f, 1f); }
        }

        private static float RecoverScale
        {
            // Same clamp as WindupScale, so a recovery scale of 0 becomes 0.05.
            get { return Mathf.Clamp(_recoverScale == null ? 1f : _recoverScale.Value, 0.05f, 1f); }
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently until Init supplies a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
