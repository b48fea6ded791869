/*
 * Raises the damage of each buzzsaw hit by overwriting the damage in FireBuzzsaw's attack object
 * right after the state's OnEnter runs. Init must run first to bind the two config entries. Patch
 * then checks the switch and the reflected fields and attaches OnEnterPostfix. The postfix
 * rebuilds per-hit damage as damageStat times Coefficient(), so the vanilla per-hit value is
 * replaced rather than scaled. The first three rewrites are logged with vanilla per-second figures
 * for comparison.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;

namespace QualaRia
{
    /// <summary>
    /// 提高多功能枪兵的强力锯（MUL-T 主技能，每秒多跳那个）每一跳的伤害倍率。
    ///
    /// 补丁挂在 `FireBuzzsaw.OnEnter` 的 Postfix 上。进入时 `attack` 已经建好，
    /// 这里把其中的 `damage` 改成 `damageStat × 倍率` 再写回，之后的每一跳都用这个值。
    /// 前几次改写会在日志里记下改前和改后的每跳伤害，以及原版的每秒倍率和每秒跳数。
    /// </summary>
    public static class BuzzsawDamage
    {
        private const string Section = "Toolbot";
        /// <summary>
        /// Returned by Coefficient() in place of any zero or negative setting, so a bad value falls
        /// back to plain damageStat per hit.
        /// </summary>
        private const float VanillaCoefficient = 1f;
        private const float DefaultCoefficient = 1.5f;
        private const int DiagnosticCount = 3;

        // FireBuzzsaw / BaseState 上要读写的字段
        private static readonly FieldInfo AttackField = AccessTools.Field(typeof(FireBuzzsaw), "attack");
        /// <summary>
        /// damageStat is declared on BaseState, so it is looked up there rather than on
        /// FireBuzzsaw. Patch checks both this field and AttackField before hooking.
        /// </summary>
        private static readonly FieldInfo DamageStatField = AccessTools.Field(typeof(BaseState), "damageStat");
        /// <summary>
        /// These two are read as static fields with GetValue(null) and only feed the diagnostic
        /// log, so the patch still runs if either is missing.
        /// </summary>
        private static readonly FieldInfo CoefficientPerSecondField = AccessTools.Field(typeof(FireBuzzsaw), "damageCoefficientPerSecond");
        private static readonly FieldInfo BaseFireFrequencyField = AccessTools.Field(typeof(FireBuzzsaw), "baseFireFrequency");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _coefficient;
        private static ManualLogSource _log;
        private static int _diagCount;  // 日志只记最开始几次改写

        /// <summary>
        /// False until Init has bound the entry, so calling Patch before Init attaches nothing.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "BuzzsawDamageEnabled",
                true,
                "是否提高强力锯（MUL-T 主技能，每秒 10 跳那个）的每跳伤害倍率。false = 保持原版。");
            _coefficient = cfg.Bind(
                Section,
                "BuzzsawDamageCoefficient",
                DefaultCoefficient,
                "强力锯每一跳的伤害倍率。1 = 原版 100%，1.5 = 150%。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "强力锯伤害：按配置保持原版，不挂补丁。");
                return;
            }
            if (AttackField == null || DamageStatField == null)
            {
                Log(LogLevel.Error, "强力锯伤害补丁失败：取不到 FireBuzzsaw.attack / BaseState.damageStat。");
                return;
            }
            var onEnter = AccessTools.Method(typeof(FireBuzzsaw), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "强力锯伤害补丁失败：取不到 Toolbot.FireBuzzsaw.OnEnter。");
                return;
            }
            harmony.Patch(
                onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(BuzzsawDamage), nameof(OnEnterPostfix))));
            Log(
                LogLevel.Info,
                "强力锯伤害补丁已挂载：每跳倍率 → " + Coefficient().ToString("0.###") + "（" +
                (Coefficient() * 100f).ToString("0") + "%）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "强力锯伤害：按配置保持原版。";
            }
            return "强力锯每跳伤害倍率：" + Coefficient().ToString("0.###") + "（" +
                   (Coefficient() * 100f).ToString("0") + "%，原版 100%）。";
        }

        /// <summary>
        /// Runs after FireBuzzsaw.OnEnter, once the attack object exists, and changes its damage on
        /// that state instance.
        /// </summary>
        private static void OnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            try
            {
                // attack 可能是结构体 —— 改完再整体写回
                var attack = AttackField.GetValue(__instance);
                // A null attack leaves nothing to change, so the state keeps its vanilla values.
                if (attack == null)
                {
                    return;
                }
                // damage is looked up on the runtime type of attack on every call, since only the
                // boxed object is known here.
                var field = AccessTools.Field(attack.GetType(), "damage");
                if (field == null)
                {
                    Log(LogLevel.Error, "强力锯伤害补丁失败：取不到 attack.damage。");
                    return;
                }

                var original = Convert.ToSingle(field.GetValue(attack));
                var damageStat = Convert.ToSingle(DamageStatField.GetValue(__instance));
                // Example: damageStat 12 with coefficient 1.5 gives 18 per hit, whatever the
                // vanilla attack.damage was.
                var coefficient = Coefficient();
                // 直接按 damageStat 重算，不在原版值上再乘。
                var buffed = damageStat * coefficient;
                // If attack is a struct, GetValue returned a boxed copy and SetValue changes only
                // that box, so the next line copies the box back into the state. For a class, the
                // write-back just reassigns the same object.
                field.SetValue(attack, buffed);
                AttackField.SetValue(__instance, attack);

                // The counter is static and never reset, so only the first three rewrites in the
                // session are logged.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    var detail = "";
                    if (CoefficientPerSecondField != null && BaseFireFrequencyField != null)
                    {
                        var perSecond = Convert.ToSingle(CoefficientPerSecondField.GetValue(null));
                        var frequency = Convert.ToSingle(BaseFireFrequencyField.GetValue(null));
                        // Guards the division below; a zero or negative frequency drops the
                        // per-second detail instead.
                        if (frequency > 0f)
                        {
                            detail = "，原版每秒倍率 " + perSecond.ToString("0.##") + " / 每秒 " + frequency.ToString("0.##") +
                                     " 跳 = 每跳 " + (perSecond / frequency * 100f).ToString("0") + "%";
                        }
                    }
                    // The vanilla per-hit percentage is original / damageStat × 100, e.g. 6 / 12
                    // gives 50%. It is left out when damageStat is not positive.
                    Log(
                        LogLevel.Info,
                        "强力锯伤害 #" + _diagCount + "：每跳伤害 " + original.ToString("0.##") + " → " + buffed.ToString("0.##") +
                        "（倍率 → " + (coefficient * 100f).ToString("0") + "%" +
                        (damageStat > 0f ? "，原版每跳约 " + (original / damageStat * 100f).ToString("0") + "%" : "") +
                        detail + "）。");
                }
            }
            catch (Exception ex)
            {
                // Any reflection or conversion failure is logged and swallowed, leaving attack as
                // it was at that point.
                Log(LogLevel.Error, "强力锯伤害补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static float Coefficient()
        {
            // Example: 1.5 stays 1.5, while 0 or -2 become 1. Before Init, the default 1.5 is
            // used.
            var value = _coefficient != null ? _coefficient.Value : DefaultCoefficient;
            // 非正数退回原版倍率
            return value > 0f ? value : VanillaCoefficient;
        }

        /// <summary>
        /// Logging does nothing until Init supplies a logger.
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
