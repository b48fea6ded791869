// Stand-in for the plug-in loader's library (BepInEx.Logging.Logger): the listeners that every log
// source hands its lines to (the loader's console and disk logs; here the start or a test).
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
    }
}
