/*
 * Multiplies a CharacterBody's final moveSpeed by a configurable factor (default 1.25) while the
 * body qualifies, using a Harmony postfix on CharacterBody.RecalculateStats. Stats only recompute
 * when dirty, so Tick scans all bodies every 0.1 s of unscaled time, records each body's last
 * qualification in LastBoost, and forces a recalculation on a flip. Qualification means an
 * optional Artificer check followed by either a JetpackOn state machine or simply being airborne.
 * The new speed is written through a reflection field or setter that is resolved once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Mage;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 工匠被动「喷射背包」悬浮模式（JetpackOn / Hovering）期间，给角色挂一个独立的移动速度倍率（默认 1.25 = +25%）。
    ///
    /// ─── Harmony Postfix 补丁 CharacterBody.RecalculateStats ───
    /// 在属性结算完成后单独再乘一次悬浮倍率，做成独立乘区，不改 baseMoveSpeed。
    ///
    /// ─── 兜底轮询 ───
    /// RecalculateStats 只在属性脏了时才跑，所以 Tick 每 0.1s 查一次「在不在悬浮」
    /// （角色自己的状态机里 state is JetpackOn），判定变了就强制重算一次属性。
    /// </summary>
    public static class ArtificerHoverSpeed
    {
        // 默认倍率 1.25（+25%）。填 1 可关掉，运行期读取。
        const float DefaultMultiplier = 1.25f;

        /// <summary>工匠单位标识：CharacterBody 的 baseNameToken。</summary>
        const string ArtificerBodyToken = "MAGE_BODY_NAME";

        /// <summary>
        /// These stay null until Init runs, and the accessors below then fall back to enabled,
        /// 1.25, Artificer-only and hover-only.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _multiplier;
        static ConfigEntry<bool> _onlyArtificer;
        static ConfigEntry<bool> _onlyWhileHovering;
        static ManualLogSource _log;

        /// <summary>CharacterBody 上移速 (moveSpeed) 的可写访问器，只解析一次。</summary>
        static FieldInfo _moveSpeedField;
        static MethodInfo _moveSpeedSetter;
        /// <summary>
        /// This is set before resolving, so the reflection lookup, and any error about it, happens
        /// only once.
        /// </summary>
        static bool _moveSpeedWriterTried;

        /// <summary>每个角色上一次的加成判定，扫描时用它的「真/假翻转」当开关事件。</summary>
        static readonly ConditionalWeakTable<CharacterBody, StrongBox<bool>> LastBoost =
            new ConditionalWeakTable<CharacterBody, StrongBox<bool>>();

        /// <summary>缓存每个角色自己的状态机，避免每次属性结算时 GetComponents（GC 压力）。</summary>
        static readonly ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>> MachineCache =
            new ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>>();

        /// <summary>扫描节流（每 0.1s）。</summary>
        static float _nextTick;

        /// <summary>
        /// These one-shot flags limit the first-boost and machine-list messages to a single log
        /// line each.
        /// </summary>
        static bool _appliedLogged;
        static bool _machinesLogged;

        /// <summary>
        /// Binds the Hover section. Patch reads Enabled afterwards, so Init must come first for a
        /// false value to skip patching.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "Hover", "Enabled", true,
                "是否启用「悬浮时移动速度 ×1.25」：工匠用被动（按住跳跃）悬在空中时，\n移动速度额外乘一个独立倍率，不与其他移速加成相加。");
            _multiplier = cfg.Bind(
                "Hover", "Multiplier", DefaultMultiplier,
                "悬浮时的移动速度倍率（1.25 = +25%）。独立乘区：在属性结算完成后单独乘最终移速，\n不与能量饮料之类的加成加算。填 1 = 不加成。这个值是运行期读取的（改 cfg 立即生效）。");
            _onlyArtificer = cfg.Bind(
                "Hover", "OnlyArtificer", true,
                "只对工匠（Mage / Artificer）生效。false = 任何角色只要悬浮就加速（包括用喷射背包的其他角色）。");
            _onlyWhileHovering = cfg.Bind(
                "Hover", "OnlyWhileHovering", true,
                "true = 只在被动悬浮真正生效（JetpackOn 状态）时加速；\nfalse = 放宽成只要双脚离地就加速（跳跃、坠落、被击飞都算）。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [悬浮:原版未改动]";
            return " [悬浮:移速 ×" + Multiplier().ToString("0.##") +
                (_onlyWhileHovering == null || _onlyWhileHovering.Value ? "（被动悬浮中）" : "（离地即生效）") + "]";
        }

        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// These are read on every call, so edited values apply at the next recalculation.
        /// </summary>
        static float Multiplier() => _multiplier != null ? _multiplier.Value : DefaultMultiplier;
        static bool OnlyArtificer() => _onlyArtificer == null || _onlyArtificer.Value;
        static bool OnlyWhileHovering() => _onlyWhileHovering == null || _onlyWhileHovering.Value;

        /// <summary>安装补丁。</summary>
        public static void Patch(Harmony harmony)
        {
            // Checked only when patching. If Enabled is turned off later, ShouldBoost returns
            // false and the postfix leaves speed alone.
            if (!IsEnabled)
            {
                Log(LogLevel.Message, "悬浮加速：按配置保持原版，不挂任何补丁。");
                return;
            }

            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalc == null)
            {
                Log(LogLevel.Error, "悬浮加速补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }
            harmony.Patch(
                recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerHoverSpeed), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Message, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（悬浮时移速独立乘 " + Multiplier().ToString("0.##") + "）");
            // Resolving the writer now reports a missing member at startup rather than at the
            // first boost.
            EnsureMoveSpeedWriter();
        }

        /// <summary>
        /// CharacterBody.RecalculateStats 的 Harmony 后缀。在移速结算完之后再乘倍率 —— 独立乘区。
        /// </summary>
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                // Qualification is judged when RecalculateStats runs. Tick forces that run when
                // hovering starts or stops.
                if (__instance == null || !ShouldBoost(__instance)) return;

                float mult = Multiplier();
                if (mult <= 0f || Mathf.Approximately(mult, 1f)) return;

                float current = __instance.moveSpeed;
                float boosted = current * mult;
                // Only a real increase is written. A speed of 7 with 1.25 becomes 8.75, but a
                // multiplier of 0.8 gives 5.6, which is not above 7, so nothing changes.
                // Multipliers below 1 are therefore ignored here.
                if (boosted <= current) return; // 没有实质提升就跳过

                // A false result means no writer was found, and the computed speed stays as it is.
                if (!SetMoveSpeed(__instance, boosted)) return;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Message,
                        "悬浮加速已生效：" + BodyName(__instance) + " 移速 " +
                        current.ToString("0.##") + " → " + boosted.ToString("0.##") +
                        "（×" + mult.ToString("0.##") + " 独立乘区）");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and kept from propagating out of the game's
                // RecalculateStats.
                Log(LogLevel.Warning, "悬浮加速：属性结算异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 每 0.1s 扫描一次所有角色，加成判定变化时强制重算属性。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled) return;
            // Unscaled time keeps the scan interval independent of the game's time scale.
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
                    // A new body only gets its current state recorded. A recalculation is forced
                    // only when a later scan sees the value change.
                    if (!LastBoost.TryGetValue(body, out last))
                        LastBoost.Add(body, new StrongBox<bool>(want));
                    else if (last.Value != want)
                    {
                        last.Value = want;
                        // The recalculation applies the boost when the state flips to true. When
                        // it flips to false, the fresh unboosted value replaces the multiplied
                        // one.
                        body.RecalculateStats();
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "悬浮加速：状态扫描异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        static bool ShouldBoost(CharacterBody body)
        {
            if (!IsEnabled || body == null) return false;
            // Non-Artificer bodies are excluded only while OnlyArtificer is on.
            if (OnlyArtificer() && !IsArtificer(body)) return false;
            if (OnlyWhileHovering()) return IsHovering(body);
            // With OnlyWhileHovering off, any body whose motor reports not grounded qualifies.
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
                // Any one of the body's machines being in JetpackOn is enough. Unlike the
                // acceleration variant, no detection message is logged here.
                if (sm.state is JetpackOn) return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches the state machines once per body and stores them in the weak table, so later
        /// calls reuse that array for as long as the body lives.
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
                    "悬浮加速：已缓存 " + BodyName(body) + " 的状态机（" + arr.Length + " 台：" + names +
                    "），靠 JetpackOn 状态判断悬浮。");
            }
            return arr;
        }

        static bool IsAirborne(CharacterBody body)
        {
            var motor = body.characterMotor;
            // A body without a motor counts as grounded.
            return motor != null && !motor.isGrounded;
        }

        static bool IsArtificer(CharacterBody body)
        {
            if (!string.IsNullOrEmpty(body.baseNameToken) &&
                string.Equals(body.baseNameToken, ArtificerBodyToken, StringComparison.Ordinal))
                return true;
            // The fallback is a case-insensitive match on the GameObject name containing MageBody.
            return !string.IsNullOrEmpty(body.name) &&
                   body.name.IndexOf("MageBody", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The field write takes priority, and the setter is the fallback. The return value reports
        /// whether a write happened.
        /// </summary>
        static bool SetMoveSpeed(CharacterBody body, float value)
        {
            EnsureMoveSpeedWriter();
            if (_moveSpeedField != null)
            {
                _moveSpeedField.SetValue(body, value);
                return true;
            }
            if (_moveSpeedSetter != null)
            {
                _moveSpeedSetter.Invoke(body, new object[] { value });
                return true;
            }
            return false;
        }

        static void EnsureMoveSpeedWriter()
        {
            if (_moveSpeedWriterTried) return;
            _moveSpeedWriterTried = true;
            // Tries the auto-property backing field name first, then a plain field named
            // moveSpeed.
            _moveSpeedField = AccessTools.Field(typeof(CharacterBody), "<moveSpeed>k__BackingField");
            if (_moveSpeedField == null)
                _moveSpeedField = AccessTools.Field(typeof(CharacterBody), "moveSpeed");
            // The property lookup asks for a public instance property, while GetSetMethod(true)
            // also accepts a non-public setter.
            _moveSpeedSetter = typeof(CharacterBody).GetProperty("moveSpeed",
                BindingFlags.Instance | BindingFlags.Public).GetSetMethod(true);
            // Logged only when neither writer was found; every later boost attempt is then
            // skipped.
            if (_moveSpeedField == null && _moveSpeedSetter == null)
                Log(LogLevel.Error, "悬浮加速：取不到 CharacterBody.moveSpeed 的写入方式，加速不会生效。");
        }

        static string BodyName(CharacterBody body) =>
            body != null && !string.IsNullOrEmpty(body.name) ? body.name : "(未知角色)";

        /// <summary>
        /// Messages are dropped until Init supplies a logger.
        /// </summary>
        static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
