/*
 * Makes the Drifter's TornadoSlam pull nearby small and medium enemies in while it spins and throw
 * them when it ends, on the server only, through two Harmony postfixes. Init binds the config
 * entries. Patch hooks OnEnter and OnExit only when enabled; if it runs before Init, the defaults
 * apply. OnEnter adds a TornadoPullRunner to the Drifter's GameObject, which on each physics step
 * overwrites the enemies' velocity toward it and suspends their gravity. OnExit removes that
 * runner and adds a TornadoLaunchRunner, which for 0.7 s sets the same radius's enemies moving
 * along the skill direction. Both runners use FindEnemies and the same hull and exclusion filters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Drifter;
using HarmonyLib;
using RoR2;
using RallaTra.Shared;
using UnityEngine;

namespace EvveTor
{
    /// <summary>
    /// SHIFT「暴风猛击」这一技能专属的吸附与抛出。
    ///
    /// 它开始旋转时（TornadoSlam.OnEnter），在漂泊者身上挂一个 runner，每个物理帧把半径内的中小体型敌人
    /// 以固定 80 m/s 朝漂泊者拉近；受吸期间关掉它们的重力，离开范围或 runner 销毁时复原。
    ///
    /// 暴风猛击结束时（TornadoSlam.OnExit），把同半径内的中小体型敌人沿技能方向以 30 m/s 抛出 0.7 秒。
    ///
    /// 只接管 hullClassification 为 Human / Golem 的敌人；更大的体型与 ExcludedPullBodies 中的敌人保持原版。
    /// </summary>
    internal static class DrifterTornadoPull
    {
        private const string Section = "Drifter";

        // ── 吸附配置 ────────────────────────────────────────────────────────────────────
        private const float DefaultPullRadius = 15f;
        private const float DefaultPullStrength = 60f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _pullRadius;
        private static ConfigEntry<float> _pullStrength;

        private static ManualLogSource _log;
        private static FieldInfo _currentDirectionField;
        /// <summary>
        /// Shared by both postfixes, so no more than three info lines are logged in total across
        /// OnEnter and OnExit.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 3;

        /// <summary>绑定配置并保留日志源。</summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // Until Init runs, these entries are null and the properties below fall back to
            // enabled and the default values.
            _enabled = config.Bind(Section, "TornadoPullEnabled", true,
                "是否让漂泊者 SHIFT「暴风猛击」在旋转时持续吸附周围敌人。");
            _pullRadius = config.Bind(Section, "TornadoPullRadius", DefaultPullRadius,
                "旋转时吸附敌人的半径（米）。");
            _pullStrength = config.Bind(Section, "TornadoPullStrength", DefaultPullStrength,
                "吸附力度：每秒把敌人往角色方向拉近的速度（米/秒）。");
        }

        /// <summary>
        /// A missing entry counts as enabled.
        /// </summary>
        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// The negated comparison also rejects NaN. For example, a configured 0 or -5 yields 15,
        /// while a configured 8 yields 8.
        /// </summary>
        private static float PullRadius { get { return _pullRadius == null || !(_pullRadius.Value > 0f) ? DefaultPullRadius : _pullRadius.Value; } }
        private static float PullStrength { get { return _pullStrength == null || !(_pullStrength.Value > 0f) ? DefaultPullStrength : _pullStrength.Value; } }

        /// <summary>加载后补充一行启用状态。</summary>
        internal static string Summary()
        {
            // Returns an empty string when disabled, so appending the result adds nothing.
            if (!Enabled)
            {
                return "";
            }

            // The "0.#" format drops a trailing zero decimal, so a radius of 15 prints as "15" and
            // 12.5 prints as "12.5".
            return " [暴风猛击:中小体型朝漂泊者80m/s,无重力,石巨人排除,结束沿移动方向30m/s抛出0.7s,半径"
                   + PullRadius.ToString("0.#") + "m]";
        }

        /// <summary>挂载暴风猛击的两个 postfix：开始 → runner，结束 → 沿移动方向抛出。</summary>
        internal static void Patch(Harmony harmony)
        {
            // When disabled, no hooks are installed, so turning the setting on later has no effect
            // until Patch runs again.
            if (!Enabled)
            {
                Log(LogLevel.Info, "暴风猛击吸附：按配置保持原版。");
                return;
            }

            var onEnter = AccessTools.Method(typeof(TornadoSlam), "OnEnter");
            var onExit = AccessTools.Method(typeof(TornadoSlam), "OnExit");
            // This field is optional; a null result only makes GetLaunchDirection skip to its
            // velocity-based fallbacks.
            _currentDirectionField = AccessTools.Field(typeof(TornadoSlam), "currentDirection");
            if (_currentDirectionField == null)
            {
                Log(LogLevel.Warning, "暴风猛击抛出：取不到 TornadoSlam.currentDirection，将回退到漂泊者实际速度方向。");
            }

            // Both methods are required: if either is missing, neither is patched.
            if (onEnter == null || onExit == null)
            {
                Log(LogLevel.Error, "暴风猛击吸附补丁失败：取不到 TornadoSlam.OnEnter / OnExit。");
                return;
            }

            // The postfixes are looked up by their name strings, so renaming OnEnterPostfix or
            // OnExitPostfix breaks this lookup.
            harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(DrifterTornadoPull), "OnEnterPostfix")));
            harmony.Patch(onExit, postfix: new HarmonyMethod(AccessTools.Method(typeof(DrifterTornadoPull), "OnExitPostfix")));
            Log(LogLevel.Info, "补丁已挂载：TornadoSlam.OnEnter/OnExit <- DrifterTornadoPull（旋转吸附 "
                               + PullRadius.ToString("0.#") + "m 固定 80m/s；结束沿移动方向 30m/s 抛出 0.7s）。");
        }

        // ================================================================== 补丁：OnEnter / OnExit ==================================================================

        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                // Clients return here, so velocity and gravity are only changed where
                // NetworkServer is active.
                if (!Enabled || __instance == null || !UnityEngine.Networking.NetworkServer.active)
                {
                    return;
                }

                CharacterBody body = GetBodyFromState(__instance);
                if (body == null || body.gameObject == null)
                {
                    return;
                }

                // A runner left from an earlier entry is replaced. Its active flag is cleared
                // first because Destroy is deferred to the end of the frame, and the flag stops it
                // from driving enemies for another step.
                var oldRunner = body.gameObject.GetComponent<TornadoPullRunner>();
                if (oldRunner != null)
                {
                    oldRunner.active = false;
                    UnityEngine.Object.Destroy(oldRunner);
                }
                // A launch runner still counting down would overwrite the pull velocity in the
                // same physics steps, so it is removed as well.
                var oldLaunch = body.gameObject.GetComponent<TornadoLaunchRunner>();
                if (oldLaunch != null)
                {
                    UnityEngine.Object.Destroy(oldLaunch);
                }

                var runner = body.gameObject.AddComponent<TornadoPullRunner>();
                runner.owner = body;
                // The team is captured once, so later team changes are not followed. It becomes
                // None when the body has no TeamComponent.
                runner.team = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.None;
                runner.radius = PullRadius;
                runner.strength = PullStrength;
                runner.log = _log;

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "暴风猛击吸附：已启动 runner（半径 " + runner.radius.ToString("0.#") + "m；中小体型朝漂泊者固定 80m/s，受吸期间无重力，大体型不吸）。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so that a failure here never breaks the
                // original state's entry.
                Warn("暴风猛击吸附：OnEnter 挂 runner 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void OnExitPostfix(object __instance)
        {
            try
            {
                if (__instance == null || !UnityEngine.Networking.NetworkServer.active)
                {
                    return;
                }

                CharacterBody body = GetBodyFromState(__instance);
                if (body != null && body.gameObject != null)
                {
                    // Destroying the pull runner triggers its OnDestroy, which gives back gravity
                    // and removes fall-damage immunity for every enemy it held.
                    var runner = body.gameObject.GetComponent<TornadoPullRunner>();
                    if (runner != null)
                    {
                        runner.active = false;
                        UnityEngine.Object.Destroy(runner);
                    }

                    // 技能结束时取抛出方向。
                    Vector3 launchDirection = GetLaunchDirection(__instance, body);
                    var oldLaunch = body.gameObject.GetComponent<TornadoLaunchRunner>();
                    if (oldLaunch != null)
                    {
                        UnityEngine.Object.Destroy(oldLaunch);
                    }

                    // The launch uses the current PullRadius, so it covers the same area as the
                    // pull.
                    var launch = body.gameObject.AddComponent<TornadoLaunchRunner>();
                    launch.owner = body;
                    launch.team = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.None;
                    launch.radius = PullRadius;
                    launch.direction = launchDirection;
                    launch.log = _log;

                    if (_diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Info,
                            "暴风猛击结束：同半径 " + PullRadius.ToString("0.#") + "m 内非大体型敌人沿 "
                            + launchDirection.ToString() + " 以 30m/s 抛出 0.7s。");
                    }
                }
            }
            catch (Exception ex)
            {
                Warn("暴风猛击结束抛出：OnExit 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static Vector3 GetLaunchDirection(object state, CharacterBody body)
        {
            // Tries four sources in order: the state's currentDirection, the motor velocity, the
            // rigidbody velocity, then transform.forward. Each fallback is used only while the
            // vector so far is shorter than 0.01 m (squared length below 0.0001).
            Vector3 direction = Vector3.zero;
            if (state != null && _currentDirectionField != null)
            {
                object raw = _currentDirectionField.GetValue(state);
                if (raw is Vector3)
                {
                    direction = (Vector3)raw;
                }
            }

            if (direction.sqrMagnitude < 0.0001f && body != null && body.characterMotor != null)
            {
                direction = body.characterMotor.velocity;
            }
            if (direction.sqrMagnitude < 0.0001f && body != null && body.rigidbody != null)
            {
                direction = body.rigidbody.velocity;
            }
            if (direction.sqrMagnitude < 0.0001f && body != null)
            {
                direction = body.transform.forward;
            }

            // If every source is near zero, world forward is used. Otherwise the result is unit
            // length; for example, (3,0,4) becomes (0.6,0,0.8).
            return direction.sqrMagnitude < 0.0001f ? Vector3.forward : direction.normalized;
        }

        /// <summary>
        /// Builds a new list on every call. It holds one entry per hurtbox, so a body with several
        /// hurtboxes can appear more than once, and both runners deduplicate with their _seen sets.
        /// </summary>
        private static List<HurtBox> FindEnemies(Vector3 center, float radius, TeamIndex team)
        {
            var raw = new List<HurtBox>();
            var search = new SphereSearch
            {
                origin = center,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
            };
            search.RefreshCandidates();
            // Keeps only hurtboxes whose team is an enemy of the given team.
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team));
            search.GetHurtBoxes(raw);
            return raw;
        }

        /// <summary>
        /// 从技能状态实例按名取 characterBody（先找属性，再找字段，沿基类向上）。
        /// </summary>
        private static CharacterBody GetBodyFromState(object state)
        {
            if (state == null)
            {
                return null;
            }

            // Any reflection exception, such as an ambiguous match, is swallowed and the method
            // returns null.
            try
            {
                // At each level of the hierarchy, a property named characterBody is checked before
                // a field. The first non-null CharacterBody found while walking up through
                // BaseType is returned.
                for (Type t = state.GetType(); t != null; t = t.BaseType)
                {
                    PropertyInfo p = t.GetProperty("characterBody",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null)
                    {
                        var body = p.GetValue(state, null) as CharacterBody;
                        if (body != null)
                        {
                            return body;
                        }
                    }

                    FieldInfo f = t.GetField("characterBody",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null)
                    {
                        var body = f.GetValue(state) as CharacterBody;
                        if (body != null)
                        {
                            return body;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private static void Warn(string message)
        {
            Log(LogLevel.Warning, message);
        }

        /// <summary>
        /// Messages are dropped silently when Init has not provided a log source.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        // ================================================================== runner ==================================================================

        /// <summary>
        /// 挂在漂泊者 gameObject 上的吸附器。
        ///
        /// 每个物理帧把半径内的中小体型敌人的速度设为朝漂泊者的固定值；
        /// 首次接管时关掉其重力并登记落地伤害豁免，离开范围或销毁时复原。
        /// </summary>
        public sealed class TornadoPullRunner : MonoBehaviour
        {
            public CharacterBody owner;
            public TeamIndex team;
            public float radius = DefaultPullRadius;
            public float strength = DefaultPullStrength;
            public ManualLogSource log;

            /// <summary>
            /// Cleared by the postfixes just before Destroy, so FixedUpdate stops in the same frame
            /// even though the component lingers until the frame ends.
            /// </summary>
            internal bool active = true;

            private bool _logged;
            // 本帧仍在范围内的敌人；本帧没出现的 = 离开范围，复原其重力。
            private readonly HashSet<CharacterBody> _seen = new HashSet<CharacterBody>();
            /// <summary>
            /// Holds one record for each body whose gravity this runner turned off. This runner
            /// owns those changes and must undo them on restore.
            /// </summary>
            private readonly Dictionary<CharacterBody, GravityRecord> _gravity = new Dictionary<CharacterBody, GravityRecord>();
            /// <summary>
            /// A scratch list reused every step, so that restored bodies can be removed from
            /// _gravity without modifying the dictionary while iterating it.
            /// </summary>
            private readonly List<CharacterBody> _restore = new List<CharacterBody>();

            /// <summary>
            /// Stores the values from before the pull. motor or rigid stays null when the body
            /// lacks that component, so restoring touches only what was changed.
            /// </summary>
            private sealed class GravityRecord
            {
                public CharacterMotor motor;
                public float motorGravityScale;
                public Rigidbody rigid;
                public bool rigidUseGravity;
            }

            private const float BasePullSpeed = 80f;

            private void FixedUpdate()
            {
                try
                {
                    if (!active)
                    {
                        return;
                    }

                    // If the owner is gone or dead, the runner destroys itself; OnDestroy then
                    // restores every held enemy.
                    if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive)
                    {
                        Destroy(this);
                        return;
                    }

                    // The target is re-read every step, so the pull follows the Drifter as it
                    // moves.
                    Vector3 target = owner.corePosition;
                    // 固定朝向漂泊者的速度，每帧直接写入而不累加。
                    float speedCap = BasePullSpeed;

                    List<HurtBox> hurtBoxes = FindEnemies(target, radius, team);
                    // Cleared every step: after the loop, this set holds exactly the bodies still
                    // in range, which is what RestoreGravityForUnseen compares against.
                    _seen.Clear();
                    for (int i = 0; i < hurtBoxes.Count; i++)
                    {
                        HurtBox hurtBox = hurtBoxes[i];
                        if (hurtBox == null || hurtBox.healthComponent == null || !hurtBox.healthComponent.alive)
                        {
                            continue;
                        }

                        CharacterBody victim = hurtBox.healthComponent.body;
                        if (ExcludedPullBodies.IsExcluded(victim) || victim == null || victim == owner)
                        {
                            continue;
                        }

                        // 只接管 Human / Golem 体型，更大的保持原版。
                        if (victim.hullClassification > HullClassification.Golem)
                        {
                            continue;
                        }

                        // Add returns false for a second hurtbox of the same body, so each body is
                        // handled once per step. Because this runs before the active check, an
                        // inactive body that already has a record still counts as seen and keeps
                        // its gravity off.
                        if (!_seen.Add(victim))
                        {
                            continue;
                        }
                        if (!victim.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        Vector3 toTarget = target - victim.corePosition;
                        // Enemies within 0.01 m of the core are skipped to avoid normalizing a
                        // near-zero vector. They remain in _seen, so their gravity stays off and
                        // their last velocity is left as is.
                        if (toTarget.sqrMagnitude < 0.0001f)
                        {
                            continue;
                        }

                        // For example, with the Drifter's core at the origin and an enemy at
                        // (10,0,0), toTarget is (-10,0,0) and the velocity is (-80,0,0), whatever
                        // the distance.
                        Vector3 pullVelocity = toTarget.normalized * speedCap;
                        GravityRecord grav;
                        // The original values are snapshotted only on first contact. Later steps
                        // reuse the record, so the saved values are never overwritten with the
                        // zero this code has just set.
                        if (!_gravity.TryGetValue(victim, out grav))
                        {
                            grav = new GravityRecord();
                            CharacterMotor m = victim.characterMotor;
                            if (m != null)
                            {
                                grav.motor = m;
                                grav.motorGravityScale = m.gravityScale;
                                m.gravityScale = 0f;
                            }
                            Rigidbody rb = victim.rigidbody;
                            if (rb != null)
                            {
                                grav.rigid = rb;
                                grav.rigidUseGravity = rb.useGravity;
                                rb.useGravity = false;
                            }
                            _gravity.Add(victim, grav);
                            PullFallDamageImmunity.Add(victim);
                        }
                        // 直接给具体速度，不做累加。
                        if (victim.characterMotor != null)
                        {
                            // The motor takes priority and the rigidbody is used only when there
                            // is no motor. A body with neither has only its gravity changed.
                            victim.characterMotor.velocity = pullVelocity;
                        }
                        else if (victim.rigidbody != null)
                        {
                            victim.rigidbody.velocity = pullVelocity;
                        }
                    }

                    // Runs after the loop, so every body that left the radius, died or was
                    // filtered out this step regains its gravity and loses its immunity.
                    RestoreGravityForUnseen();

                    // Logged once per runner instance.
                    if (!_logged && log != null)
                    {
                        _logged = true;
                        log.Log(LogLevel.Info,
                            "暴风猛击吸附：runner 每帧把半径 " + radius.ToString("0.#") + "m 内非大体型敌人改为朝漂泊者固定 "
                            + speedCap.ToString("0.#") + " m/s，受吸期间关重力。");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops this runner for good; the Destroy call leads to
                    // OnDestroy, which restores all held enemies.
                    if (log != null)
                    {
                        log.Log(LogLevel.Warning, "暴风猛击吸附：runner 异常（已停止）—— " + ex.GetType().Name + " " + ex.Message);
                    }
                    Destroy(this);
                }
            }

            /// <summary>
            /// 把本帧不在范围内的敌人还原（恢复重力、取消落地伤害豁免）。
            /// </summary>
            private void RestoreGravityForUnseen()
            {
                // Uses two passes because removing entries from _gravity while enumerating it
                // would throw an InvalidOperationException.
                _restore.Clear();
                foreach (var kv in _gravity)
                {
                    if (!_seen.Contains(kv.Key))
                    {
                        _restore.Add(kv.Key);
                    }
                }
                for (int i = 0; i < _restore.Count; i++)
                {
                    CharacterBody body = _restore[i];
                    GravityRecord rec;
                    if (_gravity.TryGetValue(body, out rec))
                    {
                        RestoreGravity(body, rec);
                        _gravity.Remove(body);
                    }
                }
            }

            private void RestoreAllGravity()
            {
                foreach (var kv in _gravity)
                {
                    RestoreGravity(kv.Key, kv.Value);
                }
                _gravity.Clear();
            }

            private static void RestoreGravity(CharacterBody victim, GravityRecord rec)
            {
                if (rec == null)
                {
                    return;
                }

                // Immunity is removed even if the record holds neither a motor nor a rigidbody.
                PullFallDamageImmunity.Remove(victim);
                if (rec.motor != null)
                {
                    rec.motor.gravityScale = rec.motorGravityScale;
                }
                if (rec.rigid != null)
                {
                    rec.rigid.useGravity = rec.rigidUseGravity;
                }
            }

            /// <summary>
            /// Unity calls this on every removal path, including the postfixes, owner death, an
            /// exception, or the GameObject being destroyed. This makes sure no enemy is left
            /// without gravity.
            /// </summary>
            private void OnDestroy()
            {
                RestoreAllGravity();
            }
        }

        /// <summary>
        /// 暴风猛击结束后挂在漂泊者身上：在 LaunchDuration 内每个物理帧把同半径内中小体型敌人的速度
        /// 设为记录方向 × LaunchSpeed。
        /// </summary>
        public sealed class TornadoLaunchRunner : MonoBehaviour
        {
            private const float LaunchSpeed = 30f;
            /// <summary>
            /// For example, with a 0.02 s fixed step, the countdown lasts about 35 physics steps.
            /// </summary>
            private const float LaunchDuration = 0.7f;

            public CharacterBody owner;
            public TeamIndex team;
            public float radius = DefaultPullRadius;
            public Vector3 direction = Vector3.forward;
            public ManualLogSource log;

            private float _remaining = LaunchDuration;
            private bool _logged;
            /// <summary>
            /// Only deduplicates hurtboxes within a single step; nothing is tracked between steps,
            /// and this runner never changes gravity.
            /// </summary>
            private readonly HashSet<CharacterBody> _seen = new HashSet<CharacterBody>();

            private void FixedUpdate()
            {
                try
                {
                    if (_remaining <= 0f)
                    {
                        Destroy(this);
                        return;
                    }

                    if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive)
                    {
                        Destroy(this);
                        return;
                    }

                    // The direction is normalized again, so a non-unit value still gives 30 m/s,
                    // and a zero vector gives zero velocity.
                    Vector3 flightVelocity = direction.normalized * LaunchSpeed;
                    // The search is centered on the owner's current position each step, so enemies
                    // that come into range later are also launched, while those left outside stop
                    // being driven.
                    List<HurtBox> hurtBoxes = FindEnemies(owner.corePosition, radius, team);
                    _seen.Clear();
                    for (int i = 0; i < hurtBoxes.Count; i++)
                    {
                        HurtBox hurtBox = hurtBoxes[i];
                        if (hurtBox == null || hurtBox.healthComponent == null || !hurtBox.healthComponent.alive)
                        {
                            continue;
                        }

                        CharacterBody victim = hurtBox.healthComponent.body;
                        if (ExcludedPullBodies.IsExcluded(victim) || victim == null || victim == owner
                            || victim.hullClassification > HullClassification.Golem
                            || !_seen.Add(victim)
                            || !victim.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        if (victim.characterMotor != null)
                        {
                            victim.characterMotor.velocity = flightVelocity;
                        }
                        else if (victim.rigidbody != null)
                        {
                            victim.rigidbody.velocity = flightVelocity;
                        }
                    }

                    // Destroy is deferred, so the one-time log below still runs in the final step.
                    _remaining -= Time.fixedDeltaTime;
                    if (_remaining <= 0f)
                    {
                        Destroy(this);
                    }

                    if (!_logged && log != null)
                    {
                        _logged = true;
                        log.Log(LogLevel.Info,
                            "暴风猛击抛出：每帧把半径 " + radius.ToString("0.#") + "m 内非大体型敌人设为 "
                            + direction.ToString() + " × " + LaunchSpeed.ToString("0.#") + " m/s，持续 "
                            + LaunchDuration.ToString("0.#") + "s。");
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.Log(LogLevel.Warning, "暴风猛击抛出：runner 异常（已停止）—— " + ex.GetType().Name + " " + ex.Message);
                    }
                    Destroy(this);
                }
            }
        }
    }
}
