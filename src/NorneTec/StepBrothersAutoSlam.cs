/*
 * Fires a ChargedClubSwing-style blast when a fully charged ClubSwing3 is followed by a
 * StepBrothers dash that hits something. A postfix on ClubSwing3.FixedUpdate records each body's
 * charge and the time it was read. A postfix on StepBrothers.FixedUpdate waits for `hasHit`, then
 * checks that the recorded charge is full, recent and not under lock. If so, it clears the record,
 * starts a lock window and calls Detonate, which builds a BlastAttack at the body from static
 * fields of ChargedClubSwing. A postfix on ChargedClubSwing.OnEnter clears the record when the
 * normal slam goes out. During the lock, the ClubSwing3 postfix can cancel the held charge on the
 * body with authority.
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
    /// 「蓄力重击」（ClubSwing3）完全蓄满后，如果玩家用 SHIFT「兄弟之路」（StepBrothers）
    /// 撞到了敌人，就立刻在撞击点按 ChargedClubSwing 的参数引爆这记蓄力重击。
    /// </summary>
    public static class StepBrothersAutoSlam
    {
        private const string Section = "FalseSon";

        /// <summary>
        /// Default window in seconds between the last charge reading and the hit.
        /// </summary>
        private const float DefaultMemorySeconds = 3f;

        // 砸完之后的封锁窗口。兄弟之路是一串连续冲刺，段与段之间角色会短暂
        // 回到蓄力状态并很快再次蓄满，没有这段封锁就会每一段冲刺都砸出一次。
        private const float DefaultLockSeconds = 1.5f;

        /// <summary>
        /// Charge counts as full from this value up, so a reading that stops just short of 1 still
        /// qualifies.
        /// </summary>
        private const float OverchargeThreshold = 0.999f;
        private const float LogThrottle = 3f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _memorySeconds;
        private static ConfigEntry<float> _lockSeconds;
        private static ConfigEntry<bool> _consumeCharge;
        private static ManualLogSource _log;

        private static readonly Type ClubSwing3Type = AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");
        private static readonly Type ChargedSwingType = AccessTools.TypeByName("EntityStates.FalseSon.ChargedClubSwing");
        private static readonly Type StepBrothersType = AccessTools.TypeByName("EntityStates.FalseSon.StepBrothers");

        /// <summary>
        /// Left null when ClubSwing3 cannot be found. Patch then stops before hooking anything.
        /// </summary>
        private static readonly MethodInfo ChargeGetter = ClubSwing3Type == null ? null : AccessTools.PropertyGetter(ClubSwing3Type, "charge");
        private static readonly MethodInfo HasHitGetter = StepBrothersType == null ? null : AccessTools.PropertyGetter(StepBrothersType, "hasHit");
        private static readonly MethodInfo BodyGetter = AccessTools.PropertyGetter(typeof(EntityState), "characterBody");
        /// <summary>
        /// The EntityState `outer` field. CancelCharge reads it to reach the state machine that
        /// owns the charging state.
        /// </summary>
        private static readonly FieldInfo OuterField = AccessTools.Field(typeof(EntityState), "outer");

        // 一律按 body 的实例 ID 记录。
        private static readonly Dictionary<int, float> ChargeOf = new Dictionary<int, float>();
        /// <summary>
        /// `Time.time` of the last reading in ChargeOf. StepBrothersFixedUpdatePostfix compares it
        /// with the memory window.
        /// </summary>
        private static readonly Dictionary<int, float> ChargeAt = new Dictionary<int, float>();
        /// <summary>
        /// End of each body's lock window. Entries are never removed; IsLocked just compares them
        /// with the current time.
        /// </summary>
        private static readonly Dictionary<int, float> LockUntil = new Dictionary<int, float>();

        private static float _lastLogAt = -999f;
        private static float _lastCancelLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "StepBrothersAutoSlamEnabled", true,
                "「蓄力重击」完全蓄满时，若用 SHIFT「兄弟之路」并撞到敌人，是否立刻自动把这记蓄力重击打出来。");
            _memorySeconds = cfg.Bind(Section, "StepBrothersAutoSlamMemorySeconds", DefaultMemorySeconds,
                "蓄满之后多久（秒）之内撞到敌人还算数。0 = 不限时。");
            _lockSeconds = cfg.Bind(Section, "StepBrothersAutoSlamLockSeconds", DefaultLockSeconds,
                "引爆之后多久（秒）之内不会再引爆第二次。\n兄弟之路是一串连续冲刺，段与段之间角色会短暂回到蓄力状态并很快再次蓄满，\n这段封锁就是为了防止「每一次冲刺都再引爆一次」。建议 ≥ 一次兄弟之路的总时长。");
            _consumeCharge = cfg.Bind(Section, "StepBrothersAutoSlamConsumeCharge", true,
                "引爆之后，是否把还捏在手里的那记蓄力一并作废（直接退出蓄力状态）。\ntrue = 撞到敌人的那一下就是这记蓄力重击，不用再松手补一发；\nfalse = 只额外引爆一次，蓄力还留在手里，松手可以再砸一发。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [兄弟之路:不自动砸]";
            }
            var memory = MemorySeconds();
            // The memory part is left out of the summary when the value is 0 or less, because that
            // means no time limit.
            return " [兄弟之路:蓄满命中原地引爆" + (memory > 0 ? "（记忆 " + memory.ToString("0.##") + "s）" : "")
                + " / 一次冲刺只炸一次（封锁 " + LockSeconds().ToString("0.##") + "s）"
                + (ConsumeCharge() ? " / 炸完作废蓄力" : "") + "]";
        }

        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float MemorySeconds()
        {
            // The raw config value is returned. Zero or negative turns the age check in
            // StepBrothersFixedUpdatePostfix off.
            return _memorySeconds == null ? DefaultMemorySeconds : _memorySeconds.Value;
        }

        private static float LockSeconds()
        {
            // Also returned raw. Zero or negative makes the lock already expired when it is set,
            // so another dash segment can detonate again.
            return _lockSeconds == null ? DefaultLockSeconds : _lockSeconds.Value;
        }

        private static bool ConsumeCharge()
        {
            // A missing config entry counts as true.
            return _consumeCharge == null || _consumeCharge.Value;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "兄弟之路自动砸：按配置关闭，蓄满后冲到敌人也不会自动放砸击。");
                return;
            }

            // The hooks are applied in order, and a later failure does not undo earlier ones. If
            // StepBrothers cannot be resolved, the charge-recording postfix stays in place but
            // nothing ever fires. The ChargedClubSwing hook is optional, and only clearing records
            // on a normal slam depends on it.
            if (ClubSwing3Type == null || ChargeGetter == null)
            {
                Log(LogLevel.Error, "兄弟之路自动砸补丁失败：取不到 EntityStates.FalseSon.ClubSwing3 / charge。");
                return;
            }

            var fixedUpdate = AccessTools.Method(ClubSwing3Type, "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "兄弟之路自动砸补丁失败：取不到 ClubSwing3.FixedUpdate。");
                return;
            }

            harmony.Patch(fixedUpdate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(StepBrothersAutoSlam), nameof(ChargeFixedUpdatePostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.FixedUpdate <- ChargeFixedUpdatePostfix（记下当前蓄力值）");

            if (StepBrothersType == null || HasHitGetter == null)
            {
                Log(LogLevel.Error, "兄弟之路自动砸补丁失败：取不到 EntityStates.FalseSon.StepBrothers / hasHit。");
                return;
            }

            var stepFixedUpdate = AccessTools.Method(StepBrothersType, "FixedUpdate");
            if (stepFixedUpdate == null)
            {
                Log(LogLevel.Error, "兄弟之路自动砸补丁失败：取不到 StepBrothers.FixedUpdate。");
                return;
            }

            harmony.Patch(stepFixedUpdate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(StepBrothersAutoSlam), nameof(StepBrothersFixedUpdatePostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.StepBrothers.FixedUpdate <- StepBrothersFixedUpdatePostfix（命中敌人时自动放蓄力重击）");

            if (ChargedSwingType != null)
            {
                var chargedOnEnter = AccessTools.Method(ChargedSwingType, "OnEnter");
                if (chargedOnEnter != null)
                {
                    harmony.Patch(chargedOnEnter, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(StepBrothersAutoSlam), nameof(ChargedSwingOnEnterPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：FalseSon.ChargedClubSwing.OnEnter <- ChargedSwingOnEnterPostfix（砸击已放出，清掉蓄力记忆）");
                }
            }
        }

        // ---------------- 记下蓄力值（ClubSwing3.FixedUpdate 后缀） ----------------

        public static void ChargeFixedUpdatePostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }
                var body = GetBody(__instance);
                if (body == null)
                {
                    return;
                }
                var id = body.GetInstanceID();

                // While locked, no charge is recorded. A charge refilled between dash segments
                // therefore cannot start another blast until the lock expires.
                if (IsLocked(id))
                {
                    // 刚砸过一记，这时角色回到的蓄力状态还捏着满蓄力——顺手也作废掉，别让它一直卡着手。
                    if (ConsumeCharge())
                    {
                        // CancelCharge runs every FixedUpdate of the lock. It only does anything
                        // on the body with effective authority.
                        CancelCharge(__instance);
                    }
                    return;
                }

                // Convert.ToSingle accepts any numeric type the `charge` getter returns.
                ChargeOf[id] = Convert.ToSingle(ChargeGetter.Invoke(__instance, null));
                ChargeAt[id] = Time.time;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路自动砸（记录蓄力）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------- 命中判定 + 自动出砸击（StepBrothers.FixedUpdate 后缀） ----------------

        public static void StepBrothersFixedUpdatePostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || StepBrothersType == null)
                {
                    return;
                }
                // 子类会复用同一段代码；只认 兄弟之路 本体。
                if (__instance.GetType() != StepBrothersType)
                {
                    return;
                }
                // HasHitGetter is known to be non-null here, because Patch only hooks this method
                // after checking it.
                if (!Convert.ToBoolean(HasHitGetter.Invoke(__instance, null)))
                {
                    return;
                }

                var body = GetBody(__instance);
                if (body == null)
                {
                    return;
                }
                var id = body.GetInstanceID();

                if (IsLocked(id))
                {
                    return;
                }

                // Both the value and its timestamp must exist. ChargedSwingOnEnterPostfix and an
                // earlier detonation remove them.
                if (!ChargeOf.TryGetValue(id, out var charge) || !ChargeAt.TryGetValue(id, out var chargeAt))
                {
                    return;
                }

                if (charge < OverchargeThreshold)
                {
                    return;
                }

                var memory = MemorySeconds();
                // Example with a 3 s window: charge recorded at t=10 and a hit at t=12.5 passes
                // (2.5 ≤ 3), while a hit at t=13.2 is rejected.
                if (memory > 0 && Time.time - chargeAt > memory)
                {
                    return;
                }

                // Returns before the lock is set, so a missing ChargedClubSwing type changes no
                // state.
                if (ChargedSwingType == null)
                {
                    return;
                }

                // 先记下封锁再砸。
                ChargeOf.Remove(id);
                ChargeAt.Remove(id);
                LockUntil[id] = Time.time + LockSeconds();

                if (Detonate(body, charge))
                {
                    LogThrottled("兄弟之路：蓄力已蓄满且撞到敌人，已在撞击点引爆蓄力重击（冲刺照常继续）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路自动砸（触发）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------- 砸击出来之后清掉蓄力记忆（ChargedClubSwing.OnEnter 后缀） ----------------

        public static void ChargedSwingOnEnterPostfix(object __instance)
        {
            try
            {
                var body = GetBody(__instance);
                if (body == null)
                {
                    return;
                }
                var id = body.GetInstanceID();
                ChargeOf.Remove(id);
                ChargeAt.Remove(id);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路自动砸（清理记忆）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------- 原地引爆蓄力重击 ----------------

        /// <summary>
        /// 按 ChargedClubSwing 的静态参数（伤害系数、半径、力、特效）在角色位置放一记范围伤害并播放爆炸特效。
        /// </summary>
        private static bool Detonate(CharacterBody body, float charge)
        {
            if (!NetworkServer.active || body == null)
            {
                return false;
            }

            var coefficient = StaticFloat(ChargedSwingType, "blastDamageCoefficient");
            var radius = StaticFloat(ChargedSwingType, "blastRadius");
            if (coefficient <= 0f || radius <= 0f)
            {
                LogThrottled("兄弟之路自动砸：取不到蓄力重击的伤害系数 / 半径（"
                    + coefficient.ToString("0.##") + " / " + radius.ToString("0.##") + "），这次没砸出去。");
                return false;
            }

            // The radius grows with charge. Example: with blastRadius 10 and charge 1, bonus is
            // 2.55 and the radius is 25.5.
            var bonus = charge + 1.55f;
            var scaledRadius = radius * bonus;
            var position = body.corePosition;

            var attack = new BlastAttack
            {
                attacker = body.gameObject,
                teamIndex = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.None,
                position = position,
                radius = scaledRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = body.damage * coefficient * charge,
                baseForce = StaticFloat(ChargedSwingType, "blastForce"),
                bonusForce = StaticVector3(ChargedSwingType, "blastBonusForce"),
                crit = body.RollCrit(),
                procCoefficient = StaticFloat(ChargedSwingType, "blastProcCoefficient"),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            attack.damageType.damageSource = DamageSource.Primary;
            var impactEffect = StaticPrefab(ChargedSwingType, "blastImpactEffectPrefab");
            // When the impact prefab is missing, EffectIndex.Invalid is used.
            attack.impactEffect = impactEffect != null ? EffectCatalog.FindEffectIndexFromPrefab(impactEffect) : EffectIndex.Invalid;
            attack.Fire();

            // A failure here only loses the visual. The blast has already fired and the method
            // still returns true.
            try
            {
                var blastEffect = StaticPrefab(ChargedSwingType, "blastEffectPrefab");
                if (blastEffect != null)
                {
                    var vfxScale = StaticFloat(ChargedSwingType, "blastVFXScaleMultiplier");
                    var effectData = new EffectData
                    {
                        origin = position,
                        scale = charge * (vfxScale > 0f ? vfxScale : 1f)
                    };
                    EffectManager.SpawnEffect(blastEffect, effectData, true);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "兄弟之路自动砸（爆炸特效）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            return true;
        }

        // ---------------- 辅助 ----------------

        private static bool IsLocked(int id)
        {
            // False once the stored time is reached, and false for bodies that have never been
            // locked.
            return LockUntil.TryGetValue(id, out var until) && Time.time < until;
        }

        private static void CancelCharge(object state)
        {
            // Runs only where the body has authority. Returning the state machine to its main
            // state drops the held charge.
            var body = GetBody(state);
            if (body == null || !body.hasEffectiveAuthority || OuterField == null)
            {
                return;
            }
            var outer = OuterField.GetValue(state) as EntityStateMachine;
            if (outer == null)
            {
                return;
            }
            // Moving to the main state ends ClubSwing3, so the held charge is discarded without
            // being released.
            outer.SetNextStateToMain();

            // Uses its own timer, separate from LogThrottled, so cancel messages and detonation
            // messages are throttled independently.
            if (Time.time - _lastCancelLogAt < LogThrottle)
            {
                return;
            }
            _lastCancelLogAt = Time.time;
            Log(LogLevel.Info, "兄弟之路：已引爆，手里捏着的那记蓄力重击一并作废（不用再松手补一发）。");
        }

        private static float StaticFloat(Type type, string name)
        {
            var field = type == null ? null : AccessTools.Field(type, name);
            if (field == null)
            {
                return 0f;
            }
            var value = field.GetValue(null);
            // A missing field gives 0, and Convert.ToSingle turns a null value into 0. A zero
            // coefficient or radius makes Detonate give up.
            return value is float f ? f : Convert.ToSingle(value);
        }

        private static Vector3 StaticVector3(Type type, string name)
        {
            var field = type == null ? null : AccessTools.Field(type, name);
            if (field == null)
            {
                return Vector3.zero;
            }
            var value = field.GetValue(null);
            // A missing field or a value that is not a Vector3 gives Vector3.zero, which adds no
            // bonus force.
            return value is Vector3 v ? v : Vector3.zero;
        }

        private static GameObject StaticPrefab(Type type, string name)
        {
            var field = type == null ? null : AccessTools.Field(type, name);
            if (field == null)
            {
                return null;
            }
            var value = field.GetValue(null);
            if (value == null)
            {
                return null;
            }
            // A value that is not a GameObject is converted through a public static implicit
            // conversion to GameObject declared on the value's own type, if one exists. Otherwise
            // the result is null and that effect is skipped.
            var direct = value as GameObject;
            if (direct != null)
            {
                return direct;
            }
            foreach (var method in value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "op_Implicit" || method.ReturnType != typeof(GameObject))
                {
                    continue;
                }
                var parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == value.GetType())
                {
                    return method.Invoke(null, new object[] { value }) as GameObject;
                }
            }
            return null;
        }

        private static CharacterBody GetBody(object instance)
        {
            if (instance == null || BodyGetter == null)
            {
                return null;
            }
            return BodyGetter.Invoke(instance, null) as CharacterBody;
        }

        private static void LogThrottled(string message)
        {
            // Shared by all detonation messages, so at most one is written every LogThrottle (3)
            // seconds.
            if (Time.time - _lastLogAt < LogThrottle)
            {
                return;
            }
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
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
