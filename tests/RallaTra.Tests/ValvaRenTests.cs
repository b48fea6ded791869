/*
 * Tests for the ValvaRen module's Seeker tweaks: base damage, Soul Spiral barrier, the Unseen Hand
 * fist's pull, Spirit Punch timing, Sojourn self-damage, Palm Blast, and Sojourn armor and
 * equipment. Bodies are built by hand through Body, then a game entry point is called directly,
 * such as RecalculateStats, OnHitEnemy, OnEnter, Start or ApplyDamageToEnemy. The tests then
 * assert on the fields it changed. Each test places its bodies at its own x between 51000 and
 * 51800, about 100 m from the next, far beyond the 15 m radii used here. Tests that switch a
 * setting off turn it back on in finally, because the PluginFixture config is shared.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Seeker;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    [Collection(PluginCollection.Name)]
    public class ValvaRenTests
    {
        private readonly PluginFixture _fixture;

        public ValvaRenTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        private ConfigFile Config => _fixture.Config;

        /// <summary>
        /// Builds a body with a team, a name token, health, a motor and one hurt box tied to that
        /// health through a HurtBoxGroup. The team defaults to Monster, so callers get an enemy
        /// unless they pass a team.
        /// </summary>
        private static CharacterBody Body(string name, string token, Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            HurtBox hurtBox = go.AddComponent<HurtBox>();
            // Read only after the HealthComponent is added above, so the hurt box points at this
            // body's health.
            hurtBox.healthComponent = body.healthComponent;
            go.AddComponent<HurtBoxGroup>().hurtBoxes = new[] { hurtBox };
            return body;
        }

        /// <summary>
        /// A player-team body carrying the Seeker's clone object name and name token.
        /// </summary>
        private static CharacterBody Seeker(Vector3 position) => Body("SeekerBody(Clone)", "SEEKER_BODY_NAME", position, TeamIndex.Player);

        private static void OrbHit(CharacterBody attacker, GameObject orb, GameObject victim)
        {
            // A new GlobalEventManager is made on each call. OnHitEnemy gets only an attacker and
            // an inflictor, and the barrier tests change just the inflictor or the attacker to
            // decide whether the hit counts.
            GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            events.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, inflictor = orb }, victim);
        }

        private static GameObject SoulSpiralOrb()
        {
            // Only this component sets the orb apart; the SeekerFist object used as the other
            // inflictor lacks it.
            GameObject orb = new GameObject("SoulSpiralProjectile(Clone)");
            orb.AddComponent<SoulSpiralProjectile>();
            return orb;
        }

        [Fact]
        public void LoadsWithoutWarnings()
        {
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("ValvaRen v1.1.3 已加载。"));
            string[] own = { "探寻者", "灵魂", "射弹吸引", "灵魂之拳", "漂泊", "爆裂掌" };
            // Only warnings and errors mentioning one of these Seeker terms fail the test.
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error)
                && own.Any(o => e.Data.ToString().Contains(o)));
        }

        // ---- SeekerBaseDamage ----

        [Fact]
        public void SeekerBaseDamageIs12Plus2Point4PerLevel()
        {
            CharacterBody seeker = Seeker(new Vector3(51000f, 0f, 0f));
            seeker.baseDamage = 11f;
            seeker.levelDamage = 2.2f;
            seeker.level = 2f;
            CharacterBody other = Body("MercBody", "MERC_BODY_NAME", new Vector3(51000f, 0f, 10f));
            other.baseDamage = 11f;
            other.levelDamage = 2.2f;
            other.level = 2f;

            seeker.RecalculateStats();
            other.RecalculateStats();

            // Base 11 and 2.2 per level at level 2 give the Merc 11 + 2.2 × 1 = 13.2. The Seeker
            // gets 12 + 2.4 × 1 = 14.4, so both numbers are replaced for the Seeker only.
            Assert.Equal(14.4f, seeker.damage, 3);
            Assert.Equal(13.2f, other.damage, 3);
        }

        // ---- SoulSpiralBarrier ----

        [Fact]
        public void SoulSpiralHitGivesThreePercentBarrier()
        {
            CharacterBody seeker = Seeker(new Vector3(51100f, 0f, 0f));
            seeker.maxHealth = 500f;
            CharacterBody enemy = Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51100f, 0f, 5f));

            OrbHit(seeker, SoulSpiralOrb(), enemy.gameObject);

            // 3 percent of the Seeker's 500 max health is a 15 barrier.
            Assert.Equal(15f, seeker.healthComponent.barrier, 3);
        }

        [Fact]
        public void SoulSpiralBarrierNeedsOrbSeekerAndSetting()
        {
            CharacterBody seeker = Seeker(new Vector3(51200f, 0f, 0f));
            seeker.maxHealth = 500f;
            CharacterBody merc = Body("MercBody", "MERC_BODY_NAME", new Vector3(51200f, 0f, 3f), TeamIndex.Player);
            merc.maxHealth = 500f;
            CharacterBody enemy = Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51200f, 0f, 5f));

            // A hit whose inflictor has no SoulSpiralProjectile gives no barrier, and neither does
            // a Soul Spiral hit from a body that is not the Seeker.
            OrbHit(seeker, new GameObject("SeekerFist(Clone)"), enemy.gameObject);
            OrbHit(merc, SoulSpiralOrb(), enemy.gameObject);
            Assert.Equal(0f, seeker.healthComponent.barrier);
            Assert.Equal(0f, merc.healthComponent.barrier);

            // Section Seeker, key SoulSpiralBarrierEnabled. With it off, even a Soul Spiral hit
            // from the Seeker gives none.
            ConfigEntry<bool> enabled = Config.Bind("Seeker", "SoulSpiralBarrierEnabled", true);
            enabled.Value = false;
            try
            {
                OrbHit(seeker, SoulSpiralOrb(), enemy.gameObject);
                Assert.Equal(0f, seeker.healthComponent.barrier);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void SoulSpiralBarrierOnceForTheSameHitInOneStep()
        {
            CharacterBody seeker = Seeker(new Vector3(51300f, 0f, 0f));
            seeker.maxHealth = 500f;
            CharacterBody enemy = Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51300f, 0f, 5f));
            GameObject orb = SoulSpiralOrb();

            OrbHit(seeker, orb, enemy.gameObject);
            // The same orb hitting the same enemy twice in one step gives 15 once, not 30.
            OrbHit(seeker, orb, enemy.gameObject);

            Assert.Equal(15f, seeker.healthComponent.barrier, 3);
        }

        // ---- SeekerProjectilePull ----

        [Fact]
        public void UnseenHandFistPullsLikeTheBlackHoleTimesSix()
        {
            GameObject fist = new GameObject("SeekerUnseenHandFist");
            // The prefab stays inactive. UnseenHand.OnEnter changes this prefab object, so every
            // copy thrown from it carries the changes.
            fist.SetActive(false);
            UnseenHand.fistProjectilePrefab = fist;

            new UnseenHand().OnEnter();

            RadialForce force = fist.GetComponent<RadialForce>();
            Assert.NotNull(force);
            Assert.Equal(15f, force.radius);
            // A negative magnitude pulls inward: six times −1500 is −9000, over a 15 m radius.
            Assert.Equal(-1500f * 6f, force.forceMagnitude);
            Assert.True(force.alwaysApply);
            Assert.Same(fist.transform, force.transform);
            // The force acts around the fist's own transform and uses the fist's own TeamFilter.
            Assert.Same(fist.GetComponent<TeamFilter>(), force.teamFilter);
            // PullNearby is disabled, and its radius is set to 15 to match the RadialForce.
            Assert.False(fist.GetComponent<PullNearby>().enabled);
            Assert.Equal(15f, fist.GetComponent<PullNearby>().pullRadius);

            CharacterBody enemy = Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51800f, 0f, 10f));
            // The copy sits 10 m from the enemy along z, so one FixedUpdate of its force must give
            // the enemy a negative z velocity.
            GameObject thrown = Object.Instantiate(fist, new Vector3(51800f, 0f, 0f), Quaternion.identity);
            thrown.GetComponent<RadialForce>().RunFrameMessage("FixedUpdate");
            Assert.True(enemy.characterMotor.velocity.z < 0f); // pulled toward the thrown fist
        }

        // ---- SeekerSpiritPunchTiming ----

        [Fact]
        public void SpiritPunchWindupHalvedButRateKept()
        {
            CharacterBody seeker = Seeker(new Vector3(51400f, 0f, 0f));
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = "SEEKER_PRIMARY_NAME";
            GenericSkill primary = seeker.gameObject.AddComponent<GenericSkill>();
            primary.AssignSkill(def);
            seeker.gameObject.AddComponent<SkillLocator>().primary = primary;
            EntityStateMachine machine = seeker.gameObject.AddComponent<EntityStateMachine>();
            // A base duration of 1 s with 0.2 s of padding, run in the Seeker's own state machine.
            SpiritPunch punch = new SpiritPunch { baseDuration = 1f, paddingBetweenAttacks = 0.2f, outer = machine };

            punch.OnEnter();

            // The duration is halved to 0.5 s, while baseDuration and paddingBetweenAttacks keep
            // their values.
            Assert.Equal(0.5f, punch.duration, 4);
            Assert.Equal(1f, punch.baseDuration);
            Assert.Equal(0.2f, punch.paddingBetweenAttacks, 4);
            // Right after entry the primary can't fire again. After 1.3 s, past the 1 s plus 0.2 s
            // padding, it can, so the shorter windup leaves the time between punches unchanged.
            Assert.False(def.CanExecute(primary));
            Time.fixedTime += 1.3f;
            Assert.True(def.CanExecute(primary));
        }

        [Fact]
        public void SpiritPunchOffKeepsTheGameTiming()
        {
            CharacterBody seeker = Seeker(new Vector3(51450f, 0f, 0f));
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            GenericSkill primary = seeker.gameObject.AddComponent<GenericSkill>();
            primary.AssignSkill(def);
            seeker.gameObject.AddComponent<SkillLocator>().primary = primary;
            // Switched off, the punch keeps its 1 s duration and the skill is ready again at once,
            // with no gate.
            ConfigEntry<bool> enabled = Config.Bind("主武器.灵魂之拳", "启用", true);
            enabled.Value = false;
            try
            {
                SpiritPunch punch = new SpiritPunch { baseDuration = 1f, outer = seeker.gameObject.AddComponent<EntityStateMachine>() };
                punch.OnEnter();
                Assert.Equal(1f, punch.duration, 4);
                Assert.True(def.CanExecute(primary));
            }
            finally
            {
                enabled.Value = true;
            }
        }

        // ---- SeekerSojournSelfDamage ----

        [Fact]
        public void SojournSelfDamageDoesNotRamp()
        {
            SojournVehicle vehicle = new GameObject("SojournVehicle(Clone)").AddComponent<SojournVehicle>();
            vehicle.delayedIncreasedFlightDamage = 0.5f;

            // Start clears the ramping flight damage, 0.5 here, to 0.
            vehicle.Start();

            Assert.Equal(0f, vehicle.delayedIncreasedFlightDamage);
        }

        // ---- SeekerPalmBlastTweaks ----

        private static PalmBlastProjectileController Palm(CharacterBody owner, Vector3 position)
        {
            GameObject go = new GameObject("SeekerPalmBlastProjectile(Clone)");
            go.transform.position = position;
            PalmBlastProjectileController palm = go.AddComponent<PalmBlastProjectileController>();
            palm.ownerBody = owner;
            return palm;
        }

        [Fact]
        public void PalmBlastGivesOneTranquilityOnFirstHit()
        {
            CharacterBody seeker = Seeker(new Vector3(51500f, 0f, 0f));
            SeekerController controller = seeker.gameObject.AddComponent<SeekerController>();
            PalmBlastProjectileController palm = Palm(seeker, new Vector3(51500f, 0f, 0f));

            // The first enemy hit raises the SeekerController's chakraGate to one stack.
            palm.ApplyDamageToEnemy(Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51500f, 0f, 5f)).gameObject);
            Assert.Equal(1, controller.chakraGate);

            // The second and the third hit (where the game gives its own stack) give nothing more.
            palm.ApplyDamageToEnemy(Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51500f, 0f, 6f)).gameObject);
            palm.ApplyDamageToEnemy(Body("LemurianBody", "LEMURIAN_BODY_NAME", new Vector3(51500f, 0f, 7f)).gameObject);
            // Three hits are counted but there is still one stack: hits two and three add nothing.
            Assert.Equal(3, palm.charactersHit);
            Assert.Equal(1, controller.chakraGate);

            // Stacks from elsewhere still come through.
            controller.IncrementChakraGateServer();
            Assert.Equal(2, controller.chakraGate);
        }

        [Fact]
        public void PalmBlastPullsOnlyTheEnemiesItHitAtAnyDistance()
        {
            Vector3 at = new Vector3(51600f, 0f, 0f);
            CharacterBody seeker = Seeker(at);
            PalmBlastProjectileController palm = Palm(seeker, at);
            // The hit enemy stands 40 m away and the other only 5 m, so distance can't be what
            // picks the target.
            CharacterBody hit = Body("LemurianBody", "LEMURIAN_BODY_NAME", at + new Vector3(0f, 0f, 40f));
            CharacterBody near = Body("LemurianBody", "LEMURIAN_BODY_NAME", at + new Vector3(0f, 0f, 5f));

            palm.ApplyDamageToEnemy(hit.gameObject);
            // The RadialForce is on the projectile after its first hit.
            RadialForce force = palm.GetComponent<RadialForce>();
            Assert.NotNull(force);
            List<HurtBox> targets = new List<HurtBox>();
            force.SearchForTargets(targets);
            Assert.Equal(new[] { hit.mainHurtBox }, targets);

            force.ApplyPullToHurtBox(hit.mainHurtBox);
            // Pulling the unhit near enemy leaves its velocity at zero, while the hit one, 40 m
            // off, is pulled toward the blast.
            force.ApplyPullToHurtBox(near.mainHurtBox);
            Assert.True(hit.characterMotor.velocity.z < 0f);
            Assert.Equal(Vector3.zero, near.characterMotor.velocity);

            // Stopping the pull switches the force off.
            palm.GetComponent<ValvaRen.PalmBlastHitPullRunner>().StopPull();
            Assert.False(force.enabled);
        }

        // ---- SeekerSojournArmorEquipment ----

        [Fact]
        public void SojournGivesArmorAndEquipment()
        {
            CharacterBody seeker = Seeker(new Vector3(51700f, 0f, 0f));
            seeker.baseArmor = 10f;
            VehicleSeat seat = new GameObject("SojournVehicle(Clone)").AddComponent<VehicleSeat>();
            // Sitting in the Sojourn vehicle alone changes nothing: armor stays at its base 10 and
            // equipment is blocked.
            seeker.currentVehicle = seat;

            seeker.RecalculateStats();
            Assert.Equal(10f, seeker.armor);
            Assert.False(seeker.isEquipmentActivationAllowed);

            seeker.AddBuff(DLC2Content.Buffs.SojournVehicle);
            seeker.RecalculateStats();
            // With the SojournVehicle buff the Seeker gets 30 more armor, from 10 to 40, can use
            // equipment, and stays in the same seat.
            Assert.Equal(40f, seeker.armor);
            Assert.True(seeker.isEquipmentActivationAllowed);
            Assert.Same(seat, seeker.currentVehicle);
        }
    }
}
