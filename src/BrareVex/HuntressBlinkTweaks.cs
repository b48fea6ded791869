/*
 * Shortens Huntress's Blink and lowers its cooldown through two separate paths. A postfix on
 * BlinkState.OnEnter scales the speed coefficient each time the state starts. TryPatchCooldown
 * rewrites the base recharge interval on the Blink skill definitions of the Huntress body prefab,
 * then recalculates the utility slot on Huntress bodies already in play. TryPatchCooldown is meant
 * to be called repeatedly: it waits until BodyCatalog is available and then latches
 * _cooldownPatched whatever the outcome. Init must run first, since every path reads the entries
 * it binds.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Huntress;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BrareVex
{
    internal static class HuntressBlinkTweaks
    {
        private const string HuntressBodyName = "HuntressBody";
        private const string BlinkSkillNameToken = "HUNTRESS_UTILITY_NAME";
        private const string BlinkStateTypeName = "EntityStates.Huntress.BlinkState";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _distanceMultiplier;
        private static ConfigEntry<float> _cooldown;

        /// <summary>
        /// Latches after the first attempt that gets past the catalog check, so the definitions are
        /// edited at most once per session.
        /// </summary>
        private static bool _cooldownPatched;
        /// <summary>
        /// Limits the distance log to the first Blink.
        /// </summary>
        private static bool _loggedDistance;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Blink.闪现", "Enabled", true,
                "是否启用女猎人 Shift「闪现」的调整(位移缩短 + 冷却降低)。");
            _distanceMultiplier = config.Bind("Blink.闪现", "DistanceMultiplier", 0.67f,
                "闪现位移距离的倍率。0.67 = 缩短 33%；1 = 原版。");
            _cooldown = config.Bind("Blink.闪现", "Cooldown", 4f,
                "闪现的冷却时间(秒)。原版 7 秒；设为 7 即恢复原版。");
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo onEnter = typeof(BlinkState).GetMethod(
                "OnEnter", BindingFlags.Instance | BindingFlags.Public);
            MethodInfo postfix = typeof(HuntressBlinkTweaks).GetMethod(
                nameof(OnEnterPostfix), BindingFlags.Static | BindingFlags.NonPublic);

            harmony.Patch(onEnter, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("补丁已挂载 EntityStates.Huntress.BlinkState.OnEnter [target=" + (onEnter != null) + "]");
        }

        /// <summary>
        /// 闪现进入时按倍率改写 speedCoefficient，从而改变位移距离。
        /// </summary>
        private static void OnEnterPostfix(BlinkState __instance)
        {
            if (!_enabled.Value || __instance == null)
            {
                return;
            }
            // Exact type match, so states derived from BlinkState keep their own speed.
            if (__instance.GetType() != typeof(BlinkState))
            {
                return;
            }

            float mult = _distanceMultiplier.Value;
            // A multiplier of 1, within a small tolerance, leaves the state untouched and logs
            // nothing.
            if (Math.Abs(mult - 1f) < 0.0001f)
            {
                return;
            }

            float before = __instance.speedCoefficient;
            // The duration is not changed, so only the speed scales; with the default 0.67, a
            // coefficient of 10 becomes 6.7.
            __instance.speedCoefficient = before * mult;

            if (!_loggedDistance)
            {
                _loggedDistance = true;
                _log.LogInfo("闪现位移：速度系数 " + before + " -> " + __instance.speedCoefficient +
                             "（距离 x" + mult + "，持续 " + __instance.duration + "s）");
            }
        }

        internal static void TryPatchCooldown()
        {
            // The Cooldown value is read once here, so changing it after the latch has no effect
            // this session.
            if (_cooldownPatched || !_enabled.Value)
            {
                return;
            }

            try
            {
                // Returns without latching, so a later call retries once the catalog is ready.
                if (!BodyCatalog.availability.available)
                {
                    return;
                }

                GameObject prefab = BodyCatalog.FindBodyPrefab(HuntressBodyName);
                if (prefab == null)
                {
                    _log.LogWarning("BodyCatalog 里找不到 HuntressBody，闪现冷却未修改。");
                    // A missing prefab, slot or family is treated as final and latches, so the
                    // message is not repeated on every call.
                    _cooldownPatched = true;
                    return;
                }

                SkillLocator locator = prefab.GetComponent<SkillLocator>();
                if (locator == null || locator.utility == null)
                {
                    _log.LogError("HuntressBody 上取不到 utility 技能槽，闪现冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                SkillFamily family = locator.utility.skillFamily;
                if (family == null || family.variants == null)
                {
                    _log.LogError("女猎人 utility 技能族为空，闪现冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                bool patchedAny = false;
                // Every variant recognised as Blink gets the configured cooldown, and other
                // utility skills in the family are skipped.
                for (int i = 0; i < family.variants.Length; i++)
                {
                    SkillDef def = family.variants[i].skillDef;
                    if (def == null || !IsBlinkSkillDef(def))
                    {
                        continue;
                    }

                    float newCd = _cooldown.Value;
                    float before = def.baseRechargeInterval;
                    def.baseRechargeInterval = newCd;
                    patchedAny = true;
                    _log.LogInfo("闪现冷却：" + before + "s -> " + newCd + "s（SkillDef " + def.skillNameToken + "）");
                }

                if (!patchedAny)
                {
                    _log.LogWarning("女猎人 utility 技能族里没匹配到闪现 SkillDef，冷却未修改。");
                }
                else
                {
                    // Bodies already in play recalculate their utility slot, so the new interval
                    // reaches them without a respawn.
                    RefreshLiveBodies();
                }

                _cooldownPatched = true;
            }
            catch (Exception ex)
            {
                // An exception also latches, so the error is reported once instead of on every
                // retry.
                _cooldownPatched = true;
                _log.LogError("修改闪现冷却异常: " + ex);
            }
        }

        private static bool IsBlinkSkillDef(SkillDef def)
        {
            try
            {
                // Matching order is the activation state's resolved type, then its stored type
                // name, then the skill name token; an exception while reading the activation state
                // falls through to the token check.
                if (def.activationState.stateType == typeof(BlinkState))
                {
                    return true;
                }
                string typeName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(typeName) && typeName == BlinkStateTypeName)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(def.skillNameToken))
            {
                return def.skillNameToken == BlinkSkillNameToken;
            }
            return false;
        }

        private static void RefreshLiveBodies()
        {
            // Only bodies accepted by HuntressSeasonedPassive.IsHuntress are touched, and only
            // their utility slot.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!HuntressSeasonedPassive.IsHuntress(body))
                {
                    continue;
                }
                SkillLocator locator = body.skillLocator;
                if (locator == null || locator.utility == null)
                {
                    continue;
                }
                locator.utility.RecalculateValues();
            }
        }
    }
}
