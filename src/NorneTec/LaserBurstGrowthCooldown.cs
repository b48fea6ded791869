/*
 * Shortens the False Son alternate special's own recharge interval as growth rises, by overriding
 * it after each call of the controller's Update. Init binds the switch, the base and the divisor;
 * Patch then hooks Update once, but only if the switch is on at that moment. UpdatePostfix reaches
 * the body through a reflected field and checks the special's name token. It then computes the
 * cooldown from the current growth and writes the override only when it differs, followed by
 * RecalculateValues. Because the check runs on every Update, a growth change takes effect on the
 * next call.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace NorneTec
{
    // 月之刺（「激光迸射」R 技能，FALSESON_SPECIAL_ALT1_NAME）自身的冷却随成长缩短。
    //
    // 挂在 RoR2.FalseSonController.Update 的 postfix 上，在原版之后把 special 的 overriddenRechargeInterval 写成
    //   cooldown = 基础（默认 8 秒）× (分母（默认 8） / (分母 + growthLevel))：
    //   growthLevel=0 → 8 秒；growthLevel=8 → 4 秒。
    //
    // 只处理 skillDef.skillNameToken == FALSESON_SPECIAL_ALT1_NAME 的 special；
    // 当前值已等于算出的冷却时不写，否则写入并 RecalculateValues()。
    public static class LaserBurstGrowthCooldown
    {
        private const string Section = "FalseSon";
        private const string NameToken = "FALSESON_SPECIAL_ALT1_NAME";
        /// <summary>
        /// Cooldown in seconds at growth 0.
        /// </summary>
        private const float DefaultBaseCooldown = 8f;
        /// <summary>
        /// A larger divisor weakens growth: with divisor 16 and growth 8 the factor is 16/24, about
        /// 0.67, instead of 0.5.
        /// </summary>
        private const float DefaultDivisor = 8f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseCooldown;
        private static ConfigEntry<float> _divisor;
        private static ManualLogSource _log;
        /// <summary>
        /// Limits the "applied" log to the first write in the process.
        /// </summary>
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserBurstGrowthCooldownEnabled", true,
                "R「激光迸射」技能自身的冷却是否随成长缩短。与月之刺的返还无关。");
            _baseCooldown = cfg.Bind(Section, "LaserBurstGrowthCooldownBase", DefaultBaseCooldown,
                "「激光迸射」的基础冷却（秒），也就是 0 成长时的冷却。");
            _divisor = cfg.Bind(Section, "LaserBurstGrowthCooldownDivisor", DefaultDivisor,
                "冷却公式里的除数：冷却 = 基础 ×（除数 /（除数 + 成长））。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [激光迸射冷却:原版]";
            return " [激光迸射冷却:" + BaseCooldown().ToString("0.##") + "×(" + Divisor().ToString("0.##") + "/(" + Divisor().ToString("0.##") + "+成长))]";
        }

        private static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Zero or negative config values fall back to 8 seconds.
        /// </summary>
        private static float BaseCooldown()
        {
            float v = _baseCooldown == null ? DefaultBaseCooldown : _baseCooldown.Value;
            return v > 0f ? v : DefaultBaseCooldown;
        }

        /// <summary>
        /// Non-positive values fall back to 8, so the divisor itself is never zero or negative.
        /// </summary>
        private static float Divisor()
        {
            float v = _divisor == null ? DefaultDivisor : _divisor.Value;
            return v > 0f ? v : DefaultDivisor;
        }

        public static void Patch(Harmony harmony)
        {
            // If the switch is off here, no hook exists; turning it on later changes nothing
            // unless Patch runs again.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "激光迸射冷却：按配置保持原版。");
                return;
            }
            if (ControllerType == null)
            {
                Log(LogLevel.Error, "激光迸射冷却补丁失败：取不到 RoR2.FalseSonController 类型。");
                return;
            }
            MethodInfo target = AccessTools.Method(ControllerType, "Update");
            if (target == null)
            {
                Log(LogLevel.Error, "激光迸射冷却补丁失败：取不到 FalseSonController.Update。");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserBurstGrowthCooldown), nameof(UpdatePostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSonController.Update <- LaserBurstGrowthCooldown.UpdatePostfix"
                + "（激光迸射冷却 = " + BaseCooldown().ToString("0.##") + "×("
                + Divisor().ToString("0.##") + "/(" + Divisor().ToString("0.##") + "+成长))）");
        }

        // 在原版 Update 之后重写月之刺的冷却。
        private static void UpdatePostfix(object __instance)
        {
            // Rechecked on every call, so turning the switch off stops further writes but leaves
            // the last override on the skill.
            if (!IsEnabled || __instance == null) return;
            try
            {
                // A missing characterBody field gives a null body and an early return.
                var body = CharacterBodyField == null ? null : CharacterBodyField.GetValue(__instance) as CharacterBody;
                if (body == null || body.skillLocator == null) return;
                var special = body.skillLocator.special;
                // Ordinal comparison of the name token leaves any other special skill untouched.
                if (special == null || special.skillDef == null
                    || !string.Equals(special.skillDef.skillNameToken, NameToken, StringComparison.Ordinal))
                    return;

                int growth = 0;
                // Convert.ToInt32 turns a null result into 0. If the property is missing, growth
                // stays 0 and the base cooldown applies.
                if (GrowthLevelProperty != null) growth = Convert.ToInt32(GrowthLevelProperty.GetValue(__instance, null));
                // With the defaults, growth 4 gives 8 × 8/12 ≈ 5.33 s and growth 24 gives 8 × 8/32
                // = 2 s.
                float cooldown = BaseCooldown() * (Divisor() / (Divisor() + growth));

                float? current = special.overriddenRechargeInterval;
                // The tolerance stops the override from being rewritten and recalculated on every
                // frame once it matches.
                if (current != null && Math.Abs(current.Value - cooldown) < 0.0001f)
                    return;

                special.overriddenRechargeInterval = cooldown;
                // Called after the override is set, so the skill's derived values pick up the new
                // interval.
                special.RecalculateValues();
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "激光迸射冷却已生效：成长 " + growth + " → " + cooldown.ToString("0.##") + " 秒（与月之刺返还无关）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "激光迸射冷却补丁异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }

        /// <summary>
        /// All three lookups happen once, by name, when the class initializes.
        /// </summary>
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        private static readonly FieldInfo CharacterBodyField = ControllerType != null ? AccessTools.Field(ControllerType, "characterBody") : null;
        private static readonly PropertyInfo GrowthLevelProperty = ControllerType == null ? null : AccessTools.Property(ControllerType, "growthLevel");
    }
}
