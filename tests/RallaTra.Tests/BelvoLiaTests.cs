/*
 * Checks the BelvoLia Operator tweaks against the game's own types. Each test builds bodies,
 * skills or drones at its own distant spot, then drives a skill state, catalog init, a damage call
 * or a module Tick, and reads back stats, colors, damage types or positions. Config entries are
 * changed only inside With from the shared TestKit, so each override covers just one action. The
 * static FirewallDef and several static game fields are shared across tests, so tests set them
 * back before or after use. Module Tick and the drone merge scan reach the plugin through the
 * fixture's module table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoLia;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Drone.Command;
using EntityStates.DroneTech;
using EntityStates.DroneTech.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Joins the shared plugin collection, so the loaded plugin and its log are set up once and
    /// these tests never run in parallel with the other classes in it.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class BelvoLiaTests
    {
        /// <summary>
        /// Name token given to the Firewall skill def; the skill dump test looks for it in the
        /// logged lines.
        /// </summary>
        private const string FirewallToken = "DRONETECH_UTILITY_ALT_NAME";
        /// <summary>
        /// Created and registered once for the whole class. Every test sees the same instance, so
        /// tests that change its recharge or sprint flag set it back before calling
        /// SkillCatalog.Init.
        /// </summary>
        private static readonly SkillDef FirewallDef = MakeFirewallDef();

        private readonly PluginFixture _fixture;

        public BelvoLiaTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        // ---------- helpers ----------

        private static SkillDef MakeFirewallDef()
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = FirewallToken;
            def.activationState = new SerializableEntityStateType(typeof(ShieldFormation));
            def.baseRechargeInterval = 8f;
            SkillCatalog.Register(def);
            return def;
        }

        /// <summary>
        /// Static counter, so every Spot in the class is distinct even across test instances; each
        /// call moves 1000 further along z.
        /// </summary>
        private static int _nextSpot;

        /// <summary>A fresh place far from other tests' bodies (blasts and searches reach by distance).</summary>
        private static Vector3 Spot() => new Vector3(0f, 0f, 200000f + 1000f * _nextSpot++);

        /// <summary>
        /// Runs one frame of the Operator module directly; the fixture's module table is keyed by
        /// full type name, and the cast throws if that entry is not an OperatorModule.
        /// </summary>
        private void Tick() => ((OperatorModule)_fixture.Modules["BelvoLia.OperatorModule"]).Tick();

        /// <summary>
        /// Reads the tweak's private static _log through Harmony reflection and subscribes to it,
        /// so every later message from that source is appended to the returned list.
        /// </summary>
        private static List<string> CaptureLog(Type tweak)
        {
            List<string> lines = new List<string>();
            ManualLogSource log = (ManualLogSource)AccessTools.Field(tweak, "_log").GetValue(null);
            log.LogEvent += (_, e) => lines.Add(e.Data.ToString());
            return lines;
        }

        /// <summary>
        /// Minimal combat body: the HurtBox points at the HealthComponent so damage and blast
        /// searches can reach it, and the TeamComponent decides friend or foe in the block tests.
        /// </summary>
        private static CharacterBody Body(string name, Vector3 position, TeamIndex team)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            HealthComponent health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HurtBox>().healthComponent = health;
            go.AddComponent<CharacterMotor>();
            return body;
        }

        private static CharacterBody Operator(Vector3 position) => Body("DroneTechBody", position, TeamIndex.Player);

        /// <summary>
        /// Moving the machine to Idle ends the current skill state; tests use it to check that
        /// shield and ride effects stop once the state is left.
        /// </summary>
        private static void Leave(CharacterBody body) => body.GetComponent<EntityStateMachine>().SetNextState(new Idle());

        /// <summary>An Operator holding the Firewall shield up, its drone's shield controller facing +z.</summary>
        private static ShieldFormation RaiseShield(CharacterBody op, out DroneTechShieldController shield)
        {
            // Aim along +z, so attackers placed at positive z stand in front of the shield and
            // those at negative z behind it.
            op.gameObject.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            GameObject drone = new GameObject("DroneShield");
            // The shield drone sits one unit ahead of the Operator and has its own
            // HealthComponent, so hits on the drone are checked apart from hits on the Operator.
            drone.transform.position = op.transform.position + Vector3.forward;
            drone.AddComponent<HealthComponent>();
            shield = drone.AddComponent<DroneTechShieldController>();
            return Enter(op, new ShieldFormation { controller = shield });
        }

        /// <summary>
        /// The hit's position is the attacker's own position, so where a test puts the attacker
        /// sets the side the hit comes from.
        /// </summary>
        private static DamageInfo Hit(CharacterBody attacker, float damage) => new DamageInfo { attacker = attacker.gameObject, damage = damage, position = attacker.transform.position };

        // ---------- load ----------

        [Fact]
        public void ModuleLoadsWithEveryPatchAndNoWarning()
        {
            // Index of the plugin's load line; only the entries logged before it are searched for
            // warnings below.
            int loaded = _fixture.Log.FindIndex(e => e.Level == LogLevel.Info && e.Data.ToString().StartsWith("BelvoLia v1.1.2 已加载。"));
            Assert.True(loaded >= 0);
            Assert.Contains("[防火墙冷却:原版]", _fixture.Log[loaded].Data.ToString());
            Assert.Contains("[替换M2:550% 眩晕1秒+暴击点燃]", _fixture.Log[loaded].Data.ToString());
            // Feature names as they appear in the module's messages; any warning or error before
            // the load line that mentions one fails the test.
            string[] ours = { "防火墙", "增幅核心", "替换 M2", "操作员技能", "SHIFT 空中接人", "上升协议", "无人机自动升级", "管理员覆写", "BelvoLia" };
            Assert.DoesNotContain(_fixture.Log.Take(loaded), e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error) && ours.Any(e.Data.ToString().Contains));
        }

        // ---------- FirewallCooldown ----------

        [Fact]
        public void FirewallCooldownSetsTheSkillsRechargeOnCatalogInit()
        {
            // With a 4 s setting, catalog init writes 4 over the def's 8 s recharge.
            With(Entry<float>(typeof(FirewallCooldown), "_cooldown"), 4f, () =>
            {
                FirewallDef.baseRechargeInterval = 8f;
                SkillCatalog.Init();
                Assert.Equal(4f, FirewallDef.baseRechargeInterval);
            });
            FirewallDef.baseRechargeInterval = 8f;
            SkillCatalog.Init();   // default 0: the game's value stays
            Assert.Equal(8f, FirewallDef.baseRechargeInterval);
        }

        // ---------- FirewallRework ----------

        [Fact]
        public void FirewallIsRaisedWithAStockAndFiredFromTheShieldForFree()
        {
            CharacterBody op = Operator(Spot());
            EntityStateMachine machine = op.gameObject.AddComponent<EntityStateMachine>();
            machine.customName = "Weapon";
            GenericSkill slot = op.gameObject.AddComponent<GenericSkill>();
            slot.AssignSkill(FirewallDef);
            slot.stateMachine = machine;

            // The first use spends the only stock and raises the shield.
            Assert.True(slot.ExecuteIfReady());
            Assert.IsType<ShieldFormation>(machine.state);
            Assert.Equal(0, slot.stock);

            Assert.True(slot.ExecuteIfReady());   // no stock left, but the shield is up: fire it
            Assert.IsType<FireShield>(machine.state);
            Assert.Equal(0, slot.stock);
            // The def still names ShieldFormation and costs one stock, so the switch to FireShield
            // is made per activation rather than by rewriting the skill def.
            Assert.Equal(typeof(ShieldFormation), FirewallDef.activationState.stateType);
            Assert.Equal(1, FirewallDef.stockToConsume);
            Assert.False(slot.ExecuteIfReady());  // out of the shield the stock rule is back
        }

        [Fact]
        public void ShieldNeverTimesOutAndChargesFromBlockedDamage()
        {
            CharacterBody op = Operator(Spot());
            ShieldFormation formation = RaiseShield(op, out _);
            // Ten fixed updates leave the same state in place, because the shield's duration is
            // float.MaxValue.
            for (int i = 0; i < 10; i++) formation.FixedUpdate();
            Assert.Same(formation, op.GetComponent<EntityStateMachine>().state);
            Assert.Equal(float.MaxValue, formation.shieldDuration);

            FirewallRework.OnBlock(op, 25f);        // level 1: 100 points fill it
            // While a block record exists, SetCharge ignores the value it is given: 25 blocked at
            // level 1, out of the 100 that fill the shield, gives 0.25 whatever 0.9 asked for.
            formation.SetCharge(0.9f);
            Assert.Equal(0.25f, formation.charge, 3);
            // The fire state generated from the formation carries the same recorded charge.
            Assert.Equal(0.25f, formation.GenerateFireShieldState().charge, 3);

            op.level = 11f;                         // ×4 the damage per point at level 11
            FirewallRework.OnBlock(op, 50f);
            // The record adds up per block: the earlier 0.25 plus 50 / 400 at level 11 gives
            // 0.375, not (25 + 50) / 400.
            formation.SetCharge(0f);
            Assert.Equal(0.375f, formation.charge, 3);

            // The shot takes the recorded 0.375 as its charge.
            FireShield fired = Enter(op, new FireShield());
            Assert.Equal(0.375f, fired.charge, 3);
            FirewallRework.OnBlock(op, 50f);        // the record ends with the shot
            // After the shot a new block no longer overrides, so SetCharge keeps its own 0.5.
            formation.SetCharge(0.5f);
            Assert.Equal(0.5f, formation.charge, 3);
        }

        [Fact]
        public void FirewallTickPaintsTheShieldByChargeAndCatalogInitMakesItAgile()
        {
            CharacterBody op = Operator(Spot());
            RaiseShield(op, out DroneTechShieldController shield);
            // 60 blocked at level 1 is a 0.6 charge and paints color75; another 30 brings it to
            // 0.9 and color100.
            FirewallRework.OnBlock(op, 60f);
            Tick();
            Assert.Equal(ShieldFormation.color75, shield.shieldColor);
            FirewallRework.OnBlock(op, 30f);
            Tick();
            Assert.Equal(ShieldFormation.color100, shield.shieldColor);

            // Set to true first, so the assertions show catalog init clearing it and adding the
            // Agile keyword.
            FirewallDef.cancelSprintingOnActivation = true;
            SkillCatalog.Init();
            Assert.Contains("KEYWORD_AGILE", FirewallDef.keywordTokens);
            Assert.False(FirewallDef.cancelSprintingOnActivation);
        }

        // ---------- FirewallSelfKnockback ----------

        [Fact]
        public void FiringTheShieldPushesBackOneAndAHalfTimes()
        {
            CharacterBody op = Operator(Spot());
            Enter(op, new FireShield());
            // The game's force of 10 times 1.5 gives a push of 15, here along -z.
            Assert.Equal(-15f, op.characterMotor.velocity.z, 3);
            Assert.Equal(10f, FireShield.selfKnockbackForce);

            // A multiplier of 0 leaves the game's own push of 10, so 0 turns the tweak off rather
            // than cancelling the push.
            With(Entry<float>(typeof(FirewallSelfKnockback), "_multiplier"), 0f, () =>
            {
                op.characterMotor.velocity = Vector3.zero;
                Enter(op, new FireShield());
                Assert.Equal(-10f, op.characterMotor.velocity.z, 3);
            });
        }

        // ---------- FirewallFrontalBlock ----------

        [Fact]
        public void ShieldBlocksFrontalHitsOnTheOperatorAndItsDrone()
        {
            Vector3 at = Spot();
            CharacterBody op = Operator(at);
            ShieldFormation formation = RaiseShield(op, out DroneTechShieldController shield);
            // Placed 10 ahead and 5 up, the attacker still counts as in front of a shield facing
            // +z.
            CharacterBody front = Body("LemurianBody", at + new Vector3(0f, 5f, 10f), TeamIndex.Monster);

            DamageInfo hit = Hit(front, 25f);
            // Health stays at the full 100 and the DamageInfo is marked rejected, so the blocked
            // hit never lands.
            op.healthComponent.TakeDamage(hit);
            Assert.Equal(100f, op.healthComponent.health);
            Assert.True(hit.rejected);
            // A blocked hit feeds the same record as OnBlock: 25 at level 1 gives 0.25.
            formation.SetCharge(0f);
            Assert.Equal(0.25f, formation.charge, 3);   // the block charged the shield

            // Frontal hits on the shield drone are blocked as well, so it keeps 100 health.
            shield.OnIncomingDamageServer(Hit(front, 30f));
            Assert.Equal(100f, shield.GetComponent<HealthComponent>().health);
        }

        [Fact]
        public void FrontalBlockOnlyForHostileHitsFromTheFrontWhileShielding()
        {
            Vector3 at = Spot();
            CharacterBody op = Operator(at);
            RaiseShield(op, out DroneTechShieldController shield);
            CharacterBody front = Body("LemurianBody", at + new Vector3(0f, 0f, 10f), TeamIndex.Monster);
            CharacterBody behind = Body("LemurianBody", at + new Vector3(0f, 0f, -10f), TeamIndex.Monster);
            CharacterBody ally = Body("CommandoBody", at + new Vector3(0f, 0f, 10f), TeamIndex.Player);

            // Each of these hits lowers the Operator's health by 10, from 100 down to 60: from
            // behind, from an ally, with blocking off, and after leaving the shield.
            op.healthComponent.TakeDamage(Hit(behind, 10f));
            Assert.Equal(90f, op.healthComponent.health);
            op.healthComponent.TakeDamage(Hit(ally, 10f));
            Assert.Equal(80f, op.healthComponent.health);
            With(Entry<bool>(typeof(FirewallFrontalBlock), "_enabled"), false, () => op.healthComponent.TakeDamage(Hit(front, 10f)));
            Assert.Equal(70f, op.healthComponent.health);
            // With drones set to take damage, the drone loses 10 even from the front.
            With(Entry<bool>(typeof(FirewallFrontalBlock), "_dronesTakeDamage"), true, () => shield.OnIncomingDamageServer(Hit(front, 10f)));
            Assert.Equal(90f, shield.GetComponent<HealthComponent>().health);

            // Leaving the shield state ends the block for the same frontal attacker.
            Leave(op);
            op.healthComponent.TakeDamage(Hit(front, 10f));
            Assert.Equal(60f, op.healthComponent.health);
        }

        // ---------- FirewallIgnite ----------

        private static ProjectileDamage FireShieldProjectile(CharacterBody op, float charge)
        {
            // The prefab is inactive, so the template itself never runs; only the clone that
            // FireShield spawns is looked up.
            GameObject prefab = new GameObject("DroneTechShieldProjectile");
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            prefab.SetActive(false);
            // FireShield reads this static prefab; the finally clears it so later tests spawn no
            // projectiles.
            FireShield.projectilePrefab = prefab;
            try
            {
                Enter(op, new FireShield { charge = charge });
                // Clones from earlier calls remain, so Last picks the one spawned by this call.
                return UnityEngine.Object.FindObjectsOfType<ProjectileDamage>().Last(d => d.gameObject.name == "DroneTechShieldProjectile(Clone)");
            }
            finally
            {
                FireShield.projectilePrefab = null;
            }
        }

        [Fact]
        public void FullyChargedShieldShotIgnites()
        {
            CharacterBody op = Operator(Spot());
            // Masking with IgniteOnHit: any nonzero result means the shot ignites.
            Assert.NotEqual(DamageType.Generic, FireShieldProjectile(op, 0.9f).damageType.damageType & DamageType.IgniteOnHit);
        }

        [Fact]
        public void ShieldShotIgnitesOnlyFromTheThresholdAndWhenEnabled()
        {
            CharacterBody op = Operator(Spot());
            // A charge of 0.8 stays plain and 0.825 ignites, so the threshold lies between them;
            // with the tweak off, even a full charge does not ignite.
            Assert.Equal(DamageType.Generic, FireShieldProjectile(op, 0.8f).damageType.damageType & DamageType.IgniteOnHit);
            Assert.NotEqual(DamageType.Generic, FireShieldProjectile(op, 0.825f).damageType.damageType & DamageType.IgniteOnHit);
            With(Entry<bool>(typeof(FirewallIgnite), "_enabled"), false,
                () => Assert.Equal(DamageType.Generic, FireShieldProjectile(op, 1f).damageType.damageType & DamageType.IgniteOnHit));
        }

        // ---------- AmpCoreIgnite ----------

        [Fact]
        public void AmpCoreIgnitesFrom85PercentStoredCharge()
        {
            GameObject ball = new GameObject("AmpCoreBall");
            ProjectileDamage damage = ball.AddComponent<ProjectileDamage>();
            DroneBallShootableController core = ball.AddComponent<DroneBallShootableController>();
            // Storage is 2000: 1600 is 80%, which stays plain, and another 100 makes 1700, which
            // is 85% and ignites.
            core.maxDamageStored = 2000f;
            try
            {
                core.OnTakeDamageServer(new DamageReport { damageInfo = new DamageInfo { damage = 1600f } });
                Assert.Equal(DamageType.Generic, damage.damageType.damageType & DamageType.IgniteOnHit);
                core.OnTakeDamageServer(new DamageReport { damageInfo = new DamageInfo { damage = 100f } });
                Assert.NotEqual(DamageType.Generic, damage.damageType.damageType & DamageType.IgniteOnHit);

                // The flag is cleared so the next checks start plain: with the tweak off even a
                // full 2000 adds no ignite, while 1700 with it on ignites again.
                damage.damageType = DamageType.Generic;
                With(Entry<bool>(typeof(AmpCoreIgnite), "_enabled"), false, () => core.SetDamageStored(2000f));
                Assert.Equal(DamageType.Generic, damage.damageType.damageType & DamageType.IgniteOnHit);
                core.SetDamageStored(1700f);
                Assert.NotEqual(DamageType.Generic, damage.damageType.damageType & DamageType.IgniteOnHit);
            }
            finally
            {
                // Destroyed in finally, so the ball is gone even when an assertion fails.
                UnityEngine.Object.Destroy(ball);
            }
        }

        // ---------- OperatorPaintStun ----------

        private static DamageInfo Headbutt(Vector3 at, float crit)
        {
            // The victim stands one unit ahead, well inside the radius of 5; the damageInfo its
            // health component holds afterwards is returned for inspection.
            CharacterBody drone = Body("CommandDroneBody", at, TeamIndex.Player);
            drone.crit = crit;
            CharacterBody victim = Body("LemurianBody", at + Vector3.forward, TeamIndex.Monster);
            victim.healthComponent.health = 1000f;
            Headbutt headbutt = Enter(drone, new Headbutt { radius = 5f });
            headbutt.Fire();
            // Every call also checks the coefficient is 5.5, that is 550%.
            Assert.Equal(5.5f, headbutt.damageCoefficient);
            return victim.healthComponent.damageInfo;
        }

        [Fact]
        public void HeadbuttIs550PercentAndStuns()
        {
            DamageInfo hit = Headbutt(Spot(), 0f);
            // Expected damage is 12 × 5.5 = 66, with a 1 s stun and secondary-skill damage source.
            Assert.Equal(12f * 5.5f, hit.damage, 3);
            Assert.Equal(DamageType.Stun1s, hit.damageType.damageType);
            Assert.Equal(DamageSource.Secondary, hit.damageType.damageSource);
        }

        [Fact]
        public void HeadbuttKeepsCritIgniteAndStunsOnlyOnCritWhenSet()
        {
            // At crit 100, IgniteOnHit joins the stun.
            DamageInfo crit = Headbutt(Spot(), 100f);
            Assert.Equal(DamageType.Stun1s | DamageType.IgniteOnHit, crit.damageType.damageType);
            // With crit-only set, a non-crit headbutt carries neither stun nor ignite.
            With(Entry<bool>(typeof(OperatorPaintStun), "_critOnly"), true,
                () => Assert.Equal(DamageType.Generic, Headbutt(Spot(), 0f).damageType.damageType));

            // A plain player BlastAttack stays Generic, so the stun belongs to the headbutt alone.
            CharacterBody victim = Body("LemurianBody", Spot(), TeamIndex.Monster);
            new BlastAttack { position = victim.transform.position, radius = 1f, baseDamage = 1f, teamIndex = TeamIndex.Player }.Fire();
            Assert.Equal(DamageType.Generic, victim.healthComponent.damageInfo.damageType.damageType);
        }

        // ---------- OperatorSkillDump ----------

        [Fact]
        public void CatalogInitListsTheOperatorSkills()
        {
            // Capture starts before Init because the dump is written during catalog init.
            List<string> lines = CaptureLog(typeof(OperatorSkillDump));
            SkillDef def = FirewallDef;
            SkillCatalog.Init();
            // Each listed skill line carries its name token and the type name of its activation
            // state.
            Assert.Contains(lines, l => l.Contains("：" + def.skillNameToken + " | 状态=ShieldFormation"));
            Assert.Contains(lines, l => l.StartsWith("操作员技能清单打印完毕"));
        }

        // ---------- AscentRecall / AscentProtocolTweak ----------

        private static CharacterBody OperatorWithDrone(Vector3 at, bool grounded, out CharacterBody drone)
        {
            // The drone starts 50 ahead on z, so a recall shows as a move onto the Operator's
            // position.
            CharacterBody op = Operator(at);
            op.characterMotor.isGrounded = grounded;
            drone = Body("DroneTechDroneBody", at + new Vector3(0f, 0f, 50f), TeamIndex.Player);
            // CurrentDrone on the DroneTechController is the drone the ride uses.
            op.gameObject.AddComponent<DroneTechController>().CurrentDrone = new DroneInfo { characterBody = drone };
            return op;
        }

        [Fact]
        public void DronePicksTheOperatorUpInMidAir()
        {
            CharacterBody op = OperatorWithDrone(Spot() + new Vector3(0f, 30f, 0f), false, out CharacterBody drone);
            // An airborne Operator, 30 up and not grounded, entering DroneCarry pulls the drone
            // onto its position.
            Enter(op, new DroneCarry());
            Assert.Equal(op.transform.position, drone.transform.position);
        }

        [Fact]
        public void DroneRecallOnlyInTheAirAndWhenEnabled()
        {
            Vector3 at = Spot();
            // On the ground the drone stays at its +50 start; it stays there too when airborne
            // with the recall off.
            CharacterBody grounded = OperatorWithDrone(at, true, out CharacterBody drone);
            Enter(grounded, new DroneCarry());
            Assert.Equal(at + new Vector3(0f, 0f, 50f), drone.transform.position);

            CharacterBody airborne = OperatorWithDrone(at, false, out drone);
            With(Entry<bool>(typeof(AscentRecall), "_enabled"), false, () => Enter(airborne, new DroneCarry()));
            Assert.Equal(at + new Vector3(0f, 0f, 50f), drone.transform.position);
        }

        [Fact]
        public void RidingIsFasterAndTheJumpOffHigher()
        {
            CharacterBody op = Operator(Spot());
            Enter(op, new DroneCarry());
            // Riding gives 7 × 1.25 = 8.75 move speed, and leaving drops it back to 7.
            Assert.Equal(8.75f, op.moveSpeed, 3);
            Leave(op);
            Assert.Equal(7f, op.moveSpeed, 3);

            Enter(op, new Vault());
            // Jumping off with Vault gives 10 × 1.5 = 15 upward speed.
            Assert.Equal(15f, op.characterMotor.velocity.y, 3);
            Assert.Equal(10f, Vault.exitVerticalVelocity);
        }

        [Fact]
        public void RideBoostEndsWhenStaleAndEachBoostCanBeTurnedOff()
        {
            CharacterBody op = Operator(Spot());
            // Time.time is set by hand so the staleness limit can be crossed exactly.
            Time.time = 1000f;
            Enter(op, new DroneCarry());
            Time.time = 1006f;                      // no refresh for over 5 s
            // More than 5 s without a refresh lets the boost lapse on recalculation, back to 7.
            op.RecalculateStats();
            Assert.Equal(7f, op.moveSpeed, 3);
            Leave(op);

            // A 0 multiplier turns each boost off on its own: the speed stays 7 and the jump stays
            // 10.
            With(Entry<float>(typeof(AscentProtocolTweak), "_moveSpeedMultiplier"), 0f, () =>
            {
                Enter(op, new DroneCarry());
                Assert.Equal(7f, op.moveSpeed, 3);
                Leave(op);
            });
            With(Entry<float>(typeof(AscentProtocolTweak), "_jumpVelocityMultiplier"), 0f, () => Enter(op, new Vault()));
            Assert.Equal(10f, op.characterMotor.velocity.y, 3);
        }

        // ---------- OperatorAutoDroneUpgrade ----------

        private sealed class Fleet : IDisposable
        {
            public CharacterBody Owner;
            public DroneTechController Controller;
            public readonly List<CharacterBody> Drones = new List<CharacterBody>();
            /// <summary>
            /// Every object the fleet creates, destroyed together in Dispose.
            /// </summary>
            private readonly List<GameObject> _objects = new List<GameObject>();

            /// <summary>
            /// Registers a DroneDef for the body index, then builds an Operator with a master and
            /// one drone per entry in upgrades. Each drone has its own master holding that many
            /// DroneUpgradeHidden items and owned by the Operator's master. Each test passes its
            /// own body index, so catalog registrations never mix.
            /// </summary>
            public Fleet(Vector3 at, BodyIndex bodyIndex, bool canCombine, params int[] upgrades)
            {
                DroneCatalog.Register(new DroneDef { bodyIndex = bodyIndex, canCombine = canCombine });
                Owner = Operator(at);
                Controller = Owner.gameObject.AddComponent<DroneTechController>();
                GameObject ownerMaster = new GameObject("DroneTechMaster");
                Owner.master = ownerMaster.AddComponent<CharacterMaster>();
                Owner.master.bodyInstanceObject = Owner.gameObject;
                _objects.Add(Owner.gameObject);
                _objects.Add(ownerMaster);
                foreach (int count in upgrades)
                {
                    GameObject masterObject = new GameObject("DroneMaster");
                    CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
                    // The hidden upgrade count is the drone's tier, and merges are read back
                    // through it.
                    masterObject.AddComponent<Inventory>().GiveItem(DLC3Content.Items.DroneUpgradeHidden, count);
                    masterObject.AddComponent<MinionOwnership>().SetOwner(Owner.master);
                    CharacterBody drone = Body("Drone1Body", at, TeamIndex.Player);
                    drone.bodyIndex = bodyIndex;
                    drone.bodyFlags = (CharacterBody.BodyFlags)(1 << 22);
                    drone.master = master;
                    drone.gameObject.AddComponent<NetworkIdentity>();
                    master.bodyInstanceObject = drone.gameObject;
                    Drones.Add(drone);
                    _objects.Add(masterObject);
                    _objects.Add(drone.gameObject);
                }
            }

            /// <summary>
            /// Reads the tier back from the drone master's inventory.
            /// </summary>
            public int Upgrades(CharacterBody drone) => drone.master.inventory.GetItemCount(DLC3Content.Items.DroneUpgradeHidden);

            public void Dispose()
            {
                foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
                // Queued destroys are flushed at once, so destroyed objects compare equal to null
                // before the next test runs.
                UnityEngine.Object.DestroyQueued();
            }
        }

        private void ScanNow()
        {
            // Moves the clock to at least the next scan time, never backward, so this Tick runs
            // the throttled scan.
            Time.time = Math.Max(Time.time, (float)AccessTools.Field(typeof(OperatorAutoDroneUpgrade), "_nextScanTime").GetValue(null));
            Tick();
        }

        [Fact]
        public void TickMergesTwoSameTierDrones()
        {
            using Fleet fleet = new Fleet(Spot(), (BodyIndex)9101, true, 0, 0);
            ScanNow();
            // Flushed so the drone merged away reads as null.
            UnityEngine.Object.DestroyQueued();
            CharacterBody kept = fleet.Drones.Single(d => d != null);
            // Two tier-0 drones become one drone at tier 1.
            Assert.Equal(1, fleet.Upgrades(kept));
        }

        [Fact]
        public void DronesMergeOnlyWhenCombinableSameTierIdleAndOnTheServer()
        {
            // Each fleet below must keep both drones: not combinable, tiers 0 and 1, the Operator
            // riding one of them, or not running as server.
            using (Fleet fleet = new Fleet(Spot(), (BodyIndex)9102, false, 0, 0))
            {
                ScanNow();
                Assert.All(fleet.Drones, d => Assert.True(d != null));
            }
            using (Fleet fleet = new Fleet(Spot(), (BodyIndex)9103, true, 0, 1))
            {
                ScanNow();
                Assert.All(fleet.Drones, d => Assert.True(d != null));
            }
            using (Fleet fleet = new Fleet(Spot(), (BodyIndex)9104, true, 0, 0))
            {
                fleet.Controller.CurrentDrone = new DroneInfo { characterBody = fleet.Drones[0] };   // riding the one to be used up
                ScanNow();
                Assert.All(fleet.Drones, d => Assert.True(d != null));
            }
            using (Fleet fleet = new Fleet(Spot(), (BodyIndex)9105, true, 0, 0))
            {
                // Restored in finally so later tests still run as server.
                NetworkServer.active = false;
                try { ScanNow(); }
                finally { NetworkServer.active = true; }
                Assert.All(fleet.Drones, d => Assert.True(d != null));
            }
        }

        // ---------- AdminOverrideTier ----------

        [Fact]
        public void CommandDronesGainHalfPerTier()
        {
            CharacterBody drone = Body("CommandDroneBody", Spot(), TeamIndex.Player);
            // Command drones get 1 + 0.5 × tier: tier 2 gives 2, tier 3 gives 2.5, tier 0 gives 1.
            Assert.Equal(2f, Enter(drone, new BaseCommandState { droneTier = 2 }).tierDamageMultiplier, 3);
            Assert.Equal(2.5f, Enter(drone, new CommandCleanup { droneTier = 3 }).tierDamageMultiplier, 3);
            Assert.Equal(1f, Enter(drone, new CommandCleanup { droneTier = 0 }).tierDamageMultiplier, 3);
        }
    }
}
