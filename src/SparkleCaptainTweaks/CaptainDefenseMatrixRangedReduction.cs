/*
 * Scales down direct damage to a holder of the CaptainDefenseMatrix item based on how far away the
 * attacker is, using a Harmony prefix on HealthComponent.TakeDamage(DamageInfo) that rewrites
 * damageInfo.damage before the game applies it. On the server, each hit is first logged for
 * diagnostics (up to 40 times). DoT ticks and the second half of delayed damage are then passed
 * through unchanged. The holder check comes next: an inventory count through a lazily cached
 * catalog index, with the runtime controller component as a fallback. Finally the core-to-core
 * distance from the attacker's CharacterBody picks a factor between 1 and 0.5. Two lazy caches,
 * the item index and the controller type, are resolved on first use and then reused.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 防御用微型机器人（CaptainDefenseMatrix 物品）专属的“远程削弱”：
    //
    //   当受害者持有该物品时，**攻击者与受害者核心点之间的距离**在 *25 米以内* 时不减伤；
    //   从 25 米起，距离每往外一米，本次受到的伤害就少掉一部分，到 *60 米*（含）及以上
    //   就固定只剩 **50%** 的伤害。
    //
    //   这里**不碰 `armor`**，用 Harmony 前缀在伤害落到 `HealthComponent` 之前把
    //   `DamageInfo.damage` 乘上系数。
    //
    //   跳过的情况：
    //   · **延迟伤害的后续份**（`delayedDamageSecondHalf == true`）不重复减免。
    //   · **DOT 不减**：`DamageInfo.dotIndex != DotController.DotIndex.None`，
    //     或伤害类型带 `DamageType.DoT`。
    //
    //   注意：前缀用 `ref DamageInfo` 改写调用方传入的那份伤害信息。
    internal static class CaptainDefenseMatrixRangedReduction
    {
        /// <summary>物品内部名（与 `ItemCatalog.FindItemIndex` 查询用的名字一致）。</summary>
        private const string ItemName = "CaptainDefenseMatrix";

        /// <summary>开始生效的距离（米）—— 25 m 以内不减。</summary>
        private const float StartDistance = 25f;

        /// <summary>缩放结束的距离（米）—— 到此及以上固定 50%。</summary>
        private const float FullDistance = 60f;

        /// <summary>最大减伤比例（0 ~ 0.5）：60 m 及以上固定只剩 50% 伤害。</summary>
        private const float MaxReduction = 0.5f;

        /// <summary>
        /// Written only by Init; messages are dropped while it is null.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Paired with _controllerTried, so the type lookup runs once even when it finds nothing.
        /// </summary>
        private static Type _controllerType;
        private static bool _controllerTried;
        /// <summary>
        /// Counts applied reductions for the 40-line log cap, separately from _diagCount.
        /// </summary>
        private static int _logCount;
        // 诊断：每次伤害进入前缀时记一行（最多 40 条），
        // 方便在游戏里确认 prefix 真的挂上了、以及持有检测和距离算法对不对。
        private static int _diagCount;

        internal static void Init(ManualLogSource log) => _log = log;

        internal static string Summary() =>
            $" [微型机器人:远程伤害减免 {(int)StartDistance}m起/{(int)FullDistance}m满{(int)(MaxReduction * 100f)}%/DOT与延迟份不重复减]";

        internal static void Patch(Harmony harmony)
        {
            // The parameter-type array picks the single-argument DamageInfo overload.
            var takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamage",
                new[] { typeof(DamageInfo) });
            if (takeDamage == null)
            {
                Log(LogLevel.Error, "微型机器人远程减伤补丁失败：取不到 HealthComponent.TakeDamage(DamageInfo)。");
                return;
            }

            // A single prefix covers every HealthComponent, so all of the filtering below happens
            // per hit.
            harmony.Patch(takeDamage,
                prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(CaptainDefenseMatrixRangedReduction), nameof(TakeDamagePrefix))));
            Log(LogLevel.Message,
                $"补丁已挂载：HealthComponent.TakeDamage <- CaptainDefenseMatrixRangedReduction.TakeDamagePrefix（远程伤害 {(int)StartDistance}m 起减免，{(int)FullDistance}m 满 {(int)(MaxReduction * 100f)}%，DOT 不减）");
        }

        /// <summary>
        /// 把 <see cref="DamageInfo.damage"/> 按「攻击者与持有者的核心点距离」缩小。
        /// DOT / 延迟伤害后续份一律跳过。
        /// </summary>
        private static void TakeDamagePrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            // Clients and a null component pass through with no logging and no change.
            if (__instance == null || !NetworkServer.active) return;

            var victim = __instance.body;                       // 受害者 = 持有微型机器人的那个人
            var attackerGo = damageInfo.attacker;
            string atkName = attackerGo != null ? attackerGo.name : "无";
            string victimName = victim != null ? victim.name : "无";
            // Kept before any scaling so the log can show the damage before and after.
            float rawDamage = damageInfo.damage;

            // 前 40 次进入前缀的伤害各记一行，用于确认前缀是否真的挂上、
            // 持有检测是否通过、距离算法是否正确。日志里一眼报：
            // 来源/受害者名字、伤害值、受害者护甲、dot 标记、延迟份标记。
            if (_diagCount < 40)
            {
                // Counts every hit that reaches this point, including ones that are skipped later.
                _diagCount++;
                Log(LogLevel.Message,
                    "远程减伤诊断 #" + _diagCount +
                    "：受害者=" + victimName + "，来源=" + atkName +
                    "，进入伤害=" + rawDamage.ToString("0.##") +
                    "，受害者护甲=" + (victim != null ? victim.armor.ToString("0.#") : "?") +
                    "，dot=" + damageInfo.dotIndex +
                    "，延迟份=" + damageInfo.delayedDamageSecondHalf +
                    "，首份=" + damageInfo.firstHitOfDelayedDamageSecondHalf +
                    "，类型=" + damageInfo.damageType.damageType);
            }

            // 1) DOT 类与 delayedDamage 后续份一律不缩放。
            if (damageInfo.dotIndex != DotController.DotIndex.None) return;
            // Checks the DoT flag inside the combo's damageType, which catches DoT-typed hits that
            // have no dotIndex.
            if (damageInfo.damageType.damageType.HasFlag(DamageType.DoT)) return;
            // The later part of delayed damage was already scaled when it first arrived, so it is
            // not reduced a second time.
            if (damageInfo.delayedDamageSecondHalf) return;

            // 2) 仅当 **受害者** 持有微型机器人时才生效。
            if (!HoldsDefenseMatrix(victim)) return;

            // 3) 取攻击者与持有者的核心点距离；拿不到就原样放行。
            var attacker = damageInfo.attacker;
            // Damage with no attacker, or from an attacker that has no CharacterBody, is left
            // unscaled.
            if (attacker == null) return;
            var attackerBody = attacker.GetComponent<CharacterBody>();
            if (attackerBody == null) return;

            // The victim is known to be non-null here, because HoldsDefenseMatrix returns false
            // for null.
            float distance = Vector3.Distance(attackerBody.corePosition, victim.corePosition);

            // 4) ≤ StartDistance 不减
            if (distance <= StartDistance) return;

            // 5) > StartDistance：线性衰减到 FullDistance（含）后固定 50%
            float progress = (distance - StartDistance) / (FullDistance - StartDistance);
            // Clamps at the far edge. For example, 80 m gives progress (80 − 25) / 35 ≈ 1.57,
            // which is clamped to 1, giving factor 0.5.
            if (progress > 1f) progress = 1f;
            // For example, 42.5 m gives progress 17.5 / 35 = 0.5, so the factor is 1 − 0.5 × 0.5 =
            // 0.75 and 100 damage becomes 75.
            float factor = 1f - MaxReduction * progress;

            float outgoing = damageInfo.damage * factor;
            // Because damageInfo is passed by ref, the original TakeDamage then runs with the
            // reduced value.
            damageInfo.damage = outgoing;

            if (_logCount < 40)
            {
                _logCount++;
                Log(LogLevel.Message,
                    "微型机器人远程减伤已生效：来源距离 " + distance.ToString("0.#") + "m，伤害 " +
                    rawDamage.ToString("0.##") + " → " + outgoing.ToString("0.##") +
                    "（×" + factor.ToString("0.##") + "，DOT / 延迟伤害后续份不重复减免）。");
            }
        }

        /// <summary>持有判定：优先走物品索引计数；退路是挂有控制器组件。</summary>
        private static bool HoldsDefenseMatrix(CharacterBody body)
        {
            // A null body counts as not holding the item.
            if (body == null) return false;

            if (body.inventory != null)
            {
                // The index is cached after the first lookup; a negative value skips the inventory
                // check and falls back to the controller check.
                int itemIndex = ItemIndexValue();
                // Only permanent item stacks count here.
                if (itemIndex >= 0 && body.inventory.GetItemCountPermanent((ItemIndex)itemIndex) > 0)
                    return true;
            }

            // Used when the inventory check fails or there is no inventory: any body carrying the
            // controller component also counts as a holder.
            var type = ControllerType();
            return type != null && body.GetComponent(type) != null;
        }

        private static int ItemIndexValue()
        {
            // −2 means the index has not been looked up yet. The first call stores whatever
            // FindItemIndex returns, or −1 if it throws, and every later call reuses that value.
            if (_itemIndex == -2)
            {
                try { _itemIndex = (int)ItemCatalog.FindItemIndex(ItemName); }
                catch (Exception) { _itemIndex = -1; }
            }
            return _itemIndex;
        }

        private static Type ControllerType()
        {
            if (!_controllerTried)
            {
                // The flag is set before the lookup, so a failed or throwing lookup is never
                // retried.
                _controllerTried = true;
                try { _controllerType = typeof(ItemCatalog).Assembly.GetType("RoR2.CaptainDefenseMatrixController", false); }
                catch (Exception) { _controllerType = null; }
            }
            return _controllerType;
        }

        /// <summary>
        /// The −2 sentinel marks the index as not yet looked up; −1 is a valid lookup result that
        /// means not found.
        /// </summary>
        private static int _itemIndex = -2;

        /// <summary>
        /// All logging here goes through this null-checked wrapper.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
