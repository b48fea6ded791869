/*
 * Raises the tazer's per-shot damage through a Harmony prefix on FireTazer.Fire that rewrites the
 * static FireTazer.damageCoefficient before each shot. The first prefix call captures the game's
 * own value into _base. Every call then writes _base times DamagePercent/100, so repeated shots
 * never stack the multiplier. Patch attaches nothing when the feature is off at that time or when
 * the field or method cannot be found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Captain.Weapon;
using HarmonyLib;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// 提高 M2「能量电镖」每发的伤害。
    /// 在 <c>FireTazer.Fire()</c> 的 Prefix 里，把静态字段 <c>FireTazer.damageCoefficient</c>
    /// 设成「首次读到的原版值 × 配置倍率」。
    /// </summary>
    internal static class CaptainTazerDamage
    {
        /// <summary>原版的「每发伤害系数」，用于尚未读到原版值时的摘要显示。</summary>
        private const float VanillaCoefficient = 1f;

        // =================================================================

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damagePercent;

        /// <summary>
        /// A negative value means the original has not been read yet; FirePrefix replaces it on its
        /// first run.
        /// </summary>
        private static float _base = -1f;       // 首次 Prefix 读取的原版值
        private static bool _appliedLogged;
        private static int _appliedCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            // On by default, and IsEnabled also treats a missing entry as on.
            _enabled = config.Bind(
                "Secondary.能量电镖", "DamageEnabled", true,
                "是否把 M2「能量电镖」的伤害从每发 100% 提升到 280%。");
            _damagePercent = config.Bind(
                "Secondary.能量电镖", "DamagePercent", 280f,
                "每发电镖的伤害百分比。280 = 每发 280% 伤害；100 = 原版。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return " [M2伤害:原版100%]";
            // Until the first shot reveals the real value, the summary assumes 1, which is 100%.
            float baseNow = _base > 0f ? _base : VanillaCoefficient;
            return " [M2伤害:" + (baseNow * 100f).ToString("0") + "% → " + DamagePercent().ToString("0") + "%]";
        }

        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        private static float DamagePercent() { return _damagePercent == null ? 280f : _damagePercent.Value; }

        /// <summary>目标百分比 / 100 的倍率，负数按 0 处理。</summary>
        private static float Multiplier()
        {
            // Examples: 280 gives 2.8, 100 gives 1, and -50 gives 0.
            return Math.Max(0f, DamagePercent()) / 100f;
        }

        // =================================================================
        //  挂载
        // =================================================================

        private static readonly FieldInfo _damageField =
            AccessTools.Field(typeof(FireTazer), "damageCoefficient");

        internal static void Patch(Harmony harmony)
        {
            // Checked once here: when the feature is off at patch time, no prefix exists.
            // FirePrefix also checks it on every shot.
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

            MethodInfo fireMethod = AccessTools.Method(typeof(FireTazer), "Fire");
            if (fireMethod == null)
            {
                Log(LogLevel.Error, "M2 伤害补丁失败：取不到 EntityStates.Captain.Weapon.FireTazer.Fire。");
                return;
            }

            harmony.Patch(fireMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CaptainTazerDamage), "FirePrefix")));
            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.Captain.Weapon.FireTazer.Fire <- CaptainTazerDamage.FirePrefix（每发伤害 → " + DamagePercent().ToString("0") + "%）");
        }

        // =================================================================
        //  Prefix：首次读原版值 → 写入原版值 × 倍率
        // =================================================================

        /// <summary>
        /// 第一次调用时记下原版伤害系数，之后每次开火前都把字段设成原版值 × 倍率。
        /// </summary>
        public static void FirePrefix()
        {
            try
            {
                if (!IsEnabled || _damageField == null) return;

                // Read only once: the field is overwritten below, so reading it on each shot would
                // compound, for example 1 → 2.8 → 7.84 over two shots.
                if (_base < 0f)
                {
                    _base = (float)_damageField.GetValue(null);
                    Log(LogLevel.Info,
                        "M2「能量电镖」原版伤害系数 = " + _base.ToString("0.###") +
                        "（原版 1 = 100%；若不是 1 说明游戏改过数值，百分比仍按百分比生效）。");
                }

                // With an original of 1 and 280%, target is 2.8. Because it is rebuilt from _base
                // each time, a changed DamagePercent applies from the next shot on.
                float target = _base * Multiplier();
                _damageField.SetValue(null, target);

                _appliedCount++;
                // Logs the first application and then every sixtieth one.
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info,
                        "M2「能量电镖」伤害已生效：" + (_base * 100f).ToString("0") + "% → " + (target * 100f).ToString("0") + "% 每发。");
                }
                else if ((_appliedCount % 60) == 0)
                {
                    Log(LogLevel.Info,
                        "M2「能量电镖」伤害已应用 " + _appliedCount + " 次，当前每发 " + (target * 100f).ToString("0") + "%。");
                }

            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "M2 伤害：改写伤害系数时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---- 日志门面（交由主类设好的 _log；未设时静默）----
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
