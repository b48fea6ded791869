/*
 * Multiplies a CharacterBody's final acceleration by a configurable factor (default 4) while the
 * body qualifies. The multiply runs as a Harmony postfix on CharacterBody.RecalculateStats, after
 * the game has finished its own calculation. The game only recomputes stats when they are dirty,
 * so Tick polls all bodies every 0.1 s of unscaled time and forces a recalculation whenever a
 * body's qualification flips. ShouldBoost decides qualification: optionally the body must be an
 * Artificer, then it must either have a state machine in JetpackOn or simply not be grounded. The
 * boosted value is written back by reflection, through a field or setter that is resolved once and
 * then shared.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Mage;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 工匠被动的悬浮模式（JetpackOn）期间，给角色挂一个独立的「水平移动加速度」倍率（默认 ×4）。
    ///
    /// ─── 补丁 CharacterBody.RecalculateStats ───
    /// 在属性结算结尾挂 Harmony Postfix，在原版加速度结算完之后再乘一次倍率，
    /// 做成独立乘区，不改 baseAcceleration、不进加法池。
    ///
    /// ─── 实时生效 ───
    /// CharacterBody.RecalculateStats 只在属性脏了的时候才执行，悬浮期间不一定会重算。
    /// 所以 Tick 每 0.1s 扫描一次所有角色，比对「是否应当加成」的判定，有变化就强制重算一次属性。
    /// </summary>
    public static class ArtificerHoverAcceleration
    {
        // 默认倍率 ×4。填 1 可关掉、填别的可改，运行期读取。
        const float DefaultMultiplier = 4f;

        /// <summary>工匠单位标识：CharacterBody 的 baseNameToken。</summary>
        const string ArtificerBodyToken = "MAGE_BODY_NAME";

        /// <summary>
        /// These stay null until Init binds them, and every accessor below treats null as the
        /// default, so calling Patch or Tick before Init still behaves as if all defaults were set.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _multiplier;
        static ConfigEntry<bool> _onlyArtificer;
        static ConfigEntry<bool> _onlyWhileHovering;
        static ManualLogSource _log;

        /// <summary>CharacterBody 上加速度 (acceleration) 的可写访问器，只解析一次。</summary>
        static System.Reflection.FieldInfo _accelerationField;
        static System.Reflection.MethodInfo _accelerationSetter;
        /// <summary>
        /// This flag is set before the lookup runs, so a failed lookup is attempted and logged only
        /// once rather than on every write.
        /// </summary>
        static bool _accelerationWriterTried;

        /// <summary>每个角色上一次的加成判定，扫描时用它的「真/假翻转」当开关事件。</summary>
        static readonly ConditionalWeakTable<CharacterBody, StrongBox<bool>> LastBoost =
            new ConditionalWeakTable<CharacterBody, StrongBox<bool>>();

        /// <summary>缓存每个角色自己的状态机，避免每次加速度结算时 GetComponents（GC 压力）。</summary>
        static readonly ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>> MachineCache =
            new ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>>();

        /// <summary>扫描节流（每 0.1s），扫「是否还在悬浮」的跳变。</summary>
        static float _nextTick;

        /// <summary>
        /// These one-shot flags make each diagnostic message appear only the first time its event
        /// happens, not on every recalculation or scan.
        /// </summary>
        static bool _appliedLogged;
        static bool _machinesLogged;
        static bool _detectedLogged;

        /// <summary>
        /// Binds four entries under HoverAcceleration. Patch reads Enabled afterwards, so Init has
        /// to run first for a false value to skip patching.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "HoverAcceleration", "Enabled", true,
                "是否启用「悬浮时水平移动加速度 ×4」：工匠用被动（按住跳跃）悬在空中时，\n角色水平移动加速度额外乘一个独立倍率（默认 4），不与其他加成相加。false = 保持原版。");
            _multiplier = cfg.Bind(
                "HoverAcceleration", "Multiplier", DefaultMultiplier,
                "悬浮时水平移动加速度的倍率（默认 4 = ×4）。独立乘区：在 CharacterBody.RecalculateStats\n把加速度结算完之后，单独乘最终值，不改 baseAcceleration、不进加法池。填 1 = 不加成。\n运行期读取，改 cfg 后下次属性重算即生效，方便慢慢调。");
            _onlyArtificer = cfg.Bind(
                "HoverAcceleration", "OnlyArtificer", true,
                "只对工匠（Mage / Artificer）生效。false = 任何角色只要悬浮就加成（含用喷射背包的其他角色）。");
            _onlyWhileHovering = cfg.Bind(
                "HoverAcceleration", "OnlyWhileHovering", true,
                "true = 只在被动悬浮真正生效（JetpackOn 状态）时加成；\nfalse = 放宽成只要双脚离地就加成（跳跃、坠落、被击飞都算）。");
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros, so a multiplier of 4 prints as 4 and 2.5 prints
        /// as 2.5.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [悬浮加速度:原版未改动]";
            return " [悬浮时加速度 ×" + Multiplier().ToString("0.##") +
                (_onlyWhileHovering == null || _onlyWhileHovering.Value ? "（被动悬浮中）" : "（离地即生效）") + "（独立乘区）]";
        }

        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// These read the config on every call, so an edited value takes effect at the next
        /// recalculation without re-patching.
        /// </summary>
        static float Multiplier() => _multiplier != null ? _multiplier.Value : DefaultMultiplier;
        static bool OnlyArtificer() => _onlyArtificer == null || _onlyArtificer.Value;
        static bool OnlyWhileHovering() => _onlyWhileHovering == null || _onlyWhileHovering.Value;

        /// <summary>安装补丁。</summary>
        public static void Patch(Harmony harmony)
        {
            // Enabled is checked here only at install time. If it turns false later, ShouldBoost
            // returns false and the installed postfix stops boosting.
            if (!IsEnabled)
            {
                Log(LogLevel.Message, "悬浮加速度：按配置保持原版，不挂任何补丁。");
                return;
            }

            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalc == null)
            {
                Log(LogLevel.Error, "悬浮加速度补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }
            harmony.Patch(
                recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerHoverAcceleration), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Message, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（悬浮时水平移动加速度独立乘 " + Multiplier().ToString("0.##") + "）");
            // Resolving the writer here reports a missing member at startup rather than at the
            // first boost.
            EnsureAccelerationWriter();
        }

        /// <summary>
        /// CharacterBody.RecalculateStats 的 Harmony 后缀。在加速度结算完之后再乘倍率 —— 独立乘区。
        /// </summary>
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                // ShouldBoost is evaluated when RecalculateStats runs, so the body must qualify at
                // that moment. Tick supplies the extra recalculations when the body starts or
                // stops qualifying.
                if (__instance == null || !ShouldBoost(__instance)) return;

                float mult = Multiplier();
                if (mult <= 0f || Mathf.Approximately(mult, 1f)) return;

                float current = __instance.acceleration;
                float boosted = current * mult;
                // Only an increase is written. With current 80 and mult 4 the result is 320, but
                // mult 0.5 gives 40, which is not above 80, so the method returns. Multipliers
                // below 1 therefore do nothing, and a current of 0 stays 0.
                if (boosted <= current) return; // 没有实质提升就跳过（避免乘出负数/无意义写）

                // A false result means neither a field nor a setter was found, and the game's
                // value stays as it was computed.
                if (!SetAcceleration(__instance, boosted)) return;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Message,
                        "悬浮加速度已生效：" + BodyName(__instance) + " 加速度 " +
                        current.ToString("0.##") + " → " + boosted.ToString("0.##") +
                        "（×" + mult.ToString("0.##") + " 独立乘区）");
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught and logged here instead of propagating out of the game's
                // RecalculateStats.
                Log(LogLevel.Warning, "悬浮加速度：属性结算异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 每 0.1s 扫描一次所有角色，加成判定变化时强制重算属性。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled) return;
            // unscaledTime keeps the 0.1 s interval steady even when the game's time scale is
            // slowed.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.1f;

            try
            {
                var bodies = CharacterBody.readOnlyInstancesList;
                for (int i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    if (body == null) continue;
                    bool want = ShouldBoost(body);
                    StrongBox<bool> last;
                    // On first sight a body only has its state recorded and no recalculation is
                    // forced. Only a later true/false flip triggers one.
                    if (!LastBoost.TryGetValue(body, out last))
                        LastBoost.Add(body, new StrongBox<bool>(want));
                    else if (last.Value != want)
                    {
                        last.Value = want;
                        // On a flip such as false to true when JetpackOn starts, the recalculation
                        // lets the postfix multiply. On the way back, the fresh unboosted result
                        // replaces the multiplied value.
                        body.RecalculateStats();
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "悬浮加速度：状态扫描异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        static bool ShouldBoost(CharacterBody body)
        {
            // The checks run from cheapest to costliest: config flags first, then the identity
            // test, then the state-machine or grounded check.
            if (!IsEnabled || body == null) return false;
            if (OnlyArtificer() && !IsArtificer(body)) return false;
            if (OnlyWhileHovering()) return IsHovering(body);
            // In the relaxed mode any airborne body qualifies, including jumps, falls and
            // knockback.
            return IsAirborne(body);
        }

        /// <summary>
        /// 角色自己（CharacterBody 所在 GameObject）上的状态机里有没有处于 EntityStates.Mage.JetpackOn 的，有 = 悬浮中。
        /// </summary>
        static bool IsHovering(CharacterBody body)
        {
            var machines = GetMachines(body);
            if (machines == null) return false;
            for (int i = 0; i < machines.Length; i++)
            {
                var sm = machines[i];
                if (sm == null) continue;
                // The first machine found in JetpackOn ends the scan. Its custom name is logged
                // once for diagnosis.
                if (sm.state is JetpackOn)
                {
                    if (!_detectedLogged)
                    {
                        _detectedLogged = true;
                        Log(LogLevel.Message,
                            "悬浮加速度：检测到 " + BodyName(body) + " 处于 JetpackOn 悬浮状态（状态机 " + sm.customName +
                            "），加速度将独立乘 " + Multiplier().ToString("0.##"));
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls GetComponents once per body and keeps that array in MachineCache. Later calls
        /// return the same array, and the weak table drops the entry when its body is collected.
        /// </summary>
        static EntityStateMachine[] GetMachines(CharacterBody body)
        {
            StrongBox<EntityStateMachine[]> box;
            if (MachineCache.TryGetValue(body, out box)) return box.Value;
            var arr = body.GetComponents<EntityStateMachine>();
            MachineCache.Add(body, new StrongBox<EntityStateMachine[]>(arr));
            if (!_machinesLogged)
            {
                _machinesLogged = true;
                string names = "";
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] != null) names += (names.Length > 0 ? " / " : "") + arr[i].customName;
                Log(LogLevel.Message,
                    "悬浮加速度：已缓存 " + BodyName(body) + " 的状态机（" + arr.Length + " 台：" + names +
                    "），靠 JetpackOn 状态判断悬浮。");
            }
            return arr;
        }

        static bool IsAirborne(CharacterBody body)
        {
            var motor = body.characterMotor;
            return motor != null && !motor.isGrounded;
        }

        static bool IsArtificer(CharacterBody body)
        {
            if (!string.IsNullOrEmpty(body.baseNameToken) &&
                string.Equals(body.baseNameToken, ArtificerBodyToken, StringComparison.Ordinal))
                return true;
            // The fallback is a case-insensitive substring match on the GameObject name, so a name
            // such as "MageBody(Clone)" also passes.
            return !string.IsNullOrEmpty(body.name) &&
                   body.name.IndexOf("MageBody", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers the field write and uses the setter only when no field was resolved. The return
        /// value tells whether any write happened.
        /// </summary>
        static bool SetAcceleration(CharacterBody body, float value)
        {
            EnsureAccelerationWriter();
            if (_accelerationField != null)
            {
                _accelerationField.SetValue(body, value);
                return true;
            }
            if (_accelerationSetter != null)
            {
                _accelerationSetter.Invoke(body, new object[] { value });
                return true;
            }
            return false;
        }

        static void EnsureAccelerationWriter()
        {
            if (_accelerationWriterTried) return;
            _accelerationWriterTried = true;
            // Tries the auto-property backing field name first, then a plain field named
            // acceleration.
            _accelerationField = AccessTools.Field(typeof(CharacterBody), "<acceleration>k__BackingField");
            if (_accelerationField == null)
                _accelerationField = AccessTools.Field(typeof(CharacterBody), "acceleration");
            // Also looks up a property setter; GetSetMethod(true) returns non-public setters too.
            PropertyInfo acc = typeof(CharacterBody).GetProperty("acceleration",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _accelerationSetter = acc != null ? acc.GetSetMethod(true) : null;
            // This is logged only when every lookup has failed; after that, each boost attempt is
            // skipped.
            if (_accelerationField == null && _accelerationSetter == null)
                Log(LogLevel.Error, "悬浮加速度：取不到 CharacterBody.acceleration 的写入方式，加成不会生效。");
        }

        static string BodyName(CharacterBody body) =>
            body != null && !string.IsNullOrEmpty(body.name) ? body.name : "(未知角色)";

        /// <summary>
        /// Logging is skipped until Init supplies a logger.
        /// </summary>
        static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
