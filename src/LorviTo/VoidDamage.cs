/*
 * Rewrites hits that carry a custom extended-damage flag. Mark or MarkCombo set the flag on
 * outgoing damage, and a Harmony prefix on HealthComponent.TakeDamageProcess recognises it. The
 * prefix recomputes the damage as raw damage × situational multiplier × void-item multiplier, adds
 * armor-bypass and extra damage-type bits, swaps the colour, and strips the victim's
 * incoming-damage receivers and blocking buffs. Everything the prefix changes is saved in an
 * InterceptState that Harmony hands to the postfix, which puts the DamageInfo, receivers and buffs
 * back after the original method returns. Init must run before Patch and before any marking, since
 * all of them read the bound settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// 把腐化形态技能的伤害标记为「虚无」伤害。
    ///
    /// 带标记的伤害在 HealthComponent.TakeDamageProcess 前缀里按情境乘算（撬棍、NearbyDamageBonus、
    /// FragileDamageBonus、BossDamageBonus、暴击、弱点、死亡标记）与虚空物品乘算重算数值，
    /// 换上另一组伤害类型与伤害颜色，并暂时移走 onIncomingDamageReceivers 以及目标身上挡伤害的 Buff；
    /// 后缀把 DamageInfo、受击器和被移走的 Buff 全部还原。
    ///
    /// 配置：
    ///   VoidDamageEnabled          —— 虚无伤害总开关。false = M1 / M2 恢复成普通伤害。
    ///   VoidDamagePerVoidItem      —— 每持有 1 个虚空物品，「虚无」伤害的最终数值额外增加的倍数。
    ///                                写 0.2 = 每件 +20%，持有 N 件就是 ×(1 + 0.2×N)；0 = 不随虚空物品变化。
    /// </summary>
    public static class VoidDamage
    {
        const string Section = "VoidFiend";
        /// <summary>
        /// Caps how many marked hits get their damage breakdown logged; after five, diagnostics
        /// stop for the session.
        /// </summary>
        const int DiagnosticCount = 5;

        // 虚无伤害标记位
        public const DamageTypeExtended Flag = (DamageTypeExtended)1048576u;

        /// <summary>
        /// Both settings are read at each use rather than cached, so a runtime change takes effect
        /// on the next mark or hit; null until Init runs, which IsEnabled treats as off.
        /// </summary>
        static ConfigEntry<bool> _enabled;           // VoidDamageEnabled
        /// <summary>
        /// Null until Init, in which case PerVoidItemValue falls back to 0.2.
        /// </summary>
        static ConfigEntry<float> _perVoidItem;      // VoidDamagePerVoidItem
        static ManualLogSource _log;
        static int _diagCount;

        /// <summary>
        /// Reflected handle to HealthComponent's receiver array; if the name doesn't resolve,
        /// receivers are left in place and Patch logs a warning.
        /// </summary>
        static readonly FieldInfo IncomingReceiversField =
            AccessTools.Field(typeof(HealthComponent), "onIncomingDamageReceivers");

        /// <summary>
        /// 结算虚无伤害期间暂时从目标身上移走的 Buff：BrotherThroneShield、Immune、HiddenInvincibility。
        /// </summary>
        static BuffDef[] BlockingBuffs => new[]
        {
            BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("BrotherThroneShield")),
            RoR2Content.Buffs.Immune,
            RoR2Content.Buffs.HiddenInvincibility,
        };

        /// <summary>
        /// Snapshot of every value the prefix overwrites, so the postfix can restore exactly those;
        /// Receivers and RemovedBuffs stay null when nothing was removed, which makes the postfix
        /// skip that step.
        /// </summary>
        sealed class InterceptState
        {
            public DamageInfo Info;
            public HealthComponent Health;
            public float Damage;
            public DamageTypeCombo Combo;
            public DamageColorIndex Color;
            public IOnIncomingDamageServerReceiver[] Receivers;
            public List<BuffDef> RemovedBuffs;
        }

        /// <summary>
        /// False both when the setting is off and before Init has bound it.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Binds both settings under the VoidFiend section; the defaults (enabled, 0.2 per item)
        /// apply when the config file has no entry yet.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "VoidDamageEnabled", true,
                "是否把腐化形态的技能伤害转为「虚无」伤害（无视目标护甲与伤害减免）。\n" +
                "false = M1 / M2 都恢复成普通伤害。运行期读取。");
            _perVoidItem = cfg.Bind(Section, "VoidDamagePerVoidItem", 0.2f,
                "每持有 1 个虚空物品，「虚无」伤害的最终数值额外增加多少。\n" +
                "0.2 = 每件 +20%，N 件就是 ×(1 + 0.2×N)。0 = 不随虚空物品变化。运行期读取。");
        }

        /// <summary>
        /// Feeds the module's combined load log; with the default 0.2 the percentage prints as 20.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "虚无伤害：关闭（保持普通伤害）。";
            }
            return "虚无伤害：无视护甲与减伤，每件虚空物品最终 +" + (PerVoidItemValue() * 100f).ToString("0.#") + "%。";
        }

        /// <summary>
        /// 挂补丁：TakeDamageProcess 前缀把伤害按情境乘算与虚空物品乘算 ×(1 + 每件百分比 × 件数) 重算；
        /// 后缀还原伤害数据、受击器与被移走的 Buff。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // Checked once at install time: if the feature is off here, neither prefix nor postfix
            // is installed, so switching it on later in the same session does not enable the
            // recalculation.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "虚无伤害：按配置关闭，不挂 TakeDamageProcess 补丁。");
                return;
            }
            // Looks up the overload taking a single DamageInfo; if it is not found nothing is
            // patched, and marked hits deal ordinary damage.
            MethodInfo target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) });
            if (target == null)
            {
                Log(LogLevel.Error, "虚无伤害补丁失败：取不到 HealthComponent.TakeDamageProcess。");
                return;
            }
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(VoidDamage), "TakeDamageProcessPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(VoidDamage), "TakeDamageProcessPostfix")));
            // The patch stays installed without the receiver field; only the receiver-stripping
            // step is skipped.
            if (IncomingReceiversField == null)
            {
                Log(LogLevel.Warning, "虚无伤害：取不到 onIncomingDamageReceivers，「把伤害压到 1」这类护盾可能仍然生效。");
            }
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- VoidDamage（虚无伤害穿透护甲 / 减伤）");
        }

        /// <summary>给 DamageInfo 打上「虚无伤害」标记；attacker 为空时顺便补成传入的攻击者。</summary>
        public static void Mark(DamageInfo info, GameObject attacker)
        {
            // While disabled the DamageInfo is left untouched, so marked call sites fall back to
            // normal damage.
            if (info == null || !IsEnabled)
            {
                return;
            }
            // Only fills in a missing attacker and never replaces an existing one; the attacker
            // matters later because both multipliers read the attacker's body and inventory.
            if (attacker != null && info.attacker == null)
            {
                info.attacker = attacker;
            }
            DamageTypeCombo combo = info.damageType;
            // OR keeps any extended bits already set, so marking the same hit twice changes
            // nothing.
            combo.damageTypeExtended |= Flag;
            info.damageType = combo;
        }

        /// <summary>
        /// Same marking for callers that build a DamageTypeCombo before a DamageInfo exists; the
        /// combo comes back unchanged while disabled.
        /// </summary>
        public static DamageTypeCombo MarkCombo(DamageTypeCombo combo)
        {
            if (!IsEnabled)
            {
                return combo;
            }
            combo.damageTypeExtended |= Flag;
            return combo;
        }

        /// <summary>
        /// True only when the flag bit is present; a null DamageInfo counts as not void. Unlike
        /// Mark, this does not consult the setting.
        /// </summary>
        public static bool IsVoid(DamageInfo info)
        {
            return info != null && (((int)info.damageType.damageTypeExtended) & (int)Flag) != 0;
        }

        /// <summary>虚空物品乘算：1 + 每件百分比 × 虚空物品件数，不低于 0。</summary>
        public static float VoidItemMultiplier(CharacterBody attacker)
        {
            // Example: 0.2 per item with 3 void items gives 1 + 0.2×3 = 1.6; a setting of -0.5
            // with 3 items would give -0.5, which the clamp turns into 0. A null attacker counts 0
            // items and yields 1.
            float multiplier = 1f + PerVoidItemValue() * VoidItemCount.Count(attacker);
            return multiplier < 0f ? 0f : multiplier;
        }

        static void TakeDamageProcessPrefix(HealthComponent __instance, DamageInfo damageInfo, out InterceptState __state)
        {
            // Harmony passes __state on to the postfix; leaving it null for unmarked hits makes
            // the postfix return at once.
            __state = null;
            if (!IsEnabled || __instance == null || !IsVoid(damageInfo))
            {
                return;
            }

            // Originals are captured before anything changes, so the postfix can undo every edit
            // made below.
            InterceptState state = new InterceptState();
            state.Info = damageInfo;
            state.Health = __instance;
            state.Damage = damageInfo.damage;
            state.Combo = damageInfo.damageType;
            state.Color = damageInfo.damageColorIndex;

            // 情境乘算 × 虚空物品乘算作为最终伤害写回 damageInfo，再挂上虚无伤害用的伤害类型
            float multiplier = ComputeMultiplier(damageInfo, __instance);
            float voidMultiplier = VoidItemMultiplier(AttackerBody(damageInfo));
            // Example: raw 10 with multiplier 2.5 (two Crowbars on a full-health target) and void
            // multiplier 1.6 becomes 10 × 2.5 × 1.6 = 40.
            damageInfo.damage = state.Damage * multiplier * voidMultiplier;

            // The added bits are ORed onto the existing type, so original flags such as
            // WeakPointHit stay set during the original method; the postfix restores the combo as
            // it was.
            DamageTypeCombo wide = damageInfo.damageType;
            wide.damageType |= DamageType.DoT | DamageType.IgniteOnHit | DamageType.BypassArmor;
            wide.damageTypeExtended |= (DamageTypeExtended)262144u;
            damageInfo.damageType = wide;

            // The colour change lasts only for this call; the postfix writes the saved index back.
            damageInfo.damageColorIndex = (DamageColorIndex)9;

            // 暂时移走受击器
            IOnIncomingDamageServerReceiver[] receivers = IncomingReceiversField != null
                ? IncomingReceiversField.GetValue(__instance) as IOnIncomingDamageServerReceiver[]
                : null;
            // The field is set to an empty array rather than null; state.Receivers is only set
            // when there was something to remove, and only then does the postfix write it back.
            if (receivers != null && receivers.Length > 0)
            {
                state.Receivers = receivers;
                IncomingReceiversField.SetValue(__instance, new IOnIncomingDamageServerReceiver[0]);
            }

            CharacterBody victim = __instance.body;
            // Only buffs the victim actually has are removed and recorded, so the postfix re-adds
            // exactly those; an unresolved (null) BuffDef is skipped.
            if (victim != null && BlockingBuffs != null)
            {
                for (int i = 0; i < BlockingBuffs.Length; i++)
                {
                    BuffDef buff = BlockingBuffs[i];
                    if (buff != null && victim.HasBuff(buff))
                    {
                        // The list is created lazily, so a hit that removes no buffs leaves
                        // RemovedBuffs null.
                        if (state.RemovedBuffs == null)
                        {
                            state.RemovedBuffs = new List<BuffDef>();
                        }
                        state.RemovedBuffs.Add(buff);
                        victim.RemoveBuff(buff);
                    }
                }
            }

            __state = state;

            // Logs the full breakdown only for the first DiagnosticCount marked hits.
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "虚无伤害诊断 #" + _diagCount
                    + "：原始 " + state.Damage.ToString("0.##")
                    + " × 乘算 " + multiplier.ToString("0.###")
                    + " × 虚空物品 " + voidMultiplier.ToString("0.###")
                    + " = " + damageInfo.damage.ToString("0.##")
                    + "（暴击 " + (damageInfo.crit ? "是" : "否") + "，目标 " + (victim != null ? victim.name : "?") + "）");
            }
        }

        /// <summary>
        /// Runs after the original TakeDamageProcess; a null state (unmarked hit, disabled feature,
        /// or null instance) means nothing to undo.
        /// </summary>
        static void TakeDamageProcessPostfix(InterceptState __state)
        {
            if (__state == null)
            {
                return;
            }
            try
            {
                // Restoring the DamageInfo hands the caller back its pre-hit damage, type and
                // colour, so any later use of the same object sees the original values.
                if (__state.Info != null)
                {
                    __state.Info.damage = __state.Damage;
                    __state.Info.damageType = __state.Combo;
                    __state.Info.damageColorIndex = __state.Color;
                }
                HealthComponent health = __state.Health;
                // Without the HealthComponent neither receivers nor buffs can be put back.
                if (health == null)
                {
                    return;
                }
                if (__state.Receivers != null && IncomingReceiversField != null)
                {
                    IncomingReceiversField.SetValue(health, __state.Receivers);
                }
                // Buffs are re-added to the victim's current body, in the order they were removed.
                CharacterBody victim = health.body;
                if (victim != null && __state.RemovedBuffs != null)
                {
                    for (int i = 0; i < __state.RemovedBuffs.Count; i++)
                    {
                        victim.AddBuff(__state.RemovedBuffs[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Restore failures are logged and swallowed so an exception here does not
                // propagate out of the damage call.
                Log(LogLevel.Warning, "虚无伤害还原状态异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Null when there is no attacker or the attacker object has no CharacterBody; every
        /// item-based factor then drops out.
        /// </summary>
        static CharacterBody AttackerBody(DamageInfo info)
        {
            return info.attacker != null ? info.attacker.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// Multiplies independent factors, each left at 1 when its condition fails. Example: two
        /// Crowbars on a full-health target give 1 + 0.75×2 = 2.5; a crit with critMultiplier 2
        /// makes 5; a weak-point hit makes 7.5; Death Mark on the victim makes 11.25.
        /// </summary>
        static float ComputeMultiplier(DamageInfo info, HealthComponent victim)
        {
            float multiplier = 1f;
            CharacterBody attacker = AttackerBody(info);
            CharacterBody body = victim != null ? victim.body : null;

            // —— 撬棍：目标生命不低于 90% 时每件 +75%
            if (attacker != null && victim != null && victim.combinedHealth >= victim.fullCombinedHealth * 0.9f)
            {
                // The comparison is >=, so a target at exactly 90% of its full combined health
                // still qualifies.
                int crowbar = GetItemCount(attacker, RoR2Content.Items.Crowbar);
                if (crowbar > 0)
                {
                    multiplier *= 1f + 0.75f * crowbar;
                }
            }

            // —— NearbyDamageBonus：13 米内每件 +20%
            if (attacker != null)
            {
                // Measured from the attacker's core to the hit position; squared values (169) are
                // compared to avoid a square root, and exactly 13 m still counts.
                Vector3 diff = attacker.corePosition - info.position;
                if (diff.sqrMagnitude <= 13f * 13f)
                {
                    int nearby = GetItemCount(attacker, RoR2Content.Items.NearbyDamageBonus);
                    if (nearby > 0)
                    {
                        multiplier *= 1f + 0.2f * nearby;
                    }
                }
            }

            // —— FragileDamageBonus：每件 +20%
            if (attacker != null)
            {
                // Applies on every hit while the item is held, with no condition on the target.
                int fragile = GetItemCount(attacker, DLC1Content.Items.FragileDamageBonus);
                if (fragile > 0)
                {
                    multiplier *= 1f + 0.2f * fragile;
                }
            }

            // —— BossDamageBonus：目标为 Boss 时每件 +20%
            if (attacker != null && body != null && body.isBoss)
            {
                // Boss status is read from the victim's body; without a body this bonus never
                // applies.
                int boss = GetItemCount(attacker, RoR2Content.Items.BossDamageBonus);
                if (boss > 0)
                {
                    multiplier *= 1f + 0.2f * boss;
                }
            }

            // —— 暴击倍率
            if (info.crit)
            {
                // Falls back to ×2 when the attacker has no body.
                multiplier *= attacker != null ? attacker.critMultiplier : 2f;
            }

            // —— 弱点命中
            if ((info.damageType.damageType & DamageType.WeakPointHit) != 0)
            {
                // Tests the hit's own WeakPointHit bit; the bits the prefix adds are set only
                // after this method runs, so they cannot trigger any factor here.
                multiplier *= 1.5f;
            }

            // —— 死亡标记
            if (body != null && body.HasBuff(RoR2Content.Buffs.DeathMark))
            {
                // Death Mark is checked on the victim, not the attacker.
                multiplier *= 1.5f;
            }

            return multiplier;
        }

        static int GetItemCount(CharacterBody body, ItemDef itemDef)
        {
            // A null body, an unresolved item or a missing inventory all count as 0, which makes
            // the matching factor skip.
            if (body == null || itemDef == null)
            {
                return 0;
            }
            Inventory inventory = body.inventory;
            return inventory != null ? inventory.GetItemCountEffective(itemDef) : 0;
        }

        static float PerVoidItemValue()
        {
            // 0.2 before Init matches the bound default.
            return _perVoidItem == null ? 0.2f : _perVoidItem.Value;
        }

        static void Log(LogLevel level, string message)
        {
            // Messages are silently dropped until Init supplies a logger.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
