/*
 * Drives the plugin's engineer module through a shared fixture and checks what it changes, one
 * behaviour per test and then the rules those behaviours depend on. Each test builds its bodies,
 * masters and projectiles by hand, advances the module with Tick, and asserts on positions,
 * enabled components, buffs, damage or skill values. The prefabs and catalog entries in Content
 * are static and are loaded once for all tests. The module rewrites some of them, so tests that
 * read a rewritten prefab call Tick first, whatever ran before them. Objects are spread far apart
 * on different coordinates so one test's turrets, shields and lasers never reach another's, and
 * each test removes what it made in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Engi.EngiBubbleShield;
using EntityStates.Engi.EngiWeapon;
using EntityStates.Engi.Mine;
using EntityStates.EngiTurret.EngiTurretWeapon;
using HarmonyLib;
using ObraRen;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using FireHarpoon = EntityStates.Engi.EngiMissilePainter.Fire;

namespace RallaTra.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another and gives them the same fixture
    /// instance. These tests need that because Time.time, Time.deltaTime, the config file and the
    /// static Content are global.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class ObraRenTests
    {
        /// <summary>
        /// Supplies the bound config file, the loaded modules keyed by type name, and the captured
        /// log entries that the final test reads.
        /// </summary>
        private readonly PluginFixture _fixture;

        public ObraRenTests(PluginFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for every test, so this call runs before each test, but
            // the loaded flag lets only the first call build anything.
            Content.Ensure();
        }

        private ConfigFile Config => _fixture.Config;

        /// <summary>One frame of the module, a second of game time later.</summary>
        private void Tick()
        {
            // Game time is faked so that each Tick counts as one whole second. Time.time is never
            // put back, so it keeps rising across tests and every timer keyed on it sees a fresh
            // second. Only deltaTime is restored, and the finally block restores it even if the
            // module throws.
            float deltaTime = Time.deltaTime;
            Time.deltaTime = 1f;
            Time.time += 1f;
            try
            {
                ((EngineerModule)_fixture.Modules["ObraRen.EngineerModule"]).Tick();
            }
            finally
            {
                // Putting deltaTime back in the finally block keeps a failed Tick from leaving
                // every later frame one second long.
                Time.deltaTime = deltaTime;
            }
        }

        /// <summary>Runs the body with the config entry set to value, then puts it back.</summary>
        private void With<T>(string section, string key, T value, Action body) => TestKit.With(Config.Bind(section, key, value), value, body);

        /// <summary>The game's content the engineer code looks up by name, loaded once.</summary>
        private static class Content
        {
            /// <summary>
            /// The body and master prefabs the module looks up by name. Their component lists are
            /// the ones the tests later read back.
            /// </summary>
            public static GameObject EngiBody, WalkerBody, TurretBody, WalkerMaster, TurretMaster;
            public static ItemDef LysateCell;
            public static SkillDef PlaceWalkerTurret, WalkerBeam;

            /// <summary>
            /// The flag is set before anything is built, so the body of Ensure runs at most once
            /// per process.
            /// </summary>
            private static bool _loaded;

            public static void Ensure()
            {
                if (_loaded) return;
                _loaded = true;
                // The SkillLocator here is where the fortification test expects the module to fill
                // in the passive skill.
                EngiBody = Prefab("EngiBody", typeof(CharacterBody), typeof(SkillLocator));
                // The beam starts with a 0.5 s recharge. The harpoon test expects the module to
                // raise it to 99999 so the beam is never ready.
                WalkerBeam = ScriptableObject.CreateInstance<SkillDef>();
                WalkerBeam.name = "EngiWalkerTurretBeam";
                WalkerBeam.baseRechargeInterval = 0.5f;
                // The motor, rigidbody, direction and collider are what shoulder mounting switches
                // off and what releasing switches back on.
                WalkerBody = Prefab("EngiWalkerTurretBody", typeof(CharacterBody), typeof(HealthComponent), typeof(SkillLocator),
                    typeof(GenericSkill), typeof(CharacterMotor), typeof(Rigidbody), typeof(CharacterDirection), typeof(SphereCollider));
                // The primary slot holds the beam so that turret.skillLocator.primary.stock can be
                // read on spawned clones.
                GenericSkill beam = WalkerBody.GetComponent<GenericSkill>();
                beam.AssignSkill(WalkerBeam);
                WalkerBody.GetComponent<SkillLocator>().primary = beam;
                TurretBody = Prefab("EngiTurretBody", typeof(CharacterBody), typeof(HealthComponent));
                // Each body is registered under its name so its index is known. Engineer() relies
                // on this when it calls FindBodyIndex("EngiBody").
                foreach (GameObject body in new[] { EngiBody, WalkerBody, TurretBody })
                    body.GetComponent<CharacterBody>().bodyIndex = BodyCatalog.Register(body);

                // The walker master starts with its own three drivers. After a Tick the test
                // expects the first two to be replaced by the stationary turret's FireAtEnemy and
                // Rest, and ReturnToLeader to stay in third place.
                WalkerMaster = Prefab("EngiWalkerTurretMaster", typeof(CharacterMaster), typeof(BaseAI));
                WalkerMaster.GetComponent<CharacterMaster>().bodyPrefab = WalkerBody;
                foreach (string name in new[] { "ChaseEnemy", "StrafeEnemy", "ReturnToLeader" })
                    WalkerMaster.AddComponent<AISkillDriver>().customName = name;
                // The stationary master's drivers get a 60 m range and the master gets full
                // vision. The walker test expects both to be carried over onto the walker master.
                TurretMaster = Prefab("EngiTurretMaster", typeof(CharacterMaster), typeof(BaseAI));
                TurretMaster.GetComponent<BaseAI>().fullVision = true;
                foreach (string name in new[] { "FireAtEnemy", "Rest" })
                {
                    AISkillDriver driver = TurretMaster.AddComponent<AISkillDriver>();
                    driver.customName = name;
                    driver.maxDistance = 60f;
                }
                MasterCatalog.Register(WalkerMaster);
                MasterCatalog.Register(TurretMaster);

                // The void item is found by its internal name. Giving it to an engineer should
                // raise the turret count from two to three.
                LysateCell = ScriptableObject.CreateInstance<ItemDef>();
                LysateCell.name = "EquipmentMagazineVoid";
                ItemCatalog.Register(LysateCell);

                // Placement starts at 2 stock and a 30 s recharge, so the later check for 1 stock
                // and 60 s can only pass if the module has changed it.
                PlaceWalkerTurret = ScriptableObject.CreateInstance<SkillDef>();
                PlaceWalkerTurret.skillName = "PlaceWalkerTurret";
                PlaceWalkerTurret.baseMaxStock = 2;
                PlaceWalkerTurret.baseRechargeInterval = 30f;
                SkillCatalog.Register(PlaceWalkerTurret);

                // Harpoon shots are spawned from this prefab. The tests identify them by their
                // EngiHarpoon name and read the damage and target components added here.
                FireHarpoon.projectilePrefab = Prefab("EngiHarpoon", typeof(ProjectileController), typeof(ProjectileDamage), typeof(ProjectileTargetComponent));
            }

            /// <summary>A prefab: kept inactive, so it is not one of the live instances.</summary>
            private static GameObject Prefab(string name, params Type[] components)
            {
                // The prefab is left inactive so that, as the summary says, it is not one of the
                // live instances. WalkerTurrets matches by name prefix, and the prefab's own name
                // would pass that match.
                GameObject prefab = new GameObject(name);
                prefab.SetActive(false);
                foreach (Type type in components) prefab.AddComponent(type);
                return prefab;
            }
        }

        /// <summary>
        /// Builds a master and body pair linked in both directions, with (Clone) names like spawned
        /// instances and the Player team. The Inventory is there so tests can give the void item.
        /// player: false leaves out PlayerCharacterMasterController, which is how the tests make an
        /// engineer the module should leave alone.
        /// </summary>
        private static CharacterBody Engineer(Vector3 position, bool player = true)
        {
            GameObject masterObject = new GameObject("EngiMaster(Clone)", typeof(CharacterMaster), typeof(Inventory));
            if (player) masterObject.AddComponent<PlayerCharacterMasterController>();
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            GameObject bodyObject = new GameObject("EngiBody(Clone)", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
            bodyObject.transform.position = position;
            bodyObject.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            // Relies on Content having registered EngiBody, which the constructor guarantees.
            body.bodyIndex = BodyCatalog.FindBodyIndex("EngiBody");
            body.master = master;
            master.bodyInstanceObject = bodyObject;
            return body;
        }

        /// <summary>A walker turret placed by hand (not summoned), its master owned through AIOwnership.</summary>
        private static CharacterBody WalkerTurret(CharacterBody owner, Vector3 position)
        {
            // The owner is set through AIOwnership instead of a summon, so these tests get the
            // mount and harpoon behaviour without running the pairing logic. With a null owner the
            // turret belongs to no engineer. The BaseAI is there so a test can set currentEnemy.
            CharacterMaster master = new GameObject("EngiWalkerTurretMaster(Clone)", typeof(CharacterMaster), typeof(AIOwnership), typeof(BaseAI)).GetComponent<CharacterMaster>();
            if (owner != null) master.GetComponent<AIOwnership>().ownerMaster = owner.master;
            // The turret is cloned from the prefab, so it carries every physics component and the
            // beam skill that the assertions inspect.
            CharacterBody turret = UnityEngine.Object.Instantiate(Content.WalkerBody, position, Quaternion.identity).GetComponent<CharacterBody>();
            turret.master = master;
            master.bodyInstanceObject = turret.gameObject;
            return turret;
        }

        /// <summary>
        /// Takes a fresh snapshot of the live walker bodies by name. The null check drops destroyed
        /// objects, which compare equal to null in Unity.
        /// </summary>
        private static List<CharacterBody> WalkerTurrets() =>
            CharacterBody.readOnlyInstancesList.Where(b => b != null && b.name.StartsWith("EngiWalkerTurretBody", StringComparison.Ordinal)).ToList();

        /// <summary>
        /// Returns only the walker turrets that appeared during this summon, found by comparing
        /// snapshots taken before and after. Extra turrets the module spawns count as well. For
        /// example, a paired placement yields two bodies even though only one master prefab is
        /// summoned.
        /// </summary>
        private static List<CharacterBody> Summon(CharacterBody engineer)
        {
            List<CharacterBody> before = WalkerTurrets();
            // Uses the game's summon path with the engineer as summoner, which is the path the
            // module's pairing and void item rules respond to.
            new MasterSummon { masterPrefab = Content.WalkerMaster, position = engineer.transform.position, summonerBodyObject = engineer.gameObject }.Perform();
            return WalkerTurrets().Except(before).ToList();
        }

        /// <summary>
        /// Null entries are skipped because earlier steps, such as a recast that kills the old
        /// pair, may already have destroyed them. A body's master is destroyed together with the
        /// body.
        /// </summary>
        private static void Destroy(params Component[] parts)
        {
            foreach (Component part in parts)
            {
                if (part == null) continue;
                if (part is CharacterBody body && body.master != null) UnityEngine.Object.Destroy(body.master.gameObject);
                UnityEngine.Object.Destroy(part.gameObject);
            }
            // Flushing the queued destroys right away makes the objects compare equal to null
            // before the next assertion or test runs.
            UnityEngine.Object.DestroyQueued();
        }


        // ---------------------------------------------------------------- one test per job

        [Fact]
        public void ShoulderTurretsRideOnTheEngineersShoulder()
        {
            // The engineer faces +z with identity rotation, so its right is +x. From (300,0,0) the
            // right shoulder is expected at (300.85, 0.5, 0). The turret starts at a different
            // spot so a pass proves it was moved.
            CharacterBody engineer = Engineer(new Vector3(300f, 0f, 0f));
            CharacterBody turret = WalkerTurret(engineer, new Vector3(305f, 0f, 3f));
            try
            {
                Tick();
                Vector3 expected = engineer.transform.position + Vector3.right * 0.85f + Vector3.up * 0.5f;
                // The squared-distance tolerance of 1e-6 allows about 1 mm of float error.
                Assert.True((turret.transform.position - expected).sqrMagnitude < 1e-6f, turret.transform.position.ToString());
                // A mounted turret must not drive, turn or collide on its own. Its motor,
                // direction and collider are off and its rigidbody is kinematic, and it is scaled
                // to half size.
                Assert.False(turret.GetComponent<CharacterMotor>().enabled);
                Assert.True(turret.GetComponent<Rigidbody>().isKinematic);
                Assert.False(turret.GetComponent<CharacterDirection>().enabled);
                Assert.False(turret.GetComponent<SphereCollider>().enabled);
                Assert.Equal(Vector3.one * 0.5f, turret.transform.localScale);

                // After moving the engineer 4 m forward, the next Tick must carry the turret by
                // the same offset, which shows the mount is applied every frame and not only once.
                engineer.transform.position += Vector3.forward * 4f;
                Tick();
                Assert.True((turret.transform.position - (expected + Vector3.forward * 4f)).sqrMagnitude < 1e-6f);
            }
            finally
            {
                Destroy(turret, engineer);
            }
        }

        [Fact]
        public void WalkerTurretMasterTakesTheStationaryTurretsAI()
        {
            // Tick first so the shared master prefab has been rewritten whether or not an earlier
            // test already did it.
            Tick();
            AISkillDriver[] drivers = Content.WalkerMaster.GetComponents<AISkillDriver>();
            Assert.Equal(new[] { "FireAtEnemy", "Rest", "ReturnToLeader" }, drivers.Select(d => d.customName));
            Assert.Equal(60f, drivers[0].maxDistance);
            Assert.True(drivers[0].enabled);
            // ReturnToLeader is kept in place but disabled, so the walker stays on its target
            // instead of following the engineer.
            Assert.False(drivers[2].enabled);
            Assert.True(Content.WalkerMaster.GetComponent<BaseAI>().fullVision);
        }

        [Fact]
        public void WalkerTurretFiresHarpoonsInsteadOfItsBeam()
        {
            // With no owner the turret is not mounted, so it stays 10 m from the enemy and only
            // the firing logic is exercised.
            GameObject enemy = new GameObject("LemurianBody(Clone)");
            enemy.transform.position = new Vector3(-300f, 0f, 10f);
            CharacterBody turret = WalkerTurret(null, new Vector3(-300f, 0f, 0f));
            turret.damage = 20f;
            turret.master.GetComponent<BaseAI>().currentEnemy = new BaseAI.Target { gameObject = enemy };
            try
            {
                Tick();
                // Single fails on zero or on more than one harpoon, so exactly one shot from this
                // turret must come out of one Tick.
                ProjectileController harpoon = UnityEngine.Object.FindObjectsOfType<ProjectileController>().Single(p => p.owner == turret.gameObject);
                Assert.StartsWith("EngiHarpoon", harpoon.name);
                // A turret with 20 damage gives a harpoon with 100 damage, so the expected
                // coefficient is 5 (100 / 20).
                Assert.Equal(100f, harpoon.GetComponent<ProjectileDamage>().damage);
                Assert.Same(enemy.transform, harpoon.GetComponent<ProjectileTargetComponent>().target);
                // The beam is kept from firing by a huge recharge on the shared SkillDef and by an
                // empty stock on this turret's slot.
                Assert.Equal(99999f, Content.WalkerBeam.baseRechargeInterval);
                Assert.Equal(0, turret.skillLocator.primary.stock);
                Destroy(harpoon);
            }
            finally
            {
                Destroy(turret);
                UnityEngine.Object.Destroy(enemy);
            }
        }

        [Fact]
        public void OnePlacementGivesTwoTurretsAndARecastKillsTheOldPair()
        {
            // The engineer is placed well away from other summons so its snapshot diff picks up
            // only its own turrets.
            CharacterBody engineer = Engineer(new Vector3(0f, 200f, 0f));
            List<CharacterBody> first = Summon(engineer);
            Assert.Equal(2, first.Count);
            // PlayerOwnerOf must lead each of the pair back to this engineer's body, which shows
            // both are tied to the same player.
            Assert.All(first, t => Assert.Same(engineer, EngineerTurretPair.PlayerOwnerOf(t)));

            List<CharacterBody> second = Summon(engineer);
            // The recast queues the old pair for destruction. Flushing here makes those entries
            // compare equal to null for the check on first.
            UnityEngine.Object.DestroyQueued();
            Assert.Equal(2, second.Count);
            Assert.All(first, t => Assert.True(t == null));
            Destroy(second.Cast<Component>().Append(engineer).ToArray());
        }

        [Fact]
        public void LysateCellMakesItThreeTurrets()
        {
            CharacterBody engineer = Engineer(new Vector3(0f, 210f, 0f));
            // The item is given before placing, so the first summon already yields three turrets.
            // TargetCount reports the same number from the master's inventory.
            engineer.master.inventory.GiveItem(Content.LysateCell);
            List<CharacterBody> turrets = Summon(engineer);
            Assert.Equal(3, turrets.Count);
            Assert.Equal(3, EngineerLysateCell.TargetCount(engineer.master));
            Destroy(turrets.Cast<Component>().Append(engineer).ToArray());
        }

        [Fact]
        public void WalkerTurretBeamReachesHalfAgainAsFar()
        {
            // The beam state is built and entered directly, with no body, to read only the range
            // the module sets. 37.5 is one and a half times 25.
            FireBeam beam = new FireBeam();
            beam.OnEnter();
            Assert.Equal(37.5f, beam.maxDistance);
        }

        [Fact]
        public void AlliesInsideTheBubbleShieldGetArmorBoost()
        {
            Vector3 at = new Vector3(0f, -300f, 0f);
            GameObject shield = new GameObject("EngiBubbleShield(Clone)", typeof(EntityStateMachine), typeof(ChildLocator), typeof(TeamFilter));
            shield.transform.position = at;
            shield.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            GameObject bubble = new GameObject("Bubble", typeof(SphereCollider));
            bubble.transform.SetParent(shield.transform);
            bubble.transform.position = at;
            // With the 8.5 m effective radius, the ally at 8 m is inside and the one at 9 m is
            // outside. The shield's edge is tested from both sides.
            bubble.transform.localScale = Vector3.one * 20f;   // radius 0.5 x 20 = 10 m, minus the 1.5 m shrink
            CharacterBody inside = Ally(at + new Vector3(8f, 0f, 0f));
            CharacterBody outside = Ally(at + new Vector3(9f, 0f, 0f));
            try
            {
                // Entering Deployed is where the module hooks the shield. The armor buff is
                // expected after the following Tick.
                shield.GetComponent<EntityStateMachine>().SetNextState(new Deployed());
                Tick();
                Assert.True(inside.HasBuff(RoR2Content.Buffs.ArmorBoost));
                Assert.False(outside.HasBuff(RoR2Content.Buffs.ArmorBoost));
            }
            finally
            {
                Destroy(inside, outside);
                UnityEngine.Object.Destroy(shield);
            }
        }

        private static CharacterBody Ally(Vector3 position)
        {
            // Has no master. It is a bare Player-team body that the shield can buff and that other
            // tests switch to another team or kill.
            GameObject go = new GameObject("CommandoBody(Clone)", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent));
            go.transform.position = position;
            go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            return go.GetComponent<CharacterBody>();
        }

        [Fact]
        public void FullyChargedMineDealsOneThousandPercent()
        {
            GameObject mine = new GameObject("EngiMine(Clone)", typeof(EntityStateMachine));
            // A full charge is expected to scale the damage by 10/9, taking 900% to 1000%. For
            // example, 3 × 1000 / 900 ≈ 3.333, checked to three decimal places. The trigger radius
            // is left at 4.
            MineArmingFull full = new MineArmingFull { damageScale = 3f, triggerRadius = 4f };
            mine.GetComponent<EntityStateMachine>().SetNextState(full);
            Assert.Equal(3f * 1000f / 900f, full.damageScale, 3);
            Assert.Equal(4f, full.triggerRadius);
            UnityEngine.Object.Destroy(mine);
        }

        [Fact]
        public void LaserCutterRadiusIsSetOnlyWhenTurnedOn()
        {
            // Each laser test uses its own height (100, 0 and −100) so its targets stay apart from
            // the others.
            Laser(out EngiLaserCutter laser, out HealthComponent ally, out HealthComponent enemy, new Vector3(1000f, 100f, 0f));
            // With the option unbound or off and no patch applied, firing leaves the 0.6 radius
            // that Laser() set.
            laser.FireLaser();
            Assert.Equal(0.6f, laser.laserRadius);

            With("主要技能.激光切割机", "LaserCutterRadiusEnabled", true, () =>
            {
                Harmony harmony = new Harmony("tests.obraren.lasercutterradius");
                EngiLaserCutterRadius.Patch(harmony);
                // The patched FireLaser writes 0.1 into the state's field. The value stays after
                // unpatching, which is why the assertion after the block still sees 0.1.
                laser.FireLaser();
                harmony.UnpatchAll(harmony.Id);   // later laser tests run at the stock radius
            });
            Assert.Equal(0.1f, laser.laserRadius);
            Destroy(laser.characterBody, ally, enemy);
        }

        [Fact]
        public void LaserCutterPassesThroughAlliesToTheEnemyBehind()
        {
            // The ally stands 5 m ahead, directly between the engineer and the enemy 10 m ahead.
            Laser(out EngiLaserCutter laser, out HealthComponent ally, out HealthComponent enemy, new Vector3(1000f, 0f, 0f));
            laser.FireLaser();
            // Health below 100 means the shot reached the enemy, so it went through the ally in
            // front.
            Assert.True(enemy.health < 100f);
            Destroy(laser.characterBody, ally, enemy);
        }

        /// <summary>An engineer at the position facing +z with the laser cutter, an ally 5 m and an enemy 10 m ahead.</summary>
        private static void Laser(out EngiLaserCutter laser, out HealthComponent ally, out HealthComponent enemy, Vector3 at)
        {
            // The radius is set before the state is entered. Entering it through a state machine
            // on the engineer gives it the characterBody that the shots are fired from.
            CharacterBody engineer = Engineer(at);
            laser = new EngiLaserCutter { laserRadius = 0.6f };
            engineer.gameObject.AddComponent<EntityStateMachine>().SetNextState(laser);
            ally = Target(at + Vector3.forward * 5f, TeamIndex.Player);
            enemy = Target(at + Vector3.forward * 10f, TeamIndex.Monster);
        }

        private static HealthComponent Target(Vector3 position, TeamIndex team)
        {
            // The object is named after the body of the given team and its HurtBox is linked back
            // to its own HealthComponent, so a bullet hit lands damage there.
            GameObject go = new GameObject(team == TeamIndex.Player ? "CommandoBody(Clone)" : "LemurianBody(Clone)", typeof(HealthComponent), typeof(HurtBox));
            go.transform.position = position;
            HurtBox hurtBox = go.GetComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            hurtBox.teamIndex = team;
            return hurtBox.healthComponent;
        }

        [Fact]
        public void FortificationKeepsTurretBarrierFromDecayingAndTopsItUp()
        {
            // A stationary turret clone with 500 max health and 20 barrier. Fortification should
            // keep the barrier from decaying and top it up.
            CharacterBody turret = UnityEngine.Object.Instantiate(Content.TurretBody).GetComponent<CharacterBody>();
            turret.maxHealth = 500f;
            HealthComponent health = turret.healthComponent;
            health.barrier = 20f;
            try
            {
                // A decay rate of zero is expected even before any Tick, so the barrier rule is
                // read on demand and does not depend on the frame loop.
                Assert.Equal(0f, health.GetBarrierDecayRate());
                Tick();
                // After one second the barrier is 50, which is a tenth of the 500 max health.
                Assert.Equal(50f, health.barrier, 3);

                // The passive is read from the shared EngiBody prefab, which the module fills in
                // with its own name and description tokens and a named icon.
                SkillLocator.PassiveSkill passive = Content.EngiBody.GetComponent<SkillLocator>().passiveSkill;
                Assert.True(passive.enabled);
                Assert.Equal(EngineerFortificationPassive.NameToken, passive.skillNameToken);
                Assert.Equal(EngineerFortificationPassive.DescriptionToken, passive.skillDescriptionToken);
                Assert.Equal("texSparkleEngiFortificationIcon", passive.icon.name);
            }
            finally
            {
                Destroy(turret);
            }
        }

        [Fact]
        public void StationaryTurretGetsThirtyArmor()
        {
            Tick();
            // Both the prefab's base armor and a fresh clone's recalculated armor must be 30, so
            // bodies spawned later get it too.
            Assert.Equal(30f, Content.TurretBody.GetComponent<CharacterBody>().baseArmor);
            CharacterBody turret = UnityEngine.Object.Instantiate(Content.TurretBody).GetComponent<CharacterBody>();
            turret.RecalculateStats();
            Assert.Equal(30f, turret.armor);
            Destroy(turret);
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void ThirdTurretRidesOnTheBackAndTurretsAreReleasedWhenTheEngineerDies()
        {
            CharacterBody engineer = Engineer(new Vector3(320f, 0f, 0f));
            engineer.master.inventory.GiveItem(Content.LysateCell);
            // Three turrets are owned by an engineer holding the void item, so all three mount
            // slots are used. They are placed in creation order, and the slot each one takes
            // follows that order.
            CharacterBody[] turrets = Enumerable.Range(0, 3).Select(i => WalkerTurret(engineer, new Vector3(322f, 0f, i))).ToArray();
            try
            {
                Tick();
                Vector3 at = engineer.transform.position;
                // Slot two is the left shoulder, a mirror image of the right: at (320,0,0) that is
                // (319.15, 0.5, 0). Slot three sits on the back, 0.6 m up and 0.7 m behind.
                Assert.True((turrets[1].transform.position - (at - Vector3.right * 0.85f + Vector3.up * 0.5f)).sqrMagnitude < 1e-6f);
                Assert.True((turrets[2].transform.position - (at + Vector3.up * 0.6f - Vector3.forward * 0.7f)).sqrMagnitude < 1e-6f);

                // Zero health counts as dead. On the next Tick every mount must be released with
                // physics back on and full size.
                engineer.healthComponent.health = 0f;
                Tick();
                Assert.All(turrets, t => Assert.True(t.GetComponent<CharacterMotor>().enabled));
                Assert.All(turrets, t => Assert.False(t.GetComponent<Rigidbody>().isKinematic));
                Assert.All(turrets, t => Assert.Equal(Vector3.one, t.transform.localScale));
            }
            finally
            {
                Destroy(turrets.Cast<Component>().Append(engineer).ToArray());
            }
        }

        [Fact]
        public void ShoulderMountOffLeavesTurretsWalking()
        {
            CharacterBody engineer = Engineer(new Vector3(340f, 0f, 0f));
            CharacterBody turret = WalkerTurret(engineer, new Vector3(343f, 0f, 0f));
            try
            {
                // With mounting off for this one Tick, the turret must stay exactly where it was
                // placed with its motor running.
                With("特殊技能.移动炮台", "ShoulderMount", false, Tick);
                Assert.True(turret.GetComponent<CharacterMotor>().enabled);
                Assert.Equal(new Vector3(343f, 0f, 0f), turret.transform.position);
            }
            finally
            {
                Destroy(turret, engineer);
            }
        }

        [Fact]
        public void HarpoonIntervalFollowsTheOwnersAttackSpeed()
        {
            GameObject enemy = new GameObject("LemurianBody(Clone)");
            enemy.transform.position = new Vector3(-320f, 0f, 10f);
            // The owner is a non-player engineer. Mounting is also turned off, so the turret stays
            // in place and only the harpoon timing is measured.
            CharacterBody engineer = Engineer(new Vector3(-320f, 0f, -1f), player: false);
            CharacterBody turret = WalkerTurret(engineer, new Vector3(-320f, 0f, 0f));
            turret.master.GetComponent<BaseAI>().currentEnemy = new BaseAI.Target { gameObject = enemy };
            // Counts the live projectiles this turret owns, so stray shots from other tests do not
            // change the count.
            int Shots() => UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(p => p.owner == turret.gameObject);
            try
            {
                With("特殊技能.移动炮台", "ShoulderMount", false, () =>
                {
                    // Each Tick is one second. The first Tick fires at once and the next second is
                    // still inside the 3 s wait.
                    Tick();
                    Assert.Equal(1, Shots());
                    Tick();
                    Assert.Equal(1, Shots());   // 3 s between shots at attack speed 1

                    // Attack speed is read from the owner engineer, not from the turret.
                    engineer.attackSpeed = 3f;
                    Tick();
                    Tick();
                    Assert.Equal(2, Shots());   // the shot after the third second comes 1 s apart at attack speed 3
                    Tick();
                    Assert.Equal(3, Shots());
                });
            }
            finally
            {
                // The turret's shots are collected into a list first and then destroyed one by
                // one, each with its own flush.
                foreach (ProjectileController shot in UnityEngine.Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == turret.gameObject).ToList())
                    Destroy(shot);
                Destroy(turret, engineer);
                UnityEngine.Object.Destroy(enemy);
            }
        }

        [Fact]
        public void PlaceWalkerTurretSkillHasOneStockAndASixtySecondCooldown()
        {
            // Tick first so the shared placement skill has been rewritten no matter which tests
            // ran before.
            Tick();
            Assert.Equal(1, Content.PlaceWalkerTurret.baseMaxStock);
            Assert.Equal(60f, Content.PlaceWalkerTurret.baseRechargeInterval);
        }

        [Fact]
        public void TurretsPlacedByNonPlayersOrWithPairingOffStayVanilla()
        {
            // Placed by a non-player, a summon stays a single turret and is not mounted, so its
            // motor stays on after a Tick.
            CharacterBody minion = Engineer(new Vector3(0f, 220f, 0f), player: false);
            List<CharacterBody> minionTurrets = Summon(minion);
            Assert.Single(minionTurrets);
            Tick();
            Assert.True(minionTurrets[0].GetComponent<CharacterMotor>().enabled);   // not mounted on the minion's shoulder

            CharacterBody engineer = Engineer(new Vector3(0f, 230f, 0f));
            List<CharacterBody> single = null;
            // With pairing off, one placement gives one turret.
            With("特殊技能.移动炮台.数量", "PairTurrets", false, () => single = Summon(engineer));
            Assert.Single(single);

            List<CharacterBody> pair = null;
            // With pairing on but killing on recast off, the new pair is added and the earlier
            // single turret survives.
            With("特殊技能.移动炮台.数量", "KillOldOnRecast", false, () => pair = Summon(engineer));
            Assert.Equal(2, pair.Count);
            Assert.True(single[0] != null);
            Destroy(minionTurrets.Concat(single).Concat(pair).Cast<Component>().Append(minion).Append(engineer).ToArray());
        }

        [Fact]
        public void LysateCellPickedUpAfterPlacingFillsInTheThirdTurret()
        {
            CharacterBody engineer = Engineer(new Vector3(0f, 240f, 0f));
            List<CharacterBody> before = WalkerTurrets();
            List<CharacterBody> placed = Summon(engineer);
            Assert.Equal(2, placed.Count);
            // The item arrives after the pair is placed. Two Ticks are allowed for the module to
            // notice it and add the third turret.
            engineer.master.inventory.GiveItem(Content.LysateCell);
            Tick();
            Tick();
            List<CharacterBody> now = WalkerTurrets().Except(before).ToList();
            Assert.Equal(3, now.Count);

            // A dying turret still standing is replaced, and the cap spares the live ones.
            now[1].healthComponent.health = 0f;
            // The dead turret still exists. The next Tick must spawn a replacement without the
            // three-turret cap removing either living turret.
            Tick();
            UnityEngine.Object.DestroyQueued();
            List<CharacterBody> after = WalkerTurrets().Except(before).ToList();
            Assert.True(now[0] != null && now[2] != null);
            Assert.Equal(3, after.Count(t => t.healthComponent.alive));
            Destroy(after.Cast<Component>().Append(engineer).ToArray());
        }

        [Fact]
        public void BubbleShieldArmorSkipsEnemiesAndTheDead()
        {
            Vector3 at = new Vector3(0f, -320f, 0f);
            // This shield has no Bubble child, and every body is within 1 m of its center, so only
            // team and alive checks decide who gets the buff.
            GameObject shield = new GameObject("EngiBubbleShield(Clone)", typeof(EntityStateMachine), typeof(TeamFilter));
            shield.transform.position = at;
            shield.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            CharacterBody enemy = Ally(at + Vector3.right);
            enemy.teamComponent.teamIndex = TeamIndex.Monster;
            CharacterBody dead = Ally(at + Vector3.left);
            // Zero health makes this body dead while it still sits inside the shield.
            dead.healthComponent.health = 0f;
            CharacterBody ally = Ally(at + Vector3.forward);
            try
            {
                shield.GetComponent<EntityStateMachine>().SetNextState(new Deployed());
                Tick();
                Assert.True(ally.HasBuff(RoR2Content.Buffs.ArmorBoost));
                Assert.False(enemy.HasBuff(RoR2Content.Buffs.ArmorBoost));
                Assert.False(dead.HasBuff(RoR2Content.Buffs.ArmorBoost));
            }
            finally
            {
                Destroy(enemy, dead, ally);
                UnityEngine.Object.Destroy(shield);
            }
        }

        [Fact]
        public void MineCannotGoOffBeforeFullCharge()
        {
            // A mine with two state machines, as the mine uses: main runs the waiting state and
            // arming holds the charge level that WaitForTarget reads through armingStateMachine.
            GameObject mine = new GameObject("EngiMine(Clone)", typeof(ProjectileSphereTargetFinder), typeof(ProjectileTargetComponent));
            EntityStateMachine main = mine.AddComponent<EntityStateMachine>();
            EntityStateMachine arming = mine.AddComponent<EntityStateMachine>();
            ProjectileSphereTargetFinder finder = mine.GetComponent<ProjectileSphereTargetFinder>();
            finder.lookRange = 4f;
            ProjectileTargetComponent target = mine.GetComponent<ProjectileTargetComponent>();
            target.target = new GameObject("LemurianBody(Clone)").transform;
            try
            {
                // Entering a partial arming state zeroes the trigger radius but keeps its damage
                // scale. The mine cannot be set off early, and its damage is not changed.
                BaseMineArmingState weak = new BaseMineArmingState { damageScale = 1f, triggerRadius = 4f };
                arming.SetNextState(weak);
                Assert.Equal(0f, weak.triggerRadius);
                Assert.Equal(1f, weak.damageScale);

                // With arming only partly charged, entering the waiting state must switch off the
                // target finder, zero its look range and drop any target already found.
                WaitForTarget waiting = new WaitForTarget { armingStateMachine = arming };
                main.SetNextState(waiting);
                Assert.False(finder.enabled);
                Assert.Equal(0f, finder.lookRange);
                Assert.Null(target.target);

                // The finder is switched back on by hand to check that FixedUpdate switches it off
                // again on every frame, not just on entry.
                finder.enabled = true;
                waiting.FixedUpdate();
                Assert.False(finder.enabled);

                // Once arming is at full charge, a fresh waiting state must leave the finder on
                // with its 4 m range.
                arming.SetNextState(new MineArmingFull { damageScale = 3f });
                finder.enabled = true;
                finder.lookRange = 4f;
                main.SetNextState(new WaitForTarget { armingStateMachine = arming });
                Assert.True(finder.enabled);
                Assert.Equal(4f, finder.lookRange);
            }
            finally
            {
                UnityEngine.Object.Destroy(mine);
            }
        }

        [Fact]
        public void OnlyLaserBulletsPassAlliesAndEnemiesStillStopThem()
        {
            Laser(out EngiLaserCutter laser, out HealthComponent ally, out HealthComponent enemy, new Vector3(1000f, -100f, 0f));
            Transform from = laser.characterBody.transform;
            // A plain bullet of the same size from the engineer is stopped by the ally 5 m ahead,
            // so the enemy behind keeps full health. Passing through allies applies only to laser
            // shots.
            new BulletAttack { owner = from.gameObject, origin = from.position, aimVector = Vector3.forward, radius = 0.6f, damage = 12f }.Fire();
            Assert.Equal(100f, enemy.health);

            // An enemy 2 m ahead still takes the laser hit and shields the enemy at 10 m, so the
            // laser passes only through allies.
            HealthComponent front = Target(from.position + Vector3.forward * 2f, TeamIndex.Monster);
            laser.FireLaser();
            Assert.True(front.health < 100f);
            Assert.Equal(100f, enemy.health);
            Destroy(laser.characterBody, ally, enemy, front);
        }

        [Fact]
        public void FortificationOnlyCountsEngineerTurrets()
        {
            CharacterBody captain = Engineer(new Vector3(0f, 400f, 0f));
            // Whether an owner counts as an engineer is read from its master's bodyPrefab, not
            // from the body. The captain's body still carries the EngiBody index from Engineer().
            captain.master.bodyPrefab = new GameObject("CaptainBody");
            CharacterBody engineer = Engineer(new Vector3(0f, 410f, 0f));
            engineer.master.bodyPrefab = Content.EngiBody;
            CharacterBody commando = Body("CommandoBody(Clone)", null);
            CharacterBody looseTurret1 = Body("Turret1Body(Clone)", null);
            CharacterBody engineersTurret1 = Body("Turret1Body(Clone)", engineer.master);
            CharacterBody captainsEngiTurret = Body("EngiTurretBody(Clone)", captain.master);
            try
            {
                // 20 is the decay rate expected when the rule does not apply. Only the Turret1Body
                // owned by the master whose prefab is EngiBody gets 0. Unowned turrets, other
                // bodies, and an EngiTurretBody owned by another master all keep normal decay.
                Assert.Equal(20f, commando.healthComponent.GetBarrierDecayRate());
                Assert.Equal(20f, looseTurret1.healthComponent.GetBarrierDecayRate());
                Assert.Equal(0f, engineersTurret1.healthComponent.GetBarrierDecayRate());
                Assert.Equal(20f, captainsEngiTurret.healthComponent.GetBarrierDecayRate());
            }
            finally
            {
                Destroy(captain, engineer, commando, looseTurret1, engineersTurret1, captainsEngiTurret);
                // The captain's stand-alone prefab object is not reached by Destroy, which only
                // removes bodies and their masters, so it is removed here.
                UnityEngine.Object.Destroy(captain.master.bodyPrefab);
            }
        }

        /// <summary>A body with 20 barrier, its master owned (through MinionOwnership) by owner.</summary>
        private static CharacterBody Body(string name, CharacterMaster owner)
        {
            // Ownership here goes through MinionOwnership, the other owner link next to the
            // AIOwnership used for walkers. Each body gets its own master, with owner possibly
            // null.
            CharacterBody body = new GameObject(name, typeof(CharacterBody), typeof(HealthComponent)).GetComponent<CharacterBody>();
            body.healthComponent.barrier = 20f;
            body.master = new GameObject("Master(Clone)", typeof(CharacterMaster), typeof(MinionOwnership)).GetComponent<CharacterMaster>();
            body.master.minionOwnership.ownerMaster = owner;
            return body;
        }

        // ---------------------------------------------------------------- start

        [Fact]
        public void ModuleLoadsWithEveryPatchMountedAndNoWarning()
        {
            // Reads the log captured while the plugin loaded. It must hold the load line and, for
            // each patched method, a mount line that names it.
            List<string> lines = _fixture.Log.Select(e => e.Data.ToString()).ToList();
            Assert.Contains(lines, l => l.StartsWith("ObraRen v1.16.0 已加载。", StringComparison.Ordinal));
            foreach (string target in new[] { "Deployed.OnEnter", "FireBeam.OnEnter", "BaseMineArmingState.OnEnter", "Detonate.OnEnter",
                         "WaitForTarget.OnEnter", "WaitForTarget.FixedUpdate", "EngiLaserCutter.FireLaser", "HealthComponent.GetBarrierDecayRate" })
                Assert.Contains(lines, l => l.StartsWith("补丁已挂载：", StringComparison.Ordinal) && l.Contains(target));
            // Terms from the module's own messages. A warning or error that contains any of them
            // fails the test, while warnings from other modules are ignored.
            string[] ours = { "ObraRen", "移动炮台", "肩炮", "压力地雷", "泡泡护盾", "激光切割机", "激光穿透", "设防专家", "溶菌电池", "固定炮台" };
            Assert.DoesNotContain(_fixture.Log, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error)
                && ours.Any(word => e.Data.ToString().Contains(word)));
        }
    }
}
