// Stand-in for the game engine (UnityEngine.Debug): the engine's log, written to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
    }
}
