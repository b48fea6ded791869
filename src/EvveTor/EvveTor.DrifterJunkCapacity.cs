/*
 * Lets the player set how much junk the Drifter can hold, replacing the fixed 12 with a config
 * value that defaults to 24. Init must run first: it binds the config entry and resolves the
 * MaxJunk field on JunkController by reflection. Patch then hooks a Harmony prefix onto
 * JunkController.OnInventoryChanged, which rewrites MaxJunk on each instance before the original
 * method runs. Enabled and Summary report whether the configured value differs from 12.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace EvveTor
{
    /// <summary>
    /// 垃圾上限可调（原版 12）。
    /// 这里在 <c>JunkController.OnInventoryChanged</c> 之前用 Prefix 把 <c>MaxJunk</c> 改写成玩家配置值。
    /// </summary>
    internal static class DrifterJunkCapacity
    {
        private const string Section = "Drifter";
        private const int VanillaMaxJunk = 12;
        private const int DefaultJunkCapacity = 24;

        private static ConfigEntry<int> _capacity;
        private static ManualLogSource _log;
        private static FieldInfo _maxJunkField;
        /// <summary>
        /// Set after the first successful rewrite, so at most one diagnostic line is ever written,
        /// however many instances change.
        /// </summary>
        private static bool _logged;
        private static int _diagCount;
        private const int DiagnosticCount = 3;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _capacity = config.Bind<int>(
                Section,
                "JunkCapacity",
                DefaultJunkCapacity,
                "漂泊者可储存的垃圾上限（原版 12）。");
            // Looked up once, public or not; if it is missing, the prefix does nothing for the
            // whole session.
            _maxJunkField = typeof(JunkController).GetField("MaxJunk", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_maxJunkField == null)
            {
                Log(LogLevel.Warning, "垃圾上限：取不到 JunkController.MaxJunk 字段，改动不会生效。");
            }
        }

        private static int Capacity
        {
            get
            {
                // A zero, negative or unbound setting falls back to 24, so a setting of -5 still
                // yields 24 and never a non-positive cap.
                if (_capacity == null || _capacity.Value <= 0) return DefaultJunkCapacity;
                return _capacity.Value;
            }
        }

        internal static bool Enabled
        {
            // A setting of exactly 12 reports as disabled; Patch itself does not check this and
            // installs the prefix either way.
            get { return Capacity != VanillaMaxJunk; }
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo onChanged = AccessTools.Method(
                typeof(JunkController),
                "OnInventoryChanged");
            if (onChanged == null)
            {
                Log(LogLevel.Error, "垃圾上限补丁失败：取不到 JunkController.OnInventoryChanged。");
                return;
            }
            harmony.Patch(
                original: onChanged,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(DrifterJunkCapacity),
                    nameof(OnInventoryChangedPrefix))));
            Log(LogLevel.Info, "补丁已挂载：JunkController.OnInventoryChanged <- DrifterJunkCapacity（垃圾上限 "
                + VanillaMaxJunk + " → " + Capacity + "）。");
        }

        private static void OnInventoryChangedPrefix(JunkController __instance)
        {
            try
            {
                if (_maxJunkField == null || __instance == null) return;
                object raw = _maxJunkField.GetValue(__instance);
                // Skips the write when the instance already holds the target, so later inventory
                // changes cost only a read; both int and float field types are compared.
                if (raw is int && (int)raw == Capacity) return;
                if (raw is float && (float)raw == Capacity) return;
                // Boxes the capacity in the field's own numeric type, because FieldInfo.SetValue
                // needs a matching type; for any other field type the int write throws and is
                // caught below.
                object newValue = raw is float ? (object)(float)Capacity : (object)Capacity;
                _maxJunkField.SetValue(__instance, newValue);
                if (!_logged && _diagCount < DiagnosticCount)
                {
                    _logged = true;
                    _diagCount++;
                    Log(LogLevel.Info, "垃圾上限已改写：" + Convert.ToString(raw) + " → " + Capacity);
                }
            }
            catch (Exception e)
            {
                // Reflection failures are logged and swallowed, so the original OnInventoryChanged
                // still runs with the limit it already had.
                Log(LogLevel.Warning, "垃圾上限改写异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static string Summary()
        {
            // Nothing is appended when the cap is unchanged, so summaries can be concatenated
            // unconditionally.
            if (!Enabled) return "";
            return " [垃圾上限:" + VanillaMaxJunk + "→" + Capacity + "]";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
