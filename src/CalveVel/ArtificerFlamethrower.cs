using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 技炮的「火焰喷射器」（Mage.Weapon.Flamethrower）几处单点改动：
    ///   • 持续时间：可配置（原版 3 秒）
    ///   • 攻击距离（射程）：原版 maxDistance × 倍率（默认 ×2）
    ///   • 每一跳必点燃
    /// </summary>
    public static class ArtificerFlamethrower
    {
        /// <summary>
        /// Label text that is never read inside this class.
        /// </summary>
        private const string SkillLabel = "火焰喷射器";

        private const float FallbackDuration = 3f;
        /// <summary>
        /// The ignite chance is a percentage, so 100 makes every tick ignite.
        /// </summary>
        private const float AlwaysProc = 100f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<bool> _keepTickDamage;
        private static ConfigEntry<float> _rangeMultiplier;
        private static ConfigEntry<bool> _igniteEveryTick;
        private static ConfigEntry<bool> _keepProcBudget;
        private static ConfigEntry<bool> _holdAim;

        private static ManualLogSource _log;
        private static bool _logged;

        private static bool _fieldsTried;
        private static FieldInfo _durationField;
        private static FieldInfo _tickDamageField;
        private static FieldInfo _tickFrequencyField;
        private static FieldInfo _totalDamageField;
        private static FieldInfo _entryDurationField;
        private static FieldInfo _procField;
        private static FieldInfo _maxDistanceField;
        private static FieldInfo _igniteField;
        private static PropertyInfo _characterBodyProperty;

        /// <summary>
        /// A value of -1 means "not read yet". Each base value is captured once, from the first
        /// Flamethrower that enters, and later writes are computed from it.
        /// </summary>
        private static float _baseDuration = -1f;
        private static float _baseMaxDistance = -1f;
        private static float _baseProcCoefficient = -1f;
        private static float _baseIgniteChance = -1f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                "Flamethrower",
                "Enabled",
                true,
                "是否启用「火焰喷射器」这几处改动（时长 / 射程 / 每一跳点燃）。false = 保持原版。");
            _duration = cfg.Bind(
                "Flamethrower",
                "Duration",
                FallbackDuration,
                "喷射持续多少秒（原版 3）。运行期读取，改完下一次开火就生效。\n" +
                "默认 3 秒 + 每一跳伤害不变 = 每秒伤害和原版一模一样。\n" +
                "想喷得更久就调大（比如 30），总伤害会跟着线性增长。");
            _keepTickDamage = cfg.Bind(
                "Flamethrower",
                "KeepTickDamage",
                true,
                "每一跳的伤害要不要保持原版不变。\n" +
                "true（默认）= 每一跳伤害跟原版 3 秒时一模一样（每秒伤害恒定），喷得越久总伤害越高。\n" +
                "false = 用原版那套「总伤害固定、按 tick 摊薄」：拉长时长只会让每一跳变轻，总伤害不变。");
            _rangeMultiplier = cfg.Bind(
                "Flamethrower",
                "RangeMultiplier",
                2f,
                "射程 = 原版 maxDistance（20 米）× 这个值。2 = 翻倍到 40 米。填 1 = 保持原版。");
            _igniteEveryTick = cfg.Bind(
                "Flamethrower",
                "IgniteEveryTick",
                true,
                "每一跳都附带点燃。\n" +
                "原版 ignitePercentChance = 50，也就是每一跳只有一半几率带 IgniteOnHit 标记；\n" +
                "true = 把这个概率设成 100，每一跳都点燃。false = 保持原版的 50%。");
            _keepProcBudget = cfg.Bind(
                "Flamethrower",
                "KeepProcBudget",
                true,
                "道具触发要不要保持原版的「总预算」。\n" +
                "true（默认）= 拉长时长时把 procCoefficientPerTick 按倍率摊薄，整个技能触发道具的总次数和原版 3 秒时一样。\n" +
                "false = 每一跳的触发系数不变，喷得越久触发次数越多。\n" +
                "（Duration 保持 3 秒时这一项不起作用，触发系数就是原版的 1.0。）");
            _holdAim = cfg.Bind(
                "Flamethrower",
                "HoldAim",
                true,
                "把瞄准锁定拉长到和喷射一样的时间。\n" +
                "原版 OnEnter 里 SetAimTimer 用的是还没赋值的 flamethrowerDuration（等于只锁 1 秒左右），喷久了会提前解锁、转不动视角。true = 按实际时长重设一次。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                // An empty string lets callers append the summary unconditionally.
                return "";
            }

            var text = " [火焰喷射器:" + Duration().ToString("0.#") + "秒";
            var range = RangeMultiplier();
            // The range is only shown when it actually changes. A multiplier of 0 or less, or one
            // about equal to 1, leaves the vanilla range.
            if (range > 0f && Mathf.Abs(range - 1f) >= 0.0001f)
            {
                text += " · 射程×" + range.ToString("0.##");
            }

            if (IgniteEveryTick())
            {
                text += " · 每一跳点燃";
            }

            if (KeepTickDamage())
            {
                text += " · 每秒伤害不变";
            }

            return text + "]";
        }

        public static void Patch(Harmony harmony)
        {
            // Enabled is read only here for patching, so turning it on later needs a restart.
            // Turning it off later is still honoured by the check in OnEnterPostfix.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "火焰喷射器：按配置保持原版，不挂任何补丁。");
                return;
            }

            var onEnter = AccessTools.Method(typeof(EntityStates.Mage.Weapon.Flamethrower), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "火焰喷射器：取不到 Flamethrower.OnEnter，改动不会生效。");
                return;
            }

            try
            {
                harmony.Patch(
                    onEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerFlamethrower), "OnEnterPostfix")));
                Log(LogLevel.Info, "补丁已挂载：Flamethrower.OnEnter -> OnEnterPostfix（火焰喷射器 · 时长 / 射程 / 点燃）");
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Error, "火焰喷射器补丁失败（改动不会生效）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        public static void OnEnterPostfix(EntityStates.Mage.Weapon.Flamethrower __instance)
        {
            try
            {
                // Any failure below is caught and logged, so the skill state still runs
                // unmodified.
                if (!IsEnabled || __instance == null || !PrepareFields())
                {
                    return;
                }

                // This is read after OnEnter has set it, so it is the vanilla duration for this
                // cast.
                var current = Float(_durationField, __instance);
                if (_baseDuration <= 0f)
                {
                    _baseDuration = current > 0f ? current : FallbackDuration;
                }

                var duration = Duration();
                // The tolerance keeps float noise from counting as a change. A Duration of 0 or
                // less keeps the vanilla time.
                var changedDuration = duration > 0f && Mathf.Abs(current - duration) >= 0.0001f;
                if (changedDuration)
                {
                    _durationField.SetValue(__instance, duration);

                    // KeepTickDamage 时按原版时长算跳数，每一跳伤害与原版相同；否则总伤害按新时长的跳数摊薄
                    var frequency = Float(_tickFrequencyField, __instance);
                    var total = Float(_totalDamageField, __instance);
                    // Example with vanilla 3 s and new 30 s: KeepTickDamage takes ticks = ceil(3 ×
                    // frequency), so each tick matches vanilla and ten times as many fire.
                    // Otherwise ticks = ceil(30 × frequency), and the same total is split about
                    // ten ways.
                    var ticks = Mathf.CeilToInt((KeepTickDamage() ? current : duration) * frequency);
                    // This guard avoids dividing by zero when tickFrequency reads as 0 or the
                    // field is missing.
                    if (ticks > 0)
                    {
                        _tickDamageField.SetValue(__instance, total / ticks);
                    }
                }

                if (_procField != null)
                {
                    if (_baseProcCoefficient < 0f)
                    {
                        // This is a static field shared by every instance. It is cached before the
                        // first write, so later casts scale the original and not an already scaled
                        // value.
                        _baseProcCoefficient = Float(_procField, null);
                    }

                    // 原版时长 / 新时长，用来摊薄每一跳的触发系数，让技能总触发预算不变
                    var durationRatio = changedDuration && duration > 0f ? current / duration : 1f;
                    _procField.SetValue(null, KeepProcBudget() ? _baseProcCoefficient * durationRatio : _baseProcCoefficient);
                }

                ApplyRange(__instance);
                ApplyIgnite();

                if (HoldAim() && _characterBodyProperty != null)
                {
                    var body = _characterBodyProperty.GetValue(__instance, null) as CharacterBody;
                    if (body != null)
                    {
                        // The lock covers the entry delay plus the firing time, with a 1 s margin.
                        body.SetAimTimer(Float(_entryDurationField, __instance) + (changedDuration ? duration : current) + 1f);
                    }
                }

                if (!_logged)
                {
                    _logged = true;
                    Log(
                        LogLevel.Info,
                        "火焰喷射器：时长 " + current.ToString("0.##") +
                        " 秒 → " + (changedDuration ? duration : current).ToString("0.##") +
                        " 秒，每一跳伤害系数 " + Float(_tickDamageField, __instance).ToString("0.####") +
                        "，射程 " + Float(_maxDistanceField, __instance).ToString("0.#") +
                        " 米，点燃概率 " + Float(_igniteField, null).ToString("0.#") +
                        "%，每一跳触发系数 " + Float(_procField, null).ToString("0.####"));
                }
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Warning, "火焰喷射器：改动时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void ApplyRange(EntityStates.Mage.Weapon.Flamethrower instance)
        {
            if (_maxDistanceField == null)
            {
                return;
            }

            if (_baseMaxDistance < 0f)
            {
                _baseMaxDistance = Float(_maxDistanceField, instance);
            }

            var multiplier = RangeMultiplier();
            // Out-of-range or neutral multipliers return without writing, so the instance keeps
            // the range it entered with. Example from the config text: 20 m × 2 = 40 m.
            if (multiplier <= 0f || Mathf.Abs(multiplier - 1f) < 0.0001f)
            {
                return;
            }

            // 以第一次读到的原版射程为基准再乘倍率，反复开火也不会越乘越远
            _maxDistanceField.SetValue(instance, _baseMaxDistance * multiplier);
        }

        private static void ApplyIgnite()
        {
            if (_igniteField == null)
            {
                return;
            }

            if (_baseIgniteChance < 0f)
            {
                // This is captured before the first write, so turning IgniteEveryTick off at
                // runtime restores the original chance.
                _baseIgniteChance = Float(_igniteField, null);
            }

            // This is written on every cast because the field is static and shared.
            _igniteField.SetValue(null, IgniteEveryTick() ? AlwaysProc : _baseIgniteChance);
        }

        private static bool PrepareFields()
        {
            if (_fieldsTried)
            {
                // Later calls report only the two required fields. Optional fields may be null and
                // are checked where they are used.
                return _durationField != null && _tickDamageField != null;
            }

            // Lookup runs once. A failed lookup is not retried until restart.
            _fieldsTried = true;

            var t = typeof(EntityStates.Mage.Weapon.Flamethrower);
            _durationField = AccessTools.Field(t, "flamethrowerDuration");
            _tickDamageField = AccessTools.Field(t, "tickDamageCoefficient");
            _tickFrequencyField = AccessTools.Field(t, "tickFrequency");
            _totalDamageField = AccessTools.Field(t, "totalDamageCoefficient");
            _entryDurationField = AccessTools.Field(t, "entryDuration");
            _procField = AccessTools.Field(t, "procCoefficientPerTick");
            _maxDistanceField = AccessTools.Field(t, "maxDistance");
            _igniteField = AccessTools.Field(t, "ignitePercentChance");
            _characterBodyProperty = AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");

            if (_durationField == null || _tickDamageField == null)
            {
                Log(
                    LogLevel.Error,
                    "火焰喷射器：反射取不到 flamethrowerDuration / tickDamageCoefficient，改动不会生效。");
                return false;
            }

            if (_maxDistanceField == null)
            {
                Log(LogLevel.Warning, "火焰喷射器：反射取不到 maxDistance，射程不会改。");
            }

            if (_igniteField == null)
            {
                Log(LogLevel.Warning, "火焰喷射器：反射取不到 ignitePercentChance，点燃不会改。");
            }

            return true;
        }

        private static float Float(FieldInfo field, object target)
        {
            // A missing field or a non-float value reads as 0. Callers treat 0 as "unknown"
            // through their > 0 and ticks > 0 checks.
            if (field == null)
            {
                return 0f;
            }

            var value = field.GetValue(target);
            return value is float ? (float)value : 0f;
        }

        private static bool IsEnabled
        {
            // Before Init has bound the config, every switch reads as on and the numbers use their
            // bound defaults.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Duration()
        {
            return _duration == null ? FallbackDuration : _duration.Value;
        }

        private static bool KeepTickDamage()
        {
            return _keepTickDamage == null || _keepTickDamage.Value;
        }

        private static float RangeMultiplier()
        {
            return _rangeMultiplier == null ? 2f : _rangeMultiplier.Value;
        }

        private static bool IgniteEveryTick()
        {
            return _igniteEveryTick == null || _igniteEveryTick.Value;
        }

        private static bool KeepProcBudget()
        {
            return _keepProcBudget == null || _keepProcBudget.Value;
        }

        private static bool HoldAim()
        {
            return _holdAim == null || _holdAim.Value;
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
