/*
 * Banks kills as souls for an Acolyte and pays them out as barrier when it enters Echo form. A
 * Harmony postfix on GlobalEventManager.OnCharacterDeath raises a per-body counter, on the server
 * only, when the killer is an Acolyte outside Echo form. Tick walks every live body and reads the
 * echo flag by reflection from AcolyteFormController.isEchoForm. It compares that flag with the
 * value it saw last time, and on a false-to-true change Release turns the whole count into barrier
 * and zeroes it. Init must run before Patch: until it does, the config entries are null and
 * IsEnabled reads false.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WelreVex
{
    /// <summary>
    /// 储魂：侍僧不在灵魂回响时，每击杀一个敌人存下一枚灵魂（有上限）；
    /// 进入灵魂回响时一次放出，每枚灵魂给生命上限一定比例的屏障。
    /// 放出排在 EchoBarrier 之后（同一个 Tick 里先把超出 25% 的生命转屏障、再发可恢复生命），
    /// 所以这里加的屏障是在回响加成后的生命上限上算的。
    /// </summary>
    internal static class AcolyteStoredSouls
    {
        private const string Section = "Acolyte";
        private const int DefaultMaxSouls = 10;
        private const float DefaultBarrierPerSoul = 0.05f;

        /// <summary>
        /// Resolved by name once, when the class is first used; if the type is absent this is null,
        /// and both Patch and Tick then do nothing.
        /// </summary>
        private static readonly Type FormControllerType = AccessTools.TypeByName("RoR2.AcolyteFormController");
        private static readonly PropertyInfo IsEchoProperty =
            FormControllerType != null ? AccessTools.Property(FormControllerType, "isEchoForm") : null;

        // 每个侍僧存着的灵魂数、上一帧是否在回响；跟着 body 回收，不用手动清理。
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<int>> _souls =
            new ConditionalWeakTable<CharacterBody, StrongBox<int>>();
        /// <summary>
        /// GetOrCreateValue starts a new box at false, so a body first seen already in Echo form
        /// counts as entering it and releases whatever it has banked.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<bool>> _wasEcho =
            new ConditionalWeakTable<CharacterBody, StrongBox<bool>>();

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxSouls;
        private static ConfigEntry<float> _barrierPerSoul;
        private static ManualLogSource _log;
        /// <summary>
        /// Caps the release log at five lines for the whole process.
        /// </summary>
        private static int _diagCount;
        /// <summary>
        /// One flag shared by the death postfix and Tick, so after the first caught exception from
        /// either, all later ones are dropped without a log line.
        /// </summary>
        private static bool _warned;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "StoredSoulsEnabled", true,
                "是否启用「储魂」：不在灵魂回响时每击杀一个敌人存下一枚灵魂，进入灵魂回响时一次放出变成屏障。");
            _maxSouls = config.Bind(Section, "StoredSoulsMax", DefaultMaxSouls,
                "最多存几枚灵魂。");
            _barrierPerSoul = config.Bind(Section, "StoredSoulsBarrierPerSoul", DefaultBarrierPerSoul,
                "进入灵魂回响时每枚灵魂给的屏障 = 生命上限 × 这个值。0.05 = 5%（存满 10 枚 = 50%）。");
        }

        private static bool IsEnabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// A negative setting reads as 0, and with 0 the postfix never stores a soul because
        /// souls.Value &lt; 0 is never true.
        /// </summary>
        private static int MaxSouls() => _maxSouls == null ? DefaultMaxSouls : Math.Max(0, _maxSouls.Value);

        /// <summary>
        /// A negative setting reads as 0; Release then computes a barrier of 0 and returns, but
        /// only after clearing the counter, so the souls are spent for nothing.
        /// </summary>
        private static float BarrierPerSoul() => _barrierPerSoul == null ? DefaultBarrierPerSoul : Math.Max(0f, _barrierPerSoul.Value);

        internal static string Summary()
        {
            if (!IsEnabled) return " [储魂:关闭]";
            // With the defaults, 0.05 × 100 = 5 and "0.#" prints it as "5"; a setting of 0.125
            // would print "12.5".
            return " [储魂:回响外击杀存魂(上限" + MaxSouls() + "),进入回响时每魂给生命上限"
                + (BarrierPerSoul() * 100f).ToString("0.#") + "%屏障]";
        }

        internal static void Patch(Harmony harmony)
        {
            // 和后面几个功能共用一个 try：这里自己接住异常，不连累它们。
            try
            {
                // Read only once, when patching: if it is off here no hook is installed, and
                // switching it on later has no effect until Patch runs again. The postfix and Tick
                // re-check it, so switching it off at runtime does stop storing and releasing.
                if (!IsEnabled)
                {
                    Log(LogLevel.Info, "储魂：按配置关闭，不挂补丁。");
                    return;
                }
                if (FormControllerType == null || IsEchoProperty == null)
                {
                    Log(LogLevel.Warning, "储魂补丁跳过：取不到 AcolyteFormController / isEchoForm。");
                    return;
                }
                MethodInfo death = AccessTools.Method(typeof(GlobalEventManager), "OnCharacterDeath");
                if (death == null)
                {
                    Log(LogLevel.Warning, "储魂补丁跳过：取不到 GlobalEventManager.OnCharacterDeath。");
                    return;
                }
                // Harmony binds postfix parameters by name, so OnCharacterDeathPostfix's parameter
                // must keep the name damageReport for the report to be passed in.
                harmony.Patch(death,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteStoredSouls), nameof(OnCharacterDeathPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GlobalEventManager.OnCharacterDeath <- OnCharacterDeathPostfix（回响外击杀存魂）。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "储魂补丁挂载异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>击杀：侍僧不在回响时存一枚灵魂（服务器上记）。</summary>
        private static void OnCharacterDeathPostfix(DamageReport damageReport)
        {
            try
            {
                // Only the server counts, so a client's table stays empty, and Release also
                // returns early there.
                if (!IsEnabled || !NetworkServer.active || damageReport == null) return;
                CharacterBody attacker = damageReport.attackerBody;
                // Kills made while already in Echo form bank nothing.
                if (!AcolyteGracePassive.IsAcolyte(attacker) || IsEcho(attacker)) return;
                StrongBox<int> souls = _souls.GetOrCreateValue(attacker);
                // Extra kills at the cap are lost: with a cap of 10, the eleventh kill leaves the
                // count at 10.
                if (souls.Value < MaxSouls()) souls.Value++;
            }
            catch (Exception e)
            {
                // Swallowing the exception keeps a failure here out of the game's own death
                // handling.
                WarnOnce("储魂存魂异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>每帧：侍僧刚进入灵魂回响时放出存着的灵魂。</summary>
        internal static void Tick()
        {
            if (!IsEnabled || FormControllerType == null) return;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Each body has its own try, so one body that throws does not stop the others from
                // being checked.
                try
                {
                    if (!AcolyteGracePassive.IsAcolyte(body)) continue;
                    bool echo = IsEcho(body);
                    StrongBox<bool> wasEcho = _wasEcho.GetOrCreateValue(body);
                    bool entering = echo && !wasEcho.Value;
                    // Stored before Release runs, so if Release throws, the next frame does not
                    // see a fresh entry and retry. The souls then wait for the next time the body
                    // enters Echo form.
                    wasEcho.Value = echo;
                    if (entering) Release(body);
                }
                catch (Exception e)
                {
                    WarnOnce("储魂放出异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void Release(CharacterBody body)
        {
            // TryGetValue rather than GetOrCreateValue, so a body that never scored a kill gets no
            // table entry.
            if (!NetworkServer.active || !_souls.TryGetValue(body, out StrongBox<int> souls) || souls.Value <= 0) return;
            HealthComponent hc = body.healthComponent;
            // A dead or health-less body returns before the counter is cleared, so its souls stay
            // banked.
            if (hc == null || !hc.alive) return;
            int count = souls.Value;
            souls.Value = 0;
            // Example: fullHealth 200 × 0.05 per soul × 10 souls = 100 barrier.
            float barrier = hc.fullHealth * BarrierPerSoul() * count;
            if (barrier <= 0f) return;
            hc.AddBarrier(barrier);
            if (_diagCount < 5)
            {
                _diagCount++;
                Log(LogLevel.Info, "储魂放出：" + count + " 枚灵魂 → 屏障 " + barrier.ToString("0.#")
                    + "（生命上限 " + hc.fullHealth.ToString("0.#") + " × " + (BarrierPerSoul() * 100f).ToString("0.#") + "% × " + count + "）。");
            }
        }

        private static bool IsEcho(CharacterBody body)
        {
            if (body == null || IsEchoProperty == null) return false;
            Component form = body.GetComponent(FormControllerType);
            if (form == null) return false;
            object value = IsEchoProperty.GetValue(form, null);
            // A missing component, a null value or anything that is not a bool all count as not in
            // Echo form.
            return value is bool && (bool)value;
        }

        private static void WarnOnce(string message)
        {
            if (_warned) return;
            _warned = true;
            Log(LogLevel.Warning, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
