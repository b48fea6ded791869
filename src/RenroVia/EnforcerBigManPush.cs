/*
 * Adds a server-side body shove to Enforcer2Body. A postfix on CharacterBody.FixedUpdate attaches
 * one BigManPushRunner to each such body. On each physics step the runner first drives any pushes
 * in progress by writing the victim's velocity away from the enforcer. It then, if the enforcer
 * has move input and horizontal speed, scans every CharacterBody for an enemy that is close,
 * alive, human-hull, light and not flagged. Each such enemy is hit once with damage plus a stun
 * and given a timed push record. The runner destroys itself when its owner dies or anything
 * throws.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RenroVia
{
    // 执行者 Enforcer2Body 的地面横推：玩家用方向键移动执行者撞到可推的小体型敌人，
    // 就把它朝远离执行者的方向推 0.4s，并造成一次基础伤害 + 1s 眩晕。
    //
    // 只在服务端运行。
    internal static class EnforcerBigManPush
    {
        private const string EnforcerBodyName = "Enforcer2Body";
        /// <summary>
        /// The comparison is strict, so a mass of exactly 300 is not pushable.
        /// </summary>
        private const float JavelinMassLimit = 300f;              // 只有质量严格小于此值的单位可推。
        private const int UnmovableFlag = 1 << 16;                // CharacterBody.bodyFlags 的 1<<16 位：带此位的单位不推。
        /// <summary>
        /// Example: radii of 1 and 0.5 give a reach of 1.75, and any centre distance beyond that is
        /// not contact.
        /// </summary>
        private const float ContactMargin = 0.25f;                // 接触判定在两者半径之和外再放宽的距离。
        private const float MaxVerticalGap = 2.5f;                // 接触允许的高度差。
        /// <summary>
        /// These are squared thresholds: an input magnitude of 0.1 and a horizontal speed of 0.5
        /// m/s.
        /// </summary>
        private const float MinimumMoveInputSqr = 0.01f;          // 需要有移动输入。
        private const float MinimumMoveSpeedSqr = 0.25f;          // 需要有水平移速，排除静止下原地重叠。
        private const float PushDuration = 0.4f;                  // 推离持续时间。
        private const float DamageCoefficient = 1f;               // 基础伤害 1×、proc 0：不触发武器和物品的额外效果。
        private const float ProcCoefficient = 0f;                 // 见上。

        private static ManualLogSource _log;
        /// <summary>
        /// Looked up lazily and retried on each call until BodyCatalog returns a real index.
        /// </summary>
        private static BodyIndex _enforcerIndex = BodyIndex.None;

        // 只把前 3 次诊断写进日志。
        private static int _diagCount;
        private const int DiagnosticCount = 3;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [大块头:方向键移动撞开小体型敌人,0.4s推力/100%伤害/1s眩晕]";
        }

        internal static void Patch(Harmony harmony)
        {
            var fixedUpdate = AccessTools.Method(typeof(CharacterBody), "FixedUpdate");
            var postfix = AccessTools.Method(typeof(EnforcerBigManPush), nameof(FixedUpdatePostfix));
            if (fixedUpdate == null || postfix == null)
            {
                Log(LogLevel.Error, "大块头推敌补丁失败：取不到 CharacterBody.FixedUpdate。");
                return;
            }

            harmony.Patch(fixedUpdate, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.FixedUpdate <- EnforcerBigManPush"
                                  + "（执行者方向键移动撞开月刃标枪可穿透的小敌人，0.4s 推力 / 100% 伤害 / 1s 眩晕）。");
        }

        // ---------- CharacterBody.FixedUpdate：仅给执行者实例挂 runner ----------

        private static void FixedUpdatePostfix(CharacterBody __instance)
        {
            try
            {
                // Only the server attaches runners, so pushes and damage are never applied by
                // clients.
                if (__instance == null || __instance.gameObject == null || !NetworkServer.active)
                    return;

                if (_enforcerIndex == BodyIndex.None)
                    _enforcerIndex = BodyCatalog.FindBodyIndex(EnforcerBodyName);
                if (_enforcerIndex == BodyIndex.None || __instance.bodyIndex != _enforcerIndex)
                    return;

                // 还没有 runner 才挂一个。
                if (__instance.gameObject.GetComponent<BigManPushRunner>() == null)
                {
                    var runner = __instance.gameObject.AddComponent<BigManPushRunner>();
                    // Set right after AddComponent. If owner were left null, the runner's first
                    // FixedUpdate would destroy it.
                    runner.owner = __instance;
                    runner.log = _log;
                }
            }
            catch (Exception ex)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "大块头推敌：挂 runner 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Requires all of: alive, Human hull, the 1&lt;&lt;16 flag clear, and mass below the
        /// limit. Rigidbody mass is preferred over the motor's. A body with neither keeps infinite
        /// mass and is never pushable.
        /// </summary>
        private static bool IsJavelinPierceable(CharacterBody victim)
        {
            if (victim == null || victim.healthComponent == null || !victim.healthComponent.alive)
                return false;
            if (victim.hullClassification != HullClassification.Human)
                return false;
            if (((int)victim.bodyFlags & UnmovableFlag) != 0)
                return false;

            float mass = float.PositiveInfinity;
            if (victim.rigidbody != null)
                mass = victim.rigidbody.mass;
            else if (victim.characterMotor != null)
                mass = victim.characterMotor.mass;
            return mass < JavelinMassLimit;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }

        // 每个执行者各挂一个；执行者死亡或丢失时自行销毁。
        public sealed class BigManPushRunner : MonoBehaviour
        {
            public CharacterBody owner;
            public ManualLogSource log;

            // 推力速度 = 撞击那一帧执行者的移速；同一 victim 正在受推时不刷新速度或计时。
            private readonly Dictionary<CharacterBody, PushRecord> _pushes = new Dictionary<CharacterBody, PushRecord>();
            /// <summary>
            /// Expired keys are collected here and removed after the loop, because removing from
            /// the dictionary while enumerating it would throw.
            /// </summary>
            private readonly List<CharacterBody> _expired = new List<CharacterBody>();
            private bool _logged;

            private void FixedUpdate()
            {
                try
                {
                    // Self-destruction also discards every pending push, so victims simply stop
                    // receiving velocity writes.
                    if (owner == null || owner.gameObject == null || owner.healthComponent == null || !owner.healthComponent.alive)
                    {
                        Destroy(this);
                        return;
                    }

                    // Existing pushes run before the scan, so a victim hit during this step gets
                    // its first velocity write on the next step.
                    ApplyPushes();
                    TryPushNearby();

                    if (!_logged && log != null)
                    {
                        _logged = true;
                        log.LogInfo("大块头推敌：runner 已启动，方向键移动接触月刃可穿透的小敌人时推离 0.4s，伤害 100%×proc0 并眩晕 1s。");
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.LogWarning("大块头推敌：runner 异常（已停止）—— " + ex.GetType().Name + " " + ex.Message);
                    // After destruction, the GetComponent check in the postfix will attach a fresh
                    // runner on a later step.
                    Destroy(this);
                }
            }

            private void ApplyPushes()
            {
                if (_pushes.Count == 0)
                    return;

                _expired.Clear();
                foreach (var pair in _pushes)
                {
                    var victim = pair.Key;
                    var push = pair.Value;
                    // A destroyed victim compares equal to null under Unity's rules but stays a
                    // dictionary key, so it can still be removed below.
                    if (victim == null || victim.healthComponent == null || !victim.healthComponent.alive)
                    {
                        _expired.Add(victim);
                        continue;
                    }

                    // 每帧沿执行者 → 受害者的方向推。
                    Vector3 away = victim.corePosition - owner.corePosition;
                    if (away.sqrMagnitude < 0.0001f)
                        away = owner.transform.forward; // 两者重合时退回执行者朝向。
                    // Speed is fixed when the push starts, while the direction is recomputed each
                    // step as the victim and enforcer move.
                    Vector3 offset = away.normalized * push.speed;

                    // 推离期间每帧直接写 velocity。
                    var motor = victim.characterMotor;
                    // The motor is preferred. Without either a motor or a rigidbody, the record
                    // still counts down but nothing moves.
                    if (motor != null)
                        motor.velocity = offset;
                    else if (victim.rigidbody != null)
                        victim.rigidbody.velocity = offset;

                    // Example: with a 0.02 s fixed step, 0.4 s lasts 20 steps before the record
                    // expires.
                    push.remaining -= Time.fixedDeltaTime;
                    if (push.remaining <= 0f)
                        _expired.Add(victim);
                }

                for (int i = 0; i < _expired.Count; i++)
                    _pushes.Remove(_expired[i]);
            }

            private void TryPushNearby()
            {
                if (owner.inputBank == null || owner.inputBank.moveVector.sqrMagnitude < MinimumMoveInputSqr)
                    return;

                Vector3 velocity = owner.characterMotor != null ? owner.characterMotor.velocity
                                   : owner.rigidbody != null ? owner.rigidbody.velocity
                                   : Vector3.zero;
                // Only horizontal speed counts, so falling or jumping in place does not trigger a
                // push.
                if (velocity.x * velocity.x + velocity.z * velocity.z < MinimumMoveSpeedSqr)
                    return;

                var enemyTeams = owner.teamComponent != null ? TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex) : default(TeamMask);
                foreach (var victim in CharacterBody.readOnlyInstancesList)
                {
                    if (victim == null || victim == owner || !IsJavelinPierceable(victim))
                        continue;
                    if (victim.teamComponent == null || owner.teamComponent == null || !enemyTeams.HasTeam(victim.teamComponent.teamIndex))
                        continue;
                    // A victim already being pushed is skipped, so it takes no repeat damage and
                    // no timer refresh until its record expires.
                    if (_pushes.ContainsKey(victim))
                        continue;

                    Vector3 delta = victim.corePosition - owner.corePosition;
                    // The height gap is tested separately, so a body directly above or below
                    // within reach still needs a gap of 2.5 or less.
                    if (Mathf.Abs(delta.y) > MaxVerticalGap)
                        continue;

                    float reach = owner.radius + victim.radius + ContactMargin;
                    // Squared distances are compared to avoid a square root.
                    if (delta.sqrMagnitude > reach * reach)
                        continue;

                    Push(victim);
                }
            }

            private void Push(CharacterBody victim)
            {
                // Uses the moveSpeed stat rather than the measured velocity, so push strength does
                // not depend on how fast the enforcer was actually moving in that step.
                float pushSpeed = owner.moveSpeed;
                var damageInfo = new DamageInfo
                {
                    damage = owner.damage * DamageCoefficient,
                    attacker = owner.gameObject,
                    inflictor = owner.gameObject,
                    position = victim.corePosition,
                    force = Vector3.zero,
                    crit = false,
                    procCoefficient = ProcCoefficient,
                    damageType = DamageType.Stun1s
                };
                // Damage is dealt before the record is stored. If the hit kills the victim,
                // ApplyPushes drops the record on the next step.
                victim.healthComponent.TakeDamage(damageInfo);

                _pushes[victim] = new PushRecord
                {
                    remaining = PushDuration,
                    speed = pushSpeed
                };

                // Reads and increments the outer class's counter, which is shared with the
                // postfix's error logging.
                if (log != null && EnforcerBigManPush._diagCount < EnforcerBigManPush.DiagnosticCount)
                {
                    EnforcerBigManPush._diagCount++;
                    log.LogInfo("大块头推敌：撞开 " + victim.gameObject.name + "，推力 " + pushSpeed.ToString("0.#")
                                + " m/s × " + EnforcerBigManPush.PushDuration.ToString("0.#") + "s，伤害 " + damageInfo.damage.ToString("0.#") + "（proc 0）+ 眩晕 1s。");
                }
            }

            /// <summary>
            /// A class rather than a struct, because ApplyPushes decrements remaining through the
            /// value fetched from the dictionary, and a struct copy would not persist that change.
            /// </summary>
            private sealed class PushRecord
            {
                public float remaining;
                public float speed;
            }
        }
    }
}
