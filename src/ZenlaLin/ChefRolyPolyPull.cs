/*
 * Makes the boosted Chef roll pull nearby enemies toward the Chef for as long as the roll state
 * lasts. Patch installs two Harmony postfixes on the RolyPoly state. On the server, the
 * StartRolyPoly postfix attaches a ChefRolyPullRunner component to the Chef's body when hasBoost
 * is true, and the OnExit postfix removes it. Each physics tick the runner searches a sphere and
 * sets every eligible enemy's velocity straight at the Chef. While an enemy is held, its gravity
 * is off; the runner keeps the original values and puts them back when the enemy leaves the radius
 * or the runner is destroyed. Init binds the config entries read by Patch and the postfixes;
 * without it, Enabled counts as true and the radius falls back to 15 m.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RallaTra.Shared;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenlaLin
{
    /// <summary>
    /// 「实用技能.翻滚」分组：让【强化版】翻滚在旋转的整段时间里持续吸附周围的敌人。
    /// 翻滚转得多久，吸力就持续多久。结束时不抛出，也不造成伤害，只是吸附。
    ///
    ///   给强化版翻滚（EntityStates.Chef.RolyPoly，hasBoost）挂一个 runner。
    ///   runner 在 FixedUpdate 里每帧用 SphereSearch 找半径内的敌人。
    ///   大体型跳过；其余直接设 <c>characterMotor.velocity = dir * 80</c>，把它们吸向厨师身体。
    ///   受吸期间关重力，离开吸附范围或 runner 销毁后逐个恢复。
    ///
    /// ★ 作用范围：只对【强化版翻滚】（hasBoost = true）生效，非强化版保持原样。
    ///
    /// ★ 半径取自配置（默认 15m）。
    ///
    /// ★ 改动只写进角色实例，不碰共享字段；厨师死亡或状态结束时立即清理。
    /// </summary>
    internal static class ChefRolyPolyPull
    {
        private const string Section = "实用技能.翻滚";
        private const string RolyPolyTypeName = "EntityStates.Chef.RolyPoly";

        /// <summary>吸附半径的默认值（米），配置无效时也用它。</summary>
        private const float DefaultPullRadius = 15f;

        /// <summary>
        /// Bound in Init and read through Enabled and PullRadius, which treat a missing entry as
        /// enabled and as the default radius.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ManualLogSource _log;
        /// <summary>
        /// Resolved in Patch; IsBoosted returns false while it is null.
        /// </summary>
        private static FieldInfo _hasBoost; // RolyPoly.hasBoost

        /// <summary>
        /// Counts runner starts logged so far; only the first DiagnosticCount starts write the info
        /// line, and the count is never reset.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 3;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "RolyPolyPullEnabled", true,
                "是否让强化版「翻滚 / RolyPoly」在旋转时像漂泊者暴风猛击一样持续吸附周围敌人（结束不抛出）。");
            _radius = config.Bind(Section, "RolyPolyPullRadius", DefaultPullRadius,
                "强化翻滚旋转时吸附敌人的半径（米）。");
        }

        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// A missing or non-positive radius falls back to the default: a configured -2 or 0 gives
        /// 15, and a configured 20 gives 20.
        /// </summary>
        private static float PullRadius { get { return (_radius == null || _radius.Value <= 0) ? DefaultPullRadius : _radius.Value; } }

        /// <summary>
        /// Returns an empty string when disabled; the radius is formatted with one optional
        /// decimal, so 15 shows as 15 and 12.5 as 12.5.
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled) return "";
            return " [强化翻滚:旋转吸附" + PullRadius.ToString("0.#") + "m/结束不抛出]";
        }

        internal static void Patch(Harmony harmony)
        {
            // When disabled at patch time nothing is installed, so the RolyPoly state runs
            // unchanged for the session whatever the setting reads later.
            if (!Enabled)
            {
                Log(LogLevel.Info, "强化翻滚吸附：按配置保持原版，不挂补丁。");
                return;
            }

            var stateType = AccessTools.TypeByName(RolyPolyTypeName);
            if (stateType == null)
            {
                Log(LogLevel.Error, "强化翻滚吸附补丁失败：找不到 " + RolyPolyTypeName + "。");
                return;
            }
            // All three members must resolve; if any is missing the method returns before patching
            // either method, so the feature is installed fully or not at all.
            _hasBoost = AccessTools.Field(stateType, "hasBoost");
            var startMethod = AccessTools.Method(stateType, "StartRolyPoly");
            var onExit = AccessTools.Method(stateType, "OnExit");

            if (_hasBoost == null || startMethod == null || onExit == null)
            {
                Log(LogLevel.Error, "强化翻滚吸附补丁失败：取不到 hasBoost / StartRolyPoly / OnExit。");
                return;
            }

            harmony.Patch(startMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefRolyPolyPull), nameof(StartRolyPolyPostfix))));
            harmony.Patch(onExit,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefRolyPolyPull), nameof(OnExitPostfix))));

            Log(LogLevel.Info, "补丁已挂载：" + RolyPolyTypeName + ".StartRolyPoly/OnExit <- ChefRolyPolyPull" +
                               "（旋转吸附 " + PullRadius.ToString("0.#") + "m，固定 80m/s，结束不抛出）。");
        }

        /// <summary>
        /// Runs after StartRolyPoly. Only the server attaches a runner, and only for the boosted
        /// roll; on clients the state runs unchanged. Exceptions are logged as warnings and
        /// swallowed so the roll itself continues.
        /// </summary>
        private static void StartRolyPolyPostfix(object __instance)
        {
            try
            {
                if (!Enabled || __instance == null || !NetworkServer.active) return;
                if (!IsBoosted(__instance)) return;   // 只对强化版生效

                var body = GetBodyFromState(__instance);
                if (body == null || body.gameObject == null) return;

                // Removes any runner left on this body before adding a new one, so a body never
                // has two runners pulling at once.
                RemoveRunner(body);
                var runner = body.gameObject.AddComponent<ChefRolyPullRunner>();
                runner.owner = body;
                // Stores the Chef's team so FindEnemies can filter by its enemy teams; a body
                // without a team component uses TeamIndex.None.
                runner.team = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.None;
                runner.radius = PullRadius;
                runner.log = _log;

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "强化翻滚吸附：已启动 runner（半径 " + runner.radius.ToString("0.#") +
                                       "m；非大体型朝厨师固定 80m/s，受吸期间无重力）。");
                }
            }
            catch (Exception ex)
            {
                Warn("强化翻滚吸附：StartRolyPoly 挂 runner 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after OnExit without checking Enabled or the server flag, so a runner is removed
        /// whenever the state ends; on a body without a runner it does nothing.
        /// </summary>
        private static void OnExitPostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                var body = GetBodyFromState(__instance);
                if (body != null) RemoveRunner(body);
            }
            catch (Exception ex)
            {
                Warn("强化翻滚吸附：OnExit 清理异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void RemoveRunner(CharacterBody body)
        {
            if (body == null || body.gameObject == null) return;
            var runner = body.gameObject.GetComponent<ChefRolyPullRunner>();
            if (runner != null)
            {
                // Clearing active stops the runner's FixedUpdate at once, because Unity's Destroy
                // only takes effect after the current frame; OnDestroy then restores gravity.
                runner.active = false;
                UnityEngine.Object.Destroy(runner);
            }
        }

        private static bool IsBoosted(object state)
        {
            if (_hasBoost == null || state == null) return false;
            // Only a boxed bool true counts as boosted; null or any other type reads as not
            // boosted.
            object v = _hasBoost.GetValue(state);
            return v is bool && (bool)v;
        }

        /// <summary>用 SphereSearch 搜一圈敌方 hurtbox。</summary>
        private static List<HurtBox> FindEnemies(Vector3 center, float radius, TeamIndex team)
        {
            // A body can show up through several hurtboxes; the runner's _seen set skips the
            // repeats.
            var list = new List<HurtBox>();
            var search = new SphereSearch
            {
                origin = center,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            search.RefreshCandidates();
            // Keeps only hurtboxes on teams that TeamMask.GetEnemyTeams reports as hostile to the
            // given team.
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team));
            search.GetHurtBoxes(list);
            return list;
        }

        /// <summary>从状态实例上取 characterBody（EntityState 基类的 characterBody 属性）。</summary>
        private static CharacterBody GetBodyFromState(object state)
        {
            // Walks the type and each base type, trying a characterBody property before a field
            // with that name; the first non-null CharacterBody wins. Any reflection exception ends
            // the search and returns null.
            if (state == null) return null;
            try
            {
                Type t = state.GetType();
                while (t != null)
                {
                    var prop = t.GetProperty("characterBody", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        var v = prop.GetValue(state, null) as CharacterBody;
                        if (v != null) return v;
                    }
                    var field = t.GetField("characterBody", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var v = field.GetValue(state) as CharacterBody;
                        if (v != null) return v;
                    }
                    t = t.BaseType;
                }
            }
            catch { }
            return null;
        }

        private static void Warn(string message) { Log(LogLevel.Warning, message); }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// 每帧把半径内的非大体型敌人以固定 80m/s 朝厨师身体吸过去；受吸期间关重力，结束不抛出。
        /// 大体型不吸。
        /// </summary>
        public sealed class ChefRolyPullRunner : MonoBehaviour
        {
            /// <summary>
            /// Written directly into each pulled enemy's velocity every tick, so every pulled enemy
            /// approaches at the same speed regardless of mass or distance.
            /// </summary>
            private const float PullSpeed = 80f;

            public CharacterBody owner;
            public TeamIndex team;
            /// <summary>
            /// Overwritten by StartRolyPolyPostfix with PullRadius right after AddComponent.
            /// </summary>
            public float radius = DefaultPullRadius;
            public ManualLogSource log;

            // 被吸住的敌人 -> 原始重力状态。受吸期间：
            //   · CharacterMotor ：gravityScale = 0；
            //   · Rigidbody     ：useGravity = false。
            // 离开吸附范围 / runner 销毁时逐个还原原始重力。
            internal bool active = true;
            /// <summary>
            /// Bodies pulled in the current tick; cleared at the start of each FixedUpdate and
            /// compared against _gravity afterwards.
            /// </summary>
            private readonly HashSet<CharacterBody> _seen = new HashSet<CharacterBody>();
            private readonly Dictionary<CharacterBody, GravityRecord> _gravity = new Dictionary<CharacterBody, GravityRecord>();
            /// <summary>
            /// Scratch list reused each tick by RestoreGravityForUnseen.
            /// </summary>
            private readonly List<CharacterBody> _restore = new List<CharacterBody>();
            private bool _logged;

            private void FixedUpdate()
            {
                try
                {
                    if (!active) return;
                    // If the Chef is gone or dead, the runner destroys itself; OnDestroy then
                    // returns gravity to every body it was holding.
                    if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive)
                    {
                        Destroy(this);
                        return;
                    }

                    Vector3 center = owner.corePosition;
                    var hits = FindEnemies(center, radius, team);
                    _seen.Clear();
                    for (int i = 0; i < hits.Count; i++)
                    {
                        var hurtBox = hits[i];
                        // Dead or unresolved hurtboxes are skipped before reaching _seen, so a
                        // target that dies mid-pull has its gravity restored this same tick.
                        if (hurtBox == null || hurtBox.healthComponent == null || !hurtBox.healthComponent.alive) continue;
                        var target = hurtBox.healthComponent.body;
                        // 排除表里的敌人不吸。
                        if (ExcludedPullBodies.IsExcluded(target)) continue;
                        if (target == null || target == owner) continue;
                        // 大体型跳过吸附。
                        if (target.hullClassification > HullClassification.Golem) continue;
                        // Later hurtboxes of a body already handled this tick are skipped; the
                        // body is in _seen from here on, even if a check below skips it.
                        if (!_seen.Add(target)) continue;
                        if (!target.gameObject.activeInHierarchy) continue;

                        Vector3 toOwner = center - target.corePosition;
                        // A target sitting at the Chef's core has no usable direction, so it is
                        // left alone this tick while keeping its zero gravity.
                        if (toOwner.sqrMagnitude < 0.0001f) continue;

                        // Example: a target 3 m along x and 4 m along z from the Chef's core gives
                        // toOwner (3,0,4), length 5, direction (0.6,0,0.8) and velocity (48,0,64).
                        Vector3 moveVel = toOwner.normalized * PullSpeed;

                        GravityRecord rec;
                        // Gravity is switched off and the original values saved only on the first
                        // tick a body is caught; later ticks reuse the record, so the saved values
                        // are never replaced by the zeroed ones.
                        if (!_gravity.TryGetValue(target, out rec))
                        {
                            rec = new GravityRecord();
                            var motor = target.characterMotor;
                            if (motor != null)
                            {
                                rec.motor = motor;
                                rec.motorGravityScale = motor.gravityScale;
                                motor.gravityScale = 0f;
                            }
                            var rb = target.rigidbody;
                            if (rb != null)
                            {
                                rec.rigid = rb;
                                rec.rigidUseGravity = rb.useGravity;
                                rb.useGravity = false;
                            }
                            _gravity[target] = rec;
                            PullFallDamageImmunity.Add(target); // ★ 吸附取消重力开始 -> 免疫摔落
                        }

                        // 直接驱动 motor.velocity（没有 motor 时改 rigidbody.velocity）。
                        var targetMotor = target.characterMotor;
                        // Velocity is overwritten each tick rather than added to, so the enemy's
                        // own movement is replaced while it stays in range.
                        if (targetMotor != null) targetMotor.velocity = moveVel;
                        else
                        {
                            var targetRigidbody = target.rigidbody;
                            if (targetRigidbody != null) targetRigidbody.velocity = moveVel;
                        }
                    }

                    // Runs after the scan so any body caught in an earlier tick but missing from
                    // _seen now gets its gravity back.
                    RestoreGravityForUnseen();

                    if (!_logged && log != null)
                    {
                        _logged = true;
                        log.Log(LogLevel.Info, "强化翻滚吸附：runner 每帧把半径 " + radius.ToString("0.#") +
                                               "m 内非大体型敌人改为朝厨师固定 " + PullSpeed.ToString("0.#") + " m/s，受吸期间关重力；结束不抛出。");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the pull for this roll; Destroy triggers OnDestroy, which
                    // restores gravity for all held bodies.
                    if (log != null) log.Log(LogLevel.Warning, "强化翻滚吸附：runner 异常（已停止）—— " + ex.GetType().Name + " " + ex.Message);
                    Destroy(this);
                }
            }

            /// <summary>本帧不在吸附范围内的敌人从 _gravity 里摘掉并还原重力；只复用容器，不重新分配。</summary>
            private void RestoreGravityForUnseen()
            {
                _restore.Clear();
                foreach (var kv in _gravity)
                {
                    if (!_seen.Contains(kv.Key)) _restore.Add(kv.Key);
                }

                // Removals happen in this second pass because _gravity can't be changed inside its
                // own foreach.
                for (int i = 0; i < _restore.Count; i++)
                {
                    var victim = _restore[i];
                    GravityRecord rec;
                    if (_gravity.TryGetValue(victim, out rec))
                    {
                        RestoreGravity(victim, rec);
                        _gravity.Remove(victim);
                    }
                }
            }

            /// <summary>runner 销毁时：把所有还被吸着的敌人一并还原重力。</summary>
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
                // Restores only the parts that were recorded: a body with a motor gets its
                // gravityScale back, and one with a rigidbody gets its useGravity flag back. A
                // body with both gets both.
                if (rec == null) return;
                PullFallDamageImmunity.Remove(victim); // ★ 吸附结束 -> 恢复摔落受损（与还原重力同步）
                if (rec.motor != null) rec.motor.gravityScale = rec.motorGravityScale;
                if (rec.rigid != null) rec.rigid.useGravity = rec.rigidUseGravity;
            }

            /// <summary>
            /// Unity calls this on every destruction path, whether it is RemoveRunner, the owner
            /// dying, an exception in FixedUpdate, or the Chef's GameObject being destroyed.
            /// </summary>
            private void OnDestroy()
            {
                RestoreAllGravity();
            }

            /// <summary>
            /// Holds what was changed on one body: null for a component the body lacked, otherwise
            /// the value it had before the pull.
            /// </summary>
            private sealed class GravityRecord
            {
                public CharacterMotor motor;
                public float motorGravityScale;
                public Rigidbody rigid;
                public bool rigidUseGravity;
            }

        }
    }
}
