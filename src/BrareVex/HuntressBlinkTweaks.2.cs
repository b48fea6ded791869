/*
 * Shortens the Huntress blink and lowers its cooldown. Init binds three config entries and must
 * precede Patch, which hooks BlinkState.OnEnter so that each exact BlinkState scales its speed
 * coefficient on entry. The cooldown is not a patch: TryPatchCooldown is polled from the module
 * tick and waits until BodyCatalog is available. It then rewrites the matching SkillDef in the
 * body prefab's utility family once and refreshes live bodies so their skill slots use the new
 * interval.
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
    /// <summary>
    /// 女猎人 Shift「闪现」（BlinkState）调整：让闪现可以更频繁地使用。
    ///
    /// 调整分两层：
    ///   · 距离（默认 0.67）：在 BlinkState.OnEnter 后缀里把 speedCoefficient 乘上该倍率。
    ///   · 冷却（默认 4 秒）：原版 7 秒。改的是女猎人 utility 技能族里闪现 SkillDef 的 baseRechargeInterval，
    ///     改完后刷新当前存活的女猎人，使新冷却立即生效。
    /// </summary>
    internal static class HuntressBlinkTweaks
    {
        private const string HuntressBodyName = "HuntressBody";
        // 闪现 SkillDef 的标识：状态类型名，兜底用 skillNameToken。
        private const string BlinkSkillNameToken = "HUNTRESS_UTILITY_NAME";
        private const string BlinkStateTypeName = "EntityStates.Huntress.BlinkState";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _distanceMultiplier;
        private static ConfigEntry<float> _cooldown;

        /// <summary>
        /// Set once the cooldown attempt reaches any outcome, failure included, so polling stops.
        /// It stays false while the catalog is unavailable or the feature is disabled.
        /// </summary>
        private static bool _cooldownPatched;
        private static bool _loggedDistance;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(
                "Blink.闪现",
                "Enabled",
                true,
                "是否启用女猎人 Shift「闪现」的调整(位移缩短 + 冷却降低)。");

            _distanceMultiplier = config.Bind(
                "Blink.闪现",
                "DistanceMultiplier",
                0.67f,
                "闪现位移距离的倍率。0.67 = 缩短 33%；1 = 原版。");

            _cooldown = config.Bind(
                "Blink.闪现",
                "Cooldown",
                4f,
                "闪现的冷却时间(秒)。原版 7 秒；设为 7 即恢复原版。");
        }

        internal static void Patch(Harmony harmony)
        {
            // OnEnter 是 public 的 virtual 实例方法，挂后缀。
            MethodInfo onEnter = typeof(EntityStates.Huntress.BlinkState).GetMethod("OnEnter", BindingFlags.Public | BindingFlags.Instance);
            MethodInfo postfix = typeof(HuntressBlinkTweaks).GetMethod(nameof(OnEnterPostfix), BindingFlags.NonPublic | BindingFlags.Static);

            harmony.Patch(onEnter, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("补丁已挂载 EntityStates.Huntress.BlinkState.OnEnter [target=" + (onEnter != null) + "]");
        }

        /// <summary>
        /// OnEnter 后缀：把 speedCoefficient 乘上距离倍率。
        /// 只处理类型正好是 BlinkState 的实例，不影响它的子类。
        /// </summary>
        private static void OnEnterPostfix(EntityStates.Huntress.BlinkState __instance)
        {
            if (!_enabled.Value || __instance == null) return;
            if (__instance.GetType() != typeof(EntityStates.Huntress.BlinkState)) return;

            float multiplier = _distanceMultiplier.Value;
            // A multiplier within 0.0001 of 1 leaves the state untouched. Otherwise the
            // coefficient scales linearly, e.g. 0.67 turns 10 into 6.7.
            if (Math.Abs(multiplier - 1f) < 0.0001f) return;

            // 保存原速度系数，用于日志。
            float original = __instance.speedCoefficient;
            __instance.speedCoefficient = original * multiplier;
            if (!_loggedDistance)
            {
                _loggedDistance = true;
                _log.LogInfo($"闪现位移：速度系数 {original} -> {__instance.speedCoefficient}（距离 x{multiplier}，持续 {__instance.duration}s）");
            }
        }

        /// <summary>
        /// 把女猎人 utility 技能族里闪现 SkillDef 的 baseRechargeInterval 改成配置值。
        /// BodyCatalog 就绪后执行一次；之后刷新当前存活的女猎人，让新冷却立即生效。
        /// </summary>
        internal static void TryPatchCooldown()
        {
            // Called every tick. The early return while disabled does not set the flag, so
            // enabling the feature later still lets the rewrite run.
            if (_cooldownPatched || !_enabled.Value) return;
            try
            {
                // When the catalog is not ready, this returns without setting the flag so the next
                // tick retries.
                if (!BodyCatalog.availability.available) return;

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(HuntressBodyName);
                if (bodyPrefab == null)
                {
                    _log.LogWarning("BodyCatalog 里找不到 HuntressBody，闪现冷却未修改。");
                    // Missing data is treated as final: the flag is set so the warning is not
                    // repeated every tick.
                    _cooldownPatched = true;
                    return;
                }

                SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
                if (skillLocator == null || skillLocator.utility == null)
                {
                    _log.LogError("HuntressBody 上取不到 utility 技能槽，闪现冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                SkillFamily family = skillLocator.utility.skillFamily;
                if (family == null || family.variants == null)
                {
                    _log.LogError("女猎人 utility 技能族为空，闪现冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                bool matched = false;
                // Every variant that matches is rewritten, not just the first one.
                foreach (SkillFamily.Variant variant in family.variants)
                {
                    SkillDef def = variant.skillDef;
                    if (def == null || !IsBlinkSkillDef(def)) continue;

                    float original = def.baseRechargeInterval;
                    def.baseRechargeInterval = _cooldown.Value;
                    matched = true;
                    _log.LogInfo($"闪现冷却：{original}s -> {_cooldown.Value}s（SkillDef {def.skillNameToken}）");
                }

                if (!matched)
                {
                    _log.LogWarning("女猎人 utility 技能族里没匹配到闪现 SkillDef，冷却未修改。");
                }
                else
                {
                    // 已实例化的技能槽不会自动读取新值：遍历当前存活的女猎人，
                    // 调 GenericSkill.RecalculateValues() 让新冷却立即生效。
                    RefreshLiveBodies();
                }
                _cooldownPatched = true;
            }
            catch (Exception e)
            {
                // An exception also ends polling, so the failure is logged once rather than on
                // every tick.
                _cooldownPatched = true;
                _log.LogError($"修改闪现冷却异常: {e}");
            }
        }

        /// <summary>
        /// 识别闪现 SkillDef：优先按状态类型判定，兜底按 skillNameToken。
        /// </summary>
        private static bool IsBlinkSkillDef(SkillDef def)
        {
            // Three checks in order: the exact state type, then the stored type name string, then
            // the name token. An exception while reading activationState skips straight to the
            // token check.
            try
            {
                if (def.activationState.stateType == typeof(EntityStates.Huntress.BlinkState))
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
                // activationState 读取失败时走兜底
            }
            if (!string.IsNullOrEmpty(def.skillNameToken))
            {
                return def.skillNameToken == BlinkSkillNameToken;
            }
            return false;
        }

        /// <summary>
        /// 遍历当前所有存活的女猎人主体，对它们的 utility 技能槽调 RecalculateValues()，把 SkillDef 的新冷却值注入运行时。
        /// </summary>
        private static void RefreshLiveBodies()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Relies on the passive class's check to pick Huntress bodies; other bodies are
                // skipped.
                if (!HuntressSeasonedPassive.IsHuntress(body)) continue;

                SkillLocator skillLocator = body.skillLocator;
                if (skillLocator == null || skillLocator.utility == null) continue;

                skillLocator.utility.RecalculateValues();
            }
        }
    }
}
