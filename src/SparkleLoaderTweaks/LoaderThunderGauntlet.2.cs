/*
 * Scales the static self-knockback of the Loader's alternate utility punch by a configured
 * multiplier, writing the field through reflection on any Tick that finds it off target. The class
 * remembers the value it last wrote, so any value it did not write is adopted as the new base. The
 * multiplier is applied to that base, not to its own earlier result. Turning the option off writes
 * the base back, but only if the field still holds the last write.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工替代 Shift「雷电铁手套」（SwingZapFist.selfKnockback）：
    /// 命中敌人后原版会把自己反向弹开一段。这个开关把那次反向击退力度按倍率收小，
    /// 填 0 就是彻底不弹自己；填 1 保持原版。
    ///
    /// 实现：Tick()（Main.Update() 里逐帧调用）把静态字段 SwingZapFist.selfKnockback 改成 `原版值 × 倍率`。
    /// </summary>
    internal static class LoaderThunderGauntlet
    {
        /// <summary>
        /// Null if the field cannot be found; Tick then logs one error and changes nothing.
        /// </summary>
        private static readonly FieldInfo _knockbackField = AccessTools.Field(typeof(EntityStates.Loader.SwingZapFist), "selfKnockback");

        private const float VanillaKnockback = 7000f;   // 还没读到游戏当前值时，Summary 用它显示

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static float _base = -1f;               // 记录原版值，倍率乘它而不是乘已被改过的值
        /// <summary>
        /// float.MinValue never matches a real read, so the first value read is always taken as the
        /// base.
        /// </summary>
        private static float _lastWritten = float.MinValue;
        private static bool _baseLogged = false;
        private static bool _appliedLogged = false;
        private static bool _failedLogged = false;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("辅助技能.雷电铁手套", "NoSelfKnockback", true,
                "替代 Shift「雷电铁手套」命中敌人后是否不再把自己弹开（原版会反向把自己推开）。");
            _multiplier = config.Bind("辅助技能.雷电铁手套", "SelfKnockbackMultiplier", 0f,
                "自身击退力度倍率：0 = 完全不弹开；1 = 原版（7000）；0.5 = 只有原版一半。 NoSelfKnockback 为 false 时这项不生效。");
        }

        internal static string Summary()
        {
            if (!Enabled) return " [雷电铁手套:自身击退原样]";
            float b = _base > 0f ? _base : VanillaKnockback;
            float after = b * Multiplier();
            return " [雷电铁手套:自身击退 " + b.ToString("0") + " → " + after.ToString("0") + "]";
        }

        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// A missing entry gives 0, and negative values are clamped to 0.
        /// </summary>
        private static float Multiplier() { return _multiplier == null ? 0f : Math.Max(0f, _multiplier.Value); }

        internal static void Tick()
        {
            // Switching this off puts the cached base back if the field still holds our last write.
            if (!Enabled)
            {
                // This branch runs outside the try. It leaves the field alone if something else
                // has changed it since the last write.
                if (_knockbackField != null && _base > 0f
                    && Math.Abs((float)_knockbackField.GetValue(null) - _lastWritten) <= 0.001f)
                { _knockbackField.SetValue(null, _base); _lastWritten = _base; }
                return;
            }
            try
            {
                if (_knockbackField == null)
                {
                    if (!_failedLogged) { _failedLogged = true; Log(LogLevel.Error, "雷电铁手套：取不到 SwingZapFist.selfKnockback 字段，改动不生效。"); }
                    return;
                }

                float cur = (float)_knockbackField.GetValue(null);
                // A value of 0 or less stops here unless it is our own last write.
                if (cur <= 0f && !(_base > 0f && Math.Abs(cur - _lastWritten) <= 0.001f)) return;

                // 当前值不是自己上次写入的：记下来当作「原版值」（之后倍率都乘这个，而不是乘当前已被改过的值）。
                if (Math.Abs(cur - _lastWritten) > 0.001f)
                {
                    _base = cur;
                    if (!_baseLogged)
                    {
                        _baseLogged = true;
                        Log(LogLevel.Info, "雷电铁手套原版自身击退力 = " + cur.ToString("0.##") + "（原版 7000；若不是说明游戏改过数值，倍率仍按百分比生效）。");
                    }
                }

                float desired = _base * Multiplier();
                if (Math.Abs(cur - desired) <= 0.001f) return;   // 已经是目标值，别每帧写一遍
                _knockbackField.SetValue(null, desired);
                _lastWritten = desired;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "雷电铁手套自身击退已改为 " + _base.ToString("0.##") + " → " + desired.ToString("0.##") + "（命中后不再把自己弹开；SwingZapFist.selfKnockback）。");
                }
            }
            catch (Exception e)
            {
                // This shares _failedLogged with the missing-field error, so only the first of
                // either is logged.
                if (!_failedLogged) { _failedLogged = true; Log(LogLevel.Warning, "雷电铁手套：改 selfKnockback 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message); }
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
