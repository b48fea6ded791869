using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Captain.Weapon;
using HarmonyLib;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// 「能量电镖」（M2）每发伤害 100% → 配置里的百分比。
    /// 在 <c>FireTazer.Fire</c> 前改写静态字段 <c>FireTazer.damageCoefficient</c>。
    /// </summary>
    internal static class CaptainTazerDamage
    {
        /// <summary>游戏里 <c>FireTazer.damageCoefficient</c> 的初值，尚未读到原版值时用作兜底。</summary>
        private const float VanillaCoefficient = 1f;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damagePercent;
        /// <summary>
        /// damageCoefficient is static, so the value written here applies to every FireTazer shot
        /// from then on.
        /// </summary>
        private static readonly FieldInfo _damageField = AccessTools.Field(typeof(FireTazer), "damageCoefficient");
        /// <summary>原版值的本地缓存，只在第一次读到系数时取一次。负数 = 尚未取过。</summary>
        private static float _base = -1f;

        // 第一次生效出一行日志，之后每 60 次出一行。
        private static bool _appliedLogged;
        private static int _appliedCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "Secondary.能量电镖",
                "DamageEnabled",
                true,
                "是否把 M2「能量电镖」的伤害从每发 100% 提升到 280%。");
            _damagePercent = config.Bind(
                "Secondary.能量电镖",
                "DamagePercent",
                280f,
                "每发电镖的伤害百分比。280 = 每发 280% 伤害；100 = 原版。");
        }

        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return " [M2伤害:原版100%]";
            }

            // Until the first shot reads the original value, the summary shows the 1 = 100%
            // fallback.
            float original = _base > 0f ? _base : VanillaCoefficient;
            return " [M2伤害:" + (original * 100f).ToString("0") + "% → " + DamagePercent().ToString("0") + "%]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float DamagePercent()
        {
            return _damagePercent == null ? 280f : _damagePercent.Value;
        }

        private static float Multiplier()
        {
            // Negative percentages become 0; 280 gives 2.8.
            return Math.Max(0f, DamagePercent()) / 100f;
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "M2 伤害：按配置保持原版，不挂补丁。");
                return;
            }

            if (_damageField == null)
            {
                Log(LogLevel.Error, "M2 伤害补丁失败：取不到 FireTazer.damageCoefficient，伤害不会变。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(FireTazer), "Fire");
            if (target == null)
            {
                Log(LogLevel.Error, "M2 伤害补丁失败：取不到 EntityStates.Captain.Weapon.FireTazer.Fire。");
                return;
            }

            harmony.Patch(
                target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainTazerDamage), "FirePrefix")));
            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.Captain.Weapon.FireTazer.Fire <- CaptainTazerDamage.FirePrefix（每发伤害 → "
                + DamagePercent().ToString("0") + "%）");
        }

        /// <summary>
        /// 在 <c>Fire()</c> 生成电镖前，把按百分比换算后的系数写进 <c>FireTazer.damageCoefficient</c>。
        /// </summary>
        public static void FirePrefix()
        {
            try
            {
                // Turning the setting off at runtime skips this prefix, but the last coefficient
                // written stays in the static field.
                if (!IsEnabled || _damageField == null)
                {
                    return;
                }

                // The original is read before the first write and never again. Reading it again
                // would pick up the already scaled value and compound it (1 → 2.8 → 7.84).
                if (_base < 0f)
                {
                    _base = (float)_damageField.GetValue(null);
                    Log(LogLevel.Info, "M2「能量电镖」原版伤害系数 = " + _base.ToString("0.###")
                        + "（原版 1 = 100%；若不是 1 说明游戏改过数值，百分比仍按百分比生效）。");
                }

                // Always scaled from the cached original, so repeated shots write the same value:
                // 1 × 2.8 = 2.8 every time.
                float coefficient = _base * Multiplier();
                _damageField.SetValue(null, coefficient);
                _appliedCount++;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "M2「能量电镖」伤害已生效：" + (_base * 100f).ToString("0") + "% → "
                        + (coefficient * 100f).ToString("0") + "% 每发。");
                }
                else if (_appliedCount % 60 == 0)
                {
                    Log(LogLevel.Info, "M2「能量电镖」伤害已应用 " + _appliedCount + " 次，当前每发 "
                        + (coefficient * 100f).ToString("0") + "%。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "M2 伤害：改写伤害系数时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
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
