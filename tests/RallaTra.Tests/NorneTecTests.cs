/*
 * Tests the NorneTec False Son tweaks against game types loaded by a shared plugin fixture. The
 * constructor calls Content.Load, which builds and registers the skill defs, projectile prefabs,
 * buffs and item that the patched code looks up, and only does so on its first call. Each test
 * builds its own bodies at a fresh position from Spot, enters entity states or runs skills,
 * asserts the result, and then destroys its objects. Settings are flipped through With and set
 * back afterwards. Patches that only tests need go onto TestHarmony once, guarded by static flags.
 * ModuleTick drives the module's per-frame work.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.FalseSon;
using HarmonyLib;
using NorneTec;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    /// <summary>
    /// The collection puts these tests with the others that share PluginFixture. xUnit runs a
    /// collection's tests one after another, so the static coefficients, Time.time and the patch
    /// flags below are never touched by two tests at once.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class NorneTecTests
    {
        /// <summary>
        /// Harmony instance with its own id. It carries only the patches applied from these tests:
        /// the refund, slam lightning, rework and BlastSpy patches.
        /// </summary>
        private static readonly Harmony TestHarmony = new Harmony("rallatra.tests.nornetec");
        /// <summary>
        /// These flags are static because xUnit makes a new class instance per test. Each patch is
        /// therefore applied at most once in the whole run, by whichever test reaches it first.
        /// </summary>
        private static bool _refundPatched;
        private static bool _lightningPatched;
        private static bool _reworkPatched;
        private static bool _blastSpyPatched;
        /// <summary>
        /// Written by BlastSpy after every BlastAttack.Fire, so it holds only the most recent
        /// blast. Tests read it right after the blast they care about.
        /// </summary>
        private static DamageTypeCombo _lastBlastType;
        /// <summary>
        /// Bumped on every Spot call and never reset, so no two calls in a run return the same
        /// position.
        /// </summary>
        private static int _nextSpot;

        /// <summary>
        /// Gives the tests the shared Config, Log, Modules and Plugin.
        /// </summary>
        private readonly PluginFixture _fixture;

        /// <summary>
        /// xUnit injects the collection fixture here. Content.Load runs on every construction but
        /// returns at once after the first.
        /// </summary>
        public NorneTecTests(PluginFixture fixture)
        {
            _fixture = fixture;
            Content.Load();
        }

        /// <summary>The game content these tweaks look up: False Son's skill defs, the spike and its lightning, LunarRuin, Luminous Shot.</summary>
        private static class Content
        {
            /// <summary>
            /// Filled by Load and kept for the whole run. Tests edit some of these defs in place,
            /// such as coefficients and stock, so later tests see those edits.
            /// </summary>
            public static SkillDef Spikes, Stake, Primary, Utility, MeridiansWill, Special, SpecialAlt;
            public static GameObject SpikePrefab, LightningPrefab;
            public static BuffDef LunarRuin, LuminousCharge;
            public static ItemDef LuminousShot;
            /// <summary>
            /// Set before any registration, so a second Load returns even if the first one threw
            /// partway through.
            /// </summary>
            private static bool _loaded;

            /// <summary>
            /// SkillCatalog.Init runs only after all seven skill defs are registered. The def-edit
            /// tests call Init again and expect changed values, so the values set here are the ones
            /// before those edits.
            /// </summary>
            public static void Load()
            {
                if (_loaded) return;
                _loaded = true;
                Spikes = Def("FalseSonLunarSpikes", "FALSESON_SECONDARY_NAME", typeof(LunarSpikes), 4f, 4);
                Stake = Def("FalseSonLunarStake", "FALSESON_SECONDARY_ALT1_NAME", typeof(LunarStake), 4f, 1);
                // These four flags start true so LunarStakeSprintClearsTheSprintAndKeyPressFlags
                // can see them cleared after Init.
                Stake.canceledFromSprinting = true;
                Stake.cancelSprintingOnActivation = true;
                Stake.forceSprintDuringState = true;
                Stake.mustKeyPress = true;
                Primary = Def("FalseSonClubSwing", "FALSESON_PRIMARY_NAME", typeof(ClubSwing), 4f, 1);
                // The icon gets a name so the icon test can tell the primary's own icon from the
                // charged slam icon by name alone.
                Primary.icon = new Sprite { name = "texFalseSonPrimary" };
                Utility = Def("FalseSonStepBrothers", "FALSESON_UTILITY_NAME", typeof(StepBrothers), 8f, 2);
                MeridiansWill = Def("FalseSonMeridiansWill", "FALSESON_UTILITY_ALT1_NAME", typeof(MeridiansWillTeleport), 12f, 1);
                Special = Def("FalseSonLaserFather", "FALSESON_SPECIAL_NAME", typeof(LaserFather), 12f, 1);
                SpecialAlt = Def("FalseSonLaserBurst", "FALSESON_SPECIAL_ALT1_NAME", typeof(LaserFatherBurstPrep), 12f, 1);
                SkillCatalog.Init();

                // The lightning carries GenericSecondary. The laser strike test checks this prefab
                // is still unchanged afterwards, so the strike's LunarRuin type must land on its
                // own object, not on this shared prefab.
                LightningPrefab = new GameObject("LunarStakeLightning", typeof(ProjectileController), typeof(ProjectileDamage));
                LightningPrefab.GetComponent<ProjectileDamage>().damageType = DamageTypeCombo.GenericSecondary;
                // The spike's lightning controller points at the lightning prefab as its child
                // projectile. LunarSpikes.projectilePrefab then makes every spike state fire this
                // object.
                SpikePrefab = new GameObject("LunarSpikeProjectile", typeof(ProjectileController), typeof(LunarStakesLightningController));
                SpikePrefab.GetComponent<LunarStakesLightningController>().childProjectilePrefab = LightningPrefab;
                ProjectileCatalog.Register(SpikePrefab);
                LunarSpikes.projectilePrefab = SpikePrefab;

                // These buffs and the item are registered under the names the module looks them up
                // by.
                LunarRuin = Buff("LunarRuin");
                LuminousCharge = Buff("IncreasePrimaryDamageBuff");
                LuminousShot = ScriptableObject.CreateInstance<ItemDef>();
                LuminousShot.name = "IncreasePrimaryDamage";
                LuminousShot.nameToken = "ITEM_INCREASEPRIMARYDAMAGE_NAME";
                ItemCatalog.Register(LuminousShot);
            }

            /// <summary>
            /// Builds one registered SkillDef from a name, token, entry state, recharge interval
            /// and stock. For example, Spikes gets a 4 s recharge and 4 stock, which the module's
            /// tweak later turns into 11 s with rechargeStock 4.
            /// </summary>
            private static SkillDef Def(string name, string token, Type state, float interval, int maxStock)
            {
                SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
                def.skillName = name;
                def.skillNameToken = token;
                def.activationState = new SerializableEntityStateType(state);
                def.baseRechargeInterval = interval;
                def.baseMaxStock = maxStock;
                SkillCatalog.Register(def);
                return def;
            }

            /// <summary>
            /// Every buff made here can stack. The method returns whatever BuffCatalog.Register
            /// returns, not necessarily the instance it created.
            /// </summary>
            private static BuffDef Buff(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = true;
                return BuffCatalog.Register(def);
            }
        }

        // ---------- stand-in game objects ----------

        /// <summary>A spot of its own for each test, far from other tests' bodies.</summary>
        private static Vector3 Spot() => new Vector3(50000f + 1000f * _nextSpot++, 0f, 0f);

        /// <summary>
        /// The body carries the FALSESON_BODY_NAME token, the player team, a motor, input aimed
        /// along +z, a skill locator and health. The swing tests show a different token turns the
        /// tweaks off, while a null token with the object name FalseSonBody still counts.
        /// </summary>
        private static CharacterBody FalseSon(Vector3 position, string name = "FalseSonBody")
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseNameToken = "FALSESON_BODY_NAME";
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            go.AddComponent<SkillLocator>();
            go.AddComponent<HealthComponent>();
            return body;
        }

        /// <summary>
        /// Monster-team target with 1000 health by default. The HurtBox is linked to its
        /// HealthComponent so blasts, target searches and strikes can find and damage it. The
        /// health asserts subtract from this starting value.
        /// </summary>
        private static HurtBox Enemy(Vector3 position, float health = 1000f)
        {
            GameObject go = new GameObject("LemurianBody");
            go.transform.position = position;
            go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            HealthComponent healthComponent = go.AddComponent<HealthComponent>();
            healthComponent.health = health;
            HurtBox hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.teamIndex = TeamIndex.Monster;
            return hurtBox;
        }

        /// <summary>
        /// Adds a GenericSkill, assigns the def, and lets the slot lambda store it in the matching
        /// SkillLocator slot. The module can then find it through the locator, for example
        /// locator.utility.
        /// </summary>
        private static GenericSkill Skill(CharacterBody body, SkillDef def, Func<SkillLocator, GenericSkill, GenericSkill> slot)
        {
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            skill.baseSkill = def;
            skill.AssignSkill(def);
            slot(body.skillLocator, skill);
            return skill;
        }

        /// <summary>
        /// Each call adds another EntityStateMachine with Idle as its main state, then sets the
        /// given state. Tests read the state's fields right after this returns, so the state's
        /// entry hooks have already run. The state instance is returned so those fields can be
        /// checked.
        /// </summary>
        private static T Enter<T>(CharacterBody body, T state) where T : EntityState
        {
            EntityStateMachine machine = body.gameObject.AddComponent<EntityStateMachine>();
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            machine.SetNextState(state);
            return state;
        }

        /// <summary>
        /// Sets level 2 and puts bonusHealth into levelMaxHealth, then recalculates before adding
        /// the controller, so the bonus health exists when growth is computed. For example, 260
        /// gives growth 5 and 1000 gives growth 9.
        /// </summary>
        private static FalseSonController Controller(CharacterBody body, float bonusHealth)
        {
            body.level = 2f;
            body.levelMaxHealth = bonusHealth;
            body.RecalculateStats();
            return body.gameObject.AddComponent<FalseSonController>();
        }

        /// <summary>
        /// Counts only laser-strike projectiles owned by this body, identified by the
        /// SST_LaserStrikeLightning name prefix. Spikes and other projectiles are not counted.
        /// </summary>
        private static int Strikes(CharacterBody body) =>
            UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(p => p.owner == body.gameObject && p.name.StartsWith("SST_LaserStrikeLightning"));

        /// <summary>
        /// Destroys the whole GameObject behind each component, then flushes the queue with
        /// DestroyQueued. This keeps a later test's FindObjectsOfType from seeing this test's
        /// bodies or projectiles.
        /// </summary>
        private static void Destroy(params Component[] parts)
        {
            foreach (Component part in parts) UnityEngine.Object.Destroy(part.gameObject);
            UnityEngine.Object.DestroyQueued();
        }

        /// <summary>
        /// Bind hands back the entry already bound under FalseSon/key, so default(T) does not
        /// replace the module's own value.
        /// </summary>
        private ConfigEntry<T> Entry<T>(string key) => _fixture.Config.Bind("FalseSon", key, default(T), "");

        /// <summary>Runs the body with the setting at value, then puts the setting back.</summary>
        private void With<T>(string key, T value, Action body) => TestKit.With(Entry<T>(key), value, body);

        /// <summary>One frame of the module's Tick, as RallaTraPlugin.Update runs it.</summary>
        private void ModuleTick()
        {
            // If the fixture lists the module, its Tick is called through reflection. Otherwise
            // the plugin's non-public Update is invoked, and AccessTools.all lets it be found.
            if (_fixture.Modules.TryGetValue("NorneTec.FalseSonModule", out object module))
                module.GetType().GetMethod("Tick").Invoke(module, null);
            else
                _fixture.Plugin.GetType().GetMethod("Update", AccessTools.all).Invoke(_fixture.Plugin, null);
        }

        // ---------- start ----------

        [Fact]
        public void ModuleLoadsWithEveryPatchAndNoWarning()
        {
            // Finds the module's load line in the captured log. A missing line gives -1 and fails
            // the next assert.
            int loaded = _fixture.Log.FindIndex(e => e.Data.ToString().StartsWith("NorneTec v1.0.0 已加载。"));
            Assert.True(loaded >= 0);
            // The load line must also list the charged slam icon option.
            Assert.Contains("[重击图标:可用时换图标]", _fixture.Log[loaded].Data.ToString());
            // The module's own lines: back from its load line to the module before it.
            int first = loaded;
            while (first > 0 && !System.Text.RegularExpressions.Regex.IsMatch(_fixture.Log[first - 1].Data.ToString(), @"^\S+ v[\d.]+ 已加载")) first--;
            // The lines from just after the previous module's load line up to, but not including,
            // this module's load line.
            var own = _fixture.Log.GetRange(first, loaded - first);
            Assert.Contains(own, e => e.Data.ToString() == "补丁已挂载：GenericSkill.icon <- IconPostfix（蓄力重击可用时主技能显示重击图标）");
            // At least 49 patch-mounted lines, so a module that mounts more still passes.
            Assert.True(own.Count(e => e.Data.ToString().StartsWith("补丁已挂载")) >= 49);
            Assert.DoesNotContain(own, e => e.Level == LogLevel.Warning || e.Level == LogLevel.Error);
        }

        // ---------- one test per job ----------

        [Fact]
        public void ChargedSlamChargeHalvesChargeTimeAnimationAndAltGate()
        {
            CharacterBody body = FalseSon(Spot());
            Animator animator = body.gameObject.AddComponent<Animator>();
            // chargeDuration 1 is expected to become 0.5 on entry, and the animator playback rate
            // 2, which is one over the halved duration.
            ClubSwing3 charge = Enter(body, new ClubSwing3 { chargeDuration = 1f, animator = animator });
            // This second Enter adds a second state machine. The ClubSwing's alternate cooldown of
            // 1 is expected to be halved to 0.5.
            ClubSwing swing = Enter(body, new ClubSwing { secondaryAltCooldownDuration = 1f });

            Assert.Equal(0.5f, charge.chargeDuration, 3);
            Assert.Equal(2f, animator.GetFloat(ClubSwing3.ChargeSwingPlaybackRateHash), 3);
            Assert.Equal(0.5f, swing.secondaryAltCooldownDuration, 3);
            Destroy(body);
        }

        [Fact]
        public void SlamAirNoHopKeepsTheFallSpeed()
        {
            CharacterBody body = FalseSon(Spot());
            // The body is airborne and falling at y = -3 when the pre-slam starts. The tweak must
            // leave all three velocity components as they were, with no upward hop.
            body.characterMotor.isGrounded = false;
            body.characterMotor.velocity = new Vector3(1f, -3f, 2f);
            Enter(body, new PreClubGroundSlam());

            Assert.Equal(new Vector3(1f, -3f, 2f), body.characterMotor.velocity);
            Destroy(body);
        }

        [Fact]
        public void LunarStakeSprintClearsTheSprintAndKeyPressFlags()
        {
            // Init runs again so the module's def edits apply to the Stake flags that Load set to
            // true.
            SkillCatalog.Init();

            Assert.False(Content.Stake.canceledFromSprinting);
            Assert.False(Content.Stake.cancelSprintingOnActivation);
            Assert.False(Content.Stake.forceSprintDuringState);
            Assert.False(Content.Stake.mustKeyPress);
        }

        [Fact]
        public void StepBrothersHitRefundGivesHalfAChargeOnTheFirstHit()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill utility = Skill(body, Content.Utility, (l, s) => l.utility = s);
            // Stock 0 and the recharge stopwatch at 0, so any refund shows up as stopwatch
            // progress.
            utility.stock = 0;
            // The enemy sits one unit to the right of the core, inside the dash's reach.
            HurtBox enemy = Enemy(body.corePosition + Vector3.right);

            // Off by default: the first hit refunds nothing.
            StepBrothers first = Enter(body, new StepBrothers());
            // One fixed step is enough for the dash to hit. With the setting off the stopwatch
            // stays at 0.
            first.FixedUpdate();
            Assert.True(first.hasHit);
            Assert.Equal(0f, utility.rechargeStopwatch, 3);

            With("StepBrothersRefundEnabled", true, () =>
            {
                // The refund patch is applied lazily, once for the run.
                if (!_refundPatched)
                {
                    _refundPatched = true;
                    StepBrothersHitRefund.Patch(TestHarmony);
                }
                StepBrothers dash = Enter(body, new StepBrothers());
                dash.FixedUpdate();
                // Two steps on the same dash still refund only once. Half of the 8 s utility
                // interval is 4 s on the stopwatch.
                dash.FixedUpdate();
            });

            Assert.Equal(8f * 0.5f, utility.rechargeStopwatch, 3);
            Destroy(body, enemy);
        }

        [Fact]
        public void StepBrothersDamageBlastsAt300Percent()
        {
            // The coefficient starts at 2 so the assert shows entry sets it to 3 no matter what it
            // held before.
            StepBrothers.damageCoefficient = 2f;
            CharacterBody body = FalseSon(Spot());
            HurtBox enemy = Enemy(body.corePosition + Vector3.right);
            StepBrothers dash = Enter(body, new StepBrothers());
            dash.FixedUpdate();

            Assert.Equal(3f, StepBrothers.damageCoefficient, 3);
            // Only the dash's blast lands, so health drops by three times body.damage.
            Assert.Equal(1000f - body.damage * 3f, enemy.healthComponent.health, 2);
            Destroy(body, enemy);
        }

        [Fact]
        public void GrowthByLevelTakesGrowthFromBonusHealthAndFeedsTheSpecial()
        {
            CharacterBody body = FalseSon(Spot());
            // 260 bonus health gives growth 5. With laserBurstStockStatValue 2 the extra special
            // stock is 5 / 2 = 2 by integer division.
            FalseSonController controller = Controller(body, 260f);
            controller.laserBurstStockStatValue = 2;
            controller.Update();

            Assert.Equal(5, controller.growthLevel);
            Assert.Equal(5 / 2, body.extraSpecialFromSkill);
            Destroy(body);
        }

        [Fact]
        public void GrowthTamperingStatsDoublesTheArmorBonus()
        {
            CharacterBody body = FalseSon(Spot());

            // Index 3 is expected to give 2 × 2.5 × 2 = 10, twice the 2 × 2.5 the regen test
            // expects for index 2.
            Assert.Equal(2f * 2.5f * 2f, body.ComputeTamperedHeartBonus(3, 2), 3);
            Destroy(body);
        }

        [Fact]
        public void LunarSpikesDumpFiresEveryStockAtOnce()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            // ExecuteIfReady needs a state machine to put the LunarSpikes state into.
            secondary.stateMachine = body.gameObject.AddComponent<EntityStateMachine>();
            secondary.stock = 4;
            // With 4 stock, one activation fires four spikes and empties the stock. The aim
            // direction is left at +z.
            Assert.True(secondary.ExecuteIfReady());

            Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(p => p.owner == body.gameObject));
            Assert.Equal(0, secondary.stock);
            Assert.Equal(Vector3.forward, body.inputBank.aimDirection);
            Destroy(body);
        }

        [Fact]
        public void LunarSpikesLuminousShotChargesOncePerDumpedSpike()
        {
            CharacterBody body = FalseSon(Spot());
            // The master gets an Inventory so body.inventory resolves and can take the item.
            body.master = new GameObject("FalseSonMaster", typeof(Inventory)).AddComponent<CharacterMaster>();
            body.inventory.GiveItem(Content.LuminousShot);
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            secondary.stock = 3;
            Enter(body, new LunarSpikes());

            // Three dumped spikes give three stacks of the charge buff, one per spike.
            Assert.Equal(3, body.GetBuffCount(Content.LuminousCharge));
            Destroy(body, body.master);
        }

        [Fact]
        public void LunarSpikesCooldownTakes11sAndRestores4()
        {
            // After Init the spikes recharge in 11 s, and each recharge brings back all 4 stock at
            // once.
            SkillCatalog.Init();

            Assert.Equal(11f, Content.Spikes.baseRechargeInterval, 3);
            Assert.Equal(4, Content.Spikes.rechargeStock);
        }

        [Fact]
        public void SharedStrikeCounterStrikesOncePerInterval()
        {
            CharacterBody body = FalseSon(Spot());
            HurtBox enemy = Enemy(body.corePosition + new Vector3(0f, 0f, 20f));
            // Time.time is moved 10 s forward, so the strike interval is already open, whatever
            // earlier tests left behind.
            Time.time += 10f;
            SharedStrikeCounter.Contribute(body, 1f);
            Assert.Equal(0, Strikes(body));
            // The total of 1.6 crosses the strike point where 1.0 alone did not, so exactly one
            // strike fires, at the enemy 20 units ahead.
            SharedStrikeCounter.Contribute(body, 0.6f);

            Assert.Equal(1, Strikes(body));
            Destroy(body, enemy);
        }

        [Fact]
        public void LaserFatherStrikeDropsLightningWithLunarRuinAtTheNearestEnemy()
        {
            CharacterBody body = FalseSon(Spot());
            HurtBox enemy = Enemy(body.corePosition + new Vector3(0f, 0f, 30f));
            // Entering the charged laser fires one strike at once, which the Single call below
            // picks out.
            LaserFatherCharged laser = Enter(body, new LaserFatherCharged());

            ProjectileController strike = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .Single(p => p.owner == body.gameObject && p.name.StartsWith("SST_LaserStrikeLightning"));
            // After 1.48 s of fixed steps there is still one strike, and at 1.52 s there are two.
            // Strikes are therefore paced by the fixed steps run in the state, with the interval
            // between those two times.
            Time.time += 1f;
            for (int i = 0; i < 74; i++) laser.outer.RunFrameMessage("FixedUpdate"); // 1.48 s of fixed steps
            Assert.Equal(1, Strikes(body));
            for (int i = 0; i < 2; i++) laser.outer.RunFrameMessage("FixedUpdate"); // 1.52 s: the next strike
            Assert.Equal(2, Strikes(body));
            // The first strike lands on the one enemy, 30 units ahead.
            Assert.Equal(enemy.transform.position, strike.transform.position);
            // Only the LunarRuin bit is tested, so other damage-type bits on the strike do not
            // matter.
            Assert.Equal(DamageType.LunarRuin, strike.GetComponent<ProjectileDamage>().damageType.damageType & DamageType.LunarRuin);
            Assert.Equal(DamageTypeCombo.GenericSecondary, Content.LightningPrefab.GetComponent<ProjectileDamage>().damageType); // the spikes' own lightning is left whole
            Assert.Equal("LunarStakeLightning", Content.LightningPrefab.name);
            // The strike has a proc coefficient of 0, so it triggers no item procs.
            Assert.Equal(0f, strike.procCoefficient);

            // Sending a hit whose inflictor is the strike makes GlobalEventManager apply
            // LunarRuin. The DotController's private stack list is read by reflection, and there
            // must be exactly one LunarRuin stack with a 5 s timer.
            GlobalEventManager manager = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            manager.ProcessHitEnemy(new DamageInfo { attacker = body.gameObject, inflictor = strike.gameObject }, enemy.gameObject);
            IList stacks = (IList)AccessTools.Field(typeof(DotController), "dotStackList").GetValue(DotController.FindDotController(enemy.gameObject));
            DotController.DotStack ruin = stacks.Cast<DotController.DotStack>().Single();
            Assert.Equal(DotController.DotIndex.LunarRuin, ruin.dotIndex);
            Assert.Equal(5f, ruin.timer, 3);

            // A non-host player's laser: the server's copy of the state, without authority, strikes.
            body.hasEffectiveAuthority = false;
            // Entering again without authority still fires, raising the count to 3.
            Enter(body, new LaserFatherCharged());
            Assert.Equal(3, Strikes(body));
            Destroy(body, enemy, manager, strike);
        }

        [Fact]
        public void LaserFatherAttackGivesTheLaserItsOwnMachineAndKeepsItOnM1()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill special = Skill(body, Content.Special, (l, s) => l.special = s);
            // For False Son's special, PickTargetStateMachine chooses the machine named
            // SST_LaserMachine.
            special.PickTargetStateMachine();
            Assert.Equal("SST_LaserMachine", special.stateMachine.customName);

            LaserFatherCharged laser = Enter(body, new LaserFatherCharged());
            // Holding M1 during a fixed step leaves the laser as the machine's state, so M1 does
            // not cut the laser short.
            body.inputBank.skill1 = new InputBankTest.ButtonState { down = true };
            laser.FixedUpdate();
            Assert.Same(laser, laser.outer.state);
            Destroy(body);
        }

        [Fact]
        public void ClubSwingAirReleaseSwingsInPlace()
        {
            CharacterBody body = FalseSon(Spot());
            body.characterMotor.isGrounded = false;
            EntityStateMachine machine = body.gameObject.AddComponent<EntityStateMachine>();
            // Both swings start airborne. Charge 0.8 is above the 0.5 minimum and becomes a
            // ChargedClubSwing that carries the charge and the met-minimum flag. Charge exactly
            // 0.5 gives OverheadClubSwing, so equal to the minimum does not count.
            ClubSwing3 full = new ClubSwing3 { outer = machine, charge = 0.8f, minChargeToChargeAttack = 0.5f };
            ClubSwing3 weak = new ClubSwing3 { outer = machine, charge = 0.5f, minChargeToChargeAttack = 0.5f };

            ChargedClubSwing next = Assert.IsType<ChargedClubSwing>(full.GetNextStateAuthority());
            Assert.Equal(0.8f, next.charge, 3);
            Assert.True(next.chargeMetMinimumHold);
            Assert.IsType<OverheadClubSwing>(weak.GetNextStateAuthority());
            Destroy(body);
        }

        [Fact]
        public void StepBrothersAutoSlamDetonatesTheFullChargeOnAHit()
        {
            ChargedClubSwing.blastDamageCoefficient = 10f;
            ChargedClubSwing.blastRadius = 4f;
            CharacterBody body = FalseSon(Spot());
            body.hasEffectiveAuthority = false; // the charge is held: no release this tick
            HurtBox enemy = Enemy(body.corePosition + Vector3.right);
            // fixedAge 1 is past the reworked 0.25 s charge, so this step records a full charge.
            ClubSwing3 charge = Enter(body, new ClubSwing3 { fixedAge = 1f });
            charge.FixedUpdate();
            // The dash comes 0.1 s later, well inside the window in which a full charge is
            // remembered.
            Time.time += 0.1f;
            Enter(body, new StepBrothers()).FixedUpdate();

            // The dash's own blast (3 × damage), then the slam's (10 × damage × charge 1).
            Assert.Equal(1000f - body.damage * 3f - body.damage * 10f, enemy.healthComponent.health, 2);
            Destroy(body, enemy);
        }

        [Fact]
        public void LaserFatherNoSlowClearsTheWalkPenalty()
        {
            CharacterBody body = FalseSon(Spot());
            // Both LaserFather (after a fixed step) and LaserFatherCharged (on entry) must reset a
            // 0.3 walk penalty to 1.
            body.characterMotor.walkSpeedPenaltyCoefficient = 0.3f;
            Enter(body, new LaserFather()).FixedUpdate();
            Assert.Equal(1f, body.characterMotor.walkSpeedPenaltyCoefficient);

            body.characterMotor.walkSpeedPenaltyCoefficient = 0.3f;
            Enter(body, new LaserFatherCharged());
            Assert.Equal(1f, body.characterMotor.walkSpeedPenaltyCoefficient);
            Destroy(body);
        }

        [Fact]
        public void ChargedSlamReworkLocksTheChargeAutoReleasesAndScalesDamageWithGrowth()
        {
            CharacterBody body = FalseSon(Spot());
            // A 2 s charge is cut to 0.25 s. At age 0 it neither ends nor releases.
            ClubSwing3 charge = Enter(body, new ClubSwing3 { chargeDuration = 2f });
            charge.FixedUpdate();
            Assert.Equal(0.25f, charge.chargeDuration, 3);
            Assert.Same(charge, charge.outer.state);

            // Once fixedAge passes 0.25, the next step leaves on its own for ChargedClubSwing,
            // with no button release needed.
            charge.fixedAge = 1f;
            charge.FixedUpdate();
            Assert.IsType<ChargedClubSwing>(charge.outer.state);

            Controller(body, 1000f).Update(); // growth 9
            Enter(body, new ChargedClubSwing());
            // 1000 bonus health gives growth 9, and 15 × (1 + 9 × 0.125) = 31.875.
            Assert.Equal(15f * (1f + 9 * 0.125f), ChargedClubSwing.blastDamageCoefficient, 3);
            Destroy(body);
        }

        [Fact]
        public void LaserFatherProcRaisesTheProcCoefficient()
        {
            // The coefficient starts at 0.425 and entry must raise it to 0.5.
            LaserFatherCharged.procCoefficientPerTick = 0.425f;
            CharacterBody body = FalseSon(Spot());
            Enter(body, new LaserFatherCharged());

            Assert.Equal(0.5f, LaserFatherCharged.procCoefficientPerTick, 3);
            Destroy(body);
        }

        [Fact]
        public void LaserFatherAutoLockTargetsTheNearestEnemy()
        {
            CharacterBody body = FalseSon(Spot());
            // The enemy 40 units away must be locked over the one 100 units away.
            HurtBox far = Enemy(body.corePosition + new Vector3(0f, 0f, 100f));
            HurtBox near = Enemy(body.corePosition + new Vector3(0f, 0f, 40f));
            LaserFatherCharged laser = Enter(body, new LaserFatherCharged());
            laser.FixedUpdate();

            Assert.Same(near, laser.lockedOnHurtBox);
            Destroy(body, far, near);
        }

        [Fact]
        public void LaserBurstDamageSetsTheBurstTo1000Percent()
        {
            // The coefficient starts at 12.5 and entry must set it to 10, whatever it held.
            LaserFatherBurst.damageCoefficient = 12.5f;
            CharacterBody body = FalseSon(Spot());
            Enter(body, new LaserFatherBurst());

            Assert.Equal(10f, LaserFatherBurst.damageCoefficient, 3);
            Destroy(body);
        }

        [Fact]
        public void ChargedSlamStunAddsStun1sToTheFullChargeBlastOnly()
        {
            // BlastSpy is added as a postfix on BlastAttack.Fire once for the run. It records the
            // damage type of every blast.
            if (!_blastSpyPatched)
            {
                _blastSpyPatched = true;
                TestHarmony.Patch(AccessTools.Method(typeof(BlastAttack), "Fire"), postfix: new HarmonyMethod(typeof(NorneTecTests), nameof(BlastSpy)));
            }
            CharacterBody body = FalseSon(Spot());
            Enter(body, new ChargedClubSwing { charge = 1f, chargeMetMinimumHold = true });
            // A full charge that met the minimum hold adds Stun1s. Without the minimum hold there
            // is no stun, and a plain BlastAttack fired outside the slam gets none either.
            Assert.Equal(DamageType.Stun1s, (DamageType)_lastBlastType & DamageType.Stun1s);

            Enter(body, new ChargedClubSwing { charge = 1f, chargeMetMinimumHold = false });
            Assert.Equal(DamageType.Generic, (DamageType)_lastBlastType & DamageType.Stun1s);
            new BlastAttack { position = body.corePosition }.Fire();
            Assert.Equal(DamageType.Generic, (DamageType)_lastBlastType & DamageType.Stun1s);
            Destroy(body);
        }

        /// <summary>
        /// Harmony fills __instance with the BlastAttack that just fired.
        /// </summary>
        private static void BlastSpy(BlastAttack __instance) => _lastBlastType = __instance.damageType;

        [Fact]
        public void ChargedSlamIconShowsWhileTheSlamIsAvailable()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill primary = Skill(body, Content.Primary, (l, s) => l.primary = s);
            // One stock means the slam is available, so one tick swaps in the charged slam icon,
            // checked by sprite name.
            primary.stock = 1;
            Assert.Equal("texFalseSonPrimary", primary.icon.name);
            ModuleTick();
            Assert.Equal("texFalseSonChargedSlamIcon", primary.icon.name);

            primary.stock = 0;
            With("ChargedSlamAfterUtilityEnabled", true, () =>
            {
                ChargedSlamRework.OpenWindow(body); // at 0 stock a press in the SHIFT window swings overhead
                ModuleTick();
            });
            // At 0 stock, even with the utility window open, the next tick restores the primary
            // icon.
            Assert.Equal("texFalseSonPrimary", primary.icon.name);
            Destroy(body);
        }

        [Fact]
        public void MeridiansWillCooldownSetsTheConfiguredInterval()
        {
            // Init turns Meridian's Will's 12 s recharge into 10 s.
            SkillCatalog.Init();

            Assert.Equal(10f, Content.MeridiansWill.baseRechargeInterval, 3);
        }

        [Fact]
        public void MeridiansWillStrikeStrikesWhenTheCoreBuffAppears()
        {
            CharacterBody body = FalseSon(Spot());
            HurtBox enemy = Enemy(body.corePosition + new Vector3(0f, 0f, 20f));
            // Without the EnergizedCore buff a fixed step strikes nothing. Once the buff is added,
            // the next fixed step strikes the enemy once.
            body.FixedUpdate();
            Assert.Equal(0, Strikes(body));

            body.AddBuff(DLC2Content.Buffs.EnergizedCore);
            body.FixedUpdate();
            Assert.Equal(1, Strikes(body));
            Destroy(body, enemy);
        }

        [Fact]
        public void ChargedSlamLightningStrikesEachBodyTheSlamHits()
        {
            ChargedClubSwing.blastRadius = 4f;
            CharacterBody body = FalseSon(Spot());
            HurtBox enemy = Enemy(body.corePosition + Vector3.right);
            // Orbs are counted against this baseline because OrbManager keeps orbs from earlier
            // tests.
            int before = OrbManager.instance.orbs.Count;

            // Off by default: no strike.
            Enter(body, new ChargedClubSwing());
            Assert.Equal(before, OrbManager.instance.orbs.Count);

            With("ChargedSlamLightningEnabled", true, () =>
            {
                if (!_lightningPatched)
                {
                    _lightningPatched = true;
                    ChargedSlamLightning.Patch(TestHarmony);
                }
                // With the setting on and the patch in place, one slam adds exactly one orb.
                Enter(body, new ChargedClubSwing());
            });

            SimpleLightningStrikeOrb orb = Assert.IsType<SimpleLightningStrikeOrb>(OrbManager.instance.orbs.Last());
            Assert.Equal(before + 1, OrbManager.instance.orbs.Count);
            Assert.Same(enemy, orb.target);
            // The orb targets the enemy one unit away and deals 7 × body.damage.
            Assert.Equal(body.damage * 7f, orb.damageValue, 3);
            Destroy(body, enemy);
        }

        [Fact]
        public void ClubSwingTweakSetsDamageDurationAndForwardPush()
        {
            CharacterBody body = FalseSon(Spot());
            // Entry must set damage 3.8 and duration 0.6. With aim along +z, the forward push
            // shows up as a velocity of (0, 0, 10).
            ClubSwing swing = Enter(body, new ClubSwing { damageCoefficient = 4.5f, baseDuration = 0.9f });

            Assert.Equal(3.8f, swing.damageCoefficient, 3);
            Assert.Equal(0.6f, swing.baseDuration, 3);
            Assert.Equal(new Vector3(0f, 0f, 10f), body.characterMotor.velocity);
            Destroy(body);
        }

        [Fact]
        public void SlamFallDamageImmunityLastsUntilLanding()
        {
            CharacterBody body = FalseSon(Spot());
            body.characterMotor.isGrounded = false;
            // An airborne slam press adds one IgnoreFallDamage stack and makes the body immune to
            // fall damage.
            Enter(body, new ClubSwing3());
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(body));
            Assert.Equal(1, body.GetBuffCount(JunkContent.Buffs.IgnoreFallDamage));

            // The immunity lasts through a tick while airborne. The first tick after landing
            // removes both the buff and the immunity.
            ModuleTick();
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(body));
            body.characterMotor.isGrounded = true;
            ModuleTick();
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(body));
            Assert.Equal(0, body.GetBuffCount(JunkContent.Buffs.IgnoreFallDamage));
            Destroy(body);
        }

        [Fact]
        public void StepBrothersGrowthCooldownShrinksWithGrowth()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill utility = Skill(body, Content.Utility, (l, s) => l.utility = s);
            // 500 bonus health gives growth 8, and the utility's 8 s interval becomes 8 × 8 / (8 +
            // 8) = 4 s.
            Controller(body, 500f).Update(); // growth 8

            Assert.Equal(8f * 8f / (8f + 8f), utility.GetFinalRechargeInterval(), 3);
            Destroy(body);
        }

        [Fact]
        public void MaulChargeStockGivesTwoChargesThatOnlyTheSlamUses()
        {
            SkillCatalog.Init();
            // After Init the primary has 2 stock, an 8 s recharge and the stunning keyword.
            Assert.Equal(2, Content.Primary.baseMaxStock);
            Assert.Equal(8f, Content.Primary.baseRechargeInterval, 3);
            Assert.Contains("KEYWORD_STUNNING", Content.Primary.keywordTokens);

            CharacterBody body = FalseSon(Spot());
            GenericSkill primary = Skill(body, Content.Primary, (l, s) => l.primary = s);
            Assert.Equal(2, primary.stock);
            // A plain swing leaves the stock at 2. Only the slam charge spends one, taking it to
            // 1.
            Enter(body, new ClubSwing());
            Assert.Equal(2, primary.stock);
            Enter(body, new ClubSwing3());
            Assert.Equal(1, primary.stock);

            primary.stock = 0;
            // With the alternate cooldown at 0 only the empty stock stands in the way, and the
            // next state is the overhead swing.
            ClubSwing swing = Enter(body, new ClubSwing { secondaryAltCooldownDuration = 0f });
            Assert.IsType<OverheadClubSwing>(swing.GetNextStateAuthority());
            Destroy(body);
        }

        [Fact]
        public void LaserBurstGrowthCooldownShrinksWithGrowth()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill special = Skill(body, Content.SpecialAlt, (l, s) => l.special = s);
            // Growth 8 sets the burst's override interval to 4 s, and the final interval uses it.
            Controller(body, 500f).Update(); // growth 8

            Assert.Equal(4f, special.overriddenRechargeInterval.Value, 3);
            Assert.Equal(4f, special.GetFinalRechargeInterval(), 3);
            Destroy(body);
        }

        [Fact]
        public void LaserBurstRefundKeepRechargeKeepsTheSpikesProgress()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            secondary.stock = 0;
            secondary.rechargeStopwatch = 3.2f;
            // Entering the burst prep refills one spike stock while keeping the 3.2 s of recharge
            // progress.
            Enter(body, new LaserFatherBurstPrep());

            Assert.Equal(1, secondary.stock);
            Assert.Equal(3.2f, secondary.rechargeStopwatch, 3);

            // Outside the burst prep the same refill restarts the recharge.
            secondary.AddStocksSimulated(1);
            Assert.Equal(0f, secondary.rechargeStopwatch, 3);
            Destroy(body);
        }
        // ---------- the rules the jobs rest on ----------

        [Fact]
        public void TweaksSwitchedOffAtRuntimeLeaveTheGameAlone()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            // Each block turns one tweak off and checks vanilla behaviour: the pre-slam hops to y
            // = 8, the charge stays 1 s, the walk penalty stays 0.3, and the spikes fire one and
            // keep all 3 stock.
            With("SlamNoAirHopEnabled", false, () =>
            {
                body.characterMotor.velocity = new Vector3(0f, -3f, 0f);
                Enter(body, new PreClubGroundSlam());
                Assert.Equal(8f, body.characterMotor.velocity.y);
            });
            With("SlamChargeEnabled", false, () => Assert.Equal(1f, Enter(body, new ClubSwing3 { chargeDuration = 1f }).chargeDuration));
            With("LaserFatherNoSlowdownEnabled", false, () =>
            {
                body.characterMotor.walkSpeedPenaltyCoefficient = 0.3f;
                Enter(body, new LaserFather()).FixedUpdate();
                Assert.Equal(0.3f, body.characterMotor.walkSpeedPenaltyCoefficient);
            });
            With("LunarSpikesDumpEnabled", false, () =>
            {
                secondary.stock = 3;
                Enter(body, new LunarSpikes());
                Assert.Equal(1, UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(p => p.owner == body.gameObject));
                Assert.Equal(3, secondary.stock);
            });
            With("ClubSwingAirReleaseEnabled", false, () =>
            {
                // Airborne with the air release off, a full charge goes to PreClubGroundSlam.
                body.characterMotor.isGrounded = false;
                ClubSwing3 charge = new ClubSwing3 { outer = body.GetComponent<EntityStateMachine>(), charge = 1f };
                Assert.IsType<PreClubGroundSlam>(charge.GetNextStateAuthority());
            });
            Destroy(body);
        }

        [Theory]
        [InlineData(0f, 0)]
        [InlineData(24f, 0)]
        [InlineData(25f, 1)]
        [InlineData(99f, 3)]
        [InlineData(100f, 4)]
        [InlineData(200f, 5)]
        [InlineData(999f, 8)]
        [InlineData(1000f, 9)]
        [InlineData(2500f, 12)]
        [InlineData(5000f, 13)]
        public void GrowthFollowsTheBonusHealthSteps(float bonusHealth, int growth)
        {
            CharacterBody body = FalseSon(Spot());
            FalseSonController controller = Controller(body, bonusHealth);
            // Setting -1 forces UpdateGrowth to recompute. The data show the steps: 25 gives 1,
            // 100 gives 4, 200 gives 5, 1000 gives 9, 2500 gives 12 and 5000 gives 13, and each
            // value just below a step (24, 99, 999) stays one lower.
            controller.growthLevel = -1;
            controller.UpdateGrowth();

            Assert.Equal(growth, controller.growthLevel);
            Destroy(body);
        }

        [Fact]
        public void TamperedHeartRegenGrowsWithLevelAndOtherBonusesStayVanilla()
        {
            CharacterBody body = FalseSon(Spot());
            // At level 6, index 1 is 2 × (1 + 0.2 × 5) = 4, growing by 0.2 per level above 1.
            // Index 2 stays at 2 × 2.5 = 5.
            body.level = 6f;

            Assert.Equal(2f * (1f + 0.2f * 5f), body.ComputeTamperedHeartBonus(1, 2), 3);
            Assert.Equal(2f * 2.5f, body.ComputeTamperedHeartBonus(2, 2), 3);
            Destroy(body);
        }

        [Fact]
        public void LunarSpikesIgnoreOneOffRechargePushesAndDumpUpToTheMax()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            secondary.stock = 0;
            // A 5 s recharge push is ignored, but a single 0.02 s step counts. So only pushes of
            // one step's size advance the spikes.
            secondary.RunRecharge(5f);
            Assert.Equal(0f, secondary.rechargeStopwatch, 3);
            secondary.RunRecharge(0.02f);
            Assert.Equal(0.02f, secondary.rechargeStopwatch, 3);

            // With a dump maximum of 2 and 3 stock, two spikes fire. The stock ends at 0 and the
            // recharge restarts from 0.
            With("LunarSpikesDumpMax", 2, () =>
            {
                secondary.stock = 3;
                Enter(body, new LunarSpikes());
            });
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(p => p.owner == body.gameObject));
            Assert.Equal(0, secondary.stock);
            Assert.Equal(0f, secondary.rechargeStopwatch, 3);
            Destroy(body);
        }

        [Fact]
        public void LuminousShotChargesOnlyABodyCarryingTheItem()
        {
            CharacterBody body = FalseSon(Spot());
            GenericSkill secondary = Skill(body, Content.Spikes, (l, s) => l.secondary = s);
            secondary.stock = 3;
            // A body with no master and no item gets no charge stacks from a dump.
            Enter(body, new LunarSpikes());

            Assert.Equal(0, body.GetBuffCount(Content.LuminousCharge));
            Destroy(body);
        }

        [Fact]
        public void SwingTweaksTouchOnlyFalseSonAndAirPressesOnly()
        {
            CharacterBody other = FalseSon(Spot(), "MercBody");
            other.baseNameToken = "MERC_BODY_NAME";
            // Under the Merc token the swing keeps 4.5 damage and 0.9 duration and gets no push.
            ClubSwing swing = Enter(other, new ClubSwing { damageCoefficient = 4.5f, baseDuration = 0.9f });
            Assert.Equal(4.5f, swing.damageCoefficient);
            Assert.Equal(0.9f, swing.baseDuration);
            Assert.Equal(Vector3.zero, other.characterMotor.velocity);

            CharacterBody named = FalseSon(Spot());
            named.baseNameToken = null;
            // A null token on a body still named FalseSonBody gets the tweaks.
            Assert.Equal(3.8f, Enter(named, new ClubSwing { damageCoefficient = 4.5f }).damageCoefficient, 3);

            // Pressing the slam on the ground gives no fall immunity.
            Enter(named, new ClubSwing3());
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(named));
            Destroy(other, named);
        }

        [Fact]
        public void AutoSlamNeedsAFreshFullChargeAndThenLocks()
        {
            ChargedClubSwing.blastDamageCoefficient = 10f;
            ChargedClubSwing.blastRadius = 4f;
            CharacterBody body = FalseSon(Spot());
            body.hasEffectiveAuthority = false;
            HurtBox enemy = Enemy(body.corePosition + Vector3.right);
            float dash = body.damage * 3f;
            float slam = body.damage * 10f;

            // fixedAge 0.1 plus one 0.02 s step is 0.12 of the 0.25 s charge, or 0.48. That is not
            // full, so the dash hits only with its own blast.
            ClubSwing3 half = Enter(body, new ClubSwing3 { fixedAge = 0.1f });
            half.FixedUpdate(); // charge 0.48 of 0.25 s
            Time.time += 0.1f;
            Enter(body, new StepBrothers()).FixedUpdate();
            Assert.Equal(1000f - dash, enemy.healthComponent.health, 2);

            // A full charge followed by a dash 4 s later also triggers no slam.
            ClubSwing3 full = Enter(body, new ClubSwing3 { fixedAge = 1f });
            full.FixedUpdate();
            Time.time += 4f; // past the 3 s memory
            Enter(body, new StepBrothers()).FixedUpdate();
            Assert.Equal(1000f - 2f * dash, enemy.healthComponent.health, 2);

            // After refreshing the full charge, the first dash also fires the slam and the second
            // deals dash damage only. That makes four dash hits and one slam in total.
            Time.time += 1f;
            full.FixedUpdate();
            Enter(body, new StepBrothers()).FixedUpdate();
            Enter(body, new StepBrothers()).FixedUpdate(); // locked for 1.5 s
            Assert.Equal(1000f - 4f * dash - slam, enemy.healthComponent.health, 2);
            Destroy(body, enemy);
        }

        [Fact]
        public void ChargedSlamReworkOptionsTurnedOnCloseMPlusM2AndOpenAUtilityWindow()
        {
            // The two rework patches are installed once, through reflection, while both settings
            // read true. Later With calls then switch the behaviour on and off at run time.
            if (!_reworkPatched)
            {
                _reworkPatched = true;
                With("ChargedSlamFromM1M2Disabled", true, () => With("ChargedSlamAfterUtilityEnabled", true, () =>
                {
                    AccessTools.Method(typeof(ChargedSlamRework), "PatchDisableM1M2").Invoke(null, new object[] { TestHarmony });
                    AccessTools.Method(typeof(ChargedSlamRework), "PatchUtilityWindow").Invoke(null, new object[] { TestHarmony });
                }));
            }
            CharacterBody body = FalseSon(Spot());
            GenericSkill utility = Skill(body, Content.Utility, (l, s) => l.utility = s);

            // Off by default: M1+M2 charges and a utility opens no window.
            Assert.True(new ClubSwing().CheckReadyForSecondaryAlt());
            Assert.True(utility.ExecuteIfReady());
            Assert.IsType<ClubSwing>(Enter(body, new ClubSwing()).outer.state);

            // With the M1+M2 setting on, the alternate slam is no longer ready.
            With("ChargedSlamFromM1M2Disabled", true, () => Assert.False(new ClubSwing().CheckReadyForSecondaryAlt()));
            With("ChargedSlamAfterUtilityEnabled", true, () =>
            {
                // With the utility setting on, using the utility opens the window. The next swing
                // becomes ClubSwing3 and the one after stays ClubSwing.
                Assert.True(utility.ExecuteIfReady());
                Assert.True(ChargedSlamRework.IsSlamWindowOpen(body));
                Assert.IsType<ClubSwing3>(Enter(body, new ClubSwing()).outer.state);
                Assert.IsType<ClubSwing>(Enter(body, new ClubSwing()).outer.state); // one slam per window
            });
            Destroy(body);
        }

        [Fact]
        public void OnlyFalseSonsSpecialMovesToTheLaserMachine()
        {
            CharacterBody body = FalseSon(Spot());
            body.baseNameToken = "MERC_BODY_NAME";
            EntityStateMachine weapon = body.gameObject.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            GenericSkill special = Skill(body, Content.Special, (l, s) => l.special = s);
            // Under the Merc token the special stays on the existing Weapon machine instead of
            // moving to the laser machine.
            special.PickTargetStateMachine();

            Assert.Same(weapon, special.stateMachine);
            Destroy(body);
        }
    }
}
