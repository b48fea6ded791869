/*
 * Exercises the SelbeRio Merc module through the shared plugin fixture. Each test builds bare
 * Unity objects with RoR2 components, drives game methods or the module's Tick, then asserts on
 * the fields, buffs and health the patched game code leaves behind. The first group checks one
 * feature each under the stock settings. The second group flips a single config entry, checks the
 * off or zero case, and writes back in a finally block the value the other tests expect. Damage
 * always goes through HealthComponent.TakeDamage, so every damage patch sees it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Every test in this xUnit collection shares one fixture and runs one at a time, so the static
    /// game fields and live config entries these tests overwrite are never raced by another test.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class SelbeRioTests
    {
        /// <summary>
        /// The loaded plugin, with its config file, modules keyed by name and captured log; it is
        /// shared by every test, so changes to it persist between tests.
        /// </summary>
        private readonly PluginFixture _fixture;

        public SelbeRioTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Runs one update of the Merc module directly, so tests can step its time-based and
        /// value-writing work without a game loop; the cast fails if the entry under that key is
        /// another type.
        /// </summary>
        private void Tick() => ((SelbeRio.MercModule)_fixture.Modules["SelbeRio.MercModule"]).Tick();

        /// <summary>
        /// ConfigFile.Bind returns the entry already bound under this section and key, so the
        /// default(T) passed here is ignored and the handle writes the plugin's live setting. A
        /// mistyped key would bind a new entry the plugin never reads, and the test would then
        /// check nothing.
        /// </summary>
        private ConfigEntry<T> Setting<T>(string section, string key) => _fixture.Config.Bind(section, key, default(T));

        /// <summary>
        /// Builds a bare body with health and a team; the 1000 health default is the starting point
        /// every health assertion subtracts from, and the Monster default makes it an enemy of the
        /// Player-team Merc.
        /// </summary>
        private static CharacterBody Body(string name, TeamIndex team = TeamIndex.Monster, float health = 1000f)
        {
            GameObject go = new GameObject(name);
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>().health = health;
            go.AddComponent<TeamComponent>().teamIndex = team;
            return body;
        }

        /// <summary>A Merc whose skill machine runs <paramref name="state"/>.</summary>
        private static CharacterBody Merc(EntityState state, float damage = 20f)
        {
            CharacterBody merc = Body("MercBody", TeamIndex.Player);
            // Gives the body the Merc name token as well as the MercBody object name.
            merc.baseNameToken = "MERC_BODY_NAME";
            // The 20 damage default is the base each coefficient in the settlement asserts
            // multiplies, e.g. 20 × 8 = 160 for Focused Assault.
            merc.damage = damage;
            // The group is where Eviscerate's hurt-box deactivation shows up, as
            // hurtBoxesDeactivatorCounter.
            merc.gameObject.AddComponent<HurtBoxGroup>();
            // Setting the state enters it at once, so patches on the state's entry have run before
            // Merc returns.
            merc.gameObject.AddComponent<EntityStateMachine>().SetNextState(state);
            return merc;
        }

        /// <summary>
        /// Replacing the running state with a plain EntityState makes the old one exit, which is
        /// when stored parry damage is settled and the Eviscerate hurt-box linger begins; tests
        /// call it to close a window.
        /// </summary>
        private static void EndState(CharacterBody merc) => merc.GetComponent<EntityStateMachine>().SetNextState(new EntityState());

        private static HurtBox HurtBoxOf(CharacterBody body)
        {
            // The hurt box must point at the body's health component so that damage settled on it
            // lands on that body.
            HurtBox hurtBox = body.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.healthComponent;
            return hurtBox;
        }

        /// <summary>
        /// Going through TakeDamage rather than setting health lets the module's damage patches see
        /// the hit.
        /// </summary>
        private static void Hit(CharacterBody victim, DamageInfo damageInfo) => victim.healthComponent.TakeDamage(damageInfo);

        /// <summary>
        /// The module tells projectiles and attackers apart by object name, so inflictors are bare
        /// objects named like spawned prefabs, with the "(Clone)" suffix.
        /// </summary>
        private static GameObject Named(string name) => new GameObject(name);

        // ---- one test per job ----

        [Fact]
        public void LoadsWithEveryPatchMounted()
        {
            // Checks the load banner and the line reporting the rewritten expose bonus, 3.5 to 1.
            // It then checks that no startup warning or error carries one of the plugin's own
            // markers.
            Assert.Contains(_fixture.Log, e => e.Level == LogLevel.Info && e.Data.ToString().StartsWith("SelbeRio v1.22.0 已加载。"));
            Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l.Contains("暴露额外伤害已改写：3.5 → 1"));
            string[] own = { "[SelbeRio]", "剔除内脏", "旋风斩", "破招" };
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error) && own.Any(e.Data.ToString().Contains));
        }

        [Fact]
        public void TickScalesEvisRadiiFromTheirBase()
        {
            // The values written here are the unscaled base radii.
            Evis.maxRadius = 10f;
            EvisDash.overlapSphereRadius = 4f;
            // Two ticks must still give 1.5 times the values written here, 15 and 6, not the
            // compounded 22.5 and 9.
            Tick();
            Tick();
            Assert.Equal(15f, Evis.maxRadius, 3);
            Assert.Equal(6f, EvisDash.overlapSphereRadius, 3);
        }

        [Fact]
        public void TickWritesUppercutAndAssaulterCoefficients()
        {
            // Tick overwrites both coefficients with its own values, 5.5 becoming 7 and 3 becoming
            // 4.
            Uppercut.baseDamageCoefficient = 5.5f;
            Assaulter.damageCoefficient = 3f;
            Tick();
            Assert.Equal(7f, Uppercut.baseDamageCoefficient);
            Assert.Equal(4f, Assaulter.damageCoefficient);
        }

        [Fact]
        public void EvisSlashingPhaseTurnsOffOwnHurtBoxesUntilLingerEnds()
        {
            CharacterBody merc = Merc(new Evis());
            HurtBoxGroup group = merc.GetComponent<HurtBoxGroup>();
            // Entering Eviscerate has already raised the deactivator counter to 1.
            Assert.Equal(1, group.hurtBoxesDeactivatorCounter);

            EndState(merc);
            // Time.time is set forward by hand; the counter must still be up 0.5 s after the state
            // ends and back at 0 by 0.7 s, so the linger ends between those two points.
            Time.time += 0.5f;
            Tick();
            Assert.Equal(1, group.hurtBoxesDeactivatorCounter);
            Time.time += 0.2f;
            Tick();
            Assert.Equal(0, group.hurtBoxesDeactivatorCounter);
        }

        [Fact]
        public void SlicingWindsBladeFliesFasterAndWindHitsWithAttackSpeed()
        {
            // A Slicing Winds blade is recognised by this name; its Start doubles forward speed,
            // 90 to 180, and doubles the box collider on every axis, (1, 1, 2) to (2, 2, 4).
            GameObject blade = Named("EvisProjectile(Clone)");
            ProjectileSimple simple = blade.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 90f;
            blade.AddComponent<ProjectileExplosion>();
            BoxCollider box = blade.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 1f, 2f);
            simple.Start();
            Assert.Equal(180f, simple.desiredForwardSpeed);
            Assert.Equal(new Vector3(2f, 2f, 4f), box.size);

            CharacterBody merc = Body("MercBody", TeamIndex.Player);
            // With attack speed 1.5 the wind fires 8 × 1.5 = 12 times a second and resets every
            // 0.3 / 1.5 = 0.2 s.
            merc.attackSpeed = 1.5f;
            GameObject wind = Named("EvisOverlapProjectile(Clone)");
            wind.AddComponent<ProjectileController>().owner = merc.gameObject;
            ProjectileOverlapAttack overlap = wind.AddComponent<ProjectileOverlapAttack>();
            overlap.fireFrequency = 8f;
            overlap.resetInterval = 0.3f;
            Transform hitBox = Named("HitBox").transform;
            overlap.HitboxTransforms = new[] { hitBox };
            // The hit box scale is taken from this original scale, 4 becoming 5, rather than from
            // the transform's current local scale.
            overlap.HitboxOriginalScales = new[] { new Vector3(4f, 4f, 4f) };
            overlap.Start();
            Assert.Equal(12f, overlap.fireFrequency, 3);
            Assert.Equal(0.2f, overlap.resetInterval, 3);
            Assert.Equal(new Vector3(5f, 5f, 5f), hitBox.localScale);
        }

        [Fact]
        public void SlicingWindsExposingHitPulverizes()
        {
            CharacterBody victim = Body("LemurianBody");
            // A wind hit carrying the expose bit, from an attacker named MercBody, must leave the
            // victim Pulverized.
            Hit(victim, new DamageInfo { damage = 5f, attacker = Named("MercBody"), inflictor = Named("EvisOverlapProjectile(Clone)"), damageType = DamageType.ApplyMercExpose });
            Assert.True(victim.HasBuff(RoR2Content.Buffs.Pulverized));
        }

        [Fact]
        public void WhirlwindHitsWithTheNewCoefficient()
        {
            // Entering the state replaces the coefficient 2 with 3.5, so the overlap attack built
            // on entry does 10 × 3.5 = 35.
            WhirlwindGround whirlwind = new WhirlwindGround { baseDamageCoefficient = 2f };
            Merc(whirlwind, damage: 10f);
            Assert.Equal(3.5f, whirlwind.baseDamageCoefficient);
            Assert.Equal(35f, whirlwind.overlapAttack.damage, 3);
        }

        [Fact]
        public void AssaultCoefficientsAreRaisedAndBlindingAssaultChainsWithoutAHit()
        {
            // Blinding Assault grants its follow-up dash on entry without landing a hit. Both
            // coefficients are raised, 3 to 4 and 7 to 8, when the overlap attack is prepared.
            Assaulter2 blinding = new Assaulter2 { damageCoefficient = 3f };
            blinding.OnEnter();
            blinding.AuthorityModifyOverlapAttack(new OverlapAttack());
            FocusedAssaultDash focused = new FocusedAssaultDash { damageCoefficient = 7f };
            focused.AuthorityModifyOverlapAttack(new OverlapAttack());

            Assert.True(blinding.grantAnotherDash);
            Assert.Equal(4f, blinding.damageCoefficient);
            Assert.Equal(8f, focused.damageCoefficient);
        }

        [Fact]
        public void FocusedAssaultSettlesStoredDamageOnItsTargets()
        {
            FocusedAssaultDash dash = new FocusedAssaultDash { damageCoefficient = 7f };
            CharacterBody merc = Merc(dash);
            // HiddenInvincibility marks the parry window; the 100-damage enemy hit during it is
            // stored instead of taken.
            merc.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            Hit(merc, new DamageInfo { damage = 100f, attacker = Body("LemurianBody").gameObject });

            OverlapAttack attack = new OverlapAttack();
            // The prepared overlap attack is left with zero damage, so targets are damaged only
            // through the settlement below.
            dash.AuthorityModifyOverlapAttack(attack);
            CharacterBody target = Body("LemurianBody");
            dash.hitResults.Add(HurtBoxOf(target));
            // Settlement deals base plus triple stored damage: 20 × 8 + 100 × 3 = 460, leaving the
            // target at 540.
            dash.OnMeleeHitAuthority();
            EndState(merc);

            Assert.Equal(0f, attack.damage);
            Assert.Equal(1000f - (20f * 8f + 100f * 3f), target.healthComponent.health, 3);
            Assert.Equal(1000f, merc.healthComponent.health); // the parried hit is not taken
        }

        /// <summary>
        /// Harmony postfixes must be static, so the sound names they capture are kept in a static
        /// list.
        /// </summary>
        private static readonly List<string> _soundsPlayed = new List<string>();

        /// <summary>
        /// Harmony passes the patched method's return value as __result; a file name is recorded
        /// only when Play reports that it played.
        /// </summary>
        private static void SeePlay(string path, bool __result) { if (__result) _soundsPlayed.Add(Path.GetFileName(path)); }

        [Fact]
        public void ParryPlaysTheBundledSoundOnFirstAbsorb()
        {
            CharacterBody merc = Merc(new FocusedAssaultDash());
            merc.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            GameObject lemurian = Body("LemurianBody").gameObject;
            // The probe is patched under its own Harmony id and removed in the finally block, so
            // the spy never outlives this test.
            var probe = new Harmony("SelbeRioTests.probe");
            probe.Patch(AccessTools.Method(typeof(RallaTra.Shared.CustomSfx), "Play"), postfix: new HarmonyMethod(typeof(SelbeRioTests), nameof(SeePlay)));
            try
            {
                // Two absorbed hits in one dash play the sound once. Starting a new dash lets the
                // third hit play it again, so exactly two entries are expected.
                Hit(merc, new DamageInfo { damage = 10f, attacker = lemurian });
                Hit(merc, new DamageInfo { damage = 10f, attacker = lemurian });
                merc.GetComponent<EntityStateMachine>().SetNextState(new FocusedAssaultDash());   // the next use
                Hit(merc, new DamageInfo { damage = 10f, attacker = lemurian });
            }
            finally { probe.UnpatchAll("SelbeRioTests.probe"); }
            Assert.Equal(new[] { "MercParryCounter.wav", "MercParryCounter.wav" }, _soundsPlayed);
        }

        [Fact]
        public void MercRegenIsRaised()
        {
            // For a body with the Merc token, RecalculateStats leaves base regen at 2.5 and level
            // regen at 0.5.
            CharacterBody merc = Body("MercBody(Clone)", TeamIndex.Player);
            merc.baseNameToken = "MERC_BODY_NAME";
            merc.baseRegen = 1f;
            merc.levelRegen = 0.2f;
            merc.RecalculateStats();
            Assert.Equal(2.5f, merc.baseRegen);
            Assert.Equal(0.5f, merc.levelRegen);
        }

        [Fact]
        public void WhirlwindTakesM1SprintFlags()
        {
            // Registering the primary skill first gives catalog initialisation a source. Init must
            // copy its false sprint flags onto the secondary skill, whose flags start true.
            SkillDef m1 = ScriptableObject.CreateInstance<SkillDef>();
            m1.skillNameToken = "MERC_PRIMARY_NAME";
            m1.canceledFromSprinting = false;
            m1.cancelSprintingOnActivation = false;
            SkillDef whirlwind = ScriptableObject.CreateInstance<SkillDef>();
            whirlwind.skillNameToken = "MERC_SECONDARY_NAME";
            whirlwind.canceledFromSprinting = true;
            whirlwind.cancelSprintingOnActivation = true;
            SkillCatalog.Register(m1);
            SkillCatalog.Register(whirlwind);
            SkillCatalog.Init();
            Assert.False(whirlwind.canceledFromSprinting);
            Assert.False(whirlwind.cancelSprintingOnActivation);
        }

        [Fact]
        public void EvisOnExposedTargetBleeds()
        {
            CharacterBody merc = Merc(new Evis());
            CharacterBody victim = Body("LemurianBody");
            // An Eviscerate hit on an exposed target with proc coefficient 1 must add exactly one
            // SuperBleed stack with a 15 s timer.
            victim.AddBuff(RoR2Content.Buffs.MercExpose);
            Hit(victim, new DamageInfo { damage = 10f, attacker = merc.gameObject, procCoefficient = 1f });
            EndState(merc);

            DotController.DotStack bleed = Assert.Single(DotController.FindDotController(victim.gameObject).dotStackList);
            Assert.Equal(DotController.DotIndex.SuperBleed, bleed.dotIndex);
            Assert.Equal(15f, bleed.timer);
        }

        [Fact]
        public void EvisDoublesDamageOnTargetsWithoutArmor()
        {
            CharacterBody merc = Merc(new Evis());
            CharacterBody bare = Body("LemurianBody");
            // The bare target takes double damage, 30 to 60. The target with 20 armor takes the
            // plain 30.
            CharacterBody armored = Body("GolemBody");
            armored.armor = 20f;
            Hit(bare, new DamageInfo { damage = 30f, attacker = merc.gameObject });
            Hit(armored, new DamageInfo { damage = 30f, attacker = merc.gameObject });
            EndState(merc);

            Assert.Equal(1000f - 60f, bare.healthComponent.health, 3);
            Assert.Equal(1000f - 30f, armored.healthComponent.health, 3);
        }

        [Fact]
        public void ConsumingExposeAddsOnceDamageAndCrits()
        {
            // A Merc attacker in a plain state consumes expose on hit. The hit is turned into a
            // crit, and the victim loses 10 plus 10 × 1, Merc damage times the rewritten expose
            // coefficient, for 20 in all.
            CharacterBody merc = Merc(new EntityState(), damage: 10f);
            CharacterBody victim = Body("LemurianBody");
            victim.AddBuff(RoR2Content.Buffs.MercExpose);
            DamageInfo hit = new DamageInfo { damage = 10f, attacker = merc.gameObject };
            Hit(victim, hit);
            Assert.True(hit.crit);
            Assert.Equal(1000f - (10f + 10f * 1f), victim.healthComponent.health, 3);
            Assert.False(victim.HasBuff(RoR2Content.Buffs.MercExpose));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void EvisRadiusMultiplierAtZeroRestoresTheBase()
        {
            ConfigEntry<float> multiplier = Setting<float>("Eviscerate", "RadiusMultiplier");
            Evis.maxRadius = 10f;
            EvisDash.overlapSphereRadius = 4f;
            try
            {
                // A multiplier of 0 means no scaling: one tick writes the base radii 10 and 4
                // back.
                multiplier.Value = 0f;
                Tick();
                Assert.Equal(10f, Evis.maxRadius, 3);
                Assert.Equal(4f, EvisDash.overlapSphereRadius, 3);
            }
            finally
            {
                // Restoring 1.5 needs a tick as well, so the scaled radii are back in place for
                // the other tests.
                multiplier.Value = 1.5f;
                Tick();
            }
        }

        [Fact]
        public void EviscerateKeepsHurtBoxesWhenSwitchedOff()
        {
            ConfigEntry<bool> enabled = Setting<bool>("Eviscerate", "EviscerateNoHurtboxEnabled");
            try
            {
                // With the setting off, entering Eviscerate must leave the deactivator counter at
                // 0.
                enabled.Value = false;
                CharacterBody merc = Merc(new Evis());
                Assert.Equal(0, merc.GetComponent<HurtBoxGroup>().hurtBoxesDeactivatorCounter);
                EndState(merc);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void SlicingWindsHitCountStaysFixedWhenScalingIsOff()
        {
            ConfigEntry<bool> scale = Setting<bool>("SlicingWinds", "ScaleHitCountWithAttackSpeed");
            CharacterBody merc = Body("MercBody", TeamIndex.Player);
            merc.attackSpeed = 2f;
            GameObject wind = Named("EvisOverlapProjectile(Clone)");
            wind.AddComponent<ProjectileController>().owner = merc.gameObject;
            ProjectileOverlapAttack overlap = wind.AddComponent<ProjectileOverlapAttack>();
            overlap.fireFrequency = 8f;
            overlap.resetInterval = 0.3f;
            // Empty hit box arrays give Start no scales to write, so only the timing fields are
            // under test.
            overlap.HitboxTransforms = new Transform[0];
            overlap.HitboxOriginalScales = new Vector3[0];
            try
            {
                // With scaling off, attack speed 2 leaves fire frequency at 8 and reset interval
                // at 0.3.
                scale.Value = false;
                overlap.Start();
                Assert.Equal(8f, overlap.fireFrequency);
                Assert.Equal(0.3f, overlap.resetInterval);
            }
            finally
            {
                scale.Value = true;
            }
        }

        [Fact]
        public void SlicingWindsExposeSettingsDecideWhichHitsExpose()
        {
            ConfigEntry<bool> remove = Setting<bool>("SlicingWinds", "RemoveExpose");
            ConfigEntry<bool> firstHit = Setting<bool>("SlicingWinds", "ApplyExposeOnFirstHit");
            GameObject wind = Named("EvisOverlapProjectile(Clone)");
            try
            {
                // RemoveExpose alone must strip the expose bit from a wind hit that carries it, so
                // the target is not Pulverized.
                remove.Value = true;
                CharacterBody cleared = Body("LemurianBody");
                DamageInfo vanillaExpose = new DamageInfo { damage = 1f, inflictor = wind, damageType = DamageType.ApplyMercExpose };
                Hit(cleared, vanillaExpose);
                Assert.Equal(DamageType.Generic, vanillaExpose.damageType.damageType & DamageType.ApplyMercExpose);
                Assert.False(cleared.HasBuff(RoR2Content.Buffs.Pulverized));

                // With ApplyExposeOnFirstHit also on, the first wind hit on a victim gains the bit
                // and a later hit loses it, even one that arrived with it. The first hit is enough
                // to pulverize.
                firstHit.Value = true;
                CharacterBody victim = Body("LemurianBody");
                DamageInfo first = new DamageInfo { damage = 1f, inflictor = wind };
                DamageInfo second = new DamageInfo { damage = 1f, inflictor = wind, damageType = DamageType.ApplyMercExpose };
                Hit(victim, first);
                Hit(victim, second);
                Assert.Equal(DamageType.ApplyMercExpose, first.damageType.damageType & DamageType.ApplyMercExpose);
                Assert.Equal(DamageType.Generic, second.damageType.damageType & DamageType.ApplyMercExpose);
                Assert.True(victim.HasBuff(RoR2Content.Buffs.Pulverized));
            }
            finally
            {
                remove.Value = false;
                firstHit.Value = false;
            }
        }

        [Fact]
        public void SlicingWindsSlowsOnlyFastSmallTargetsOffTheList()
        {
            GameObject wind = Named("EvisOverlapProjectile(Clone)");
            // Hits a body moving at 20 with a given hull and inflictor and returns its motor,
            // whose speed shows whether the hit slowed it.
            CharacterMotor HitWhileRunning(string name, HullClassification hull, GameObject inflictor)
            {
                CharacterBody body = Body(name);
                body.hullClassification = hull;
                CharacterMotor motor = body.gameObject.AddComponent<CharacterMotor>();
                motor.velocity = new Vector3(0f, 0f, 20f);
                Hit(body, new DamageInfo { damage = 1f, inflictor = inflictor });
                return motor;
            }

            // A Human-hull target hit by the wind drops from 20 to 5. A BeetleQueen-hull target, a
            // GolemBody, and a hit from another projectile keep full speed.
            Assert.Equal(5f, HitWhileRunning("LemurianBody", HullClassification.Human, wind).velocity.magnitude, 3);
            Assert.Equal(20f, HitWhileRunning("LemurianBody", HullClassification.BeetleQueen, wind).velocity.magnitude, 3);
            Assert.Equal(20f, HitWhileRunning("GolemBody", HullClassification.Golem, wind).velocity.magnitude, 3);
            Assert.Equal(20f, HitWhileRunning("LemurianBody", HullClassification.Human, Named("FMJ(Clone)")).velocity.magnitude, 3);
        }

        [Fact]
        public void ArmorBreakNeedsTheExposeBitAndItsSetting()
        {
            GameObject wind = Named("EvisOverlapProjectile(Clone)");
            CharacterBody unexposed = Body("LemurianBody");
            // A wind hit without the expose bit never pulverizes.
            Hit(unexposed, new DamageInfo { damage = 5f, inflictor = wind });
            Assert.False(unexposed.HasBuff(RoR2Content.Buffs.Pulverized));

            ConfigEntry<bool> enabled = Setting<bool>("SlicingWindsArmorBreak", "Enabled");
            try
            {
                // With armor break switched off, even a hit carrying the expose bit does not
                // pulverize.
                enabled.Value = false;
                CharacterBody off = Body("LemurianBody");
                Hit(off, new DamageInfo { damage = 5f, inflictor = wind, damageType = DamageType.ApplyMercExpose });
                Assert.False(off.HasBuff(RoR2Content.Buffs.Pulverized));
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void WhirlwindCoefficientAtZeroKeepsTheGameValue()
        {
            ConfigEntry<float> coefficient = Setting<float>("Whirlwind", "DamageCoefficient");
            try
            {
                // A coefficient of 0 keeps the game's own value, 2, so the air variant's attack
                // does 10 × 2 = 20.
                coefficient.Value = 0f;
                WhirlwindAir whirlwind = new WhirlwindAir { baseDamageCoefficient = 2f };
                Merc(whirlwind, damage: 10f);
                Assert.Equal(2f, whirlwind.baseDamageCoefficient);
                Assert.Equal(20f, whirlwind.overlapAttack.damage, 3);
            }
            finally
            {
                coefficient.Value = 3.5f;
            }
        }

        [Fact]
        public void AssaultSettingsOffOrZeroKeepTheGameValues()
        {
            ConfigEntry<bool> removeHit = Setting<bool>("BlindingAssault", "RemoveHitRequirement");
            ConfigEntry<float> focusedCoefficient = Setting<float>("FocusedAssault", "DamageCoefficient");
            try
            {
                // Both off cases together: no free follow-up dash, and Focused Assault keeps its
                // coefficient of 7.
                removeHit.Value = false;
                focusedCoefficient.Value = 0f;
                Assaulter2 blinding = new Assaulter2();
                blinding.OnEnter();
                FocusedAssaultDash focused = new FocusedAssaultDash { damageCoefficient = 7f };
                focused.AuthorityModifyOverlapAttack(new OverlapAttack());
                Assert.False(blinding.grantAnotherDash);
                Assert.Equal(7f, focused.damageCoefficient);
            }
            finally
            {
                removeHit.Value = true;
                focusedCoefficient.Value = 8f;
            }
        }

        [Fact]
        public void BlindingAssaultSettlesEachDashWithItsBasePlusStoredDamage()
        {
            Assaulter2 dash = new Assaulter2 { damageCoefficient = 3f };
            CharacterBody merc = Merc(dash);
            merc.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            // Fifty stored damage; settlement gives 20 × 4 + 50 × 3 = 230, leaving the target at
            // 770.
            Hit(merc, new DamageInfo { damage = 50f, attacker = Body("LemurianBody").gameObject });

            OverlapAttack attack = new OverlapAttack();
            dash.AuthorityModifyOverlapAttack(attack);
            CharacterBody target = Body("LemurianBody");
            dash.hitResults.Add(HurtBoxOf(target));
            dash.OnMeleeHitAuthority();
            EndState(merc);

            Assert.Equal(0f, attack.damage);
            Assert.Equal(1000f - (20f * 4f + 50f * 3f), target.healthComponent.health, 3);
        }

        [Fact]
        public void ParryStoresOnlyEnemyHitsTakenWhileInvincible()
        {
            FocusedAssaultDash dash = new FocusedAssaultDash();
            CharacterBody merc = Merc(dash);
            // This hit lands before the window opens and is taken, 1000 to 900. The next one comes
            // from a Player-team body and is not stored.
            Hit(merc, new DamageInfo { damage = 100f, attacker = Body("LemurianBody").gameObject });
            merc.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            Hit(merc, new DamageInfo { damage = 100f, attacker = Body("LemurianBody", TeamIndex.Player).gameObject });

            CharacterBody target = Body("LemurianBody");
            dash.hitResults.Add(HurtBoxOf(target));
            dash.OnMeleeHitAuthority();
            EndState(merc);

            // Only the base 20 × 8 = 160 is settled, since nothing was stored.
            Assert.Equal(1000f - 20f * 8f, target.healthComponent.health, 3);
            Assert.Equal(900f, merc.healthComponent.health); // only the hit before the window is taken
        }

        [Fact]
        public void FocusedAssaultDelayedSlashIsSkippedUnlessParryIsOff()
        {
            FocusedAssaultDash dash = new FocusedAssaultDash { damageCoefficient = 7f };
            Merc(dash, damage: 10f);
            CharacterBody target = Body("LemurianBody");
            HurtBox hurtBox = HurtBoxOf(target);
            // While parry is on, the dash's own delayed hit deals nothing.
            dash.HandleHit(hurtBox);
            Assert.Equal(1000f, target.healthComponent.health);

            ConfigEntry<bool> enabled = Setting<bool>("MercShiftParry", "Enabled");
            try
            {
                // With parry off, the delayed hit deals its plain 10 × 7 = 70.
                enabled.Value = false;
                dash.HandleHit(hurtBox);
                Assert.Equal(1000f - 70f, target.healthComponent.health, 3);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void MutedGameVolumeSilencesTheParrySound()
        {
            // The master volume is saved so the finally block can put back the shared game
            // setting.
            float master = AudioManager.volumeMaster;
            try
            {
                AudioManager.volumeMaster = 0f;
                CharacterBody merc = Merc(new FocusedAssaultDash());
                merc.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                Hit(merc, new DamageInfo { damage = 10f, attacker = Body("LemurianBody").gameObject });
                // At zero game volume an absorb only logs that the sound is skipped.
                Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l.Contains("破招音效：游戏内") && l.Contains("这次不播"));
            }
            finally
            {
                AudioManager.volumeMaster = master;
            }
        }

        [Fact]
        public void RegenChangeTouchesOnlyMercBodiesWhileOn()
        {
            // A Commando body keeps its regen of 1 after recalculation.
            CharacterBody commando = Body("CommandoBody", TeamIndex.Player);
            commando.baseNameToken = "COMMANDO_BODY_NAME";
            commando.baseRegen = 1f;
            commando.RecalculateStats();
            Assert.Equal(1f, commando.baseRegen);

            ConfigEntry<bool> enable = Setting<bool>("BodyStats", "Enable");
            try
            {
                // With body stats switched off, a MercBody keeps regen 1.
                enable.Value = false;
                CharacterBody merc = Body("MercBody", TeamIndex.Player);
                merc.baseRegen = 1f;
                merc.RecalculateStats();
                Assert.Equal(1f, merc.baseRegen);
            }
            finally
            {
                enable.Value = true;
            }
        }

        [Fact]
        public void BleedNeedsAnEvisHitOnAnExposedTarget()
        {
            CharacterBody slashing = Merc(new Evis());
            CharacterBody unexposed = Body("LemurianBody");
            // An Eviscerate hit on an unexposed target adds no bleed. An exposed target hit by a
            // Merc outside Eviscerate gets none either, so neither victim gains a DotController.
            Hit(unexposed, new DamageInfo { damage = 10f, attacker = slashing.gameObject });
            EndState(slashing);

            CharacterBody exposed = Body("LemurianBody");
            exposed.AddBuff(RoR2Content.Buffs.MercExpose);
            Hit(exposed, new DamageInfo { damage = 10f, attacker = Merc(new EntityState()).gameObject });

            Assert.Null(DotController.FindDotController(unexposed.gameObject));
            Assert.Null(DotController.FindDotController(exposed.gameObject));
        }

        [Fact]
        public void ExposeCritNeedsAMercAttackerAndItsSetting()
        {
            CharacterBody victim = Body("LemurianBody");
            victim.AddBuff(RoR2Content.Buffs.MercExpose);
            // Expose consumed by a non-Merc attacker does not force a crit. With the crit setting
            // off, a Merc attacker does not force one either.
            DamageInfo byLemurian = new DamageInfo { damage = 10f, attacker = Body("LemurianBody").gameObject };
            Hit(victim, byLemurian);
            Assert.False(byLemurian.crit);

            ConfigEntry<bool> crit = Setting<bool>("MercExpose", "ExposeConsumeCrit");
            try
            {
                crit.Value = false;
                CharacterBody other = Body("LemurianBody");
                other.AddBuff(RoR2Content.Buffs.MercExpose);
                DamageInfo byMerc = new DamageInfo { damage = 10f, attacker = Merc(new EntityState()).gameObject };
                Hit(other, byMerc);
                Assert.False(byMerc.crit);
            }
            finally
            {
                crit.Value = true;
            }
        }
    }
}
