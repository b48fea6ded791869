/*
 * Tests for the Loader module, run against one shared PluginFixture that holds the started
 * plug-in's config and start log. A module initializer registers three Loader SkillDefs in
 * SkillCatalog before any test runs. Tests that call SkillCatalog.Init then read its edits
 * straight off those same instances. Most tests set config entries, call Tick so the module reads
 * them, and assert on static fields of the Loader states or on states entered through TestKit's
 * Enter. Time.time is moved by hand to end armor windows, and every test that changes an entry or
 * a static puts it back in finally.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Loader;
using RoR2;
using RoR2.Skills;
using SparkleLoaderTweaks;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Every class in this collection uses the same PluginFixture, and xUnit runs them one at a
    /// time. The restores in finally are what keep one test's settings out of the next.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class SparkleLoaderTweaksTests
    {
        private readonly PluginFixture _fixture;

        public SparkleLoaderTweaksTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Set once by LoadContent and never replaced, so a change SkillCatalog.Init makes to one
        /// of them stays for every later test.
        /// </summary>
        private static SkillDef GrappleFist, SpikedFist, Pylon;

        /// <summary>What content loading does before the game runs: the Loader's skills are in the catalog.</summary>
        [ModuleInitializer]
        internal static void LoadContent()
        {
            // The def kept as SpikedFist is registered under the skill name YankHook with the
            // Loader yank-hook token; tests reach it only through the field.
            GrappleFist = Def("GrappleFist", "LOADER_SECONDARY_NAME", 1, 5f);
            SpikedFist = Def("YankHook", "LOADER_YANKHOOK_NAME", 1, 5f);
            // Starts at a 20 s cooldown, so PylonCooldownIs15 can see it become 15 s and find the
            // log line that reports the change.
            Pylon = Def("ThrowPylon", "LOADER_SPECIAL_NAME", 1, 20f);
        }

        /// <summary>
        /// Creates the SkillDef with the given name, token, stock and cooldown and registers it.
        /// SkillCatalog.Init later edits this very instance, which is why tests assert on the
        /// returned object.
        /// </summary>
        private static SkillDef Def(string name, string token, int maxStock, float cooldown)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.skillNameToken = token;
            def.baseMaxStock = maxStock;
            def.baseRechargeInterval = cooldown;
            SkillCatalog.Register(def);
            return def;
        }

        private ConfigFile Config => _fixture.Config;

        private void Tick()
        {
            // Prefers the LoaderModule the fixture started, so a tick acts on the instance the
            // plug-in runs. A fresh LoaderModule is made only when the fixture lists nothing under
            // that type name, or holds null for it.
            object module = _fixture.Modules.TryGetValue("SparkleLoaderTweaks.LoaderModule", out object m) && m != null ? m : new LoaderModule();
            ((LoaderModule)module).Tick();
        }

        private static CharacterBody LoaderBody() => new GameObject("LoaderBody").AddComponent<CharacterBody>();

        /// <summary>
        /// Number of ArmorBoost stacks on the body; the armor tests expect 0 or 1, never more.
        /// </summary>
        private static int Armor(CharacterBody body) => body.GetBuffCount(RoR2Content.Buffs.ArmorBoost);

        // ---- start ----

        [Fact]
        public void LoadsWithEveryPatchMounted()
        {
            Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith("SparkleLoaderTweaks v1.5.1 已加载。"));
            string[] mounted =
            {
                "补丁已挂载：EntityStates.Loader.BaseSwingChargedFist.OnEnter() <- LoaderZapFistSpeed",
                "补丁已挂载：EntityStates.Loader.BaseChargeFist.OnEnter() <- LoaderZapFistChargeSpeed",
                "补丁已挂载：EntityStates.Loader.BaseSwingChargedFist.OnEnter() <- LoaderFistArmorBuff",
                "补丁已挂载：Loader.PreGroundSlam.OnEnter / Loader.GroundSlam.OnEnter <- 雷霆一击护甲",
                "补丁已挂载：SkillCatalog.Init <- M551 电塔冷却",
            };
            // Each patch must have logged its mount line at Info during start; StartsWith lets the
            // line carry more text after the listed prefix.
            Assert.All(mounted, p => Assert.Contains(_fixture.StartLines(LogLevel.Info), l => l.StartsWith(p)));
            string[] own = { "装卸工", "铁手套", "雷霆一击", "电塔", "M2 充能" };
            // Only warnings and errors that mention one of these Loader terms fail the test, so
            // another module's warnings in the same start log do not.
            Assert.DoesNotContain(_fixture.StartLog, e => (e.Level == LogLevel.Warning || e.Level == LogLevel.Error) && own.Any(e.Data.ToString().Contains));
        }

        // ---- one test per job ----

        [Fact]
        public void BothSecondaryFistsHoldTwoStocks()
        {
            SkillCatalog.Init();
            Tick();
            Assert.Equal(2, GrappleFist.baseMaxStock);
            Assert.Equal(2, SpikedFist.baseMaxStock);

            // A stock of 2 on the def is not enough on its own. A live GenericSkill built from it
            // must also report maxStock 2 and refill from 0 to 2 within ten ticks;
            // SecondaryStockWithoutFillWaitsForTheRecharge checks the case where that fill is off.
            GenericSkill skill = LoaderSecondary(GrappleFist);
            for (int i = 0; i < 10; i++) Tick();
            Assert.Equal(2, skill.maxStock);
            Assert.Equal(2, skill.stock);
        }

        private static GenericSkill LoaderSecondary(SkillDef def)
        {
            CharacterBody body = LoaderBody();
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            body.gameObject.AddComponent<SkillLocator>().secondary = skill;
            skill.AssignSkill(def);
            // Empties the stock so that any stock seen afterwards came from the module's ticks.
            skill.stock = 0; // just used
            return skill;
        }

        [Fact]
        public void ThunderGauntletNoLongerKnocksTheLoaderBack()
        {
            Tick();
            // With NoSelfKnockback on and SelfKnockbackMultiplier at its default 0, one tick
            // leaves the thunder gauntlet swing with no knockback.
            Assert.Equal(0f, SwingZapFist.selfKnockback);

            // Raised from 0 at runtime the multiplier takes effect; switched off, the game's value is back.
            ConfigEntry<float> multiplier = Config.Bind("辅助技能.雷电铁手套", "SelfKnockbackMultiplier", 0f, "");
            ConfigEntry<bool> enabled = Config.Bind("辅助技能.雷电铁手套", "NoSelfKnockback", true, "");
            try
            {
                multiplier.Value = 0.5f;
                Tick();
                // The multiplier scales the game's knockback: 0.5 × 7000 = 3500. Turning
                // NoSelfKnockback off puts back the full 7000.
                Assert.Equal(3500f, SwingZapFist.selfKnockback);
                enabled.Value = false;
                Tick();
                Assert.Equal(7000f, SwingZapFist.selfKnockback);
            }
            finally
            {
                // Defaults go back with a tick, so the shared static is 0 again for later tests,
                // as asserted after the block.
                multiplier.Value = 0f;
                enabled.Value = true;
                Tick();
            }
            Assert.Equal(0f, SwingZapFist.selfKnockback);
        }

        [Fact]
        public void FistVelocityDamageIsScaledByTheMultiplier()
        {
            ConfigEntry<float> multiplier = Config.Bind("辅助技能.铁手套速度伤害", "Multiplier", 1f, "");
            try
            {
                Tick();
                // Multiplier 1 leaves the coefficient at 0.3, compared to four decimal places.
                Assert.Equal(0.3f, BaseSwingChargedFist.velocityDamageCoefficient, 4);
                // Passing through 0 before 2 checks that the value is worked out from the base 0.3
                // on each tick. Scaling the current field instead would give 0 × 2 = 0 rather than
                // 0.6.
                multiplier.Value = 0f;
                Tick();
                multiplier.Value = 2f;
                Tick();
                Assert.Equal(0.6f, BaseSwingChargedFist.velocityDamageCoefficient, 4);
                // With Enabled false the field is back at 0.3, even though the multiplier is still
                // 2.
                With(Config.Bind("辅助技能.铁手套速度伤害", "Enabled", true, ""), false, () =>
                {
                    Tick();
                    Assert.Equal(0.3f, BaseSwingChargedFist.velocityDamageCoefficient, 4);
                });
            }
            finally
            {
                multiplier.Value = 1f;
                Tick();
            }
            Assert.Equal(0.3f, BaseSwingChargedFist.velocityDamageCoefficient, 4);
        }

        [Fact]
        public void ThunderGauntletLungesAt90()
        {
            // Entering the state through TestKit's Enter is enough; both lunge speeds come out as
            // 90.
            SwingZapFist fist = Enter(LoaderBody(), new SwingZapFist());
            Assert.Equal(90f, fist.minLungeSpeed);
            Assert.Equal(90f, fist.maxLungeSpeed);
        }

        [Fact]
        public void ThunderGauntletChargesInOneFrame()
        {
            ChargeZapFist charge = Enter(LoaderBody(), new ChargeZapFist());
            // A 0.01 s charge ends within the first frame.
            Assert.Equal(0.01f, charge.chargeDuration);
        }

        [Fact]
        public void FistSwingGivesArmorForItsDuration()
        {
            CharacterBody body = LoaderBody();
            Tick();
            Enter(body, new SwingZapFist());
            // Entering the swing gives the one ArmorBoost stack at once; no tick is needed for it.
            Assert.Equal(1, Armor(body));

            Time.time += 0.5f;
            Tick();
            // At 0.5 s the window is still open.
            Assert.Equal(1, Armor(body));
            Time.time += 0.5f;
            Tick(); // the coordinator ends the 0.8 s window
            Assert.Equal(0, Armor(body));
        }

        [Fact]
        public void ThunderslamGivesArmorUntilItLands()
        {
            CharacterBody body = LoaderBody();
            Tick();
            Enter(body, new PreGroundSlam());
            // Armor comes with PreGroundSlam and stays through GroundSlam and a tick. It is taken
            // off as soon as the body enters Idle, with no tick.
            Assert.Equal(1, Armor(body));
            Enter(body, new GroundSlam());
            Tick();
            Assert.Equal(1, Armor(body));
            Enter(body, new Idle());
            Assert.Equal(0, Armor(body));
        }

        [Fact]
        public void PylonCooldownIs15()
        {
            SkillCatalog.Init();
            // SkillCatalog.Init edits the ThrowPylon def from 20 s to 15 s and logs the old and
            // new values at Info.
            Assert.Equal(15f, Pylon.baseRechargeInterval);
            Assert.Contains(_fixture.LogLines(LogLevel.Info), l => l.StartsWith("M551 电塔 SkillDef「ThrowPylon」冷却 20s → 15s"));
        }

        // ---- rules ----

        [Fact]
        public void OnlyTheThunderGauntletIsChanged()
        {
            // Plain BaseSwingChargedFist and BaseChargeFist keep their own values: a min lunge of
            // 20 is not raised to 90, and the charge duration stays 0. Only the thunder gauntlet
            // states are changed.
            BaseSwingChargedFist charged = Enter(LoaderBody(), new BaseSwingChargedFist { minLungeSpeed = 20f, maxLungeSpeed = 90f });
            Assert.Equal(20f, charged.minLungeSpeed);
            BaseChargeFist charging = Enter(LoaderBody(), new BaseChargeFist());
            Assert.Equal(0f, charging.chargeDuration);
        }

        [Fact]
        public void DisabledTweaksLeaveTheFistAlone()
        {
            // Bind returns the entry already bound under the same section and key, so setting it
            // here changes what the module reads.
            ConfigEntry<bool> speed = Config.Bind("辅助技能.铁手套出拳速度", "Enabled", true, "");
            ConfigEntry<bool> armor = Config.Bind("辅助技能.铁手套护甲", "Enabled", true, "");
            speed.Value = false;
            armor.Value = false;
            try
            {
                CharacterBody body = LoaderBody();
                SwingZapFist fist = Enter(body, new SwingZapFist());
                // 70 is the swing's own lunge speed in this setup, and no armor stack is added.
                Assert.Equal(70f, fist.minLungeSpeed);
                Assert.Equal(0, Armor(body));
            }
            finally
            {
                // Restored without a tick, since these entries take effect on Enter with no tick,
                // as the assertions above show.
                speed.Value = true;
                armor.Value = true;
            }
        }

        [Fact]
        public void CoordinatorKeepsArmorAnotherSourceGaveOrAnotherWindowWants()
        {
            // A stack from elsewhere is never taken away.
            CharacterBody other = LoaderBody();
            // The hand-added stack stays at one while the fist window is open, so the window adds
            // none on top. It is still there after the window ends at 1 s.
            other.AddBuff(RoR2Content.Buffs.ArmorBoost);
            Tick();
            Enter(other, new SwingZapFist());
            Assert.Equal(1, Armor(other));
            Time.time += 1f;
            Tick();
            Assert.Equal(1, Armor(other));

            // A slam ending inside a fist window keeps the armor until the window ends.
            CharacterBody body = LoaderBody();
            Enter(body, new SwingZapFist());
            // The slam and its end fall inside the fist window, so leaving the slam for Idle keeps
            // the stack. Only the tick after 1 s takes it off.
            Enter(body, new GroundSlam());
            Enter(body, new Idle());
            Assert.Equal(1, Armor(body));
            Time.time += 1f;
            Tick();
            Assert.Equal(0, Armor(body));
        }

        [Fact]
        public void SecondaryStockWithoutFillWaitsForTheRecharge()
        {
            ConfigEntry<bool> fill = Config.Bind("次要技能.M2充能", "FillImmediately", true, "");
            // With FillImmediately off, maxStock is still 2. No time passes between these ticks,
            // so the stock stays at 0.
            fill.Value = false;
            try
            {
                SkillCatalog.Init();
                Tick();
                GenericSkill skill = LoaderSecondary(SpikedFist);
                for (int i = 0; i < 10; i++) Tick();
                Assert.Equal(2, skill.maxStock);
                Assert.Equal(0, skill.stock);
            }
            finally
            {
                fill.Value = true;
            }
        }
    }
}
