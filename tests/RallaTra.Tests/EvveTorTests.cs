/*
 * Tests for the EvveTor module, which reworks the Drifter: a Pandora passive beside the stock one,
 * salvage, the tornado slam's pull and launch, recycle and tinker costs, junk capacity, blunt
 * force scaling and junk cubes. Each test assembles a Drifter body with the components the patched
 * code reads and registers the catalog entries it looks up. It then runs a state's OnEnter, calls
 * the patched method directly, or runs module or host ticks, and compares the resulting fields.
 * Config-driven tests change an entry only for the span of a lambda through WithConfig. The tests
 * share the plugin fixture, so scene objects and catalog entries persist from test to test; the
 * helpers reuse existing entries, and distant positions keep bodies out of each other's reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drifter;
using EvveTor;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    [Collection(PluginCollection.Name)]
    public class EvveTorTests
    {
        private readonly PluginFixture _fixture;

        /// <summary>
        /// Calls DrifterPrefab for every test, so the body prefab is registered and Loadout.Init
        /// has run before any loadout or passive check.
        /// </summary>
        public EvveTorTests(PluginFixture fixture)
        {
            _fixture = fixture;
            DrifterPrefab();
        }

        // ---------- stand-in game objects ----------

        private ConfigFile Config => _fixture.Config;

        /// <summary>Sets a Drifter config value for the body of a test and puts the old one back.</summary>
        private void WithConfig<T>(string key, T value, Action body) => With(Config.Bind("Drifter", key, value, ""), value, body);

        /// <summary>
        /// Returns the catalog's item of that name if one exists, so that Items can be called from
        /// many tests and still registers each item once; otherwise it creates and registers a new
        /// item of the given tier.
        /// </summary>
        private static ItemDef Item(string name, ItemTier tier)
        {
            ItemDef found = ItemCatalog.allItemDefs.FirstOrDefault(d => d.name == name);
            if (found != null) return found;
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tier = tier;
            return ItemCatalog.Register(def);
        }

        private static ItemDef ScrapWhite, ScrapGreen, WhiteItem, GreenItem;

        /// <summary>
        /// Registers scrap of every tier, regenerating scrap, and one plain white and one plain
        /// green item, all of which the tests below expect to find in the catalog.
        /// </summary>
        private static void Items()
        {
            ScrapWhite = Item("ScrapWhite", ItemTier.Tier1);
            ScrapGreen = Item("ScrapGreen", ItemTier.Tier2);
            Item("ScrapRed", ItemTier.Tier3);
            Item("ScrapYellow", ItemTier.Boss);
            Item("RegeneratingScrap", ItemTier.Tier2);
            WhiteItem = Item("DrifterTestWhiteItem", ItemTier.Tier1);
            GreenItem = Item("DrifterTestGreenItem", ItemTier.Tier2);
        }

        /// <summary>A Drifter body as the game builds it: four skill slots, the passive slot, the stock passive's controller.</summary>
        private static CharacterBody Drifter(Vector3 position = default(Vector3))
        {
            GameObject go = new GameObject("DrifterBody");
            go.transform.position = position;
            go.AddComponent<HealthComponent>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            SkillLocator locator = go.AddComponent<SkillLocator>();
            locator.primary = go.AddComponent<GenericSkill>();
            locator.secondary = go.AddComponent<GenericSkill>();
            locator.utility = go.AddComponent<GenericSkill>();
            locator.special = go.AddComponent<GenericSkill>();
            // Added fifth, so tests reach it as GetComponents<GenericSkill>()[4]. It starts with a
            // single variant and hidden from loadout selection, which is the state the passive
            // choice is expected to change.
            GenericSkill passive = go.AddComponent<GenericSkill>();
            passive.skillName = "DrifterPassive";
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = ScriptableObject.CreateInstance<SkillDef>() } };
            passive.skillFamily = family;
            passive.hideInLoadoutSelect = true;
            locator.passiveSkill.enabled = true;
            go.AddComponent<DrifterTrashToTreasureController>();
            go.AddComponent<JunkController>();
            go.AddComponent<EntityStateMachine>();
            // The inventory lives on a separate master object, and the body reaches its items
            // through that master.
            GameObject master = new GameObject("DrifterMaster");
            master.AddComponent<CharacterMaster>();
            master.AddComponent<Inventory>();
            body.master = master.GetComponent<CharacterMaster>();
            return body;
        }

        private static GameObject _drifterPrefab;

        /// <summary>The DrifterBody prefab in the BodyCatalog, and the game's Loadout.Init after it.</summary>
        private static GameObject DrifterPrefab()
        {
            // The prefab is built, deactivated and registered only on the first call, while
            // Loadout.Init runs again on every call.
            if (_drifterPrefab == null)
            {
                _drifterPrefab = Drifter().gameObject;
                _drifterPrefab.SetActive(false);
                BodyCatalog.Register(_drifterPrefab);
            }
            Loadout.Init();
            return _drifterPrefab;
        }

        /// <summary>
        /// Found by skill name in the catalog; First throws if the Pandora passive has not been
        /// registered.
        /// </summary>
        private static SkillDef Pandora => SkillCatalog.allSkillDefs.First(d => d.skillName == "DrifterPassivePandora");

        /// <summary>
        /// Ties the state to the body's state machine so that its OnEnter and helpers can reach the
        /// body and its components.
        /// </summary>
        private static T State<T>(CharacterBody body, T state) where T : EntityState
        {
            state.outer = body.GetComponent<EntityStateMachine>();
            return state;
        }

        /// <summary>
        /// Compares against a snapshot so that only droplets created by the action are returned.
        /// </summary>
        private static List<PickupDropletController> NewDroplets(Action act)
        {
            HashSet<PickupDropletController> before = new HashSet<PickupDropletController>(UnityEngine.Object.FindObjectsOfType<PickupDropletController>());
            act();
            return UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Where(d => !before.Contains(d)).ToList();
        }

        /// <summary>
        /// Enemies get 1000 health so that damage shows as a drop from that figure. They also get a
        /// hull class for the size checks, a master, and a motor whose velocity and gravity the
        /// tornado tests read.
        /// </summary>
        private static CharacterBody Enemy(string name, Vector3 position, HullClassification hull = HullClassification.Human)
        {
            CharacterBody body = Body(name, position, TeamIndex.Monster);
            body.healthComponent.health = 1000f;
            body.hullClassification = hull;
            body.master = new GameObject(name + "Master").AddComponent<CharacterMaster>();
            body.gameObject.AddComponent<CharacterMotor>();
            return body;
        }

        // ---------- one test per job ----------

        [Fact]
        public void PassiveChoiceAddsPandoraToTheOtherSlotAndHidesTheStockEntry()
        {
            // The passive slot must offer two variants, with Pandora second, and be visible in
            // loadout selection, while the locator's own passive entry is switched off.
            GameObject prefab = DrifterPrefab();
            GenericSkill slot = prefab.GetComponents<GenericSkill>()[4];
            Assert.Equal(2, slot.skillFamily.variants.Length);
            Assert.Same(Pandora, slot.skillFamily.variants[1].skillDef);
            Assert.False(slot.hideInLoadoutSelect);
            Assert.False(prefab.GetComponent<SkillLocator>().passiveSkill.enabled);
        }

        [Fact]
        public void PandoraGrantsTemporaryItemsUpToTheScrapHeld()
        {
            Items();
            DrifterPrefab();
            // Choosing Pandora while holding 2 white scrap must yield 2 temporary items on the
            // next Update and disable the stock passive's controller.
            CharacterBody body = Drifter();
            body.GetComponents<GenericSkill>()[4].AssignSkill(Pandora);
            body.inventory.GiveItem(ScrapWhite.itemIndex, 2);
            body.Update();
            Assert.Equal(2, body.inventory.GetTotalTempItemCount());
            Assert.False(body.GetComponent<DrifterTrashToTreasureController>().enabled);
        }

        [Fact]
        public void TheStockPassiveKeepsItsControllerAndGetsNoTemporaryItems()
        {
            Items();
            DrifterPrefab();
            CharacterBody body = Drifter();
            // With the same 2 scrap under the stock passive, no temporary items appear and the
            // controller stays on.
            body.inventory.GiveItem(ScrapWhite.itemIndex, 2);
            body.Update();
            Assert.Equal(0, body.inventory.GetTotalTempItemCount());
            Assert.True(body.GetComponent<DrifterTrashToTreasureController>().enabled);
        }

        [Fact]
        public void TryPatchPrefabPointsThePassiveAtItsTokens()
        {
            DrifterPrefab();
            // One module tick must point the registered prefab's passive at its name and
            // description tokens.
            new DrifterModule().Tick();
            SkillLocator.PassiveSkill passive = _drifterPrefab.GetComponent<SkillLocator>().passiveSkill;
            Assert.Equal("DRIFTER_PASSIVE_NAME", passive.skillNameToken);
            Assert.Equal("DRIFTER_PASSIVE_DESCRIPTION", passive.skillDescriptionToken);
        }

        [Fact]
        public void SalvageConvertTurnsOneScrapIntoAnItemOfItsTier()
        {
            Items();
            CharacterBody body = Drifter();
            body.inventory.GiveItem(ScrapGreen.itemIndex, 1);
            // The body holds one green scrap, while salvage is set to drop four white items.
            Salvage salvage = State(body, new Salvage { itemsToDrop = 4, dropPickupIndex = PickupCatalog.FindPickupIndex(WhiteItem.itemIndex) });
            Harmony harmony = new Harmony("test.evvetor.salvageconvert");
            // The patch is applied only inside the config scope and removed in the finally block,
            // so other tests call the unpatched method.
            WithConfig("SalvageConvertEnabled", true, () =>
            {
                SalvageConvert.Patch(harmony);
                try
                {
                    // With conversion on, the green scrap is consumed and exactly one droplet
                    // appears: a green item that is not green scrap itself.
                    List<PickupDropletController> drops = NewDroplets(salvage.DropTempItemServer);
                    Assert.Equal(0, body.inventory.GetItemCount(ScrapGreen.itemIndex));
                    ItemDef dropped = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(Assert.Single(drops).pickup.pickupIndex).itemIndex);
                    Assert.Equal(ItemTier.Tier2, dropped.tier);
                    Assert.NotEqual(ScrapGreen, dropped);
                }
                finally { harmony.UnpatchAll(harmony.Id); }
            });
        }

        [Fact]
        public void SalvageDropsAreRentalOtherDropsAreNot()
        {
            Items();
            CharacterBody body = Drifter();
            Salvage salvage = State(body, new Salvage { itemsToDrop = 4, dropPickupIndex = PickupCatalog.FindPickupIndex(WhiteItem.itemIndex) });
            // Without the conversion patch, all four salvage droplets are rentals, while a droplet
            // created directly is not.
            List<PickupDropletController> drops = NewDroplets(salvage.DropTempItemServer);
            Assert.Equal(4, drops.Count);
            Assert.All(drops, d => Assert.True(d.pickup.isRental));
            List<PickupDropletController> other = NewDroplets(() => PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(WhiteItem.itemIndex), Vector3.zero, Vector3.up));
            Assert.False(Assert.Single(other).pickup.isRental);
        }

        [Fact]
        public void TornadoSlamChargesFasterAndIgnoresHeavyBounce()
        {
            // The charge's base duration of 1 s becomes 0.25 s, and the slam's bounce mass of 300
            // is replaced by 1e9.
            ChargeTornadoSlam charge = new ChargeTornadoSlam { baseDuration = 1f };
            charge.OnEnter();
            Assert.Equal(0.25f, charge.baseDuration, 3);
            TornadoSlam slam = new TornadoSlam { bounceMass = 300f };
            slam.OnEnter();
            Assert.Equal(1e9f, slam.bounceMass);
        }

        [Fact]
        public void TornadoSlamChargeScaleOfOneKeepsTheDuration()
        {
            // A scale of 1 must leave the 1 s duration unchanged.
            WithConfig("TornadoSlamChargeTimeScale", 1f, () =>
            {
                ChargeTornadoSlam charge = new ChargeTornadoSlam { baseDuration = 1f };
                charge.OnEnter();
                Assert.Equal(1f, charge.baseDuration);
            });
        }

        [Fact]
        public void TornadoPullDrawsEnemiesInWithoutGravityThenFlingsThem()
        {
            // The enemy stands 10 m along x from the Drifter. One pull step must set its velocity
            // to 80 toward the Drifter (-x), turn off its gravity and make it immune to fall
            // damage.
            CharacterBody drifter = Drifter(new Vector3(1000f, 0f, 0f));
            CharacterBody enemy = Enemy("LemurianBody", new Vector3(1010f, 0f, 0f));
            TornadoSlam slam = State(drifter, new TornadoSlam { currentDirection = Vector3.forward });
            slam.OnEnter();
            DrifterTornadoPull.TornadoPullRunner runner = drifter.GetComponent<DrifterTornadoPull.TornadoPullRunner>();
            runner.RunFrameMessage("FixedUpdate");
            Assert.Equal(new Vector3(-80f, 0f, 0f), enemy.characterMotor.velocity);
            Assert.Equal(0f, enemy.characterMotor.gravityScale);
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(enemy));

            // Leaving the slam and flushing the queued destroys must restore gravity and end the
            // immunity. The launch runner then sends the enemy at 30 along the slam's forward
            // direction.
            slam.OnExit();
            UnityEngine.Object.DestroyQueued();
            Assert.Equal(1f, enemy.characterMotor.gravityScale);
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(enemy));
            drifter.GetComponent<DrifterTornadoPull.TornadoLaunchRunner>().RunFrameMessage("FixedUpdate");
            Assert.Equal(new Vector3(0f, 0f, 30f), enemy.characterMotor.velocity);
            // Destroyed at the end, since these bodies would otherwise stay in the scene for later
            // tests.
            UnityEngine.Object.Destroy(drifter.gameObject);
            UnityEngine.Object.Destroy(enemy.gameObject);
        }

        [Fact]
        public void TornadoPullLeavesStoneGolemsAndLargeEnemiesAlone()
        {
            CharacterBody drifter = Drifter(new Vector3(2000f, 0f, 0f));
            // A stone golem, found by name and hull, and a large-hull enemy, each 5 m away: the
            // pull must leave both velocities at zero and the golem's gravity untouched.
            CharacterBody golem = Enemy("GolemBody(Clone)", new Vector3(2005f, 0f, 0f), HullClassification.Golem);
            CharacterBody large = Enemy("BeetleQueen2Body", new Vector3(1995f, 0f, 0f), HullClassification.BeetleQueen);
            State(drifter, new TornadoSlam()).OnEnter();
            drifter.GetComponent<DrifterTornadoPull.TornadoPullRunner>().RunFrameMessage("FixedUpdate");
            Assert.Equal(Vector3.zero, golem.characterMotor.velocity);
            Assert.Equal(Vector3.zero, large.characterMotor.velocity);
            Assert.Equal(1f, golem.characterMotor.gravityScale);
            UnityEngine.Object.Destroy(drifter.gameObject);
            UnityEngine.Object.Destroy(golem.gameObject);
            UnityEngine.Object.Destroy(large.gameObject);
        }

        [Fact]
        public void RecycleAndTinkerCostNoJunkAndRecycleGivesNoTemporaryItem()
        {
            Items();
            CharacterBody body = Drifter();
            body.GetComponent<JunkController>().CurrentJunk = 5;
            Recycle recycle = State(body, new Recycle { SkillCost1 = 2f, SkillCost2 = 4f, SkillCost3 = 6f, SkillCost4 = 8f, itemIndex = WhiteItem.itemIndex });
            // Recycle's OnEnter must zero all four costs, mark the skill as not consuming junk,
            // leave the 5 junk in place and grant no temporary item.
            recycle.OnEnter();
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { recycle.SkillCost1, recycle.SkillCost2, recycle.SkillCost3, recycle.SkillCost4 });
            Assert.True(recycle.doesntConsumeJunk);
            Assert.Equal(5, body.GetComponent<JunkController>().CurrentJunk);
            Assert.Equal(0, body.inventory.GetTotalTempItemCount());

            DrifterTrackingSkillDef tinker = ScriptableObject.CreateInstance<DrifterTrackingSkillDef>();
            tinker.activationState = new SerializableEntityStateType(typeof(CastTinker));
            tinker.minimumJunkCost = 8f;
            // IsReady on a tinker skill def must zero its minimum junk cost; the return value is
            // not used.
            tinker.IsReady(body.skillLocator.special);
            Assert.Equal(0f, tinker.minimumJunkCost);

            DrifterSkillDef recycleDef = ScriptableObject.CreateInstance<DrifterSkillDef>();
            recycleDef.activationState = new SerializableEntityStateType(typeof(Recycle));
            recycleDef.minimumJunkCost = 8f;
            recycleDef.requireJunkForActivation = true;
            // CanExecute on a skill def whose activation state is Recycle must zero its minimum
            // cost and drop the junk requirement.
            recycleDef.CanExecute(body.skillLocator.special);
            Assert.Equal(0f, recycleDef.minimumJunkCost);
            Assert.False(recycleDef.requireJunkForActivation);
        }

        [Fact]
        public void SalvageStockCostAndItemCountFollowTheConfig()
        {
            CharacterBody body = Drifter();
            DrifterSkillDef salvageDef = ScriptableObject.CreateInstance<DrifterSkillDef>();
            salvageDef.skillNameToken = "DRIFTER_SPECIAL_NAME";
            salvageDef.minimumJunkCost = 8f;
            GenericSkill slot = body.skillLocator.special;
            slot.AssignSkill(salvageDef);
            // Three nested config scopes apply together. CanExecute on the def with the salvage
            // name token must set minimum cost 4 and stock 3 on both the def and the slot, and
            // Salvage's OnEnter must cut the items to drop from 4 to 1.
            WithConfig("SalvageMaxJunkCost", 4, () => WithConfig("SalvageItemCount", 1, () => WithConfig("SalvageStock", 3, () =>
            {
                salvageDef.CanExecute(slot);
                Assert.Equal(4f, salvageDef.minimumJunkCost);
                Assert.Equal(3, salvageDef.baseMaxStock);
                Assert.Equal(3, slot.stock);
                Salvage salvage = State(body, new Salvage { itemsToDrop = 4 });
                salvage.OnEnter();
                Assert.Equal(1, salvage.itemsToDrop);
            })));
        }

        [Fact]
        public void JunkCapacityIsRaisedTo24()
        {
            JunkController junk = Drifter().GetComponent<JunkController>();
            // After an inventory change the cap must read 24, with the 20 junk already held kept.
            junk.CurrentJunk = 20;
            junk.OnInventoryChanged();
            Assert.Equal(24, junk.MaxJunk);
            Assert.Equal(20, junk.CurrentJunk);
        }

        [Fact]
        public void TinkerHitsForTenTimesTheOwnersDamageJittersAndStunsOnce()
        {
            CharacterBody drifter = Drifter();
            // Casting tinker must zero the cast's own damage coefficient.
            CastTinker cast = State(drifter, new CastTinker { damageCoefficient = 1f });
            cast.OnEnter();
            Assert.Equal(0f, cast.damageCoefficient);

            CharacterBody enemy = Enemy("LemurianBody", new Vector3(3000f, 0f, 0f));
            SetStateOnHurt stun = enemy.gameObject.AddComponent<SetStateOnHurt>();
            TinkerProjectile projectile = new GameObject("TinkerProjectile").AddComponent<TinkerProjectile>();
            projectile.ownerBody = drifter;
            HurtBox hurtBox = enemy.GetComponent<HurtBox>();
            // Called twice on the same hurt box, yet health must end at 1000 minus ten times the
            // Drifter's damage, so only one hit lands. The enemy also gains the Tinker jitter buff
            // and a stun.
            projectile.ManageMonster(hurtBox);
            projectile.ManageMonster(hurtBox);
            Assert.Equal(1000f - drifter.damage * 10f, enemy.healthComponent.health, 3);
            Assert.True(enemy.HasBuff(DLC2Content.Buffs.TinkerJitter));
            Assert.True(stun.stunDuration > 0f);
            UnityEngine.Object.Destroy(enemy.gameObject);
        }

        [Fact]
        public void TinkerTransmutesIntoScrapAndTemporaryScrap()
        {
            Items();
            TinkerProjectile projectile = new GameObject("TinkerProjectile").AddComponent<TinkerProjectile>();
            // Transmuting one green item must give two droplets, both of them green scrap.
            List<PickupDropletController> drops = NewDroplets(() => projectile.TransmuteTargetObject(GreenItem.itemIndex));
            Assert.Equal(2, drops.Count);
            Assert.All(drops, d => Assert.Equal(ScrapGreen.itemIndex, PickupCatalog.GetPickupDef(d.pickup.pickupIndex).itemIndex));
        }

        [Fact]
        public void PrimaryBecomesAgileFromTick()
        {
            // Registers a primary carrying the Drifter primary token, then runs 30 host frames; by
            // then both sprint flags must be cleared and the Agile keyword added.
            SkillDef primary = ScriptableObject.CreateInstance<SkillDef>();
            primary.skillNameToken = "DRIFTER_PRIMARY_NAME";
            primary.canceledFromSprinting = true;
            primary.keywordTokens = new string[0];
            SkillCatalog.Register(primary);
            RallaTra.Host.Frames.Run(30);
            Assert.False(primary.canceledFromSprinting);
            Assert.False(primary.cancelSprintingOnActivation);
            Assert.Contains("KEYWORD_AGILE", primary.keywordTokens);
        }

        [Fact]
        public void BluntForceSwingsAndSlamScaleWithJunk()
        {
            CharacterBody body = Drifter();
            body.GetComponent<JunkController>().CurrentJunk = 10;
            BluntForceHit1 swing = State(body, new BluntForceHit1());
            swing.OnEnter();
            // With 10 junk, swing damage is 1.7 + 0.09 × 10 = 2.6 and attack speed is 1 + 1.2 −
            // 0.05 × 10 = 1.7; the slam gets 3.5 + 0.2 × 10 = 5.5.
            Assert.Equal(1.7f + 0.09f * 10, swing.damageCoefficient, 3);
            Assert.Equal(1f + 1.2f - 0.05f * 10, AttackSpeed(swing), 3);
            BluntForceHit3 slam = State(body, new BluntForceHit3());
            slam.OnEnter();
            Assert.Equal(3.5f + 0.2f * 10, slam.damageCoefficient, 3);
        }

        /// <summary>
        /// Reads BaseState's private attack speed field by reflection.
        /// </summary>
        private static float AttackSpeed(BaseState state) => (float)AccessTools.Field(typeof(BaseState), "attackSpeedStat").GetValue(state);

        [Fact]
        public void BluntForceJunkCountsUpTo24AndOtherStatesKeepTheirSpeed()
        {
            CharacterBody body = Drifter();
            // 30 junk counts only as 24, so damage is 1.7 + 0.09 × 24 = 3.86, and the second swing
            // keeps attack speed 1.
            body.GetComponent<JunkController>().CurrentJunk = 30;
            BluntForceHit2 swing = State(body, new BluntForceHit2());
            swing.OnEnter();
            Assert.Equal(1.7f + 0.09f * 24, swing.damageCoefficient, 3);
            Assert.Equal(1f, AttackSpeed(swing));
            body.GetComponent<JunkController>().CurrentJunk = 0;
            // With no junk, the first swing must have a damage coefficient of 0 and attack speed
            // 2.2, while the plain base state keeps 1.
            BluntForceHit1 empty = State(body, new BluntForceHit1());
            empty.OnEnter();
            Assert.Equal(0f, empty.damageCoefficient);
            Assert.Equal(2.2f, AttackSpeed(empty), 3);
            BluntForceBase other = State(body, new BluntForceBase());
            other.OnEnter();
            Assert.Equal(1f, AttackSpeed(other));
        }

        [Fact]
        public void CleanupCooldownIsAppliedFromTick()
        {
            SkillDef cleanup = ScriptableObject.CreateInstance<SkillDef>();
            cleanup.skillNameToken = "DRIFTER_SECONDARY_NAME";
            cleanup.baseRechargeInterval = 6f;
            SkillCatalog.Register(cleanup);
            // Thirty module ticks must bring the Cleanup recharge from 6 s down to 4 s.
            for (int i = 0; i < 30; i++) new DrifterModule().Tick();
            Assert.Equal(4f, cleanup.baseRechargeInterval);
        }

        [Fact]
        public void LaunchedJunkCubeSearchesFartherAndFliesFasterExceptTornadoLaunches()
        {
            // A normal launch doubles the search distance from 10 to 20, the angle from 20 to 40
            // and the horizontal speed from 30 to 60; a tornado launch keeps all three.
            EntityStates.JunkCube.Launched hit = new EntityStates.JunkCube.Launched { searchDistance = 10f, searchAngle = 20f, launchHSpeed = 30f };
            hit.OnEnter();
            Assert.Equal(new[] { 20f, 40f, 60f }, new[] { hit.searchDistance, hit.searchAngle, hit.launchHSpeed });
            EntityStates.JunkCube.Launched tornado = new EntityStates.JunkCube.Launched { isTornadoLaunch = true, searchDistance = 10f, searchAngle = 20f, launchHSpeed = 30f };
            tornado.OnEnter();
            Assert.Equal(new[] { 10f, 20f, 30f }, new[] { tornado.searchDistance, tornado.searchAngle, tornado.launchHSpeed });
        }

        private static bool _pickupPrefabs;

        /// <summary>
        /// Runs only once. It registers inactive prefabs carrying a TeamFilter under the money,
        /// ammo, heal and antler pickup paths, so that lookups of those paths succeed during a
        /// cube's death.
        /// </summary>
        private static void PickupPrefabs()
        {
            if (_pickupPrefabs) return;
            _pickupPrefabs = true;
            GameObject Prefab(string name, params Type[] components)
            {
                GameObject go = new GameObject(name, components);
                go.AddComponent<TeamFilter>();
                go.SetActive(false);
                return go;
            }
            LegacyResourcesAPI.Register("Prefabs/NetworkedObjects/BonusMoneyPack", Prefab("BonusMoneyPack", typeof(MoneyPickup)));
            LegacyResourcesAPI.Register("Prefabs/NetworkedObjects/AmmoPack", Prefab("AmmoPack"));
            LegacyResourcesAPI.Register("Prefabs/NetworkedObjects/HealPack", Prefab("HealPack", typeof(HealthPickup)));
            UnityEngine.AddressableAssets.Addressables.Register("RoR2/DLC2/Items/SpeedBoostPickup/ElusiveAntlersPickup.prefab", Prefab("ElusiveAntlersPickup", typeof(ElusiveAntlersPickup)));
        }

        /// <summary>
        /// Builds a junk cube owned by a fresh Drifter on the player team and returns a death state
        /// bound to the cube's state machine, without entering it.
        /// </summary>
        private static EntityStates.JunkCube.DeathState Cube(out JunkCubeController controller)
        {
            GameObject cube = new GameObject("JunkCube");
            controller = cube.AddComponent<JunkCubeController>();
            controller.ownerTeam = TeamIndex.Player;
            controller.owner = Drifter().gameObject;
            return new EntityStates.JunkCube.DeathState { outer = cube.AddComponent<EntityStateMachine>() };
        }

        /// <summary>
        /// Compares against a snapshot so that only the despawning drops created by the action are
        /// returned.
        /// </summary>
        private static List<DrifterJunkCubeExplode.SstPickupDespawn> NewDrops(Action act)
        {
            HashSet<DrifterJunkCubeExplode.SstPickupDespawn> before = new HashSet<DrifterJunkCubeExplode.SstPickupDespawn>(UnityEngine.Object.FindObjectsOfType<DrifterJunkCubeExplode.SstPickupDespawn>());
            act();
            return UnityEngine.Object.FindObjectsOfType<DrifterJunkCubeExplode.SstPickupDespawn>().Where(d => !before.Contains(d)).ToList();
        }

        [Fact]
        public void LaunchedJunkCubeExplodesOnFirstHitAndDropsAPickupOfTheOwnersTeam()
        {
            PickupPrefabs();
            EntityStates.JunkCube.DeathState death = Cube(out JunkCubeController controller);
            // One launch counts as one activation. Entering the death state must then spawn
            // exactly one despawning drop, mark the state as died and give the drop the owner's
            // team.
            controller.LaunchInternal();
            Assert.Equal(1, controller.ActivationCount);
            DrifterJunkCubeExplode.SstPickupDespawn drop = Assert.Single(NewDrops(death.OnEnter));
            Assert.True((bool)AccessTools.Field(typeof(EntityStates.JunkCube.DeathState), "hasDied").GetValue(death));
            Assert.Equal(TeamIndex.Player, drop.GetComponent<TeamFilter>().teamIndex);
        }

        [Fact]
        public void JunkCubeThatWasNeverLaunchedKeepsItsTiming()
        {
            PickupPrefabs();
            // A cube that was never launched must spawn no drop on entering its death state and is
            // not marked as died.
            EntityStates.JunkCube.DeathState death = Cube(out _);
            Assert.Empty(NewDrops(death.OnEnter));
            Assert.False((bool)AccessTools.Field(typeof(EntityStates.JunkCube.DeathState), "hasDied").GetValue(death));
        }
    }
}
