/*
 * Tests for the patch module that changes the Toolbot body: its damage, the FireGrenadeLauncher
 * rockets and skill, the spear cycle, buzzsaw and nailgun hits, canister bomblets, the MoreMissile
 * burst, dash damage and two special skill cooldowns. Each test builds bare bodies, states or
 * prefabs, runs one game method that the loaded plugin has patched, and checks the numbers that
 * come out. The config switches are flipped through WithConfig, and the shared PluginFixture holds
 * the plugin, its config and its start-up log. Game objects made by one test are not removed, so
 * each test gives its prefabs a name of its own. Tests that set static game fields depend on
 * running one at a time inside the collection.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// The collection shares one PluginFixture with the other plugin test classes, and xUnit never
    /// runs tests of one collection in parallel. That matters because these tests write static game
    /// fields such as FireBuzzsaw.baseFireFrequency and ToolbotDash.chargeDamageCoefficient.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class QualaRiaTests
    {
        /// <summary>
        /// Gives access to the bound config, the start-up log lines and the loaded module instances
        /// that the tests poke through reflection.
        /// </summary>
        private readonly PluginFixture _fixture;

        public QualaRiaTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// A GenericProjectileBaseState that is not FireGrenadeLauncher, used to show that the
        /// multi-shot burst is limited to the scrap launcher state.
        /// </summary>
        private sealed class OtherProjectileState : GenericProjectileBaseState
        {
        }

        /// <summary>
        /// Builds the smallest body the patches act on: a CharacterBody with the Toolbot name
        /// token, the given attack speed, and an EntityStateMachine on the same object so states
        /// can be entered on it.
        /// </summary>
        private static CharacterBody MakeToolbot(float attackSpeed = 1f)
        {
            GameObject go = new GameObject("ToolbotBody");
            CharacterBody body = go.AddComponent<CharacterBody>();
            // The Commando test sets a different token and object name and expects vanilla damage,
            // so these two values are what mark the body as a Toolbot.
            body.baseNameToken = "TOOLBOT_BODY_NAME";
            body.attackSpeed = attackSpeed;
            go.AddComponent<EntityStateMachine>();
            return body;
        }

        /// <summary>
        /// Builds a rocket prefab with the controller, damage and simple-movement components. The
        /// homing test checks that the patch adds its target components to this prefab and sets
        /// ProjectileSimple.updateAfterFiring.
        /// </summary>
        private static GameObject MakeRocket(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            prefab.AddComponent<ProjectileSimple>();
            return prefab;
        }

        /// <summary>
        /// Unity names instantiated copies with a "(Clone)" suffix, so this counts the projectiles
        /// spawned from one named prefab. Fired projectiles stay in the scene after their test,
        /// which is why every test passes its own prefab name.
        /// </summary>
        private static List<ProjectileDamage> Fired(string prefabName) =>
            Object.FindObjectsOfType<ProjectileDamage>().Where(d => d.gameObject.name == prefabName + "(Clone)").ToList();

        /// <summary>
        /// Binds the entry with the wanted value as its default and passes the entry and value to
        /// With, which runs body with that setting. Section and key must match the plugin's own
        /// binding for the patch to see the value.
        /// </summary>
        private void WithConfig<T>(string section, string key, T value, System.Action body) => With(_fixture.Config.Bind(section, key, value, ""), value, body);

        /// <summary>
        /// Reads the start-up log. It needs the version line, one info line that both announces the
        /// nailgun patch and reports exactly one IL injection, and no warning or error line that
        /// mentions any of the listed skill or body terms.
        /// </summary>
        [Fact]
        public void ModuleLoadsWithEveryPatchMountedAndNoWarning()
        {
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("QualaRia v1.2.0 已加载。"));
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.Contains("自动钉枪触发系数补丁已挂载") && l.Contains("IL 注入 1 处"));
            string[] words = { "多功能枪兵", "碎片发射器", "钢筋发射器", "强力锯", "自动钉枪", "爆破筒", "运输模式", "更换工具", "强力模式" };
            IEnumerable<string> bad = _fixture.StartLines(LogLevel.Warning).Concat(_fixture.StartLines(LogLevel.Error));
            Assert.DoesNotContain(bad, l => words.Any(l.Contains));
        }

        /// <summary>
        /// Unpatched RecalculateStats gives 11 + 2.2 × (5 − 1) = 19.8. The expected 21.6 equals 12
        /// + 2.4 × 4, so base damage and per-level damage both come out 12/11 higher for this body.
        /// </summary>
        [Fact]
        public void ToolbotDamageRaisesMulTBaseAndLevelDamage()
        {
            CharacterBody body = MakeToolbot();
            body.baseDamage = 11f;
            body.levelDamage = 2.2f;
            body.level = 5f;
            body.RecalculateStats();
            Assert.Equal(21.6f, body.damage, 3);
        }

        [Fact]
        public void ToolbotDamageLeavesOtherBodiesAndTheDisabledCase()
        {
            // Uses the same inputs as the Toolbot test. A body with a different token and name
            // must keep the unpatched 19.8.
            CharacterBody other = new GameObject("CommandoBody").AddComponent<CharacterBody>();
            other.baseNameToken = "COMMANDO_BODY_NAME";
            other.baseDamage = 11f;
            other.levelDamage = 2.2f;
            other.level = 5f;
            other.RecalculateStats();
            Assert.Equal(19.8f, other.damage, 3);

            // With the damage switch off, even a Toolbot body gets the unpatched 19.8.
            WithConfig("Toolbot", "ToolbotDamageEnabled", false, () =>
            {
                CharacterBody body = MakeToolbot();
                body.baseDamage = 11f;
                body.levelDamage = 2.2f;
                body.level = 5f;
                body.RecalculateStats();
                Assert.Equal(19.8f, body.damage, 3);
            });
        }

        [Fact]
        public void ScrapLauncherFireIntervalIsHalfASecondOverAttackSpeed()
        {
            // At attack speed 2 the unpatched duration would be 2 / 2 = 1 and the delay 1 / 2 =
            // 0.5. The patch sets the interval to 0.5 / 2 = 0.25 and caps the delay at that
            // interval.
            FireGrenadeLauncher state = Enter(MakeToolbot(2f), new FireGrenadeLauncher { baseDuration = 2f, baseDelayBeforeFiringProjectile = 1f });
            Assert.Equal(0.25f, state.duration, 4);
            Assert.Equal(0.25f, state.delayBeforeFiringProjectile, 4); // 0.5 clamped to the new interval
        }

        [Fact]
        public void ScrapLauncherFireIntervalRules()
        {
            // Without attack speed scaling the interval stays a fixed 0.5 even at attack speed 2.
            WithConfig("Toolbot", "ScrapLauncherAttackSpeedScaled", false, () =>
                Assert.Equal(0.5f, Enter(MakeToolbot(2f), new FireGrenadeLauncher { baseDuration = 2f }).duration, 4));
            // With the interval rule off, the duration falls back to baseDuration / attackSpeed =
            // 2 / 2 = 1.
            WithConfig("Toolbot", "ScrapLauncherFireIntervalEnabled", false, () =>
                Assert.Equal(1f, Enter(MakeToolbot(2f), new FireGrenadeLauncher { baseDuration = 2f }).duration, 4));
        }

        [Fact]
        public void ScrapLauncherRocketGetsDamageAndHoming()
        {
            // The homing components are added to the prefab asset when the state is entered, so
            // the checks read the prefab rather than any fired copy.
            GameObject prefab = MakeRocket("QualaRiaHomingRocket");
            FireGrenadeLauncher state = Enter(MakeToolbot(), new FireGrenadeLauncher { projectilePrefab = prefab, damageCoefficient = 2f });
            // A coefficient of 2 rises to 3.6, which is 1.8 times as much. The homing test with
            // the switch off expects the same value, so the damage change does not depend on
            // homing.
            Assert.Equal(3.6f, state.damageCoefficient, 4);
            Assert.NotNull(prefab.GetComponent<ProjectileTargetComponent>());
            ProjectileDirectionalTargetFinder finder = prefab.GetComponent<ProjectileDirectionalTargetFinder>();
            Assert.Equal(60f, finder.lookRange);
            Assert.Equal(25f, finder.lookCone);
            // The finder only searches while no target is held and never drops one it has found,
            // so each rocket keeps its first target.
            Assert.True(finder.onlySearchIfNoTarget);
            Assert.False(finder.allowTargetLoss);
            Assert.Equal(360f, prefab.GetComponent<ProjectileSteerTowardTarget>().rotationSpeed);
            Assert.True(prefab.GetComponent<ProjectileSimple>().updateAfterFiring);
        }

        [Fact]
        public void ScrapLauncherHomingOffLeavesThePrefabAlone()
        {
            // Only the homing switch is off here. The damage boost still applies, but no target
            // finder may be added to the prefab.
            WithConfig("Toolbot", "ScrapLauncherHomingEnabled", false, () =>
            {
                GameObject prefab = MakeRocket("QualaRiaPlainRocket");
                FireGrenadeLauncher state = Enter(MakeToolbot(), new FireGrenadeLauncher { projectilePrefab = prefab, damageCoefficient = 2f });
                Assert.Equal(3.6f, state.damageCoefficient, 4);
                Assert.Null(prefab.GetComponent<ProjectileDirectionalTargetFinder>());
            });
        }

        [Fact]
        public void ScrapLauncherSkillGetsOneStockAndNoRecharge()
        {
            // Registering the def and then calling SkillCatalog.Init is what triggers the patch.
            // It finds the def by skill name and activation state and turns 4 stocks with a 2.5 s
            // recharge into one stock with no recharge.
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "ToolbotBodyFireGrenadeLauncher";
            def.activationState = new SerializableEntityStateType(typeof(FireGrenadeLauncher));
            def.baseMaxStock = 4;
            def.baseRechargeInterval = 2.5f;
            SkillCatalog.Register(def);
            SkillCatalog.Init();
            Assert.Equal(1, def.baseMaxStock);
            Assert.Equal(0f, def.baseRechargeInterval);
        }

        [Fact]
        public void ScrapLauncherBurstFiresTheConfiguredCount()
        {
            // With the count set to 3, a single FireProjectile call must spawn three copies of the
            // prefab.
            WithConfig("Toolbot", "ScrapLauncherProjectileCount", 3, () =>
            {
                Enter(MakeToolbot(), new FireGrenadeLauncher { projectilePrefab = MakeRocket("QualaRiaBurstRocket") }).FireProjectile();
                Assert.Equal(3, Fired("QualaRiaBurstRocket").Count);
            });
        }

        [Fact]
        public void ScrapLauncherBurstOnlyForTheScrapLauncherAndWhenEnabled()
        {
            WithConfig("Toolbot", "ScrapLauncherProjectileCount", 3, () =>
            {
                // The count is 3, but this state is not FireGrenadeLauncher, so only the one
                // vanilla projectile is fired.
                Enter(MakeToolbot(), new OtherProjectileState { projectilePrefab = MakeRocket("QualaRiaOtherRocket") }).FireProjectile();
                Assert.Single(Fired("QualaRiaOtherRocket"));
                // This nests inside the count setting, so the count stays at 3 while the burst
                // switch is off, and the scrap launcher must still fire just one.
                WithConfig("Toolbot", "ScrapLauncherBurstEnabled", false, () =>
                {
                    Enter(MakeToolbot(), new FireGrenadeLauncher { projectilePrefab = MakeRocket("QualaRiaOffRocket") }).FireProjectile();
                    Assert.Single(Fired("QualaRiaOffRocket"));
                });
            });
        }

        [Fact]
        public void RebarPuncherCycleIsOneSecondOverAttackSpeed()
        {
            CharacterBody body = MakeToolbot(2f);
            // Both states are entered on the same body at attack speed 2. The fire and cooldown
            // halves have to add up to one second divided by attack speed, which is 0.45 + 0.05 =
            // 0.5 here.
            FireSpear fire = Enter(body, new FireSpear { baseDuration = 1.2f });
            CooldownSpear cooldown = Enter(body, new CooldownSpear { baseDuration = 1f });
            Assert.Equal(0.45f, fire.duration, 4);     // 1.2 capped at 1 - 0.1, over attack speed 2
            Assert.Equal(0.05f, cooldown.duration, 4); // the rest of the second, over attack speed 2
            // A base charge of 2 s comes out at 0.4 s at attack speed 2, and the minimum charge is
            // raised to the full charge time, so the spear cannot fire before it is fully charged.
            ChargeSpear charge = Enter(body, new ChargeSpear { baseChargeDuration = 2f });
            Assert.Equal(0.4f, charge.chargeDuration, 4);
            Assert.Equal(0.4f, charge.minChargeDuration, 4);
        }

        [Fact]
        public void RebarPuncherWithoutAttackSpeedScalingKeepsAFixedSecond()
        {
            WithConfig("Toolbot", "RebarPuncherAttackSpeedScaled", false, () =>
            {
                CharacterBody body = MakeToolbot(2f);
                FireSpear fire = Enter(body, new FireSpear { baseDuration = 1.2f });
                CooldownSpear cooldown = Enter(body, new CooldownSpear { baseDuration = 1f });
                // Even at attack speed 2, fire plus cooldown must total one unscaled second when
                // scaling is off.
                Assert.Equal(1f, fire.duration + cooldown.duration, 4);
            });
        }

        [Fact]
        public void BuzzsawTickDealsOneAndAHalfDamage()
        {
            // These two static fields give a per-tick coefficient of 10 / 10 = 1. At body damage
            // 12 the unpatched tick is 12, and the patch raises it by half to 18.
            FireBuzzsaw.damageCoefficientPerSecond = 10f;
            FireBuzzsaw.baseFireFrequency = 10f;
            CharacterBody body = MakeToolbot();
            body.damage = 12f;
            Assert.Equal(18f, Enter(body, new FireBuzzsaw()).attack.damage, 3);
            // The same body, with the buzzsaw switch off, must get back the plain 12.
            WithConfig("Toolbot", "BuzzsawDamageEnabled", false, () =>
                Assert.Equal(12f, Enter(body, new FireBuzzsaw()).attack.damage, 3));
        }

        [Fact]
        public void NailgunBulletCarriesTheConfiguredProcCoefficient()
        {
            // The static proc coefficient is set to 0.6 so the expected 0.7 can only come from the
            // plugin's configured value.
            BaseNailgunState.procCoefficient = 0.6f;
            float seen = -1f;
            // This hook never calls orig. It only records the proc coefficient that the bullet
            // carries when Fire is called, and no real bullet is cast.
            On.RoR2.BulletAttack.hook_Fire hook = (orig, self) => seen = self.procCoefficient;
            On.RoR2.BulletAttack.Fire += hook;
            // The hook is removed in finally so a failed assertion cannot leave it on
            // BulletAttack.Fire for later tests.
            try
            {
                Enter(MakeToolbot(), new BaseNailgunState()).FireBullet();
            }
            finally
            {
                On.RoR2.BulletAttack.Fire -= hook;
            }
            Assert.Equal(0.7f, seen, 4);
        }

        /// <summary>
        /// Builds a parent explosion named like a fired Toolbot grenade launcher projectile and
        /// owned by the given body, plus a child explosion with a 0.3 blast proc coefficient. The
        /// caller sets the owner's body index after this call, because ToolbotBody is only
        /// registered here if the catalog doesn't have it yet.
        /// </summary>
        private static (ProjectileExplosion parent, ProjectileExplosion child) Canister(CharacterBody owner, string childName)
        {
            // The registration is guarded so that repeated calls across tests add the ToolbotBody
            // prefab to the catalog only once.
            if (BodyCatalog.FindBodyIndex("ToolbotBody") == BodyIndex.None) BodyCatalog.Register(new GameObject("ToolbotBody"));
            GameObject parentObject = new GameObject("ToolbotGrenadeLauncherProjectile(Clone)");
            ProjectileExplosion parent = parentObject.AddComponent<ProjectileExplosion>();
            parent.projectileController = parentObject.AddComponent<ProjectileController>();
            parent.projectileController.owner = owner.gameObject;
            GameObject childObject = new GameObject(childName);
            childObject.AddComponent<ProjectileController>();
            ProjectileExplosion child = childObject.AddComponent<ProjectileExplosion>();
            child.blastProcCoefficient = 0.3f;
            return (parent, child);
        }

        [Fact]
        public void BlastCanisterBombletProcRisesToPointSeven()
        {
            CharacterBody owner = MakeToolbot();
            var (parent, child) = Canister(owner, "CryoCanisterBombletsProjectile(Clone)");
            // The index is assigned only after Canister has made sure ToolbotBody is registered.
            // Without it the owner would not count as a Toolbot.
            owner.bodyIndex = BodyCatalog.FindBodyIndex("ToolbotBody");
            // InitializeChild is where the patch acts. It raises the child's proc coefficient from
            // 0.3 to 0.7 only for the named bomblet child of a Toolbot-owned canister.
            parent.InitializeChild(child.gameObject);
            Assert.Equal(0.7f, child.blastProcCoefficient, 4);
        }

        [Fact]
        public void BlastCanisterLeavesOtherOwnersAndOtherChildren()
        {
            CharacterBody toolbot = MakeToolbot();
            var (parent, child) = Canister(toolbot, "SomeOtherChildProjectile(Clone)");
            toolbot.bodyIndex = BodyCatalog.FindBodyIndex("ToolbotBody");
            // The owner is a Toolbot, but the child has another name, so its 0.3 is kept.
            parent.InitializeChild(child.gameObject);
            Assert.Equal(0.3f, child.blastProcCoefficient, 4);

            // This body never gets a body index, so its bomblet, even though it has the matching
            // name, keeps 0.3.
            CharacterBody commando = new GameObject("CommandoBody").AddComponent<CharacterBody>();
            var (commandoParent, bomblet) = Canister(commando, "CryoCanisterBombletsProjectile(Clone)");
            commandoParent.InitializeChild(bomblet.gameObject);
            Assert.Equal(0.3f, bomblet.blastProcCoefficient, 4);
        }

        /// <summary>
        /// Builds a Toolbot whose master holds the given number of MoreMissile items, with body
        /// damage 10, so projectile damage can be checked against a fixed base.
        /// </summary>
        private static CharacterBody ToolbotWithMissiles(int count)
        {
            CharacterBody body = MakeToolbot();
            CharacterMaster master = new GameObject("ToolbotMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<Inventory>().GiveItem(DLC1Content.Items.MoreMissile, count);
            body.master = master;
            body.damage = 10f;
            return body;
        }

        [Fact]
        public void PocketIcbmAddsTwoMissilesAndMultipliesDamage()
        {
            Enter(ToolbotWithMissiles(2), new FireGrenadeLauncher { projectilePrefab = MakeRocket("QualaRiaIcbmRocket") }).FireProjectile();
            List<ProjectileDamage> fired = Fired("QualaRiaIcbmRocket");
            Assert.Equal(3, fired.Count);
            // Two items add two extra rockets, for three in total, and every rocket carries 10 ×
            // 3.6 × the game's MoreMissile damage multiplier for a stack of 2.
            Assert.All(fired, d => Assert.Equal(10f * 3.6f * MissileUtils.GetMoreMissileDamageMultiplier(2), d.damage, 3));
        }

        [Fact]
        public void PocketIcbmNeedsTheItemAndTheSwitch()
        {
            // With zero items, only the single vanilla rocket is fired.
            Enter(ToolbotWithMissiles(0), new FireGrenadeLauncher { projectilePrefab = MakeRocket("QualaRiaNoItemRocket") }).FireProjectile();
            Assert.Single(Fired("QualaRiaNoItemRocket"));
            // With the item held but the switch off, the burst is also reduced to one rocket.
            WithConfig("Toolbot", "ScrapLauncherPocketIcbmEnabled", false, () =>
            {
                Enter(ToolbotWithMissiles(2), new FireGrenadeLauncher { projectilePrefab = MakeRocket("QualaRiaIcbmOffRocket") }).FireProjectile();
                Assert.Single(Fired("QualaRiaIcbmOffRocket"));
            });
        }

        /// <summary>
        /// Builds a Toolbot with a CharacterMotor moving at the given velocity, and sets the static
        /// dash coefficient to 2.5 that the speed formula divides by.
        /// </summary>
        private static CharacterBody DashingToolbot(Vector3 velocity)
        {
            CharacterBody body = MakeToolbot();
            body.gameObject.AddComponent<CharacterMotor>().velocity = velocity;
            ToolbotDash.chargeDamageCoefficient = 2.5f;
            return body;
        }

        [Fact]
        public void TransportModeDamageScalesWithRealSpeed()
        {
            ToolbotDash dash = Enter(DashingToolbot(new Vector3(32f, 0f, 0f)), new ToolbotDash());
            Assert.Equal(4.84f, dash.GetDamageBoostFromSpeed(), 3); // (2.5 + 0.3 × 32) / 2.5
        }

        [Fact]
        public void TransportModeStopImpactIsTwiceANormalHit()
        {
            CharacterBody body = DashingToolbot(new Vector3(32f, 0f, 0f));
            // The dash has to compute its speed boost first, because the impact state entered next
            // on the same body is expected to carry that 4.84 over.
            Enter(body, new ToolbotDash()).GetDamageBoostFromSpeed();
            ToolbotDashImpact impact = Enter(body, new ToolbotDashImpact());
            // The knockback coefficient becomes 5, twice the 2.5 charge coefficient set in
            // DashingToolbot.
            Assert.Equal(5f, ToolbotDash.knockbackDamageCoefficient, 3);
            Assert.Equal(4.84f, impact.damageBoostFromSpeed, 3);
        }

        [Fact]
        public void TransportModeSpeedDamageOffKeepsTheVanillaBoost()
        {
            // With the speed rule off, the boost stays at 1 whatever the motor speed.
            WithConfig("Toolbot", "TransportModeSpeedDamageEnabled", false, () =>
                Assert.Equal(1f, Enter(DashingToolbot(new Vector3(32f, 0f, 0f)), new ToolbotDash()).GetDamageBoostFromSpeed()));
        }

        [Fact]
        public void ToolSwapCooldownIsAppliedOnTickOnceEnabled()
        {
            // Builds the swap skill def that the module's Tick looks for by skill name and token.
            // It starts with a 0.5 s recharge.
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "ToolbotBodySwap";
            def.skillNameToken = "TOOLBOT_SPECIAL_NAME";
            def.baseRechargeInterval = 0.5f;
            SkillCatalog.Register(def);
            // Marks the catalog as defined so Tick is willing to apply cooldowns without
            // SkillCatalog.Init being run.
            SkillCatalog.skillsDefined.available = true;
            object module = _fixture.Modules["QualaRia.ToolbotModule"];
            // Tick is reached through reflection on the module instance the fixture keeps.
            System.Action tick = () => module.GetType().GetMethod("Tick").Invoke(module, null);
            // With the switch off, a tick must leave the 0.5 s recharge untouched.
            WithConfig("特殊技能.更换工具", "Enabled", false, () =>
            {
                tick();
                Assert.Equal(0.5f, def.baseRechargeInterval);
            });
            // Once the setting is restored, the next tick clears the recharge to 0.
            tick();
            Assert.Equal(0f, def.baseRechargeInterval);
        }

        [Fact]
        public void PowerModeCooldownIsAppliedWhenTheCatalogIsBuilt()
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "ToolbotDualWield";
            def.skillNameToken = "TOOLBOT_SPECIAL_ALT_NAME";
            def.baseRechargeInterval = 5f;
            SkillCatalog.Register(def);
            // This cooldown is applied inside SkillCatalog.Init, not on a tick, so the registered
            // def reads 0 right after Init.
            SkillCatalog.Init();
            Assert.Equal(0f, def.baseRechargeInterval);
        }
    }
}
