// The start: what the plug-in loader and the engine do for the plug-in, and no more. It finds the
// [BepInPlugin] class in the built plug-in, creates it on a GameObject (the plug-in gets its Config
// and Logger), calls Awake(), then runs frames: Time advances, and Update()/FixedUpdate() run on
// the plug-in and on every live MonoBehaviour.
// Usage: RallaTra.Host [config folder (default BepInEx/config)] [frames (default 60)]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace RallaTra.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
            int frames = args.Length > 1 ? int.Parse(args[1]) : 60;
            NetworkServer.active = true;

            string pluginPath = Path.Combine(AppContext.BaseDirectory, "RallaTra.dll");
            Type pluginType = FindPlugin(Assembly.LoadFrom(pluginPath));
            if (pluginType == null)
            {
                Console.WriteLine("[Host] 在 " + pluginPath + " 里没有找到带 [BepInPlugin] 的插件类。");
                return 0;
            }

            BepInPlugin info = pluginType.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Host] 加载插件 {info.Name} v{info.Version}（{info.GUID}），配置目录 {Paths.ConfigPath}");
            Start(pluginType);
            Frames.Run(frames);
            Console.WriteLine($"[Host] 已运行 {frames} 帧，退出。");
            return 0;
        }

        public static Type FindPlugin(Assembly assembly)
        {
            return assembly.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        /// <summary>Creates the plug-in on its own GameObject; adding it calls its Awake().</summary>
        public static MonoBehaviour Start(Type pluginType)
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (MonoBehaviour)manager.AddComponent(pluginType);
        }
    }

    /// <summary>The engine's frame loop: each frame advances Time, runs FixedUpdate and Update on every live MonoBehaviour, then destroys what was queued.</summary>
    public static class Frames
    {
        public static void Run(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.fixedTime += Time.fixedDeltaTime;
                Send("FixedUpdate");
                Time.time += Time.deltaTime;
                Time.unscaledTime += Time.unscaledDeltaTime;
                Send("Update");
                UnityEngine.Object.DestroyQueued();
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                behaviour.RunFrameMessage(message);
            }
        }
    }
}
