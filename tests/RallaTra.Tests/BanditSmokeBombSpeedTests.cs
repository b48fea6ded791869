/*
 * Exercises the Bandit tweaks of the plugin through the plugin's own patched game calls, using one
 * PluginFixture shared by the whole test collection. Small helpers build bodies, state machines,
 * skills and event managers on fresh GameObjects, and each test then drives the game code and
 * asserts on damage, buffs, stocks, dots or motion. Tests share static state: Time.time,
 * NetworkServer.active, Camera.main, StealthMode.blastAttackDamageCoefficient and the config
 * entries passed to TestKit's With. Each test places its bodies at its own distant x coordinate,
 * thousands of metres from the others. Time-based rules are driven by setting Time.time before
 * each step and calling Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BanditSmokeBombSpeed;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Bandit2;
using EntityStates.Bandit2.Weapon;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// The xUnit collection attribute gives these tests the same fixture instance, and tests in one
    /// collection do not run in parallel. That matters here because they write shared static
    /// values.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class BanditSmokeBombSpeedTests
    {
        /// <summary>
        /// Extended damage-type bit that the tests mask for on Serrated Dagger attacks. They also
        /// put it on hand-made hits so those count as blade hits.
        /// </summary>
        private const DamageTypeExtended BladeMarker = (DamageTypeExtended)0x100000u;
        /// <summary>
        /// Damage-type bit expected on chained Lights Out hits, checked together with
        /// ResetCooldownsOnKill.
        /// </summary>
        private const DamageType ChainMarker = (DamageType)524288u;

        /// <summary>
        /// Holds the loaded plugin modules keyed by full type name; Tick looks up the Bandit module
        /// through it.
        /// </summary>
        private readonly PluginFixture _fixture;

        /// <summary>
        /// xUnit supplies the collection's fixture here.
        /// </summary>
        public BanditSmokeBombSpeedTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        // ---------- helpers ----------

        private void Tick() => ((BanditModule)_fixture.Modules["BanditSmokeBombSpeed.BanditModule"]).Tick();

        /// <summary>
        /// Wires a HurtBox to the HealthComponent on the same object, so attacks that find the hurt
        /// box reach its health. Bodies default to the Monster team, so tests pass TeamIndex.Player
        /// for the Bandit side.
        /// </summary>
        private static CharacterBody Body(string name, Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            HealthComponent health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HurtBox>().healthComponent = health;
            return body;
        }

        /// <summary>
        /// Each call adds another EntityStateMachine to the object; ThrowShiv therefore leaves one
        /// more machine behind each time it runs.
        /// </summary>
        private static EntityStateMachine Machine(CharacterBody body) => body.gameObject.AddComponent<EntityStateMachine>();

        /// <summary>
        /// With no state type the skill def gets an activation state built from null. Each call
        /// adds another GenericSkill component, so a body can carry several.
        /// </summary>
        private static GenericSkill Skill(CharacterBody body, string token, Type state = null)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = token;
            def.activationState = new SerializableEntityStateType(state);
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            skill.AssignSkill(def);
            return skill;
        }

        /// <summary>
        /// Every call creates a new manager object; tests that call it twice hit through two
        /// separate managers.
        /// </summary>
        private static GlobalEventManager Events() => new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        /// <summary>
        /// Returns an empty list when the victim has no DotController, so Assert.Empty works on
        /// bodies that were never bled.
        /// </summary>
        private static List<DotController.DotStack> Dots(CharacterBody body)
        {
            DotController dots = DotController.FindDotController(body.gameObject);
            return dots != null ? dots.dotStackList : new List<DotController.DotStack>();
        }

        /// <summary>
        /// Reads the tweak type's private static _log field by reflection and records every message
        /// text. The handler is never removed, so the list also collects later messages from that
        /// log.
        /// </summary>
        private static List<string> CaptureLog(Type tweak)
        {
            List<string> lines = new List<string>();
            ManualLogSource log = (ManualLogSource)AccessTools.Field(tweak, "_log").GetValue(null);
            log.LogEvent += (_, e) => lines.Add(e.Data.ToString());
            return lines;
        }

        // ---------- BanditModule: Smoke Bomb ----------

        [Fact]
        public void SmokeBombSpeedStartsAt150PercentAndDecaysFlatThroughTick()
        {
            // The Bandit starts cloaked at time 100, and RecalculateStats sets the starting speed.
            // The expected value is 7 × (1 + 1.5 − 0.4) = 14.7: the +150% bonus minus the 40% that
            // offsets the cloak's own speed.
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-20000f, 0f, 0f));
            bandit.AddBuff(RoR2Content.Buffs.CloakSpeed);
            Time.time = 100f;
            bandit.RecalculateStats();
            Assert.Equal(7f * (1f + 1.5f - 0.4f), bandit.moveSpeed, 3);

            Time.time = 100.95f;   // tier 3: +150% - 3 × 15
            // Tick alone recalculates the speed, with no direct RecalculateStats call. The result
            // is 7 × (1 + 1.05 − 0.4) = 11.55.
            Tick();
            Assert.Equal(7f * (1f + 1.05f - 0.4f), bandit.moveSpeed, 3);

            Time.time = 103f;      // Duration over: the cloak's own +40% is cancelled too
            // After the duration only the −0.4 offset remains, giving 7 × 0.6 = 4.2.
            Tick();
            Assert.Equal(7f * (1f - 0.4f), bandit.moveSpeed, 3);
        }

        [Fact]
        public void SmokeBombSpeedRelativeModeAndOnlyBandit()
        {
            // In Relative mode each tier multiplies the bonus by 0.85. At tier 2 this gives 1.5 ×
            // 0.7225 = 1.08375, so the speed is 7 × (1 + 1.08375 − 0.4) ≈ 11.79.
            With(BanditModule.DecayMode, "Relative", () =>
            {
                CharacterBody bandit = Body("Bandit2Body", new Vector3(-21000f, 0f, 0f));
                bandit.AddBuff(RoR2Content.Buffs.CloakSpeed);
                Time.time = 200f;
                bandit.RecalculateStats();
                Time.time = 200.65f;   // tier 2: 1.5 × 0.85²
                bandit.RecalculateStats();
                Assert.Equal(7f * (1f + 1.5f * 0.85f * 0.85f - 0.4f), bandit.moveSpeed, 3);
            });

            CharacterBody commando = Body("CommandoBody", new Vector3(-22000f, 0f, 0f));
            commando.AddBuff(RoR2Content.Buffs.CloakSpeed);
            Time.time = 300f;
            commando.RecalculateStats();
            // With the default setting a cloaked non-Bandit body keeps exactly its base speed of
            // 7.
            Assert.Equal(7f, commando.moveSpeed, 3);
            // Once the rule is off, Commando gets 7 × 2.1 = 14.7, the same total as the Bandit's
            // starting value: +110% equals 1.5 − 0.4.
            With(BanditModule.OnlyAffectBandit, false, () =>
            {
                commando.RecalculateStats();
                Assert.Equal(7f * (1f + 1.1f), commando.moveSpeed, 3);
            });
        }

        [Fact]
        public void TickWritesSmokeBombDamageCoefficient()
        {
            // The static coefficient is preset to 2 so that reading 0 afterwards proves Tick wrote
            // the default config value. The field keeps its value across tests.
            StealthMode.blastAttackDamageCoefficient = 2f;
            Tick();
            Assert.Equal(0f, StealthMode.blastAttackDamageCoefficient);
            With(BanditModule.SmokeBombDamageCoefficient, 1.2f, () =>
            {
                Tick();
                Assert.Equal(1.2f, StealthMode.blastAttackDamageCoefficient);
            });
        }

        [Fact]
        public void StealthAddsAndRemovesSmallArmorBoost()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-23000f, 0f, 0f));
            EntityStateMachine machine = Machine(bandit);
            // Entering StealthMode adds SmallArmorBoost, and switching to any other state takes it
            // off again.
            machine.SetNextState(new StealthMode());
            Assert.True(bandit.HasBuff(RoR2Content.Buffs.SmallArmorBoost));
            machine.SetNextState(new EntityState());
            Assert.False(bandit.HasBuff(RoR2Content.Buffs.SmallArmorBoost));
        }

        [Fact]
        public void StealthArmorOnlyOnServer()
        {
            CharacterBody client = Body("Bandit2Body", new Vector3(-25000f, 0f, 0f));
            client.AddBuff(RoR2Content.Buffs.CloakSpeed);
            // NetworkServer.active is static, so the finally block restores it to true even if
            // SetNextState throws. Later tests expect server behaviour.
            NetworkServer.active = false;
            try
            {
                Machine(client).SetNextState(new StealthMode());
            }
            finally
            {
                NetworkServer.active = true;
            }
            // On a client, entering stealth grants no armor buff.
            Assert.False(client.HasBuff(RoR2Content.Buffs.SmallArmorBoost));
        }

        // ---------- DesperadoTweak ----------

        [Fact]
        public void DesperadoBulletIs800PercentAndBossHitGivesAStack()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-26000f, 0f, 0f), TeamIndex.Player);
            // No skull stacks and no bodyIndex yet, so only the base scaling applies: damage 60
            // becomes 80, a factor of 4/3.
            BulletAttack bullet = new BulletAttack { owner = bandit.gameObject, damage = 60f };
            new FireSidearmSkullRevolver().ModifyBullet(bullet);
            Assert.Equal(80f, bullet.damage, 3);

            // Boss hits only grant a stack once the attacker carries the Bandit body index.
            bandit.bodyIndex = BanditIndex();
            CharacterBody boss = Body("BrotherBody", new Vector3(-26000f, 0f, 50f));
            boss.isBoss = true;
            // Two qualifying hits on a live boss each add one BanditSkull stack, giving 2.
            Events().ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill }, boss.gameObject);
            Events().ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill }, boss.gameObject);
            Assert.Equal(2, bandit.GetBuffCount(RoR2Content.Buffs.BanditSkull));

            // With 2 stacks the vanilla +10% a stack is swapped for +5% a stack.
            BulletAttack stacked = new BulletAttack { owner = bandit.gameObject, damage = 60f };
            new FireSidearmSkullRevolver().ModifyBullet(stacked);
            // With 2 stacks the expected damage is 80 × 1.1 / 1.2 ≈ 73.33. The vanilla factor 1 +
            // 2 × 0.1 is divided out and 1 + 2 × 0.05 is used instead.
            Assert.Equal(80f * 1.1f / 1.2f, stacked.damage, 3);
        }

        [Fact]
        public void DesperadoStackOnlyForBanditSkullShotsOnLiveBosses()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-27000f, 0f, 0f), TeamIndex.Player);
            bandit.bodyIndex = BanditIndex();
            CharacterBody boss = Body("BrotherBody", new Vector3(-27000f, 0f, 50f));
            boss.isBoss = true;
            CharacterBody grunt = Body("LemurianBody", new Vector3(-27000f, 0f, 60f));
            GlobalEventManager events = Events();

            // Hits that grant no stack: the target is not a boss, the damage lacks
            // GiveSkullOnKill, or the hit is a Bleed DoT tick.
            events.ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill }, grunt.gameObject);
            events.ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject }, boss.gameObject);
            events.ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill, dotIndex = DotController.DotIndex.Bleed }, boss.gameObject);
            // With BossHitGrantsStack off, even a qualifying boss hit adds nothing.
            With(DesperadoTweak.BossHitGrantsStack, false, () =>
                events.ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill }, boss.gameObject));
            // A boss at zero health no longer counts as live, so this hit adds nothing either; the
            // total stays 0.
            boss.healthComponent.health = 0f;
            events.ProcessHitEnemy(new DamageInfo { attacker = bandit.gameObject, damageType = DamageType.GiveSkullOnKill }, boss.gameObject);

            Assert.Equal(0, bandit.GetBuffCount(RoR2Content.Buffs.BanditSkull));
        }

        /// <summary>
        /// Reuses the index if Bandit2Body is already registered, so repeated calls across tests do
        /// not register a second body.
        /// </summary>
        private static BodyIndex BanditIndex()
        {
            BodyIndex index = BodyCatalog.FindBodyIndex("Bandit2Body");
            return index != BodyIndex.None ? index : BodyCatalog.Register(new GameObject("Bandit2Body"));
        }

        // ---------- LightsOutCrit ----------

        [Fact]
        public void LightsOutShotIs800Percent()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-28000f, 0f, 0f), TeamIndex.Player);
            // The coefficient is scaled when the state is entered through the machine: 6 becomes
            // 8.
            FireSidearmResetRevolver shot = new FireSidearmResetRevolver { damageCoefficient = 6f };
            Machine(bandit).SetNextState(shot);
            Assert.Equal(8f, shot.damageCoefficient, 3);
        }

        [Fact]
        public void LightsOutScalingOnlyForLightsOutAndWhenEnabled()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-29000f, 0f, 0f), TeamIndex.Player);
            // Desperado's own shot state keeps 6; the scaling only touches the Lights Out state.
            FireSidearmSkullRevolver desperado = new FireSidearmSkullRevolver { damageCoefficient = 6f };
            Machine(bandit).SetNextState(desperado);
            Assert.Equal(6f, desperado.damageCoefficient);

            FireSidearmResetRevolver shot = new FireSidearmResetRevolver { damageCoefficient = 6f };
            // With Enabled off, the Lights Out state keeps its vanilla 6.
            With(LightsOutCrit.Enabled, false, () => Machine(bandit).SetNextState(shot));
            Assert.Equal(6f, shot.damageCoefficient);
        }

        [Fact]
        public void LightsOutBackstabMultiplierAppliesFromBehindOnly()
        {
            // The victim faces +z, so the body at z −5 is behind it and the one at z +5 is in
            // front.
            CharacterBody victim = Body("LemurianBody", new Vector3(-30000f, 0f, 0f));   // faces +z
            CharacterBody behind = Body("Bandit2Body", new Vector3(-30000f, 0f, -5f), TeamIndex.Player);
            CharacterBody front = Body("Bandit2Body", new Vector3(-30000f, 0f, 5f), TeamIndex.Player);
            DamageInfo Hit(CharacterBody attacker, DamageType type) => new DamageInfo { damage = 10f, attacker = attacker.gameObject, position = victim.corePosition, damageType = type };

            // With the default setting a Lights Out hit from behind keeps its 10 damage.
            DamageInfo vanilla = Hit(behind, DamageType.ResetCooldownsOnKill);
            victim.healthComponent.TakeDamage(vanilla);
            Assert.Equal(10f, vanilla.damage);

            // With multiplier 2, only the Lights Out hit from behind doubles to 20. The frontal
            // hit and the Generic hit stay at 10.
            With(LightsOutCrit.BackstabMultiplier, 2f, () =>
            {
                DamageInfo backstab = Hit(behind, DamageType.ResetCooldownsOnKill);
                DamageInfo frontal = Hit(front, DamageType.ResetCooldownsOnKill);
                DamageInfo otherSkill = Hit(behind, DamageType.Generic);
                victim.healthComponent.TakeDamage(backstab);
                victim.healthComponent.TakeDamage(frontal);
                victim.healthComponent.TakeDamage(otherSkill);
                Assert.Equal(20f, backstab.damage);
                Assert.Equal(10f, frontal.damage);
                Assert.Equal(10f, otherSkill.damage);
            });
        }

        // ---------- LightsOutNoSelfReset ----------

        [Fact]
        public void KillResetLeavesLightsOutCooldown()
        {
            // Both skills come from Skill and are told apart only by their name tokens. Each has
            // one stock deducted before the reset.
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-31000f, 0f, 0f), TeamIndex.Player);
            SkillLocator locator = bandit.gameObject.AddComponent<SkillLocator>();
            locator.primary = Skill(bandit, "BANDIT2_PRIMARY_NAME");
            locator.special = Skill(bandit, "BANDIT2_SPECIAL_NAME");
            locator.primary.DeductStock(1);
            locator.special.DeductStock(1);

            // The kill reset refills the primary but leaves the special's stock at 0.
            locator.ResetSkills();

            Assert.Equal(1, locator.primary.stock);
            Assert.Equal(0, locator.special.stock);
        }

        [Fact]
        public void LightsOutResetsOutsideKillResetOrWhenTurnedOff()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-32000f, 0f, 0f), TeamIndex.Player);
            SkillLocator locator = bandit.gameObject.AddComponent<SkillLocator>();
            locator.special = Skill(bandit, "BANDIT2_SPECIAL_NAME");
            locator.special.DeductStock(1);
            // A direct Reset on the special still refills it; only ResetSkills holds it back.
            locator.special.Reset();
            Assert.Equal(1, locator.special.stock);

            // A skill with another token but the Lights Out activation state is also held at 0 by
            // ResetSkills. So the match is made by state as well as by token.
            GenericSkill byState = Skill(bandit, "OTHER_SPECIAL_NAME", typeof(FireSidearmResetRevolver));
            byState.DeductStock(1);
            locator.ResetSkills();
            Assert.Equal(0, byState.stock);

            locator.special.DeductStock(1);
            // Entry reads the tweak's private _enabled config entry. With it off, ResetSkills
            // refills the special to 1.
            With(Entry<bool>(typeof(LightsOutNoSelfReset), "_enabled"), false, () => locator.ResetSkills());
            Assert.Equal(1, locator.special.stock);
        }

        // ---------- BanditKillCredit ----------

        [Fact]
        public void DeathSoonAfterLightsOutHitCountsAsItsKill()
        {
            // Capture starts before the shot so the attribution message is recorded.
            List<string> log = CaptureLog(typeof(BanditKillCredit));
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-33000f, 0f, 0f), TeamIndex.Player);
            CharacterBody enemy = Body("LemurianBody", new Vector3(-33000f, 0f, 10f));
            Time.time = 500f;
            // A Lights Out shot (ResetCooldownsOnKill) fired along +z at the enemy 10 m ahead, at
            // time 500.
            new BulletAttack { owner = bandit.gameObject, origin = bandit.corePosition, aimVector = Vector3.forward, damage = 1f, damageType = DamageType.ResetCooldownsOnKill }.Fire();

            // Attacker-less damage 0.05 s later is credited to the Bandit, and the
            // ResetCooldownsOnKill flag is added to it.
            Time.time = 500.05f;
            DamageInfo bleed = new DamageInfo { damage = 1f };
            enemy.healthComponent.TakeDamage(bleed);
            Assert.Same(bandit.gameObject, bleed.attacker);
            Assert.NotEqual((DamageType)0, bleed.damageType.damageType & DamageType.ResetCooldownsOnKill);

            // The death report on the credited damage writes a log line with the expected prefix
            // and keyword.
            Events().OnCharacterDeath(new DamageReport { damageInfo = bleed, victim = enemy.healthComponent, victimBody = enemy });
            Assert.Contains(log, l => l.StartsWith("击杀归属：") && l.Contains("熄灯"));

            // A non-host player's shot is fired on that player's machine: only its damage reaches the server.
            CharacterBody other = Body("LemurianBody", new Vector3(-33000f, 0f, -10f));
            // Damage that already carries the flag and the Bandit as attacker is recorded like a
            // fired shot. The following attacker-less hit on the same body is then credited to the
            // Bandit.
            other.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = bandit.gameObject, damageType = DamageType.ResetCooldownsOnKill });
            DamageInfo otherBleed = new DamageInfo { damage = 1f };
            other.healthComponent.TakeDamage(otherBleed);
            Assert.Same(bandit.gameObject, otherBleed.attacker);
        }

        [Fact]
        public void KillCreditOnlyWithinWindowForTheShootersOwnOrOwnerlessDamage()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-34000f, 0f, 0f), TeamIndex.Player);
            CharacterBody ally = Body("CommandoBody", new Vector3(-33990f, 0f, 0f), TeamIndex.Player);
            CharacterBody enemy = Body("LemurianBody", new Vector3(-34000f, 0f, 10f));
            CharacterBody plain = Body("LemurianBody", new Vector3(-34000f, 0f, -30f));
            Time.time = 600f;
            // One shot with GiveSkullOnKill goes toward the enemy at +z, and one unmarked shot
            // goes toward the plain body at −z.
            new BulletAttack { owner = bandit.gameObject, origin = bandit.corePosition, aimVector = Vector3.forward, damage = 1f, damageType = DamageType.GiveSkullOnKill }.Fire();
            new BulletAttack { owner = bandit.gameObject, origin = bandit.corePosition, aimVector = Vector3.back, damage = 1f }.Fire();

            // Damage that already has another attacker keeps it and gains no flags.
            DamageInfo byAlly = new DamageInfo { damage = 1f, attacker = ally.gameObject };
            enemy.healthComponent.TakeDamage(byAlly);
            Assert.Same(ally.gameObject, byAlly.attacker);
            Assert.Equal((DamageType)0, byAlly.damageType.damageType);

            // A body hit only by an unmarked shot gets no attacker on later attacker-less damage.
            DamageInfo unmarked = new DamageInfo { damage = 1f };
            plain.healthComponent.TakeDamage(unmarked);
            Assert.Null(unmarked.attacker);

            // 0.2 s after the shots, attacker-less damage on the first enemy stays unattributed
            // and unflagged.
            Time.time = 600.2f;
            DamageInfo late = new DamageInfo { damage = 1f };
            enemy.healthComponent.TakeDamage(late);
            Assert.Null(late.attacker);
            Assert.Equal((DamageType)0, late.damageType.damageType);
        }

        // ---------- BanditLightsOutRepeat ----------

        private static CharacterBody LightsOutBandit(Vector3 position)
        {
            // aimOrigin is set to the body's position, and the special uses the Prep Lights Out
            // state.
            CharacterBody bandit = Body("Bandit2Body", position, TeamIndex.Player);
            bandit.gameObject.AddComponent<InputBankTest>().aimOrigin = position;
            SkillLocator locator = bandit.gameObject.AddComponent<SkillLocator>();
            locator.special = Skill(bandit, "BANDIT2_SPECIAL_NAME", typeof(PrepSidearmResetRevolver));
            return bandit;
        }

        private static void FireLightsOut(CharacterBody bandit, Vector3 aim)
        {
            new BulletAttack { owner = bandit.gameObject, origin = bandit.corePosition, aimVector = aim, damage = 1f, damageType = DamageType.ResetCooldownsOnKill }.Fire();
        }

        [Fact]
        public void LightsOutHitChainsToOtherEnemiesOnTick()
        {
            // Camera.main is a static value; with no camera the on-screen test does not filter
            // targets.
            Camera.main = null;
            Vector3 at = new Vector3(40000f, 0f, 0f);
            CharacterBody bandit = LightsOutBandit(at);
            // The first enemy sits 10 m ahead on +z, near is 10 m to the side and far is 20 m on
            // the other side.
            CharacterBody first = Body("LemurianBody", at + new Vector3(0f, 0f, 10f));
            CharacterBody near = Body("LemurianBody", at + new Vector3(10f, 0f, 0f));
            CharacterBody far = Body("LemurianBody", at + new Vector3(-20f, 0f, 0f));

            Time.time = 700f;
            FireLightsOut(bandit, Vector3.forward);
            // The chain does not strike during the shot itself; nothing hits near until a Tick.
            Assert.Equal(100f, near.healthComponent.health);

            // 0.15 s later Tick hits the nearer enemy first and leaves far untouched. The chained
            // hit carries ChainMarker plus ResetCooldownsOnKill and the Bandit as attacker.
            Time.time = 700.15f;
            Tick();
            Assert.True(near.healthComponent.health < 100f);
            Assert.Equal(100f, far.healthComponent.health);
            DamageType chained = near.healthComponent.damageInfo.damageType.damageType;
            Assert.Equal(ChainMarker | DamageType.ResetCooldownsOnKill, chained & (ChainMarker | DamageType.ResetCooldownsOnKill));
            Assert.Same(bandit.gameObject, near.healthComponent.damageInfo.attacker);

            // Another 0.15 s and Tick reaches the farther enemy.
            Time.time = 700.3f;
            Tick();
            Assert.True(far.healthComponent.health < 100f);
            Time.time = 700.45f;
            Tick();   // chain ends
        }

        [Fact]
        public void LightsOutChainNeedsOnScreenTargetsAndRoom()
        {
            Vector3 at = new Vector3(41000f, 0f, 0f);
            CharacterBody bandit = LightsOutBandit(at);
            CharacterBody first = Body("LemurianBody", at + new Vector3(0f, 0f, 10f));
            CharacterBody behind = Body("LemurianBody", at + new Vector3(0f, 0f, -10f));
            // The camera sits at the Bandit's position, so the enemy at −z is off screen.
            Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = at;          // looks along +z: the enemy at -z is off screen
            Camera.main = camera;
            try
            {
                Time.time = 800f;
                // The first shot is taken with the camera in place, so the enemy behind is not
                // chained.
                FireLightsOut(bandit, Vector3.forward);
                Camera.main = null;
                // The second shot runs with _maxTargets set to 1, leaving no room for a chained
                // target.
                With(Entry<int>(typeof(BanditLightsOutRepeat), "_maxTargets"), 1, () => FireLightsOut(bandit, Vector3.forward));
                Time.time = 800.5f;
                Tick();
                // Neither shot chained to the enemy behind, so it keeps full health.
                Assert.Equal(100f, behind.healthComponent.health);

                FireLightsOut(bandit, Vector3.forward);   // no camera and room: the chain takes the enemy behind
                Time.time = 800.7f;
                Tick();
                Assert.True(behind.healthComponent.health < 100f);
                Time.time = 800.9f;
                Tick();   // chain ends
            }
            finally
            {
                // Clears the static camera even on failure so later tests see no camera.
                Camera.main = null;
            }
        }

        // ---------- BanditSecondaryTweak ----------

        [Fact]
        public void SerratedDaggerMarksItsAttackAndBleedsWithoutCrit()
        {
            // The blade's authority hook sets BladeMarker on the overlap attack's extended damage
            // type.
            OverlapAttack attack = new OverlapAttack();
            new SlashBlade().AuthorityModifyOverlapAttack(attack);
            Assert.Equal(BladeMarker, attack.damageType.damageTypeExtended & BladeMarker);

            CharacterBody bandit = Body("Bandit2Body", new Vector3(-35000f, 0f, 0f), TeamIndex.Player);
            CharacterBody victim = Body("LemurianBody", new Vector3(-35000f, 0f, 5f));
            // SuperBleedOnCrit is added but the hit is not a crit. It still yields exactly one
            // SuperBleed stack, lasting the full 15 s at proc coefficient 1.
            attack.damageType.damageType |= DamageType.SuperBleedOnCrit;
            Events().OnHitEnemy(new DamageInfo { attacker = bandit.gameObject, procCoefficient = 1f, damageType = attack.damageType }, victim.gameObject);

            DotController.DotStack bleed = Assert.Single(Dots(victim));
            Assert.Equal(DotController.DotIndex.SuperBleed, bleed.dotIndex);
            Assert.Equal(15f, bleed.timer);
        }

        /// <summary>
        /// Each throw enters a fresh machine and fires the shiv directly.
        /// </summary>
        private static void ThrowShiv(CharacterBody bandit)
        {
            Bandit2FireShiv shiv = new Bandit2FireShiv();
            Machine(bandit).SetNextState(shiv);
            shiv.FireShiv();
        }

        [Fact]
        public void SerratedShivBleedsOnlyWhenThrownFromStealth()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-36000f, 0f, 0f), TeamIndex.Player);
            CharacterBody open = Body("LemurianBody", new Vector3(-36000f, 0f, 5f));
            CharacterBody hidden = Body("LemurianBody", new Vector3(-36000f, 0f, 10f));
            CharacterBody hiddenCrit = Body("LemurianBody", new Vector3(-36000f, 0f, 15f));
            GlobalEventManager events = Events();
            // Every hit uses proc 0.5 and carries SuperBleedOnCrit.
            DamageInfo Hit(bool crit) => new DamageInfo { attacker = bandit.gameObject, crit = crit, procCoefficient = 0.5f, damageType = DamageType.SuperBleedOnCrit };
            Time.time = 900f;

            // Thrown while visible, even a crit leaves no bleed.
            ThrowShiv(bandit);
            events.OnHitEnemy(Hit(true), open.gameObject);      // vanilla crit bleed stripped
            Assert.Empty(Dots(open));

            // Thrown under Cloak, both the normal hit and the crit get one bleed of 15 × 0.5 = 7.5
            // s.
            bandit.AddBuff(RoR2Content.Buffs.Cloak);
            ThrowShiv(bandit);
            events.OnHitEnemy(Hit(false), hidden.gameObject);
            events.OnHitEnemy(Hit(true), hiddenCrit.gameObject);
            Assert.Equal(7.5f, Assert.Single(Dots(hidden)).timer);       // 15 s × proc 0.5
            Assert.Equal(7.5f, Assert.Single(Dots(hiddenCrit)).timer);   // vanilla crit bleed kept

            // 4 s after the stealth throw, a hit no longer bleeds.
            Time.time = 904f;                                     // past StealthShotWindow
            CharacterBody late = Body("LemurianBody", new Vector3(-36000f, 0f, 20f));
            events.OnHitEnemy(Hit(false), late.gameObject);
            Assert.Empty(Dots(late));
        }

        [Fact]
        public void BleedRulesNeedBanditAttackerAndFollowConfig()
        {
            // Each blade hit carries BladeMarker and proc 0.5; only the attacker and the config
            // settings change between cases.
            CharacterBody huntress = Body("HuntressBody", new Vector3(-37000f, 0f, 0f), TeamIndex.Player);
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-37000f, 0f, 10f), TeamIndex.Player);
            GlobalEventManager events = Events();
            DamageInfo Blade(CharacterBody attacker) => new DamageInfo
            {
                attacker = attacker.gameObject,
                procCoefficient = 0.5f,
                damageType = new DamageTypeCombo { damageType = DamageType.SuperBleedOnCrit, damageTypeExtended = BladeMarker },
            };

            CharacterBody a = Body("LemurianBody", new Vector3(-37000f, 0f, 20f));
            // A non-Bandit attacker gets no bleed even with the marker.
            events.OnHitEnemy(Blade(huntress), a.gameObject);
            Assert.Empty(Dots(a));

            CharacterBody b = Body("LemurianBody", new Vector3(-37000f, 0f, 30f));
            // With proc scaling off, the bleed lasts the full 15 s instead of 7.5.
            With(BanditSecondaryTweak.ScaleByProcCoefficient, false, () => events.OnHitEnemy(Blade(bandit), b.gameObject));
            Assert.Equal(15f, Assert.Single(Dots(b)).timer);

            CharacterBody c = Body("LemurianBody", new Vector3(-37000f, 0f, 40f));
            // With BladeAlwaysHemorrhage off, a non-crit blade hit bleeds nothing.
            With(BanditSecondaryTweak.BladeAlwaysHemorrhage, false, () => events.OnHitEnemy(Blade(bandit), c.gameObject));
            Assert.Empty(Dots(c));
        }

        [Fact]
        public void ThrowingTheShivKeepsStealth()
        {
            CharacterBody bandit = Body("Bandit2Body", new Vector3(-38000f, 0f, 0f), TeamIndex.Player);
            EntityStateMachine machine = Machine(bandit);
            StealthMode stealth = new StealthMode();
            machine.SetNextState(stealth);
            GenericSkill shiv = Skill(bandit, "BANDIT2_SECONDARY_ALT_NAME", typeof(Bandit2FireShiv));
            GenericSkill shotgun = Skill(bandit, "BANDIT2_PRIMARY_NAME", typeof(FireShotgun2));

            // Activating the shiv leaves the machine in the same StealthMode instance.
            stealth.OnSkillActivatedAuthority(shiv);
            Assert.Same(stealth, machine.state);

            // Activating another skill leaves stealth, and the body then has no Cloak buff.
            stealth.OnSkillActivatedAuthority(shotgun);
            Assert.NotSame(stealth, machine.state);
            Assert.False(bandit.HasBuff(RoR2Content.Buffs.Cloak));
        }

        // ---------- BanditSerratedDaggerDash ----------

        private static MonoBehaviour DashOf(CharacterBody body) =>
            body.GetComponents<MonoBehaviour>().SingleOrDefault(c => c.GetType().Name == "DashMotion");

        /// <summary>
        /// The aim direction points upward; the test then expects zero rootMotion on x and y, so
        /// only horizontal movement is applied.
        /// </summary>
        private static (CharacterBody, CharacterMotor, EntityStateMachine) Dasher(Vector3 position)
        {
            CharacterBody bandit = Body("Bandit2Body", position, TeamIndex.Player);
            CharacterMotor motor = bandit.gameObject.AddComponent<CharacterMotor>();
            bandit.gameObject.AddComponent<InputBankTest>().aimDirection = new Vector3(0f, 0.5f, 1f);
            return (bandit, motor, Machine(bandit));
        }

        [Fact]
        public void SerratedDaggerLungesHalfABlindingAssaultWithHitboxOpen()
        {
            CharacterBody merc = Body("MercBody", new Vector3(-39000f, 0f, 0f), TeamIndex.Player);
            // Entering the Merc dash first gives the Bandit dash a distance to match.
            Machine(merc).SetNextState(new FocusedAssaultDash { speedCoefficient = 10f, duration = 0.2f });   // 2 m per move speed

            var (bandit, motor, machine) = Dasher(new Vector3(-39000f, 0f, 100f));
            SlashBlade blade = new SlashBlade { duration = 0.5f };
            // Entering SlashBlade adds a component whose type is named DashMotion; DashOf finds it
            // by that name.
            machine.SetNextState(blade);
            MonoBehaviour dash = DashOf(bandit);
            Assert.NotNull(dash);

            dash.RunFrameMessage("FixedUpdate");
            // 7 × 2 × 0.5 × 1.25 = 8.75 m over 0.33 s ≈ 26.52 m/s, so at a 0.02 s step
            // rootMotion.z ≈ 0.530.
            float speed = 7f * 2f * 0.5f * 1.25f / (0.5f * 0.66f);   // half of 14 m, × 1.25, over 66% of the slash
            Assert.Equal(0f, motor.rootMotion.x, 4);
            Assert.Equal(0f, motor.rootMotion.y, 4);
            Assert.Equal(speed * Time.fixedDeltaTime, motor.rootMotion.z, 3);
            // The slash is forced to fire while the dash runs.
            Assert.True(blade.forceFire);

            // 20 more steps are 0.4 s, past 0.33 s, so the dash ends. DestroyQueued performs the
            // queued removal before the assertions.
            for (int i = 0; i < 20; i++) dash.RunFrameMessage("FixedUpdate");
            UnityEngine.Object.DestroyQueued();
            Assert.Null(DashOf(bandit));
            Assert.False(blade.forceFire);
        }

        [Fact]
        public void DaggerDashFallbackAuthorityAndExit()
        {
            var (bandit, motor, machine) = Dasher(new Vector3(-40000f, 0f, 0f));
            With(Entry<bool>(typeof(BanditSerratedDaggerDash), "_matchMerc"), false, () => machine.SetNextState(new SlashBlade { duration = 0.5f }));
            DashOf(bandit).RunFrameMessage("FixedUpdate");
            // With matching off, the fallback is 6 m × 1.25 = 7.5 m over 0.33 s ≈ 22.73 m/s, so
            // one 0.02 s step moves ≈ 0.455.
            Assert.Equal(7.5f / 0.33f * Time.fixedDeltaTime, motor.rootMotion.z, 3);   // 6 m at base speed, × 1.25

            SlashBlade blade = new SlashBlade { duration = 0.5f };
            machine.SetNextState(blade);
            // Flushes the earlier dash's queued removal; SingleOrDefault in DashOf throws if two
            // dash components remain.
            UnityEngine.Object.DestroyQueued();
            DashOf(bandit).RunFrameMessage("FixedUpdate");
            Assert.True(blade.forceFire);
            machine.SetNextState(new EntityState());   // OnExit takes the dash off
            UnityEngine.Object.DestroyQueued();
            Assert.Null(DashOf(bandit));
            Assert.False(blade.forceFire);

            var (client, _, clientMachine) = Dasher(new Vector3(-40000f, 0f, 100f));
            // A body without effective authority gets no dash component.
            client.hasEffectiveAuthority = false;
            clientMachine.SetNextState(new SlashBlade { duration = 0.5f });
            Assert.Null(DashOf(client));
        }

        // ---------- PrimaryTweak ----------

        [Fact]
        public void ShotgunProcAndRifleDamageAndSpread()
        {
            BulletAttack pellet = new BulletAttack { damage = 12f, procCoefficient = 1f };
            // Shotgun pellets keep their 12 damage while proc drops from 1 to 0.6.
            new FireShotgun2().ModifyBullet(pellet);
            Assert.Equal(12f, pellet.damage, 3);
            Assert.Equal(0.6f, pellet.procCoefficient, 3);

            Bandit2FireRifle rifle = new Bandit2FireRifle { spreadBloomValue = 1f };
            BulletAttack shot = new BulletAttack { damage = 33f, procCoefficient = 1f, maxSpread = 2f };
            // The rifle goes from 33 to 38 damage with proc unchanged. Bloom goes from 1 to 0.15.
            rifle.ModifyBullet(shot);
            Assert.Equal(38f, shot.damage, 3);
            Assert.Equal(1f, shot.procCoefficient);
            // The deviation is angle × axis scale: 15% of the vanilla 2 on both axes.
            Assert.Equal(0.3f, shot.maxSpread * shot.spreadYawScale, 3);
            Assert.Equal(0.3f, shot.maxSpread * shot.spreadPitchScale, 3);
            Assert.Equal(0.15f, rifle.spreadBloomValue, 3);

            BulletAttack other = new BulletAttack { damage = 33f, procCoefficient = 1f };
            // The shared base class is left untouched, so only the subclasses are changed.
            new Bandit2FirePrimaryBase().ModifyBullet(other);
            Assert.Equal(33f, other.damage);
            Assert.Equal(1f, other.procCoefficient);
        }
    }
}
