/*
 * Exercises the shared helpers the way their callers use them. These cover fall-damage immunity
 * for pulled bodies, the pull exclusion list, armor-reduced self-damage and its tag, WAV gain,
 * sound playback and skill text tokens. Bodies get only a CharacterBody and a HealthComponent, and
 * the hooked game methods are called directly. Test WAV files are built by WriteWav, which
 * SelsaNex-independent tests can reuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RallaTra.Shared;
using RoR2;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    // The shared classes of RallaTra.Shared and RallaTra.SkillText, through the code as their callers use them.
    [Collection(PluginCollection.Name)]
    public class SharedTests
    {
        private readonly PluginFixture _fixture;

        public SharedTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Armor is set before RecalculateStats so that it counts toward the body's stats.
        /// </summary>
        private static CharacterBody Body(string name, float armor = 0f)
        {
            GameObject go = new GameObject(name);
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            body.baseArmor = armor;
            body.RecalculateStats();
            return body;
        }

        [Fact]
        public void PulledBodyIsImmuneToFallDamageUntilLastRemove()
        {
            MethodInfo check = AccessTools.Method(typeof(GlobalEventManager), "IsImmuneToFallDamage");
            // The Drifter module installs the check; without it in the build, install it the same way.
            if (Harmony.GetPatchInfo(check)?.Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(PullFallDamageImmunity)) != true)
            {
                PullFallDamageImmunity.Patch(new Harmony("com.obbenor.rallatra.tests.pull"), _fixture.Logger ?? new ManualLogSource("test"));
            }

            CharacterBody body = Body("BeetleBody(Clone)");
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(body));
            // Immunity is counted per body. After two Adds, one Remove keeps the body immune and
            // only the second clears it.
            PullFallDamageImmunity.Add(body);
            PullFallDamageImmunity.Add(body);
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(body));
            PullFallDamageImmunity.Remove(body);
            Assert.True(GlobalEventManager.IsImmuneToFallDamage(body));
            PullFallDamageImmunity.Remove(body);
            Assert.False(GlobalEventManager.IsImmuneToFallDamage(body));
        }

        [Fact]
        public void GolemsAreExcludedFromPulls()
        {
            Assert.True(ExcludedPullBodies.IsExcluded(Body("GolemBody(Clone)")));
            Assert.False(ExcludedPullBodies.IsExcluded(Body("BeetleBody(Clone)")));
            // A null body is not excluded.
            Assert.False(ExcludedPullBodies.IsExcluded(null));
        }

        private static bool _tagSeen;

        /// <summary>
        /// The tag is ORed in, so a tag seen during any damage call stays recorded until the test
        /// resets it.
        /// </summary>
        private static void RecordTag() => _tagSeen |= SelfDamageTag.Active;

        [Fact]
        public void SkillSelfDamageIsReducedByArmorAndTagged()
        {
            MethodInfo process = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            // Every TakeDamage passes through TakeDamageProcess, so the postfix samples the tag
            // while the hit is being processed.
            new Harmony("com.obbenor.rallatra.tests.tag").Patch(process, postfix: new HarmonyMethod(typeof(SharedTests), nameof(RecordTag)));

            CharacterBody body = Body("TreebotBody(Clone)", armor: 100f);
            _tagSeen = false;
            // With no attacker, zero proc and NonLethal, the hit counts as skill self-damage.
            // Armor 100 halves it, 20 × 100 / 200 = 10, leaving 90 of 100.
            body.healthComponent.TakeDamage(new DamageInfo { damage = 20f, procCoefficient = 0f, damageType = DamageType.NonLethal });
            Assert.Equal(90f, body.healthComponent.health, 3);
            Assert.True(_tagSeen);
            // The tag is set only during processing and is cleared afterwards.
            Assert.False(SelfDamageTag.Active);

            // A hit from an attacker is not skill self-damage: left alone and not tagged.
            _tagSeen = false;
            body.healthComponent.TakeDamage(new DamageInfo { damage = 20f, procCoefficient = 0f, damageType = DamageType.NonLethal, attacker = new GameObject("BeetleBody") });
            // The attacker's hit lands in full, 90 − 20 = 70, so armor is not applied to it.
            Assert.Equal(70f, body.healthComponent.health, 3);
            Assert.False(_tagSeen);
        }

        internal static string WriteWav(params short[] samples)
        {
            // Writes a 44-byte PCM header: RIFF size 36 + data bytes, a 16-byte fmt chunk and a
            // data chunk. The format is one channel, 8000 Hz, byte rate 16000, block align 2 and
            // 16 bits, followed by the samples little-endian.
            string path = Path.Combine(Path.GetTempPath(), "rallatra-test-" + Guid.NewGuid().ToString("N") + ".wav");
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
                foreach (short s in samples) w.Write(s);
            }
            return path;
        }

        [Fact]
        public void ApplyGainHalvesSamples()
        {
            // ApplyGain returns the path of a scaled copy, whose samples start after the 44-byte
            // header: 30000 × 0.5 = 15000. A missing source gives null.
            string copy = CustomSfx.ApplyGain(WriteWav(1000, -2000, 30000), 0.5f);
            byte[] bytes = File.ReadAllBytes(copy);
            Assert.Equal(new short[] { 500, -1000, 15000 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt16(bytes, 44 + i * 2)).ToArray());
            Assert.Null(CustomSfx.ApplyGain(Path.Combine(Path.GetTempPath(), "missing.wav"), 0.5f));
        }

        [Fact]
        public void PlayGoesThroughSystemPlayerOrUnity()
        {
            string wav = WriteWav(1, 2, 3, 4);
            CustomSfx sfx = new CustomSfx("Test", new ManualLogSource("test"), "测试音效");
            // Play reports true when the file plays through either path, the system player or
            // Unity once PreferUnity is set, and false when the file is missing.
            Assert.True(sfx.Play(wav, 0.5f, 0f, 0f));
            sfx.PreferUnity = true;
            Assert.True(sfx.Play(wav, 1f, 0f, 0f));
            Assert.False(sfx.Play(wav + ".missing", 1f, 0f, 0f));
        }

        [Fact]
        public void SkillTextTokensResolve()
        {
            foreach (string token in new[] { "KEYWORD_RAPID", "SST_TREEBOT_SEEDBARRAGE_DESC", "SST_DRIFTER_PASSIVE_PANDORA_NAME", "HUNTRESS_PASSIVE_DESCRIPTION" })
            {
                // Language.GetString returns the token itself when it has no text, so a differing
                // string shows the token was registered.
                Assert.NotEqual(token, Language.GetString(token));
            }
        }
    }
}
