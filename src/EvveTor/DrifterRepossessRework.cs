/*
 * Keeps the module's Init, Patch and Summary entry points but does nothing else: Init stores the
 * logger, Patch installs nothing and Summary returns an empty string.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EvveTor
{
    // 漂泊者「Repossess」重做：项目里没有任何注释或文本写明它改什么，所以这里不挂补丁、不绑配置，
    // 只占住模块里的 Init / Patch / Summary 三个调用点。
    internal static class DrifterRepossessRework
    {
        private static ManualLogSource _log;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static void Patch(Harmony harmony)
        {
        }

        internal static string Summary()
        {
            return "";
        }
    }
}
