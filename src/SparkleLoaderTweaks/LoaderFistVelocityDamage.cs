/*
 * Scales the static velocityDamageCoefficient on BaseSwingChargedFist by a configured multiplier;
 * LoaderModule.Tick polls this every frame. Tick tells the game's value apart from its own by
 * comparing the field with _lastWritten. Any other value becomes the new _base, and the field is
 * set to _base times the multiplier only when it differs. When disabled, Tick puts _base back only
 * if the field still holds this class's last write. Summary shows the 0.3 constant until a base
 * has been read.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Loader;
using HarmonyLib;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工两个 Shift 出拳技能（充能铁手套 / 雷电铁手套）共享的「速度伤害加成」
    /// BaseSwingChargedFist.velocityDamageCoefficient（静态字段）按配置倍率放大。
    ///
    /// 机制：BepInEx 配置 Multiplier（默认 1 = 原版，2 = 两倍）。
    /// 由 LoaderModule.Tick() 每帧调用：读当前值，不是本模组上次写入的值就当作原版基准，
    /// 乘以倍率写回；只在数值真的变化时才写。反射失败或异常只打一条日志，不影响游戏。
    /// </summary>
    internal static class LoaderFistVelocityDamage
    {
        // 原版系数；基准还没读到时 Summary 用它显示。
        private const float VanillaCoefficient = 0.3f;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;

        // BaseSwingChargedFist.velocityDamageCoefficient 静态字段句柄。
        private static readonly FieldInfo _coefficientField =
            AccessTools.Field(typeof(BaseSwingChargedFist), "velocityDamageCoefficient");

        private static float _base = -1f;                   // 读到的原版值（未初始化用负数哨兵）
        private static float _lastWritten = float.MinValue; // 本模组上次写入的值（用来区分原版值和自己写的值）

        private static bool _baseLogged;
        private static bool _appliedLogged;
        private static bool _failedLogged;

        /// <summary>配置入口（LoaderModule.Init 调用一次）。</summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "辅助技能.铁手套速度伤害", "Enabled", true,
                "是否把两个 Shift 技能（充能铁手套 / 雷电铁手套）受速度增益的伤害加成翻倍。");
            _multiplier = config.Bind(
                "辅助技能.铁手套速度伤害", "Multiplier", 1.0f,
                "速度伤害加成倍率：1 = 原版（0.3，默认也就是不改）；2 = 原版的两倍（0.3 → 0.6）；3 = 三倍。\n"
                + "若想加强伤害，优先改用雷电铁手套的出拳速度（见「辅助技能.铁手套出拳速度」），那会连冲刺距离一起提升。");
        }

        /// <summary>横幅一行摘要：显示当前改后的系数（原版→现值）。</summary>
        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [铁手套速度伤害:原版]";
            }
            // Example: base 0.3 with multiplier 2 shows "0.3 → 0.6"; a multiplier of 1 shows the
            // vanilla label.
            float b = _base > 0f ? _base : VanillaCoefficient;
            float m = Multiplier();
            if (Math.Abs(m - 1f) <= 0.0001f)
            {
                return " [铁手套速度伤害:原版 " + b.ToString("0.###") + "]";
            }
            float cur = b * m;
            return " [铁手套速度伤害:" + b.ToString("0.###") + " → " + cur.ToString("0.###") + "]";
        }

        private static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }
        /// <summary>
        /// A null entry gives 2. A configured -1 clamps to 0, which makes the written target 0.
        /// </summary>
        private static float Multiplier()
        {
            // Negative multipliers clamp to 0.
            return _multiplier == null ? 2f : Math.Max(0f, _multiplier.Value);
        }

        /// <summary>由 LoaderModule.Tick() 每帧调用。幂等。</summary>
        internal static void Tick()
        {
            // When disabled, the cached base is put back if the field still holds our last write.
            if (!Enabled)
            {
                // Restores only when a base was recorded and the field still equals the last
                // write, so a value set by anything else is left alone.
                if (_coefficientField != null && _base > 0f
                    && Math.Abs((float)_coefficientField.GetValue(null) - _lastWritten) <= 0.0001f)
                {
                    _coefficientField.SetValue(null, _base);
                    _lastWritten = _base;
                }
                return;
            }
            try
            {
                if (_coefficientField == null)
                {
                    if (!_failedLogged)
                    {
                        _failedLogged = true;
                        Log(LogLevel.Error, "铁手套速度伤害：取不到 BaseSwingChargedFist.velocityDamageCoefficient，改动不生效。");
                    }
                    return;
                }

                // The field holds a float, so the boxed value is unboxed directly.
                float cur = (float)_coefficientField.GetValue(null);

                // Example: with multiplier 0, this class wrote 0 last tick; the next read of 0
                // matches _lastWritten, so it passes and then returns as already on target.
                if (cur <= 0f && !(_base > 0f && Math.Abs(cur - _lastWritten) <= 0.0001f))
                {
                    // 读到 0 或负数时不写回（除非是本模组上次写入的）。
                    return;
                }
                // 当前值不是本模组上次写入的，就当作原版基准。
                if (Math.Abs(cur - _lastWritten) > 0.0001f)
                {
                    // Example: the first tick reads 0.3 against float.MinValue, so base becomes
                    // 0.3 and 0.6 is written; the next tick reads 0.6, which equals _lastWritten,
                    // so base stays 0.3 instead of compounding to 1.2.
                    _base = cur;
                    if (!_baseLogged)
                    {
                        _baseLogged = true;
                        Log(LogLevel.Info, "铁手套原版速度伤害系数 = " + cur.ToString("0.####") + "（原版 0.3；若不是说明游戏改过数值，倍率仍按比例生效）。");
                    }
                }

                // Recomputed from _base every frame, so a change to the multiplier lands on the
                // original base rather than the current value.
                float target = _base * Multiplier();

                if (Math.Abs(cur - target) <= 0.0001f)
                {
                    return;
                }
                // _lastWritten must be updated together with the write, or the next tick would
                // treat this target as a new game base.
                _coefficientField.SetValue(null, target);
                _lastWritten = target;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info,
                        "两个 Shift 的速度伤害系数已改为 " + _base.ToString("0.####") + " → "
                        + target.ToString("0.####")
                        + "（倍率 " + Multiplier().ToString("0.###") + "，充能铁手套 / 雷电铁手套都生效）。");
                }
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "铁手套速度伤害：改 velocityDamageCoefficient 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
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
