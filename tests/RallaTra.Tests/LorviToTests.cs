/*
 * Exercises each Void Fiend tweak in the LorviTo module. It builds minimal bodies, masters, skills
 * and entity states, calls the game methods the module hooks, and checks the numbers that come
 * out. Fiend and Target make the attacker and the victim, Enter and Skill put states and skills on
 * the "Weapon" machine, and Tick advances time and then calls the module's private Tick so its
 * per-frame work can be seen between steps. The first group checks each tweak's default effect,
 * and the second checks that each tweak is gated by its config entry or by the corrupt-mode buff.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.VoidSurvivor.CorruptMode;
using EntityStates.VoidSurvivor.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    // Void Fiend (LorviTo): each tweak through the stand-in game method it patches.
    [Collection(PluginCollection.Name)]
    public class LorviToTests
    {
        /// <summary>
        /// Shared plugin fixture; Module and the load-log test read its module table and captured
        /// log.
        /// </summary>
        private readonly PluginFixture _fixture;

        public LorviToTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Cached so every test reuses one registered void-tier item def instead of adding a new
        /// catalog entry on each call.
        /// </summary>
        private static ItemDef _voidItem;

        /// <summary>
        /// Registers a tier-1 void item on first use and returns the catalog's result from then on,
        /// which keeps void-item counts comparable across tests.
        /// </summary>
        private static ItemDef VoidItem()
        {
            if (_voidItem != null) return _voidItem;
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = "LorviToTestVoidItem";
            def.tier = ItemTier.VoidTier1;
            return _voidItem = ItemCatalog.Register(def);
        }

        /// <summary>
        /// Builds a player-team Void Fiend body with 100 health, a SkillLocator, a
        /// VoidSurvivorController and a "Weapon" state machine. Its master sits on a separate
        /// GameObject that holds the Inventory, and the tests later reach that inventory through
        /// body.inventory. The optional void items and the corrupt-mode buff are applied last, so
        /// callers get a body that is already in the requested form.
        /// </summary>
        private static CharacterBody Fiend(int voidItems = 0, bool corrupt = false, Vector3 position = default)
        {
            GameObject go = new GameObject("VoidSurvivorBody");
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            HealthComponent health = go.AddComponent<HealthComponent>();
            health.health = 100f;
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            go.AddComponent<SkillLocator>();
            go.AddComponent<VoidSurvivorController>();
            go.AddComponent<EntityStateMachine>().customName = "Weapon";
            GameObject master = new GameObject("VoidSurvivorMaster");
            body.master = master.AddComponent<CharacterMaster>();
            Inventory inventory = master.AddComponent<Inventory>();
            // Zero or a negative count skips GiveItem, so the inventory starts empty.
            if (voidItems > 0) inventory.GiveItem(VoidItem(), voidItems);
            if (corrupt) body.AddBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            return body;
        }

        /// <summary>
        /// Builds a monster-team victim with 1000 health and max health, so every expected damage
        /// value below is read as 1000 minus the hit.
        /// </summary>
        private static CharacterBody Target(Vector3 position)
        {
            GameObject go = new GameObject("LemurianBody");
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            HealthComponent health = go.AddComponent<HealthComponent>();
            health.health = 1000f;
            body.maxHealth = 1000f;
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            // The HurtBox points back at the HealthComponent so bullets and projectiles that hit
            // this object can damage it.
            go.AddComponent<HurtBox>().healthComponent = health;
            return body;
        }

        /// <summary>
        /// Sets the state as the next state of the body's "Weapon" machine and hands back the same
        /// instance, so a test can read the fields the state set on entry, such as duration.
        /// </summary>
        private static T Enter<T>(CharacterBody body, T state) where T : EntityState
        {
            EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").SetNextState(state);
            return state;
        }

        /// <summary>
        /// Adds a GenericSkill whose def activates the given state type on the "Weapon" machine;
        /// baseMaxStock lets the Suppress tests give the special more than one charge.
        /// </summary>
        private static GenericSkill Skill(CharacterBody body, Type state, int baseMaxStock = 1)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = "Weapon";
            def.baseMaxStock = baseMaxStock;
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            skill.AssignSkill(def);
            return skill;
        }

        /// <summary>
        /// Moves unscaled time forward and sets deltaTime to the step, then calls the module's
        /// private Tick by reflection. The finally block puts deltaTime back to 1/60 even when Tick
        /// throws, so a failing call can't leave a large step in place for later tests.
        /// </summary>
        private static void Tick(object module, float seconds)
        {
            Time.unscaledTime += seconds;
            Time.deltaTime = seconds;
            try { AccessTools.Method(module.GetType(), "Tick").Invoke(module, null); }
            finally { Time.deltaTime = 1f / 60f; }
        }

        /// <summary>
        /// Looks up the module instance by its full type name; it is the target passed to Tick.
        /// </summary>
        private object Module => _fixture.Modules["LorviTo.VoidFiendModule"];

        // ---------- start ----------

        [Fact]
        public void ModuleLoadsWithEveryPatchAndNoWarning()
        {
            // Finds the first log entry that starts with this module's load message, including the
            // version and the listed settings.
            int loaded = _fixture.Log.FindIndex(e => e.Data.ToString().StartsWith("LorviTo v1.2.2 已加载。「腐化流瓦解：停用」腐化流独立武器："));
            Assert.True(loaded >= 0);
            int first = loaded;
            while (first > 0 && !System.Text.RegularExpressions.Regex.IsMatch(_fixture.Log[first - 1].Data.ToString(), @"^\S+ v[\d.]+ 已加载")) first--;
            var own = _fixture.Log.GetRange(first, loaded - first);
            // Fourteen entries with the given prefix must fall in that range, one for each patch,
            // and none of them may be a warning or an error.
            Assert.Equal(14, own.Count(e => e.Data.ToString().StartsWith("补丁已挂载")));
            Assert.DoesNotContain(own, e => e.Level == LogLevel.Warning || e.Level == LogLevel.Error);
        }

        // ---------- one test per job ----------

        [Fact]
        public void FloodChargesAndFiresOnItsOwnMachine()
        {
            // Primary is put on "Weapon" first so the test can show that Flood doesn't replace it.
            CharacterBody body = Fiend();
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            FireHandBeam primary = Enter(body, new FireHandBeam());
            GenericSkill flood = Skill(body, typeof(ChargeMegaBlaster));

            // PickTargetStateMachine is expected to route a ChargeMegaBlaster skill to a machine
            // named "Flood" instead of the def's "Weapon", which leaves FireHandBeam running on
            // "Weapon".
            flood.PickTargetStateMachine();
            Assert.True(flood.ExecuteIfReady());

            Assert.Equal("Flood", flood.stateMachine.customName);
            Assert.IsType<ChargeMegaBlaster>(flood.stateMachine.state);
            Assert.Same(primary, weapon.state);
        }

        [Fact]
        public void FloodChargeTimeIsHalved()
        {
            CharacterBody body = Fiend();
            // Default scale is one half: a baseDuration of 1.2 gives a duration of 0.6, and
            // baseDuration itself is left as 1.2.
            ChargeMegaBlaster charge = Enter(body, new ChargeMegaBlaster { baseDuration = 1.2f });
            Assert.Equal(0.6f, charge.duration, 4);
            Assert.Equal(1.2f, charge.baseDuration);
        }

        [Fact]
        public void CorruptModeAddsArmorAttackAndMoveSpeed()
        {
            // With the corrupt buff, 100 base armor becomes 200, so the bonus is +100. Attack
            // speed goes from 1 to 1.3, and move speed is the body's base of 7 times the same 1.3.
            CharacterBody body = Fiend(corrupt: true);
            body.baseArmor = 100f;
            body.RecalculateStats();
            Assert.Equal(200f, body.armor, 3);
            Assert.Equal(1.3f, body.attackSpeed, 3);
            Assert.Equal(7f * 1.3f, body.moveSpeed, 3);
        }

        [Fact]
        public void UncorruptedPrimaryFiresFaster()
        {
            CharacterBody body = Fiend();
            // Uncorrupted primary: 0.39 becomes 0.3, which is 0.39 / 1.3, a 1.3x fire rate;
            // baseDuration is left unchanged.
            FireHandBeam beam = Enter(body, new FireHandBeam { baseDuration = 0.39f });
            Assert.Equal(0.3f, beam.duration, 4);
            Assert.Equal(0.39f, beam.baseDuration);
        }

        [Fact]
        public void CorruptPrimaryTicksAtConfiguredRateAndDealsVoidDamage()
        {
            // The bodies are placed far from the ones other tests use, so the bullet fired here
            // can only hit this target 10 units ahead.
            CharacterBody body = Fiend(position: new Vector3(500f, 0f, 0f));
            body.damage = 12f;
            CharacterBody target = Target(new Vector3(500f, 0f, 10f));
            // Tick rate 4 is doubled to 8, damage per second becomes 20 and proc per second
            // becomes 6. Each bullet then carries 20 / 8 = 2.5 times the body's 12 damage, so 30
            // is taken, and a proc coefficient of 6 / 8 = 0.75.
            FireCorruptHandBeam beam = Enter(body, new FireCorruptHandBeam { tickRate = 4f, damageCoefficientPerSecond = 1f, procCoefficientPerSecond = 1f });

            Assert.Equal(8f, beam.tickRate);
            Assert.Equal(20f, beam.damageCoefficientPerSecond, 4);
            Assert.Equal(6f, beam.procCoefficientPerSecond, 4);

            beam.FireBullet();
            Assert.Equal(1000f - 12f * 2.5f, target.healthComponent.health, 3);
            Assert.Equal(0.75f, target.healthComponent.damageInfo.procCoefficient, 4);
            // The hit must carry the 1u << 20 extended flag, which the later tests show is the
            // mark that gets a hit recomputed.
            Assert.Equal((DamageTypeExtended)(1u << 20), target.healthComponent.damageInfo.damageType.damageTypeExtended & (DamageTypeExtended)(1u << 20));
        }

        [Fact]
        public void VoidDamageNumbersUseTheGradientAndCritStyle()
        {
            // Each damage-number test builds its own manager and particle system, so the particles
            // counted here are only the ones it spawns.
            GameObject go = new GameObject("DamageNumberManager");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            DamageNumberManager manager = go.AddComponent<DamageNumberManager>();
            var data = new System.Collections.Generic.List<Vector4>();

            manager.SpawnDamageNumber(123f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Void);
            // GetCustomParticleData fills the list with one Custom1 entry per live particle; for a
            // Void number the fourth component is 1.
            ps.GetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            Assert.Equal(new Vector4(1f, 0f, 123f, 1f), Assert.Single(data));

            // A Default-colored number must keep 0 in that slot. The list now holds both
            // particles, so the second one is data[1].
            manager.SpawnDamageNumber(45f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Default);
            ps.GetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            Assert.Equal(new Vector4(1f, 0f, 45f, 0f), data[1]);
        }

        /// <summary>
        /// Spawns a projectile from a fresh prefab with the given name and finds the instance by
        /// Unity's "(Clone)" suffix. Single throws if two instances share the name, so each call
        /// needs its own prefab name.
        /// </summary>
        private static ProjectileDamage Fire(string prefabName, float damage)
        {
            GameObject prefab = new GameObject(prefabName);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, damage = damage });
            return UnityEngine.Object.FindObjectsOfType<ProjectileDamage>().Single(d => d.gameObject.name == prefabName + "(Clone)");
        }

        [Fact]
        public void CorruptSecondaryDealsSixteenEleventhsAsVoid()
        {
            // A name that matches the corrupted pattern scales damage by 16/11: 1100 × 16 / 11 =
            // 1600. The hit is also recolored Void and given the 1u << 20 mark.
            ProjectileDamage corrupted = Fire("VoidSurvivorMegaBlasterBigCorruptedLorviTo", 1100f);
            Assert.Equal(1600f, corrupted.damage, 2);
            Assert.Equal(DamageColorIndex.Void, corrupted.damageColorIndex);
            Assert.NotEqual((DamageTypeExtended)0, corrupted.damageType.damageTypeExtended & (DamageTypeExtended)(1u << 20));

            // The name without "Corrupted" doesn't match, so its 1100 is left alone.
            ProjectileDamage uncorrupted = Fire("VoidSurvivorMegaBlasterBigLorviTo", 1100f);
            Assert.Equal(1100f, uncorrupted.damage);
        }

        [Fact]
        public void VoidHitIsRecomputedWithSituationAndVoidItemsAndPutsEverythingBack()
        {
            // The throne-shield buff is only registered if the shared catalog doesn't have it yet,
            // since tests in this collection share one catalog.
            BuffDef throneShield = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("BrotherThroneShield"));
            if (throneShield == null)
            {
                throneShield = ScriptableObject.CreateInstance<BuffDef>();
                throneShield.name = "BrotherThroneShield";
                BuffCatalog.Register(throneShield);
            }
            CharacterBody attacker = Fiend(voidItems: 2);
            CharacterBody target = Target(new Vector3(0f, 0f, 100f));
            target.AddBuff(RoR2Content.Buffs.DeathMark);
            target.AddBuff(RoR2Content.Buffs.Immune);
            target.AddBuff(throneShield);
            // A probe prefix with Priority.Last runs after the other prefixes on
            // TakeDamageProcess, so it records how many blocking buffs are still present once the
            // module has had its turn.
            var probe = new Harmony("LorviToTests.probe");
            probe.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(LorviToTests), nameof(SeeBlockingBuffs)) { priority = Priority.Last });
            // Two void items and Death Mark on the target: 10 × 1.5 × 1.4 = 21, which leaves 979.
            // The 1.4 also matches the two-item factor in the regen test.
            DamageInfo info = new DamageInfo { damage = 10f, attacker = attacker.gameObject, position = target.transform.position };
            info.damageType.damageTypeExtended |= (DamageTypeExtended)(1u << 20);

            // The probe is removed in finally so it never runs during other tests, even when the
            // hit throws.
            try { target.healthComponent.TakeDamage(info); }
            finally { probe.UnpatchAll("LorviToTests.probe"); }

            // During the hit both Immune and the throne shield must be gone, yet afterward all
            // three buffs are back and the caller's DamageInfo still reads 10.
            Assert.Equal(0, _blockingBuffsDuringHit);
            Assert.Equal(1000f - 10f * 1.5f * 1.4f, target.healthComponent.health, 3);
            Assert.Equal(10f, info.damage);
            Assert.True(target.HasBuff(RoR2Content.Buffs.Immune) && target.HasBuff(throneShield) && target.HasBuff(RoR2Content.Buffs.DeathMark));
        }

        [Fact]
        public void VoidItemsNoLongerRaiseTheCorruptionFloor()
        {
            // The module's Tick is expected to zero both the per-item floor and the resulting
            // minimum, even with 3 void items counted.
            VoidSurvivorController controller = Fiend().GetComponent<VoidSurvivorController>();
            controller.minimumCorruptionPerVoidItem = 2f;
            controller.voidItemCount = 3;
            Tick(Module, 1f);
            Assert.Equal(0f, controller.minimumCorruptionPerVoidItem);
            Assert.Equal(0f, controller.minimumCorruption);
        }

        [Fact]
        public void CorruptFormLosesRegenByLevelAndVoidItemsAndTickFollowsNewItems()
        {
            // At level 5 with base regen 1, the corrupt form takes off 6.6, giving regen -5.6.
            CharacterBody body = Fiend(corrupt: true);
            body.level = 5f;
            body.baseRegen = 1f;
            body.RecalculateStats();
            Assert.Equal(1f - 6.6f, body.regen, 3);

            // One tick before and one after adding two items shows that Tick picks up the new
            // count: the penalty becomes 6.6 × 1.4, so regen is 1 - 9.24.
            Tick(Module, 1f);
            body.inventory.GiveItem(VoidItem(), 2);
            Tick(Module, 1f);
            Assert.Equal(1f - 6.6f * 1.4f, body.regen, 3);
        }

        [Fact]
        public void HealingLeavesCorruptionAlone()
        {
            CharacterBody body = Fiend();
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            controller.corruption = 50f;
            // A heal of 20 goes through the controller's heal callback, and corruption must stay
            // at 50.
            controller.OnCharacterHealServer(body.healthComponent, 20f, default(ProcChainMask));
            Assert.Equal(50f, controller.corruption);
        }

        [Fact]
        public void ForcedExitDrainsPermanentCorruptionUntilTheFormEndsThenRestoresItemCount()
        {
            CharacterBody body = Fiend(corrupt: true);
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            controller.isPermanentlyCorrupted = true;
            controller.minimumCorruptionPerVoidItem = 20f;
            controller.voidItemCount = 5;
            controller.corruption = 100f;
            // Permanent corruption with a 20-per-item floor and 5 items; the CorruptMode state is
            // entered before the forced exit so its FixedUpdate can be driven afterward.
            CorruptMode mode = Enter(body, new CorruptMode());

            // ForceExitCorruptMode is static and found by name, so it is invoked by reflection; it
            // must empty corruption and zero voidItemCount at once.
            AccessTools.Method(AccessTools.TypeByName("LorviTo.VoidSelfDamage"), "ForceExitCorruptMode").Invoke(null, new object[] { body });
            Assert.Equal(0f, controller.corruption);
            Assert.Equal(0, controller.voidItemCount);

            // While the buff is still on, the state's FixedUpdate must keep draining: 40 set by
            // hand goes back to 0.
            controller.corruption = 40f;
            mode.FixedUpdate();
            Assert.Equal(0f, controller.corruption);

            // Only after the buff is gone does a tick restore the saved count of 5.
            body.RemoveBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            Tick(Module, 0.1f);
            Assert.Equal(5, controller.voidItemCount);
        }

        [Fact]
        public void SuppressHealsItsShareAndOnlyTheLastChargeEmptiesCorruption()
        {
            CharacterBody body = Fiend(corrupt: true);
            // Two special charges, so the first CrushBase is not the last one.
            body.skillLocator.special = Skill(body, typeof(CrushBase), baseMaxStock: 2);
            body.healthComponent.health = 40f;
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            controller.corruption = 60f;

            // A negative selfHealFraction of -0.25 heals a quarter of 100 (40 becomes 65) instead
            // of costing health, and this first charge leaves corruption at 60. The state's own
            // fields keep the values given.
            CrushBase first = Enter(body, new CrushBase { selfHealFraction = -0.25f, corruptionChange = 25f });
            Assert.Equal(65f, body.healthComponent.health, 3);
            Assert.Equal(60f, controller.corruption);
            Assert.Equal(-0.25f, first.selfHealFraction);
            Assert.Equal(25f, first.corruptionChange);

            // The second charge is the last of two: it heals to 90 and empties corruption.
            Enter(body, new CrushBase { selfHealFraction = -0.25f, corruptionChange = 25f });
            Assert.Equal(90f, body.healthComponent.health, 3);
            Assert.Equal(0f, controller.corruption);
        }

        [Fact]
        public void SuppressStockGrowsWithVoidItemsOnEnteringTheFormAndOnTick()
        {
            // With three void items, entering CorruptMode raises the special's max from 2 to 5 and
            // fills it.
            CharacterBody body = Fiend(voidItems: 3, corrupt: true);
            GenericSkill special = body.skillLocator.special = Skill(body, typeof(CrushBase), baseMaxStock: 2);
            Enter(body, new CorruptMode());
            Assert.Equal(5, special.maxStock);
            Assert.Equal(5, special.stock);

            // Stock is lowered to 2 before a fourth item arrives. On the tick the max becomes 6
            // and stock rises by the same one, to 3, instead of being refilled.
            special.stock = 2;
            body.inventory.GiveItem(VoidItem(), 1);
            Tick(Module, 1f);
            Assert.Equal(6, special.maxStock);
            Assert.Equal(3, special.stock);
        }

        // ---------- rules the jobs rest on ----------

        [Fact]
        public void FloodMachineOnlyForChargeMegaBlasterAndWhileEnabled()
        {
            CharacterBody body = Fiend();
            // A skill whose state isn't ChargeMegaBlaster stays on "Weapon".
            GenericSkill other = Skill(body, typeof(FireCorruptHandBeam));
            other.PickTargetStateMachine();
            Assert.Equal("Weapon", other.stateMachine.customName);

            GenericSkill flood = Skill(body, typeof(ChargeMegaBlaster));
            // With the FloodIndependentWeapon _enabled entry set false, even a ChargeMegaBlaster
            // skill keeps the def's "Weapon" machine.
            With(Entry<bool>(typeof(LorviTo.FloodIndependentWeapon), "_enabled"), false, flood.PickTargetStateMachine);
            Assert.Equal("Weapon", flood.stateMachine.customName);
        }

        [Fact]
        public void ChargeAndFireRateScalesOfOneKeepVanillaAndInvalidScaleFallsBack()
        {
            CharacterBody body = Fiend();
            // Scale 1 keeps 1.2, and scale 0 is treated as invalid and falls back to the default
            // half, 0.6. A primary multiplier of 1 or a disabled primary tweak keeps 0.39.
            With(Entry<float>(typeof(LorviTo.FloodChargeTime), "_scale"), 1f, () => Assert.Equal(1.2f, Enter(body, new ChargeMegaBlaster { baseDuration = 1.2f }).duration, 4));
            With(Entry<float>(typeof(LorviTo.FloodChargeTime), "_scale"), 0f, () => Assert.Equal(0.6f, Enter(body, new ChargeMegaBlaster { baseDuration = 1.2f }).duration, 4));
            With(Entry<float>(typeof(LorviTo.PrimaryFireRate), "_multiplier"), 1f, () => Assert.Equal(0.39f, Enter(body, new FireHandBeam { baseDuration = 0.39f }).duration, 4));
            With(Entry<bool>(typeof(LorviTo.PrimaryFireRate), "_enabled"), false, () => Assert.Equal(0.39f, Enter(body, new FireHandBeam { baseDuration = 0.39f }).duration, 4));
        }

        [Fact]
        public void CorruptModeStatsNeedTheBuffAndArmorOfHundredIsVanilla()
        {
            // Without the buff, armor stays 0 and attack speed stays 1, so the stat bonuses are
            // only applied in the corrupt form.
            CharacterBody normal = Fiend();
            normal.RecalculateStats();
            Assert.Equal(0f, normal.armor);
            Assert.Equal(1f, normal.attackSpeed);

            CharacterBody corrupt = Fiend(corrupt: true);
            // A configured armor of 100 counts as the game's own value and adds nothing, so the
            // corrupt body's armor stays at its base of 0.
            With(Entry<float>(typeof(LorviTo.CorruptModeStats), "_armor"), 100f, corrupt.RecalculateStats);
            Assert.Equal(0f, corrupt.armor);
        }

        [Fact]
        public void CorruptPrimaryOffLeavesTheBeamAndItsBulletsAlone()
        {
            // Placed apart from the enabled-beam test so this bullet reaches only its own target.
            CharacterBody body = Fiend(position: new Vector3(600f, 0f, 0f));
            CharacterBody target = Target(new Vector3(600f, 0f, 10f));
            With(Entry<bool>(typeof(LorviTo.CorruptPrimaryTweaks), "_enabled"), false, () =>
            {
                // With the tweak off, tick rate stays 4 and damage per second stays 4, so one
                // bullet takes 12 health and carries no extended flags.
                FireCorruptHandBeam beam = Enter(body, new FireCorruptHandBeam { tickRate = 4f, damageCoefficientPerSecond = 4f, procCoefficientPerSecond = 1f });
                Assert.Equal(4f, beam.tickRate);
                beam.FireBullet();
            });
            Assert.Equal(1000f - 12f, target.healthComponent.health, 3);
            Assert.Equal((DamageTypeExtended)0, target.healthComponent.damageInfo.damageType.damageTypeExtended);
        }

        [Fact]
        public void VoidNumbersKeepTheGameLookWhenGradientIsOff()
        {
            GameObject go = new GameObject("DamageNumberManager");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            DamageNumberManager manager = go.AddComponent<DamageNumberManager>();
            var data = new System.Collections.Generic.List<Vector4>();
            // With _gradientColor off, a Void number is spawned the same way as a Default one,
            // with 0 in the fourth component.
            With(Entry<bool>(typeof(LorviTo.CorruptPrimaryTweaks), "_gradientColor"), false, () => manager.SpawnDamageNumber(7f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Void));
            ps.GetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            Assert.Equal(new Vector4(1f, 0f, 7f, 0f), Assert.Single(data));
        }

        [Fact]
        public void CorruptSecondaryNeedsItsNamePattern()
        {
            // An empty name pattern matches nothing, so even a corrupted-looking projectile keeps
            // its 1100 damage.
            With(Entry<string>(typeof(LorviTo.CorruptSecondaryTweaks), "_projectileName"), "", () =>
                Assert.Equal(1100f, Fire("VoidSurvivorMegaBlasterCorruptedEmptyPattern", 1100f).damage));
        }

        [Fact]
        public void UnmarkedHitsAndHitsWhileVoidDamageIsOffAreNotRecomputed()
        {
            CharacterBody attacker = Fiend(voidItems: 2);
            CharacterBody target = Target(new Vector3(0f, 0f, 200f));
            target.AddBuff(RoR2Content.Buffs.DeathMark);
            // This hit has no 1u << 20 mark, so neither Death Mark nor the two void items change
            // it: 10 damage leaves 990.
            target.healthComponent.TakeDamage(new DamageInfo { damage = 10f, attacker = attacker.gameObject });
            Assert.Equal(990f, target.healthComponent.health, 3);

            // A marked hit with VoidDamage disabled also takes a flat 10, so health goes from 990
            // to 980.
            With(Entry<bool>(typeof(LorviTo.VoidDamage), "_enabled"), false, () =>
            {
                DamageInfo info = new DamageInfo { damage = 10f, attacker = attacker.gameObject };
                info.damageType.damageTypeExtended |= (DamageTypeExtended)(1u << 20);
                target.healthComponent.TakeDamage(info);
            });
            Assert.Equal(980f, target.healthComponent.health, 3);
        }

        [Fact]
        public void CorruptionFloorAndRegenPenaltyCanBeTurnedOffAndRegenNeedsTheBuff()
        {
            VoidSurvivorController controller = Fiend().GetComponent<VoidSurvivorController>();
            controller.minimumCorruptionPerVoidItem = 2f;
            // With the CorruptionMinimum tweak off, Tick leaves the per-item floor at 2.
            With(Entry<bool>(typeof(LorviTo.CorruptionMinimum), "_enabled"), false, () => Tick(Module, 1f));
            Assert.Equal(2f, controller.minimumCorruptionPerVoidItem);

            // Regen changes only in the corrupt form: an uncorrupted body with base regen 1 keeps
            // 1, and so does a corrupt one when CorruptFormRegen is off.
            CharacterBody normal = Fiend();
            normal.baseRegen = 1f;
            normal.RecalculateStats();
            Assert.Equal(1f, normal.regen);

            CharacterBody corrupt = Fiend(corrupt: true);
            corrupt.baseRegen = 1f;
            With(Entry<bool>(typeof(LorviTo.CorruptFormRegen), "_enabled"), false, corrupt.RecalculateStats);
            Assert.Equal(1f, corrupt.regen);
        }

        [Fact]
        public void SuppressReworkOnlyForSelfDamagingChargesAndWhileEnabled()
        {
            CharacterBody body = Fiend(corrupt: true);
            body.healthComponent.health = 50f;
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            controller.corruption = 50f;

            // A positive selfHealFraction is not reworked: 50 health gains 10 of its 100, and
            // corruption rises by its 25 to 75.
            Enter(body, new CrushBase { selfHealFraction = 0.1f, corruptionChange = 25f });
            Assert.Equal(60f, body.healthComponent.health, 3);
            Assert.Equal(75f, controller.corruption);

            // With the Suppress tweak off, the negative fraction costs 25 health (60 becomes 35),
            // and corruption goes up by 25 to 100 instead of being emptied.
            With(Entry<bool>(typeof(LorviTo.CorruptSuppressTweaks), "_enabled"), false, () => Enter(body, new CrushBase { selfHealFraction = -0.25f, corruptionChange = 25f }));
            Assert.Equal(35f, body.healthComponent.health, 3);
            Assert.Equal(100f, controller.corruption);
        }

        [Fact]
        public void SuppressUseCountStartsOverOnceTheFormEnds()
        {
            CharacterBody body = Fiend(corrupt: true);
            body.skillLocator.special = Skill(body, typeof(CrushBase), baseMaxStock: 2);
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            controller.corruption = 60f;
            // One use counts toward the two charges in this form; corruption stays 60.
            Enter(body, new CrushBase { selfHealFraction = -0.25f, corruptionChange = 25f });

            // Leaving the form and ticking resets the count, so after re-entering, the next use
            // counts as the first again and corruption still stays 60.
            body.RemoveBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            Tick(Module, 1f);
            body.AddBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            Enter(body, new CrushBase { selfHealFraction = -0.25f, corruptionChange = 25f });
            Assert.Equal(60f, controller.corruption);
        }

        [Fact]
        public void SuppressStockKeepsTheDefWhenOff()
        {
            CharacterBody body = Fiend(voidItems: 3, corrupt: true);
            GenericSkill special = body.skillLocator.special = Skill(body, typeof(CrushBase), baseMaxStock: 2);
            // With CorruptSuppressStock off, entering the form keeps the def's max of 2 despite
            // three void items.
            With(Entry<bool>(typeof(LorviTo.CorruptSuppressStock), "_enabled"), false, () => Enter(body, new CorruptMode()));
            Assert.Equal(2, special.maxStock);
        }

        /// <summary>
        /// Starts at -1 so that if the probe never runs, the assertion against 0 fails.
        /// </summary>
        private static int _blockingBuffsDuringHit = -1;

        /// <summary>
        /// Harmony prefix that sums the Immune and throne-shield stacks on the damaged body at the
        /// moment TakeDamageProcess starts.
        /// </summary>
        private static void SeeBlockingBuffs(HealthComponent __instance)
        {
            BuffDef throneShield = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("BrotherThroneShield"));
            _blockingBuffsDuringHit = __instance.body.GetBuffCount(RoR2Content.Buffs.Immune) + __instance.body.GetBuffCount(throneShield);
        }
    }
}
