// Stand-in for the plug-in loader's library (BepInEx): a named log source. Each line goes to
// standard output as "[Level  :Source] text"; LogEvent lets a listener (the start, a test) see it.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            lock (WriteLock)
            {
                Console.WriteLine(args.ToString());
            }
            LogEvent?.Invoke(this, args);
            foreach (ILogListener listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
