/*
 * Tests for the module that patches the Enforcer2Body: the rally beacon's turret repair and
 * barrier, the kinetic shield and surge, the walking push, the lowered and raised shield blocks,
 * fall damage, the BigmanController slam cap, the ripcord grenade and the tackle reflect. Helpers
 * build bodies with health and team components, shield controllers facing +z, hurtboxes and state
 * machines. Each test then calls the patched game method directly and checks rejection flags,
 * health, barrier, buffs or spawned orbs and projectiles. Every test places its objects at its own
 * x offset (3000, 3100 and so on), so range and overlap searches never reach objects left by other
 * tests. Destroy then removes them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Shares the single loaded plugin, its config and its logs with the other plugin test classes.
    /// Tests in the collection run one at a time, which the config flips and Time.time advances
    /// here depend on.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class RenroViaTests
    {
        /// <summary>
        /// Supplies the bound config, start-up and runtime log lines, and the module instance that
        /// TickModule drives.
        /// </summary>
        private readonly PluginFixture _fixture;

        public RenroViaTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>The catalog index of the bodies the module looks up (a prefab put in once); other names keep theirs.</summary>
        private static BodyIndex IndexOf(string bodyName)
        {
            // Registration happens only for the two body names the module checks, and only if they
            // are missing, so later calls return the stored index. Any other name returns whatever
            // the catalog already holds.
            BodyIndex index = BodyCatalog.FindBodyIndex(bodyName);
            if (index != BodyIndex.None || (bodyName != "Enforcer2Body" && bodyName != "Turret1Body")) return index;
            GameObject prefab = new GameObject(bodyName);
            // The prefab is deactivated before components are added, so Unity does not run their
            // Awake on a catalog-only object.
            prefab.SetActive(false);
            prefab.AddComponent<CharacterBody>().bodyIndex = BodyCatalog.Register(prefab);
            return prefab.GetComponent<CharacterBody>().bodyIndex;
        }

        /// <summary>
        /// Builds a body at a position with a HealthComponent and TeamComponent. Team decides
        /// friend or foe in the block and push rules, and position decides direction and range.
        /// </summary>
        private static CharacterBody Body(string name, Vector3 position, TeamIndex team)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.bodyIndex = IndexOf(name);
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            return body;
        }

        private static CharacterBody Enforcer(Vector3 position) => Body("Enforcer2Body", position, TeamIndex.Player);

        /// <summary>
        /// Faces the body and its animator along +z, then adds the shield controller. Front is
        /// therefore +z and the right side is +x in the block tests.
        /// </summary>
        private static EnforcerSurvivorController Shields(CharacterBody body)
        {
            body.gameObject.AddComponent<CharacterDirection>().forward = Vector3.forward;
            body.characterDirection.animatorForward = Vector3.forward;
            return body.gameObject.AddComponent<EnforcerSurvivorController>();
        }

        /// <summary>
        /// Creates a hurtbox at the body's position, parented to it and tied to its health
        /// component. Tests use the hurtbox to say which box a hit struck.
        /// </summary>
        private static HurtBox Box(string name, CharacterBody body)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(body.transform);
            go.transform.position = body.transform.position;
            HurtBox box = go.AddComponent<HurtBox>();
            box.healthComponent = body.healthComponent;
            return box;
        }

        private static void Destroy(params Component[] parts)
        {
            foreach (Component part in parts) UnityEngine.Object.Destroy(part.gameObject);
            // Called right after the destroys so the objects are gone at once rather than
            // lingering into the next test. The reflect test relies on this to see the original
            // fireball as destroyed.
            UnityEngine.Object.DestroyQueued();
        }

        /// <summary>
        /// Returns the plugin's own entry for that section and key. Tests set Value on it and put
        /// the old value back in finally.
        /// </summary>
        private ConfigEntry<T> Entry<T>(string section, string key, T defaultValue) => _fixture.Config.Bind(section, key, defaultValue);

        [Fact]
        public void ModuleLoadsWithEveryPatchMounted()
        {
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("RenroVia v1.0.12 已加载。"));
            string[] targets =
            {
                "CrowdControlSlamGround.DeployOnceServer", "EnforcerSurvivorController.OnIncomingDamageServer <- 正面",
                "KineticChargeExplode.FixedUpdate <- 爆炸伤害附加 Stun1s", "CharacterBody.FixedUpdate <- EnforcerBigManPush",
                "EnforcerSurvivorController.OnIncomingDamageServer <- 不举盾", "GlobalEventManager.CalculateImpactOverspeed",
                "SkillCatalog.Init <- 震爆拉索", "ProjectileBlastJump.Trigger", "CharacterMotor.ApplyForceImpulse",
                "ProjectileController.OnCollisionEnter", "KineticChargeExplode.FixedUpdate <- 护盾/屏障", "EnforcerSurvivorController.SetKineticChargeShieldEnabled",
                "HealthComponent.GetBarrierDecayRate <- BarrierDecayPrefix", "BigmanController.Start", "EnforcerSurvivorController.OnIncomingDamageServerDefault",
            };
            // Each listed target must have an info line starting with the mounted-patch prefix
            // followed by that target. A target that failed to patch therefore fails the test by
            // its name.
            foreach (string target in targets) Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("补丁已挂载：" + target));
            string[] own = { "RenroVia", "集结据点", "浪涌", "大块头", "盾牌", "坠", "震爆拉索", "护盾擒拿" };
            // Fails on any start-up warning or error whose text mentions the module or one of its
            // feature terms.
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error) && own.Any(e.Data.ToString().Contains));
        }

        // ---- EnforcerRallyTurretRepair ----

        private static (CharacterBody turret, DroneRepairMaster repair, DronePurchaseRepair purchase) BrokenTurret(Vector3 position, bool waiting)
        {
            // The turret's repair component sits on its master. HaveRepairBody = true marks it as
            // waiting for repair, and defaultBodyIndex points back at Turret1Body.
            CharacterBody turret = Body("Turret1Body", position, TeamIndex.Player);
            CharacterMaster master = new GameObject("Turret1Master").AddComponent<CharacterMaster>();
            turret.master = master;
            DroneRepairMaster repair = master.gameObject.AddComponent<DroneRepairMaster>();
            repair.HaveRepairBody = waiting;
            repair.defaultBodyIndex = turret.bodyIndex;
            DronePurchaseRepair purchase = turret.gameObject.AddComponent<DronePurchaseRepair>();
            purchase.characterBody = turret;
            return (turret, repair, purchase);
        }

        private static CrowdControlSlamGround Slam(CharacterBody enforcer)
        {
            // The slam needs a master, an Interactor and a state machine on the Enforcer. Setting
            // it as the next state binds it to that body before DeployOnceServer is called.
            enforcer.master = new GameObject("EnforcerMaster").AddComponent<CharacterMaster>();
            enforcer.gameObject.AddComponent<Interactor>();
            EntityStateMachine machine = enforcer.gameObject.AddComponent<EntityStateMachine>();
            CrowdControlSlamGround slam = new CrowdControlSlamGround();
            machine.SetNextState(slam);
            return slam;
        }

        [Fact]
        public void RallyDeployRepairsABrokenTurret()
        {
            // The turret is 10 units away, inside the repair search; the x of 3000 keeps other
            // tests' turrets out of range.
            CharacterBody enforcer = Enforcer(new Vector3(3000f, 0f, 0f));
            var broken = BrokenTurret(new Vector3(3010f, 0f, 0f), true);

            Slam(enforcer).DeployOnceServer();

            // A successful repair clears the waiting flag, and the module logs one candidate and
            // one success.
            Assert.False(broken.repair.HaveRepairBody);
            Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l == "集结据点修塔统计：候选 1，成功 1。");
            Destroy(enforcer, enforcer.master, broken.turret, broken.turret.master);
        }

        /// <summary>
        /// Filled by the Harmony prefix with each PurchaseInteraction and its cost at the moment
        /// its interaction begins. The final assertion expects it to hold only this test's entry.
        /// </summary>
        private static readonly List<(PurchaseInteraction, int)> _costsAtInteraction = new List<(PurchaseInteraction, int)>();

        /// <summary>
        /// The name __instance is what Harmony uses to pass the patched object into a prefix.
        /// </summary>
        private static void SeeCost(PurchaseInteraction __instance) => _costsAtInteraction.Add((__instance, __instance.cost));

        [Fact]
        public void RallyDeployWithoutBrokenTurretFiresNearbyTurretInteractionsForFree()
        {
            CharacterBody enforcer = Enforcer(new Vector3(3100f, 0f, 0f));
            // This turret is working (not waiting), so there is no repair candidate and the module
            // has to take its fallback path.
            var working = BrokenTurret(new Vector3(3110f, 0f, 0f), false);
            PurchaseInteraction near = new GameObject("Turret1Broken").AddComponent<PurchaseInteraction>();
            near.transform.position = new Vector3(3120f, 0f, 0f);
            near.displayNameToken = "TURRET1_INTERACTABLE_NAME";
            near.cost = 35;
            // The near interaction starts as unavailable at cost 35. The assertions below require
            // both values to be back after the deploy.
            near.available = false;
            // The far interaction is 100 units from the Enforcer and carries a different token
            // field; it must not be triggered.
            PurchaseInteraction far = new GameObject("Turret1Broken").AddComponent<PurchaseInteraction>();
            far.transform.position = new Vector3(3200f, 0f, 0f);
            far.contextToken = "TURRET1_CONTEXT";
            var probe = new Harmony("RenroViaTests.probe");
            // The probe is a Harmony prefix on OnInteractionBegin that records the cost seen at
            // that moment, proving the interaction runs with cost 0.
            probe.Patch(AccessTools.Method(typeof(PurchaseInteraction), "OnInteractionBegin"), prefix: new HarmonyMethod(typeof(RenroViaTests), nameof(SeeCost)));

            // The probe is removed in finally so PurchaseInteraction is not left patched for other
            // tests.
            try { Slam(enforcer).DeployOnceServer(); }
            finally { probe.UnpatchAll("RenroViaTests.probe"); }

            // Only the near interaction was begun, and its cost was 0 at that time.
            Assert.Equal(new[] { (near, 0) }, _costsAtInteraction);
            Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l == "集结据点修塔兜底：附近 TURRET1 交互触发数 = 1");
            // After the free trigger, the original cost and availability are restored.
            Assert.Equal(35, near.cost);
            Assert.False(near.available);
            Destroy(enforcer, enforcer.master, working.turret, working.turret.master, near, far);
        }

        // ---- EnforcerKineticShieldBlock ----

        [Fact]
        public void KineticShieldCatchesFrontalHitsOnTheBody()
        {
            CharacterBody enforcer = Enforcer(new Vector3(3300f, 0f, 0f));
            EnforcerSurvivorController shields = Shields(enforcer);
            // Both the shield box and the body box sit at the Enforcer's position. The hits below
            // strike the body box, so the block has to come from the patch's direction check.
            shields.kineticChargeShieldHurtBox = Box("KineticShield", enforcer);
            HurtBox bodyBox = Box("Body", enforcer);
            shields.SetKineticChargeShieldEnabled(true);
            // The Enforcer faces +z, so the attacker at z + 5 is in front and the one at z − 5 is
            // behind.
            CharacterBody front = Body("LemurianBody", new Vector3(3300f, 0f, 5f), TeamIndex.Monster);
            CharacterBody behind = Body("LemurianBody", new Vector3(3300f, 0f, -5f), TeamIndex.Monster);

            DamageInfo fromFront = new DamageInfo { attacker = front.gameObject, damage = 10f, inflictedHurtbox = bodyBox };
            shields.OnIncomingDamageServer(fromFront);
            DamageInfo fromBehind = new DamageInfo { attacker = behind.gameObject, damage = 10f, inflictedHurtbox = bodyBox };
            shields.OnIncomingDamageServer(fromBehind);

            Assert.True(fromFront.rejected);
            // The frontal hit is rejected while its inflictedHurtbox stays the body box; the block
            // is not done by redirecting the hit to the shield.
            Assert.Same(bodyBox, fromFront.inflictedHurtbox);
            Assert.False(fromBehind.rejected);
            Destroy(enforcer, front, behind);
        }

        // ---- EnforcerKineticExplosionStun / EnforcerKineticSurgeTweaks ----

        private static (KineticChargeExplode state, CharacterBody enforcer, CharacterBody victim) Explosion(Vector3 position)
        {
            // Gives the Enforcer 10 barrier and puts a victim with a hurtbox 2 units away, inside
            // the explosion radius of 5. The state is bound through a state machine before
            // FixedUpdate runs.
            CharacterBody enforcer = Enforcer(position);
            enforcer.healthComponent.barrier = 10f;
            CharacterBody victim = Body("LemurianBody", position + new Vector3(2f, 0f, 0f), TeamIndex.Monster);
            Box("Body", victim);
            KineticChargeExplode state = new KineticChargeExplode { radius = 5f };
            enforcer.gameObject.AddComponent<EntityStateMachine>().SetNextState(state);
            return (state, enforcer, victim);
        }

        [Fact]
        public void KineticExplosionStuns()
        {
            var blast = Explosion(new Vector3(3400f, 0f, 0f));
            // One FixedUpdate is enough for the explosion to deal its hit to the victim, and the
            // victim's health component keeps the last DamageInfo.
            blast.state.FixedUpdate();

            DamageTypeCombo hit = blast.victim.healthComponent.damageInfo.damageType;
            // Only the Stun1s bit is masked out, so other damage type flags set by the explosion
            // don't affect the check.
            Assert.Equal(DamageType.Stun1s, hit.damageType & DamageType.Stun1s);
            Assert.Equal(DamageSource.Secondary, hit.damageSource);
            Destroy(blast.enforcer, blast.victim);
        }

        [Fact]
        public void KineticExplosionDealsTwiceTheBarrierAndRestoresTheGrowth()
        {
            var blast = Explosion(new Vector3(3500f, 0f, 0f));
            blast.state.FixedUpdate();

            // The hit is 20, twice the Enforcer's 10 barrier.
            Assert.Equal(20f, blast.victim.healthComponent.damageInfo.damage);
            // The static damageGrowth has to read 1 after the explosion, so the changed value does
            // not leak into later explosions.
            Assert.Equal(1f, KineticChargeExplode.damageGrowth);
            Destroy(blast.enforcer, blast.victim);
        }

        [Fact]
        public void KineticShieldEndGivesInvincibilityOnlyWhenItTurnsOff()
        {
            CharacterBody enforcer = Enforcer(new Vector3(3600f, 0f, 0f));
            EnforcerSurvivorController shields = Shields(enforcer);

            shields.SetKineticChargeShieldEnabled(false);
            enforcer.healthComponent.TakeDamage(new DamageInfo { damage = 10f });
            Assert.Equal(90f, enforcer.healthComponent.health); // no invincibility: the hit is taken
            shields.SetKineticChargeShieldEnabled(true);
            shields.SetKineticChargeShieldEnabled(false);
            enforcer.healthComponent.TakeDamage(new DamageInfo { damage = 10f });
            Assert.Equal(90f, enforcer.healthComponent.health); // invincible: not taken
            // The grant is a single timed buff lasting 0.5 s, matching the InvincibilityDuration
            // default.
            Assert.Equal(0.5f, enforcer.timedBuffs.Single().timer);
            Destroy(enforcer);
        }

        [Fact]
        public void KineticShieldEndInvincibilityOffAtZeroDuration()
        {
            // Binds the plugin's InvincibilityDuration entry. The value is set to 0 for the test
            // and put back to 0.5 in finally, so later tests see the default.
            ConfigEntry<float> duration = Entry("执行者.浪涌防护", "InvincibilityDuration", 0.5f);
            CharacterBody enforcer = Enforcer(new Vector3(3700f, 0f, 0f));
            EnforcerSurvivorController shields = Shields(enforcer);
            try
            {
                duration.Value = 0f;
                shields.SetKineticChargeShieldEnabled(true);
                shields.SetKineticChargeShieldEnabled(false);
                // With a duration of 0, turning the shield off grants no HiddenInvincibility at
                // all.
                Assert.False(enforcer.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            }
            finally
            {
                duration.Value = 0.5f;
                Destroy(enforcer);
            }
        }

        // ---- EnforcerBigManPush ----

        private static (CharacterBody enforcer, CharacterBody victim) Walker(Vector3 position, float victimMass)
        {
            // The Enforcer (radius 1, move speed 7, damage 12) walks toward +x both by input and
            // by motor velocity. The victim (radius 0.5) stands 1.2 units away, closer than the
            // 1.5 sum of the radii, so the two overlap at the start.
            CharacterBody enforcer = Enforcer(position);
            enforcer.radius = 1f;
            enforcer.moveSpeed = 7f;
            enforcer.damage = 12f;
            enforcer.gameObject.AddComponent<InputBankTest>().moveVector = Vector3.right;
            enforcer.gameObject.AddComponent<CharacterMotor>().velocity = new Vector3(5f, 0f, 0f);
            CharacterBody victim = Body("LemurianBody", position + new Vector3(1.2f, 0f, 0f), TeamIndex.Monster);
            victim.radius = 0.5f;
            // The victim's mass decides the push. A mass of 100 is pushed and 300 is not.
            victim.gameObject.AddComponent<CharacterMotor>().mass = victimMass;
            return (enforcer, victim);
        }

        private static BigManPushStep Step(CharacterBody enforcer)
        {
            // Running the body's FixedUpdate once is what makes the patch attach the
            // BigManPushRunner component to the Enforcer.
            enforcer.FixedUpdate();
            // The runner is found by its type name because its type is not referenced here. The
            // returned step runs one of its FixedUpdate frames.
            MonoBehaviour runner = enforcer.GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "BigManPushRunner");
            return () => runner.RunFrameMessage("FixedUpdate");
        }

        /// <summary>
        /// One call is one FixedUpdate of the push runner.
        /// </summary>
        private delegate void BigManPushStep();

        [Fact]
        public void BigManWalkingIntoASmallEnemyHitsStunsAndPushesIt()
        {
            var walk = Walker(new Vector3(3800f, 0f, 0f), 100f);
            BigManPushStep step = Step(walk.enforcer);

            // The first frame hits the overlapping victim for the Enforcer's 12 damage (100 → 88)
            // and stuns it.
            step();
            Assert.Equal(88f, walk.victim.healthComponent.health);
            Assert.Equal(DamageType.Stun1s, walk.victim.healthComponent.damageInfo.damageType.damageType);
            // The push velocity is applied on the next frame, and it equals the Enforcer's move
            // speed of 7 along +x.
            step();
            Assert.Equal(7f, walk.victim.characterMotor.velocity.x, 3);
            Destroy(walk.enforcer, walk.victim);
        }

        [Fact]
        public void BigManPushesOnlyLightEnemiesAndOnlyWhileMoving()
        {
            // A victim of mass 300 is too heavy, so it takes no damage.
            var heavy = Walker(new Vector3(3900f, 0f, 0f), 300f);
            Step(heavy.enforcer)();
            Assert.Equal(100f, heavy.victim.healthComponent.health);

            var idle = Walker(new Vector3(4000f, 0f, 0f), 100f);
            // With zero move input, nothing is hit even though the motor still has velocity 5, so
            // it is the input that counts as moving.
            idle.enforcer.inputBank.moveVector = Vector3.zero;
            Step(idle.enforcer)();
            Assert.Equal(100f, idle.victim.healthComponent.health);
            Destroy(heavy.enforcer, heavy.victim, idle.enforcer, idle.victim);
        }

        // ---- EnforcerPassiveShieldBlock ----

        [Fact]
        public void LoweredShieldBlocksEnemyHitsFromTheRight()
        {
            CharacterBody enforcer = Enforcer(new Vector3(4100f, 0f, 0f));
            EnforcerSurvivorController shields = Shields(enforcer);
            // The Enforcer faces +z, so an attacker at +x is on its right, the side the lowered
            // shield covers.
            CharacterBody right = Body("LemurianBody", new Vector3(4103f, 0f, 0f), TeamIndex.Monster);

            DamageInfo hit = new DamageInfo { attacker = right.gameObject, damage = 10f };
            shields.OnIncomingDamageServer(hit);

            // No hurtbox is named in this hit; the block comes from the attacker's side alone.
            Assert.True(hit.rejected);
            Destroy(enforcer, right);
        }

        [Fact]
        public void LoweredShieldLetsThroughHitsFromTheLeftFromAlliesAndDoTs()
        {
            CharacterBody enforcer = Enforcer(new Vector3(4200f, 0f, 0f));
            EnforcerSurvivorController shields = Shields(enforcer);
            CharacterBody left = Body("LemurianBody", new Vector3(4197f, 0f, 0f), TeamIndex.Monster);
            CharacterBody ally = Body("CommandoBody", new Vector3(4203f, 0f, 0f), TeamIndex.Player);
            CharacterBody right = Body("LemurianBody", new Vector3(4203f, 0f, 0f), TeamIndex.Monster);

            DamageInfo fromLeft = new DamageInfo { attacker = left.gameObject };
            DamageInfo fromAlly = new DamageInfo { attacker = ally.gameObject };
            // This attacker stands on the blocking right side, but a hit with a DoT index must
            // still get through.
            DamageInfo dot = new DamageInfo { attacker = right.gameObject, dotIndex = DotController.DotIndex.Bleed };
            shields.OnIncomingDamageServer(fromLeft);
            shields.OnIncomingDamageServer(fromAlly);
            shields.OnIncomingDamageServer(dot);

            Assert.False(fromLeft.rejected);
            Assert.False(fromAlly.rejected);
            Assert.False(dot.rejected);
            Destroy(enforcer, left, ally, right);
        }

        // ---- EnforcerFallDamageReduction ----

        [Fact]
        public void EnforcerFallOverspeedDropsByTheMissingChargeJump()
        {
            // The Enforcer's jump power is 20, and it is given 50 charge buffs out of a full 100
            // (the next test's full count).
            CharacterBody enforcer = Enforcer(new Vector3(4300f, 0f, 0f));
            enforcer.jumpPower = 20f;
            for (int i = 0; i < 50; i++) enforcer.AddBuff(DLC3Content.Buffs.JumpDamageStrikeCharge);

            // Base jump 20 / (1 + 0.02 × 50) = 10; the 50 missing charges add 0.02 × 50 × 10 = 10.
            Assert.Equal(20f, GlobalEventManager.CalculateImpactOverspeed(30f, enforcer), 3);
            Destroy(enforcer);
        }

        [Fact]
        public void FallOverspeedStaysForOtherBodiesAndFullCharge()
        {
            CharacterBody other = Body("CommandoBody", new Vector3(4400f, 0f, 0f), TeamIndex.Player);
            other.jumpPower = 20f;
            CharacterBody full = Enforcer(new Vector3(4410f, 0f, 0f));
            full.jumpPower = 20f;
            // At 100 charges nothing is missing, so the overspeed stays at 30, as it does for a
            // Commando body.
            for (int i = 0; i < 100; i++) full.AddBuff(DLC3Content.Buffs.JumpDamageStrikeCharge);

            Assert.Equal(30f, GlobalEventManager.CalculateImpactOverspeed(30f, other));
            Assert.Equal(30f, GlobalEventManager.CalculateImpactOverspeed(30f, full));
            Destroy(other, full);
        }

        // ---- EnforcerBigManFallCap ----

        [Fact]
        public void BigManSlamIsFullAt300()
        {
            // A fresh controller on an object named Enforcer2Body; the patch runs in Start.
            BigmanController controller = new GameObject("Enforcer2Body").AddComponent<BigmanController>();
            controller.Start();
            // Start sets the downward speed for the strongest slam to −300.
            Assert.Equal(-300f, controller.YVelocityForMaxStrength);
            Destroy(controller);
        }

        // ---- EnforcerRipcordTweaks ----

        [Fact]
        public void RipcordCooldownIsSetWhenTheSkillCatalogIsBuilt()
        {
            // Registered before Init, because the ripcord patch runs inside SkillCatalog.Init and
            // finds the def by skill name and token.
            SkillDef ripcord = ScriptableObject.CreateInstance<SkillDef>();
            ripcord.skillName = "EnforcerTearGas";
            ripcord.skillNameToken = "ENFORCER2_UTILITY_ALT_NAME";
            ripcord.baseRechargeInterval = 12f;
            SkillCatalog.Register(ripcord);

            SkillCatalog.Init();

            // The 12 s recharge becomes 8 s.
            Assert.Equal(8f, ripcord.baseRechargeInterval);
        }

        private static (ProjectileBlastJump jump, CharacterBody enforcer) Grenade(Vector3 position)
        {
            // The Enforcer gets a motor so the blast can move it. The grenade sits 1 unit to its
            // side, is owned by it and is set to push only while airborne, with force 10.
            CharacterBody enforcer = Enforcer(position);
            enforcer.gameObject.AddComponent<CharacterMotor>();
            GameObject grenade = new GameObject("EnforcerTearGasGrenadeProjectile(Clone)");
            grenade.transform.position = position + new Vector3(1f, 0f, 0f);
            grenade.AddComponent<ProjectileController>().owner = enforcer.gameObject;
            ProjectileBlastJump jump = grenade.AddComponent<ProjectileBlastJump>();
            jump.onlyApplyWhileAirborne = true;
            jump.forceCoefficient = 10f;
            jump.ownerBody = enforcer;
            return (jump, enforcer);
        }

        [Fact]
        public void RipcordLaunchesAGroundedEnforcerUpAtOneAndAHalfForce()
        {
            var blast = Grenade(new Vector3(4500f, 0f, 0f));
            // The Enforcer has only just been placed and is not airborne, so it is the patch that
            // makes the blast apply to it anyway.
            blast.jump.Trigger();

            Vector3 velocity = blast.enforcer.characterMotor.velocity;
            Assert.Equal(0f, velocity.x, 3);
            // The launch is straight up at 1.5 × the force coefficient of 10, with no sideways
            // part from the grenade's offset.
            Assert.Equal(15f, velocity.y, 3);
            // The grenade's airborne flag, force and upward influence read the expected values
            // after the trigger, so the launch did not leave changed settings on the component.
            Assert.True(blast.jump.onlyApplyWhileAirborne);
            Assert.Equal(10f, blast.jump.forceCoefficient);
            Assert.Equal(0f, blast.jump.upwardDirectionInfluence);
            Destroy(blast.enforcer, blast.jump);
        }

        [Fact]
        public void RipcordLaunchKeepsTheEnforcersAirControlOnly()
        {
            CharacterBody enforcer = Enforcer(new Vector3(4600f, 0f, 0f));
            CharacterMotor motor = enforcer.gameObject.AddComponent<CharacterMotor>();
            CharacterBody other = Body("CommandoBody", new Vector3(4610f, 0f, 0f), TeamIndex.Player);
            CharacterMotor otherMotor = other.gameObject.AddComponent<CharacterMotor>();
            // A push that disables air control until collision, as the ripcord blast applies, is
            // given to the Enforcer and to a Commando.
            PhysForceInfo push = PhysForceInfo.Create();
            push.disableAirControlUntilCollision = true;
            push.force = Vector3.up;
            PhysForceInfo otherPush = push;

            // ApplyForceImpulse takes the info by ref, which lets the patch mark the Enforcer's
            // push as ignoring ground stick.
            motor.ApplyForceImpulse(ref push);
            otherMotor.ApplyForceImpulse(ref otherPush);

            // The Enforcer keeps air control after the push, but the Commando loses it.
            Assert.False(motor.disableAirControlUntilCollision);
            Assert.True(push.ignoreGroundStick);
            Assert.True(otherMotor.disableAirControlUntilCollision);
            Destroy(enforcer, other);
        }

        [Fact]
        public void RipcordGrenadeSticksToTerrainButNotToCharacters()
        {
            var onWall = Grenade(new Vector3(4700f, 0f, 0f));
            Rigidbody wallBody = onWall.jump.gameObject.AddComponent<Rigidbody>();
            wallBody.velocity = new Vector3(1f, 2f, 3f);
            var onEnemy = Grenade(new Vector3(4800f, 0f, 0f));
            Rigidbody enemyBody = onEnemy.jump.gameObject.AddComponent<Rigidbody>();
            enemyBody.velocity = new Vector3(1f, 2f, 3f);
            // The wall is a bare collider, and the enemy's collider sits on a body, which is how
            // terrain and characters differ in this test.
            Collider wall = new GameObject("Wall").AddComponent<Collider>();
            CharacterBody enemy = Body("LemurianBody", new Vector3(4801f, 0f, 0f), TeamIndex.Monster);
            Collider enemyCollider = enemy.gameObject.AddComponent<Collider>();

            // Both grenades get the same collision call with velocity (1, 2, 3). Only the one
            // hitting the bare collider must stop.
            onWall.jump.GetComponent<ProjectileController>().OnCollisionEnter(new Collision { collider = wall });
            onEnemy.jump.GetComponent<ProjectileController>().OnCollisionEnter(new Collision { collider = enemyCollider });

            // Sticking means the rigidbody is made kinematic with zero velocity; on the character
            // it stays dynamic.
            Assert.True(wallBody.isKinematic);
            Assert.Equal(Vector3.zero, wallBody.velocity);
            Assert.False(enemyBody.isKinematic);
            Destroy(onWall.enforcer, onWall.jump, onEnemy.enforcer, onEnemy.jump, wall, enemy);
        }

        // ---- EnforcerRallyTurretBarrier ----

        private void TickModule()
        {
            // Time.time is advanced one second before each tick so timed work in the module is due
            // on every call.
            Time.time += 1f;
            // The module instance comes from the fixture by its name, and Tick is reached by
            // reflection.
            object module = _fixture.Modules["RenroVia.EnforcerModule"];
            module.GetType().GetMethod("Tick").Invoke(module, null);
        }

        private static CharacterBody Turret(string name, Vector3 position)
        {
            CharacterBody turret = Body(name, position, TeamIndex.Player);
            // Turrets have 500 max health, are at full health and hold 20 barrier, so a barrier of
            // 10% comes out as 50.
            turret.maxHealth = 500f;
            turret.healthComponent.health = 500f;
            turret.healthComponent.barrier = 20f;
            return turret;
        }

        [Fact]
        public void TurretsInARallyBeaconKeepTenPercentBarrier()
        {
            CharacterBody enforcer = Enforcer(new Vector3(4900f, 0f, 0f));
            SupportBeaconController beacon = new GameObject("EnforcerBeacon").AddComponent<SupportBeaconController>();
            beacon.transform.position = new Vector3(4900f, 0f, 0f);
            beacon.ownerBody = enforcer;
            // The beacon is owned by the Enforcer and has radius 10. The turret 5 units away is
            // inside it.
            beacon.currentRadius = 10f;
            CharacterBody turret = Turret("Turret1Body", new Vector3(4905f, 0f, 0f));

            TickModule();

            // The tick raises the barrier from 20 to 10% of 500 = 50 and stops it from decaying.
            Assert.Equal(50f, turret.healthComponent.barrier, 3);
            Assert.Equal(0f, turret.healthComponent.GetBarrierDecayRate());
            Destroy(enforcer, beacon, turret);
            // A last tick after the destroys lets the module let go of the turret it was holding
            // before the next test.
            TickModule();
        }

        [Fact]
        public void RallyBeaconLeavesTurretsOutsideAndOtherBodiesAlone()
        {
            CharacterBody enforcer = Enforcer(new Vector3(5000f, 0f, 0f));
            SupportBeaconController beacon = new GameObject("EnforcerBeacon").AddComponent<SupportBeaconController>();
            beacon.transform.position = new Vector3(5000f, 0f, 0f);
            beacon.ownerBody = enforcer;
            beacon.currentRadius = 10f;
            // This turret is 20 units from the beacon, outside radius 10. The drone is 2 units
            // away but is not a turret body.
            CharacterBody outside = Turret("Turret1Body", new Vector3(5020f, 0f, 0f));
            CharacterBody drone = Turret("Drone1Body", new Vector3(5002f, 0f, 0f));

            TickModule();

            // Outside the beacon, the turret's barrier and decay rate are left as they were.
            Assert.Equal(20f, outside.healthComponent.barrier);
            Assert.Equal(20f, outside.healthComponent.GetBarrierDecayRate());
            Assert.Equal(20f, drone.healthComponent.barrier);
            Destroy(enforcer, beacon, outside, drone);
        }

        [Fact]
        public void RallyBeaconBarrierOffWhenDisabled()
        {
            // Binds the module's Enabled entry so the test can turn the rally feature off while it
            // is holding a turret.
            ConfigEntry<bool> enabled = Entry("执行者.集结据点", "Enabled", true);
            CharacterBody enforcer = Enforcer(new Vector3(5100f, 0f, 0f));
            SupportBeaconController beacon = new GameObject("EnforcerBeacon").AddComponent<SupportBeaconController>();
            beacon.transform.position = new Vector3(5100f, 0f, 0f);
            beacon.ownerBody = enforcer;
            beacon.currentRadius = 10f;
            CharacterBody turret = Turret("Turret1Body", new Vector3(5105f, 0f, 0f));
            try
            {
                TickModule();
                // Switched off after one tick has already applied the barrier, so the next tick
                // has to undo the hold.
                enabled.Value = false;
                TickModule();
                // After the disabling tick, the barrier decays again at 50 instead of being held
                // at 0.
                Assert.Equal(50f, turret.healthComponent.GetBarrierDecayRate(), 3);
                // The barrier is reset to 20, and a further tick while disabled must not top it
                // back up.
                turret.healthComponent.barrier = 20f;
                TickModule();
                Assert.Equal(20f, turret.healthComponent.barrier);
            }
            finally
            {
                enabled.Value = true;
                Destroy(enforcer, beacon, turret);
                TickModule();
            }
        }

        // ---- EnforcerShieldTackleReflect ----

        private static (EnforcerSurvivorController shields, CharacterBody enforcer, CharacterBody attacker, HurtBox shieldBox) Tackle(Vector3 position, bool tackling)
        {
            // Enforcer damage is 12 with crit zeroed, so the reflected damage is a fixed number.
            CharacterBody enforcer = Enforcer(position);
            enforcer.damage = 12f;
            enforcer.crit = 0f;
            EnforcerSurvivorController shields = Shields(enforcer);
            // The default shield is raised, with its own hurtbox, and hits in this group strike
            // that box.
            shields.IsDefaultShieldEnabled = true;
            HurtBox shieldBox = Box("DefaultShield", enforcer);
            shields.defaultShieldHurtBox = shieldBox;
            EntityStateMachine machine = enforcer.gameObject.AddComponent<EntityStateMachine>();
            // ProxyShieldDash is entered only for tackling, so the shield blocks in both cases but
            // only a tackle reflects.
            if (tackling) machine.SetNextState(new ProxyShieldDash());
            // The attacker stands 10 units in front along +z and has a hurtbox, so it can be the
            // orb's target.
            CharacterBody attacker = Body("LemurianBody", position + new Vector3(0f, 0f, 10f), TeamIndex.Monster);
            Box("Body", attacker);
            return (shields, enforcer, attacker, shieldBox);
        }

        [Fact]
        public void ShieldTackleReflectsBlockedHitsAsLightning()
        {
            var tackle = Tackle(new Vector3(5200f, 0f, 0f), true);
            // The orb count before the hit shows that exactly one orb is added.
            int before = OrbManager.instance.orbs.Count;
            DamageInfo hit = new DamageInfo { attacker = tackle.attacker.gameObject, inflictor = tackle.attacker.gameObject, damage = 20f, inflictedHurtbox = tackle.shieldBox };

            tackle.shields.OnIncomingDamageServer(hit);

            Assert.True(hit.rejected);
            LightningOrb orb = Assert.IsType<LightningOrb>(OrbManager.instance.orbs.Last());
            Assert.Equal(before + 1, OrbManager.instance.orbs.Count);
            // The orb deals 132, which is 11 × the Enforcer's damage of 12 rather than the 20 that
            // was blocked.
            Assert.Equal(132f, orb.damageValue);
            Assert.Equal(LightningOrb.LightningType.MageLightning, orb.lightningType);
            // The lightning goes back to the attacker's main hurtbox.
            Assert.Same(tackle.attacker.mainHurtBox, orb.target);
            Destroy(tackle.enforcer, tackle.attacker);
        }

        [Fact]
        public void ShieldTackleRefiresParryableProjectiles()
        {
            var tackle = Tackle(new Vector3(5300f, 0f, 0f), true);
            GameObject prefab = new GameObject("LemurianFireball");
            // The prefab is deactivated and registered in ProjectileCatalog; the fireball is an
            // instance of it, marked as parryable.
            prefab.SetActive(false);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileSimple>().desiredForwardSpeed = 30f;
            prefab.AddComponent<ProjectileDamage>();
            ProjectileCatalog.Register(prefab);
            GameObject fireball = UnityEngine.Object.Instantiate(prefab);
            fireball.GetComponent<ProjectileController>().CanBeParried = true;
            DamageInfo hit = new DamageInfo { attacker = tackle.attacker.gameObject, inflictor = fireball, damage = 20f, inflictedHurtbox = tackle.shieldBox, position = tackle.enforcer.corePosition };

            tackle.shields.OnIncomingDamageServer(hit);
            // Finishes pending destroys so the fireball is already gone when checked below.
            UnityEngine.Object.DestroyQueued();

            ProjectileDamage reflected = UnityEngine.Object.FindObjectsOfType<ProjectileDamage>()
                .Single(d => d.GetComponent<ProjectileController>().owner == tackle.enforcer.gameObject);
            // The refired projectile is the one the Enforcer now owns, and it carries 132 damage,
            // like the lightning reflect. The original fireball is destroyed.
            Assert.Equal(132f, reflected.damage);
            Assert.True(fireball == null);
            Destroy(tackle.enforcer, tackle.attacker, reflected);
        }

        [Fact]
        public void BlockedHitsOutsideTheTackleAreNotReflected()
        {
            var tackle = Tackle(new Vector3(5400f, 0f, 0f), false);
            int before = OrbManager.instance.orbs.Count;
            DamageInfo hit = new DamageInfo { attacker = tackle.attacker.gameObject, damage = 20f, inflictedHurtbox = tackle.shieldBox };

            // No tackle state is active; the raised shield still rejects the hit.
            tackle.shields.OnIncomingDamageServer(hit);

            Assert.True(hit.rejected);
            // The orb count is unchanged, so no lightning was reflected outside the tackle.
            Assert.Equal(before, OrbManager.instance.orbs.Count);
            Destroy(tackle.enforcer, tackle.attacker);
        }
    }
}
