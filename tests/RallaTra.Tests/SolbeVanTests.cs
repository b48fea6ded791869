/*
 * Tests the SolbeVan Railgunner module against the single plug-in instance that PluginFixture
 * starts. Each test builds bare Railgunner and enemy bodies, drives the game calls the module acts
 * on, and asserts the results. A Polar Field skill definition and device prefab are built once and
 * kept in static fields, so the module's edits to that definition carry over from test to test.
 * Bodies are made through Make, which records them so Dispose can end any running stop and destroy
 * them. Config switches are flipped through With, which restores the old value when its using
 * block ends. Time is moved by writing Time.unscaledTime, Time.time or Time.frameCount and then
 * calling the module's Tick or FixedTick by hand, so every timed rule is checked without real
 * frames running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Railgunner.Scope;
using EntityStates.Railgunner.Weapon;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using SolbeVan;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Joining the Plugin collection makes xUnit pass in the shared PluginFixture and keeps these
    /// tests from running in parallel with the rest of that collection. This matters because the
    /// time stop, the config and the log are all shared.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class SolbeVanTests : IDisposable
    {
        /// <summary>
        /// Static because xUnit makes a new class instance for every test. The constructor fills it
        /// only on the first test, and later assertions read the same object the module edited.
        /// </summary>
        private static SkillDef _polarFieldDef;
        /// <summary>
        /// Named after the device so a thrown copy shows up as "RailgunnerMineAlt(Clone)". That
        /// lookup is how tests tell a throw from a time stop.
        /// </summary>
        private static GameObject _minePrefab;
        private readonly PluginFixture _fixture;
        /// <summary>
        /// Every object from Make is destroyed in Dispose, so one test's bodies and projectiles are
        /// neither found by the next test's lookups nor frozen by its stop.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public SolbeVanTests(PluginFixture fixture)
        {
            _fixture = fixture;
            // Everything below runs once per run, so the prefab is built and registered in
            // BodyCatalog a single time.
            if (_polarFieldDef != null) return;
            // The skill as the game ships it: one 12 s charge on the Weapon machine.
            _polarFieldDef = ScriptableObject.CreateInstance<SkillDef>();
            _polarFieldDef.skillNameToken = "RAILGUNNER_UTILITY_ALT_NAME";
            _polarFieldDef.activationState = new SerializableEntityStateType(typeof(FireMineBlinding));
            _polarFieldDef.baseRechargeInterval = 12f;
            _minePrefab = new GameObject("RailgunnerMineAlt");
            // This catalog prefab mirrors what Railgunner() builds: the three named machines plus
            // a utility family holding the Polar Field definition. FindBodyIndex("RailgunnerBody")
            // finds it under that name.
            GameObject prefab = new GameObject("RailgunnerBody");
            Machine(prefab, "Weapon");
            Machine(prefab, "WeaponMine");
            Machine(prefab, "Body");
            GenericSkill utility = prefab.AddComponent<GenericSkill>();
            utility.skillFamily = ScriptableObject.CreateInstance<SkillFamily>();
            utility.skillFamily.variants = new[] { new SkillFamily.Variant { skillDef = _polarFieldDef } };
            prefab.AddComponent<SkillLocator>().utility = utility;
            BodyCatalog.Register(prefab);
        }

        /// <summary>
        /// TimeStop is static, and several tests leave their stop running, so it is ended here
        /// before the next test presses. The objects are then destroyed, and DestroyQueued makes
        /// those removals take effect before the next test looks objects up by name.
        /// </summary>
        public void Dispose()
        {
            TimeStop.End();
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.DestroyQueued();
        }

        /// <summary>
        /// Looked up by full type name in the map the fixture filled from the plug-in's
        /// registrations. The dictionary throws if no such module was registered.
        /// </summary>
        private RailgunnerModule Module => (RailgunnerModule)_fixture.Modules["SolbeVan.RailgunnerModule"];

        /// <summary>
        /// Binds the key with the test value as its default and then writes that value, so it takes
        /// effect even when the entry already exists with another value. Dispose the result to put
        /// the previous value back.
        /// </summary>
        private Setting<T> With<T>(string section, string key, T value) => new Setting<T>(_fixture.Config.Bind(section, key, value), value);

        /// <summary>
        /// Used only in using blocks, so the setting is restored even when an assertion inside the
        /// block fails.
        /// </summary>
        private sealed class Setting<T> : IDisposable
        {
            private readonly ConfigEntry<T> _entry;
            private readonly T _old;

            public Setting(ConfigEntry<T> entry, T value)
            {
                _entry = entry;
                // The old value is read before the write, so nested usings on one key unwind in
                // reverse order back to the value before the first.
                _old = entry.Value;
                entry.Value = value;
            }

            public void Dispose() => _entry.Value = _old;
        }

        /// <summary>
        /// Adds a machine under the custom name that FindByCustomName and the skill's
        /// activationStateMachineName go by. Idle is both its main state and its first state.
        /// </summary>
        private static EntityStateMachine Machine(GameObject go, string name)
        {
            EntityStateMachine machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            machine.SetNextState(new Idle());
            return machine;
        }

        private GameObject Make(string name)
        {
            GameObject go = new GameObject(name);
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// The least a body needs here: a team, which decides whether a stop freezes it; health,
        /// for damage and death; and an input bank, for the held-key rule.
        /// </summary>
        private CharacterBody Body(string name, TeamIndex team)
        {
            GameObject go = Make(name);
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            return body;
        }

        /// <summary>A Railgunner with Polar Field Device in its utility slot (5 charges once the tweak caps them).</summary>
        private CharacterBody Railgunner()
        {
            // Takes the index of the prefab the constructor registered, so the body carries the
            // Railgunner body index.
            CharacterBody body = Body("RailgunnerBody", TeamIndex.Player);
            body.bodyIndex = BodyCatalog.FindBodyIndex("RailgunnerBody");
            Machine(body.gameObject, "Weapon");
            Machine(body.gameObject, "WeaponMine");
            Machine(body.gameObject, "Body");
            // The utility uses the shared static definition. Every Railgunner therefore sees the
            // module's edits, and two Railgunners in one test share one definition.
            GenericSkill utility = body.gameObject.AddComponent<GenericSkill>();
            utility.baseSkill = _polarFieldDef;
            utility.AssignSkill(_polarFieldDef);
            // Binds the skill to the machine named by the definition's activationStateMachineName.
            // All three names exist on the body, and after the module's Tick it resolves to
            // WeaponMine, as the cooldown test checks.
            utility.PickTargetStateMachine();
            body.gameObject.AddComponent<SkillLocator>().utility = utility;
            return body;
        }

        /// <summary>
        /// The defaults give a monster-team Lemurian; passing TeamIndex.Player gives an ally, such
        /// as the drone a stop must leave alone. RecalculateStats sets moveSpeed before any test
        /// reads it.
        /// </summary>
        private CharacterBody Enemy(string name = "LemurianBody", TeamIndex team = TeamIndex.Monster)
        {
            CharacterBody body = Body(name, team);
            body.gameObject.AddComponent<KinematicCharacterMotor>();
            body.gameObject.AddComponent<CharacterMotor>();
            body.gameObject.AddComponent<CharacterDirection>();
            Machine(body.gameObject, "Body");
            GenericSkill primary = body.gameObject.AddComponent<GenericSkill>();
            // A blank SkillDef gives the body a primary that can run, so CanExecute shows whether
            // the stop blocks it.
            primary.AssignSkill(ScriptableObject.CreateInstance<SkillDef>());
            body.gameObject.AddComponent<SkillLocator>().primary = primary;
            body.RecalculateStats();
            return body;
        }

        /// <summary>
        /// A press is modelled as firing the device projectile with the caster as owner. Tests then
        /// look for a thrown clone or an active stop to see which outcome the module chose.
        /// </summary>
        private static void PressPolarField(CharacterBody caster)
        {
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = _minePrefab, owner = caster.gameObject });
        }

        /// <summary>
        /// Puts the state on the Weapon machine and returns the same instance, so the test can read
        /// the duration, damage or overlay fields set on entry.
        /// </summary>
        private static T Enter<T>(CharacterBody body, T state) where T : EntityState
        {
            EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").SetNextState(state);
            return state;
        }

        /// <summary>
        /// Finds the host object a stop creates and runs its Update message by name. With no stop
        /// running, GameObject.Find returns null and this call throws.
        /// </summary>
        private static void HostUpdate()
        {
            GameObject.Find("SST_ObjectTimeStopHost").GetComponent<ObjectTimeStopHost>().RunFrameMessage("Update");
        }

        /// <summary>
        /// Searches the whole run's log, not just this test's lines, so a message logged by an
        /// earlier test also makes it true.
        /// </summary>
        private bool Logged(LogLevel level, string text) => _fixture.LogLines(level).Any(l => l.Contains(text));

        // ---- one test per job ----

        [Fact]
        public void PolarFieldPressStopsTimeInsteadOfThrowingTheDeviceAndPressingAgainEndsIt()
        {
            CharacterBody caster = Railgunner();
            GenericSkill utility = caster.skillLocator.utility;

            PressPolarField(caster);
            // Runs any queued destruction so the lookup for a thrown clone below sees the world as
            // it is after the press.
            UnityEngine.Object.DestroyQueued();

            Assert.True(TimeStop.IsActive);
            Assert.Same(caster, TimeStop.Caster);
            Assert.Null(GameObject.Find("RailgunnerMineAlt(Clone)"));
            Assert.NotNull(GameObject.Find("SST_ObjectTimeStopHost"));
            // The press that began the stop spent no charge; the stock stays at the 5 the module
            // gives the skill.
            Assert.Equal(5, utility.stock);
            // A second press during the stop returns false, so the skill itself did not run. That
            // press ends the stop, and the stock is still 5 afterwards.
            Assert.False(utility.ExecuteIfReady());
            Assert.False(TimeStop.IsActive);
            Assert.Equal(5, utility.stock);

            // A non-host player's press: only the server stops time, so the device is thrown as before.
            UnityEngine.Networking.NetworkServer.active = false;
            try { PressPolarField(caster); }
            finally { UnityEngine.Networking.NetworkServer.active = true; }
            GameObject device = GameObject.Find("RailgunnerMineAlt(Clone)");
            Assert.NotNull(device);
            Assert.False(TimeStop.IsActive);
            // This clone was not made through Make, so it is destroyed here rather than in
            // Dispose.
            UnityEngine.Object.Destroy(device);
            UnityEngine.Object.DestroyQueued();
        }

        [Fact]
        public void PolarFieldCooldownIsTwoSecondsPerChargeWithFiveChargesAndIgnoresCooldownReduction()
        {
            CharacterBody caster = Railgunner();
            GenericSkill utility = caster.skillLocator.utility;

            // Tick writes the module's values onto the skill definition; the assertions below read
            // them after one call.
            Module.Tick();

            Assert.Equal(2f, _polarFieldDef.baseRechargeInterval);
            Assert.Equal(5, _polarFieldDef.baseMaxStock);
            Assert.Equal("WeaponMine", _polarFieldDef.activationStateMachineName);
            Assert.Equal(InterruptPriority.PrioritySkill, _polarFieldDef.interruptPriority);
            Assert.Equal("WeaponMine", utility.stateMachine.customName);
            // An override of 0.5 s would normally shorten the cooldown; the final interval staying
            // at 2 s shows the override is ignored.
            utility.overriddenRechargeInterval = 0.5f;
            Assert.Equal(2f, utility.CalculateFinalRechargeInterval());
            // Three bonus charges from the body would normally raise the cap, yet the maximum
            // stays at 5.
            utility.bonusStockFromBody = 3;
            utility.RecalculateMaxStock();
            Assert.Equal(5, utility.maxStock);
        }

        [Fact]
        public void TimeStopFreezesOtherTeamsBodiesAndTheirProjectilesAndRestoresThemAtTheEnd()
        {
            CharacterBody caster = Railgunner();
            CharacterBody enemy = Enemy();
            // Built like the enemy but on the caster's own Player team, to show a stop leaves
            // allies moving.
            CharacterBody drone = Enemy("Drone1Body", TeamIndex.Player);
            enemy.transform.position = new Vector3(1f, 2f, 3f);
            // Position and velocity are set before the press, so the test can check that both are
            // held during the stop and that the velocity comes back afterwards.
            enemy.characterMotor.velocity = new Vector3(4f, 0f, 0f);
            Animator animator = enemy.gameObject.AddComponent<Animator>();
            EntityState enemyState = EntityStateMachine.FindByCustomName(enemy.gameObject, "Body").state;
            GameObject fireball = Make("LemurianFireball(Clone)");
            ProjectileController projectile = fireball.AddComponent<ProjectileController>();
            fireball.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            ProjectileSimple flight = fireball.AddComponent<ProjectileSimple>();
            Rigidbody rigidbody = fireball.AddComponent<Rigidbody>();
            rigidbody.velocity = new Vector3(0f, 0f, 10f);
            projectile.Start();

            PressPolarField(caster);

            enemy.RecalculateStats();
            drone.RecalculateStats();
            Assert.Equal(0f, enemy.moveSpeed);
            // 7 is what RecalculateStats gives these bodies when unfrozen, the same value the
            // enemy gets back after the stop.
            Assert.Equal(7f, drone.moveSpeed);
            Assert.False(enemy.skillLocator.primary.CanExecute());
            Assert.True(drone.skillLocator.primary.CanExecute());
            Vector3 velocity = Vector3.one;
            // Asked for a new velocity from (1,1,1) over one 0.02 s step, the frozen motor returns
            // zero, so pushes do not move the body.
            enemy.characterMotor.UpdateVelocity(ref velocity, 0.02f);
            Assert.Equal(Vector3.zero, velocity);
            // fixedAge not growing across a FixedUpdate means the state's timers, and so its
            // attacks, stand still.
            float age = enemyState.fixedAge;
            enemyState.FixedUpdate();
            Assert.Equal(age, enemyState.fixedAge);
            Assert.Equal(0f, animator.speed);
            // After the enemy is moved by hand, the host's Update puts it back at (1,2,3), where
            // it stood when the stop began.
            enemy.transform.position = new Vector3(9f, 9f, 9f);
            HostUpdate();
            Assert.Equal(new Vector3(1f, 2f, 3f), enemy.transform.position);
            Assert.False(flight.enabled);
            Assert.True(rigidbody.isKinematic);
            Assert.Equal(Vector3.zero, rigidbody.velocity);

            // Warnings are counted before End, so the comparison afterwards catches any warning
            // logged while ending.
            int warnings = _fixture.LogLines(LogLevel.Warning).Count();
            TimeStop.End();
            UnityEngine.Object.DestroyQueued();
            Assert.Equal(warnings, _fixture.LogLines(LogLevel.Warning).Count()); // a normal end, not a lost host

            // Recalculating after End gives 7 again, so the freeze was not baked into the stats.
            enemy.RecalculateStats();
            Assert.Equal(7f, enemy.moveSpeed);
            Assert.True(enemy.skillLocator.primary.CanExecute());
            // The velocity returned is the (4,0,0) held when the stop began, not zero. The
            // fireball gets its (0,0,10) back the same way.
            Assert.Equal(new Vector3(4f, 0f, 0f), enemy.characterMotor.velocity);
            Assert.Equal(1f, animator.speed);
            Assert.True(flight.enabled);
            Assert.False(rigidbody.isKinematic);
            Assert.Equal(new Vector3(0f, 0f, 10f), rigidbody.velocity);
            Assert.Null(GameObject.Find("SST_ObjectTimeStopHost"));
        }

        [Fact]
        public void AttackRecoveryIsResetWhenTheStopBegins()
        {
            CharacterBody caster = Railgunner();
            Enter(caster, new FireSnipeLight());

            PressPolarField(caster);

            // FireSnipeLight was still on the Weapon machine when the stop began; the stop cut it
            // back to Idle.
            Assert.IsType<Idle>(EntityStateMachine.FindByCustomName(caster.gameObject, "Weapon").state);
        }

        [Fact]
        public void GrayscaleFilterFadesInDuringTheStopAndOutAfterIt()
        {
            CharacterBody caster = Railgunner();
            PressPolarField(caster);
            // One FixedTick after the press moves the fade forward, so the weight is above zero
            // without reaching any set value.
            Module.FixedTick();

            GameObject host = GameObject.Find("SparkleGrayscaleVolume");
            PostProcessVolume volume = host.GetComponent<PostProcessVolume>();
            Assert.True(volume.weight > 0f);
            Assert.True(volume.isGlobal);
            // A ColorGrading saturation of −100 removes all colour. It is the first setting in the
            // volume's profile.
            Assert.Equal(-100f, ((ColorGrading)volume.sharedProfile.settings[0]).saturation.value);

            TimeStop.End();
            // Thirty fixed ticks after End bring the weight to zero and switch the volume object
            // off.
            for (int i = 0; i < 30; i++) Module.FixedTick();

            Assert.Equal(0f, volume.weight);
            Assert.False(host.activeSelf);
        }

        [Fact]
        public void TimeStopSoundPlaysTheLayerThroughAudioSourceAndFallsBackToTheSystemPlayerWithGain()
        {
            CharacterBody caster = Railgunner();
            string wav = SharedTests.WriteWav(1000, -2000);   // a loop with sound (the bundled one is silent); the file is read once per run, first here
            using (With("PolarField.Sound", "Enabled", true))
            using (With("PolarField.Sound", "FileName", wav))
            using (With("PolarField.Sound", "Volume", 0.5f))
            {
                PressPolarField(caster);

                // The layer and the loop are AudioSources on one object, told apart by clip name.
                // The loop's clip is named after the full path WriteWav returned.
                AudioSource[] sources = GameObject.Find("SparkleTimeStopSound").GetComponents<AudioSource>();
                AudioSource layer = sources.Single(s => s.clip != null && s.clip.name == "TimeStopLayer.wav");
                AudioSource loop = sources.Single(s => s.clip != null && s.clip.name == wav);
                Assert.True(layer.isPlaying);
                Assert.True(loop.isPlaying);
                Assert.True(loop.loop);
                Assert.Equal(0.5f, loop.volume);

                // The engine's source does not move (no sound here): after 0.6 s the loop goes to winmm,
                // at half volume through a gain-scaled copy.
                Time.unscaledTime += 0.7f;
                // On this tick the module finds the engine source silent past the time limit and
                // hands the loop over.
                Module.FixedTick();

                // The engine's loop is stopped once the system player takes over, so the two never
                // play together.
                Assert.False(loop.isPlaying);
                Assert.True(Logged(LogLevel.Warning, "「极性力场」音效：改用 Windows 系统播放器播放"));
                // The copy lives in the temp folder under RallaTra_, the wav's name and a suffix.
                // Assert.Single also checks that exactly one copy exists for this file.
                byte[] played = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.GetTempPath(), "RallaTra_" + Path.GetFileNameWithoutExtension(wav) + "_*")));
                // In a plain PCM WAV, samples follow the 44-byte header, so bytes 44 and 46 hold
                // the first two 16-bit samples. The volume is folded into the data: 1000 × 0.5 =
                // 500 and −2000 × 0.5 = −1000.
                Assert.Equal(new short[] { 500, -1000 }, new[] { BitConverter.ToInt16(played, 44), BitConverter.ToInt16(played, 46) });
            }
        }

        [Fact]
        public void HH44FiresEvery0Point4SecondsDividedByAttackSpeed()
        {
            CharacterBody caster = Railgunner();
            // At attack speed 2 the expected duration is 0.4 / 2 = 0.2 s.
            caster.attackSpeed = 2f;

            FireSnipeLight shot = Enter(caster, new FireSnipeLight());

            // The base is replaced with 0.4 s on entry. Four digits of precision allow for float
            // rounding in the division.
            Assert.Equal(0.4f, shot.baseDuration);
            Assert.Equal(0.2f, shot.duration, 4);
        }

        [Fact]
        public void HH44DamageCoefficientIs3Point8()
        {
            FireSnipeLight shot = Enter(Railgunner(), new FireSnipeLight());

            Assert.Equal(3.8f, shot.damageCoefficient);
        }

        [Fact]
        public void HH44AttackSpeedScalesTheBonusPartWhenEnabled()
        {
            CharacterBody caster = Railgunner();
            caster.attackSpeed = 2f;
            using (With("HH44", "Enabled", true))
            {
                FireSnipeLight shot = Enter(caster, new FireSnipeLight());

                // 1 + 1.5 × (2 − 1) = 2.5 effective attack speed on the 0.4 s base.
                Assert.Equal(0.16f, shot.duration, 4);
            }
        }

        [Fact]
        public void HH44CritDamageMultipliesItsCritsWhenEnabled()
        {
            CharacterBody caster = Railgunner();
            CharacterBody victim = Enemy();
            using (With("HH44Crit", "Enabled", true))
            {
                // Entering the shot opens the window in which the caster's crits are boosted.
                Enter(caster, new FireSnipeLight());
                // The 40-point crit takes the victim from 100 to 40, so 60 damage was dealt: a
                // ×1.5 multiplier. The plain 10 below removes exactly 10, so only crits are
                // boosted.
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = caster.gameObject, damage = 40f, crit = true });
                Assert.Equal(40f, victim.healthComponent.health);
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = caster.gameObject, damage = 10f });
                Assert.Equal(30f, victim.healthComponent.health);
            }
        }

        /// <summary>
        /// Tests index the children by position: 0 is the vignette Image, 1 the lens with RawImage
        /// and Renderer, 2 the weak-point viewer with its Image. Changing their order breaks the
        /// scope tests.
        /// </summary>
        private static GameObject ScopeOverlayPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            new GameObject("Vignette", typeof(Image)).transform.SetParent(prefab.transform);
            new GameObject("Lens", typeof(RawImage), typeof(Renderer)).transform.SetParent(prefab.transform);
            new GameObject("WeakPoints", typeof(SniperTargetViewer), typeof(Image)).transform.SetParent(prefab.transform);
            return prefab;
        }

        [Fact]
        public void HH44ScopeHidesTheOverlayButKeepsWeakPointsAndDoesNotZoom()
        {
            CharacterBody caster = Railgunner();
            CameraTargetParams camera = caster.gameObject.AddComponent<CameraTargetParams>();

            ActiveScopeLight scope = Enter(caster, new ActiveScopeLight { scopeOverlayPrefab = ScopeOverlayPrefab("RailgunnerScopeLightOverlay") });

            // The controller's first instance is the copy of the prefab made on entry; that copy
            // is what the module changed.
            GameObject overlay = scope.overlayController.instancesList[0];
            Image vignette = overlay.transform.GetChild(0).GetComponent<Image>();
            Assert.False(vignette.enabled);
            Assert.False(overlay.transform.GetChild(1).GetComponent<RawImage>().enabled);
            Assert.False(overlay.transform.GetChild(1).GetComponent<Renderer>().enabled);
            Assert.True(overlay.transform.GetChild(2).GetComponent<Image>().enabled);
            // No camera override means the light scope does not zoom.
            Assert.Empty(camera.overrides);

            // Tick keeps stripping what comes back on.
            vignette.enabled = true;
            Time.unscaledTime += 0.05f;
            Module.Tick();
            Assert.False(vignette.enabled);
        }

        [Fact]
        public void CryochargeHitGivesFourTenSecondFrostStacks()
        {
            // Uses the game's event manager if one exists; otherwise one is made through Make, so
            // it is destroyed after the test.
            GlobalEventManager events = GlobalEventManager.instance ?? Make("GlobalEventManager").AddComponent<GlobalEventManager>();
            CharacterBody caster = Railgunner();
            CharacterBody victim = Enemy();

            // Freeze2s marks a Cryocharge hit. With a Railgunner as attacker, the victim should
            // get four Frost stacks, each timed at 10 s.
            events.OnHitEnemy(new DamageInfo { attacker = caster.gameObject, damage = 100f, damageType = DamageType.Freeze2s }, victim.gameObject);

            Assert.Equal(4, victim.GetBuffCount(DLC2Content.Buffs.Frost));
            // Every timed buff on the victim is checked, so no other timed buff may be present.
            Assert.All(victim.timedBuffs, t => Assert.Equal(10f, t.timer));
        }

        [Fact]
        public void ScopeWindUpAndWindDownTakeOneStepForTheCasterDuringTheStop()
        {
            CharacterBody caster = Railgunner();
            PressPolarField(caster);

            // Both states are entered during the caster's own stop. Their 0.5 s is cut to one
            // fixed step, so scoping in and out costs a single physics tick.
            WindUpScopeHeavy windUp = Enter(caster, new WindUpScopeHeavy { duration = 0.5f });
            WindDownScopeHeavy windDown = Enter(caster, new WindDownScopeHeavy { duration = 0.5f });

            Assert.Equal(Time.fixedDeltaTime, windUp.duration);
            Assert.Equal(Time.fixedDeltaTime, windDown.duration);
        }

        [Fact]
        public void ScopeAssetsAndCameraValuesAreWarmedUpOnceWhenARunStarts()
        {
            CharacterBody player = Railgunner();
            CameraTargetParams camera = player.gameObject.AddComponent<CameraTargetParams>();
            GameObject master = Make("RailgunnerMaster");
            master.AddComponent<CharacterMaster>().bodyInstanceObject = player.gameObject;
            master.AddComponent<PlayerCharacterMasterController>().isLocalPlayer = true;
            GameObject overlay = Make("RailgunnerScopeHeavyOverlay");
            GameObject crosshair = Make("RailgunnerScopeCrosshair");
            GameObject windupEffect = Make("RailgunnerScopeWindupEffect");
            // The catalog runs these actions when it configures each state, filling in the three
            // prefabs that match the count in the expected log line. The finally removes them so
            // later tests get unconfigured states.
            EntityStateCatalog.stateConfigurations[typeof(WindUpScopeHeavy)] = s =>
            {
                ((WindUpScopeHeavy)s).windupEffectPrefab = windupEffect;
                ((WindUpScopeHeavy)s).cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            };
            EntityStateCatalog.stateConfigurations[typeof(ActiveScopeHeavy)] = s =>
            {
                ((ActiveScopeHeavy)s).scopeOverlayPrefab = overlay;
                ((ActiveScopeHeavy)s).crosshairOverridePrefab = crosshair;
            };
            // Run.instance is replaced so the module sees a run in progress, and the finally puts
            // the old one back.
            Run before = Run.instance;
            try
            {
                Run.instance = Make("Run").AddComponent<Run>();

                // The first Tick inside a run does the warm-up: it logs the count, builds a copy
                // of the heavy overlay and adds one camera override.
                Module.Tick();

                Assert.True(Logged(LogLevel.Info, "开镜预热完成：已提前建出 3 个开镜资源"));
                Assert.NotNull(GameObject.Find("RailgunnerScopeHeavyOverlay(Clone)"));
                Assert.Single(camera.overrides);
                // Two frames later the override is gone, so the warm-up's zoom lasts only a frame
                // or two.
                Time.frameCount += 2;
                Module.Tick();
                Assert.Empty(camera.overrides);
                // After a second of unscaled time, the next Tick destroys the warmed copies;
                // DestroyQueued makes that visible to the lookup.
                Time.unscaledTime += 1f;
                Module.Tick();
                UnityEngine.Object.DestroyQueued();
                Assert.Null(GameObject.Find("RailgunnerScopeHeavyOverlay(Clone)"));
            }
            finally
            {
                EntityStateCatalog.stateConfigurations.Remove(typeof(WindUpScopeHeavy));
                EntityStateCatalog.stateConfigurations.Remove(typeof(ActiveScopeHeavy));
                Run.instance = before;
            }
        }

        [Fact]
        public void RailgunnerCritChanceTurnsIntoTwiceAsMuchCritDamage()
        {
            CharacterBody caster = Railgunner();
            caster.bodyFlags = CharacterBody.BodyFlags.ConvertCritChanceToCritDamage;
            caster.baseCrit = 30f;

            caster.RecalculateStats();

            // The 30 % chance counts twice toward crit damage, 2 + 0.30 × 2 = 2.6, and the chance
            // itself drops to 0.
            Assert.Equal(2.6f, caster.critMultiplier, 4);
            Assert.Equal(0f, caster.crit);
        }
        // ---- the rules the jobs rest on ----

        [Fact]
        public void PolarFieldOffLetsTheDeviceBeThrownAndKeepsItsCooldown()
        {
            CharacterBody caster = Railgunner();
            using (With("PolarField", "Enabled", false))
            {
                PressPolarField(caster);
                GenericSkill utility = caster.skillLocator.utility;
                // The 0.5 s override comes through unchanged here, unlike the fixed 2 s when the
                // tweak is on.
                utility.overriddenRechargeInterval = 0.5f;

                Assert.False(TimeStop.IsActive);
                GameObject thrown = GameObject.Find("RailgunnerMineAlt(Clone)");
                Assert.NotNull(thrown);
                // The thrown clone was made by the projectile call, not by Make, so it is added
                // here for Dispose.
                _made.Add(thrown);
                Assert.Equal(0.5f, utility.CalculateFinalRechargeInterval());
            }
        }

        [Fact]
        public void AtExpiryTheStopSpendsOneChargeForOneMoreSecondAndEndsWithoutChargesOrAutoExtend()
        {
            CharacterBody caster = Railgunner();
            GenericSkill utility = caster.skillLocator.utility;
            PressPolarField(caster);

            // The stop lasts one second. At 1.01 s, FixedTick finds it expired, spends one charge
            // (5 to 4) and keeps it running another second.
            Time.unscaledTime += 1.01f;
            Module.FixedTick();
            Assert.True(TimeStop.IsActive);
            Assert.Equal(4, utility.stock);

            // With no charge left, the next expiry ends the stop.
            utility.stock = 0;
            Time.unscaledTime += 1.01f;
            Module.FixedTick();
            Assert.False(TimeStop.IsActive);

            // The stock is back at five, so in the AutoExtend-off case the stop cannot be ending
            // merely because the stock is empty.
            utility.stock = 5;
            using (With("PolarField", "AutoExtend", false))
            {
                PressPolarField(caster);
                Time.unscaledTime += 1.01f;
                // With AutoExtend off, expiry ends the stop at once and takes no charge.
                Module.FixedTick();
                Assert.False(TimeStop.IsActive);
                Assert.Equal(5, utility.stock);
            }
        }

        [Fact]
        public void TheStopEndsWhenTheCasterDies()
        {
            CharacterBody caster = Railgunner();
            PressPolarField(caster);

            caster.healthComponent.health = 0f;
            // Zero health counts as dead, and the next FixedTick ends the stop.
            Module.FixedTick();

            Assert.False(TimeStop.IsActive);
        }

        [Fact]
        public void TheKeyThatEndedTheStopMustBeReleasedBeforeTheSkillRunsAgain()
        {
            CharacterBody caster = Railgunner();
            GenericSkill utility = caster.skillLocator.utility;
            PressPolarField(caster);
            // Holding skill3 while the next press ends the stop leaves that key down after the
            // stop is over.
            caster.inputBank.skill3.down = true;
            Assert.False(utility.ExecuteIfReady());

            Module.FixedTick();
            // While the key stays held, FixedTick keeps the skill locked and no charge is spent.
            Assert.False(utility.ExecuteIfReady());
            Assert.Equal(5, utility.stock);

            // Releasing the key and ticking once clears the lock; the skill then runs and spends a
            // charge, 5 to 4.
            caster.inputBank.skill3.down = false;
            Module.FixedTick();
            Assert.True(utility.ExecuteIfReady());
            Assert.Equal(4, utility.stock);
        }

        [Fact]
        public void OnlyTheCastersUtilityShowsTheGrayscaleIconDuringTheStop()
        {
            CharacterBody caster = Railgunner();
            // Both Railgunners share one skill definition. The other's icon staying put shows the
            // grey icon is set on the caster's slot only.
            CharacterBody other = Railgunner();
            Sprite original = caster.skillLocator.utility.icon;

            PressPolarField(caster);

            Assert.Equal("texSparklePolarFieldGrayscaleIcon", caster.skillLocator.utility.icon.name);
            Assert.Equal(original, other.skillLocator.utility.icon);
            TimeStop.End();
            Assert.Equal(original, caster.skillLocator.utility.icon);
        }

        [Fact]
        public void PlayerProjectilesAndAllProjectilesWithFreezeProjectilesOffKeepMoving()
        {
            CharacterBody caster = Railgunner();
            // Each projectile gets a controller, a team filter and the ProjectileSimple that a
            // stop disables. Start is called by hand because no frames run.
            ProjectileSimple Projectile(TeamIndex team)
            {
                GameObject go = Make("Projectile(Clone)");
                ProjectileController controller = go.AddComponent<ProjectileController>();
                go.AddComponent<TeamFilter>().teamIndex = team;
                ProjectileSimple simple = go.AddComponent<ProjectileSimple>();
                controller.Start();
                return simple;
            }
            ProjectileSimple own = Projectile(TeamIndex.Player);
            ProjectileSimple enemy = Projectile(TeamIndex.Monster);

            PressPolarField(caster);
            Assert.True(own.enabled);
            // The caster's Player-team projectile keeps flying; only the other team's is disabled.
            Assert.False(enemy.enabled);
            TimeStop.End();

            using (With("PolarField", "FreezeProjectiles", false))
            {
                // Made before the press, so it exists when the stop begins and would be frozen if
                // the switch were on.
                ProjectileSimple late = Projectile(TeamIndex.Monster);
                PressPolarField(caster);
                Assert.True(late.enabled);
            }
        }

        [Fact]
        public void TheCasterIgnoresFallDamageUntilTwoSecondsAfterTheStop()
        {
            CharacterBody caster = Railgunner();
            PressPolarField(caster);
            Assert.True(caster.HasBuff(GlobalEventManager.IgnoreFallDamage));

            TimeStop.End();
            // One second after End the immunity remains. After another 1.1 s, 2.1 s in all, it is
            // gone, so the release comes two seconds after the end.
            Time.unscaledTime += 1f;
            Module.FixedTick();
            Assert.True(caster.HasBuff(GlobalEventManager.IgnoreFallDamage));
            Time.unscaledTime += 1.1f;
            Module.FixedTick();
            Assert.False(caster.HasBuff(GlobalEventManager.IgnoreFallDamage));

            // Another caster's stop begun while this release is pending leaves no immunity behind.
            CharacterBody next = Railgunner();
            // The caster's release is still pending when the next Railgunner's stop begins. After
            // 2.1 s neither body keeps the buff.
            PressPolarField(caster);
            TimeStop.End();
            PressPolarField(next);
            TimeStop.End();
            Time.unscaledTime += 2.1f;
            Module.FixedTick();
            Assert.False(caster.HasBuff(GlobalEventManager.IgnoreFallDamage));
            Assert.False(next.HasBuff(GlobalEventManager.IgnoreFallDamage));

            using (With("PolarField", "IgnoreFallDamage", false))
            {
                PressPolarField(caster);
                Assert.False(caster.HasBuff(GlobalEventManager.IgnoreFallDamage));
            }
        }

        [Fact]
        public void OtherBulletStatesAndHH44WithFireRateOffKeepTheirValues()
        {
            CharacterBody caster = Railgunner();
            // Attack speed 2 halves a base duration: the generic bullet state's 1 s becomes 0.5 s.
            caster.attackSpeed = 2f;

            GenericBulletBaseState other = Enter(caster, new GenericBulletBaseState { baseDuration = 1f, damageCoefficient = 4f });
            Assert.Equal(0.5f, other.duration);
            // Only FireSnipeLight's damage is changed; the generic state keeps its 4.
            Assert.Equal(4f, other.damageCoefficient);
            using (With("HH44FireRate", "Enabled", false))
            {
                FireSnipeLight shot = Enter(caster, new FireSnipeLight());
                // With the fire-rate switch off the base is not replaced. At speed 2 the shot
                // takes 0.25 s instead of 0.4 / 2 = 0.2 s.
                Assert.Equal(0.25f, shot.duration);
            }
        }

        [Fact]
        public void HH44CritBonusSkipsOtherAttackersAndHitsAfterTheWindow()
        {
            CharacterBody caster = Railgunner();
            CharacterBody other = Railgunner();
            CharacterBody victim = Enemy();
            using (With("HH44Crit", "Enabled", true))
            {
                Enter(caster, new FireSnipeLight());
                // Another Railgunner's 10-point crit takes exactly 10 from 100, even while the
                // caster's window is open.
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = other.gameObject, damage = 10f, crit = true });
                Assert.Equal(90f, victim.healthComponent.health);
                // 0.3 s of game time later the window has closed, so the caster's own 10-point
                // crit takes only 10.
                Time.time += 0.3f;
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = caster.gameObject, damage = 10f, crit = true });
                Assert.Equal(80f, victim.healthComponent.health);
            }
        }

        [Fact]
        public void HeavyScopeKeepsItsOverlayAndZoom()
        {
            CharacterBody caster = Railgunner();
            CameraTargetParams camera = caster.gameObject.AddComponent<CameraTargetParams>();

            ActiveScopeHeavy scope = Enter(caster, new ActiveScopeHeavy { scopeOverlayPrefab = ScopeOverlayPrefab("RailgunnerScopeHeavyOverlay") });

            // The heavy scope keeps its vignette and adds one camera override, its zoom.
            Assert.True(scope.overlayController.instancesList[0].transform.GetChild(0).GetComponent<Image>().enabled);
            Assert.Single(camera.overrides);
        }

        [Fact]
        public void WithoutKeepWeakPointsTheWholeOverlayGoesAndRemoveScopeCrosshairDropsTheCrosshair()
        {
            CharacterBody caster = Railgunner();
            using (With("HH44Scope", "KeepWeakPoints", false))
            using (With("HH44Scope", "RemoveScopeCrosshair", true))
            {
                ActiveScopeLight scope = Enter(caster, new ActiveScopeLight
                {
                    scopeOverlayPrefab = ScopeOverlayPrefab("RailgunnerScopeLightOverlay"),
                    crosshairOverridePrefab = Make("RailgunnerScopeCrosshair"),
                });

                // With KeepWeakPoints off, the weak-point Image is hidden too. With
                // RemoveScopeCrosshair on, the crosshair request is disposed as soon as the state
                // is entered.
                Assert.False(scope.overlayController.instancesList[0].transform.GetChild(2).GetComponent<Image>().enabled);
                Assert.True(scope.crosshairOverrideRequest.disposed);
            }
        }

        [Fact]
        public void FrostNeedsACryochargeHitFromARailgunnerAndTheSwitchOn()
        {
            GlobalEventManager events = GlobalEventManager.instance ?? Make("GlobalEventManager").AddComponent<GlobalEventManager>();
            CharacterBody caster = Railgunner();
            CharacterBody commando = Body("CommandoBody", TeamIndex.Player);
            CharacterBody victim = Enemy();

            // Each of the three hits lacks one condition: the Freeze2s flag, a Railgunner
            // attacker, or the switch. None may give Frost, so the count stays 0.
            events.OnHitEnemy(new DamageInfo { attacker = caster.gameObject, damage = 100f }, victim.gameObject);
            events.OnHitEnemy(new DamageInfo { attacker = commando.gameObject, damage = 100f, damageType = DamageType.Freeze2s }, victim.gameObject);
            using (With("Cryocharge", "Enabled", false))
            {
                events.OnHitEnemy(new DamageInfo { attacker = caster.gameObject, damage = 100f, damageType = DamageType.Freeze2s }, victim.gameObject);
            }

            Assert.Equal(0, victim.GetBuffCount(DLC2Content.Buffs.Frost));
        }

        [Fact]
        public void ScopeAnimationsKeepTheirLengthOutsideTheStopForOthersAndWithTheSwitchesOff()
        {
            CharacterBody caster = Railgunner();
            CharacterBody other = Railgunner();
            // Outside any stop, the wind-up keeps its 0.5 s.
            Assert.Equal(0.5f, Enter(caster, new WindUpScopeHeavy { duration = 0.5f }).duration);

            PressPolarField(caster);
            // During the caster's stop, another Railgunner's wind-up is not cut.
            Assert.Equal(0.5f, Enter(other, new WindUpScopeHeavy { duration = 0.5f }).duration);
            using (With("Scope", "InstantScopeDuringTimeStop", false))
            using (With("Scope", "InstantScopeExitDuringTimeStop", false))
            {
                // With both switches off, even the caster keeps full-length wind-up and wind-down.
                Assert.Equal(0.5f, Enter(caster, new WindUpScopeHeavy { duration = 0.5f }).duration);
                Assert.Equal(0.5f, Enter(caster, new WindDownScopeHeavy { duration = 0.5f }).duration);
            }
        }

        [Fact]
        public void AttackRecoveryResetSparesOtherStatesAndResetsReloadOnlyWhenAsked()
        {
            CharacterBody caster = Railgunner();
            // A Reload machine is added so the test can see whether the stop touches reloading.
            EntityStateMachine reload = Machine(caster.gameObject, "Reload");
            Enter(caster, new WindUpScopeHeavy());
            reload.SetNextState(new EntityStates.Railgunner.Reload.Reloading());

            PressPolarField(caster);
            // A scope wind-up on Weapon is left alone by the stop, and Reloading likewise stays.
            Assert.IsType<WindUpScopeHeavy>(EntityStateMachine.FindByCustomName(caster.gameObject, "Weapon").state);
            Assert.IsType<EntityStates.Railgunner.Reload.Reloading>(reload.state);
            TimeStop.End();

            using (With("AttackRecovery", "ResetReload", true))
            {
                PressPolarField(caster);
                // With ResetReload on, the stop sends the Reload machine back to Idle.
                Assert.IsType<Idle>(reload.state);
            }
        }

        [Fact]
        public void SoundsFollowTheirSwitchesAndTheGameVolume()
        {
            CharacterBody caster = Railgunner();
            // The stand-in's sources play until stopped: start from silence.
            PressPolarField(caster);
            TimeStop.End();
            // The sound object outlives the stop, so its sources can be read after End and reused
            // for the later presses.
            AudioSource[] sources = GameObject.Find("SparkleTimeStopSound").GetComponents<AudioSource>();
            foreach (AudioSource source in sources) source.Stop();

            using (With("PolarField.Sound.Layer", "Enabled", false))
            {
                PressPolarField(caster);
                // With the layer switch off, no source starts.
                Assert.All(sources, s => Assert.False(s.isPlaying));
            }
            TimeStop.End();

            float master = AudioManager.volumeMaster;
            // A master volume of 0 also keeps every source silent; the finally puts the volume
            // back for other tests.
            AudioManager.volumeMaster = 0f;
            try
            {
                PressPolarField(caster);
                Assert.All(sources, s => Assert.False(s.isPlaying));
            }
            finally
            {
                AudioManager.volumeMaster = master;
            }
        }

        [Fact]
        public void CritConversionStaysOneToOneForOtherBodiesAndWhenSwitchedOff()
        {
            CharacterBody sniper = Body("SniperBody", TeamIndex.Player);
            sniper.bodyFlags = CharacterBody.BodyFlags.ConvertCritChanceToCritDamage;
            sniper.baseCrit = 30f;
            sniper.RecalculateStats();
            // A non-Railgunner with the same flag and 30 % chance converts one to one: 2 + 0.30 =
            // 2.3.
            Assert.Equal(2.3f, sniper.critMultiplier, 4);

            CharacterBody caster = Railgunner();
            caster.bodyFlags = CharacterBody.BodyFlags.ConvertCritChanceToCritDamage;
            caster.baseCrit = 30f;
            using (With("CritConversion", "Enabled", false))
            {
                caster.RecalculateStats();
                // With the switch off, the Railgunner falls back to the same 2.3.
                Assert.Equal(2.3f, caster.critMultiplier, 4);
            }
        }
    }
}

