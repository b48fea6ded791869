/*
 * Tests for the ZenlaLin Chef module through the shared plugin fixture, each calling a patched
 * game method and checking what it changed. Chef builds a body with health, team, input bank,
 * motor and state machine. State hooks an entity state to that machine without entering it, so
 * each test chooses which hook to call. UseDice must run before a cleaver is built: it records the
 * normal and enhanced cleaver prefabs, which the cleaver patches need to tell the two apart and to
 * read the enhanced travel speed. WithConfig swaps a config value only for the body of a test.
 * Destroy removes each test's objects so later tests in the collection do not find them.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Chef;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using ZenlaLin;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    [Collection(PluginCollection.Name)]
    public class ZenlaLinTests
    {
        /// <summary>The bit the roll tweak clears (its BleedOnHitBit, 0x400).</summary>
        private const DamageType BleedBit = (DamageType)0x400;

        /// <summary>The DoT index the roll tweak turns off (its DotIndexBleed, 1).</summary>
        private const DotController.DotIndex BleedDot = (DotController.DotIndex)1;

        /// <summary>
        /// Shared fixture with the plugin's config file and its start log lines.
        /// </summary>
        private readonly PluginFixture _fixture;

        public ZenlaLinTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        // ---------- stand-in game objects ----------

        private ConfigFile Config => _fixture.Config;

        /// <summary>Sets a Chef config value for the body of a test and puts the old one back.</summary>
        private void WithConfig<T>(string section, string key, T value, Action body) => With(Config.Bind(section, key, value, ""), value, body);

        /// <summary>
        /// The EntityStateMachine is what State sets as a state's outer, and the InputBankTest
        /// carries the skill1 button the Sear test presses. The body starts at the origin unless a
        /// position is given.
        /// </summary>
        private static CharacterBody Chef(Vector3 position = default(Vector3))
        {
            GameObject go = new GameObject("ChefBody");
            go.transform.position = position;
            go.AddComponent<HealthComponent>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<EntityStateMachine>();
            return body;
        }

        /// <summary>
        /// The hull class is set so the pull test can offer Golem and BeetleQueen hulls next to
        /// human ones. The motor is added so velocity and gravity scale can be read after the pull.
        /// </summary>
        private static CharacterBody Enemy(string name, Vector3 position, HullClassification hull = HullClassification.Human)
        {
            CharacterBody body = Body(name, position, TeamIndex.Monster);
            body.hullClassification = hull;
            body.gameObject.AddComponent<CharacterMotor>();
            return body;
        }

        /// <summary>
        /// Only outer is set. OnEnter is not called, so each test triggers the hook it checks.
        /// </summary>
        private static T State<T>(CharacterBody body, T state) where T : EntityState
        {
            state.outer = body.GetComponent<EntityStateMachine>();
            return state;
        }

        /// <summary>
        /// One static prefab with no components, shared by every Roll that doesn't bring its own.
        /// </summary>
        private static readonly GameObject RollPrefab = new GameObject("ChefRolyPolyProjectile");

        /// <summary>
        /// hasBoost chooses between the boosted roll, which the charge, pull and bleed patches act
        /// on, and the plain roll they leave alone.
        /// </summary>
        private static RolyPoly Roll(CharacterBody chef, bool boosted) => State(chef, new RolyPoly { hasBoost = boosted, projectilePrefab = RollPrefab });

        /// <summary>
        /// The whole GameObject of each component is destroyed. DestroyQueued then finishes the
        /// queued destroys, after which the objects compare equal to null, as the visual-only
        /// cleaver test shows.
        /// </summary>
        private static void Destroy(params Component[] parts)
        {
            foreach (Component part in parts) UnityEngine.Object.Destroy(part.gameObject);
            UnityEngine.Object.DestroyQueued();
        }

        /// <summary>
        /// These names must match the prefabs UseDice records. The fired copies get "(Clone)"
        /// appended, as Unity names instantiated objects.
        /// </summary>
        private const string NormalCleaver = "ChefCleaver";
        private const string EnhancedCleaver = "ChefCleaverEnhanced";
        /// <summary>
        /// The enhanced prefab's own travel speed, which the visual-only mode puts back on a
        /// boosted cleaver.
        /// </summary>
        private const float EnhancedTravelSpeed = 40f;

        /// <summary>A Dice use: records the normal and enhanced cleaver prefabs.</summary>
        private static void UseDice(CharacterBody chef)
        {
            GameObject enhanced = new GameObject(EnhancedCleaver);
            enhanced.AddComponent<CleaverProjectile>().travelSpeed = EnhancedTravelSpeed;
            State(chef, new Dice { projectilePrefab = new GameObject(NormalCleaver), projectileEnhancedPrefab = enhanced }).OnEnter();
        }

        /// <summary>A fired cleaver as the game builds it: controller (owner, proc 1.5), damage, its three hit volumes.</summary>
        private static CleaverProjectile Cleaver(string prefabName, CharacterBody owner, float damage)
        {
            // Proc coefficient 1.5 is set so the tests can see the patch force it to 1. The
            // Rigidbody lets them read the velocity the visual-only mode sets.
            GameObject go = new GameObject(prefabName + "(Clone)");
            ProjectileController controller = go.AddComponent<ProjectileController>();
            controller.owner = owner.gameObject;
            controller.procCoefficient = 1.5f;
            ProjectileDamage projectileDamage = go.AddComponent<ProjectileDamage>();
            projectileDamage.damage = damage;
            go.AddComponent<Rigidbody>();
            CleaverProjectile cleaver = go.AddComponent<CleaverProjectile>();
            cleaver.projectileController = controller;
            cleaver.projectileDamage = projectileDamage;
            cleaver.projectileOverlapAttack = go.AddComponent<ProjectileOverlapAttack>();
            cleaver.ImpactOverlapAttack = go.AddComponent<ProjectileOverlapAttack>();
            cleaver.IdleOverlapAttack = go.AddComponent<ProjectileOverlapAttack>();
            return cleaver;
        }

        /// <summary>
        /// Collects the three overlap attacks so every assertion covers all of a cleaver's hit
        /// volumes.
        /// </summary>
        private static ProjectileOverlapAttack[] Attacks(CleaverProjectile c) => new[] { c.projectileOverlapAttack, c.ImpactOverlapAttack, c.IdleOverlapAttack };

        /// <summary>
        /// Reuses an existing instance so repeated calls don't pile up event managers.
        /// </summary>
        private static GlobalEventManager Events() => GlobalEventManager.instance ?? new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        /// <summary>
        /// An object carrying an OilController. The ignite tests show hits from this inflictor are
        /// treated differently from hits from a plain object.
        /// </summary>
        private static GameObject OilPool()
        {
            GameObject go = new GameObject("ChefOilPool");
            go.AddComponent<OilController>();
            return go;
        }

        /// <summary>
        /// Last throws on an empty list, so the hit must have added a stack for the test to reach
        /// its assertion.
        /// </summary>
        private static DotController.DotStack LastDot(CharacterBody victim) => victim.GetComponent<DotController>().dotStackList.Last();

        // ---------- start ----------

        [Fact]
        public void ModuleLoadsWithEveryPatchMountedAndNoWarningOfItsOwn()
        {
            // Each of the nine patch markers must match some info line. The count reaching 9 means
            // none failed to mount.
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("ZenlaLin v1.1.0 已加载。"));
            Assert.Equal(9, new[]
            {
                "EntityStates.Chef.Sear.OnEnter <- OnEnterPostfix", "EntityStates.Chef.Dice.OnEnter", "ProjectileOverlapAttack.MyFixedUpdate <- 强化厨刀",
                "CleaverProjectile.FixedUpdate / OnDestroy", "GetMinimumInterruptPriority <- 庖丁可打断炙烤", "StartChargeRolyPoly <- 强化翻滚蓄力",
                "StartRolyPoly/OnExit <- ChefRolyPolyPull", "RolyPoly.StartRolyPoly / PerformAttack <- 强化翻滚去流血", "RolyPolyFixedUpdate <- RolyPolyFixedUpdatePostfix",
            }.Count(m => _fixture.StartLines(LogLevel.Info).Any(l => l.Contains(m))));
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.Contains("OilController.OnEnable <- OnEnablePostfix"));
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.Contains("DotController.InflictDot <- InflictDotPrefix"));
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.Contains("GlobalEventManager.IsImmuneToFallDamage <- PullFallDamageImmunity"));
            string[] own = { "ZenlaLin", "炙烤", "庖丁", "翻滚", "火池", "厨" };
            // No warning or error line may contain any of the module's own terms.
            Assert.DoesNotContain(_fixture.StartLines(LogLevel.Warning).Concat(_fixture.StartLines(LogLevel.Error)), l => own.Any(l.Contains));
        }

        // ---------- one test per job ----------

        [Fact]
        public void SearTickDamageIsScaledToTheNineHundredPercentTotal()
        {
            // 0.5 becomes 0.75, × 1.5, which fits scaling by 9 / 6: the 900% total over the class
            // total of 6 that the fallback test refers to.
            Sear sear = State(Chef(), new Sear { tickDamageCoefficient = 0.5f });
            sear.OnEnter();
            Assert.Equal(0.75f, sear.tickDamageCoefficient, 4);
            Destroy(sear.characterBody);
        }

        [Fact]
        public void CleaverDealsThreeHundredPercentWithProcCoefficientOne()
        {
            // With owner damage 12 the cleaver must deal 3 × 12 = 36, replacing the 24 the
            // projectile was fired with.
            CharacterBody chef = Chef();
            chef.damage = 12f;
            UseDice(chef);
            CleaverProjectile cleaver = Cleaver(NormalCleaver, chef, 24f);
            cleaver.FixedUpdate();
            Assert.Equal(36f, cleaver.projectileDamage.damage);
            Assert.All(Attacks(cleaver), a => Assert.Equal(1f, a.attack.procCoefficient, 4));
            Assert.All(Attacks(cleaver), a => Assert.Equal(36f, a.attack.damage));

            // A recalled cleaver is still updated, and the owner's damage is read again each
            // FixedUpdate: 20 × 3 = 60.
            cleaver.recalled = true;
            chef.damage = 20f;
            cleaver.FixedUpdate();
            Assert.Equal(60f, cleaver.projectileDamage.damage);
            Destroy(chef, cleaver);
        }

        [Fact]
        public void PressingDiceAgainDuringSearLetsItBeInterrupted()
        {
            // The button is already held when the sear starts, so that press must not count as a
            // new Dice press.
            CharacterBody chef = Chef();
            chef.inputBank.skill1.down = true;
            Sear sear = State(chef, new Sear());
            sear.OnEnter();
            // Held since entry: the sear keeps its priority.
            Assert.Equal(InterruptPriority.Skill, sear.GetMinimumInterruptPriority());
            chef.inputBank.skill1.down = false;
            // The FixedUpdate sees the release. The press on the next line then counts as new, and
            // GetMinimumInterruptPriority reads it directly with no further FixedUpdate.
            sear.FixedUpdate();
            Assert.Equal(InterruptPriority.Skill, sear.GetMinimumInterruptPriority());
            chef.inputBank.skill1.down = true;
            Assert.Equal(InterruptPriority.Any, sear.GetMinimumInterruptPriority());
            Destroy(chef);
        }

        [Fact]
        public void BoostedRollChargesInAHundredthOfTheTime()
        {
            // 1.5 becomes 0.015, one hundredth.
            RolyPoly roll = Roll(Chef(), true);
            roll.chargeDuration = 1.5f;
            roll.StartChargeRolyPoly();
            Assert.Equal(0.015f, roll.chargeDuration, 5);
            Destroy(roll.characterBody);
        }

        [Fact]
        public void BoostedRollPullsEnemiesInWithoutGravityOrFallDamage()
        {
            // The enemy is 10 units along +x. Velocity (-80, 0, 0) is a pull straight toward the
            // Chef at speed 80.
            CharacterBody chef = Chef(new Vector3(-7300f, 0f, 0f));
            CharacterBody enemy = Enemy("LemurianBody", new Vector3(-7290f, 0f, 0f));
            RolyPoly roll = Roll(chef, true);
            roll.StartRolyPoly();
            // Calls the runner's FixedUpdate once, since the pull acts per frame from the
            // component added at StartRolyPoly.
            chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>().RunFrameMessage("FixedUpdate");
            Assert.Equal(new Vector3(-80f, 0f, 0f), enemy.characterMotor.velocity);
            Assert.Equal(0f, enemy.characterMotor.gravityScale);
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(enemy));

            // OnExit queues the runner for removal. After DestroyQueued it is gone, and the
            // enemy's gravity and fall-damage immunity are back to normal.
            roll.OnExit();
            UnityEngine.Object.DestroyQueued();
            Assert.Null(chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>());
            Assert.Equal(1f, enemy.characterMotor.gravityScale);
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(enemy));
            Destroy(chef, enemy);
        }

        [Fact]
        public void BoostedRollNoLongerBleeds()
        {
            GameObject prefab = new GameObject("ChefRolyPolyBleedProjectile");
            // The prefab's damage type carries the stun bit and the bleed bit, and its explosion
            // applies the bleed DoT, so both paths that cause bleeding are present.
            prefab.AddComponent<ProjectileDamage>().damageType = DamageType.Stun1s | BleedBit;
            ProjectileExplosion explosion = prefab.AddComponent<ProjectileExplosion>();
            explosion.applyDot = true;
            explosion.dotIndex = BleedDot;
            RolyPoly roll = State(Chef(), new RolyPoly { hasBoost = true, projectilePrefab = prefab, attack = new OverlapAttack { damageType = DamageType.Stun1s | BleedBit } });
            // StartRolyPoly strips the bleed bit from the projectile's damage and turns off the
            // explosion's DoT. PerformAttack strips the bit from the overlap attack. The stun bit
            // survives both.
            roll.StartRolyPoly();
            Assert.Equal(DamageType.Stun1s, prefab.GetComponent<ProjectileDamage>().damageType.damageType);
            Assert.False(explosion.applyDot);
            roll.PerformAttack();
            Assert.Equal(DamageType.Stun1s, roll.attack.damageType.damageType);
            roll.OnExit();
            Destroy(roll.characterBody, explosion);
        }

        [Fact]
        public void RollMovesHorizontallyThroughRootMotionSoSlopesDoNotLaunch()
        {
            CharacterBody chef = Chef();
            // Velocity (10, -2, 5) is split: the horizontal part moves into root motion for this
            // step, and only the vertical -2 stays as velocity.
            chef.characterMotor.velocity = new Vector3(10f, -2f, 5f);
            State(chef, new RolyPoly()).RolyPolyFixedUpdate();
            Assert.Equal(new Vector3(0f, -2f, 0f), chef.characterMotor.velocity);
            // The expected root motion is the horizontal velocity times one fixed step.
            Vector3 step = new Vector3(10f, 0f, 5f) * Time.fixedDeltaTime;
            Assert.Equal(step.x, chef.characterMotor.rootMotion.x, 4);
            Assert.Equal(step.z, chef.characterMotor.rootMotion.z, 4);
            Destroy(chef);
        }

        [Fact]
        public void OilPoolLastsTwiceAsLong()
        {
            // Both the DoT zone and the controller start at 6 seconds, and OnEnable doubles each
            // to 12.
            GameObject pool = OilPool();
            ProjectileDotZone zone = pool.AddComponent<ProjectileDotZone>();
            zone.lifetime = 6f;
            OilController oil = pool.GetComponent<OilController>();
            oil.projectileDotZone = zone;
            oil.lifetime = 6f;
            oil.OnEnable();
            Assert.Equal(12f, zone.lifetime);
            Assert.Equal(12f, oil.lifetime);
            Destroy(oil);
        }

        [Fact]
        public void OilPoolIgniteTotalsOnePointTwoTimesTheAttackersDamage()
        {
            // Chef damage 20 gives a burn total of 1.2 × 20 = 24. The hit's own damage of 5 does
            // not enter into it.
            CharacterBody chef = Chef();
            chef.damage = 20f;
            CharacterBody enemy = Enemy("LemurianBody", new Vector3(0f, 0f, 3f));
            GameObject pool = OilPool();
            Events().ProcessHitEnemy(new DamageInfo { attacker = chef.gameObject, inflictor = pool, damage = 5f, damageType = DamageType.IgniteOnHit }, enemy.gameObject);
            Assert.Equal(DotController.DotIndex.Burn, LastDot(enemy).dotIndex);
            Assert.Equal(24f, LastDot(enemy).totalDamage.Value, 4);
            Destroy(chef, enemy, pool.transform);
        }

        // ---------- rules the jobs rest on ----------

        [Fact]
        public void SearScaleFollowsTheClassTotalAndFallsBackWhenItIsUnreasonable()
        {
            // The static total is saved and restored in finally, because Sear reads it on every
            // OnEnter, including in other tests.
            float total = Sear.totalDamageCoefficient;
            try
            {
                // 9 / 4.5 = 2, so a 0.5 tick becomes 1.
                Sear.totalDamageCoefficient = 4.5f;
                Sear sear = State(Chef(), new Sear { tickDamageCoefficient = 0.5f });
                sear.OnEnter();
                Assert.Equal(1f, sear.tickDamageCoefficient, 4);

                // 9 / 1 = 9 exceeds 4: scaled as from the 600% total.
                Sear.totalDamageCoefficient = 1f;
                sear.tickDamageCoefficient = 0.5f;
                sear.OnEnter();
                Assert.Equal(0.75f, sear.tickDamageCoefficient, 4);
                Destroy(sear.characterBody);
            }
            finally
            {
                Sear.totalDamageCoefficient = total;
            }
        }

        [Fact]
        public void CleaverDamageToggleOffKeepsTheGamesDamageButStillSetsTheProcCoefficient()
        {
            // With the damage switch off the cleaver keeps the 24 it was fired with, but the proc
            // coefficient is still forced to 1.
            WithConfig("主要技能.庖丁", "DiceFlyoutDamageEnabled", false, () =>
            {
                CharacterBody chef = Chef();
                UseDice(chef);
                CleaverProjectile cleaver = Cleaver(NormalCleaver, chef, 24f);
                cleaver.FixedUpdate();
                Assert.Equal(24f, cleaver.projectileDamage.damage);
                Assert.All(Attacks(cleaver), a => Assert.Equal(1f, a.attack.procCoefficient, 4));
                Destroy(chef, cleaver);
            });
        }

        [Fact]
        public void CleaverWithoutAuthorityIsLeftAlone()
        {
            CharacterBody chef = Chef();
            UseDice(chef);
            CleaverProjectile cleaver = Cleaver(NormalCleaver, chef, 24f);
            // Without effective authority FixedUpdate changes nothing on the cleaver.
            cleaver.hasEffectiveAuthority = false;
            cleaver.FixedUpdate();
            Assert.Equal(24f, cleaver.projectileDamage.damage);
            Destroy(chef, cleaver);
        }

        [Fact]
        public void VisualOnlyBoostedCleaverHitsNothingKeepsItsSpeedAndVanishesAfterItsRange()
        {
            WithConfig("主要技能.庖丁", "DiceBoostedCleaverVisualOnly", true, () =>
            {
                CharacterBody chef = Chef();
                UseDice(chef);
                CleaverProjectile normal = Cleaver(NormalCleaver, chef, 24f);
                // The normal cleaver still hits: its overlap attack fires once.
                normal.projectileOverlapAttack.MyFixedUpdate();
                Assert.Equal(1, normal.projectileOverlapAttack.timesFired);

                CleaverProjectile boosted = Cleaver(EnhancedCleaver, chef, 48f);
                // The boosted cleaver gets a speed of 60 and a max travel of 30 units (30² = 900),
                // so the test can see the speed reset to 40 and the stop at range.
                boosted.travelSpeed = 60f;
                boosted.maxTravelDistanceSquared = 900f;
                boosted.FixedUpdate();
                Assert.All(Attacks(boosted), a => Assert.False(a.enabled));
                Assert.Equal(0f, boosted.projectileDamage.damage);
                Assert.Equal(EnhancedTravelSpeed, boosted.travelSpeed);
                Assert.Equal(Vector3.forward * EnhancedTravelSpeed, boosted.GetComponent<Rigidbody>().velocity);
                Assert.False(boosted.returnOnHitWorldOrHover);
                boosted.projectileOverlapAttack.MyFixedUpdate();
                Assert.Equal(0, boosted.projectileOverlapAttack.timesFired);

                // At 30 units the cleaver stops but still exists. It is destroyed only after a
                // further 0.25 seconds have passed and another FixedUpdate runs.
                boosted.transform.position = new Vector3(0f, 0f, 30f);
                boosted.FixedUpdate();
                Assert.Equal(Vector3.zero, boosted.GetComponent<Rigidbody>().velocity);
                Assert.False(boosted == null);
                Time.time += 0.25f;
                boosted.FixedUpdate();
                UnityEngine.Object.DestroyQueued();
                Assert.True(boosted == null);
                Destroy(chef, normal);
            });
        }

        [Fact]
        public void SearInterruptToggleOffKeepsTheSearUninterruptible()
        {
            CharacterBody chef = Chef();
            Sear sear = State(chef, new Sear());
            sear.OnEnter();
            // Even with a fresh press, the sear keeps Skill priority while the interrupt switch is
            // off.
            chef.inputBank.skill1.down = true;
            WithConfig("次要技能.炙烤", "SearInterruptibleByDiceEnabled", false,
                () => Assert.Equal(InterruptPriority.Skill, sear.GetMinimumInterruptPriority()));
            Destroy(chef);
        }

        [Fact]
        public void PlainRollsAndTheChargeToggleLeaveTheChargeTime()
        {
            RolyPoly plain = Roll(Chef(), false);
            plain.chargeDuration = 1.5f;
            plain.StartChargeRolyPoly();
            Assert.Equal(1.5f, plain.chargeDuration);

            WithConfig("实用技能.翻滚", "RolyPolyBoostedChargeEnabled", false, () =>
            {
                // Reuses the plain roll's Chef, so only the config switch differs from the boosted
                // case.
                RolyPoly boosted = Roll(plain.characterBody, true);
                boosted.chargeDuration = 1.5f;
                boosted.StartChargeRolyPoly();
                Assert.Equal(1.5f, boosted.chargeDuration);
            });
            Destroy(plain.characterBody);
        }

        [Fact]
        public void PullLeavesPlainRollsExcludedBodiesAndLargeEnemiesAlone()
        {
            CharacterBody chef = Chef(new Vector3(-7400f, 0f, 0f));
            // A plain roll adds no pull runner, and neither does a boosted roll while the pull
            // switch is off.
            Roll(chef, false).StartRolyPoly();
            Assert.Null(chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>());
            WithConfig("实用技能.翻滚", "RolyPolyPullEnabled", false, () => Roll(chef, true).StartRolyPoly());
            Assert.Null(chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>());

            // The Golem-hull and BeetleQueen-hull bodies are 5 units away, nearer than the enemy
            // pulled from 10 units in the other test, yet they are not pulled. The human-hull body
            // at 20 units is beyond the pull's reach.
            CharacterBody golem = Enemy("GolemBody(Clone)", new Vector3(-7395f, 0f, 0f), HullClassification.Golem);
            CharacterBody large = Enemy("BeetleQueen2Body", new Vector3(-7405f, 0f, 0f), HullClassification.BeetleQueen);
            CharacterBody far = Enemy("LemurianBody", new Vector3(-7380f, 0f, 0f));
            RolyPoly roll = Roll(chef, true);
            roll.StartRolyPoly();
            chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>().RunFrameMessage("FixedUpdate");
            Assert.All(new[] { golem, large, far }, b => Assert.Equal(Vector3.zero, b.characterMotor.velocity));
            Assert.All(new[] { golem, large, far }, b => Assert.Equal(1f, b.characterMotor.gravityScale));
            roll.OnExit();
            Destroy(chef, golem, large, far);
        }

        [Fact]
        public void PullLetsGoOfEnemiesThatLeaveTheRadius()
        {
            CharacterBody chef = Chef(new Vector3(-7500f, 0f, 0f));
            CharacterBody enemy = Enemy("LemurianBody", new Vector3(-7490f, 0f, 0f));
            RolyPoly roll = Roll(chef, true);
            roll.StartRolyPoly();
            ChefRolyPolyPull.ChefRolyPullRunner runner = chef.GetComponent<ChefRolyPolyPull.ChefRolyPullRunner>();
            runner.RunFrameMessage("FixedUpdate");
            // Moving the enemy to 30 units away makes the next FixedUpdate release it, restoring
            // its gravity and fall damage before the roll ends.
            enemy.transform.position = new Vector3(-7470f, 0f, 0f);
            runner.RunFrameMessage("FixedUpdate");
            Assert.Equal(1f, enemy.characterMotor.gravityScale);
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(enemy));
            roll.OnExit();
            Destroy(chef, enemy);
        }

        [Fact]
        public void NoBleedLeavesOtherDotsOnTheRollsExplosion()
        {
            GameObject prefab = new GameObject("ChefRolyPolyBurnProjectile");
            ProjectileExplosion explosion = prefab.AddComponent<ProjectileExplosion>();
            explosion.applyDot = true;
            // A Burn DoT is not bleed, so the boosted roll leaves applyDot on.
            explosion.dotIndex = DotController.DotIndex.Burn;
            RolyPoly roll = State(Chef(), new RolyPoly { hasBoost = true, projectilePrefab = prefab });
            roll.StartRolyPoly();
            Assert.True(explosion.applyDot);
            roll.OnExit();
            Destroy(roll.characterBody, explosion);
        }

        [Fact]
        public void RollWithoutAuthorityKeepsItsVelocity()
        {
            CharacterBody chef = Chef();
            // Without authority RolyPolyFixedUpdate leaves the velocity as it was, horizontal part
            // included.
            chef.hasEffectiveAuthority = false;
            chef.characterMotor.velocity = new Vector3(10f, -2f, 0f);
            State(chef, new RolyPoly()).RolyPolyFixedUpdate();
            Assert.Equal(new Vector3(10f, -2f, 0f), chef.characterMotor.velocity);
            Destroy(chef);
        }

        [Fact]
        public void OilPoolEnabledAgainKeepsTheDoubledLifetime()
        {
            GameObject pool = OilPool();
            ProjectileDotZone zone = pool.AddComponent<ProjectileDotZone>();
            zone.lifetime = 6f;
            OilController oil = pool.GetComponent<OilController>();
            oil.projectileDotZone = zone;
            // Enabling the pool twice leaves 12, not 24: the doubling applies once per pool.
            oil.OnEnable();
            oil.OnEnable();
            Assert.Equal(12f, zone.lifetime);
            Destroy(oil);
        }

        [Fact]
        public void IgniteTotalIsLeftForOtherInflictorsAndForDotTicks()
        {
            CharacterBody chef = Chef();
            CharacterBody enemy = Enemy("LemurianBody", new Vector3(0f, 0f, 3f));
            GameObject flame = new GameObject("FireballProjectile");
            // An inflictor without an OilController leaves the burn's total unset.
            Events().ProcessHitEnemy(new DamageInfo { attacker = chef.gameObject, inflictor = flame, damageType = DamageType.IgniteOnHit }, enemy.gameObject);
            Assert.Null(LastDot(enemy).totalDamage);

            GameObject pool = OilPool();
            // A hit from the pool that already carries a Burn dotIndex also leaves the total
            // unset, so the 1.2× total applies only to the pool's first ignite hit.
            Events().ProcessHitEnemy(new DamageInfo { attacker = chef.gameObject, inflictor = pool, damageType = DamageType.IgniteOnHit, dotIndex = DotController.DotIndex.Burn }, enemy.gameObject);
            Assert.Null(LastDot(enemy).totalDamage);
            Destroy(chef, enemy, flame.transform, pool.transform);
        }
    }
}
