// The one start per test run: Harmony patches are process-wide, so a second Init would patch twice.
// The plug-in starts as the host starts it, with its config in a temp folder; a log listener keeps
// every line, and the module instances are read from the plug-in's registrations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RallaTra.Tests
{
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            NetworkServer.active = true;
            ConfigFolder = Path.Combine(Path.GetTempPath(), "rallatra-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = ConfigFolder;
            Type pluginType = RallaTra.Host.Program.FindPlugin(typeof(RallaTra.Shared.ZoneAttackSpeed).Assembly);
            BepInEx.Logging.Logger.Listeners.Add(new Listener(Log));
            Plugin = RallaTra.Host.Program.Start(pluginType);
            Config = ((BaseUnityPlugin)Plugin).Config;
            Logger = (ManualLogSource)AccessTools.Property(typeof(BaseUnityPlugin), "Logger").GetValue(Plugin);
            StartLog = Log.ToList();
            // Each registered module's Init lambda captures its module instance.
            foreach (object entry in (System.Collections.IEnumerable)AccessTools.Field(pluginType, "_modules").GetValue(Plugin))
            {
                object closure = ((Delegate)AccessTools.Field(entry.GetType(), "Init").GetValue(entry)).Target;
                foreach (FieldInfo field in closure.GetType().GetFields())
                {
                    if (field.FieldType != pluginType) Modules[field.FieldType.FullName] = field.GetValue(closure);
                }
            }
        }

        public string ConfigFolder { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public MonoBehaviour Plugin { get; }

        /// <summary>Module instances by type name (null for a static module).</summary>
        public Dictionary<string, object> Modules { get; } = new Dictionary<string, object>();

        public List<LogEventArgs> Log { get; } = new List<LogEventArgs>();

        public IEnumerable<string> LogLines(LogLevel level) => Log.Where(e => e.Level == level).Select(e => e.Data.ToString());

        /// <summary>The log of the start alone, before any test ran (tests that call game methods add lines of their own).</summary>
        public List<LogEventArgs> StartLog { get; private set; } = new List<LogEventArgs>();

        public IEnumerable<string> StartLines(LogLevel level) => StartLog.Where(e => e.Level == level).Select(e => e.Data.ToString());

        public void Dispose()
        {
            try { Directory.Delete(ConfigFolder, true); }
            catch (Exception) { }
        }
    }

    internal sealed class Listener : ILogListener
    {
        private readonly List<LogEventArgs> _log;

        public Listener(List<LogEventArgs> log)
        {
            _log = log;
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) => _log.Add(eventArgs);
    }

    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "Plugin";
    }
}
