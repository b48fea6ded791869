/*
 * Tests for a plugin's Captain changes. Each fact builds bare game objects, drives a game method
 * the plugin alters (entering a state, firing, detonating, taking damage, healing occupants) and
 * then asserts on the fields or statics the plugin has rewritten. All tests share one plugin
 * fixture and its config. Config edits are undone in finally blocks, and the static Run, Stage and
 * scene instances are reset the same way. Tick drives the plugin's per-frame work, which skill,
 * description and stage rewrites need before they show. Objects sit at separate x positions at
 * least 100 apart, so a 5 m blast or 10 m ward at one spot does not reach bodies made at another.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Captain.Weapon;
using EntityStates.CaptainSupplyDrop;
using R2API;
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
    /// xunit runs the tests of one collection one after another and hands each the same fixture
    /// instance, so the static fields these tests change are not touched by two tests at once.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class SparkleCaptainTweaksTests
    {
        /// <summary>
        /// Gives access to the loaded plugin, its ConfigFile and its Modules lookup.
        /// </summary>
        private readonly PluginFixture _fixture;

        /// <summary>
        /// xunit supplies the collection's shared fixture here rather than a new one per test.
        /// </summary>
        public SparkleCaptainTweaksTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>What content loading does before the game runs: the item is in the catalog.</summary>
        [ModuleInitializer]
        internal static void LoadContent()
        {
            // The item is registered under the exact name that DamageTaken later passes to
            // ItemCatalog.FindItemIndex. Because this is a module initializer, it runs before any
            // test in the assembly.
            ItemDef matrix = ScriptableObject.CreateInstance<ItemDef>();
            matrix.name = "CaptainDefenseMatrix";
            ItemCatalog.Register(matrix);
        }

        /// <summary>The tazer's projectile prefab, as the game holds it in FireTazer.projectilePrefab.</summary>
        private static readonly GameObject Tazer;

        /// <summary>
        /// The static constructor runs once before the first use of the class, so every test sees
        /// the same registered prefab.
        /// </summary>
        static SparkleCaptainTweaksTests()
        {
            Tazer = new GameObject("CaptainTazer");
            Tazer.AddComponent<ProjectileController>();
            // Registering the prefab gives its ProjectileController a catalog index.
            // TazerExplosion copies that index to make a projectile the plugin treats as the
            // tazer.
            ProjectileCatalog.Register(Tazer);
            // Setting the game's static prefab field lets the burst test check that the plugin
            // read its prefab from there.
            FireTazer.projectilePrefab = Tazer;
        }

        /// <summary>
        /// Bind on this shared file returns the already bound entry for a section and key, so a
        /// value set here is the one the plugin reads.
        /// </summary>
        private ConfigFile Config => _fixture.Config;

        /// <summary>
        /// Uses the plugin module's own Tick when the fixture has a module under that key.
        /// Otherwise it sends a frame's Update message to the plugin. Either way, one call is one
        /// pass of the plugin's per-frame work.
        /// </summary>
        private void Tick()
        {
            if (_fixture.Modules.TryGetValue("SparkleCaptainTweaks.CaptainModule", out object module)) ((SparkleCaptainTweaks.CaptainModule)module).Tick();
            else _fixture.Plugin.RunFrameMessage("Update");
        }

        /// <summary>
        /// The object name and position are the only context the state gets. The caller keeps the
        /// returned state so it can read the fields the plugin changed on entry or on a later call.
        /// </summary>
        private static T Enter<T>(string objectName, T state, Vector3 position = default) where T : EntityState
        {
            GameObject go = new GameObject(objectName);
            go.transform.position = position;
            go.AddComponent<EntityStateMachine>().SetNextState(state);
            return state;
        }

        // ---- M1 Vulcan charge ----

        [Fact]
        public void ShotgunChargeIsHalved()
        {
            // Attack speed is set before the state enters, so the charge time it computes already
            // divides by 1.5.
            GameObject captain = new GameObject("CaptainBody");
            captain.AddComponent<CharacterBody>().attackSpeed = 1.5f;
            ChargeCaptainShotgun state = new ChargeCaptainShotgun();
            captain.AddComponent<EntityStateMachine>().SetNextState(state);
            Assert.Equal(0.4f, state.chargeDuration, 3); // 1.2 × 0.5 / 1.5
            // The static base itself reads 0.6, half of 1.2. The instance's 0.4 is that base
            // divided by the 1.5 attack speed.
            Assert.Equal(0.6f, ChargeCaptainShotgun.baseChargeDuration, 3);
        }

        // ---- M2 tazer: burst, damage ----

        [Fact]
        public void TazerBurstQueuesSecondShotWhenEnabled()
        {
            // The entry is bound with default false and switched on only inside try. The finally
            // puts it back so later tests see the burst off.
            ConfigEntry<bool> enabled = Config.Bind("Secondary.能量电镖", "Enabled", false, "");
            try
            {
                enabled.Value = true;
                FireTazer state = Enter("CaptainBody", new FireTazer { delay = 0.2f, duration = 0.25f });
                // With the burst on, the first Fire does not mark the state as fired. It stretches
                // delay from 0.2 to 0.3 and duration from 0.25 to 0.35, which gives room for a
                // second shot.
                state.Fire();
                Assert.False(state.hasFired);
                Assert.Equal(0.3f, state.delay, 3);
                Assert.Equal(0.35f, state.duration, 3);
                state.Fire();
                Assert.True(state.hasFired); // the second shot is the last
            }
            finally
            {
                enabled.Value = false;
            }
        }

        /// <summary>
        /// With the burst left off, a single Fire finishes the state and keeps the delay at 0.2.
        /// The plugin still records the game's tazer prefab, which is the same object the static
        /// constructor assigned.
        /// </summary>
        [Fact]
        public void TazerBurstOffByDefaultStillLearnsPrefab()
        {
            FireTazer state = Enter("CaptainBody", new FireTazer { delay = 0.2f, duration = 0.25f });
            state.Fire();
            Assert.True(state.hasFired);
            Assert.Equal(0.2f, state.delay, 3);
            Assert.Same(Tazer, SparkleCaptainTweaks.CaptainTazerBurst.TazerPrefab);
        }

        [Fact]
        public void TazerDamageIs280Percent()
        {
            // The coefficient is a static field, so it is checked on the class after one Fire, not
            // on the state.
            Enter("CaptainBody", new FireTazer()).Fire();
            Assert.Equal(2.8f, FireTazer.damageCoefficient, 3);
        }

        // ---- M2 chain lightning, stun, world hit ----

        private static ProjectileExplosion TazerExplosion(Vector3 at, string name = "CaptainTazer(Clone)", int catalogIndex = -2)
        {
            // Builds a player-team projectile with 50 damage, a blast coefficient of 2 and a 5 m
            // radius. A catalogIndex of -2 copies the registered tazer's index. Any other value,
            // such as -1, together with another name, makes a projectile the plugin does not count
            // as the tazer.
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            ProjectileController controller = go.AddComponent<ProjectileController>();
            controller.catalogIndex = catalogIndex == -2 ? Tazer.GetComponent<ProjectileController>().catalogIndex : catalogIndex;
            ProjectileDamage damage = go.AddComponent<ProjectileDamage>();
            damage.damage = 50f;
            ProjectileImpactExplosion explosion = go.AddComponent<ProjectileImpactExplosion>();
            explosion.projectileController = controller;
            explosion.projectileDamage = damage;
            explosion.blastDamageCoefficient = 2f;
            explosion.blastRadius = 5f;
            return explosion;
        }

        /// <summary>
        /// Places the primary enemy 1 m away, inside the 5 m blast, and the next one 10 m away,
        /// outside it. Only the next one gets SetStateOnHurt, so its stun can be read later.
        /// </summary>
        private static (LightningOrb orb, CharacterBody primary, CharacterBody next) Detonate(Vector3 at)
        {
            CharacterBody primary = Body("LemurianBody", at + new Vector3(1f, 0f, 0f), TeamIndex.Monster);
            CharacterBody next = Body("LemurianBody", at + new Vector3(10f, 0f, 0f), TeamIndex.Monster);
            next.gameObject.AddComponent<SetStateOnHurt>();
            // Orbs are counted first so that only orbs added by this detonation are looked at.
            // SingleOrDefault yields null when no lightning orb was added and throws if more than
            // one was.
            int before = OrbManager.instance.orbs.Count;
            TazerExplosion(at).DetonateServer();
            LightningOrb orb = OrbManager.instance.orbs.Skip(before).OfType<LightningOrb>().SingleOrDefault();
            return (orb, primary, next);
        }

        [Fact]
        public void TazerDetonationFiresUkuleleChain()
        {
            var (orb, primary, next) = Detonate(new Vector3(5000f, 0f, 0f));
            Assert.NotNull(orb);
            Assert.Equal(LightningOrb.LightningType.Ukulele, orb.lightningType);
            Assert.Equal(80f, orb.damageValue, 3); // 50 × 2 × 0.8
            // Two bounces remain, and the orb starts on the far enemy rather than on the one the
            // blast already hit.
            Assert.Equal(2, orb.bouncesRemaining);
            Assert.Equal(0.2f, orb.procCoefficient, 3);
            Assert.Equal(DamageTypeExtended.Electrical, orb.damageType.damageTypeExtended);
            Assert.Same(next.mainHurtBox, orb.target);
            // The blast target is already in the bounced set, so the chain is not aimed back at
            // it.
            Assert.Contains(primary.healthComponent, orb.bouncedObjects);
        }

        [Fact]
        public void ChainNeedsATazerAndASecondEnemy()
        {
            // Two detonations run here: one with only a single enemy nearby, and one after a
            // second enemy is added but from a projectile that is not the tazer. Neither may add
            // an orb, so the count taken before both must still hold at the end.
            Vector3 at = new Vector3(5100f, 0f, 0f);
            Body("LemurianBody", at + new Vector3(1f, 0f, 0f), TeamIndex.Monster);
            int before = OrbManager.instance.orbs.Count;
            TazerExplosion(at).DetonateServer(); // only the hit enemy near: no chain
            Body("LemurianBody", at + new Vector3(10f, 0f, 0f), TeamIndex.Monster);
            TazerExplosion(at, "FMJ(Clone)", -1).DetonateServer(); // not the tazer
            Assert.Equal(before, OrbManager.instance.orbs.Count);
        }

        [Fact]
        public void ChainHitsAreStunned()
        {
            // When the chain orb arrives, it sets a 5 second stun on the far enemy's
            // SetStateOnHurt.
            var (orb, _, next) = Detonate(new Vector3(5200f, 0f, 0f));
            orb.OnArrival();
            Assert.Equal(5f, next.GetComponent<SetStateOnHurt>().stunDuration, 3);
        }

        [Fact]
        public void OtherLightningDoesNotStun()
        {
            // A lightning orb made directly, not from a tazer detonation, reaches the enemy and
            // leaves its stun duration at 0.
            CharacterBody enemy = Body("LemurianBody", new Vector3(5300f, 0f, 0f), TeamIndex.Monster);
            SetStateOnHurt stun = enemy.gameObject.AddComponent<SetStateOnHurt>();
            new LightningOrb { target = enemy.mainHurtBox, bouncedObjects = new System.Collections.Generic.List<HealthComponent>() }.OnArrival();
            Assert.Equal(0f, stun.stunDuration);
        }

        [Fact]
        public void TazerHittingTerrainCountsAsHit()
        {
            // The "Terrain" object has a plain collider and no HurtBox. The tazer striking it
            // stops being alive, just as it would on an enemy hit.
            ProjectileImpactExplosion tazer = (ProjectileImpactExplosion)TazerExplosion(new Vector3(5400f, 0f, 0f));
            tazer.OnProjectileImpact(new ProjectileImpactInfo { collider = new GameObject("Terrain").AddComponent<Collider>() });
            Assert.False(tazer.alive);
        }

        [Fact]
        public void WorldHitLeavesEnemyHitsAndOtherProjectilesAlone()
        {
            // This collider carries a HurtBox, so it is an enemy hit. The tazer stays alive here,
            // and a non-tazer projectile stays alive even on terrain, which shows the world-hit
            // rule touches only the tazer.
            Collider enemy = new GameObject("LemurianBody").AddComponent<Collider>();
            enemy.gameObject.AddComponent<HurtBox>();
            ProjectileImpactExplosion tazer = (ProjectileImpactExplosion)TazerExplosion(new Vector3(5500f, 0f, 0f));
            tazer.OnProjectileImpact(new ProjectileImpactInfo { collider = enemy });
            ProjectileImpactExplosion other = (ProjectileImpactExplosion)TazerExplosion(new Vector3(5500f, 0f, 0f), "FMJ(Clone)", -1);
            other.OnProjectileImpact(new ProjectileImpactInfo { collider = new GameObject("Terrain").AddComponent<Collider>() });
            Assert.True(tazer.alive);
            Assert.True(other.alive);
        }

        // ---- Shift orbital probe ----

        [Fact]
        public void OrbitalProbeDealsDoubleDamageOnlyForAirstrikes()
        {
            // The airstrike's coefficient goes from 10 to 20, while the base AimThrowableBase it
            // derives from keeps 10. The doubling therefore depends on the state's type.
            CallAirstrike2 strike = Enter("CaptainBody", new CallAirstrike2 { damageCoefficient = 10f });
            strike.FireProjectile();
            AimThrowableBase other = Enter("CommandoBody", new AimThrowableBase { damageCoefficient = 10f });
            other.FireProjectile();
            Assert.Equal(20f, strike.damageCoefficient, 3);
            Assert.Equal(10f, other.damageCoefficient, 3);
        }

        [Fact]
        public void OrbitalProbeTickRewritesCooldownStockAndStrikes()
        {
            // Both defs share the utility name token. One is the utility skill, whose activation
            // state is SetupAirstrike and whose recharge is 11 s. The other is the call skill with
            // 3 stocks, linked as SetupAirstrike's primary.
            SkillDef utilityDef = ScriptableObject.CreateInstance<SkillDef>();
            utilityDef.skillNameToken = "CAPTAIN_UTILITY_NAME";
            utilityDef.baseRechargeInterval = 11f;
            utilityDef.activationState = new SerializableEntityStateType(typeof(SetupAirstrike));
            SkillDef callDef = ScriptableObject.CreateInstance<SkillDef>();
            callDef.skillNameToken = "CAPTAIN_UTILITY_NAME";
            callDef.baseRechargeInterval = 0f;
            callDef.baseMaxStock = 3;
            SkillCatalog.Register(utilityDef);
            SkillCatalog.Register(callDef);
            SetupAirstrike.primarySkillDef = callDef;
            GameObject captain = new GameObject("CaptainBody");
            captain.AddComponent<CharacterBody>();
            GenericSkill utility = captain.AddComponent<GenericSkill>();
            captain.AddComponent<SkillLocator>().utility = utility;
            utility.AssignSkill(utilityDef);

            // Game time moves 2 s ahead before the plugin's tick runs over this captain.
            Time.time += 2f;
            Tick();
            // The body is destroyed right after the tick, so later ticks in other tests do not
            // find it.
            Object.Destroy(captain);

            // After the tick, recharge drops from 11 to 7 s. The 3 stocks have moved from the call
            // def to the utility def, and the equipped skill reports 3 as its max stock.
            Assert.Equal(7f, utilityDef.baseRechargeInterval, 3);
            Assert.Equal(3, utilityDef.baseMaxStock);
            Assert.Equal(1, callDef.baseMaxStock);
            Assert.Equal(3, utility.maxStock);
        }

        // ---- R supply beacon drone ----

        [Fact]
        public void SupplyBeaconSpawnsOneDronePerBeacon()
        {
            // The drone master prefab is registered inactive under this name. Spawned copies are
            // named "DroneBackupMaster(Clone)", which is how the drones are counted below.
            GameObject dronePrefab = new GameObject("DroneBackupMaster");
            dronePrefab.AddComponent<CharacterMaster>();
            dronePrefab.AddComponent<MinionOwnership>();
            dronePrefab.SetActive(false);
            MasterCatalog.Register(dronePrefab);
            CharacterMaster captain = new GameObject("CaptainMaster").AddComponent<CharacterMaster>();
            // The beacon gets an owner master and a player team, which the spawned drone is
            // checked against.
            GameObject beacon = new GameObject("CaptainSupplyDrop, EquipmentRestock");
            beacon.transform.position = new Vector3(5600f, 0f, 0f);
            beacon.AddComponent<Deployable>().ownerMaster = captain;
            EquipmentRestockMainState state = new EquipmentRestockMainState { teamFilter = beacon.AddComponent<TeamFilter>() };
            state.teamFilter.teamIndex = TeamIndex.Player;
            beacon.AddComponent<EntityStateMachine>().SetNextState(state);
            state.OnEnter(); // the same beacon again: one beacon, one drone

            CharacterMaster[] drones = Object.FindObjectsOfType<CharacterMaster>().Where(m => m.name == "DroneBackupMaster(Clone)").ToArray();
            Assert.Single(drones);
            Assert.Same(captain, drones[0].minionOwnership.ownerMaster);
            // The drone appears 1 m above the beacon's position.
            Assert.Equal(new Vector3(5600f, 1f, 0f), drones[0].transform.position);

            // The drone has no body before any check sees it alive: once the delay is up the beacon sends another.
            Run before = Run.instance;
            // A Run instance is set for the respawn checks, and the finally block puts the
            // previous one back.
            Run.instance = new GameObject("Run").AddComponent<Run>();
            try
            {
                // The respawn manager is found by its object name.
                MonoBehaviour manager = GameObject.Find("SST_CaptainSupplyDroneRespawnManager").GetComponent<SparkleCaptainTweaks.CaptainSupplyDroneRespawnManager>();
                Time.time += 2.1f;
                // Each wait comes in two steps: 2.1 s, then 15.1 s, 17.2 s in all. After it, a
                // second clone exists beside the first, which is never destroyed here.
                manager.RunFrameMessage("Update");
                Time.time += 15.1f;
                manager.RunFrameMessage("Update");
                Assert.Equal(2, Object.FindObjectsOfType<CharacterMaster>().Count(m => m.name == "DroneBackupMaster(Clone)"));

                // That one dies too and the stage changes: the old map's drop point is not used again.
                Time.time += 2.1f;
                manager.RunFrameMessage("Update");
                // A new Stage instance is set between the two waits. After the full 17.2 s, the
                // count stays at 2, so no third drone is spawned.
                Stage.instance = new GameObject("Stage").AddComponent<Stage>();
                Time.time += 15.1f;
                manager.RunFrameMessage("Update");
                Assert.Equal(2, Object.FindObjectsOfType<CharacterMaster>().Count(m => m.name == "DroneBackupMaster(Clone)"));
            }
            finally
            {
                Run.instance = before;
                // Clearing Stage.instance keeps the new stage from leaking into later tests.
                Stage.instance = null;
            }
        }

        // ---- Defense matrix ranged reduction ----

        private static float DamageTaken(float distance, bool holder, DotController.DotIndex dot = DotController.DotIndex.None)
        {
            // Places a player Captain with a master and inventory, and 1000 health, at a fixed
            // spot. A monster attacker stands the given distance away along x. A 100 damage hit is
            // dealt, optionally marked as damage over time, and the health lost is returned.
            Vector3 at = new Vector3(5700f, 0f, 0f);
            GameObject master = new GameObject("CaptainMaster");
            master.AddComponent<Inventory>();
            CharacterBody victim = Body("CaptainBody", at, TeamIndex.Player);
            victim.master = master.AddComponent<CharacterMaster>();
            if (holder) victim.inventory.GiveItem(ItemCatalog.FindItemIndex("CaptainDefenseMatrix"));
            victim.healthComponent.health = 1000f;
            CharacterBody attacker = Body("LemurianBody", at + new Vector3(distance, 0f, 0f), TeamIndex.Monster);
            victim.healthComponent.TakeDamage(new DamageInfo { damage = 100f, attacker = attacker.gameObject, dotIndex = dot });
            return 1000f - victim.healthComponent.health;
        }

        [Fact]
        public void DefenseMatrixHolderTakesLessDamageFromAfar()
        {
            // 42.5 m lies halfway between 25 and 60 m, and the 25% cut taken here is half of the
            // 50% cap.
            Assert.Equal(75f, DamageTaken(42.5f, true), 2);
        }

        [Fact]
        public void DefenseMatrixReductionRules()
        {
            Assert.Equal(100f, DamageTaken(20f, true), 2);  // within 25 m
            Assert.Equal(50f, DamageTaken(80f, true), 2);   // 60 m and more: 50%
            Assert.Equal(100f, DamageTaken(42.5f, false), 2); // not a holder
            Assert.Equal(100f, DamageTaken(42.5f, true, DotController.DotIndex.SuperBleed), 2); // DoT
        }

        // ---- Healing beacon: out of combat / danger ----

        private static (HealingWard ward, HealZoneMainState state) HealZone(Vector3 at)
        {
            // The ward has a 10 m radius and a player team. The returned state points at this zone
            // object, which is how a beacon state knows its own ward.
            GameObject zone = new GameObject("CaptainHealingWard");
            zone.transform.position = at;
            HealingWard ward = zone.AddComponent<HealingWard>();
            ward.radius = 10f;
            ward.teamFilter = zone.AddComponent<TeamFilter>();
            ward.teamFilter.teamIndex = TeamIndex.Player;
            return (ward, new HealZoneMainState { healZoneInstance = zone });
        }

        private static CharacterBody InCombat(string name, Vector3 at, bool player)
        {
            // Both combat flags start false, so a test can see the beacon turn them true.
            CharacterBody body = Body(name, at, TeamIndex.Player);
            body.isPlayerControlled = player;
            body.outOfCombat = false;
            body.outOfDanger = false;
            return body;
        }

        [Fact]
        public void HealBeaconPulseMakesPlayersInsideOutOfDanger()
        {
            Vector3 at = new Vector3(5800f, 0f, 0f);
            var (ward, state) = HealZone(at);
            Enter("CaptainSupplyDrop, Healing", state, at);
            CharacterBody player = InCombat("CommandoBody", at + new Vector3(3f, 0f, 0f), true);
            ward.HealOccupants();
            // The combat stopwatch ends up at 5 and the danger stopwatch at 7. Both flags flip to
            // true, and dirty bits 4 and 8 (12) are raised so the changed fields are marked for
            // network sync.
            Assert.Equal(5f, player.outOfCombatStopwatch, 3);
            Assert.Equal(7f, player.outOfDangerStopwatch, 3);
            Assert.True(player.outOfCombat);
            Assert.True(player.outOfDanger);
            Assert.Equal(4u | 8u, player.syncVarDirtyBits);
        }

        [Fact]
        public void HealBeaconRefreshSkipsOutsidersAlliesAndOtherWards()
        {
            Vector3 at = new Vector3(5900f, 0f, 0f);
            var (ward, state) = HealZone(at);
            Enter("CaptainSupplyDrop, Healing", state, at);
            // Three cases are left alone: a player at 11 m, outside the 10 m radius; a turret
            // inside that is not player-controlled; and a player inside a ward that no beacon
            // state references.
            CharacterBody outside = InCombat("CommandoBody", at + new Vector3(11f, 0f, 0f), true);
            CharacterBody ally = InCombat("Turret1Body", at + new Vector3(3f, 0f, 0f), false);
            ward.HealOccupants();
            var (otherWard, _) = HealZone(at + new Vector3(100f, 0f, 0f)); // not the beacon's zone
            CharacterBody near = InCombat("CommandoBody", at + new Vector3(101f, 0f, 0f), true);
            otherWard.HealOccupants();
            Assert.False(outside.outOfDanger);
            Assert.False(ally.outOfDanger);
            Assert.False(near.outOfDanger);
        }

        // ---- Shock and hacking beacons ----

        [Fact]
        public void ShockBeaconPulsesEveryTwoSeconds()
        {
            // The static frequency is set to 1 first. After one FixedUpdate it is 0.5 pulses per
            // second, which is one pulse every 2 s.
            ShockZoneMainState.shockFrequency = 1f;
            Enter("CaptainSupplyDrop, Shocking", new ShockZoneMainState()).FixedUpdate();
            Assert.Equal(0.5f, ShockZoneMainState.shockFrequency, 3);
        }

        [Fact]
        public void HackingBeaconChargesFourTimesFaster()
        {
            // Entering the hacking state raises the charge rate from 0.1 to 0.4.
            EnergyComponent energy = new GameObject("CaptainSupplyDrop, Hacking").AddComponent<EnergyComponent>();
            energy.normalizedChargeRate = 0.1f;
            Enter("CaptainSupplyDrop, Hacking", new HackingInProgressState { energyComponent = energy });
            Assert.Equal(0.4f, energy.normalizedChargeRate, 3);
        }

        // ---- Healing beacon description ----

        [Fact]
        public void HealBeaconDescriptionLosesBarrierSentence()
        {
            // The description is registered in two languages, each of two sentences. After a tick,
            // each language keeps only its first sentence.
            SkillDef heal = ScriptableObject.CreateInstance<SkillDef>();
            heal.skillNameToken = "CAPTAIN_SUPPLY_HEAL_NAME";
            heal.skillDescriptionToken = "CAPTAIN_SUPPLY_HEAL_DESCRIPTION";
            LanguageAPI.Add(heal.skillNameToken, "Beacon: Healing");
            LanguageAPI.Add(heal.skillDescriptionToken, "治疗附近的盟友。过量治疗将转化为临时屏障。", "zh-CN");
            LanguageAPI.Add(heal.skillDescriptionToken, "Heal nearby allies. Overhealing is converted into temporary barrier.", "en");
            SkillCatalog.Register(heal);
            Tick();
            Assert.Equal("治疗附近的盟友。", Language.GetString(heal.skillDescriptionToken, "zh-CN"));
            Assert.Equal("Heal nearby allies.", Language.GetString(heal.skillDescriptionToken, "en"));
        }

        // ---- Offline skills on stages that block orbital skills ----

        private static CharacterBody OfflineCaptain(out GenericSkill utility, out GenericSkill special)
        {
            // Both skill slots hold orbital skill defs named PrepAirstrike and PrepSupplyDrop.
            // Those names are what the plugin swaps out on a blocking stage.
            CharacterBody body = Body("CaptainBody", new Vector3(6000f, 0f, 0f), TeamIndex.Player);
            utility = body.gameObject.AddComponent<GenericSkill>();
            special = body.gameObject.AddComponent<GenericSkill>();
            SkillLocator locator = body.gameObject.AddComponent<SkillLocator>();
            locator.utility = utility;
            locator.special = special;
            utility.baseSkill = ScriptableObject.CreateInstance<CaptainOrbitalSkillDef>();
            utility.baseSkill.name = "PrepAirstrike";
            special.baseSkill = ScriptableObject.CreateInstance<CaptainOrbitalSkillDef>();
            special.baseSkill.name = "PrepSupplyDrop";
            utility.AssignSkill(utility.baseSkill);
            special.AssignSkill(special.baseSkill);
            return body;
        }

        private void EnterStage(bool blockOrbitalSkills)
        {
            // A fresh SceneInfo and scene def are set with the given blocking flag. The following
            // tick lets the plugin act on that stage.
            SceneInfo.instance = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
            SceneCatalog.mostRecentSceneDef.blockOrbitalSkills = blockOrbitalSkills;
            Tick();
        }

        private void LeaveStage(CharacterBody captain)
        {
            // The captain is destroyed and the scene def cleared. A last tick then runs so the
            // plugin sees no blocking stage before the next test starts.
            Object.Destroy(captain.gameObject);
            SceneCatalog.mostRecentSceneDef = null;
            Tick();
        }

        [Fact]
        public void OfflineStageSwapsInAdrenalineAndDefibrillator()
        {
            CharacterBody captain = OfflineCaptain(out GenericSkill utility, out GenericSkill special);
            EnterStage(true);
            try
            {
                // On a blocking stage, both slots hold the replacement skills. The utility starts
                // with 6 stocks and is available while the original def is not. The special cannot
                // be cast by hand; its effect comes through lethal damage.
                Assert.Equal("SST_CaptainAdrenaline", utility.skillDef.skillName);
                Assert.Equal("SST_CaptainEmergencyDefibrillator", special.skillDef.skillName);
                Assert.Equal(6, utility.stock);
                Assert.True(((CaptainOrbitalSkillDef)utility.skillDef).isAvailable);
                Assert.False(((CaptainOrbitalSkillDef)utility.baseSkill).isAvailable);
                Assert.False(special.CanExecute());
            }
            finally
            {
                LeaveStage(captain);
            }
        }

        [Fact]
        public void OrbitalStageKeepsOriginalSkills()
        {
            CharacterBody captain = OfflineCaptain(out GenericSkill utility, out GenericSkill special);
            EnterStage(false);
            try
            {
                Assert.Same(utility.baseSkill, utility.skillDef);
                Assert.Same(special.baseSkill, special.skillDef);
            }
            finally
            {
                LeaveStage(captain);
            }
        }

        [Fact]
        public void AdrenalineGivesWarCryAndSpendsACharge()
        {
            CharacterBody captain = OfflineCaptain(out GenericSkill utility, out _);
            EnterStage(true);
            try
            {
                // Casting grants War Cry and spends one of the 6 stocks. A second cast fails while
                // the buff is on.
                Assert.True(utility.ExecuteIfReady());
                Assert.True(captain.HasBuff(RoR2Content.Buffs.WarCryBuff));
                Assert.Equal(5, utility.stock);
                Assert.False(utility.ExecuteIfReady()); // not again while War Cry lasts
            }
            finally
            {
                LeaveStage(captain);
            }
        }

        [Fact]
        public void DefibrillatorSavesFromLethalDamageOncePerStage()
        {
            CharacterBody captain = OfflineCaptain(out _, out GenericSkill special);
            EnterStage(true);
            try
            {
                // The first 500-damage hit leaves 1 health and grants hidden invincibility, and a
                // second hit changes nothing.
                HealthComponent health = captain.healthComponent;
                health.TakeDamage(new DamageInfo { damage = 500f });
                Assert.Equal(1f, health.health, 3);
                Assert.True(captain.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
                health.TakeDamage(new DamageInfo { damage = 500f });
                Assert.Equal(1f, health.health, 3); // invincible: the hit is not taken
                Time.time += 2f;
                for (int i = 0; i < 80; i++) captain.FixedUpdate(); // 1.6 s: the 1.5 s invincibility runs out
                // The tick after the invincibility ends adds the heal and restores the original
                // special. A third lethal hit then kills, since the save is spent.
                Tick();
                Assert.Equal(26f, health.health, 3); // + 25% of 100 max health
                Assert.Same(special.baseSkill, special.skillDef); // used up: back to the original
                health.TakeDamage(new DamageInfo { damage = 500f });
                Assert.False(health.alive);
            }
            finally
            {
                LeaveStage(captain);
            }
        }
    }
}
