/*
 * Replaces the cooldown refund Frenzied Leap gives when its landing blast hits, using a Harmony
 * prefix on ChainableLeap.DoImpactAuthority. Init binds the two config entries and should run
 * before Patch, because Patch reads IsEnabled and Percent to decide whether to hook at all. Once
 * hooked, the prefix plays the landing sound itself, detonates through reflection and reads the
 * hit count from the blast result. It then refunds a clamped share of the utility skill's full
 * cooldown instead of a per-enemy amount. If anything throws, it returns true so the game's own
 * method runs.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelsaNex
{
    // 狂躁跳跃（altUtilitySkill = ChainableLeap，Acrid 的 Shift 技能）命中后的冷却返还。
    //
    // 原版 ChainableLeap.DoImpactAuthority：先 DetonateAuthority() 引爆，再
    //     this.skillLocator.utility.RunRecharge(hitCount * this.refundPerHit);
    // refundPerHit = 2，也就是「每命中一名敌人就把 Shift 冷却往前推 2 秒」。
    //
    // 默认效果：命中时不返还任何冷却；也可以按配置返还总冷却的一定比例。
    internal static class FrenziedLeapCooldownRefund
    {
        private const string Section = "Acrid";

        // false = 不接管、回到原版「每人 2 秒」。
        private static ConfigEntry<bool> _enabled;

        // 命中时返还多少比例的「总冷却」。0 = 不返还。
        private const float DefaultPercent = 0f;
        private static ConfigEntry<float> _percent;

        private static ManualLogSource _log;
        /// <summary>
        /// Caps the per-hit info log at ten entries for the life of the process.
        /// </summary>
        private static int _logCount;
        /// <summary>
        /// Set on the first exception so only that one is logged as a warning.
        /// </summary>
        private static bool _failLogged;

        /// <summary>
        /// While Init has not bound the entry, this reads as enabled.
        /// </summary>
        internal static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// These are resolved once when the type initializes. Patch refuses to hook if the first
        /// two are missing, and PlayLandingSound checks the third on each call.
        /// </summary>
        private static readonly MethodInfo _detonate = AccessTools.Method(typeof(EntityStates.Croco.BaseLeap), "DetonateAuthority");
        private static readonly FieldInfo _hitCountField = AccessTools.Field(typeof(BlastAttack.Result), "hitCount");
        private static readonly FieldInfo _landingSoundField = AccessTools.Field(typeof(EntityStates.Croco.BaseLeap), "landingSound");

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "FrenziedLeapRefundEnabled", true,
                "是否接管「狂躁跳跃」命中后的冷却返还。关掉 = 回到原版「每命中一名敌人返还 2 秒」；开着、且返还比例为 0 = 命中完全不返还冷却。");
            _percent = config.Bind(Section, "FrenziedLeapRefundPercent", DefaultPercent,
                "命中敌人时返还总冷却的百分比。0 = 不返还（当前设定）；50 = 返还一半冷却。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return " [狂躁跳跃冷却:原版每敌2s]";
            if (Percent() <= 0f) return " [狂躁跳跃冷却:命中不返还]";
            return " [狂躁跳跃冷却:命中返还总冷却" + Percent().ToString("0.##") + "%]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "狂躁跳跃冷却返还：按配置保持原版（每命中一名敌人返还 2 秒）。");
                return;
            }

            // The prefix replaces this whole method, so it must exist before anything is hooked.
            MethodInfo target = AccessTools.Method(typeof(EntityStates.Croco.ChainableLeap), "DoImpactAuthority");
            if (target == null)
            {
                Log(LogLevel.Error, "狂躁跳跃冷却补丁失败：取不到 ChainableLeap.DoImpactAuthority。");
                return;
            }
            // The prefix invokes DetonateAuthority and reads hitCount itself, so both must resolve
            // or the hook would only ever fall back.
            if (_detonate == null || _hitCountField == null)
            {
                Log(LogLevel.Error,
                    "狂躁跳跃冷却补丁失败：反射项缺失 —— DetonateAuthority="
                    + (_detonate != null) + "，hitCount=" + (_hitCountField != null) + "。");
                return;
            }

            var prefix = new HarmonyMethod(AccessTools.Method(typeof(FrenziedLeapCooldownRefund), nameof(DoImpactAuthorityPrefix)));
            harmony.Patch(target, prefix: prefix);
            Log(LogLevel.Info,
                "补丁已挂载：ChainableLeap.DoImpactAuthority <- FrenziedLeapCooldownRefund.DoImpactAuthorityPrefix（不再按人数 × 2 秒，"
                + (Percent() > 0f ? "命中返还总冷却的 " + Percent().ToString("0.##") + "%" : "命中不返还任何冷却") + "）。");
        }

        private static void PlayLandingSound(EntityStates.Croco.ChainableLeap state)
        {
            try
            {
                if (_landingSoundField == null || state == null) return;
                // Passing null reads landingSound as a static field. A missing or non-string value
                // gives null, and then no sound plays.
                string sound = _landingSoundField.GetValue(null) as string;
                if (string.IsNullOrEmpty(sound)) return;
                Util.PlaySound(sound, state.outer != null ? state.outer.gameObject : null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 用前缀接管原方法：自己放落地音效、引爆，再按设定比例返还冷却。
        /// 返回 false = 跳过原方法；出错时返回 true，回退原版逻辑。
        /// </summary>
        public static bool DoImpactAuthorityPrefix(EntityStates.Croco.ChainableLeap __instance)
        {
            // Returning true lets the original run, which gives the vanilla behaviour when the
            // hook is present but the config is off.
            if (!IsEnabled || __instance == null) return true;

            try
            {
                PlayLandingSound(__instance); // 落地音效搬到这里，原方法不跑了就得自己补
                // Invoke returns the boxed BlastAttack.Result, and hitCount is read from it
                // reflectively. A null result counts as zero hits.
                object result = _detonate.Invoke(__instance, null);
                int hitCount = result != null ? Convert.ToInt32(_hitCountField.GetValue(result)) : 0;
                // Returning false skips the original method, so a leap that hits nobody refunds
                // nothing.
                if (hitCount <= 0) return false;

                CharacterBody body = __instance.outer != null ? __instance.outer.GetComponent<CharacterBody>() : null;
                SkillLocator skillLocator = body != null ? body.skillLocator : null;
                if (skillLocator == null || skillLocator.utility == null) return false;

                // 返还量按「总冷却」算；取不到时用剩余冷却 + 已充能计时兜底。
                GenericSkill utility = skillLocator.utility;
                float totalCooldown = utility.GetFinalRechargeInterval();
                // A non-positive final interval falls back to remaining cooldown plus elapsed
                // stopwatch. For example, 4 s left and 2 s elapsed gives 6 s.
                if (totalCooldown <= 0f)
                    totalCooldown = utility.cooldownRemaining + utility.rechargeStopwatch;

                // With a 6 s total and 50% configured, RunRecharge advances the cooldown by 3 s.
                // At 0%, no recharge is run.
                float refund = totalCooldown * Fraction();
                if (refund > 0f) utility.RunRecharge(refund);

                if (_logCount < 10)
                {
                    _logCount++;
                    Log(LogLevel.Info,
                        "狂躁跳跃命中 " + hitCount + " 名敌人，"
                        + (refund > 0f ? "返还冷却 " + refund.ToString("0.##") + " 秒（总冷却 " + totalCooldown.ToString("0.##")
                                          + " 秒的 " + Percent().ToString("0.##") + "%）"
                                       : "按设定不返还冷却")
                        + "，原版会返还 " + (hitCount * 2f).ToString("0.##") + " 秒。");
                }
                return false;
            }
            catch (Exception ex)
            {
                // 绝不能因为补丁自己抛错就让 Shift 技能又卡死。
                if (!_failLogged)
                {
                    _failLogged = true;
                    Log(LogLevel.Warning, "狂躁跳跃冷却补丁出错，回退原版逻辑 —— " + ex.GetType().Name + " " + ex.Message);
                }
                // Returning true lets the game's own DoImpactAuthority run after a failure.
                return true;
            }
        }

        private static float Percent()
        {
            if (_percent == null) return DefaultPercent;
            // Clamped to the range 0 to 100, so 150 becomes 100 and -5 becomes 0.
            return Math.Max(0f, Math.Min(100f, _percent.Value));
        }

        private static float Fraction()
        {
            return Percent() / 100f;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
