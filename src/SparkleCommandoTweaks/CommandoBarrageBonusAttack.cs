/*
 * On the authority side, after each FireBarrage.FireBullet, reads the barrage's bullet count by
 * reflection. On every sixth bullet it creates a one-off instance of the Commando's current
 * secondary state, either FireFMJ or FireShotgunBlast, on the barrage's state machine and runs its
 * entry logic directly. Those instances are tagged in a weak table so IsBonusState can tell them
 * apart. Reflection handles are resolved once when the class loads, Init must supply the logger
 * before anything runs, and errors are reported only once.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SparkleCommandoTweaks {
    /// <summary>
    /// 火力压制（FireBarrage）每打出 6 发，就按当前装备的副技能（FMJ 或霰弹）
    /// 额外打一次追加攻击。
    /// </summary>
    internal static class CommandoBarrageBonusAttack {
        /// <summary>
        /// A trigger happens when totalBulletsFired is a positive multiple of this: 6, 12 and 18
        /// fire a bonus, while 5 and 7 do not.
        /// </summary>
        private const int TriggerEvery = 6;

        private static ManualLogSource _log;
        /// <summary>
        /// Counts triggers for all barrages in the process; only the first 5 and every 20th trigger
        /// are logged.
        /// </summary>
        private static int _firedCount;
        /// <summary>
        /// Shared by every message passed to LogErrorOnce, so after the first warning any other
        /// error is silent too.
        /// </summary>
        private static bool _loggedError;

        // 标记由本类生成的追加攻击状态（随状态对象一起释放）。
        private static readonly ConditionalWeakTable<EntityState, StrongBox<bool>> _bonusFlags
            = new ConditionalWeakTable<EntityState, StrongBox<bool>>();
        /// <summary>
        /// One cached delegate is reused for every GetValue call instead of converting the method
        /// group each time.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityState, StrongBox<bool>>.CreateValueCallback _makeFlag = MakeFlag;
        private static StrongBox<bool> MakeFlag(EntityState state) { return new StrongBox<bool>(false); }

        internal static bool IsBonusState(EntityState state) {
            // True only for states created by FireBonus, since it sets the flag to true right
            // after instantiation.
            return state != null && _bonusFlags.TryGetValue(state, out StrongBox<bool> flag) && flag.Value;
        }

        private static readonly MethodInfo _isAuthorityGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "isAuthority");
        private static readonly MethodInfo _characterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "characterBody");
        private static readonly MethodInfo _getAimRayMethod =
            AccessTools.Method(typeof(BaseState), "GetAimRay");
        private static readonly FieldInfo _totalBulletsFiredField =
            AccessTools.Field(typeof(FireBarrage), "totalBulletsFired");
        private static readonly FieldInfo _aimRayOverrideField =
            AccessTools.Field(typeof(GenericProjectileBaseState), "aimRayOverride");
        private static readonly MethodInfo _fireProjectileMethod =
            AccessTools.Method(typeof(GenericProjectileBaseState), "FireProjectile");
        private static readonly MethodInfo _doFireEffectsMethod =
            AccessTools.Method(typeof(GenericProjectileBaseState), "DoFireEffects");

        internal static void Init(ManualLogSource log) {
            _log = log;
        }

        internal static void Patch(Harmony harmony) {
            MethodInfo m = AccessTools.Method(typeof(EntityStates.Commando.CommandoWeapon.FireBarrage), "FireBullet");
            if (m == null) {
                if (_log != null) _log.LogError("找不到 FireBarrage.FireBullet，火力压制追加攻击未生效。");
                return;
            }

            harmony.Patch(m,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoBarrageBonusAttack), nameof(FireBarrageFireBulletPostfix))));
            if (_log != null) _log.LogInfo("补丁已挂载：FireBarrage.FireBullet <- CommandoBarrageBonusAttack（火力压制每 "
                + TriggerEvery + " 发追加一次 M2 攻击）");
        }

        public static void FireBarrageFireBulletPostfix(FireBarrage __instance) {
            try {
                // Without Init the postfix does nothing at all.
                if (__instance == null || _log == null) {
                    return;
                }

                if (_isAuthorityGetter == null || _totalBulletsFiredField == null) {
                    LogErrorOnce("找不到 EntityState.isAuthority / FireBarrage.totalBulletsFired。");
                    return;
                }

                // Bonus shots run only where the barrage has authority, so one barrage does not
                // produce two bonus attacks.
                if (!(bool)_isAuthorityGetter.Invoke(__instance, null)) {
                    return; // 只在权威端触发，避免主客双触发
                }

                int fired = (int)_totalBulletsFiredField.GetValue(__instance);
                if (fired <= 0 || fired % TriggerEvery != 0) {
                    return;
                }

                FireBonus(__instance);
                _firedCount++;
                if (_firedCount <= 5 || _firedCount % 20 == 0) {
                    _log.LogInfo("火力压制第 " + fired + " 发触发追加攻击（每 " + TriggerEvery
                        + " 发一次），累计 " + _firedCount + " 次。");
                }
            } catch (Exception ex) {
                LogErrorOnce("火力压制追加攻击异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the body's secondary skill, creates that state directly and drives it by hand;
        /// the barrage's state machine keeps running the barrage.
        /// </summary>
        private static void FireBonus(EntityState host) {
            if (_characterBodyGetter == null) {
                LogErrorOnce("找不到 EntityState.characterBody 访问器。");
                return;
            }

            var body = _characterBodyGetter.Invoke(host, null) as CharacterBody;
            if (body == null) {
                return;
            }

            var locator = body.skillLocator;
            GenericSkill secondary = locator != null ? locator.secondary : null;
            SkillDef skillDef = secondary != null ? secondary.skillDef : null;
            // Any missing link in the body, locator, secondary skill or skill def chain leaves
            // stateType null, which the type check below rejects.
            Type stateType = skillDef != null ? skillDef.activationState.stateType : null;

            if (stateType != typeof(FireFMJ) && stateType != typeof(FireShotgunBlast)) {
                return; // 只对 FMJ / 霰弹 追加
            }

            EntityState next = EntityStateCatalog.InstantiateState(stateType);
            if (next == null) {
                LogErrorOnce("EntityStateCatalog.InstantiateState 返回 null: " + stateType.FullName);
                return;
            }
            // Sharing the barrage's outer gives the new state the same body and components, but it
            // is never set as the machine's state; only its methods are called here.
            next.outer = host.outer;
            _bonusFlags.GetValue(next, _makeFlag).Value = true;

            if (stateType == typeof(FireFMJ)) {
                // 先塞入父状态的瞄准射线（aimRayOverride，反射）。
                if (_getAimRayMethod != null && _aimRayOverrideField != null) {
                    // The barrage's current aim ray is stored in aimRayOverride before OnEnter, so
                    // the FMJ shot follows the barrage's aim.
                    object aimRay = _getAimRayMethod.Invoke(host, null);
                    if (aimRay is Ray) {
                        _aimRayOverrideField.SetValue(next, aimRay);
                    }
                }

                // After OnEnter, FireProjectile and DoFireEffects are invoked explicitly; either
                // one is skipped if its reflection lookup failed.
                next.OnEnter();
                if (_fireProjectileMethod != null) {
                    _fireProjectileMethod.Invoke(next, null);
                }
                if (_doFireEffectsMethod != null) {
                    _doFireEffectsMethod.Invoke(next, null);
                }
            } else {
                // For the shotgun blast only OnEnter is called, so only what that state does on
                // entry takes place.
                next.OnEnter();
            }
        }

        private static void LogErrorOnce(string message) {
            // Shows only the first message per process and never before Init.
            if (_loggedError || _log == null) {
                return;
            }
            _loggedError = true;
            _log.LogWarning(message);
        }
    }
}
