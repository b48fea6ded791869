/*
 * This reworks the Grace item (StealBackHealth) on Acolyte bodies. A Heal prefix returns 0 and
 * skips healing for the item's holders, three StealBackHealthBehaviour methods are skipped
 * outright, and the R2API stat hook adds attack speed and armor in proportion to missing health.
 * Tick clears any leftover regainable health and the item's buff outside form transformation, then
 * recalculates stats for every Acolyte so the bonus follows current health. IsAcolyte and
 * MissingFraction are also used by the Echo modules.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace WelreVex
{
    /// <summary>
    /// 恩库哈娜的恩典被动重做：
    ///   - 不再治疗（禁用治疗原效果和受伤/造成伤害转可恢复生命值）。
    ///   - 按已损失生命值比例给攻速（`attackSpeedMultAdd`）和护甲（`armorAdd`）。
    /// 实现方式：用 Harmony 前缀拦截 HealthComponent.Heal（恩典持有者的治疗返回 0），
    /// 并把 StealBackHealthBehaviour 的 OnTakeDamageServer / OnDamageDealtServer / FixedUpdate 置为空操作。
    /// 然后订阅 R2API.RecalculateStatsAPI.GetStatCoefficients，
    /// 对拥有恩典物品的侍僧按 (max-cur)/max 给攻速/护甲。
    /// </summary>
    internal static class AcolyteGracePassive
    {
        /// <summary>
        /// Bodies are identified by comparing baseNameToken with this token.
        /// </summary>
        internal const string BodyNameToken = "ACOLYTE_BODY_NAME";

        // 用于读取形态转换中标志。
        private static readonly Type FormControllerType = AccessTools.TypeByName("RoR2.AcolyteFormController");

        private static ManualLogSource _log;
        private static bool _logged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>订阅 R2API 的属性重算钩子（只调用一次）。</summary>
        internal static void RegisterStatHook()
        {
            // Each subscription adds its own handler, so calling this twice would apply the
            // bonuses twice.
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            Log(LogLevel.Info, "侍僧被动重做：GetStatCoefficients 钩子已注册。");
        }

        internal static void Patch(Harmony harmony)
        {
            // The exact Heal overload is picked by its parameter types: float, ProcChainMask,
            // bool.
            MethodInfo healMethod = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.Heal),
                new[] { typeof(float), typeof(ProcChainMask), typeof(bool) });
            if (healMethod == null)
            {
                Log(LogLevel.Error, "侍僧恩典禁用原效果补丁失败：取不到 HealthComponent.Heal。");
            }
            else
            {
                harmony.Patch(healMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteGracePassive), nameof(HealPrefix))));
                Log(LogLevel.Info, "补丁已挂载：HealthComponent.Heal <- HealPrefix（恩典治疗不回血、不转可恢复生命）。");
            }

            Type stealBackType = AccessTools.TypeByName("RoR2.Items.StealBackHealthBehaviour");
            if (stealBackType == null)
            {
                Log(LogLevel.Warning, "侍僧恩典禁用原效果：取不到 StealBackHealthBehaviour，受伤转可恢复生命可能仍生效。");
                return;
            }

            // Each method is patched on its own, so one missing method only leaves that one
            // behaviour active.
            PatchNoOp(harmony, stealBackType, "OnTakeDamageServer", "受伤不转可恢复生命");
            PatchNoOp(harmony, stealBackType, "OnDamageDealtServer", "造成伤害不转可恢复生命");
            PatchNoOp(harmony, stealBackType, "FixedUpdate", "可恢复生命不转攻速 buff");
        }

        private static void PatchNoOp(Harmony harmony, Type type, string methodName, string label)
        {
            MethodInfo method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                Log(LogLevel.Warning, "侍僧恩典禁用原效果：取不到 " + type.Name + "." + methodName + "（" + label + "）。");
                return;
            }
            // A prefix that returns false makes Harmony skip the original method entirely.
            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteGracePassive), nameof(NoOpPrefix))));
            Log(LogLevel.Info, "补丁已挂载：" + type.Name + "." + methodName + " <- NoOpPrefix（" + label + "）。");
        }

        internal static string Summary()
        {
            return " [恩库哈娜的恩典:仅恩典生效,无法回血,已禁用原治疗/受伤转可恢复生命+攻速,按已损失生命给攻速与护甲]";
        }

        internal static bool IsAcolyte(CharacterBody body)
        {
            return body != null && body.baseNameToken == BodyNameToken;
        }

        internal static bool IsGrace(CharacterBody body)
        {
            if (!IsAcolyte(body)) return false;
            Inventory inventory = body.inventory;
            if (inventory == null || DLC4Content.Items.StealBackHealth == null) return false;
            // The effective item count is used; any count above 0 counts as holding Grace.
            return inventory.GetItemCountEffective(DLC4Content.Items.StealBackHealth) > 0;
        }

        /// <summary>已损失生命值比例：1 − 当前/最大（[0,1]）。</summary>
        internal static float MissingFraction(CharacterBody body)
        {
            if (body == null || body.healthComponent == null) return 0f;
            float max = body.healthComponent.fullHealth;
            if (max <= 0f) return 0f;
            float cur = body.healthComponent.health;
            // For example, 300 health of 1000 gives 0.7. The clamp keeps health above the maximum
            // at 0.
            return Mathf.Clamp01((max - cur) / max);
        }

        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!IsGrace(body)) return;
            float m = MissingFraction(body);
            // At full health nothing is added.
            if (m <= 0f) return;
            // 满血 0%、半血 50%、空血 100%：攻速 +m×100%，护甲 +m×100。
            args.attackSpeedMultAdd += m;
            // With m = 0.7, attack speed gains +0.7 (70%) and armor gains +70.
            args.armorAdd += m * 100f;
            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, "侍僧恩典被动生效：已损失生命 " + (m * 100f).ToString("0.#")
                    + "% → 攻速 +" + (m * 100f).ToString("0.#") + "%、护甲 +" + (m * 100f).ToString("0.#") + "。");
            }
        }

        private static bool HealPrefix(HealthComponent __instance, ProcChainMask procChainMask, ref float __result)
        {
            CharacterBody body = __instance.body;
            // Every heal on a Grace holder is blocked, not only healing from the item, except for
            // the proc case below.
            if (!IsGrace(body)) return true;
            // Heals whose proc chain carries proc type 31 run normally.
            if (procChainMask.HasProc((ProcType)31)) return true;
            // The caller sees 0 healed because the original method does not run.
            __result = 0f;
            return false;
        }

        private static bool NoOpPrefix()
        {
            return false;
        }

        /// <summary>形态是否正在转换中。</summary>
        private static bool IsTransforming(CharacterBody body)
        {
            if (body == null || FormControllerType == null) return false;
            Component formComp = body.GetComponent(FormControllerType);
            if (formComp == null) return false;
            // The property is looked up again on every call; a non-bool value counts as not
            // transforming.
            object value = AccessTools.Property(FormControllerType, "inTransformation").GetValue(formComp, null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// 清除原版 StealBack 攻速 buff 与可恢复生命（形态转换中跳过），并重算侍僧属性。
        /// </summary>
        internal static void Tick()
        {
            if (CharacterBody.readOnlyInstancesList.Count == 0) return;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Every Acolyte is recalculated, with or without Grace, on every call.
                if (!IsAcolyte(body)) continue;
                if (body.healthComponent == null) continue;
                // Cleanup is skipped while the form is transforming, and the buff and regainable
                // health are left alone until then.
                if (IsGrace(body) && !IsTransforming(body)) ClearOriginalEffect(body);
                body.RecalculateStats();
            }
        }

        private static void ClearOriginalEffect(CharacterBody body)
        {
            HealthComponent healthComponent = body.healthComponent;
            if (healthComponent == null) return;
            // Regainable health is zeroed through the networked setter, and only when it is
            // positive.
            if (healthComponent.regainableHealth > 0f) healthComponent.NetworkregainableHealth = 0f;
            if (DLC4Content.Buffs.AcoStealBackHealthBuff != null
                && body.GetBuffCount(DLC4Content.Buffs.AcoStealBackHealthBuff) > 0)
            {
                // The buff count is set straight to zero rather than removed one stack at a time.
                body.SetBuffCount(DLC4Content.Buffs.AcoStealBackHealthBuff.buffIndex, 0);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
