/*
 * Checks the Acrid tweaks by calling the game methods they hook and then reading the result:
 * Blight timers, skill def fields, leap coefficients, cooldowns and health. Body, Def and
 * BlightTimers build the small fixtures each test needs. The config toggles are set only for the
 * length of one call, through With and Entry. A def must be registered before SkillCatalog.Init,
 * because Init is where the module rewrites it. Every test runs in the plugin collection and
 * shares its fixture, which is also where the load log is read from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Croco;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    // Acrid (SelsaNex): each tweak through the stand-in game method it patches.
    [Collection(PluginCollection.Name)]
    public class SelsaNexTests
    {
        private readonly PluginFixture _fixture;

        public SelsaNexTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Only the components that the hooked code looks up are added. The HurtBox is tied to the
        /// body's own HealthComponent, the CharacterMotor carries velocity and the SkillLocator
        /// holds skill slots. The team comes from the caller.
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
            go.AddComponent<SkillLocator>();
            return body;
        }

        /// <summary>
        /// Registering the def lets a later SkillCatalog.Init apply the module's changes to it. The
        /// 10 s default makes it plain when the interval is replaced.
        /// </summary>
        private static SkillDef Def(string token, Type state, float interval = 10f)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = token;
            def.activationState = new SerializableEntityStateType(state);
            def.baseRechargeInterval = interval;
            SkillCatalog.Register(def);
            return def;
        }

        /// <summary>
        /// Inflicts one Blight per duration with no attacker or inflictor, then returns the timer
        /// of every Blight stack in list order.
        /// </summary>
        private static float[] BlightTimers(CharacterBody victim, params float[] durations)
        {
            foreach (float d in durations) DotController.InflictDot(victim.gameObject, null, null, DotController.DotIndex.Blight, d, 1f);
            return DotController.FindDotController(victim.gameObject).dotStackList.Where(s => s.dotIndex == DotController.DotIndex.Blight).Select(s => s.timer).ToArray();
        }

        [Fact]
        public void BlightApplicationRefreshesEveryBlightStack()
        {
            // With refresh on, every stack ends at 5 s after the 2 s and 3 s stacks are added.
            // With _resetTimerOnAdd off, each stack keeps its own timer, giving 5 and 2.
            Assert.Equal(new[] { 5f, 5f, 5f }, BlightTimers(Body("BeetleBody", Vector3.zero, TeamIndex.Monster), 5f, 2f, 3f));
            With(Entry<bool>(AccessTools.TypeByName("SelsaNex.BlightRefresh"), "_resetTimerOnAdd"), false,
                () => Assert.Equal(new[] { 5f, 2f }, BlightTimers(Body("BeetleBody", Vector3.zero, TeamIndex.Monster), 5f, 2f)));
        }

        [Fact]
        public void BlightDotDefResetsTimerOnAddButTheTickTimerIsPutBack()
        {
            CharacterBody victim = Body("BeetleBody", Vector3.zero, TeamIndex.Monster);
            BlightTimers(victim, 1f);
            DotController controller = DotController.FindDotController(victim.gameObject);
            // dotTimers holds the per-DotIndex tick timer, and dotDefs is read as a static array.
            float[] timers = (float[])AccessTools.Field(typeof(DotController), "dotTimers").GetValue(controller);
            Array defs = (Array)AccessTools.Field(typeof(DotController), "dotDefs").GetValue(null);
            Assert.True(((DotController.DotDef)defs.GetValue((int)DotController.DotIndex.Blight)).resetTimerOnAdd);
            // The def still asks for a reset on add, yet the near-due tick time of 0.05 survives a
            // new stack. A fresh Blight therefore never pushes back the next tick.
            timers[(int)DotController.DotIndex.Blight] = 0.05f;
            BlightTimers(victim, 1f);
            Assert.Equal(0.05f, timers[(int)DotController.DotIndex.Blight]);
        }

        // The catalog is the game's one list: the bite def is registered once for every test.
        private static readonly SkillDef BiteDef = Def("CROCO_SECONDARY_ALT_NAME", typeof(Bite), 1f);

        [Fact]
        public void RavenousBiteDealsTwoHundredPercentAndHasNoCooldown()
        {
            SkillDef def = BiteDef;
            // Init turns the registered 1 s interval into 0 and the stock consumed into 0.
            SkillCatalog.Init();
            Assert.Equal(0f, def.baseRechargeInterval);
            Assert.Equal(0, def.stockToConsume);

            CharacterBody croco = Body("CrocoBody", Vector3.zero, TeamIndex.Player);
            // The bite starts at 3.1 so the test can see that entering it sets 2.0.
            Bite bite = new Bite { damageCoefficient = 3.1f };
            croco.gameObject.AddComponent<EntityStateMachine>().SetNextState(bite);
            Assert.Equal(2f, bite.damageCoefficient);
        }

        [Fact]
        public void RavenousBiteWaitsItsIntervalBetweenBites()
        {
            SkillDef def = BiteDef;
            SkillCatalog.Init();
            CharacterBody croco = Body("CrocoBody", Vector3.zero, TeamIndex.Player);
            croco.attackSpeed = 1.5f;
            GenericSkill skill = croco.gameObject.AddComponent<GenericSkill>();
            skill.AssignSkill(def);
            Bite bite = Enter(croco, new Bite());
            Assert.True(skill.CanExecute());
            // Leaving the bite starts the wait, and it shrinks with attack speed: 0.3 / 1.5 = 0.2
            // s. So 0.21 s is just past it.
            bite.OnExit();
            Assert.False(skill.CanExecute());
            Time.time += 0.21f; // 0.3 s / attack speed 1.5
            Assert.True(skill.CanExecute());
        }

        [Fact]
        public void FrenziedLeapSkillDefHasSixSecondsTwoStocksAndHeavy()
        {
            // Def's 10 s default is replaced by 6 s, and the def gains two stocks and the Heavy
            // keyword.
            SkillDef def = Def("CROCO_UTILITY_ALT1_NAME", typeof(ChainableLeap));
            SkillCatalog.Init();
            Assert.Equal(6f, def.baseRechargeInterval);
            Assert.Equal(2, def.baseMaxStock);
            Assert.Contains("KEYWORD_HEAVY", def.keywordTokens);
        }

        [Fact]
        public void FrenziedLeapBlastScalesWithSpeedAndLandingHurtsAcrid()
        {
            CharacterBody croco = Body("CrocoBody", Vector3.zero, TeamIndex.Player);
            croco.GetComponent<CharacterMotor>().velocity = new Vector3(10f, 0f, 0f);
            ChainableLeap leap = Enter(croco, new ChainableLeap());
            // On entry the coefficient is the base 3.2, whatever the speed.
            Assert.Equal(3.2f, leap.blastDamageCoefficient, 3);
            // A second Acrid leaping at the same time while standing still gets no share of that speed.
            ChainableLeap still = Enter(Body("CrocoBody", Vector3.zero, TeamIndex.Player), new ChainableLeap());
            // Each leap samples its own body's speed. The still leap detonates at 3.2, so speed is
            // kept per leap and not shared between them.
            leap.FixedUpdate();
            still.FixedUpdate();
            still.DetonateAuthority();
            Assert.Equal(3.2f, still.blastDamageCoefficient, 3);
            leap.DetonateAuthority();
            // Speed 10 adds 0.3 per unit: 3.2 + 3.0 = 6.2. The landing also takes 10 off the
            // leaper's 100 health.
            Assert.Equal(3.2f + 0.3f * 10f, leap.blastDamageCoefficient, 3);
            Assert.Equal(90f, croco.healthComponent.health, 3);

            // Another leap (not the chainable one) keeps its own coefficient and takes no self-damage.
            CharacterBody other = Body("CrocoBody", Vector3.zero, TeamIndex.Player);
            BaseLeap plain = Enter(other, new BaseLeap { blastDamageCoefficient = 2f });
            plain.DetonateAuthority();
            Assert.Equal(2f, plain.blastDamageCoefficient, 3);
            Assert.Equal(100f, other.healthComponent.health);
        }

        [Fact]
        public void FrenziedLeapSelfDamageCanBeTurnedOff()
        {
            CharacterBody croco = Body("CrocoBody", Vector3.zero, TeamIndex.Player);
            ChainableLeap leap = Enter(croco, new ChainableLeap());
            // The toggle is off only during this detonation.
            With(Entry<bool>(AccessTools.TypeByName("SelsaNex.FrenziedLeapDamage"), "_missSelfDamage"), false, () => leap.DetonateAuthority());
            Assert.Equal(100f, croco.healthComponent.health);
        }

        [Fact]
        public void FrenziedLeapHitsRefundNoCooldown()
        {
            // Placed at x = 100, away from the other bodies built at the origin. The enemy sits 1
            // unit off, inside the 5-unit blast.
            CharacterBody croco = Body("CrocoBody", new Vector3(100f, 0f, 0f), TeamIndex.Player);
            // Base damage and a stats pass make the blast actually hurt the enemy.
            croco.baseDamage = 10f;
            croco.RecalculateStats();
            GenericSkill utility = croco.gameObject.AddComponent<GenericSkill>();
            utility.AssignSkill(Def("CROCO_UTILITY_ALT1_NAME_TEST", typeof(ChainableLeap), 6f));
            // With stock 0 and the skill set as the utility slot, any refund from a hit would show
            // up as stock or recharge progress.
            utility.stock = 0;
            croco.skillLocator.utility = utility;
            CharacterBody enemy = Body("BeetleBody", new Vector3(101f, 0f, 0f), TeamIndex.Monster);
            BaseLeap.blastRadius = 5f;
            try
            {
                Enter(croco, new ChainableLeap()).DoImpactAuthority();
            }
            finally
            {
                // blastRadius is static, so it is put back even when the impact throws.
                BaseLeap.blastRadius = 0f;
            }
            Assert.True(enemy.healthComponent.health < 100f);
            Assert.Equal(0f, utility.rechargeStopwatch);
            Assert.Equal(0, utility.stock);
        }

        [Fact]
        public void ModuleLoadsWithoutWarnings()
        {
            // The load line must appear at Info level. No Warning or Error startup line may
            // mention any of the module's three feature names.
            Assert.Contains(_fixture.LogLines(BepInEx.Logging.LogLevel.Info), l => l.StartsWith("SelsaNex v1.0.7 已加载"));
            string[] own = { "枯萎", "贪婪撕咬", "狂躁跳跃" };
            Assert.DoesNotContain(_fixture.StartLines(BepInEx.Logging.LogLevel.Warning).Concat(_fixture.StartLines(BepInEx.Logging.LogLevel.Error)), l => own.Any(l.Contains));
        }
    }
}
