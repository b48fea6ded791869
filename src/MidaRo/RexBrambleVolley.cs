/*
 * Multiplies the damage of Bramble Volley by a configured factor each time its state starts. A
 * Harmony prefix on FirePlantSonicBoom.OnEnter remembers the first damageCoefficient it sees. It
 * then writes that base times the multiplier into the instance, so repeated casts do not compound.
 * Patch resolves the type, field and method only when the feature is on, and sets _patched, which
 * Summary reports. The multiplier is read on every cast.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MidaRo
{
    /// <summary>
    /// 「树莓齐射」（Bramble Volley，TREEBOT_UTILITY_ALT1，状态 EntityStates.Treebot.Weapon.FirePlantSonicBoom）伤害倍率。
    ///
    /// 前缀挂在 FirePlantSonicBoom.OnEnter 上：把状态的 damageCoefficient 改成「原版值 × DamageMultiplier」。
    /// 原版值只记一次，之后始终以它为基准，不会越乘越大。
    /// 自身水平反冲由 RexSonicBoomKnockback 负责，这里不动。
    ///
    /// 配置（[BrambleVolley] 段）：
    ///   Enabled            true/false，关掉 = 完全保持原版
    ///   DamageMultiplier   伤害倍率，1 = 原版
    /// </summary>
    public static class RexBrambleVolley
    {
        private const string StateTypeName = "EntityStates.Treebot.Weapon.FirePlantSonicBoom";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damageMultiplier;
        private static ManualLogSource _log;

        private static Type _stateType;
        private static FieldInfo _damageField;
        // 原版伤害系数，只记一次
        private static float _originalDamage = float.NaN;
        private static bool _patched;
        private static bool _appliedLogged;

        private static bool IsEnabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Falls back to 1.5 before Init binds the entry, the same as the bound default.
        /// </summary>
        private static float DamageMultiplier => _damageMultiplier != null ? _damageMultiplier.Value : 1.5f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "BrambleVolley", "Enabled", true,
                "是否调整「树莓齐射」(Bramble Volley) 的伤害。false = 完全保持原版。");
            _damageMultiplier = cfg.Bind(
                "BrambleVolley", "DamageMultiplier", 1.5f,
                "「树莓齐射」的伤害倍率（相对原版）。1 = 原版；1.5 = +50%（默认）。\n" +
                "填 0 或负数 = 沿用原版。这个值运行期读取。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [树莓齐射:原版未改动]";
            return _patched
                ? $" [树莓齐射:伤害 ×{DamageMultiplier:0.##}]"
                : " [树莓齐射:补丁未挂载]";
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "树莓齐射：按配置保持原版，不挂补丁。");
                return;
            }

            _stateType = AccessTools.TypeByName(StateTypeName);
            _damageField = _stateType != null ? AccessTools.Field(_stateType, "damageCoefficient") : null;
            MethodInfo onEnter = _stateType != null ? AccessTools.Method(_stateType, "OnEnter") : null;
            // The prefix needs both the field and the method; without either, nothing is installed
            // and _patched stays false.
            if (_damageField == null || onEnter == null)
            {
                Log(LogLevel.Error, "树莓齐射补丁失败：取不到 " + StateTypeName + " 的 damageCoefficient / OnEnter。");
                return;
            }

            try
            {
                harmony.Patch(onEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(RexBrambleVolley), nameof(OnEnterPrefix))));
                _patched = true;
                Log(LogLevel.Info, "补丁已挂载：" + StateTypeName + ".OnEnter <- OnEnterPrefix()（伤害 ×" + DamageMultiplier.ToString("0.##") + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "树莓齐射补丁异常：" + e.Message);
            }
        }

        // OnEnter 之前：按记下的原版伤害系数乘倍率写回；只改「树莓齐射」本身，不碰同基类的「指令：驱逐」。
        public static void OnEnterPrefix(object __instance)
        {
            // Exact type comparison, so subclasses and the base type are ignored; before Patch
            // sets _stateType nothing matches.
            if (!IsEnabled || __instance == null || __instance.GetType() != _stateType) return;
            try
            {
                float multiplier = DamageMultiplier;
                if (multiplier <= 0f) return; // 填 0 或负数 = 沿用原版

                // Captured from the first matching instance and reused from then on; a config
                // change alters only the multiplier, never the base.
                if (float.IsNaN(_originalDamage)) _originalDamage = Convert.ToSingle(_damageField.GetValue(__instance));
                // Example: base 4 with multiplier 1.5 writes 6, and the next cast again writes 4 ×
                // 1.5 = 6, not 9.
                _damageField.SetValue(__instance, _originalDamage * multiplier);
                // Only the first successful rewrite is logged.
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "树莓齐射已生效：伤害系数 " + _originalDamage.ToString("0.##") + " → "
                        + (_originalDamage * multiplier).ToString("0.##") + "（×" + multiplier.ToString("0.##") + "）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "树莓齐射 伤害改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            _log?.Log(level, message);
        }
    }
}
