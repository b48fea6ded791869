/*
 * Lowers the fall overspeed the game computes for a landing, but only for the body named
 * Enforcer2Body and only on the server. Patch attaches OverspeedPostfix as a Harmony postfix to
 * GlobalEventManager.CalculateImpactOverspeed(float, CharacterBody), so the postfix sees the
 * original result and rewrites it in place. The postfix gets the per-charge jump coefficient from
 * PerCharge and counts the JumpDamageStrikeCharge buffs on the body. It then subtracts the extra
 * jump speed that the stacks still missing up to 100 would add. Init must run before Patch so that
 * Log has a logger to write to.
 */
using System;
using System.Reflection;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RenroVia
{
    /// <summary>
    /// 执行者坠落伤害缓解，按满充能计算。
    /// 在 CalculateImpactOverspeed 结算出的坠落超速上，扣掉"若法拉第刺充能到满层，
    /// 本次跳跃还能多拿到的那部分跳跃速度"：
    ///     基础跳跃力 = jumpPower / (1 + 每层系数 × 现有层数)
    ///     扣减量     = 每层系数 × 剩余层数 × 基础跳跃力
    /// 已满层时不扣，结果不低于 0。
    /// </summary>
    internal static class EnforcerFallDamageReduction
    {
        /// <summary>
        /// Catalog name, looked up lazily and cached in _enforcerIndex; the postfix leaves every
        /// other body's result untouched.
        /// </summary>
        private const string EnforcerBodyName = "Enforcer2Body";

        // 满充能按 100 层计算。
        private const int MaxChargeStacks = 100;

        // 每层跳跃速度系数兜底；实际反射读 JumpVelocityPerCharge，这里只防反射读不到。
        private const float FallbackJumpVelocityPerCharge = 0.02f;

        /// <summary>
        /// Resolved once when the class is first used; if the field is absent it is null and
        /// PerCharge returns the fallback.
        /// </summary>
        private static readonly FieldInfo JumpVelocityPerChargeField =
            AccessTools.Field(typeof(RoR2.Items.JumpDamageStrikeBodyBehavior), "JumpVelocityPerCharge");

        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first successful reduction, so the info line with the traced numbers is
        /// written only once.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// One counter for warnings from both PerCharge and OverspeedPostfix; after three, further
        /// exceptions from either are swallowed without a log line.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 3;
        /// <summary>
        /// Stays None, and the lookup is retried on every call, until BodyCatalog resolves the
        /// name.
        /// </summary>
        private static BodyIndex _enforcerIndex = BodyIndex.None;

        /// <summary>
        /// The config is not read; only the logger is kept.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [大块头:坠落伤害按法拉第刺满充能幅度缓解]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Matches the exact overload by its parameter types; if no such overload exists,
            // target is null and nothing is patched.
            MethodInfo target = AccessTools.Method(
                typeof(GlobalEventManager),
                "CalculateImpactOverspeed",
                new Type[] { typeof(float), typeof(CharacterBody) });

            MethodInfo postfix = AccessTools.Method(
                typeof(EnforcerFallDamageReduction),
                "OverspeedPostfix");

            // The failure is only logged and Patch returns without throwing, so the module's other
            // patches still attach.
            if (target == null || postfix == null)
            {
                Log(LogLevel.Error, "坠落伤害缓解补丁失败：取不到 CalculateImpactOverspeed(float, CharacterBody)。");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info,
                "补丁已挂载：GlobalEventManager.CalculateImpactOverspeed <- 执行者按法拉第刺满充能（"
                    + MaxChargeStacks + " 层 × "
                    + PerCharge().ToString("0.###") + "）缓解坠落伤害。");
        }

        /// <summary>实际生效的每层跳跃速度系数（反射读取，读不到用兜底 0.02）。</summary>
        private static float PerCharge()
        {
            if (JumpVelocityPerChargeField != null)
            {
                try
                {
                    // GetValue(null) reads a static field; if the read or the cast to float
                    // throws, the catch falls through to the fallback.
                    return (float)JumpVelocityPerChargeField.GetValue(null);
                }
                catch (Exception e)
                {
                    if (_diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Warning, "读取 JumpVelocityPerCharge 失败，用默认 0.02：" + e.GetType().Name + " " + e.Message);
                    }
                }
            }

            return FallbackJumpVelocityPerCharge;
        }

        /// <summary>
        /// Postfix：原值在 __result。按剩余未充满的层数，把满充能时多出的跳跃速度从坠落超速里扣掉。
        /// </summary>
        private static void OverspeedPostfix(float impactSpeed, CharacterBody characterBody,
            ref float __result)
        {
            try
            {
                // A result of zero or less means no fall damage, so there is nothing to reduce; on
                // clients the value is left as the game computed it.
                if (!NetworkServer.active || characterBody == null || __result <= 0f)
                {
                    return;
                }

                if (_enforcerIndex == BodyIndex.None)
                {
                    _enforcerIndex = BodyCatalog.FindBodyIndex(EnforcerBodyName);
                }

                if (_enforcerIndex == BodyIndex.None || characterBody.bodyIndex != _enforcerIndex)
                {
                    return;
                }

                float perCharge = PerCharge();
                float stacks = characterBody.GetBuffCount(RoR2.DLC3Content.Buffs.JumpDamageStrikeCharge);
                // Keeps remaining between 0 and 100, so a body with 100 or more stacks gets 0 and
                // the early return below skips the reduction.
                float remaining = Mathf.Clamp(MaxChargeStacks - stacks, 0f, MaxChargeStacks);
                if (remaining <= 0f)
                {
                    return;
                }
                // 跳跃力 = 基础跳跃力 × (1 + 每层系数 × 层数)，反推出基础跳跃力。
                float baseJumpPower = characterBody.jumpPower / (1f + perCharge * stacks);
                // Example with perCharge 0.02 and 40 stacks: remaining is 60. With jumpPower 27,
                // the base is 27 / 1.8 = 15 and excess = 0.02 × 60 × 15 = 18. A result of 25
                // becomes 7, and a result of 10 is clamped to 0.
                float excess = perCharge * remaining * baseJumpPower;

                __result = Mathf.Max(0f, __result - excess);

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info,
                        "大块头坠落伤害：按法拉第刺满充能（" + MaxChargeStacks + " 层，现有 " + stacks.ToString("0")
                            + " 层）把坠落超速从 " + (__result + excess).ToString("0.##") + " 减到 "
                            + __result.ToString("0.##") + "（减 " + excess.ToString("0.##") + "）。"
                            + " 基础跳跃力 " + baseJumpPower.ToString("0.##") + "。");
                }
            }
            catch (Exception e)
            {
                // Any failure in the postfix leaves __result as it was at the moment of the throw,
                // so the game keeps going.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "坠落伤害缓解异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// The null check means calls made before Init drop their message silently.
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
