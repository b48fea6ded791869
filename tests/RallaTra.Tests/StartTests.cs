/*
 * Start tests for the plug-in, checked two ways. One is the start log the shared PluginFixture
 * captured in this process; the other runs the built host as a separate process against a temp
 * folder for a given number of frames. The host's standard output is read back, and its exit code
 * must be 0. The config-version test runs the host several times on one config file, editing it
 * between runs, to check what is kept, backed up and rebuilt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    // The start: the plug-in as the host starts it, and its config-file version rule.
    [Collection(PluginCollection.Name)]
    public class StartTests : IDisposable
    {
        /// <summary>
        /// One load line per module, each matched with Contains anywhere in the start log. The 23
        /// entries match the module count in the plug-in's summary line.
        /// </summary>
        private static readonly string[] LoadLines =
        {
            "SolraVio v3.17.3 已加载", "CalveVel v1.10.0 已加载", "SparkleCaptainTweaks v1.4.8 已加载", "SparkleCommandoTweaks v1.25.0 已加载",
            "ObraRen v1.16.0 已加载", "BrareVex v1.7.0 已加载", "SparkleLoaderTweaks v1.5.1 已加载", "SelbeRio v1.22.0 已加载",
            "SolbeVan v1.28.14 已加载", "MidaRo v1.25.0 已加载", "LorviTo v1.2.2 已加载", "SelsaNex v1.0.7 已加载", "QualaRia v1.2.0 已加载",
            "ValvaRen v1.1.3 已加载", "NorneTec v1.0.0 已加载", "BelvoLia v1.1.2 已加载", "ZenlaLin v1.1.0 已加载", "EvveTor v1.0.21 已加载",
            "WelreVex v1.0.0 已加载", "RenroVia v1.0.12 已加载", "伤害区域攻速模块已加载", "自伤护甲模块已加载", "技能说明文本模块已加载",
        };

        private readonly PluginFixture _fixture;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder and config file,
        /// which Dispose removes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "rallatra-host-" + Guid.NewGuid().ToString("N"));

        public StartTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose()
        {
            // Errors are ignored, which also covers a test that never ran the host and so never
            // made the folder.
            try { Directory.Delete(_folder, true); }
            catch (Exception) { }
        }

        private string ConfigPath => Path.Combine(_folder, "com.obbenor.rallatra.cfg");

        /// <summary>Runs the built host as its own process (Harmony patches are process-wide).</summary>
        private string RunHost(int frames)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // The host takes three arguments in this order: its own dll, the folder for the
            // config, and the frame count.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RallaTra.Host.dll"));
            start.ArgumentList.Add(_folder);
            start.ArgumentList.Add(frames.ToString());
            using (Process host = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, since waiting first can
                // block once the output pipe is full.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                return output;
            }
        }

        [Fact]
        public void PluginStartsEveryModuleAndTicksThem()
        {
            Assert.NotNull(_fixture.Plugin);
            string[] start = _fixture.StartLog.Select(e => e.Data.ToString()).ToArray();
            foreach (string line in LoadLines) Assert.Contains(start, l => l.Contains(line));
            Assert.Contains("RallaTra v1.5.5 已加载（共 23 个角色模块）。", start);
            Assert.DoesNotContain(start, l => l.Contains("初始化时抛异常"));

            // Thirty frames of ticks must run without the host stopping a module or printing an
            // error line.
            string log = RunHost(30);
            Assert.Contains("RallaTra v1.5.5 已加载（共 23 个角色模块）。", log);
            Assert.DoesNotContain("已停掉该角色模块", log);
            Assert.DoesNotContain("[Error", log);
        }

        [Fact]
        public void ConfigFileKeepsItsVersionAndRebuildsAnOldOne()
        {
            // One frame is enough for the host to write the config file.
            RunHost(1);
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("[General]", written);
            Assert.Contains("ConfigVersion = 92", written);
            Assert.Contains("StoredSoulsEnabled = true", written);

            // A second start keeps the file, and a value changed by hand is what the module reads.
            File.WriteAllText(ConfigPath, written.Replace("StoredSoulsEnabled = true", "StoredSoulsEnabled = false"));
            string second = RunHost(1);
            Assert.Contains("[储魂:关闭]", second);
            Assert.Contains("StoredSoulsEnabled = false", File.ReadAllText(ConfigPath));
            // A file at the current version is not backed up.
            Assert.False(File.Exists(ConfigPath + ".bak"));

            // An older version is backed up, cleared and written again with the defaults.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("ConfigVersion = 92", "ConfigVersion = 91") + "\n[Gone]\nOld = 1\n");
            string third = RunHost(1);
            Assert.Contains("配置文件是旧版本（版本 91）", third);
            Assert.Contains("StoredSoulsEnabled = false", File.ReadAllText(ConfigPath + ".bak"));
            string rebuilt = File.ReadAllText(ConfigPath);
            Assert.Contains("ConfigVersion = 92", rebuilt);
            Assert.Contains("StoredSoulsEnabled = true", rebuilt);
            Assert.DoesNotContain("Old = 1", rebuilt);

            // A file with no version line counts as old too.
            File.WriteAllText(ConfigPath, "[Acolyte]\nStoredSoulsEnabled = false\n");
            Assert.Contains("配置文件是旧版本（没有版本号）", RunHost(1));
            // Rebuilding brings StoredSoulsEnabled back to its default true.
            Assert.Contains("StoredSoulsEnabled = true", File.ReadAllText(ConfigPath));
        }
    }
}
