/*
 * Makes FalseSon's tampering buffs use the full stack count for both buff pairs, and rescales two
 * of the per-stack bonuses. A prefix on FalseSonController.UpdateTamperingBuffs replaces both
 * count arguments with their sum, and the matching postfix rebuilds the body's stats. A postfix on
 * CharacterBody.ComputeTamperedHeartBonus rescales the returned bonus for the regeneration and
 * armor types only. The hooks read the enabled flag on every call, but nothing is patched if it is
 * off when Patch runs.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NorneTec
{
    /// <summary>
    /// 「成长」的月刺加成：前缀把 ASAndArmorCount / MSAndHRCount 两个计数都设成月刺总数，
    /// 后缀重算属性；ComputeTamperedHeartBonus 的后缀按 bonusType 改常数：
    /// 生命恢复为 基础 + 每级加成 × (等级 − 1)、护甲为配置值，其它 bonusType 一概走原版。
    /// </summary>
    public static class GrowthTamperingStats
    {
        private const string Section = "FalseSon";
        // 原版一根月刺的常数：生命恢复 / 护甲两个属性都是 2.5。
        private const float VanillaPerStack = 2.5f;
        // ComputeTamperedHeartBonus 的 bonusType：1 = 生命恢复类，3 = 护甲类。
        private const int BonusTypeRegen = 1;
        private const int BonusTypeArmor = 3;

        /// <summary>
        /// Null until Init runs; the accessors below then fall back to the same defaults the config
        /// entries use: enabled, 1, 0.2 and 5.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _regenBase;
        private static ConfigEntry<float> _regenPerLevel;
        private static ConfigEntry<float> _armorPerStack;
        private static ManualLogSource _log;

        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        private static readonly FieldInfo CharacterBodyField = ControllerType != null
            ? AccessTools.Field(ControllerType, "characterBody")
            : null;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "GrowthTamperingAlwaysAllEnabled", true,
                "「成长」的月刺加成：无论月刺已用还是未用，都同时给生命恢复、移速、护甲、攻速。");
            // 默认公式 1 + 0.2×(等级−1)：相对原版 2.5 按比例缩放。
            _regenBase = cfg.Bind(Section, "GrowthTamperingRegenBase", 1f,
                "每根月刺的基础生命恢复（原版 2.5）。");
            _regenPerLevel = cfg.Bind(Section, "GrowthTamperingRegenPerLevel", 0.2f,
                "每级额外增加的生命恢复（每层叠加）。");
            _armorPerStack = cfg.Bind(Section, "GrowthTamperingArmorPerStack", 5f,
                "每根月刺提供的护甲（原版 2.5）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [成长月刺加成:原版]";
            }
            return " [成长月刺加成:四种属性常驻，生命恢复 "
                 + RegenBase().ToString("0.##") + "(+" + RegenPerLevel().ToString("0.##")
                 + "/等级)，护甲 +" + ArmorPerStack().ToString("0.##") + "]";
        }

        private static bool IsEnabled
        {
            get => _enabled == null || _enabled.Value;
        }

        private static float RegenBase() { return _regenBase != null ? _regenBase.Value : 1f; }
        private static float RegenPerLevel() { return _regenPerLevel != null ? _regenPerLevel.Value : 0.2f; }
        private static float ArmorPerStack() { return _armorPerStack != null ? _armorPerStack.Value : 5f; }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "成长月刺加成：按配置保持原版。");
                return;
            }
            if (ControllerType == null)
            {
                Log(LogLevel.Error, "成长月刺加成补丁失败：取不到 RoR2.FalseSonController。");
                return;
            }

            Type bodyType = typeof(RoR2.CharacterBody);
            MethodInfo updateTampering = AccessTools.Method(ControllerType, "UpdateTamperingBuffs");
            // ComputeTamperedHeartBonus is looked up on CharacterBody, not on the controller. Both
            // methods must resolve, or neither is hooked.
            MethodInfo compute = AccessTools.Method(bodyType, "ComputeTamperedHeartBonus");
            if (updateTampering == null || compute == null)
            {
                Log(LogLevel.Error, "成长月刺加成补丁失败：取不到 UpdateTamperingBuffs / ComputeTamperedHeartBonus。");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(AccessTools.Method(typeof(GrowthTamperingStats), nameof(TamperingBuffsPrefix)));
            HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(GrowthTamperingStats), nameof(TamperingBuffsPostfix)));
            // Prefix and postfix are attached in one call, so both are hooked or neither is.
            harmony.Patch(original: updateTampering, prefix: prefix, postfix: postfix);
            Log(LogLevel.Info, "补丁已挂载：FalseSonController.UpdateTamperingBuffs <- TamperingBuffsPrefix/TamperingBuffsPostfix"
                + "（两种 buff 都用月刺总数，随后重算属性；客户端 Cmd 也汇总到这里，只挂这一处避免重复累加）");

            harmony.Patch(
                original: compute,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(GrowthTamperingStats), nameof(ComputeBonusPostfix)))
            );
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.ComputeTamperedHeartBonus <- ComputeBonusPostfix"
                + "（生命恢复 " + RegenBase().ToString("0.##") + "(+" + RegenPerLevel().ToString("0.##")
                + "/等级)，护甲 +" + ArmorPerStack().ToString("0.##") + "）");
        }

        // 两种 buff 都按月刺总数计。
        private static void TamperingBuffsPrefix(ref int ASAndArmorCount, ref int MSAndHRCount)
        {
            // Checked again at call time, so disabling the option after patching turns the prefix
            // into a no-op and the game's own counts are used.
            if (!IsEnabled)
            {
                return;
            }
            // Both arguments are by ref, so the game's method sees the sum in each; for example, 2
            // and 3 become 5 and 5.
            int total = ASAndArmorCount + MSAndHRCount;
            // 防负数。
            if (total < 0)
            {
                total = 0;
            }
            ASAndArmorCount = total;
            MSAndHRCount = total;
        }

        // 两种 buff 计数更新后立即重算属性。
        private static void TamperingBuffsPostfix(object __instance)
        {
            if (!IsEnabled || __instance == null || CharacterBodyField == null)
            {
                return;
            }
            try
            {
                // Stats are rebuilt right after the counts change, so the new buff totals apply
                // without waiting for another recalculation.
                RoR2.CharacterBody body = CharacterBodyField.GetValue(__instance) as RoR2.CharacterBody;
                if (body != null)
                {
                    body.RecalculateStats();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "成长月刺加成（重算属性）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void ComputeBonusPostfix(RoR2.CharacterBody __instance, object[] __args, ref float __result)
        {
            if (!IsEnabled || __instance == null || __args == null || __args.Length == 0)
            {
                return;
            }
            try
            {
                // The bonus type is read positionally from __args rather than through a named
                // parameter, so only its position in the argument list matters here.
                int bonusType = Convert.ToInt32(__args[0]);
                if (bonusType == BonusTypeRegen)
                {
                    // Levels below 1 are raised to 1 so the per-level term is never negative. The
                    // result is treated as a multiple of the 2.5 per-stack constant and rescaled.
                    // At level 11 the defaults give 1 + 0.2 × 10 = 3, so the bonus is multiplied
                    // by 3 / 2.5 = 1.2.
                    float level = __instance.level > 1f ? __instance.level : 1f;
                    float perStackRegen = RegenBase() + RegenPerLevel() * (level - 1f);
                    __result = __result * (perStackRegen / VanillaPerStack);
                }
                else if (bonusType == BonusTypeArmor)
                {
                    // The default armor of 5 gives a factor of 5 / 2.5 = 2, doubling the game's
                    // armor bonus; a configured 0 removes it.
                    __result = __result * (ArmorPerStack() / VanillaPerStack);
                }
            }
            catch (Exception ex)
            {
                // A failure leaves __result as the game computed it and only logs a warning.
                Log(LogLevel.Warning, "成长月刺加成（属性计算）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
