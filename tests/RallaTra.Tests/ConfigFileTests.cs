/*
 * Pins down the BepInEx ConfigFile behaviour the plugin's start-up relies on. A reload picks up
 * values edited in the file, and keys left in the file without a binding become orphans that are
 * kept on save. Acceptable-value ranges and lists correct values outside them. Each test writes
 * its own temp file, which is deleted on dispose.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace RallaTra.Tests
{
    // The rules of the loader's config file that the start rests on.
    public class ConfigFileTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance, and xUnit builds one instance per test, so no two tests share
        /// a file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "rallatra-cfg-" + Guid.NewGuid().ToString("N") + ".cfg");

        public void Dispose() => File.Delete(_path);

        [Fact]
        public void ValueWrittenIsReadBackAfterReload()
        {
            ConfigFile config = new ConfigFile(_path, false);
            ConfigEntry<float> entry = config.Bind("区段", "Speed", 1.5f, "说明");
            entry.Value = 2.25f;
            // Edits the saved text behind the ConfigFile's back; both Reload and a second
            // ConfigFile over the same path must read 3.5.
            File.WriteAllText(_path, File.ReadAllText(_path).Replace("Speed = 2.25", "Speed = 3.5"));
            config.Reload();
            Assert.Equal(3.5f, entry.Value);
            Assert.Equal(3.5f, new ConfigFile(_path, false).Bind("区段", "Speed", 1.5f, "说明").Value);
        }

        [Fact]
        public void UnboundKeyInFileIsOrphaned()
        {
            // ConfigVersion gets bound and so leaves the orphans, while Old is never bound and
            // stays in the file text.
            File.WriteAllText(_path, "[General]\nConfigVersion = 91\nOld = x\n");
            ConfigFile config = new ConfigFile(_path, false);
            config.Bind("General", "ConfigVersion", 92, "版本");
            Assert.Contains(new ConfigDefinition("General", "Old"), config.OrphanedEntries.Keys);
            Assert.DoesNotContain(new ConfigDefinition("General", "ConfigVersion"), config.OrphanedEntries.Keys);
            Assert.Contains("Old = x", File.ReadAllText(_path));
        }

        [Fact]
        public void RangeClampsAndListFallsBack()
        {
            ConfigFile config = new ConfigFile(_path, false);
            // 42 is clamped to the top of the range, 10, and the unlisted "c" is replaced with
            // "a".
            ConfigEntry<int> range = config.Bind("S", "R", 5, new ConfigDescription("d", new AcceptableValueRange<int>(0, 10)));
            range.Value = 42;
            Assert.Equal(10, range.Value);
            ConfigEntry<string> list = config.Bind("S", "L", "a", new ConfigDescription("d", new AcceptableValueList<string>("a", "b")));
            list.Value = "c";
            Assert.Equal("a", list.Value);
        }
    }
}
