/*
 * Gives every body spawned from the ProliferationFlowerTurretMaster master a Cloak buff with no
 * duration, on the server only. Init binds the toggle, and Patch hooks CharacterMaster.OnBodyStart
 * with a postfix that filters by master index and skips bodies that are already cloaked.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    internal static class RexFlowerCloak
    {
        /// <summary>
        /// This section is shared with RexEntangleFlower's toggle.
        /// </summary>
        private const string Section = "Proliferation";

        // 「触须生长」生成的衍生体所用的 CharacterMaster 预制体名。
        private const string FlowerMasterName = "ProliferationFlowerTurretMaster";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Limits the success message to the first time the buff is applied.
        /// </summary>
        private static bool _appliedLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                Section,
                "FlowerCloak",
                true,
                "是否让雷克斯技能生成的衍生体（增殖生长花）在生成时获得永久隐身（Cloak buff）。\n" +
                "false = 完全保持原版。");
        }

        // 启动期摘要中的标记，开启时显示。
        internal static string Summary()
        {
            // Returns an empty string when the feature is off, so nothing is added to the summary.
            return Enabled ? " [衍生体:永久隐身]" : "";
        }

        // 配置尚未绑定时按开启处理。
        private static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        // 用 Postfix 挂在 CharacterMaster.OnBodyStart 上；
        // 「只在 ProliferationFlowerTurretMaster 身上生效」由 OnBodyStartPostfix 里对 masterIndex 的判断保证。
        internal static void Patch(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(typeof(CharacterMaster), "OnBodyStart");
            if (target == null)
            {
                Log(LogLevel.Warning, "衍生体隐身：取不到 CharacterMaster.OnBodyStart，功能未生效。");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(typeof(RexFlowerCloak), nameof(OnBodyStartPostfix)));
            Log(LogLevel.Info, "补丁已挂载：CharacterMaster.OnBodyStart <- OnBodyStartPostfix()（ProliferationFlowerTurretMaster 生成时加 Cloak）");
        }

        // 衍生体 body 生成时加上永久 Cloak；已有则跳过。
        private static void OnBodyStartPostfix(CharacterMaster __instance, CharacterBody body)
        {
            if (!Enabled || !NetworkServer.active || __instance == null || body == null)
            {
                return;
            }

            // The index is looked up on every body start rather than cached. If the name is not in
            // the catalog, none is returned and the method exits.
            MasterCatalog.MasterIndex rexFlowerMaster = MasterCatalog.FindMasterIndex(FlowerMasterName);
            if (rexFlowerMaster == MasterCatalog.MasterIndex.none || __instance.masterIndex != rexFlowerMaster)
            {
                return;
            }

            // Keeps to a single stack if OnBodyStart runs again for the same body.
            if (body.HasBuff(RoR2Content.Buffs.Cloak))
            {
                return;
            }

            // AddBuff with no duration leaves the buff on the body until something removes it.
            body.AddBuff(RoR2Content.Buffs.Cloak);

            if (!_appliedLogged)
            {
                _appliedLogged = true;
                Log(LogLevel.Info, "衍生体隐身：已给 ProliferationFlowerTurretMaster 加上 Cloak（永久，无时长）。");
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
