/*
 * A Harmony prefix on ThrowJavelin.FireProjectile writes 7 into the damageCoefficient field
 * inherited from GenericProjectileBaseState each time a javelin is fired, before the original
 * method reads it. The field is resolved in Patch, so until Patch succeeds the prefix does
 * nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;

namespace WelreVex
{
    /// <summary>
    /// 月刃标枪 R 技能（EntityStates.Acolyte.ThrowJavelin）：
    /// - 掷出伤害倍率：400% → 700%（仅掷出子弹伤害，不改冷却/持续）。
    /// 实现：补丁 ThrowJavelin.FireProjectile 前缀，把继承自 GenericProjectileBaseState 的
    /// damageCoefficient 设为 7。
    /// </summary>
    internal static class AcolyteJavelinDamage
    {
        /// <summary>
        /// Absolute value, not a multiplier: whatever the state held before firing is replaced.
        /// </summary>
        private const float TargetDamageCoefficient = 7f; // 400% → 700%

        private static ManualLogSource _log;
        private static bool _logged;
        /// <summary>
        /// Set in Patch and read in the prefix; it stays null if the field cannot be found.
        /// </summary>
        private static FieldInfo _damageCoefficientField;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [月刃标枪:掷出/爆炸伤害400%→700%]";
        }

        internal static void Patch(Harmony harmony)
        {
            Type throwType = AccessTools.TypeByName("EntityStates.Acolyte.ThrowJavelin");
            _damageCoefficientField = AccessTools.Field(typeof(GenericProjectileBaseState), "damageCoefficient");
            MethodInfo fire = throwType != null ? AccessTools.Method(throwType, "FireProjectile") : null;
            // Both the method and the field must resolve; otherwise nothing is patched.
            if (fire == null || _damageCoefficientField == null)
            {
                Log(LogLevel.Error, "月刃标枪倍率补丁失败：取不到 ThrowJavelin.FireProjectile / damageCoefficient。");
                return;
            }
            harmony.Patch(fire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteJavelinDamage), nameof(FireProjectilePrefix))));
            Log(LogLevel.Info, "补丁已挂载：ThrowJavelin.FireProjectile <- 掷出/爆炸伤害倍率 400%→700%。");
        }

        /// <summary>前缀：把标枪掷出的伤害倍率设为 700%。</summary>
        public static void FireProjectilePrefix(object __instance)
        {
            try
            {
                if (__instance == null || _damageCoefficientField == null) return;
                // The earlier value is read only for the first log line. A value that is not a
                // float would throw here and be caught below.
                float before = (float)_damageCoefficientField.GetValue(__instance);
                _damageCoefficientField.SetValue(__instance, TargetDamageCoefficient);
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "月刃标枪：掷出伤害倍率 " + before.ToString("0.##") + " → " + TargetDamageCoefficient.ToString("0.##") + "（700%，爆炸同步）。");
                }
            }
            catch (Exception e)
            {
                // Unlike the first-use message, every exception is logged.
                Log(LogLevel.Warning, "月刃标枪倍率调整异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
