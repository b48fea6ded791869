/*
 * Adds a counterattack when the Enforcer blocks damage during a shield dash, through a postfix on
 * EnforcerSurvivorController.OnIncomingDamageServerDefault. The postfix runs only on the server.
 * It checks that the damage was rejected and that one of the body's state machines is in a
 * ProxyShieldDash or VehicleShieldDash state, then calls Reflect. Reflect either fires the catalog
 * prefab of a parryable projectile back at the attacker and destroys the incoming one, or sends a
 * MageLightning orb at the attacker's main hurt box. A thread-static flag prevents re-entry during
 * Reflect, and at most three exceptions are logged.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RenroVia
{
    // 护盾擒拿（ProxyShieldDash / VehicleShieldDash）反伤：在 EnforcerSurvivorController.
    // OnIncomingDamageServerDefault 之后，若伤害被格挡且执行者正处于护盾擒拿状态，追加一份反伤。
    //
    //   • 可弹反的投射物 → 以同款投射物射回攻击者，并销毁原投射物。
    //   • 其余情况 → 以闪电伤害球打回攻击者。
    // 伤害公式：自身伤害 ×1 + 被格挡伤害 ×6；
    // 投射物速度：max(80, 原速度 ×4) × 4 × 距离，击飞力 ×2。
    internal static class EnforcerShieldTackleReflect
    {
        /// <summary>
        /// Private members reached by reflection; if either is missing, Patch installs nothing.
        /// </summary>
        private static readonly Type ControllerType = typeof(EnforcerSurvivorController);
        private static readonly FieldInfo BodyField = AccessTools.Field(ControllerType, "characterBody");
        private static readonly MethodInfo DefaultBlockMethod = AccessTools.Method(ControllerType, "OnIncomingDamageServerDefault");

        private static ManualLogSource _log;
        private static bool _logged;
        /// <summary>
        /// Counts logged exceptions. Once it reaches DiagnosticCount, further exceptions are
        /// swallowed without logging.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 3;
        /// <summary>
        /// Set for the duration of Reflect, so any block handling triggered synchronously inside it
        /// returns at once instead of reflecting again.
        /// </summary>
        [ThreadStatic] private static bool _reflecting;

        private const float ExtraAddedDamage = 1f;
        private const float DamageMultiplier = 6f;                   // 被格挡伤害 × 6
        private const float MinimumProjectileSpeed = 80f;
        private const float OriginalSpeedMultiplier = 4f;            // 投射物原速度 × 4
        private const float DistanceSpeedMultiplier = 4f;            // 再乘 4 × 距离
        private const float ExtraForceMultiplier = 2f;               // 击飞力 × 2
        private const string ParrySound = "Play_Char_Enforcer_ProtNServe_Parry";

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [护盾擒拿:格挡时追加钢铁防护式6倍反伤]";
        }

        internal static void Patch(Harmony harmony)
        {
            if (DefaultBlockMethod == null || BodyField == null)
            {
                Log(LogLevel.Error, "护盾擒拿反伤补丁失败：取不到 OnIncomingDamageServerDefault / characterBody。");
                return;
            }
            harmony.Patch(DefaultBlockMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EnforcerShieldTackleReflect), nameof(DefaultBlockPostfix))));
            Log(LogLevel.Info, "补丁已挂载：EnforcerSurvivorController.OnIncomingDamageServerDefault <- 护盾擒拿期间格挡成功追加 6 倍反伤（弹反投射物 / MageLightning 伤害球）。");
        }

        /// <summary>
        /// __instance is typed as object, and the body is read through BodyField, so the postfix
        /// does not depend on the controller's member visibility.
        /// </summary>
        private static void DefaultBlockPostfix(object __instance, DamageInfo damageInfo)
        {
            if (_reflecting || !NetworkServer.active) return;
            try
            {
                if (damageInfo == null || !damageInfo.rejected) return; // 仅格挡成功触发

                CharacterBody body = BodyField.GetValue(__instance) as CharacterBody;
                if (body == null || !IsTackling(body)) return;

                GameObject attacker = damageInfo.attacker;
                // Self-inflicted damage and attackers without a body or a main hurt box are
                // ignored; the hurt box is needed as the orb target.
                if (attacker == null || attacker == body.gameObject) return;
                CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody == null || attackerBody.mainHurtBox == null) return;

                _reflecting = true;
                try
                {
                    Reflect(body, attackerBody, damageInfo);
                }
                finally
                {
                    _reflecting = false;
                }

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "护盾擒拿反伤：格挡 " + damageInfo.damage.ToString("0.##") + " 点，按钢铁防护挥盾口径反弹（自身伤害 ×" + ExtraAddedDamage.ToString("0") + " + 被格挡伤害 ×" + DamageMultiplier.ToString("0") + "）。");
                }
            }
            catch (Exception ex)
            {
                if (_diagCount < DiagnosticCount) { _diagCount++; Log(LogLevel.Warning, "护盾擒拿反伤异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
            }
        }

        private static bool IsTackling(CharacterBody body)
        {
            // All state machines on the body are checked. Matching by type-name prefix also
            // accepts any state type whose name begins with either string.
            EntityStateMachine[] ms = body.GetComponents<EntityStateMachine>();
            for (int i = 0; i < ms.Length; i++)
            {
                EntityState state = ms[i] != null ? ms[i].state : null;
                if (state == null) continue;
                string typeName = state.GetType().Name;
                if (typeName.StartsWith("ProxyShieldDash", StringComparison.Ordinal) || typeName.StartsWith("VehicleShieldDash", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static void Reflect(CharacterBody body, CharacterBody attackerBody, DamageInfo damageInfo)
        {
            Util.PlaySound(ParrySound, body.gameObject);

            // Example: body damage 12 and blocked damage 20 give 12×1 + 20×6 = 132.
            float damage = body.damage * ExtraAddedDamage + damageInfo.damage * DamageMultiplier;
            // Crit is rolled once with the Enforcer's crit chance and is used by whichever path
            // fires.
            bool crit = Util.CheckRoll(body.crit, body.master);
            GameObject weapon = damageInfo.inflictor;
            ProjectileController pc = weapon != null ? weapon.GetComponent<ProjectileController>() : null;

            // The projectile path needs a parryable ProjectileController on the inflictor and a
            // prefab resolved from the catalog; otherwise it falls through to the orb.
            if (pc != null && pc.CanBeParried)
            {
                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
                if (prefab != null)
                {
                    // Points from the hit position to the attacker's core. If the two nearly
                    // coincide (squared length under 1e-6), the Enforcer's facing is used instead.
                    Vector3 dir = attackerBody.corePosition - damageInfo.position;
                    if (dir.sqrMagnitude < 1e-6f)
                        dir = body.characterDirection != null ? body.characterDirection.forward : body.transform.forward;

                    float speed = 0f;
                    ProjectileSimple ps = prefab.GetComponent<ProjectileSimple>();
                    if (ps != null) speed = ps.desiredForwardSpeed;
                    // Example: desiredForwardSpeed 30 gives max(80, 120) = 120, and an attacker 10
                    // units away gives 120×4×10 = 4800. With no ProjectileSimple, the speed starts
                    // at 0 and becomes 80 before the distance factor.
                    speed = Mathf.Max(MinimumProjectileSpeed, speed * OriginalSpeedMultiplier);
                    speed *= DistanceSpeedMultiplier * dir.magnitude;

                    // speedOverride clamps again to 80, which covers very short distances where
                    // the distance factor would push the speed below that.
                    FireProjectileInfo fireInfo = new FireProjectileInfo
                    {
                        projectilePrefab = prefab,
                        position = damageInfo.position,
                        rotation = Util.QuaternionSafeLookRotation(dir),
                        owner = body.gameObject,
                        damage = damage,
                        force = damageInfo.force.magnitude * ExtraForceMultiplier,
                        crit = crit,
                        damageColorIndex = DamageColorIndex.Default,
                        target = damageInfo.attacker,
                        speedOverride = Mathf.Max(MinimumProjectileSpeed, speed),
                        fuseOverride = -1f,
                        damageTypeOverride = null,
                    };
                    // The copy is fired first, and only then is the incoming projectile destroyed.
                    ProjectileManager.instance.FireProjectile(fireInfo);
                    // 销毁被弹反的原投射物。
                    UnityEngine.Object.Destroy(weapon);
                    return;
                }
            }

            // 其余情况：以闪电伤害球打回攻击者。
            LightningOrb orb = new LightningOrb
            {
                attacker = body.gameObject,
                bouncedObjects = null,
                bouncesRemaining = 0,
                damageCoefficientPerBounce = 1f,
                damageColorIndex = DamageColorIndex.Default,
                damageValue = damage,
                isCrit = crit,
                lightningType = LightningOrb.LightningType.MageLightning,
            };
            orb.origin = damageInfo.position;
            orb.range = 0f;
            // The orb takes the Enforcer's team, or Neutral when the body has no team component.
            orb.teamIndex = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.Neutral;
            orb.target = attackerBody.mainHurtBox;
            OrbManager.instance.AddOrb(orb);
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }
    }
}
