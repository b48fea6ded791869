/*
 * Changes the server-side flight of the Huntress cyclone projectile through Harmony patches on its
 * FlyOut and SlowDown entity states. Patch caches reflected private fields, then hooks OnEnter,
 * FixedUpdate and OnHitAuthority of both states, and each hook finds the projectile's GameObject
 * through HuntressLaserCyclonePull.GetGameObjectFromState. During FlyOut, a FlightSpeedRunner
 * component on the projectile records each distinct enemy hit and folds a hull-based coefficient
 * into a speed multiplier, which the FixedUpdate postfix applies to the Rigidbody. On entering
 * SlowDown, the static hover duration is set from the projectile's combo, hit pause is cleared,
 * and velocity is held at zero on every physics step. All diagnostics share one counter capped at
 * five messages.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress.Cyclone;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace BrareVex
{
    // ---------------------------------------------------------------------
    // 激光旋风：④命中减速 + ⑤悬停结束飞回（照搬侍僧月刃的飞行/持续时间机制）
    // ---------------------------------------------------------------------
    internal static class HuntressLaserCycloneFlight
    {
        // FlyOut 飞行中对首次命中的敌人持续降低弹体速度；SlowDown 悬停保持静止，结束后飞回使用。
        private const float CoefficientHumanGround = 0.8f;
        /// <summary>
        /// Per-hit factors multiplied into FlightSpeedRunner.speedMultiplier. A ground Human
        /// followed by a Golem gives 0.8 × 0.2 = 0.16. CoefficientDefault is treated as "no change"
        /// and is never multiplied in.
        /// </summary>
        private const float CoefficientGolem = 0.2f;
        private const float CoefficientBeetleQueen = 0.1f;
        private const float CoefficientDefault = 1f;

        // ==================== 持续时间：照搬侍僧 ====================
        // SlowDown.duration = 4 + Mathf.Clamp(层数, 1, 6)（层1~6 → 5~10s）
        internal const float HoverBaseDuration = 4f; // 悬停基础时长；+1..+6 层数 → 5~10s
        /// <summary>
        /// Upper clamp for layers in HoverDurationForLayers, so the hover never exceeds 4 + 6 = 10
        /// seconds.
        /// </summary>
        internal const int MaxLayers = 6;            // 激光层数上限

        /// <summary>
        /// Set by Init; it stays null until then.
        /// </summary>
        private static ManualLogSource _log;

        // 反射缓存（避免运行期重复 AccessTools 查找）
        private static FieldInfo _flyHasImpactedField;       // FlyOut.hasImpacted
        /// <summary>
        /// SuppressVanilla uses the FlyOut field for FlyOut states and this field for any other
        /// state it receives.
        /// </summary>
        private static FieldInfo _slowHasImpactedField;      // SlowDown.hasImpacted
        /// <summary>
        /// Resolved once in Patch. If this field or the next one is null, SlowDownOnEnterPostfix
        /// skips that step instead of failing.
        /// </summary>
        private static FieldInfo _hitPauseDurationField;     // BaseCycloneState.hitPauseDuration
        private static FieldInfo _slowDurationField;         // SlowDown.duration（静态字段）

        /// <summary>
        /// Shared by every diagnostic message in the class, so at most DiagnosticCount are logged
        /// in total for the life of the loaded class, not per projectile.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 5;

        // 公式照搬侍僧：4 + Clamp(层数,1,6)
        internal static float HoverDurationForLayers(int layers)
        {
            // Layers below 1 count as 1 and layers above 6 count as 6. For example, 0 layers gives
            // 5 s, 3 gives 7 s, and 9 gives 10 s.
            return HoverBaseDuration + Mathf.Clamp(layers, 1, MaxLayers);
        }

        // Plugin 入口：保存日志源。
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            // The config parameter is not read; only the log source is kept.
            _log = log;
        }

        // 总览日志用：告诉用户激光旋风 ④⑤ 已启用。
        internal static string Summary()
        {
            return " [激光旋风:照搬侍僧月刃飞行/持续时间(命中hitTargets去重+持久降速Human0.8/Golem0.2/BeetleQueen0.1/其它1.0,飞行中不打断,悬停4+层数=5~10s后飞回)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Field lookups run first so the caches are filled before the game first calls the
            // handlers patched below.
            _flyHasImpactedField = AccessTools.Field(typeof(FlyOut), "hasImpacted");
            _slowHasImpactedField = AccessTools.Field(typeof(SlowDown), "hasImpacted");
            _hitPauseDurationField = AccessTools.Field(typeof(BaseCycloneState), "hitPauseDuration");
            _slowDurationField = AccessTools.Field(typeof(SlowDown), "duration");
            // Only these two are reported. A missing hasImpacted field just makes SuppressVanilla
            // do nothing.
            if (_hitPauseDurationField == null || _slowDurationField == null)
            {
                Log(LogLevel.Warning, "激光旋风悬停补丁失败：取不到 hitPauseDuration 或 SlowDown.duration。");
            }

            // 飞行：仿侍僧月刃飞行的速度机制。
            // OnEnter Postfix 挂倍率=1 + 清空命中表; FixedUpdate Prefix 记录原速度, Postfix 在速度有变化时乘以持久倍率。
            PatchEnter(harmony, typeof(FlyOut), "FlyOutOnEnterPostfix", "FlyOut");
            // FixedUpdate needs both a prefix and a postfix because the postfix compares against
            // the velocity the prefix captured through Harmony's __state.
            SafePatch(harmony, typeof(FlyOut), "FixedUpdate", "FlyOutFixedUpdatePrefix", "FlyOutFixedUpdatePostfix", "FlyOut.FixedUpdate（侍僧式持久降速）");
            // 命中处理：Prefix 屏蔽原版, Postfix 去重降速
            PatchHit(harmony, typeof(FlyOut), "FlyOut");
            // 悬停(SlowDown):设置 SlowDown.duration=4+层数 并清零悬停期速度 → 飞回
            PatchEnter(harmony, typeof(SlowDown), "SlowDownOnEnterPostfix", "SlowDown");
            // No prefix is needed here, because the postfix zeroes velocity without comparing it
            // to the earlier value.
            SafePatch(harmony, typeof(SlowDown), "FixedUpdate", null, "SlowDownFixedUpdatePostfix", "SlowDown.FixedUpdate（悬停期速度归零）");
            PatchHit(harmony, typeof(SlowDown), "SlowDown");
        }

        // 通用补丁挂载：含 prefix 或 postfix 均可传 null。
        private static void SafePatch(Harmony harmony, Type type, string method, string prefix, string postfix, string label)
        {
            // Any exception while building or applying the patch is caught and logged, so one
            // failed patch does not stop the later calls in Patch.
            MethodInfo original = AccessTools.Method(type, method, null, null);
            if (original == null) { Log(LogLevel.Warning, "激光旋风补丁失败：取不到 " + label + "。"); return; }
            try
            {
                HarmonyMethod pre = prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(HuntressLaserCycloneFlight), prefix, null, null));
                HarmonyMethod post = postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(HuntressLaserCycloneFlight), postfix, null, null));
                harmony.Patch(original, pre, post, null, null);
                Log(LogLevel.Message, "补丁已挂载：Cyclone." + label);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风补丁 " + label + " 失败（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // OnEnter Postfix 入口：FlyOut.OnEnter / SlowDown.OnEnter。
        private static void PatchEnter(Harmony harmony, Type stateType, string handler, string label)
        {
            // Installs only a postfix, so the handler sees the state after the game's own OnEnter
            // has run.
            MethodInfo original = AccessTools.Method(stateType, "OnEnter", null, null);
            if (original == null)
            {
                Log(LogLevel.Warning, "激光旋风补丁失败：取不到 " + label + ".OnEnter。");
                return;
            }
            try
            {
                HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(HuntressLaserCycloneFlight), handler, null, null));
                harmony.Patch(original, null, post, null, null);
                Log(LogLevel.Message, "补丁已挂载：Cyclone." + label + ".OnEnter <- Postfix（" + handler + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风 " + label + ".OnEnter 补丁失败（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 命中处理：Prefix 屏蔽原版（置 hasImpacted=true），Postfix 执行去重降速。
        private static void PatchHit(Harmony harmony, Type stateType, string label)
        {
            // The same OnHitPrefix/OnHitPostfix pair serves both state types; SuppressVanilla
            // tells FlyOut from SlowDown at run time.
            MethodInfo original = AccessTools.Method(stateType, "OnHitAuthority", null, null);
            if (original == null)
            {
                Log(LogLevel.Warning, "激光旋风补丁失败：取不到 " + label + ".OnHitAuthority。");
                return;
            }
            try
            {
                HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(HuntressLaserCycloneFlight), "OnHitPrefix", null, null));
                HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(HuntressLaserCycloneFlight), "OnHitPostfix", null, null));
                harmony.Patch(original, pre, post, null, null);
                Log(LogLevel.Message, "补丁已挂载：Cyclone." + label + ".OnHitAuthority <- Prefix(屏蔽原版)/Postfix(侍僧式去重降速)");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风 " + label + ".OnHitAuthority 补丁失败（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // ==================== FlyOut.OnEnter Postfix（仿侍僧月刃）====================
        // 给投射物挂 FlightSpeedRunner 组件，倍率初值 1、hitTargets 清空。组件会随投射物销毁而销毁。
        public static void FlyOutOnEnterPostfix(FlyOut __instance)
        {
            try
            {
                // Runs only on the server. Clients never get a FlightSpeedRunner, so every later
                // hook that needs one returns early there.
                if (!NetworkServer.active || __instance == null) return;
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                if (go == null) return;
                FlightSpeedRunner runner = go.GetComponent<FlightSpeedRunner>();
                // An existing component is reused and reset, so a projectile re-entering FlyOut
                // starts again from multiplier 1 with an empty hit set.
                if (runner == null) runner = go.AddComponent<FlightSpeedRunner>();
                runner.speedMultiplier = 1f;
                runner.hitTargets.Clear();
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风飞行：挂倍率组件异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // ==================== FlyOut.FixedUpdate Prefix/Post（仿侍僧月刃 FixedUpdate）====================
        // Prefix 记录原版 FixedUpdate 前的速度；Postfix 若速度有变化则乘以持久倍率。
        public static void FlyOutFixedUpdatePrefix(FlyOut __instance, ref Vector3 __state)
        {
            // Zero is stored first so the postfix still has a defined baseline when the GameObject
            // or Rigidbody is missing or the lookup throws.
            __state = Vector3.zero;
            try
            {
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                Rigidbody rb = go != null ? go.GetComponent<Rigidbody>() : null;
                if (rb != null) __state = rb.velocity;
            }
            catch { }
        }

        public static void FlyOutFixedUpdatePostfix(FlyOut __instance, Vector3 __state)
        {
            try
            {
                if (!NetworkServer.active || __instance == null) return;
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                if (go == null) return;
                FlightSpeedRunner runner = go.GetComponent<FlightSpeedRunner>();
                // A multiplier of exactly 1 means no slowing hit has landed yet, so the velocity
                // is left as vanilla set it.
                if (runner == null || Mathf.Approximately(runner.speedMultiplier, 1f)) return;
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb == null) return;
                if ((rb.velocity - __state).sqrMagnitude < 1e-8f) return; // 速度没变(被阻挡/未移动) → 跳过,避免 base 累积为 0
                // Scales the velocity vanilla has just produced. With a multiplier of 0.16, a 40
                // m/s result becomes 6.4 m/s.
                rb.velocity = rb.velocity * runner.speedMultiplier;
                // The logged flag limits this message to one per projectile, on top of the shared
                // cap.
                if (!runner.logged && _diagCount < DiagnosticCount)
                {
                    runner.logged = true;
                    _diagCount++;
                    Log(LogLevel.Message, "激光旋风飞行（照搬侍僧）：累计命中 " + runner.hitTargets.Count + " 个敌人，持久弹速倍率 ×" + runner.speedMultiplier.ToString("0.###") + " → " + rb.velocity.magnitude.ToString("0.#") + " m/s。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风飞行降速：FixedUpdate Postfix 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // ==================== 命中处理替换（OnHitAuthority）====================
        // Prefix：屏蔽原版（hasImpacted = true）。
        public static void OnHitPrefix(EntityState __instance)
        {
            // Runs before the original OnHitAuthority for every hit. On clients it changes
            // nothing, because SuppressVanilla checks NetworkServer.active.
            SuppressVanilla(__instance);
        }

        // Postfix：每个敌人只计一次，按体型累乘持久弹速倍率。
        public static void OnHitPostfix(EntityState __instance, HurtBox hurtbox)
        {
            try
            {
                if (!NetworkServer.active || __instance == null || hurtbox == null) return;
                HealthComponent hp = hurtbox.healthComponent;
                CharacterBody body = hp != null ? hp.body : null;
                if (hp == null || body == null) return;
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                if (go == null) return;
                FlightSpeedRunner runner = go.GetComponent<FlightSpeedRunner>();
                // The runner is created only by FlyOutOnEnterPostfix on the server, so a
                // projectile that never entered FlyOut there gathers no hits.
                if (runner == null) return; // 还没进飞行(仅→SlowDown 时命中) → 忽略,对应侍僧飞行态才累计
                // The add happens before the coefficient check, so enemies with coefficient 1 are
                // recorded too and cannot later count again.
                if (!runner.hitTargets.Add(hp)) return; // 本次投射物只计一次(命中表只增不减)
                float coeff = GetSpeedCoefficientForHit(body);
                if (Mathf.Approximately(coeff, 1f)) return; // 其它类型 → 不计入倍率
                // Products stack: three different ground Human hits give 0.8³ = 0.512.
                runner.speedMultiplier *= coeff;
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Message, "激光旋风命中（照搬侍僧）：" + body.name + "（hull=" + body.hullClassification + (body.isFlying ? ",飞行" : "") + "），持久弹速倍率 ×" + coeff.ToString("0.##") + " → 累计 ×" + runner.speedMultiplier.ToString("0.###") + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风命中降速：Postfix 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 复刻原版 OnHitAuthority 里的 hasImpacted = true；每个状态类只检查自己那个字段。
        private static void SuppressVanilla(EntityState state)
        {
            try
            {
                if (!NetworkServer.active || state == null) return;
                // Any state that is not a FlyOut uses the SlowDown field, since only these two
                // types are patched.
                FieldInfo field = state is FlyOut ? _flyHasImpactedField : _slowHasImpactedField;
                if (field == null) return;
                object value = field.GetValue(state);
                // Writes only when the field holds false, so a true value or a non-bool value is
                // left untouched.
                if (value is bool flag && !flag)
                {
                    field.SetValue(state, true);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风命中屏蔽原版：异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 取系数：
        //   地面 Human → 0.8；Golem → 0.2；BeetleQueen → 0.1；飞行 Human/其它 → 1.0(不乘)。
        private static float GetSpeedCoefficientForHit(CharacterBody body)
        {
            HullClassification hull = body.hullClassification;
            // The flying check applies only to Human hulls; a flying Golem or BeetleQueen still
            // gets its hull coefficient.
            if (body.isFlying && hull == HullClassification.Human) return CoefficientDefault;
            switch (hull)
            {
                case HullClassification.Human: return CoefficientHumanGround;
                case HullClassification.Golem: return CoefficientGolem;
                case HullClassification.BeetleQueen: return CoefficientBeetleQueen;
                default: return CoefficientDefault;
            }
        }

        // ==================== 悬停(SlowDown) 时长 = 4 + 层数 + 清零飞行惯性 ====================
        // 边界：层 1 → 5s，层 4 → 8s，层 5-6 → 9-10s

        // OnEnter Postfix（SlowDown）：hover 时长 + 命中停顿清零 + 速度归零。
        public static void SlowDownOnEnterPostfix(SlowDown __instance)
        {
            try
            {
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                ProjectileController pc = go != null ? go.GetComponent<ProjectileController>() : null;
                // combo counts from zero, so combo 0 is layer 1 and a 5 s hover. Without a
                // ProjectileController the hover falls back to layer 1.
                int layers = pc != null ? pc.combo + 1 : 1;
                float hoverSeconds = HoverDurationForLayers(layers);
                if (_slowDurationField != null)
                {
                    // The field is static, so it is written with a null target and the value is
                    // shared by all SlowDown instances until the next entry overwrites it.
                    _slowDurationField.SetValue(null, hoverSeconds);
                }
                if (_hitPauseDurationField != null && __instance != null)
                {
                    object value = _hitPauseDurationField.GetValue(__instance);
                    // Only a positive float hit pause is reset to zero; any other value leaves the
                    // field alone.
                    if (value is float hitPause && hitPause > 0f)
                    {
                        _hitPauseDurationField.SetValue(__instance, 0f);
                    }
                }
                Rigidbody rb = go != null ? go.GetComponent<Rigidbody>() : null;
                if (rb != null)
                {
                    // Zeroes velocity when the hover begins; the FixedUpdate postfix keeps it at
                    // zero afterwards.
                    rb.velocity = Vector3.zero;
                }
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Message, "激光旋风悬停（照搬侍僧时长）：层数 " + layers + " → 悬停 " + hoverSeconds.ToString("0.#") + "s，命中停顿已清零，期满飞回手中。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风悬停：OnEnter Postfix 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // FixedUpdate Postfix（SlowDown）：悬停期速度归零。
        public static void SlowDownFixedUpdatePostfix(SlowDown __instance)
        {
            try
            {
                GameObject go = HuntressLaserCyclonePull.GetGameObjectFromState(__instance);
                Rigidbody rb = go != null ? go.GetComponent<Rigidbody>() : null;
                if (rb != null)
                {
                    // Runs after the vanilla FixedUpdate, so velocity is zero at the end of every
                    // physics step while the state lasts.
                    if (rb.velocity.sqrMagnitude > 0f)
                    {
                        rb.velocity = Vector3.zero;
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "激光旋风悬停：FixedUpdate Postfix 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Checks for null so handlers can call Log even if Init never ran; messages are then
            // dropped.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        // ---------- 搬自侍僧月刃飞行的运行时组件 ----------
        // 倍率只在 FixedUpdate 里施加（不改弹速字段）；hitTargets 记录本次飞行命中过的角色（用于去重）。
        public sealed class FlightSpeedRunner : MonoBehaviour
        {
            /// <summary>
            /// Set after the first multiplier log for this projectile, so FlyOutFixedUpdatePostfix
            /// reports each projectile at most once.
            /// </summary>
            public bool logged;
            /// <summary>
            /// Product of all applied hit coefficients; a value of 1 means the projectile has not
            /// been slowed.
            /// </summary>
            public float speedMultiplier = 1f;
            /// <summary>
            /// Keyed by HealthComponent, so several hurtboxes of one enemy count as a single hit.
            /// It is cleared on each FlyOut entry.
            /// </summary>
            internal readonly HashSet<HealthComponent> hitTargets = new HashSet<HealthComponent>();
        }
    }
}
