/*
 * Makes the Cyclone drag the enemies it hits during its outward phases, using the same pull
 * component as the palm blast feature. Postfixes on FlyOut and SlowDown OnHitAuthority find the
 * cyclone's GameObject through the owning state machine. They put a
 * ValvaRen.PalmBlastHitPullRunner and a TeamFilter on that object and pass each victim to the
 * runner. A prefix on Return.OnEnter looks up the same runner and calls StopPull. Patch installs
 * nothing when the shared palm blast switch is off. Registration happens only where NetworkServer
 * is active.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress.Cyclone;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BrareVex
{
    /// <summary>
    /// 激光旋风命中敌人时（FlyOut / SlowDown 阶段）把敌人登记为爆裂掌同款拉力目标，
    /// 旋风进入 Return 阶段时停止拉力。
    /// </summary>
    internal static class HuntressCyclonePalmPull
    {
        private static ManualLogSource _log;
        /// <summary>
        /// Limits the attachment log to the first five cyclones.
        /// </summary>
        private static int _diagCount;

        // 与 Seeker 模块共用同一节、同一键的爆裂掌开关。
        private const string SeekerSection = "Seeker";
        private const string PalmEnabledKey = "SeekerPalmBlastEnabled";
        /// <summary>
        /// Stays null when Init got no config, and Patch then treats the feature as enabled.
        /// </summary>
        private static ConfigEntry<bool> _palmEnabled;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            if (config != null)
            {
                _palmEnabled = config.Bind(SeekerSection, PalmEnabledKey, true,
                    "是否加强替换 R「爆裂掌」：每命中一个敌人就在其位置爆炸一次，并改宁静的获取途径。");
            }
        }

        internal static string Summary()
        {
            return " [激光旋风:返回前持续拖拽已命中敌人(爆裂掌同款)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // 总开关：关掉就连命中侧补丁都不挂。
            if (_palmEnabled != null && !_palmEnabled.Value)
            {
                Log(LogLevel.Info, "激光旋风吸附：爆裂掌模块按配置关闭，跳过挂载（避免拉力退化为全半径吸引）。");
                return;
            }

            // "命中登记"入口：给命中的敌人挂上拉力。
            PatchHit(harmony, typeof(FlyOut), "FlyOut");
            // Each state is patched on its own, so a missing method on one does not block the
            // other.
            PatchHit(harmony, typeof(SlowDown), "SlowDown");

            // "返回前停拉"入口：进入 Return 时停止拉力。
            MethodInfo returnOnEnter = AccessTools.Method(typeof(Return), "OnEnter");
            // Without Return.OnEnter, the hit patches stay installed and no stop hook is attached.
            if (returnOnEnter == null)
            {
                Log(LogLevel.Error, "激光旋风吸附停止补丁失败：取不到 Cyclone.Return.OnEnter。");
                return;
            }
            try
            {
                // A prefix, so the runner is stopped before Return's own OnEnter runs.
                harmony.Patch(
                    returnOnEnter,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HuntressCyclonePalmPull), nameof(ReturnOnEnterPrefix))),
                    postfix: null,
                    transpiler: null,
                    finalizer: null);
                Log(LogLevel.Info, "补丁已挂载：Cyclone.Return.OnEnter <- Prefix（清空拉力目标并禁用 RadialForce）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "激光旋风吸附停止补丁异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void PatchHit(Harmony harmony, Type stateType, string label)
        {
            // Harmony binds the postfix's hurtbox parameter by name to this method's argument of
            // the same name.
            MethodInfo onHitAuthority = AccessTools.Method(stateType, "OnHitAuthority");
            if (onHitAuthority == null)
            {
                Log(LogLevel.Error, "激光旋风吸附补丁失败：取不到 " + label + ".OnHitAuthority。");
                return;
            }
            try
            {
                harmony.Patch(
                    onHitAuthority,
                    prefix: null,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(HuntressCyclonePalmPull), nameof(OnHitPostfix))),
                    transpiler: null,
                    finalizer: null);
                Log(LogLevel.Info, "补丁已挂载：Cyclone." + label + ".OnHitAuthority <- Postfix（登记命中敌人为爆裂掌同款拉力目标）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "激光旋风吸附命中补丁异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 反射取 EntityState.outer，拿状态机宿主物体（激光旋风本体）。
        private static readonly FieldInfo OuterField =
            AccessTools.Field(typeof(EntityState), "outer");

        /// <summary>
        /// 命中敌人时（仅服务端）把敌人登记为旋风拉力目标；Return 阶段不登记。
        /// </summary>
        public static void OnHitPostfix(object __instance, HurtBox hurtbox)
        {
            try
            {
                // Only the server registers victims, so the runner and team filter are added only
                // on the server's copy of the cyclone.
                if (!NetworkServer.active)
                {
                    return;
                }
                // A Return instance is rejected, so no targets are added during the return phase.
                if (__instance is Return)
                {
                    return; // 回收阶段不登记
                }
                if (hurtbox == null || hurtbox.healthComponent == null)
                {
                    return;
                }
                CharacterBody victim = hurtbox.healthComponent.body;
                if (victim == null || victim.gameObject == null)
                {
                    return;
                }

                GameObject cycloneObject = GetCycloneObject(__instance);
                if (cycloneObject == null)
                {
                    return;
                }

                // 旋风本体未必带 TeamFilter，没有就补一个。
                TeamFilter teamFilter = cycloneObject.GetComponent<TeamFilter>();
                if (teamFilter == null)
                {
                    teamFilter = cycloneObject.AddComponent<TeamFilter>();
                }
                TeamComponent owner = cycloneObject.GetComponent<TeamComponent>();
                // The team is copied from the cyclone's TeamComponent on every hit, and falls back
                // to the player team when there is none.
                teamFilter.teamIndex = owner != null ? owner.teamIndex : TeamIndex.Player;

                ValvaRen.PalmBlastHitPullRunner runner =
                    cycloneObject.GetComponent<ValvaRen.PalmBlastHitPullRunner>();
                // The first hit adds one runner per cyclone object and later hits reuse it, so all
                // victims of one throw go to the same runner.
                if (runner == null)
                {
                    runner = cycloneObject.AddComponent<ValvaRen.PalmBlastHitPullRunner>();
                    if (_diagCount < 5)
                    {
                        _diagCount++;
                        Log(LogLevel.Info, "激光旋风吸附已挂到「" + cycloneObject.name + "」（爆裂掌同款 RadialForce，队伍=" + teamFilter.teamIndex + "）。");
                    }
                }

                // The victim's body GameObject is passed on each hit, including repeat hits on the
                // same enemy.
                runner.Add(victim.gameObject);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "激光旋风吸附：命中登记异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>进入 Return 阶段时停止旋风上的拉力。</summary>
        public static void ReturnOnEnterPrefix(object __instance)
        {
            try
            {
                // Uses the same owner lookup as the hit side; when no runner exists, for example
                // because no hit was registered, nothing happens.
                GameObject cycloneObject = GetCycloneObject(__instance);
                if (cycloneObject == null)
                {
                    return;
                }
                ValvaRen.PalmBlastHitPullRunner runner =
                    cycloneObject.GetComponent<ValvaRen.PalmBlastHitPullRunner>();
                if (runner != null)
                {
                    runner.StopPull();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "激光旋风吸附：收回时停止异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Reads EntityState.outer by reflection and returns the GameObject carrying that state
        /// machine; a non-EntityState argument or a missing field gives null, and both callers then
        /// return.
        /// </summary>
        private static GameObject GetCycloneObject(object state)
        {
            EntityState es = state as EntityState;
            if (es == null || OuterField == null)
            {
                return null;
            }
            EntityStateMachine stateMachine = OuterField.GetValue(es) as EntityStateMachine;
            if (stateMachine == null)
            {
                return null;
            }
            return stateMachine.gameObject;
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
