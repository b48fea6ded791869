/*
 * Gives a False Son body fall-damage immunity from an airborne ClubSwing3 press until it lands,
 * with a time limit as fallback. The server-side postfix on ClubSwing3.OnEnter registers the body
 * by instance ID with a deadline and adds a timed IgnoreFallDamage buff. A postfix on
 * GlobalEventManager.IsImmuneToFallDamage reports immunity for any registered body. Tick must be
 * called every frame from outside. It drops a registration when the body is destroyed, the
 * deadline passes, or the body is grounded or has no motor, and it removes the buff. `Pending` and
 * `PendingUntil` share keys, and only Clear removes entries from either one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NorneTec
{
    /// <summary>
    /// 空中按下「蓄力重击」（猛击，ClubSwing3）后，这一次免疫坠落伤害，直到落到地面为止（另有兜底秒数）。
    ///
    /// 做法：ClubSwing3.OnEnter 的后缀里登记这个 body 并挂上 Junk 的 IgnoreFallDamage，
    /// 同时给 `RoR2.GlobalEventManager.IsImmuneToFallDamage` 挂后缀——登记还在就一律算免疫。
    /// 每帧的 Tick 在落地或超时后撤销登记并摘掉 buff。
    /// </summary>
    public static class SlamFallDamageImmunity
    {
        private const string Section = "FalseSon";

        private static readonly Type ClubSwing3Type = AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");
        private static readonly MethodInfo BodyGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "characterBody");

        /// <summary>
        /// Used when the config entry is missing or not positive.
        /// </summary>
        private const float DefaultMaxSeconds = 15f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _maxSeconds;
        private static ManualLogSource _log;

        // 按 body 的 InstanceId 登记挂着免疫的角色及其兜底截止时间。
        private static readonly Dictionary<int, CharacterBody> Pending = new Dictionary<int, CharacterBody>();
        /// <summary>
        /// Deadline in `Time.time` seconds for the same keys as `Pending`. Tick compares against it
        /// to end immunity for a body that never lands.
        /// </summary>
        private static readonly Dictionary<int, float> PendingUntil = new Dictionary<int, float>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SlamFallDamageImmunityEnabled", true,
                "在空中按下蓄力重击（猛击）之后，是否一直免疫坠落伤害直到落地。\n站在地上按的那一记不给（本来也没有坠落伤害可免）。");
            _maxSeconds = cfg.Bind(Section, "SlamFallDamageImmunitySeconds", DefaultMaxSeconds,
                "免疫最多持续多少秒。正常情况下一落地就立刻失效，\n这一项只是兜底（一直没落地时防它永久挂着）。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [空中按猛击:免疫坠落直到落地]" : "";
        }

        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float MaxSeconds()
        {
            var v = _maxSeconds == null ? DefaultMaxSeconds : _maxSeconds.Value;
            // Zero or negative values fall back to the default. For example, a configured 0 or -5
            // gives 15 seconds.
            return v > 0f ? v : DefaultMaxSeconds;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "猛击坠落免疫：按配置保持原版。");
                return;
            }

            // The two patches are applied independently, and either one may be skipped with a
            // warning. If the press hook is missing, nothing ever gets registered. If the immunity
            // check is missing, registration still adds the buff, but the check postfix never
            // answers true.
            PatchSlamPress(harmony);
            PatchImmuneCheck(harmony);
        }

        private static void PatchSlamPress(Harmony harmony)
        {
            if (ClubSwing3Type == null)
            {
                Log(LogLevel.Warning, "猛击坠落免疫补丁跳过：取不到 EntityStates.FalseSon.ClubSwing3 类型。");
                return;
            }

            var onEnter = AccessTools.Method(ClubSwing3Type, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "猛击坠落免疫补丁跳过：取不到 ClubSwing3.OnEnter。");
                return;
            }

            harmony.Patch(
                original: onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SlamFallDamageImmunity), nameof(SlamPressedPostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.OnEnter <- SlamPressedPostfix（空中按下猛击即免疫坠落，直到落地）");
        }

        private static void PatchImmuneCheck(Harmony harmony)
        {
            var method = AccessTools.Method(typeof(GlobalEventManager), "IsImmuneToFallDamage");
            if (method == null)
            {
                Log(LogLevel.Warning, "猛击坠落免疫补丁跳过：取不到 GlobalEventManager.IsImmuneToFallDamage。");
                return;
            }

            harmony.Patch(
                original: method,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SlamFallDamageImmunity), nameof(IsImmuneToFallDamagePostfix))));
            Log(LogLevel.Info, "补丁已挂载：GlobalEventManager.IsImmuneToFallDamage <- IsImmuneToFallDamagePostfix（免疫标记还在就一律算免疫）");
        }

        // ---------------- 挂免疫 / 判定 / 撤销 ----------------

        public static void SlamPressedPostfix(object __instance)
        {
            try
            {
                // Runs only where NetworkServer is active, so clients do not register bodies or
                // add buffs.
                if (!IsEnabled || !NetworkServer.active || __instance == null)
                {
                    return;
                }

                var body = GetBody(__instance);
                // Bodies that fail ChargedSlamRework.IsFalseSon are ignored, even though they are
                // in the same ClubSwing3 state.
                if (body == null || !ChargedSlamRework.IsFalseSon(body))
                {
                    return;
                }

                var motor = body.characterMotor;
                // A press made on the ground, or by a body with no motor, grants nothing.
                if (motor == null || motor.isGrounded)
                {
                    return;
                }

                var key = body.GetInstanceID();
                var limit = MaxSeconds();

                // A second airborne press overwrites the entry and pushes the deadline out.
                // Example: a press at t=10 with a 15 s limit sets the deadline to 25, and another
                // press at t=12 moves it to 27.
                Pending[key] = body;
                PendingUntil[key] = Time.time + limit;

                var timedBuff = RoR2.JunkContent.Buffs.IgnoreFallDamage;
                if (timedBuff != null)
                {
                    // The buff lasts as long as the fallback limit, so it expires by itself even
                    // if Tick never clears it.
                    body.AddTimedBuff(timedBuff, limit);
                }

                // Logs at most once every LogThrottle (3) seconds, using the shared `_lastLogAt`.
                if (Time.time - _lastLogAt >= LogThrottle)
                {
                    _lastLogAt = Time.time;
                    Log(LogLevel.Info, "猛击在空中按下：坠落伤害免疫开启，直到落地（兜底 " + limit.ToString("0.##") + " 秒）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "猛击坠落免疫异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        public static void IsImmuneToFallDamagePostfix(CharacterBody body, ref bool __result)
        {
            try
            {
                // The result is only ever raised to true, never lowered. Bodies already immune for
                // other reasons are left alone.
                if (__result || body == null || !IsEnabled)
                {
                    return;
                }

                if (Pending.ContainsKey(body.GetInstanceID()))
                {
                    __result = true;
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "猛击坠落免疫（判定）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }
        /// <summary>
        /// Reused key snapshot. Clear removes entries from `Pending` during the loop, and
        /// enumerating the dictionary itself while it changes would throw. Keeping one list also
        /// avoids allocating every frame.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        /// <summary> 每帧调用：body 已销毁、超时或已落地时撤销免疫。</summary>
        public static void Tick()
        {
            if (!IsEnabled || Pending.Count == 0)
            {
                return;
            }

            try
            {
                Scratch.Clear();
                Scratch.AddRange(Pending.Keys);

                for (var i = 0; i < Scratch.Count; i++)
                {
                    var key = Scratch[i];
                    // Skips keys that are no longer present.
                    if (!Pending.TryGetValue(key, out var body))
                    {
                        continue;
                    }

                    // A destroyed Unity object compares equal to null here. Its entry is dropped
                    // without touching the buff, because there is no live body to remove it from.
                    if (body == null)
                    {
                        Clear(key, null);
                        continue;
                    }

                    // Uses a strict comparison, so immunity still holds on the exact deadline
                    // frame and ends on the first frame after it.
                    if (PendingUntil.TryGetValue(key, out var until) && Time.time > until)
                    {
                        Clear(key, body);
                        continue;
                    }

                    var motor = body.characterMotor;
                    // A body that has lost its motor is treated like a landed one and is cleared.
                    if (motor == null || motor.isGrounded)
                    {
                        Clear(key, body);
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "猛击坠落免疫（每帧清理）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Clear(int id, CharacterBody body)
        {
            Pending.Remove(id);
            PendingUntil.Remove(id);

            if (body == null)
            {
                return;
            }

            var timedBuff = RoR2.JunkContent.Buffs.IgnoreFallDamage;
            if (timedBuff != null)
            {
                // RemoveBuff exceptions are swallowed, so a failed removal still leaves the
                // registration cleared.
                try { body.RemoveBuff(timedBuff); } catch (Exception) { }
            }
        }

        private static CharacterBody GetBody(object instance)
        {
            if (instance == null || BodyGetter == null)
            {
                return null;
            }
            return BodyGetter.Invoke(instance, null) as CharacterBody;
        }

        /// <summary>
        /// Minimum seconds between press logs, measured against `_lastLogAt`.
        /// </summary>
        private const float LogThrottle = 3f;
        private static float _lastLogAt = -999f;

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
