/*
 * Adjusts the Enforcer's Ripcord utility through Harmony hooks, which Patch installs after Init
 * has bound the config entries. A postfix on SkillCatalog.Init, with Tick as a retry, rewrites the
 * recharge interval on SkillDefs that carry the Ripcord token. A prefix/postfix pair around
 * ProjectileBlastJump.Trigger saves the jump component's fields in a weak table, changes them for
 * that one call, then restores them. A CharacterMotor.ApplyForceImpulse prefix edits the force
 * flags for Enforcer bodies, and a ProjectileController.OnCollisionEnter postfix freezes the
 * grenade when it touches something that isn't a character. Every hook catches its exceptions, and
 * only the first one across all hooks is logged.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RenroVia
{
    // 执行者「震爆拉索」调整：
    //    1. Cooldown            —— 拉索技能冷却，默认 8 秒（即原版）；只改 SkillDef.baseRechargeInterval。
    //    2. GroundLaunch        —— 爆弹触发 ProjectileBlastJump.Trigger 时若拥有者站在地面，临时让
    //                              onlyApplyWhileAirborne=false、upwardDirectionInfluence=1，Trigger 跑完再还原。
    //    3. KeepAirControl      —— 执行者受到 CharacterMotor.ApplyForceImpulse 时，置上 ignoreGroundStick 位、
    //                              清掉 disableAirControl 位，被击飞期间仍能用方向键移动。
    //    4. LaunchMultiplier    —— Trigger 期间把 forceCoefficient 乘以倍率（默认 1.5 = +50%），结束后还原，
    //                              不动 Prefab 上的字段值。
    //    5. StickOnImpact       —— 爆弹撞上非角色碰撞体之后变 kinematic，固定在那里不再滚动。
    internal static class EnforcerRipcordTweaks
    {
        /// <summary>
        /// TryApplyCooldown compares this against skillNameToken, so every SkillDef that carries
        /// this token gets the configured cooldown.
        /// </summary>
        internal const string RipcordToken = "ENFORCER2_UTILITY_ALT_NAME"; // 震爆拉索的技能名 token
        private const string RipcordSkillName = "EnforcerTearGas";          // 实体类 EnforcerTearGas
        /// <summary>
        /// Compared with StartsWith against the GameObject name, so instantiated copies whose names
        /// carry a suffix such as "(Clone)" still match.
        /// </summary>
        private const string GrenadeName = "EnforcerTearGasGrenadeProjectile"; // 爆弹 Prefab 主名
        private const string Section = "执行者.震爆拉索";

        /// <summary>
        /// VanillaCooldown is only used in the before→after log and summary text; the value
        /// actually written is always Cooldown().
        /// </summary>
        private const float VanillaCooldown = 8f;
        private const float DefaultCooldown = 8f;
        private const float DefaultLaunchMultiplier = 1.5f; // 默认 +50%

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<bool> _groundLaunch;
        private static ConfigEntry<bool> _keepAirControl;
        private static ConfigEntry<bool> _stickOnImpact;
        private static ConfigEntry<float> _launchMultiplier;

        /// <summary>
        /// _cooldownApplied stops TryApplyCooldown from running again once at least one def has
        /// been changed. The other flags make each of their messages appear a single time.
        /// </summary>
        private static bool _cooldownApplied;
        private static bool _cooldownFailedLogged;
        private static bool _launchLogged;
        private static bool _stickLogged;
        private static bool _errorLogged;

        /// <summary>
        /// Cached by IsEnforcerIndexReady. It stays None until BodyCatalog can resolve the body
        /// name, so the lookup is retried on each call until then.
        /// </summary>
        private static BodyIndex _enforcerIndex = BodyIndex.None;
        /// <summary>
        /// These private fields are reached by reflection. If one can't be found, AccessTools gives
        /// null and the hook that needs it returns early instead of throwing.
        /// </summary>
        private static readonly FieldInfo MotorBodyField = AccessTools.Field(typeof(CharacterMotor), "body");
        private static readonly FieldInfo FlagsField = AccessTools.Field(typeof(PhysForceInfo), "_flags");
    // 在 Trigger 入口临时改写爆弹身上 ProjectileBlastJump 的这几个字段，Trigger 结束后还原。
    private static readonly FieldInfo OnlyAirborneField = AccessTools.Field(typeof(ProjectileBlastJump), "onlyApplyWhileAirborne");
    private static readonly FieldInfo ForceCoefficientField = AccessTools.Field(typeof(ProjectileBlastJump), "forceCoefficient");
    private static readonly FieldInfo UpwardInfluenceField = AccessTools.Field(typeof(ProjectileBlastJump), "upwardDirectionInfluence");
    /// <summary>
    /// Read in the prefix so it can tell whether the grenade's owner is standing on the ground.
    /// </summary>
    private static readonly FieldInfo JumpOwnerBodyField = AccessTools.Field(typeof(ProjectileBlastJump), "ownerBody");
        /// <summary>
        /// Keyed by jump component. ConditionalWeakTable entries don't keep their key alive, so a
        /// grenade destroyed with an entry still present can be collected along with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileBlastJump, JumpState> SavedJumps =
            new ConditionalWeakTable<ProjectileBlastJump, JumpState>();

        /// <summary>
        /// Snapshot of the three fields, taken by the prefix before it changes anything and written
        /// back by the postfix.
        /// </summary>
        private sealed class JumpState
        {
            internal bool OnlyAirborne;
            internal float ForceCoefficient;
            internal float UpwardInfluence;
        }

        /// <summary>
        /// Must run before Patch and Summary, which read _enabled and the other entries directly.
        /// Only Enabled, Cooldown and LaunchMultiplier fall back to defaults when the entries are
        /// unbound.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(Section, "Enabled", true, "是否调整执行者「震爆拉索 / Ripcord」（冷却、地面击飞、击飞后仍可移动、爆弹固定）。");
            _cooldown = config.Bind(Section, "Cooldown", DefaultCooldown, "震爆拉索的冷却时间（秒）。默认 8（已恢复原版），原版 8。");
            _groundLaunch = config.Bind(Section, "GroundLaunch", true, "True = 站在地面引爆震爆拉索时也会触发爆弹击飞（原版 onlyApplyWhileAirborne 会直接跳过）。");
            _keepAirControl = config.Bind(Section, "KeepAirControl", true, "True = 被震爆拉索击飞后仍能用方向键移动（不再禁用空中控制直到接触地形）。");
            _stickOnImpact = config.Bind(Section, "StickOnImpact", true, "True = 震爆拉索扔出的爆弹碰到地形就固定下来，不再滚动。");
            _launchMultiplier = config.Bind(Section, "LaunchMultiplier", DefaultLaunchMultiplier, "爆弹对自身的击飞力倍率。默认 1.5（+50%），原版 1.0。");
        }

        // 合集说明里用的一行简介。_enabled == false 时返回空字符串。
        internal static string Summary()
        {
            if (!_enabled.Value) return "";
            // Example: Cooldown 6, all toggles on and multiplier 1.5 give the cooldown part
            // "8s→6s", all three toggle tags, and the force tag "×1.5".
            return " [震爆拉索冷却:" + VanillaCooldown.ToString("0") + "s→" + Cooldown().ToString("0.##") + "s]"
                + (_groundLaunch.Value ? " [地面也能被拉索击飞]" : "")
                + (_keepAirControl.Value ? " [击飞后仍可移动]" : "")
                + (_stickOnImpact.Value ? " [爆弹撞地形即固定]" : "")
                + " [自身击飞力×" + LaunchMultiplier().ToString("0.##") + "]";
        }

        /// <summary>
        /// These helpers tolerate being called before Init, returning false or the built-in
        /// defaults.
        /// </summary>
        private static bool Enabled() => _enabled != null && _enabled.Value;
        private static float Cooldown() => _cooldown == null ? DefaultCooldown : _cooldown.Value;
        private static float LaunchMultiplier() => _launchMultiplier == null ? DefaultLaunchMultiplier : _launchMultiplier.Value;

        /// <summary>
        /// Which hooks get installed is decided from the config values at this moment; a hook that
        /// can't be resolved only logs an error, and the others are still installed.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Enabled())
            {
                Log(LogLevel.Info, "震爆拉索调整：按配置保持原版。");
                return;
            }

            // The cooldown hook is always installed when the feature is enabled, even if Cooldown
            // equals the vanilla value.
            MethodInfo init = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (init == null) { Log(LogLevel.Error, "震爆拉索冷却补丁失败：取不到 SkillCatalog.Init。"); }
            else
            {
                harmony.Patch(init, postfix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerRipcordTweaks), nameof(SkillCatalogInitPostfix))));
                Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- 震爆拉索冷却 "
                    + VanillaCooldown.ToString("0") + "s → " + Cooldown().ToString("0.##") + "s");
            }

            // Trigger only needs hooking when there is something to change, meaning ground launch
            // is on or the multiplier isn't exactly 1.
            if (_groundLaunch.Value || LaunchMultiplier() != 1f)
            {
                MethodInfo trigger = AccessTools.Method(typeof(ProjectileBlastJump), "Trigger");
                MethodInfo pre = AccessTools.Method(typeof(EnforcerRipcordTweaks), nameof(BlastJumpTriggerPrefix));
                MethodInfo post = AccessTools.Method(typeof(EnforcerRipcordTweaks), nameof(BlastJumpTriggerPostfix));
                if (trigger == null || pre == null || post == null) { Log(LogLevel.Error, "震爆拉索击飞补丁失败：取不到 ProjectileBlastJump.Trigger。"); }
                else
                {
                    harmony.Patch(trigger, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
                    Log(LogLevel.Info, "补丁已挂载：ProjectileBlastJump.Trigger <- 地面击飞 + 自身击飞力×"
                        + LaunchMultiplier().ToString("0.##"));
                }
            }

            if (_keepAirControl.Value)
            {
                // 指定 (ref PhysForceInfo) 这一版重载。
                MethodInfo impulse = AccessTools.Method(typeof(CharacterMotor), "ApplyForceImpulse",
                    new[] { typeof(PhysForceInfo).MakeByRefType() });
                MethodInfo imPre = AccessTools.Method(typeof(EnforcerRipcordTweaks), nameof(ApplyForceImpulsePrefix));
                if (impulse == null || imPre == null) { Log(LogLevel.Error, "震爆拉索移动补丁失败：取不到 ApplyForceImpulse(ref PhysForceInfo)。"); }
                else
                {
                    harmony.Patch(impulse, prefix: new HarmonyMethod(imPre));
                    Log(LogLevel.Info, "补丁已挂载：CharacterMotor.ApplyForceImpulse <- 击飞后保留方向键移动");
                }
            }

            if (_stickOnImpact.Value)
            {
                // 在 ProjectileController.OnCollisionEnter 之后检查：撞到的不是角色（无 CharacterBody /
                // HurtBox）就把爆弹固定住。
                MethodInfo collision = AccessTools.Method(typeof(ProjectileController), "OnCollisionEnter",
                    new[] { typeof(Collision) });
                MethodInfo cPost = AccessTools.Method(typeof(EnforcerRipcordTweaks), nameof(ProjectileCollisionPostfix));
                if (collision == null || cPost == null) { Log(LogLevel.Error, "震爆拉索固定补丁失败：取不到 ProjectileController.OnCollisionEnter。"); }
                else
                {
                    harmony.Patch(collision, postfix: new HarmonyMethod(cPost));
                    Log(LogLevel.Info, "补丁已挂载：ProjectileController.OnCollisionEnter <- 爆弹撞地形即固定");
                }
            }
        }

        // 兜底：技能目录已就绪而冷却还没改时再试一次。
        internal static void Tick()
        {
            // Meant to be called repeatedly. It does nothing once the cooldown is applied and
            // waits until the skill catalog reports its skills are defined.
            if (!_cooldownApplied && SkillCatalog.skillsDefined.available) TryApplyCooldown();
        }

        private static void SkillCatalogInitPostfix()
        {
            // Runs after the catalog has filled allSkillDefs, which is the earliest point at which
            // the defs exist to be changed.
            TryApplyCooldown();
        }

        // 不动 prefab、不动实体类字段，只改 SkillDef.baseRechargeInterval。

        private static void TryApplyCooldown()
        {
            // Cheap early exit, so repeated calls from Tick cost almost nothing after success or
            // while the catalog is still empty.
            if (!Enabled() || _cooldownApplied || SkillCatalog.allSkillDefs == null) return;

            int applied = 0;
            foreach (SkillDef def in SkillCatalog.allSkillDefs)
            {
                if (def == null || def.skillNameToken != RipcordToken) continue;
                float before = def.baseRechargeInterval;
                // Defs without a positive recharge interval are skipped, so a variant with no
                // cooldown is not given one.
                if (before <= 0f) continue;
                def.baseRechargeInterval = Cooldown();
                applied++;
                Log(LogLevel.Info, "震爆拉索冷却：" + def.skillName + " " + before.ToString("0.##") + "s → " + Cooldown().ToString("0.##") + "s。");
            }

            // If nothing matched, _cooldownApplied stays false and Tick keeps retrying; the
            // warning is written only once.
            if (applied > 0)
            {
                _cooldownApplied = true;
                return;
            }
            if (!_cooldownFailedLogged)
            {
                _cooldownFailedLogged = true;
                Log(LogLevel.Warning, "震爆拉索冷却：技能目录里找不到有效的 " + RipcordToken + "（EnforcerTearGas），冷却没改。");
            }
        }

        private static bool IsEnforcerIndexReady()
        {
            // Returns BodyIndex.None until the body is registered, so the lookup repeats on later
            // calls rather than caching a miss.
            if (_enforcerIndex == BodyIndex.None) _enforcerIndex = BodyCatalog.FindBodyIndex("Enforcer2Body");
            return _enforcerIndex != BodyIndex.None;
        }

        /// <summary>
        /// Only the projectile's owner counts. A GameObject without a ProjectileController or
        /// without an owner returns false.
        /// </summary>
        private static bool IsOwnedByEnforcer(GameObject go)
        {
            if (go == null || !IsEnforcerIndexReady()) return false;

            // 抛射物的 owner 直接走 ProjectileController → CharacterBody。
            ProjectileController pc = go.GetComponent<ProjectileController>();
            CharacterBody owner = pc != null && pc.owner != null ? pc.owner.GetComponent<CharacterBody>() : null;
            return owner != null && owner.bodyIndex == _enforcerIndex;
        }

        /// <summary>
        /// The snapshot is saved before any field is changed, and it is saved even when neither
        /// change applies, so the postfix restore is always harmless.
        /// </summary>
        private static void BlastJumpTriggerPrefix(ProjectileBlastJump __instance)
        {
            try
            {
                // Blast jumps that aren't the Enforcer's Ripcord grenade get no table entry, so
                // the postfix leaves them untouched.
                if (__instance == null || !IsGrenadeJump(__instance)) return;
                if (OnlyAirborneField == null || ForceCoefficientField == null) return;

                JumpState saved = new JumpState
                {
                    OnlyAirborne = (bool)OnlyAirborneField.GetValue(__instance),
                    ForceCoefficient = (float)ForceCoefficientField.GetValue(__instance),
                    UpwardInfluence = UpwardInfluenceField != null ? (float)UpwardInfluenceField.GetValue(__instance) : 0f
                };
                // ConditionalWeakTable.Add throws on a key that is already present, so any
                // leftover entry for this component is removed first.
                SavedJumps.Remove(__instance);
                SavedJumps.Add(__instance, saved);

                CharacterBody owner = JumpOwnerBodyField != null ? JumpOwnerBodyField.GetValue(__instance) as CharacterBody : null;
                bool grounded = owner != null && owner.characterMotor != null && owner.characterMotor.isGrounded;
                // The airborne rule is lifted only when it would otherwise stop the jump: the jump
                // is airborne-only and the owner's motor reports grounded. Only in that case is
                // upwardDirectionInfluence forced to 1.
                if (_groundLaunch.Value && saved.OnlyAirborne && grounded)
                {
                    OnlyAirborneField.SetValue(__instance, false);
                    if (UpwardInfluenceField != null) UpwardInfluenceField.SetValue(__instance, 1f);
                }

                // Example: a forceCoefficient of 2 with multiplier 1.5 becomes 3 for this Trigger.
                // The postfix writes 2 back, so the value does not compound over repeated
                // triggers.
                if (LaunchMultiplier() != 1f)
                    ForceCoefficientField.SetValue(__instance, saved.ForceCoefficient * LaunchMultiplier());

                if (!_launchLogged)
                {
                    _launchLogged = true;
                    Log(LogLevel.Info, "震爆拉索击飞：爆弹已触发，" + (_groundLaunch.Value ? "地面也能起跳，" : "") + "自身击飞力×" + LaunchMultiplier().ToString("0.##") + "。");
                }
            }
            catch (Exception ex) { LogErrorOnce("BlastJumpTrigger 前缀异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Restores all three fields from the snapshot, then drops the entry. If the prefix
        /// returned before saving, TryGetValue fails and nothing is written.
        /// </summary>
        private static void BlastJumpTriggerPostfix(ProjectileBlastJump __instance)
        {
            try
            {
                JumpState saved;
                if (__instance == null || !SavedJumps.TryGetValue(__instance, out saved)) return;

                if (OnlyAirborneField != null) OnlyAirborneField.SetValue(__instance, saved.OnlyAirborne);
                if (ForceCoefficientField != null) ForceCoefficientField.SetValue(__instance, saved.ForceCoefficient);
                if (UpwardInfluenceField != null) UpwardInfluenceField.SetValue(__instance, saved.UpwardInfluence);
                SavedJumps.Remove(__instance);
            }
            catch (Exception ex) { LogErrorOnce("BlastJumpTrigger 后缀异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static bool IsGrenadeJump(ProjectileBlastJump jump)
        {
            GameObject go = jump.gameObject;
            // The cheap name test runs before the owner lookup, which needs GetComponent calls.
            if (go == null || !go.name.StartsWith(GrenadeName, StringComparison.Ordinal)) return false;
            return IsOwnedByEnforcer(go);
        }

        /// <summary>
        /// Runs after every projectile collision and filters down to Enforcer-owned Ripcord
        /// grenades. It re-reads _stickOnImpact, so turning the option off at runtime stops the
        /// freezing.
        /// </summary>
        private static void ProjectileCollisionPostfix(ProjectileController __instance, Collision collision)
        {
            try
            {
                if (__instance == null || collision == null || !_stickOnImpact.Value) return;

                GameObject go = __instance.gameObject;
                if (go == null || !go.name.StartsWith(GrenadeName, StringComparison.Ordinal)) return;
                if (!IsOwnedByEnforcer(go)) return;

                Collider hit = collision.collider;
                if (hit == null) return;
                // A collider whose parents include a CharacterBody or a HurtBox counts as a
                // character, so only other surfaces freeze the grenade.
                if (hit.GetComponentInParent<CharacterBody>() != null || hit.GetComponentInParent<HurtBox>() != null) return;

                Rigidbody rb = go.GetComponent<Rigidbody>();
                // A grenade that is already kinematic is skipped, so later collisions after
                // freezing do nothing.
                if (rb == null || rb.isKinematic) return;

                // Velocities are cleared before the body becomes kinematic so that no leftover
                // motion is kept.
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;

                if (!_stickLogged)
                {
                    _stickLogged = true;
                    Log(LogLevel.Info, "震爆拉索：爆弹撞上地形后已固定，不再滚动。");
                }
            }
            catch (Exception ex) { LogErrorOnce("爆弹固定异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Runs for every impulse on any CharacterMotor. The body is read from the motor's private
        /// field, and every impulse on an Enforcer body is affected, not only the grenade's.
        /// </summary>
        private static void ApplyForceImpulsePrefix(CharacterMotor __instance, ref PhysForceInfo forceInfo)
        {
            try
            {
                if (__instance == null || FlagsField == null || !IsEnforcerIndexReady()) return;

                // 只对执行者自身生效：
                //   0x1 ignoreGroundStick   → 置上，被击飞时不会立刻被拉回地面
                //   0x2 disableAirControl   → 清掉，被击飞时不锁死方向键移动
                // 其余位保持不变。
                CharacterBody mover = MotorBodyField != null ? MotorBodyField.GetValue(__instance) as CharacterBody : null;
                if (mover == null || mover.bodyIndex != _enforcerIndex) return;
                // Examples: flags 0x2 become 0x1, and flags 0x3 become 0x1. Flags 0x1 stay
                // unchanged, so nothing is written.
                int flags = (int)FlagsField.GetValue(forceInfo);
                int original = flags;
                flags |= 0x1;
                flags &= ~0x2;
                if (flags != original)
                {
                    // PhysForceInfo is a struct, so SetValue needs a boxed object. The struct is
                    // boxed, changed, then unboxed back into the ref parameter so the caller sees
                    // the new flags.
                    object boxed = forceInfo;
                    FlagsField.SetValue(boxed, flags);
                    forceInfo = (PhysForceInfo)boxed;
                }
            }
            catch (Exception ex) { LogErrorOnce("ApplyForceImpulse 前缀异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Shared by all hooks: only the first exception from any of them is logged, at Warning
        /// level.
        /// </summary>
        private static void LogErrorOnce(string message) { if (!_errorLogged) { _errorLogged = true; Log(LogLevel.Warning, message); } }
        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }
    }
}
