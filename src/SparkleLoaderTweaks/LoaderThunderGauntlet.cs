/*
 * Scales the static SwingZapFist.selfKnockback field by a config multiplier, polled every frame
 * from Tick rather than patched. The first value read, or any value that differs from the last one
 * this class wrote, is cached as the base. The field is then set to base × multiplier, and that
 * write is kept in _lastWritten to tell this class's writes from outside ones. When the option is
 * turned off, the base is written back if the field still holds the last write.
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
    /// Shift「雷电铁手套」命中敌人后，装卸工会被反向弹开（像一次击退）。
    ///
    /// 击退力来自静态字段 EntityStates.Loader.SwingZapFist.selfKnockback（原版 7000）。
    ///
    /// 这里做法：不改 SwingZapFist 的代码，而是每帧检查这个静态字段，
    /// 把它重写成「原值 × 倍率」（原值在第一次读到、或被外部改回时缓存）。
    /// 倍率 = 0 即完全不弹开自己；倍率 = 1 即原版；0.5 即只有原版的一半。
    /// </summary>
    internal static class LoaderThunderGauntlet
    {
        // 原版自身击退力
        private const float VanillaKnockback = 7000f;

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;

        /// <summary>
        /// Resolved once when the class is initialised; a null here is reported once by Tick and no
        /// change is made.
        /// </summary>
        private static readonly FieldInfo _knockbackField =
            AccessTools.Field(typeof(SwingZapFist), "selfKnockback");

        /// <summary>
        /// -1 means no base is cached yet; Summary shows 7000 until one is read.
        /// </summary>
        private static float _base = -1f;   // 从字段里读到的自身击退力
        /// <summary>
        /// float.MinValue cannot match a real knockback, so the first read is treated as an outside
        /// value and becomes the base.
        /// </summary>
        private static float _lastWritten = float.MinValue;
        private static bool _baseLogged;
        private static bool _appliedLogged;
        private static bool _failedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind("辅助技能.雷电铁手套", "NoSelfKnockback", true,
                "替代 Shift「雷电铁手套」命中敌人后是否不再把自己弹开（原版会反向把自己推开）。");
            _multiplier = config.Bind("辅助技能.雷电铁手套", "SelfKnockbackMultiplier", 0f,
                "自身击退力度倍率：0 = 完全不弹开；1 = 原版（7000）；0.5 = 只有原版一半。 "
                + "NoSelfKnockback 为 false 时这项不生效。");
        }

        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [雷电铁手套:自身击退原样]";
            }
            float baseValue = _base > 0f ? _base : VanillaKnockback;
            float target = baseValue * Multiplier();
            return " [雷电铁手套:自身击退 " + baseValue.ToString("0") + " → " + target.ToString("0") + "]";
        }

        private static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Multiplier()
        {
            // Negative multipliers clamp to 0; an unbound config gives 0, meaning no self
            // knockback.
            return _multiplier == null ? 0f : Math.Max(0f, _multiplier.Value);
        }

        internal static void Tick()
        {
            // Turning this off at runtime stops further writes and puts the cached base back
            // if the field still holds our last write.
            if (!Enabled)
            {
                // Restores only when the field still matches our last write within 0.001, so a
                // value set from outside is left alone.
                if (_knockbackField != null && _base > 0f
                    && Math.Abs((float)_knockbackField.GetValue(null) - _lastWritten) <= 0.001f)
                {
                    _knockbackField.SetValue(null, _base);
                    _lastWritten = _base;
                }
                return;
            }

            try
            {
                if (_knockbackField == null)
                {
                    if (!_failedLogged)
                    {
                        _failedLogged = true;
                        Log(LogLevel.Error, "雷电铁手套：取不到 SwingZapFist.selfKnockback 字段，改动不生效。");
                    }
                    return;
                }

                float current = (float)_knockbackField.GetValue(null);
                // A value of 0 or less stops here unless it is our own last write.
                if (current <= 0f && !(_base > 0f && Math.Abs(current - _lastWritten) <= 0.001f))
                {
                    return;
                }

                // Example: field 7000 with _lastWritten at MinValue caches base 7000, and
                // multiplier 0.5 writes 3500. Next frame the field reads 3500, equal to
                // _lastWritten, so the base stays 7000 and no write happens.
                if (Math.Abs(current - _lastWritten) > 0.001f)
                {
                    // 字段不是我们写的值：当作新的原值缓存下来
                    _base = current;
                    if (!_baseLogged)
                    {
                        _baseLogged = true;
                        Log(LogLevel.Info, "雷电铁手套原版自身击退力 = " + current.ToString("0.##")
                            + "（原版 7000；若不是说明游戏改过数值，倍率仍按百分比生效）。");
                    }
                }

                float target = _base * Multiplier();
                // Skips the write when already at target, so the steady state costs one read per
                // frame.
                if (Math.Abs(current - target) <= 0.001f)
                {
                    return;
                }

                _knockbackField.SetValue(null, target);
                _lastWritten = target;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "雷电铁手套自身击退已改为 " + _base.ToString("0.##") + " → " + target.ToString("0.##")
                        + "（命中后不再把自己弹开；SwingZapFist.selfKnockback）。");
                }
            }
            catch (Exception e)
            {
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "雷电铁手套：改 selfKnockback 时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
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
