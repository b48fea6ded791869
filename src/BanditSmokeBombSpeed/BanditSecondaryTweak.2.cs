/*
 * Widens when the Bandit secondary's hemorrhage (SuperBleed) is applied on non-critical hits.
 * Patch adds a Harmony postfix to SlashBlade.AuthorityModifyOverlapAttack that ORs a marker bit
 * into the attack's damageTypeExtended. SetupHooks wraps GlobalEventManager.OnHitEnemy so that,
 * after the original handler, TryApplyHemorrhage inspects each hit. Only non-crit hits that carry
 * SuperBleedOnCrit and come from an allowed attacker qualify. Marked hits bleed whenever enabled,
 * while unmarked hits bleed only if the victim already has SuperBleed. Init must run before the
 * hook fires and before Summary, since both read the bound entries.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using EntityStates.Bandit2.Weapon;
using RoR2;

namespace BanditSmokeBombSpeed
{
    // 盗贼 M2 出血规则：
    // 1) 「锯齿匕首」（SlashBlade）命中时无论是否暴击都使目标出血；
    // 2) 「锯齿小刀」没暴击时，若目标已经在出血，则续上出血。
    // 锯齿匕首通过在 OverlapAttack 的 damageTypeExtended 上打一个识别位与锯齿小刀区分。
    public static class BanditSecondaryTweak
    {
        private const string BanditBodyToken = "BANDIT2_BODY_NAME";

        // 锯齿匕首识别位（DamageTypeExtended 中未使用的位）。
        private const DamageTypeExtended BladeMarker = (DamageTypeExtended)1048576u;

        // 用于日志对照的已占用位 0x1000。
        private const DamageTypeExtended OccupiedFlag = (DamageTypeExtended)4096;

        internal static ConfigEntry<bool> BladeAlwaysHemorrhage;
        internal static ConfigEntry<bool> ShivHemorrhageOnBleedingTarget;
        internal static ConfigEntry<float> HemorrhageDuration;
        internal static ConfigEntry<float> HemorrhageDamageMultiplier;
        internal static ConfigEntry<bool> ScaleByProcCoefficient;
        internal static ConfigEntry<bool> RequireBanditAttacker;

        private static ManualLogSource _log;
        private static bool _bladeLogged;
        private static bool _shivLogged;

        /// <summary>
        /// HasFlag reads DamageTypeCombo's combined field through this reflection handle. If the
        /// lookup yields null, HasFlag is always false and no extra hemorrhage is ever applied.
        /// </summary>
        private static readonly FieldInfo ComboRawField = AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            BladeAlwaysHemorrhage = config.Bind(
                "BanditSecondary",
                "BladeAlwaysHemorrhage",
                true,
                "「锯齿匕首」（主 M2，360%）无论是否暴击，命中就使目标<style=cIsHealth>出血</style>。\n原版只有暴击才出血。");
            ShivHemorrhageOnBleedingTarget = config.Bind(
                "BanditSecondary",
                "ShivHemorrhageOnBleedingTarget",
                true,
                "「锯齿小刀」（替换 M2，240%）在两种情况下使目标<style=cIsHealth>出血</style>：\n  1. 本次命中暴击（原版行为）；\n  2. 本次没暴击，但目标身上已经带着出血 —— 相当于用后续小刀持续续上出血。\n关掉则锯齿小刀完全回到原版（只有暴击才出血）。");
            HemorrhageDuration = config.Bind(
                "BanditSecondary",
                "HemorrhageDuration",
                15f,
                "出血的持续时间（秒）。15 = 与原版暴击出血一致。");
            HemorrhageDamageMultiplier = config.Bind(
                "BanditSecondary",
                "HemorrhageDamageMultiplier",
                1f,
                "出血的伤害倍率。1 = 与原版暴击出血一致。");
            ScaleByProcCoefficient = config.Bind(
                "BanditSecondary",
                "ScaleByProcCoefficient",
                true,
                "持续时间是否乘以技能的触发系数（原版就是这么算的：15 × procCoefficient）。\n关掉则恒定用 HemorrhageDuration 秒。");
            RequireBanditAttacker = config.Bind(
                "BanditSecondary",
                "RequireBanditAttacker",
                true,
                "只处理攻击者是盗贼的命中。关掉则任何带「暴击出血」标记的命中都会被处理。");
        }

        public static void Patch(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(SlashBlade), "AuthorityModifyOverlapAttack");
                if (target == null)
                {
                    Log(LogLevel.Error, "补丁挂载失败：找不到 SlashBlade.AuthorityModifyOverlapAttack —— 锯齿匕首将无法与锯齿小刀区分（会退化成「目标已出血时才出血」）。");
                    return;
                }

                MethodInfo postfix = AccessTools.Method(typeof(BanditSecondaryTweak), "MarkBladeOverlapAttack");
                // As a postfix it runs after the original method, so the marker is added to
                // whatever damage type the original set.
                harmony.Patch(target, null, new HarmonyMethod(postfix));
                Log(LogLevel.Info, "补丁已挂载：SlashBlade.AuthorityModifyOverlapAttack <- MarkBladeOverlapAttack（锯齿匕首识别位）");
                Log(LogLevel.Info, "锯齿匕首识别位 = FREE_SLOT(0x" + ((uint)BladeMarker).ToString("X") + ")，对照 0x1000 = " + OccupiedFlag.ToString() + "（不能拿它当空位用）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁挂载失败：SlashBlade.AuthorityModifyOverlapAttack —— " + ex.Message);
            }
        }

        // Harmony 后缀：给锯齿匕首的 OverlapAttack 打上识别位。
        private static void MarkBladeOverlapAttack(object[] __args)
        {
            // __args is Harmony's array of the patched method's arguments, and the first one is
            // read as the OverlapAttack being configured.
            if (__args == null || __args.Length == 0)
            {
                return;
            }

            OverlapAttack attack = __args[0] as OverlapAttack;
            if (attack == null)
            {
                return;
            }

            // The OR keeps every existing flag, including SuperBleedOnCrit, which
            // TryApplyHemorrhage checks first.
            attack.damageType.damageTypeExtended |= BladeMarker;
        }

        public static void SetupHooks(ManualLogSource logger)
        {
            _log = logger;
            try
            {
                On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy;
                Log(LogLevel.Info, "钩子已挂载：GlobalEventManager.OnHitEnemy（M2 出血规则）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钩子挂载失败：GlobalEventManager.OnHitEnemy —— " + ex.Message);
            }
        }

        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            // The original runs first, so vanilla on-hit effects, including crit hemorrhage, are
            // already applied. An exception in the extra logic is logged as a warning and does not
            // stop the hit.
            orig(self, damageInfo, victim);
            try
            {
                TryApplyHemorrhage(damageInfo, victim);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "施加出血时出错：" + ex.Message);
            }
        }

        private static void TryApplyHemorrhage(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || victim == null)
            {
                return;
            }

            // The rule only applies to hits whose damage type carries the crit-hemorrhage flag;
            // all other skills are ignored.
            if (!HasFlag(damageInfo.damageType, DamageType.SuperBleedOnCrit))
            {
                return;
            }

            GameObject attacker = damageInfo.attacker;
            if (attacker == null)
            {
                return;
            }

            // A null entry skips the attacker check instead of blocking the hit.
            if (RequireBanditAttacker != null && RequireBanditAttacker.Value && !IsBandit(attacker))
            {
                return;
            }

            // 暴击时原版已经处理出血。
            if (damageInfo.crit)
            {
                return;
            }

            // Without the marker, every qualifying non-crit hit goes through the shiv branch
            // below.
            bool isBlade = HasMarker(damageInfo.damageType);
            if (isBlade)
            {
                if (BladeAlwaysHemorrhage == null || !BladeAlwaysHemorrhage.Value)
                {
                    return;
                }
            }
            else
            {
                if (ShivHemorrhageOnBleedingTarget == null || !ShivHemorrhageOnBleedingTarget.Value)
                {
                    return;
                }

                // The shiv only refreshes an existing SuperBleed; a non-crit shiv hit on a clean
                // target adds nothing.
                if (!TargetHasHemorrhage(victim))
                {
                    return;
                }
            }

            float procCoefficient = damageInfo.procCoefficient;
            bool scale = ScaleByProcCoefficient == null || ScaleByProcCoefficient.Value;
            // Example: the default 15 s with procCoefficient 1 gives 15 s, and with 0.5 gives 7.5
            // s. With scaling off, it stays at 15 s.
            float duration = HemorrhageDuration.Value * (scale ? procCoefficient : 1f);
            // A zero or negative duration skips the inflict, for example procCoefficient 0 with
            // scaling on.
            if (duration <= 0f)
            {
                return;
            }

            float multiplier = HemorrhageDamageMultiplier == null ? 1f : HemorrhageDamageMultiplier.Value;
            DotController.InflictDot(victim, attacker, damageInfo.inflictedHurtbox, DotController.DotIndex.SuperBleed, duration, multiplier, null);

            if (isBlade)
            {
                // Each flag latches once, so only the first successful blade application and the
                // first successful shiv application are logged.
                if (!_bladeLogged)
                {
                    _bladeLogged = true;
                    Log(LogLevel.Info, string.Format("锯齿匕首未暴击出血已生效：{0:0.##} 秒 ×{1:0.##}（DotIndex.SuperBleed）", duration, multiplier));
                }
            }
            else if (!_shivLogged)
            {
                _shivLogged = true;
                Log(LogLevel.Info, string.Format("锯齿小刀「目标已出血」续出血已生效：{0:0.##} 秒 ×{1:0.##}（DotIndex.SuperBleed）", duration, multiplier));
            }
        }

        private static bool TargetHasHemorrhage(GameObject victim)
        {
            DotController dotController = DotController.FindDotController(victim);
            if (dotController == null)
            {
                return false;
            }
            return dotController.HasDotActive(DotController.DotIndex.SuperBleed);
        }

        private static bool IsBandit(GameObject attacker)
        {
            CharacterBody body = attacker.GetComponent<CharacterBody>();
            if (body == null)
            {
                return false;
            }

            // The body's name token is checked first. The case-insensitive substring test on the
            // GameObject name below is the fallback.
            if (!string.IsNullOrEmpty(body.baseNameToken) && string.Equals(body.baseNameToken, BanditBodyToken, StringComparison.Ordinal))
            {
                return true;
            }

            return (attacker.name ?? string.Empty).IndexOf("Bandit2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            if (ComboRawField == null)
            {
                return false;
            }

            // The struct is boxed so that FieldInfo.GetValue can read its field.
            object boxed = combo;
            object raw = ComboRawField.GetValue(boxed);
            if (raw == null)
            {
                return false;
            }

            // The raw value is widened to 64 bits, and the AND is non-zero only when the flag's
            // bit is set.
            return (Convert.ToUInt64(raw) & (ulong)flag) != 0UL;
        }

        private static bool HasMarker(DamageTypeCombo combo)
        {
            // damageTypeExtended is read directly on the struct, so no reflection is needed here.
            return (combo.damageTypeExtended & BladeMarker) != 0;
        }

        public static string Summary()
        {
            // The boolean entries below are dereferenced without checks, so Summary must run after
            // Init.
            float duration = HemorrhageDuration == null ? 0f : HemorrhageDuration.Value;
            float multiplier = HemorrhageDamageMultiplier == null ? 1f : HemorrhageDamageMultiplier.Value;
            return "锯齿匕首出血（无论是否暴击）" + (BladeAlwaysHemorrhage.Value ? "开启" : "关闭")
                + "；锯齿小刀「暴击 / 目标已出血」出血" + (ShivHemorrhageOnBleedingTarget.Value ? "开启" : "关闭")
                + string.Format("（{0:0.##} 秒，×{1:0.##}，", duration, multiplier)
                + (ScaleByProcCoefficient.Value ? "按触发系数缩放" : "固定时长")
                + "，" + (RequireBanditAttacker.Value ? "仅限盗贼" : "不限角色") + "）。";
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages sent before Init or SetupHooks assigns _log are dropped.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
