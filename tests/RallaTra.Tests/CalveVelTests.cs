/*
 * Tests for the CalveVel module, which changes the Artificer's skills: hover speed and descent,
 * flamethrower reach and ticks, chain lightning from plasma and nano bombs, ice bomb frost,
 * tectonic shards, ice pillar lifetime and ion surge orbs. Each test builds bare game objects with
 * only the components the hooks read. It then puts them into a state through TestKit's Enter, or
 * calls the patched method directly, and compares the resulting numbers with the baselines set in
 * the static constructor. The shared PluginFixture holds the loaded plugin and its ConfigFile, so
 * a test that changes a config entry puts the old value back in a finally block. Scene objects are
 * never torn down between tests, so tests that search for targets use far-apart positions and take
 * snapshots before acting.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CalveVel;
using EntityStates;
using EntityStates.Mage;
using EntityStates.Mage.Weapon;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Being in the plugin collection makes these tests share one fixture and keeps them from
    /// running in parallel with the other tests in that collection.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class CalveVelTests
    {
        private readonly PluginFixture _fixture;

        public CalveVelTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>The plasma bolt's projectile prefab, as content loading puts it in the ProjectileCatalog.</summary>
        private static readonly GameObject PlasmaBolt = Projectile("MageLightningboltBasic");
        private static readonly GameObject NanoBomb = Projectile("MageLightningBombProjectile");
        private static readonly GameObject OtherProjectile = Projectile("SomeOtherProjectile");
        private static readonly GameObject Shard = Projectile("MageEarthShard");

        /// <summary>
        /// Sets the static stock values that the hooks scale, so every expected number below is
        /// derived from them: shard speed 50, self knockback 10, hover velocity -10, and a
        /// flamethrower of 4 ticks per second with 12 total damage, proc 1 per tick and a 50%
        /// ignite chance.
        /// </summary>
        static CalveVelTests()
        {
            FireEarthShards.projectilePrefab = Shard;
            Shard.GetComponent<ProjectileSimple>().desiredForwardSpeed = 50f;
            FireEarthShards.selfKnockbackSpeed = 10f;
            JetpackOn.hoverVelocity = -10f;
            Flamethrower.tickFrequency = 4f;
            Flamethrower.totalDamageCoefficient = 12f;
            Flamethrower.procCoefficientPerTick = 1f;
            Flamethrower.ignitePercentChance = 50f;
        }

        /// <summary>
        /// Builds a projectile prefab with controller, damage, simple-motion and impact-explosion
        /// components, with the explosion wired to the other two so that a detonation can read the
        /// owner and the damage. Registering it in ProjectileCatalog makes it findable by name, the
        /// same way loaded content is.
        /// </summary>
        private static GameObject Projectile(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            prefab.AddComponent<ProjectileSimple>();
            ProjectileImpactExplosion explosion = prefab.AddComponent<ProjectileImpactExplosion>();
            explosion.projectileController = prefab.GetComponent<ProjectileController>();
            explosion.projectileDamage = prefab.GetComponent<ProjectileDamage>();
            ProjectileCatalog.Register(prefab);
            return prefab;
        }

        private ConfigFile Config => _fixture.Config;

        /// <summary>
        /// Moves the unscaled clock forward by 0.2 s. It then runs the module's Tick directly when
        /// the fixture registered the module under that name, and otherwise sends Update to the
        /// plugin object.
        /// </summary>
        private void Tick()
        {
            Time.unscaledTime += 0.2f;
            if (_fixture.Modules.TryGetValue("CalveVel.ArtificerModule", out object module)) ((ArtificerModule)module).Tick();
            else _fixture.Plugin.RunFrameMessage("Update");
        }

        /// <summary>
        /// Builds a minimal combat body on the given team, aiming forward. It has a state machine
        /// named Body for Enter, a motor, health, and one hurt box tied to that health so the body
        /// can be found as a target.
        /// </summary>
        private static CharacterBody Body(string name, Vector3 position, TeamIndex team)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<EntityStateMachine>().customName = "Body";
            go.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            go.AddComponent<CharacterMotor>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            HurtBox hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.healthComponent;
            hurtBox.teamIndex = team;
            return body;
        }

        /// <summary>
        /// Gives the body the Artificer's clone name and name token; bodies made with Body alone
        /// carry neither, which the Huntress test relies on.
        /// </summary>
        private static CharacterBody Mage(Vector3 position = default)
        {
            CharacterBody body = Body("MageBody(Clone)", position, TeamIndex.Player);
            body.baseNameToken = "MAGE_BODY_NAME";
            return body;
        }

        /// <summary>
        /// Spawns a copy of the prefab owned by the given body, with 10 damage and a 5 m blast
        /// radius, and detonates it as the server would. It returns the explosion so tests can read
        /// the damage type left on the projectile after the hooks ran.
        /// </summary>
        private static ProjectileExplosion Detonate(GameObject prefab, Vector3 position, GameObject owner, DamageTypeCombo damageType)
        {
            GameObject projectile = Object.Instantiate(prefab, position, Quaternion.identity);
            projectile.GetComponent<ProjectileController>().owner = owner;
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            damage.damage = 10f;
            damage.damageType = damageType;
            ProjectileExplosion explosion = projectile.GetComponent<ProjectileExplosion>();
            explosion.projectileController = projectile.GetComponent<ProjectileController>();
            explosion.projectileDamage = damage;
            explosion.blastRadius = 5f;
            explosion.DetonateServer();
            return explosion;
        }

        /// <summary>
        /// Looks only at orbs queued after the count taken before the action. SingleOrDefault gives
        /// null when no orb of type T was added and throws if more than one was.
        /// </summary>
        private static T Orbs<T>(int before) where T : Orb => OrbManager.instance.orbs.Skip(before).OfType<T>().SingleOrDefault();

        // ---- Hover: speed, acceleration, descent ----

        [Fact]
        public void HoveringMageMovesFasterAndAcceleratesHarder()
        {
            // Both mages are built the same way, so the ratio isolates the hover state: 1.25 times
            // the move speed and 4 times the acceleration.
            CharacterBody standing = Mage();
            CharacterBody hovering = Mage();
            Enter(hovering, new JetpackOn());
            standing.RecalculateStats();
            hovering.RecalculateStats();
            Assert.Equal(standing.moveSpeed * 1.25f, hovering.moveSpeed, 3);
            Assert.Equal(standing.acceleration * 4f, hovering.acceleration, 3);
        }

        [Fact]
        public void OnlyTheArtificerGetsTheHoverBonus()
        {
            // A non-Artificer in the same hover state must keep its base move speed and base
            // acceleration.
            CharacterBody other = Body("HuntressBody(Clone)", Vector3.zero, TeamIndex.Player);
            Enter(other, new JetpackOn());
            other.RecalculateStats();
            Assert.Equal(other.baseMoveSpeed, other.moveSpeed, 3);
            Assert.Equal(other.baseAcceleration, other.acceleration, 3);
        }

        [Fact]
        public void ModuleTickRecalculatesWhenHoverOrFlamethrowerStarts()
        {
            // Stats are computed before either state begins, and the test never recalculates them
            // afterwards. The asserted 1.25, 4 and 1.45 factors can therefore only come from the
            // tick noticing the new states.
            CharacterBody hover = Mage();
            CharacterBody flame = Mage();
            hover.RecalculateStats();
            flame.RecalculateStats();
            Tick();
            Enter(hover, new JetpackOn());
            Enter(flame, new Flamethrower { flamethrowerDuration = 3f, maxDistance = 20f });
            Tick();
            Assert.Equal(hover.baseMoveSpeed * 1.25f, hover.moveSpeed, 3);
            Assert.Equal(hover.baseAcceleration * 4f, hover.acceleration, 3);
            Assert.Equal(flame.baseMoveSpeed * 1.45f, flame.moveSpeed, 3);
        }

        [Fact]
        public void HoverDescentIsHalved()
        {
            // The mage falls at -30 and the stock hover velocity is -10; one FixedUpdate must
            // leave -5, half the stock descent speed.
            CharacterBody mage = Mage();
            mage.characterMotor.isGrounded = false;
            mage.characterMotor.velocity = new Vector3(0f, -30f, 0f);
            Enter(mage, new JetpackOn()).FixedUpdate();
            Assert.Equal(-5f, mage.characterMotor.velocity.y, 3);
        }

        [Fact]
        public void HoverDescentTurnedOffAtRuntimeKeepsStockSpeed()
        {
            // Bind returns the entry the plugin already holds, so turning it off here changes the
            // live setting; the finally block turns it back on for later tests.
            ConfigEntry<bool> enabled = Config.Bind("HoverDescent", "Enabled", true);
            enabled.Value = false;
            try
            {
                CharacterBody mage = Mage();
                mage.characterMotor.velocity = new Vector3(0f, -30f, 0f);
                Enter(mage, new JetpackOn()).FixedUpdate();
                // With the descent change turned off, the stock hover velocity of -10 applies
                // unchanged.
                Assert.Equal(-10f, mage.characterMotor.velocity.y, 3);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        // ---- Flamethrower ----

        [Fact]
        public void FlamethrowerReachDoublesAndEveryTickIgnites()
        {
            // Reach goes from 20 to 40, and the static ignite chance goes from the 50 set above to
            // 100.
            CharacterBody mage = Mage();
            Flamethrower state = Enter(mage, new Flamethrower { flamethrowerDuration = 3f, maxDistance = 20f });
            Assert.Equal(40f, state.maxDistance, 3);
            Assert.Equal(100f, Flamethrower.ignitePercentChance, 3);
        }

        [Fact]
        public void LongerFlamethrowerKeepsTickDamageAndSpreadsProcs()
        {
            // Doubling the duration from 3 s to 6 s must not change the per-tick damage, which is
            // still worked out over 3 s. The per-tick proc coefficient instead falls from 1 to
            // 0.5, spread over twice as many ticks.
            ConfigEntry<float> duration = Config.Bind("Flamethrower", "Duration", 3f);
            duration.Value = 6f;
            try
            {
                Flamethrower state = Enter(Mage(), new Flamethrower { flamethrowerDuration = 3f, maxDistance = 20f });
                Assert.Equal(6f, state.flamethrowerDuration, 3);
                Assert.Equal(1f, state.tickDamageCoefficient, 3); // 12 / ceil(3 s x 4)
                Assert.Equal(0.5f, Flamethrower.procCoefficientPerTick, 3);
            }
            finally
            {
                duration.Value = 3f;
                // Entering once more under the restored 3 s setting rewrites the static per-tick
                // proc coefficient, so later tests see it at the stock value again.
                Enter(Mage(), new Flamethrower { flamethrowerDuration = 3f, maxDistance = 20f });
            }
        }

        [Fact]
        public void FlamethrowingBodyMovesFaster()
        {
            // Both bodies are Commandos, so the 1.45 speed bonus is expected for any body in the
            // flamethrower state, not only the Artificer.
            CharacterBody idle = Body("CommandoBody(Clone)", Vector3.zero, TeamIndex.Player);
            CharacterBody flaming = Body("CommandoBody(Clone)", Vector3.zero, TeamIndex.Player);
            Enter(flaming, new Flamethrower { flamethrowerDuration = 3f, maxDistance = 20f });
            idle.RecalculateStats();
            flaming.RecalculateStats();
            Assert.Equal(idle.moveSpeed * 1.45f, flaming.moveSpeed, 3);
        }

        // ---- Chain lightning ----

        [Fact]
        public void PlasmaBoltThrowsUkuleleChainWithoutIgnite()
        {
            // Each chain test uses its own distant x position, because bodies from earlier tests
            // stay in the scene and must not fall within the chain's search.
            Vector3 at = new Vector3(7000f, 0f, 0f);
            CharacterBody mage = Mage(at);
            CharacterBody hit = Body("LemurianBody(Clone)", at, TeamIndex.Monster);
            CharacterBody next = Body("LemurianBody(Clone)", at + new Vector3(10f, 0f, 0f), TeamIndex.Monster);
            int before = OrbManager.instance.orbs.Count;

            // The bolt carries both ignite flags and the Electrical extension. The asserts below
            // expect the chain orb to carry neither, and the projectile's own damage type to be
            // cut back to Generic as well.
            ProjectileExplosion explosion = Detonate(PlasmaBolt, at, mage.gameObject,
                new DamageTypeCombo(DamageType.IgniteOnHit | DamageType.PercentIgniteOnHit, DamageTypeExtended.Electrical, DamageSource.Primary));

            // The 10 damage from Detonate gives an 8-damage orb. The enemy standing at the blast
            // is skipped, and the first jump goes to the one 10 m away, with 2 bounces and a 0.2
            // proc coefficient.
            LightningOrb orb = Orbs<LightningOrb>(before);
            Assert.NotNull(orb);
            Assert.Equal(8f, orb.damageValue, 3);
            Assert.Equal(2, orb.bouncesRemaining);
            Assert.Equal(0.2f, orb.procCoefficient, 3);
            Assert.Equal(LightningOrb.LightningType.Ukulele, orb.lightningType);
            Assert.Equal(next.mainHurtBox, orb.target);
            Assert.Equal(DamageTypeExtended.Generic, orb.damageType.damageTypeExtended);
            DamageTypeCombo left = explosion.GetComponent<ProjectileDamage>().damageType;
            Assert.Equal(DamageType.Generic, left.damageType);
            Assert.Equal(DamageTypeExtended.Generic, left.damageTypeExtended);
        }

        [Fact]
        public void NanoBombChainReachesFurtherAndStaysElectrical()
        {
            Vector3 at = new Vector3(7100f, 0f, 0f);
            CharacterBody mage = Mage(at);
            Body("LemurianBody(Clone)", at, TeamIndex.Monster);
            CharacterBody far = Body("LemurianBody(Clone)", at + new Vector3(25f, 0f, 0f), TeamIndex.Monster);
            int before = OrbManager.instance.orbs.Count;

            // The nano bomb's chain has a 30 m range, so it reaches the enemy 25 m away and gets 4
            // bounces. Unlike the plasma bolt, it keeps the Electrical type on both the orb and
            // the projectile.
            ProjectileExplosion explosion = Detonate(NanoBomb, at, mage.gameObject, DamageTypeExtended.Electrical);

            LightningOrb orb = Orbs<LightningOrb>(before);
            Assert.Equal(far.mainHurtBox, orb.target);
            Assert.Equal(30f, orb.range, 3);
            Assert.Equal(4, orb.bouncesRemaining);
            Assert.Equal(DamageTypeExtended.Electrical, orb.damageType.damageTypeExtended);
            Assert.Equal(DamageTypeExtended.Electrical, explosion.GetComponent<ProjectileDamage>().damageType.damageTypeExtended);
        }

        [Fact]
        public void NoChainForOtherProjectilesOrALoneEnemy()
        {
            // Two cases must add no orb: a plasma bolt with only one enemy nearby, and an
            // unrelated projectile even after a second enemy is within reach.
            Vector3 at = new Vector3(7200f, 0f, 0f);
            CharacterBody mage = Mage(at);
            Body("LemurianBody(Clone)", at, TeamIndex.Monster);
            int before = OrbManager.instance.orbs.Count;
            Detonate(PlasmaBolt, at, mage.gameObject, default);
            Body("LemurianBody(Clone)", at + new Vector3(5f, 0f, 0f), TeamIndex.Monster);
            Detonate(OtherProjectile, at, mage.gameObject, default);
            Assert.Equal(before, OrbManager.instance.orbs.Count);
        }

        // ---- Nano swarm (ice bomb) ----

        [Fact]
        public void IceBombMaxDamageRisesTo1500Percent()
        {
            // Fire raises the maximum damage coefficient from 12 to 15.
            ThrowIcebomb state = Enter(Mage(), new ThrowIcebomb { maxDamageCoefficient = 12f, minDamageCoefficient = 1f });
            state.Fire();
            Assert.Equal(15f, state.maxDamageCoefficient, 3);
        }

        [Fact]
        public void IceBombHitsAddFrostOnlyWithFreeze()
        {
            // The inflictor's clone name marks the hit as the ice bomb's. A Generic hit adds no
            // Frost, while a Freeze2s hit adds one stack with an 8 s timer.
            CharacterBody victim = Body("LemurianBody(Clone)", Vector3.zero, TeamIndex.Monster);
            // Reuses the running GlobalEventManager instance when there is one.
            GlobalEventManager manager = GlobalEventManager.instance ?? new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            GameObject bomb = new GameObject("MageIceBombProjectile(Clone)");
            manager.OnHitEnemy(new DamageInfo { inflictor = bomb, damageType = DamageType.Generic }, victim.gameObject);
            Assert.Equal(0, victim.GetBuffCount(DLC2Content.Buffs.Frost));
            manager.OnHitEnemy(new DamageInfo { inflictor = bomb, damageType = DamageType.Freeze2s }, victim.gameObject);
            Assert.Equal(1, victim.GetBuffCount(DLC2Content.Buffs.Frost));
            Assert.Equal(8f, victim.timedBuffs.Single(t => t.buffIndex == DLC2Content.Buffs.Frost.buffIndex).timer, 3);
        }

        // ---- Tectonic blast ----

        private static List<GameObject> Shards(System.Action fire)
        {
            // Takes a snapshot of the existing ProjectileSimple components so that only shards
            // spawned by the action are returned.
            HashSet<ProjectileSimple> before = new HashSet<ProjectileSimple>(Object.FindObjectsOfType<ProjectileSimple>());
            fire();
            return Object.FindObjectsOfType<ProjectileSimple>().Where(p => !before.Contains(p) && p.name.StartsWith("MageEarthShard")).Select(p => p.gameObject).ToList();
        }

        [Fact]
        public void ShardsFlyTwiceAsFast()
        {
            // One shard fired at 0 degrees, with the stock speed of 50, must report 100 once Start
            // has run.
            FireEarthShards state = Enter(Mage(), new FireEarthShards());
            GameObject shard = Shards(() => state.FireShard(0f)).Single();
            ProjectileSimple simple = shard.GetComponent<ProjectileSimple>();
            simple.Start();
            Assert.Equal(100f, simple.desiredForwardSpeed, 3);
        }

        [Fact]
        public void FirstShardOfEachWaveGoesStraightAtTheCrosshair()
        {
            // FireWave starts a new wave. Its first FireShard ignores the 30 degree spread and
            // flies along the aim, while the second one uses the spread.
            FireEarthShards state = Enter(Mage(), new FireEarthShards());
            List<GameObject> shards = Shards(() =>
            {
                state.FireWave();
                state.FireShard(30f);
                state.FireShard(30f);
            });
            Assert.Equal(2, shards.Count);
            Assert.Equal(0f, Vector3.Angle(Vector3.forward, shards[0].transform.forward), 2);
            Assert.Equal(30f, Vector3.Angle(Vector3.forward, shards[1].transform.forward), 2);
        }

        [Fact]
        public void TectonicBlastLiftsInsteadOfRecoil()
        {
            // The mage is airborne; the attack effect must leave no push along the aim axis (z
            // stays 0) and give an upward velocity instead.
            CharacterBody mage = Mage();
            mage.characterMotor.isGrounded = false;
            Enter(mage, new FireEarthShards()).PlayAttackEffect();
            Vector3 velocity = mage.characterMotor.velocity;
            Assert.Equal(0f, velocity.z, 3);
            Assert.Equal(29.337f, velocity.y, 3);
        }

        // ---- Ice pillar ----

        [Fact]
        public void IcePillarAndItsModelLastSixTimesLonger()
        {
            // An 8 s pillar prefab must instantiate with a 48 s lifetime. Likewise, a ghost whose
            // particles start at 8 s must read 48 s once a ghost controller is added: six times in
            // both cases.
            GameObject prefab = new GameObject("MageIcewallPillarProjectile");
            prefab.AddComponent<ProjectileImpactExplosion>().lifetime = 8f;
            ProjectileImpactExplosion pillar = Object.Instantiate(prefab).GetComponent<ProjectileImpactExplosion>();
            Assert.Equal(48f, pillar.lifetime, 3);

            GameObject ghost = new GameObject("MageIcePillarGhost(Clone)");
            ParticleSystem particles = ghost.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f);
            ghost.AddComponent<ProjectileGhostController>();
            Assert.Equal(48f, particles.main.startLifetime.constant, 3);
        }

        // ---- Ion surge orbs ----

        private static CharacterBody IonSurgeMage(Vector3 position, int plasmaStock)
        {
            // Gives the mage a master and a plasma primary with 4 max stock and the requested
            // current stock; the tests below show that this stock decides the ion surge outcome.
            CharacterBody mage = Mage(position);
            mage.master = new GameObject("MageMaster").AddComponent<CharacterMaster>();
            SkillDef plasma = ScriptableObject.CreateInstance<SkillDef>();
            plasma.skillNameToken = "MAGE_PRIMARY_LIGHTNING_NAME";
            plasma.baseMaxStock = 4;
            GenericSkill primary = mage.gameObject.AddComponent<GenericSkill>();
            primary.AssignSkill(plasma);
            primary.stock = plasmaStock;
            mage.gameObject.AddComponent<SkillLocator>().primary = primary;
            return mage;
        }

        /// <summary>
        /// Counts only live orb drivers owned by this mage, so orbs from other tests and orbs
        /// already spent are ignored.
        /// </summary>
        private static List<IonSurgePlasmaOrbDriver> OrbsOf(CharacterBody mage) =>
            Object.FindObjectsOfType<IonSurgePlasmaOrbDriver>().Where(d => d.Owner == mage.gameObject && d.Alive).ToList();

        [Fact]
        public void IonSurgeSpawnsPlasmaOrbsThatOrbitThePlayer()
        {
            Vector3 at = new Vector3(7300f, 0f, 0f);
            // With all 4 charges, entering the fly-up state must spawn three orbs.
            CharacterBody mage = IonSurgeMage(at, 4);
            Enter(mage, new FlyUpState());
            List<IonSurgePlasmaOrbDriver> orbs = OrbsOf(mage);
            Assert.Equal(3, orbs.Count);
            // Sixty fixed steps, with fixedTime advanced by hand, move the orbs along their path.
            // Afterwards each orb must sit 4.75 m from the mage horizontally, with an explosion
            // lifetime of 1e9 and 2.8 times the mage's damage.
            for (int frame = 0; frame < 60; frame++)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (IonSurgePlasmaOrbDriver orb in orbs) orb.RunFrameMessage("FixedUpdate");
            }
            foreach (IonSurgePlasmaOrbDriver orb in orbs)
            {
                Vector3 offset = orb.transform.position - at;
                Assert.Equal(4.75f, new Vector3(offset.x, 0f, offset.z).magnitude, 2);
                Assert.Equal(1e9f, orb.GetComponent<ProjectileImpactExplosion>().lifetime);
            }
            Assert.Equal(mage.damage * 2.8f, orbs[0].GetComponent<ProjectileDamage>().damage, 3);
        }

        [Fact]
        public void IonSurgeRefillsPlasmaStockFirstAndLastChargeSpendsAnOrb()
        {
            // Starting with 2 charges, fly-up must refill the primary to 4 and spawn one orb.
            CharacterBody mage = IonSurgeMage(new Vector3(7400f, 0f, 0f), 2);
            Enter(mage, new FlyUpState());
            GenericSkill primary = mage.skillLocator.primary;
            Assert.Equal(4, primary.stock);
            Assert.Single(OrbsOf(mage));

            // With one charge left, casting the primary spends the orb instead of the charge. Once
            // no orb remains, the next cast spends the charge as usual.
            primary.stock = 1;
            primary.skillDef.OnExecute(primary);
            Assert.Equal(1, primary.stock);
            Assert.Empty(OrbsOf(mage));
            primary.skillDef.OnExecute(primary);
            Assert.Equal(0, primary.stock);
        }

        [Fact]
        public void OrbIsGoneAfterItExplodes()
        {
            // DetonateNoDestroy must still end the orb: after the queued destroys are flushed, the
            // driver reports not alive and its object is gone.
            CharacterBody mage = IonSurgeMage(new Vector3(7500f, 0f, 0f), 4);
            Enter(mage, new FlyUpState());
            IonSurgePlasmaOrbDriver orb = OrbsOf(mage).First();
            orb.GetComponent<ProjectileExplosion>().DetonateNoDestroy();
            UnityEngine.Object.DestroyQueued();
            Assert.False(orb.Alive);
            Assert.True(orb.gameObject == null);
        }
    }
}
