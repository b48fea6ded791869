/*
 * xUnit tests drive the MidaRo Rex patches through the shared PluginFixture. Each test builds
 * bodies, masters and projectiles as GameObjects, enters or ticks a game state, and asserts the
 * numbers the patches should produce. Every object a test makes goes through Track into _made.
 * Dispose destroys those objects and restores Time, so no bodies or clock changes carry into the
 * next test. Config entries switched off inside a test are switched back in finally blocks,
 * because the fixture and the patched statics outlive a single test. The first block checks one
 * job per test; the second checks the edge rules those jobs depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Treebot;
using EntityStates.Treebot.TreebotFlower;
using EntityStates.Treebot.Weapon;
using HarmonyLib;
using MidaRo;
using RallaTra.Shared;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Joining the plugin collection gives every test the one shared PluginFixture. It also keeps
    /// these tests from running in parallel with other classes in that collection, which matters
    /// because they write static game fields.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class MidaRoTests : IDisposable
    {
        /// <summary>
        /// These are built and registered once per test run. The registered body index is what
        /// NewBody stamps on bodies named TreebotBody, which is what marks a body as Rex here.
        /// </summary>
        private static readonly GameObject TreebotPrefab = new GameObject("TreebotBody");
        private static readonly BodyIndex TreebotIndex = BodyCatalog.Register(TreebotPrefab);
        /// <summary>
        /// The tendril impact test expects planted turret masters to carry this prefab's clone
        /// name, and the permanent-cloak test instantiates the prefab directly.
        /// </summary>
        private static readonly GameObject FlowerMasterPrefab = NewMasterPrefab();
        /// <summary>
        /// Registering this seed also makes it FireFlower2's projectile, so clones made by
        /// NewEntangleSeed are the projectile the tendril skill fires.
        /// </summary>
        private static readonly GameObject EntanglePrefab = NewEntanglePrefab();
        /// <summary>
        /// Both syringe prefabs have proc coefficient 0.5, and only the final one heals, at 0.6 of
        /// damage. A heal component on a fired syringe therefore shows it came from the final
        /// prefab, and the inject test's 0.7 and 0.3 show that both values were rewritten.
        /// </summary>
        private static readonly GameObject NormalSyringe = NewSyringePrefab("SyringeProjectile", false);
        private static readonly GameObject FinalSyringe = NewSyringePrefab("SyringeProjectileHealing", true);

        private readonly PluginFixture _fixture;
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// These are the clock values at construction. Dispose puts them back because RunFrames and
        /// the fruiting test move them.
        /// </summary>
        private readonly float _time = Time.time;
        private readonly float _deltaTime = Time.deltaTime;

        /// <summary>
        /// Statics are reset before every test. The pistol self-knockback force is set to 40, which
        /// the syringe push tests expect once per syringe: three syringes give -120 and one gives
        /// -40. FireSyringe also gets the two prefabs back, so each test starts from the same pair.
        /// </summary>
        public MidaRoTests(PluginFixture fixture)
        {
            _fixture = fixture;
            EntityStates.Railgunner.Weapon.FirePistol.selfKnockbackForce = 40f;
            FireSyringe.projectilePrefab = NormalSyringe;
            FireSyringe.finalProjectilePrefab = FinalSyringe;
        }

        /// <summary>
        /// Destroy is queued, so DestroyQueued flushes it here. Without the flush, tracked objects,
        /// including syringes added to _made, would still be found by ProjectilesOf in the next
        /// test.
        /// </summary>
        public void Dispose()
        {
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.DestroyQueued();
            Time.time = _time;
            Time.deltaTime = _deltaTime;
        }

        private static GameObject NewMasterPrefab()
        {
            GameObject prefab = new GameObject("ProliferationFlowerTurretMaster");
            prefab.AddComponent<CharacterMaster>();
            MasterCatalog.Register(prefab);
            return prefab;
        }

        private static GameObject NewEntanglePrefab()
        {
            GameObject prefab = new GameObject("TreebotFlowerSeed");
            prefab.AddComponent<ProjectileController>();
            ProjectileCatalog.Register(prefab);
            FireFlower2.projectilePrefab = prefab;
            return prefab;
        }

        private static GameObject NewSyringePrefab(string name, bool heals)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ProjectileController>().procCoefficient = 0.5f;
            prefab.AddComponent<ProjectileDamage>();
            if (heals) prefab.AddComponent<ProjectileHealOwnerOnDamageInflicted>().fractionOfDamage = 0.6f;
            return prefab;
        }

        /// <summary>
        /// Every object a test creates goes through here so that Dispose can remove it. It returns
        /// the same object, which allows inline use.
        /// </summary>
        private GameObject Track(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        /// <summary>A body on a team with health, motor, aim and a state machine; Rex when named TreebotBody.</summary>
        private CharacterBody NewBody(string name, TeamIndex team, Vector3 position)
        {
            GameObject go = Track(new GameObject(name));
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            // Only this name gets the Treebot body index, which is what makes a body count as Rex
            // in these tests.
            if (name == "TreebotBody") body.bodyIndex = TreebotIndex;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            go.AddComponent<EntityStateMachine>();
            go.AddComponent<HurtBox>().healthComponent = body.healthComponent;
            return body;
        }

        /// <summary>
        /// Rex needs a master as well as a body, because the tests read rex.master for ownership
        /// and deployables. The master points back at this body object.
        /// </summary>
        private CharacterBody NewRex(Vector3 position)
        {
            CharacterBody rex = NewBody("TreebotBody", TeamIndex.Player, position);
            CharacterMaster master = Track(new GameObject("TreebotMaster")).AddComponent<CharacterMaster>();
            master.bodyInstanceObject = rex.gameObject;
            rex.master = master;
            return rex;
        }

        /// <summary>
        /// Runs one RexModule tick. It uses the module the fixture holds under that key when there
        /// is one, and a fresh RexModule otherwise. Tests set Time.deltaTime first when the amount
        /// a tick applies depends on it.
        /// </summary>
        private void Tick()
        {
            object module = _fixture.Modules.TryGetValue("MidaRo.RexModule", out object m) && m != null ? m : new RexModule();
            ((RexModule)module).Tick();
        }

        /// <summary>
        /// Finds every live projectile whose owner is the given object. Callers add the results to
        /// _made so that Dispose removes them, which keeps old syringes out of counts in later
        /// tests.
        /// </summary>
        private static List<ProjectileController> ProjectilesOf(GameObject owner) =>
            UnityEngine.Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == owner).ToList();

        // ---- one test per job ----

        [Fact]
        public void LoadsWithEveryPatchMounted()
        {
            // The load line must begin with the version text, and each patch in the list below
            // must have logged its info line. A patch that failed to apply without an error
            // therefore still fails this test.
            Assert.Contains(_fixture.Log, e => e.Level == LogLevel.Info && e.Data.ToString().StartsWith("MidaRo v1.25.0 已加载。"));
            string[] matched = { "脉冲间隔已改写", "已捆绑判定已改写", "弱化附加已插入", "命中流程已接入", "触发系数 IL 已改写", "baseDuration 已乘 0.5", "三枚注射器已全部改为特殊注射器", "日食诅咒已改写", "音爆水平反冲已生效" };
            Assert.All(matched, m => Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l.Contains(m)));
            string[] own = { "触须", "命令：注射", "日食诅咒", "树莓齐射", "命令：收割", "收割果实", "种子大炮", "增殖生长", "衍生体", "技能表", "音爆", "治疗果实", "奔跑受击框" };
            // StartLog covers startup only. Any warning or error there that mentions one of the
            // listed feature names fails the test.
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error) && own.Any(e.Data.ToString().Contains));
        }

        [Fact]
        public void TendrilFlowerRootsAgainEveryPulseWithWeakAndProcs()
        {
            // The flower's statics are set here because other tests change them, and the pulse
            // timing asserted below depends on them.
            TreebotFlower2Projectile.duration = 6f;
            TreebotFlower2Projectile.rootPulseCount = 2f;
            TreebotFlower2Projectile.radius = 10f;
            CharacterBody rex = NewRex(new Vector3(1000f, 0f, 0f));
            CharacterBody enemy = NewBody("BeetleBody", TeamIndex.Monster, new Vector3(1002f, 0f, 0f));
            GameObject flowerObject = Track(new GameObject("TreebotFlower2"));
            flowerObject.transform.position = new Vector3(1000f, 0f, 0f);
            flowerObject.AddComponent<EntityStateMachine>();
            TreebotFlower2Projectile flower = new TreebotFlower2Projectile();
            flowerObject.GetComponent<EntityStateMachine>().SetNextState(flower);
            flower.owner = rex.gameObject;
            flower.damage = 10f;
            // The flower's proc coefficient is set to zero, yet the hit is expected at 1, so the
            // proc value of the hit does not come from this field.
            flower.procCoefficient = 0f;

            for (int i = 0; i < 160; i++) flower.FixedUpdate(); // 3.2 s: pulses at 0, 1.5 and 3 s

            // Three pulses of flower.damage 10 each take the enemy from 100 to 70.
            Assert.Equal(70f, enemy.healthComponent.health, 3);
            Assert.True(enemy.HasBuff(RoR2Content.Buffs.Weak));
            Assert.True(enemy.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.Equal(1f, enemy.healthComponent.damageInfo.procCoefficient);
            // Every tendril lifetime equals the 1.5 s pulse interval, so each root lasts until the
            // next pulse roots the enemy again.
            Assert.All(flower.tendrilLifetimes, t => Assert.Equal(1.5f, t));
        }

        [Fact]
        public void TendrilRecoveryIsHalved()
        {
            // A base duration of 2 should give a state duration of 1, which is the halved
            // recovery.
            FireFlower2.baseDuration = 2f;
            CharacterBody rex = NewRex(Vector3.zero);
            FireFlower2 state = Enter(rex, new FireFlower2());
            Assert.Equal(1f, state.duration, 3);
        }

        [Fact]
        public void InjectFiresThreeSpecialSyringesWithNewProcAndHeal()
        {
            CharacterBody rex = NewRex(new Vector3(0f, 0f, 100f));
            FireSyringe state = Enter(rex, new FireSyringe());
            // Four fixed updates give the state enough time to fire all three syringes.
            for (int i = 0; i < 4; i++) state.FixedUpdate();

            List<ProjectileController> syringes = ProjectilesOf(rex.gameObject);
            Assert.Equal(3, syringes.Count);
            // The values 0.7 and 0.3 differ from the prefabs' 0.5 and 0.6, so they prove the
            // rewrite. The heal component on all three syringes proves every shot used the final
            // prefab.
            Assert.All(syringes, s => Assert.Equal(0.7f, s.procCoefficient, 3));
            Assert.All(syringes, s => Assert.Equal(0.3f, s.GetComponent<ProjectileHealOwnerOnDamageInflicted>().fractionOfDamage, 3));
            _made.AddRange(syringes.Select(s => s.gameObject));
        }

        [Fact]
        public void EachSyringePushesRexAgainstTheAim()
        {
            CharacterBody rex = NewRex(new Vector3(0f, 0f, 200f));
            FireSyringe state = Enter(rex, new FireSyringe());
            for (int i = 0; i < 3; i++) state.FixedUpdate();
            _made.AddRange(ProjectilesOf(rex.gameObject).Select(s => s.gameObject));

            // Three syringes at 40 each, fired against an aim of +z, add up to -120 on z.
            Assert.Equal(-120f, rex.characterMotor.velocity.z, 3);
        }

        [Fact]
        public void SkillSelfDamageSkipsTheEclipseCurse()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            DamageInfo selfDamage = new DamageInfo { damage = 20f, procCoefficient = 0f, damageType = DamageType.NonLethal };
            // A zero proc coefficient with NonLethal is the shape of damage a skill deals to Rex
            // itself. The 20 damage still lands, taking health from 100 to 80, but it adds no
            // curse stacks.
            rex.healthComponent.TakeDamage(selfDamage);

            Assert.Equal(80f, rex.healthComponent.health, 3);
            Assert.Equal(0, rex.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
        }

        [Fact]
        public void BrambleVolleyDealsMoreDamage()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            FirePlantSonicBoom state = new FirePlantSonicBoom { damageCoefficient = 2f };
            AccessTools.Field(typeof(RexBrambleVolley), "_originalDamage").SetValue(null, float.NaN);   // the class keeps the first coefficient it sees: let it see this one
            Enter(rex, state);
            // A coefficient of 2 becomes 3, a factor of 1.5.
            Assert.Equal(3f, state.damageCoefficient, 3);
        }

        [Fact]
        public void HarvestDamageRecoveryAndSeedSpeed()
        {
            GameObject seed = Track(new GameObject("TreebotFruitSeedProjectile"));
            seed.AddComponent<ProjectileSimple>().desiredForwardSpeed = 40f;
            CharacterBody rex = NewRex(Vector3.zero);
            TreebotFireFruitSeed state = Enter(rex, new TreebotFireFruitSeed { damageCoefficient = 1f, baseDuration = 1f, projectilePrefab = seed });

            // Damage goes from 1 to 3.3, duration from 1 to 0.5, and seed speed from 40 to 120.
            // The speed is written onto the prefab object itself, which is why it is read from the
            // seed after entering the state.
            Assert.Equal(3.3f, state.damageCoefficient, 3);
            Assert.Equal(0.5f, state.duration, 3);
            Assert.Equal(120f, seed.GetComponent<ProjectileSimple>().desiredForwardSpeed, 3);
        }

        [Fact]
        public void SeedBarrageHitsForCurrentHealthAndCostsMore()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            rex.healthComponent.health = 400f;
            // Health is set to 400 before entering because the expected projectile damage depends
            // on current health.
            AimMortar2 aim = Enter(rex, new AimMortar2 { damageCoefficient = 4.5f, healthCostFraction = 0.15f });
            FireProjectileInfo info = new FireProjectileInfo { damage = 54f };
            aim.ModifyProjectile(ref info);

            Assert.Equal(9f, aim.damageCoefficient, 3);
            Assert.Equal(0.25f, aim.healthCostFraction, 3);
            // The 54 passed in is replaced; with 400 health it becomes 300.
            Assert.Equal(300f, info.damage, 3);
            // FireMortar2 holds the same two values as statics. Entering it must leave them at the
            // patched 9 and 0.25 as well.
            Enter(rex, new FireMortar2());
            Assert.Equal(9f, FireMortar2.damageCoefficient, 3);
            Assert.Equal(0.25f, FireMortar2.healthCostFraction, 3);
        }

        [Fact]
        public void ProliferationTeleportCloaksRex()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            ProliferationTeleport teleport = Enter(rex, new ProliferationTeleport());
            // DestroyTurretServer is where the cloak is expected to appear. DestroyQueued then
            // flushes any deferred destroys before the check.
            teleport.DestroyTurretServer();
            UnityEngine.Object.DestroyQueued();
            Assert.True(rex.HasBuff(RoR2Content.Buffs.Cloak));
            // The cloak is a timed buff of 3 s, the same value the cloak-off test restores
            // afterwards.
            Assert.Contains(rex.timedBuffs, t => t.buffIndex == RoR2Content.Buffs.Cloak.buffIndex && Math.Abs(t.timer - 3f) < 0.001f);
        }

        /// <summary>A flower turret body owned (Deployable) by Rex, whose AI targets an enemy 20 m away.</summary>
        private CharacterBody NewFlowerTurret(CharacterBody rex, Vector3 position)
        {
            // The turret master takes the clone name of the flower master prefab. Its Deployable
            // points at Rex's master, so the turret's volleys can be tied back to Rex.
            CharacterBody flower = NewBody("ProliferationFlowerTurretBody", TeamIndex.Player, position);
            CharacterMaster flowerMaster = Track(new GameObject("ProliferationFlowerTurretMaster(Clone)")).AddComponent<CharacterMaster>();
            flowerMaster.bodyInstanceObject = flower.gameObject;
            flower.master = flowerMaster;
            flower.gameObject.AddComponent<Deployable>().ownerMaster = rex.master;
            CharacterBody enemy = NewBody("LemurianBody", TeamIndex.Monster, position + new Vector3(20f, 0f, 0f));
            flowerMaster.gameObject.AddComponent<BaseAI>().currentEnemy = new BaseAI.Target { gameObject = enemy.gameObject };
            return flower;
        }

        /// <summary>
        /// FixedUpdate on the runner is non-public, so it is found by reflection. If the runner has
        /// no such method, the lookup returns null and the first Invoke throws.
        /// </summary>
        private static void RunFrames(Component runner, int frames)
        {
            MethodInfo fixedUpdate = runner.GetType().GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < frames; i++)
            {
                // Time.time advances by 0.1 before each call, so 8 frames cover 0.8 s of game time
                // for the runner's timing.
                Time.time += 0.1f;
                fixedUpdate.Invoke(runner, null);
            }
        }

        [Fact]
        public void FlowerTurretFiresRexSyringeVolleysOwnedByRex()
        {
            CharacterBody rex = NewRex(new Vector3(0f, 0f, 300f));
            CharacterBody flower = NewFlowerTurret(rex, new Vector3(0f, 0f, 300f));
            Enter(flower, new EntityStates.ProliferationFlowerTurret.FireShot());
            // With the feature on, entering FireShot must attach a RexFlowerSyringeRunner to the
            // turret body, and the volleys come from that runner.
            RexFlowerSyringeRunner runner = flower.GetComponent<RexFlowerSyringeRunner>();
            Assert.NotNull(runner);

            RunFrames(runner, 8);

            List<ProjectileController> syringes = ProjectilesOf(rex.gameObject);
            _made.AddRange(syringes.Select(s => s.gameObject));
            Assert.Equal(3, syringes.Count);
            Assert.All(syringes, s => Assert.NotNull(s.GetComponent<ProjectileHealOwnerOnDamageInflicted>()));
            // The owner, the heal component and the Primary damage source together show that the
            // volleys count as Rex's own syringe shots.
            Assert.All(syringes, s => Assert.Equal(DamageSource.Primary, s.GetComponent<ProjectileDamage>().damageType.damageSource));
        }

        private ProjectileController NewEntangleSeed(CharacterBody rex)
        {
            ProjectileController seed = Track(UnityEngine.Object.Instantiate(EntanglePrefab)).GetComponent<ProjectileController>();
            seed.owner = rex.gameObject;
            return seed;
        }

        /// <summary>
        /// Takes the master of Rex's most recent deployable, or null when Rex has none. The impact
        /// tests rely on the planted turret being the last deployable added.
        /// </summary>
        private static CharacterMaster SpawnedFlowerMaster(CharacterBody rex) =>
            rex.master.deployables.Select(d => d.GetComponent<CharacterMaster>()).LastOrDefault();

        [Fact]
        public void TendrilImpactAlsoPlantsAFlowerTurretForRex()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            ProjectileController seed = NewEntangleSeed(rex);
            // The impact is at (50, 0, 0) with an up normal, and the turret master should appear
            // exactly at that point.
            seed.PerformImpact(new ProjectileImpactInfo { estimatedPointOfImpact = new Vector3(50f, 0f, 0f), estimatedImpactNormal = Vector3.up });

            CharacterMaster flowerMaster = SpawnedFlowerMaster(rex);
            Assert.NotNull(flowerMaster);
            _made.Add(flowerMaster.gameObject);
            Assert.Equal("ProliferationFlowerTurretMaster(Clone)", flowerMaster.name);
            Assert.True(flowerMaster.transform.position == new Vector3(50f, 0f, 0f));
            Assert.Same(rex.master, flowerMaster.GetComponent<Deployable>().ownerMaster);
        }

        [Fact]
        public void FlowerTurretsGetPermanentCloak()
        {
            CharacterMaster master = Track(UnityEngine.Object.Instantiate(FlowerMasterPrefab)).GetComponent<CharacterMaster>();
            CharacterBody body = NewBody("ProliferationFlowerTurretBody", TeamIndex.Player, Vector3.zero);
            // OnBodyStart is where the permanent cloak is given. The body gets one stack and no
            // timed entry, so the cloak never runs out.
            master.OnBodyStart(body);
            Assert.Equal(1, body.GetBuffCount(RoR2Content.Buffs.Cloak));
            Assert.Empty(body.timedBuffs);
        }

        /// <summary>
        /// These static flags record that each cooldown was already applied. Clearing them lets the
        /// catalog postfix or Tick apply the cooldowns again to each test's fresh defs, because
        /// statics persist across tests.
        /// </summary>
        private static void ResetSkillDefFlags()
        {
            foreach (string flag in new[] { "_cooldownApplied", "_harvestCooldownApplied" })
            {
                typeof(RexSkillDefs).GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }

        /// <summary>A def with that name token; defs made earlier with it get another token, so the new one is the one found.</summary>
        private static SkillDef NewSkillDef(string nameToken, float cooldown)
        {
            foreach (SkillDef old in SkillCatalog.allSkillDefs.Where(d => d.skillNameToken == nameToken).ToList()) old.skillNameToken += "_OLD";
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = nameToken;
            // The description token is derived from the name, so X_NAME gives X_DESCRIPTION. The
            // text test can then see it replaced by the SST tokens.
            def.skillDescriptionToken = nameToken.Replace("_NAME", "_DESCRIPTION");
            def.baseRechargeInterval = cooldown;
            SkillCatalog.Register(def);
            return def;
        }

        [Fact]
        public void SkillCatalogInitSetsProliferationCooldownAgileAndTexts()
        {
            ResetSkillDefFlags();
            SkillDef proliferation = NewSkillDef(RexSkillDefs.UtilityAlt2NameToken, 6f);
            SkillDef harvest = NewSkillDef(RexSkillDefs.SpecialAlt1NameToken, 10f);
            // Init should change proliferation from 6 to 12 and harvest from 10 to 6. It should
            // also keep sprinting on activation and swap in new description tokens.
            SkillCatalog.Init();

            Assert.Equal(12f, proliferation.baseRechargeInterval);
            Assert.False(proliferation.cancelSprintingOnActivation);
            Assert.Equal(6f, harvest.baseRechargeInterval);
            Assert.Equal("SST_TREEBOT_PROLIFERATION_DESC", proliferation.skillDescriptionToken);
            Assert.Equal("SST_TREEBOT_HARVEST_DESC", harvest.skillDescriptionToken);
        }

        [Fact]
        public void TickSetsTheCooldownsWhenTheCatalogPostfixDidNot()
        {
            ResetSkillDefFlags();
            SkillDef proliferation = NewSkillDef(RexSkillDefs.UtilityAlt2NameToken, 6f);
            SkillDef harvest = NewSkillDef(RexSkillDefs.SpecialAlt1NameToken, 10f);
            // SkillCatalog.Init is not called here. Because both flags are false, Tick alone must
            // apply the same 12 and 6.
            Tick();

            Assert.Equal(12f, proliferation.baseRechargeInterval);
            Assert.Equal(6f, harvest.baseRechargeInterval);
        }

        [Fact]
        public void FruitingIsPermanentAndTicksDamageThatHealsRex()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            rex.healthComponent.health = 50f;
            CharacterBody enemy = NewBody("GolemBody", TeamIndex.Monster, Vector3.zero);
            enemy.AddTimedBuff(RoR2Content.Buffs.Fruiting, 10f);
            // The updates outlast the buff's 10 s timer, so a fruiting buff still present means it
            // was made permanent. Weak comes with it.
            for (int i = 0; i < 600; i++) enemy.FixedUpdate(); // 12 s
            Assert.True(enemy.HasBuff(RoR2Content.Buffs.Fruiting));
            Assert.True(enemy.HasBuff(RoR2Content.Buffs.Weak));

            Time.deltaTime = 0.5f;
            // With deltaTime at 0.5, the tick deals half of Rex's damage stat and heals Rex for
            // half of that amount. If rex.damage were 12, the enemy would go from 100 to 94 and
            // Rex from 50 to 53.
            Tick();

            Assert.Equal(100f - rex.damage * 0.5f, enemy.healthComponent.health, 3);
            Assert.Equal(50f + rex.damage * 0.25f, rex.healthComponent.health, 3);
        }

        /// <summary>
        /// GravitatePickup sits on a child object, and the root's name decides whether the pull
        /// radius is changed. The collider starts at a radius of 6.
        /// </summary>
        private GravitatePickup NewPickup(string rootName)
        {
            GameObject root = Track(new GameObject(rootName));
            GameObject child = Track(new GameObject("GravitationController"));
            child.transform.SetParent(root.transform);
            child.AddComponent<SphereCollider>().radius = 6f;
            return child.AddComponent<GravitatePickup>();
        }

        [Fact]
        public void RexFruitPullsFromFourTimesFarther()
        {
            GravitatePickup pickup = NewPickup("TreebotFruitPack(Clone)");
            // Two updates still give 24, not 96, so the fourfold radius is applied once per pickup
            // and not on every update.
            pickup.FixedUpdate();
            pickup.FixedUpdate();
            Assert.Equal(24f, pickup.GetComponent<SphereCollider>().radius, 3);
        }

        [Fact]
        public void SonicBoomPushesRexBackQuarterHarder()
        {
            // The force is 20 and the aim is +x. A velocity of -25 on x is a push 1.25 times as
            // hard, against the aim.
            FireSonicBoom.selfKnockbackForce = 20f;
            CharacterBody rex = NewRex(Vector3.zero);
            rex.inputBank.aimDirection = Vector3.right;
            Enter(rex, new FireSonicBoom());
            Assert.Equal(-25f, rex.characterMotor.velocity.x, 3);
        }

        [Fact]
        public void RunningRexHurtboxSinksAndComesBackWhenStopped()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            GameObject hurtBoxObject = Track(new GameObject("TreebotHurtBox"));
            hurtBoxObject.transform.SetParent(rex.transform);
            SphereCollider sphere = hurtBoxObject.AddComponent<SphereCollider>();
            sphere.center = new Vector3(0f, 1f, 0f);
            // The hurt box sits in a HurtBoxGroup under Rex, with its sphere centred 1 above the
            // body.
            hurtBoxObject.AddComponent<HurtBoxGroup>().hurtBoxes = new[] { hurtBoxObject.AddComponent<HurtBox>() };
            rex.characterMotor.velocity = new Vector3(5f, 0f, 0f);

            // A velocity of 5 counts as running, so the centre drops to -2, which is 3 below its
            // start.
            Tick();
            Assert.True(sphere.center == new Vector3(0f, -2f, 0f));

            rex.characterMotor.velocity = Vector3.zero;
            // Once Rex has stopped, the next tick puts the centre back at 1.
            Tick();
            Assert.True(sphere.center == new Vector3(0f, 1f, 0f));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void TendrilDamageMultiplierScalesOnlyThePulseAndCatchScanTakesNewcomers()
        {
            TreebotFlower2Projectile.duration = 6f;
            TreebotFlower2Projectile.rootPulseCount = 2f;
            TreebotFlower2Projectile.radius = 10f;
            // Entry reads the static config field by name. The field is shared by all tests, so
            // the finally block sets it back to 1.
            ConfigEntry<float> multiplier = Entry<float>(typeof(RexEntangle), "_damageMultiplier");
            CharacterBody rex = NewRex(new Vector3(2000f, 0f, 0f));
            CharacterBody first = NewBody("BeetleBody", TeamIndex.Monster, new Vector3(2001f, 0f, 0f));
            GameObject flowerObject = Track(new GameObject("TreebotFlower2"));
            flowerObject.transform.position = new Vector3(2000f, 0f, 0f);
            flowerObject.AddComponent<EntityStateMachine>();
            TreebotFlower2Projectile flower = new TreebotFlower2Projectile();
            flowerObject.GetComponent<EntityStateMachine>().SetNextState(flower);
            flower.owner = rex.gameObject;
            flower.damage = 10f;
            // A multiplier of 0.5 halves the pulse: 10 becomes 5, so each beetle goes from 100 to
            // 95.
            multiplier.Value = 0.5f;
            try
            {
                flower.FixedUpdate(); // first pulse
                // This beetle is created after the first pulse, so any damage it takes must come
                // from the catch scan.
                CharacterBody late = NewBody("BeetleBody", TeamIndex.Monster, new Vector3(2001f, 0f, 1f));
                for (int i = 0; i < 10; i++) flower.FixedUpdate(); // 0.2 s: a catch scan, no pulse

                Assert.Equal(95f, first.healthComponent.health, 3);
                Assert.Equal(95f, late.healthComponent.health, 3);
                // flower.damage stays 10, so the multiplier scales only the hit that is dealt and
                // leaves the stored field unchanged.
                Assert.Equal(10f, flower.damage);
            }
            finally
            {
                multiplier.Value = 1f;
            }
        }

        [Fact]
        public void SyringeWithoutAimPushesAgainstFacing()
        {
            CharacterBody rex = NewRex(new Vector3(0f, 0f, 400f));
            // A zero aim vector makes the push fall back on facing. One syringe gives -40 along z.
            rex.inputBank.aimDirection = Vector3.zero;
            FireSyringe state = Enter(rex, new FireSyringe());
            state.FixedUpdate();
            _made.AddRange(ProjectilesOf(rex.gameObject).Select(s => s.gameObject));

            Assert.Equal(-40f, rex.characterMotor.velocity.z, 3);
        }

        [Fact]
        public void EclipseCurseStillComesFromEnemiesAndWhenTurnedOff()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            CharacterBody enemy = NewBody("BeetleBody", TeamIndex.Monster, Vector3.zero);
            // Damage from an enemy attacker still adds a curse stack.
            rex.healthComponent.TakeDamage(new DamageInfo { damage = 5f, attacker = enemy.gameObject });
            Assert.Equal(1, rex.GetBuffCount(RoR2Content.Buffs.PermanentCurse));

            ConfigEntry<bool> skip = Entry<bool>(typeof(RexSelfHarm), "_skipCurse");
            // With the skip turned off, self damage of the same shape curses too, which takes the
            // count to 2.
            skip.Value = false;
            try
            {
                rex.healthComponent.TakeDamage(new DamageInfo { damage = 5f, procCoefficient = 0f, damageType = DamageType.NonLethal });
                Assert.Equal(2, rex.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
            }
            finally
            {
                skip.Value = true;
            }

            // SelfDamageTag.Active marks damage as self-inflicted even with proc 1 and no
            // NonLethal flag, so the count stays at 2. It is reset in finally because it is
            // static.
            SelfDamageTag.Active = true;
            try
            {
                rex.healthComponent.TakeDamage(new DamageInfo { damage = 5f, procCoefficient = 1f });
            }
            finally
            {
                SelfDamageTag.Active = false;
            }
            Assert.Equal(2, rex.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
        }

        [Fact]
        public void DrillKeepsItsOwnProjectileDamage()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            rex.healthComponent.health = 400f;
            // Health is the same 400 as in the barrage test, but this state must keep the 54 it
            // was given.
            AimMortarRain drill = Enter(rex, new AimMortarRain());
            FireProjectileInfo info = new FireProjectileInfo { damage = 54f };
            drill.ModifyProjectile(ref info);
            Assert.Equal(54f, info.damage);
        }

        [Fact]
        public void FlowerTurretKeepsItsShotWhenFlowerSyringeIsOff()
        {
            ConfigEntry<bool> enabled = Entry<bool>(typeof(RexFlowerSyringe), "_enabled");
            CharacterBody rex = NewRex(Vector3.zero);
            CharacterBody flower = NewFlowerTurret(rex, Vector3.zero);
            enabled.Value = false;
            try
            {
                // With the feature off, FireShot keeps its own shot and no runner is attached.
                Enter(flower, new EntityStates.ProliferationFlowerTurret.FireShot());
                Assert.Null(flower.GetComponent<RexFlowerSyringeRunner>());
            }
            finally
            {
                enabled.Value = true;
            }

            // With the feature back on, the spawn state attaches the runner to a turret body.
            // Entering the same state on Rex attaches none.
            Enter(flower, new EntityStates.Treebot.ProliferationFlowerTurret.FlowerTurretSpawnState());
            Assert.NotNull(flower.GetComponent<RexFlowerSyringeRunner>());
            Enter(rex, new EntityStates.Treebot.ProliferationFlowerTurret.FlowerTurretSpawnState());
            Assert.Null(rex.GetComponent<RexFlowerSyringeRunner>());
        }

        [Fact]
        public void TeleportToATendrilFlowerUsesItUp()
        {
            CharacterBody rex = NewRex(Vector3.zero);
            NewEntangleSeed(rex).PerformImpact(new ProjectileImpactInfo { estimatedPointOfImpact = new Vector3(-50f, 0f, 0f), estimatedImpactNormal = Vector3.up });
            CharacterMaster flowerMaster = SpawnedFlowerMaster(rex);
            CharacterBody flowerBody = NewBody("ProliferationFlowerTurretBody", TeamIndex.Player, new Vector3(-50f, 0f, 0f));
            flowerBody.master = flowerMaster;

            // trackedTarget is the planted turret's body, so teleporting to it uses that turret
            // up. Rex's deployables end empty and the master is destroyed.
            ProliferationTeleport teleport = Enter(rex, new ProliferationTeleport { trackedTarget = flowerBody });
            teleport.DestroyTurretServer();
            UnityEngine.Object.DestroyQueued();

            Assert.Empty(rex.master.deployables);
            // Unity's overloaded == reports a destroyed object as null, which is why this check
            // uses == rather than Assert.Null.
            Assert.True(flowerMaster == null);
        }

        [Fact]
        public void ProliferationCloakOffAndOtherMastersUncloaked()
        {
            ConfigEntry<float> duration = Entry<float>(typeof(RexProliferation), "_cloakDuration");
            CharacterBody rex = NewRex(Vector3.zero);
            // A cloak duration of 0 turns the cloak off. The duration is reset to 3 afterwards.
            duration.Value = 0f;
            try
            {
                Enter(rex, new ProliferationTeleport()).DestroyTurretServer();
                Assert.False(rex.HasBuff(RoR2Content.Buffs.Cloak));
            }
            finally
            {
                duration.Value = 3f;
            }

            // A master with any other name gets no permanent cloak when its body starts.
            CharacterMaster other = Track(new GameObject("EngiTurretMaster")).AddComponent<CharacterMaster>();
            CharacterBody turret = NewBody("EngiTurretBody", TeamIndex.Player, Vector3.zero);
            other.OnBodyStart(turret);
            Assert.False(turret.HasBuff(RoR2Content.Buffs.Cloak));
        }

        [Fact]
        public void OtherTimedBuffsAndOtherPickupsKeepVanilla()
        {
            CharacterBody enemy = NewBody("GolemBody", TeamIndex.Monster, Vector3.zero);
            // Cripple, set for 1 s, expires within the 1.2 s of updates. Only fruiting is made
            // permanent.
            enemy.AddTimedBuff(RoR2Content.Buffs.Cripple, 1f);
            for (int i = 0; i < 60; i++) enemy.FixedUpdate();
            Assert.False(enemy.HasBuff(RoR2Content.Buffs.Cripple));

            // A pickup under any other root name keeps its radius of 6.
            GravitatePickup pickup = NewPickup("HealPack(Clone)");
            pickup.FixedUpdate();
            Assert.Equal(6f, pickup.GetComponent<SphereCollider>().radius, 3);
        }

        [Fact]
        public void HarvestOffKeepsTheStateAsItIs()
        {
            ConfigEntry<bool> enabled = Entry<bool>(typeof(RexHarvestTweak), "_enabled");
            CharacterBody rex = NewRex(Vector3.zero);
            enabled.Value = false;
            try
            {
                // With the tweak off, a damage coefficient of 1 and a duration of 1 stay as given.
                TreebotFireFruitSeed state = Enter(rex, new TreebotFireFruitSeed { damageCoefficient = 1f, baseDuration = 1f });
                Assert.Equal(1f, state.damageCoefficient);
                Assert.Equal(1f, state.duration, 3);
            }
            finally
            {
                enabled.Value = true;
            }
        }
    }
}
