/*
 * Gives Rex a timed Cloak buff when the Proliferation teleport consumes its target. Patch installs
 * a postfix on ProliferationTeleport.DestroyTurretServer whatever the config says. The postfix
 * reads TeleportCloakDuration on each call and acts only on the server. _patched records whether
 * installation succeeded so that Summary can report it.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace MidaRo
{
    /// <summary>
    /// 「增殖生长」（Proliferation，TREEBOT_UTILITY_ALT2）：锁定传送到衍生体后，雷克斯获得一段隐身（Cloak）。
    ///
    /// 后缀挂在 EntityStates.Treebot.ProliferationTeleport.DestroyTurretServer 上（传送到位、衍生体被消耗的那一刻，
    /// 服务器端）：给雷克斯加 TeleportCloakDuration 秒 Cloak。衍生体自身的永久隐身见 RexFlowerCloak。
    ///
    /// 配置（[Proliferation] 段；同段的 FlowerSyringe* / EntangleFlowerEnabled / FlowerCloak / Cooldown 归其它文件）：
    ///   TeleportCloakDuration   传送后隐身秒数，0 = 不隐身
    /// </summary>
    public static class RexProliferation
    {
        private const string TeleportStateName = "EntityStates.Treebot.ProliferationTeleport";

        private static ConfigEntry<float> _cloakDuration;
        private static ManualLogSource _log;
        private static bool _patched;
        private static bool _appliedLogged;

        /// <summary>
        /// 3 seconds before Init binds the entry, the same as the bound default.
        /// </summary>
        private static float CloakDuration => _cloakDuration != null ? _cloakDuration.Value : 3f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _cloakDuration = cfg.Bind(
                "Proliferation", "TeleportCloakDuration", 3f,
                "「增殖生长」锁定传送到衍生体后，雷克斯获得多少秒隐身（Cloak）。默认 3 秒。\n" +
                "填 0 或负数 = 保持原版（传送后不隐身）。这个值运行期读取。");
        }

        public static string Summary()
        {
            if (CloakDuration <= 0f) return " [增殖生长:传送后不隐身]";
            return _patched
                ? " [增殖生长:传送后隐身 " + CloakDuration.ToString("0.##") + "s]"
                : " [增殖生长:补丁未挂载]";
        }

        /// <summary>
        /// There is no enabled switch here: the patch is always attempted, and a duration of 0 or
        /// less turns the effect off at runtime.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            Type teleportType = AccessTools.TypeByName(TeleportStateName);
            MethodInfo destroy = teleportType != null ? AccessTools.Method(teleportType, "DestroyTurretServer") : null;
            if (destroy == null)
            {
                Log(LogLevel.Error, "增殖生长补丁失败：取不到 " + TeleportStateName + ".DestroyTurretServer。");
                return;
            }

            try
            {
                harmony.Patch(destroy, postfix: new HarmonyMethod(AccessTools.Method(typeof(RexProliferation), nameof(DestroyTurretPostfix))));
                _patched = true;
                Log(LogLevel.Info, "补丁已挂载：" + TeleportStateName + ".DestroyTurretServer <- DestroyTurretPostfix()（传送后隐身）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "增殖生长补丁异常：" + e.Message);
            }
        }

        // 传送到位：给雷克斯（传送状态所在的 body）加一段隐身。
        private static void DestroyTurretPostfix(EntityState __instance)
        {
            float duration = CloakDuration;
            // The buff is granted only where NetworkServer.active is true, so the call is skipped
            // on clients.
            if (duration <= 0f || !NetworkServer.active || __instance == null) return;
            try
            {
                // The body comes from the teleport state itself, so the cloak goes to the
                // character that teleported, not to the destroyed target.
                CharacterBody body = __instance.characterBody;
                if (body == null) return;
                // Example: with the default setting, the body gets Cloak for 3 seconds counted
                // from the moment the target is destroyed.
                body.AddTimedBuff(RoR2Content.Buffs.Cloak, duration);
                // One info line for the life of the process; later grants are silent.
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "增殖生长：锁定传送后已给 " + body.name + " 加上 " + duration.ToString("0.##") + "s Cloak。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "增殖生长 传送隐身异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            _log?.Log(level, message);
        }
    }
}
