/*
 * Tests for the Acolyte module of WelreVex, run against the shared plugin fixture so its patches
 * are already mounted when each test starts. Each test builds a bare body with health, team,
 * hurtbox, motor and skill locator, adds the Acolyte form controller and a master with an
 * inventory, then calls a patched game method and checks the result. Tick runs the module's
 * per-frame update. The Echo tests call it once before flipping isEchoForm and once after, so the
 * module sees both the old form and the entry into Echo. The Collection attribute runs these tests
 * one at a time with the other plugin tests, all sharing one fixture.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Acolyte;
using EntityStates.Acolyte.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    // Acolyte (WelreVex): each tweak through the stand-in game method it patches.
    [Collection(PluginCollection.Name)]
    public class WelreVexTests
    {
        /// <summary>
        /// Shared fixture holding the loaded modules by key and the log lines written while the
        /// plugin started.
        /// </summary>
        private readonly PluginFixture _fixture;

        public WelreVexTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the entry under this key is not an
        /// AcolyteModule.
        /// </summary>
        private void Tick() => ((WelreVex.AcolyteModule)_fixture.Modules["WelreVex.AcolyteModule"]).Tick();

        /// <summary>
        /// The HurtBox points back at the HealthComponent so overlap and blast attacks can damage
        /// the body. RecalculateStats runs last so max health and other stats exist before a test
        /// reads them; the assertions show a fresh body at 100 health.
        /// </summary>
        private static CharacterBody Body(string name, string token, Vector3 position, TeamIndex team)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            HealthComponent health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HurtBox>().healthComponent = health;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<SkillLocator>();
            body.RecalculateStats();
            return body;
        }

        /// <summary>
        /// The master and its Inventory are set up before any item is given, because GiveItem goes
        /// through body.inventory, which is reached through the master.
        /// </summary>
        private static CharacterBody Acolyte(bool grace = false, bool echo = false)
        {
            CharacterBody body = Body("AcolyteBody", "ACOLYTE_BODY_NAME", Vector3.zero, TeamIndex.Player);
            body.gameObject.AddComponent<AcolyteFormController>().isEchoForm = echo;
            GameObject master = new GameObject("AcolyteMaster");
            master.AddComponent<Inventory>();
            body.master = master.AddComponent<CharacterMaster>();
            if (grace) body.inventory.GiveItem(DLC4Content.Items.StealBackHealth);
            return body;
        }

        [Fact]
        public void GraceTurnsMissingHealthIntoAttackSpeedAndArmorAndBlocksHealing()
        {
            // Half of 100 health is missing. The asserted values fit a missing fraction of 0.5:
            // attack speed 1 + 0.5 = 1.5, and armor 0.5 × 100 = 50.
            CharacterBody body = Acolyte(grace: true);
            body.healthComponent.health = 50f;
            body.RecalculateStats();
            Assert.Equal(1.5f, body.attackSpeed, 3);
            Assert.Equal(50f, body.armor, 3);
            // Heal reports 0 healed and health stays 50, so Grace's healing block works on the
            // game's Heal itself.
            Assert.Equal(0f, body.healthComponent.Heal(20f, default(ProcChainMask)));
            Assert.Equal(50f, body.healthComponent.health);

            // The item's own conversions are off, and Tick clears what is left of them.
            StealBackHealthBehaviour item = body.gameObject.AddComponent<StealBackHealthBehaviour>();
            // A 30-damage hit through the item's own handler stores no regainable health, so the
            // item's conversion is off.
            item.OnTakeDamageServer(new DamageReport { damageDealt = 30f });
            Assert.Equal(0f, body.healthComponent.regainableHealth);
            // Regainable health and the buff are set by hand here, so the test checks what Tick
            // removes and not only what the item never adds.
            body.healthComponent.regainableHealth = 10f;
            body.AddBuff(DLC4Content.Buffs.AcoStealBackHealthBuff);
            Tick();
            Assert.Equal(0f, body.healthComponent.regainableHealth);
            Assert.Equal(0, body.GetBuffCount(DLC4Content.Buffs.AcoStealBackHealthBuff));
        }

        [Fact]
        public void GraceLeavesOtherHealersAndProcHealsAlone()
        {
            // Without the item the same heal lands in full, so the block depends on Grace.
            CharacterBody plain = Acolyte(grace: false);
            plain.healthComponent.health = 50f;
            Assert.Equal(20f, plain.healthComponent.Heal(20f, default(ProcChainMask)));
            CharacterBody grace = Acolyte(grace: true);
            grace.healthComponent.health = 50f;
            ProcChainMask proc = default(ProcChainMask);
            // A heal whose proc mask carries this proc type passes through in full even with
            // Grace.
            proc.AddProc((ProcType)31);
            Assert.Equal(20f, grace.healthComponent.Heal(20f, proc));
        }

        [Fact]
        public void EchoDoublesMaxHealthAndTurnsHealthAboveAQuarterIntoBarrier()
        {
            // The first Tick records the body as outside Echo. The second Tick, after the flip, is
            // the entry that doubles max health and converts health.
            CharacterBody body = Acolyte(echo: false);
            Tick();
            body.GetComponent<AcolyteFormController>().isEchoForm = true;
            Tick();
            // Grace's Tick recalculates first, so Echo sees 100 of 200: health above 50 becomes barrier.
            Assert.Equal(200f, body.maxHealth, 3);
            Assert.Equal(50f, body.healthComponent.health, 3);
            Assert.Equal(50f, body.healthComponent.barrier, 3);
            // 150 is the new max of 200 minus the 50 health left after conversion.
            Assert.Equal(150f, body.healthComponent.regainableHealth, 3);
        }

        [Fact]
        public void KillsOutsideEchoAreStoredAndReleasedAsBarrierOnEntry()
        {
            CharacterBody body = Acolyte();
            Tick();
            // A GlobalEventManager object is created so OnCharacterDeath can be called directly
            // with a report naming the Acolyte as attacker.
            GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            for (int i = 0; i < 2; i++) events.OnCharacterDeath(new DamageReport { attackerBody = body });
            body.GetComponent<AcolyteFormController>().isEchoForm = true;
            // A kill inside Echo stores nothing.
            events.OnCharacterDeath(new DamageReport { attackerBody = body });
            Tick();
            // 50 barrier comes from health above the quarter, plus 2 stored souls × 5% × 200 max
            // health = 20, for 70 in all.
            Assert.Equal(50f + 200f * 0.05f * 2, body.healthComponent.barrier, 3);
            // The souls are spent: leaving and entering again gives no more.
            body.GetComponent<AcolyteFormController>().isEchoForm = false;
            Tick();
            body.healthComponent.barrier = 0f;
            body.GetComponent<AcolyteFormController>().isEchoForm = true;
            Tick();
            Assert.Equal(0f, body.healthComponent.barrier, 3);
        }

        [Fact]
        public void StoredSoulsStopAtTheirMax()
        {
            CharacterBody body = Acolyte();
            Tick();
            GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            // Fifteen kills are stored, but the barrier below counts only ten.
            for (int i = 0; i < 15; i++) events.OnCharacterDeath(new DamageReport { attackerBody = body });
            body.healthComponent.health = 10f; // below a quarter: Echo turns no health into barrier
            body.GetComponent<AcolyteFormController>().isEchoForm = true;
            Tick();
            // 10 souls × 5% × 200 = 100 barrier. The five extra kills add nothing.
            Assert.Equal(200f * 0.05f * 10, body.healthComponent.barrier, 3);
        }

        /// <summary>
        /// A child hitbox at z 2 with scale 2. An enemy at z 3.4 is outside its plain reach but
        /// inside a reach half again as large, as the two blade tests show.
        /// </summary>
        private static (CharacterBody acolyte, HitBox box) BladeSetup(bool echo)
        {
            CharacterBody body = Acolyte(echo: echo);
            GameObject boxObject = new GameObject("Hitbox");
            boxObject.transform.SetParent(body.transform);
            boxObject.transform.position = new Vector3(0f, 0f, 2f);
            boxObject.transform.localScale = new Vector3(2f, 2f, 2f);
            HitBox box = boxObject.AddComponent<HitBox>();
            body.gameObject.AddComponent<HitBoxGroup>().hitBoxes = new[] { box };
            return (body, box);
        }

        [Fact]
        public void EchoBladeMovesAndReachesHalfAgainFarther()
        {
            (CharacterBody body, HitBox box) = BladeSetup(echo: true);
            CharacterBody enemy = Body("BeetleBody", "BEETLE_BODY_NAME", new Vector3(0f, 0f, 3.4f), TeamIndex.Monster);
            // Entering the combo in Echo scales forward speed from 10 to 15 and up speed from 2 to
            // 3, both × 1.5.
            BaseBladeCombo swing = Enter(body, new BaseBladeCombo { forwardSpeed = 10f, upSpeed = 2f });
            Assert.Equal(15f, swing.forwardSpeed, 3);
            Assert.Equal(3f, swing.upSpeed, 3);
            swing.FixedUpdate();
            Assert.True(enemy.healthComponent.health < 100f);
            // OnExit puts back the forward speed and the hitbox scale, so the next swing starts
            // from the unscaled values and the scaling does not compound.
            swing.OnExit();
            Assert.Equal(10f, swing.forwardSpeed, 3);
            Assert.Equal(new Vector3(2f, 2f, 2f), box.transform.localScale);
        }

        [Fact]
        public void BladeOutsideEchoKeepsItsReach()
        {
            (CharacterBody body, HitBox box) = BladeSetup(echo: false);
            CharacterBody enemy = Body("BeetleBody", "BEETLE_BODY_NAME", new Vector3(0f, 0f, 3.4f), TeamIndex.Monster);
            // Outside Echo the speed stays 10 and the enemy at z 3.4 keeps its full 100 health.
            BaseBladeCombo swing = Enter(body, new BaseBladeCombo { forwardSpeed = 10f });
            swing.FixedUpdate();
            Assert.Equal(10f, swing.forwardSpeed);
            Assert.Equal(100f, enemy.healthComponent.health);
        }

        [Fact]
        public void SprintStrikeDashesFlat()
        {
            CharacterBody body = Acolyte();
            // The aim points upward. The expected dash vector (1, 0, 0) is the aim with its
            // vertical part dropped: (0.6, 0, 0) normalized.
            body.gameObject.AddComponent<InputBankTest>().aimDirection = new Vector3(0.6f, 0.8f, 0f);
            // A falling velocity is set so the test can see the FixedUpdate zero its vertical
            // part.
            body.characterMotor.velocity = new Vector3(0f, -5f, 0f);
            BladeSprintStrike strike = Enter(body, new BladeSprintStrike { forwardSpeed = 10f });
            Assert.Equal(new Vector3(1f, 0f, 0f), strike.dashVector);
            strike.FixedUpdate();
            Assert.Equal(0f, body.characterMotor.velocity.y);
        }

        [Fact]
        public void JavelinThrowDealsSevenHundredPercent()
        {
            CharacterBody body = Acolyte();
            // The coefficient starts at 4 and reads 7 after FireProjectile, so the override
            // applies when the projectile is fired.
            ThrowJavelin javelin = Enter(body, new ThrowJavelin { damageCoefficient = 4f });
            javelin.FireProjectile();
            Assert.Equal(7f, javelin.damageCoefficient);
        }

        [Fact]
        public void DashInEchoAddsOnePrimaryStock()
        {
            CharacterBody body = Acolyte(echo: true);
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            // Max stock is 3 and stock starts at 1, so the added stock is not cut off by the cap.
            def.baseMaxStock = 3;
            GenericSkill primary = body.gameObject.AddComponent<GenericSkill>();
            primary.AssignSkill(def);
            primary.stock = 1;
            body.skillLocator.primary = primary;
            Enter(body, new BladeDash());
            Assert.Equal(2, primary.stock);
            body.GetComponent<AcolyteFormController>().isEchoForm = false;
            // Outside Echo a second dash leaves the stock at 2.
            Enter(body, new BladeDash());
            Assert.Equal(2, primary.stock);
        }

        [Fact]
        public void SoulJarBlastDealsNoDamageAndSendsOneWight()
        {
            CharacterBody acolyte = Acolyte();
            // The wight launcher prefab is put into CommonAssets, where the jar's detonation picks
            // it up. The jar prefab is registered in ProjectileCatalog so the blast can be
            // recognised as this projectile.
            GameObject launcherPrefab = new GameObject("WightLauncher");
            launcherPrefab.AddComponent<WightLauncher>();
            GlobalEventManager.CommonAssets.wightLauncher = launcherPrefab;
            GameObject jarPrefab = new GameObject("SoulJarProjectile");
            jarPrefab.AddComponent<ProjectileController>();
            ProjectileCatalog.Register(jarPrefab);

            // Damage 50 and an extended damage-type bit go in. ModifyProjectile must zero the
            // damage and clear the extended part back to Generic.
            FireProjectileInfo info = new FireProjectileInfo { projectilePrefab = jarPrefab, damage = 50f, damageTypeOverride = new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)(1 << 12), DamageSource.Secondary) };
            Enter(acolyte, new AimSoulJar()).ModifyProjectile(ref info);
            Assert.Equal(0f, info.damage);
            Assert.Equal(DamageTypeExtended.Generic, info.damageTypeOverride.Value.damageTypeExtended);

            // The enemy is 1 unit from the blast, inside its 5-unit radius, yet keeps its full 100
            // health.
            CharacterBody enemy = Body("BeetleBody", "BEETLE_BODY_NAME", new Vector3(1f, 0f, 0f), TeamIndex.Monster);
            GameObject jar = UnityEngine.Object.Instantiate(jarPrefab);
            jar.GetComponent<ProjectileController>().owner = acolyte.gameObject;
            jar.AddComponent<ProjectileDamage>().damage = 50f;
            ProjectileExplosion explosion = jar.AddComponent<ProjectileExplosion>();
            explosion.projectileController = jar.GetComponent<ProjectileController>();
            explosion.projectileDamage = jar.GetComponent<ProjectileDamage>();
            explosion.blastRadius = 5f;
            // The count is taken before detonating because launchers left by other tests are still
            // found. Exactly one more must appear.
            int before = UnityEngine.Object.FindObjectsOfType<WightLauncher>().Length;
            explosion.DetonateServer();
            Assert.Equal(100f, enemy.healthComponent.health);
            Assert.Equal(1f, explosion.blastDamageCoefficient);
            WightLauncher wight = UnityEngine.Object.FindObjectsOfType<WightLauncher>().Last();
            Assert.Equal(before + 1, UnityEngine.Object.FindObjectsOfType<WightLauncher>().Length);
            Assert.Equal(acolyte.gameObject, wight.owner);
            // The new launcher belongs to the Acolyte and has one wight remaining.
            Assert.Equal(1, wight.remaining);
        }

        [Fact]
        public void SoulJarCooldownIsSevenSeconds()
        {
            // A def with the alternate secondary's name token and a 6-second recharge is
            // registered. Adding a SkillLocator to an AcolyteBody object is the step after which
            // that def reads 7.
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = "ACOLYTE_SECONDARY_ALT_NAME";
            def.baseRechargeInterval = 6f;
            SkillCatalog.Register(def);
            new GameObject("AcolyteBody").AddComponent<SkillLocator>();
            Assert.Equal(7f, def.baseRechargeInterval);
        }

        [Fact]
        public void ModuleLoadsWithoutWarnings()
        {
            // The start log must carry the module's name, version and stored-souls summary. No
            // warning or error may contain any of the module's own feature terms.
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("WelreVex v1.0.0 已加载") && l.Contains("[储魂:"));
            string[] own = { "侍僧", "魂灵回响", "储魂", "刃切", "月刃标枪", "回响跟进", "灵魂瓮" };
            Assert.DoesNotContain(_fixture.StartLines(LogLevel.Warning).Concat(_fixture.StartLines(LogLevel.Error)), l => own.Any(l.Contains));
        }
    }
}
