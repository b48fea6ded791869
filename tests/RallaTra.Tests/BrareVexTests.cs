/*
 * Checks the BrareVex Huntress tweaks: the Seasoned passive's level-based attack speed and crit,
 * faster Strafe, stronger Arrow Rain with a higher proc coefficient and aim that snaps onto
 * enemies, and a shorter, quicker-cooling Blink. Each test builds bodies at its own far position,
 * enters a skill state directly or runs a module Tick, and reads back the changed numbers.
 * Settings are turned off by binding the same config entry again and flipping it, then restored in
 * finally. A module initializer puts a Huntress prefab into the body catalog before anything else
 * runs.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Huntress.HuntressWeapon;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    [Collection(PluginCollection.Name)]
    public class BrareVexTests
    {
        private readonly PluginFixture _fixture;

        public BrareVexTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Prefab and Blink def built by LoadContent and read back after Tick applies the passive
        /// slot and cooldown.
        /// </summary>
        private static GameObject _huntressPrefab;
        private static SkillDef _blink;

        /// <summary>What content loading does before the game runs: the Huntress body (with her Blink) is in the catalog.</summary>
        [ModuleInitializer]
        internal static void LoadContent()
        {
            // As a module initializer this runs when the test assembly loads, ahead of the plugin
            // fixture, so the Huntress is in the catalog when the plugin starts. The inactive
            // prefab stays a template.
            _huntressPrefab = new GameObject("HuntressBody");
            _huntressPrefab.SetActive(false);
            _blink = ScriptableObject.CreateInstance<SkillDef>();
            _blink.skillNameToken = "HUNTRESS_UTILITY_NAME";
            _blink.activationState = new SerializableEntityStateType(typeof(BlinkState));
            _blink.baseRechargeInterval = 7f;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            // Blink is the only variant of the Huntress utility family; the cooldown check reads
            // the result through _blink.
            family.variants = new[] { new SkillFamily.Variant { skillDef = _blink } };
            GenericSkill utility = _huntressPrefab.AddComponent<GenericSkill>();
            utility.skillFamily = family;
            _huntressPrefab.AddComponent<SkillLocator>().utility = utility;
            BodyCatalog.Register(_huntressPrefab);
        }

        private ConfigFile Config => _fixture.Config;

        private void Tick()
        {
            // Calls the module's Tick when the fixture registered it, otherwise sends the plugin
            // an Update frame message; either way one frame runs.
            if (_fixture.Modules.TryGetValue("BrareVex.HuntressModule", out object module)) ((BrareVex.HuntressModule)module).Tick();
            else _fixture.Plugin.RunFrameMessage("Update");
        }

        /// <summary>
        /// An input bank and a state machine let skill states be entered on the body.
        /// </summary>
        private static CharacterBody Body(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<EntityStateMachine>();
            return body;
        }

        /// <summary>
        /// Binds the state to the body's machine and runs OnEnter directly, without making it the
        /// machine's current state.
        /// </summary>
        private static T Enter<T>(CharacterBody body, T state) where T : EntityState
        {
            state.outer = body.GetComponent<EntityStateMachine>();
            state.OnEnter();
            return state;
        }

        [Fact]
        public void LoadsWithoutWarnings()
        {
            // Both the load line and the passive-icon line must appear at start, and no startup
            // warning or error may mention the module's own features.
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("BrareVex v1.7.0 已加载。"));
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("被动图标已加载: "));
            string[] own = { "被动", "扫射", "箭雨", "闪现", "ArrowRain", "ProjectileOverlapAttack" };
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error)
                && own.Any(o => e.Data.ToString().Contains(o)));
        }

        // ---- HuntressSeasonedPassive ----

        [Fact]
        public void SeasonedGivesLevelPlusFourPercent()
        {
            // The two bodies are 5 apart at a distant x, away from other tests' bodies.
            CharacterBody huntress = Body("HuntressBody(Clone)", new Vector3(61000f, 0f, 0f));
            CharacterBody merc = Body("MercBody(Clone)", new Vector3(61000f, 0f, 5f));

            huntress.RecalculateStats();
            merc.RecalculateStats();

            // Only the Huntress gains: at level 1 the bonus is 1 + 4 = 5 percent, giving attack
            // speed 1.05 and crit 5; the Merc stays at 1 and 0.
            Assert.Equal(1.05f, huntress.attackSpeed, 4);
            Assert.Equal(5f, huntress.crit, 4);
            Assert.Equal(1f, merc.attackSpeed, 4);
            Assert.Equal(0f, merc.crit, 4);
        }

        [Fact]
        public void SeasonedPassiveSlotOnTheHuntressPrefab()
        {
            Tick();

            SkillLocator.PassiveSkill passive = _huntressPrefab.GetComponent<SkillLocator>().passiveSkill;
            Assert.True(passive.enabled);
            Assert.Equal("HUNTRESS_PASSIVE_NAME", passive.skillNameToken);
            Assert.Equal("HUNTRESS_PASSIVE_DESCRIPTION", passive.skillDescriptionToken);
            Assert.NotNull(passive.icon);
        }

        [Fact]
        public void SeasonedFollowsLevelUps()
        {
            CharacterBody huntress = Body("HuntressBody(Clone)", new Vector3(61100f, 0f, 0f));
            // Tick refreshes the stats; at level 6 the bonus is 6 + 4 = 10 percent, giving 1.10
            // attack speed and crit 10.
            Tick();
            Assert.Equal(1.05f, huntress.attackSpeed, 4);

            huntress.level = 6f;
            Tick();

            Assert.Equal(1.10f, huntress.attackSpeed, 4);
            Assert.Equal(10f, huntress.crit, 4);
        }

        [Fact]
        public void SeasonedOffGivesNothing()
        {
            // In BepInEx, binding the same section and key returns the entry already held, so
            // setting it false turns the plugin's passive off for this test.
            ConfigEntry<bool> enabled = Config.Bind("Passive.老练", "Enabled", true);
            enabled.Value = false;
            try
            {
                CharacterBody huntress = Body("HuntressBody(Clone)", new Vector3(61200f, 0f, 0f));
                huntress.RecalculateStats();
                Assert.Equal(1f, huntress.attackSpeed, 4);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        // ---- HuntressStrafeAttackSpeed ----

        [Fact]
        public void StrafeGetsOneAndAHalfTimesTheAttackSpeed()
        {
            CharacterBody huntress = Body("HuntressBody(Clone)", new Vector3(61300f, 0f, 0f));
            // Attack speed is set directly: the 0.1 above 1 is raised ×1.5 to 0.15, so both the
            // duration and the arrow reload divide by 1.15.
            huntress.attackSpeed = 1.1f;

            FireSeekingArrow strafe = Enter(huntress, new FireSeekingArrow { baseDuration = 1f, baseArrowReloadDuration = 0.5f });

            Assert.Equal(1f / 1.15f, strafe.duration, 4);
            Assert.Equal(0.5f / 1.15f, strafe.arrowReloadDuration, 4);
        }

        [Fact]
        public void StrafeOffKeepsTheGameAttackSpeed()
        {
            CharacterBody huntress = Body("HuntressBody(Clone)", new Vector3(61400f, 0f, 0f));
            huntress.attackSpeed = 1.1f;
            ConfigEntry<bool> enabled = Config.Bind("Strafe.扫射", "Enabled", true);
            enabled.Value = false;
            try
            {
                // With the tweak off the duration divides by the plain 1.1.
                FireSeekingArrow strafe = Enter(huntress, new FireSeekingArrow { baseDuration = 1f });
                Assert.Equal(1f / 1.1f, strafe.duration, 4);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        // ---- HuntressArrowRainTweaks ----

        private static GameObject ArrowRainProjectile(string name)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<ProjectileController>();
            // Starts at 0.2, so the tweak's 0.5 shows as a change.
            go.AddComponent<ProjectileOverlapAttack>().overlapProcCoefficient = 0.2f;
            return go;
        }

        [Fact]
        public void ArrowRainDealsOneAndAHalfPerTickWithProcHalf()
        {
            GameObject prefab = ArrowRainProjectile("HuntressArrowRain");
            prefab.SetActive(false);
            prefab.GetComponent<ProjectileOverlapAttack>().damageCoefficient = 0.5f;
            ArrowRain.projectilePrefab = prefab;
            // Firing rewrites the static coefficient from 1.1 to 3; with the prefab's 0.5 per tick
            // that gives 3 × 0.5 = 1.5 per tick, and the prefab's proc coefficient goes to 0.5.
            ArrowRain.damageCoefficient = 1.1f;

            Enter(Body("HuntressBody(Clone)", new Vector3(61500f, 0f, 0f)), new ArrowRain()).DoFireArrowRain();

            Assert.Equal(3f, ArrowRain.damageCoefficient, 4);
            Assert.Equal(0.5f, prefab.GetComponent<ProjectileOverlapAttack>().overlapProcCoefficient, 4);
        }

        [Fact]
        public void ArrowRainProjectileAndHitsUseProcHalf()
        {
            ProjectileOverlapAttack rain = ArrowRainProjectile("HuntressArrowRain(Clone)").GetComponent<ProjectileOverlapAttack>();
            ProjectileOverlapAttack other = ArrowRainProjectile("SomeOverlapProjectile(Clone)").GetComponent<ProjectileOverlapAttack>();
            // Only the projectile named as the Arrow Rain clone gets proc 0.5 on Start; the other
            // overlap projectile keeps 1.
            rain.Start();
            other.Start();
            Assert.Equal(0.5f, rain.attack.procCoefficient, 4);
            Assert.Equal(1f, other.attack.procCoefficient, 4);

            // After a reset to 0.2, the next fixed update puts 0.5 back.
            rain.attack.procCoefficient = 0.2f;
            rain.MyFixedUpdate();
            Assert.Equal(0.5f, rain.attack.procCoefficient, 4);

            // Hits whose inflictor is the rain projectile are raised to 0.5 when processed, while
            // other inflictors keep 0.2.
            GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            DamageInfo hit = new DamageInfo { inflictor = rain.gameObject, procCoefficient = 0.2f };
            DamageInfo otherHit = new DamageInfo { inflictor = other.gameObject, procCoefficient = 0.2f };
            events.ProcessHitEnemy(hit, new GameObject("LemurianBody"));
            events.ProcessHitEnemy(otherHit, new GameObject("LemurianBody"));
            Assert.Equal(0.5f, hit.procCoefficient, 4);
            Assert.Equal(0.2f, otherHit.procCoefficient, 4);
        }

        private static GameObject Ground(Vector3 position)
        {
            GameObject ground = new GameObject("Terrain");
            // The world layer lets the aim raycast stop on the ground.
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = position;
            ground.AddComponent<SphereCollider>().radius = 1f;
            return ground;
        }

        private static CharacterBody Enemy(Vector3 position)
        {
            CharacterBody enemy = Body("LemurianBody(Clone)", position);
            // On entityPrecise with a HurtBox, so the aim can pick the enemy out.
            enemy.gameObject.layer = LayerIndex.entityPrecise.intVal;
            enemy.gameObject.AddComponent<SphereCollider>().radius = 1f;
            enemy.gameObject.AddComponent<HurtBox>().healthComponent = enemy.healthComponent;
            return enemy;
        }

        private static GameObject Aim(Vector3 from)
        {
            CharacterBody huntress = Body("HuntressBody(Clone)", from);
            huntress.inputBank.aimOrigin = from;
            huntress.inputBank.aimDirection = Vector3.forward;
            GameObject indicator = new GameObject("ArrowRainIndicator");
            // One Update places the indicator where aim from this origin along +z lands.
            Enter(huntress, new ArrowRain { areaIndicatorInstance = indicator }).Update();
            return indicator;
        }

        [Fact]
        public void ArrowRainCanBeAimedOntoEnemies()
        {
            // A separate height keeps each aim test's colliders apart. Ground at z 30 lies behind
            // the enemy at z 20, so the indicator snaps to the enemy's core position.
            Vector3 at = new Vector3(0f, 71000f, 0f);
            Ground(at + new Vector3(0f, 0f, 30f));
            CharacterBody enemy = Enemy(at + new Vector3(0f, 0f, 20f));

            Assert.Equal(enemy.corePosition, Aim(at).transform.position);
        }

        [Fact]
        public void ArrowRainStaysOnNearerGround()
        {
            Vector3 at = new Vector3(0f, 72000f, 0f);
            // The ground sphere at z 10 with radius 1 is hit at z 9, before the enemy at 20, so
            // the indicator stays on that surface.
            Ground(at + new Vector3(0f, 0f, 10f));
            Enemy(at + new Vector3(0f, 0f, 20f));

            Assert.Equal(at + new Vector3(0f, 0f, 9f), Aim(at).transform.position);
        }

        // ---- HuntressBlinkTweaks ----

        [Fact]
        public void BlinkGoesTwoThirdsAsFar()
        {
            BlinkState blink = Enter(Body("HuntressBody(Clone)", new Vector3(61600f, 0f, 0f)), new BlinkState { speedCoefficient = 10f });

            // A speed of 10 becomes 10 × 0.67 = 6.7, shortening the blink.
            Assert.Equal(6.7f, blink.speedCoefficient, 4);
        }

        [Fact]
        public void BlinkOffKeepsTheDistance()
        {
            ConfigEntry<bool> enabled = Config.Bind("Blink.闪现", "Enabled", true);
            enabled.Value = false;
            try
            {
                BlinkState blink = Enter(Body("HuntressBody(Clone)", new Vector3(61700f, 0f, 0f)), new BlinkState { speedCoefficient = 10f });
                // With the tweak off the speed stays the given 10.
                Assert.Equal(10f, blink.speedCoefficient);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void BlinkCooldownIsFourSeconds()
        {
            // One Tick lowers the Blink def's recharge from 7 s to 4 s.
            Tick();

            Assert.Equal(4f, _blink.baseRechargeInterval);
        }
    }
}
