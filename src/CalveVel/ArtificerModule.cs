/*
 * Bundles the Artificer tweaks into one object. Init binds every tweak's config, patches each
 * tweak through one shared Harmony instance, and then logs a single load line built from the
 * tweaks' Summary strings. Binding comes before patching because a tweak's Patch can read its own
 * config; the nano swarm tweak, for example, installs nothing when its Enabled entry is off.
 * SafePatch wraps each Patch call, so a throw in one tweak is logged and the next tweak is still
 * patched. Tick forwards per-frame calls to the tweaks that have per-frame work.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace CalveVel
{
    /// <summary>
    /// 「工匠生存者调整」模块：绑定各改动的配置、挂补丁、驱动每帧逻辑。
    /// 每个模块的 Patch 都套了 try-catch，单个补丁挂载失败不影响其它模块。
    /// </summary>
    internal class ArtificerModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.artificer";
        public const string PluginName = "CalveVel";
        public const string PluginVersion = "1.10.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            // Stored here because SafePatch, called later in this method, logs its failures
            // through it.
            Config = config;
            Logger = logger;

            // 拉配置绑定（十个改动），逐条绑
            ArtificerHoverSpeed.Init(Config, Logger);
            ArtificerChainLightning.Init(Config, Logger);
            ArtificerNanoSwarm.Init(Config, Logger);
            ArtificerFlamethrower.Init(Config, Logger);
            ArtificerFlamethrowerSpeed.Init(Config, Logger);
            ArtificerHoverAcceleration.Init(Config, Logger);
            ArtificerHoverDescent.Init(Config, Logger);
            ArtificerTectonicBlast.Init(Config, Logger);
            ArtificerIcePillarLifetime.Init(Config, Logger);
            ArtificerIonSurgeOrbs.Init(Config, Logger);

            // This one instance, identified by PluginGUID, carries the patches of every tweak
            // below.
            var harmony = new Harmony(PluginGUID);

            // 单条目 try-catch：一个补丁挂载失败不影响其它模块
            SafePatch("悬浮移速", () => ArtificerHoverSpeed.Patch(harmony));
            SafePatch("连锁闪电", () => ArtificerChainLightning.Patch(harmony));
            SafePatch("攻击纳米枪", () => ArtificerNanoSwarm.Patch(harmony));
            SafePatch("火焰喷射器", () => ArtificerFlamethrower.Patch(harmony));
            SafePatch("喷火移速", () => ArtificerFlamethrowerSpeed.Patch(harmony));
            SafePatch("悬浮加速度", () => ArtificerHoverAcceleration.Patch(harmony));
            SafePatch("悬浮下降速度", () => ArtificerHoverDescent.Patch(harmony));
            SafePatch("构造爆破", () => ArtificerTectonicBlast.Patch(harmony));
            SafePatch("快速冻结冰柱时长", () => ArtificerIcePillarLifetime.Patch(harmony));
            SafePatch("离子浪涌环绕球", () => ArtificerIonSurgeOrbs.Patch(harmony));

            // The summaries are built after patching, so each reflects the config values bound
            // above.
            Logger.LogInfo("CalveVel v" + PluginVersion + " 已加载。"
                + ArtificerHoverSpeed.Summary()
                + ArtificerChainLightning.Summary()
                + ArtificerFlamethrower.Summary()
                + ArtificerFlamethrowerSpeed.Summary()
                + ArtificerHoverAcceleration.Summary()
                + ArtificerHoverDescent.Summary()
                + ArtificerTectonicBlast.Summary()
                + ArtificerIcePillarLifetime.Summary()
                + ArtificerIonSurgeOrbs.Summary()
            );
        }

        // 把单个补丁挂载封装在 try-catch 里，失败只 log 不中断
        private void SafePatch(string label, Action patch)
        {
            // Runs the tweak's Patch. Any exception, whether it comes from Harmony or from the
            // tweak itself, is caught here and logged under the label, and Init then continues
            // with the next entry.
            try { patch(); }
            catch (Exception ex)
            {
                Logger.LogError("CalveVel：「" + label + "」挂补丁时抛异常，已跳过该模块 —— "
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 每帧逻辑。
        /// </summary>
        public void Tick()
        {
            // Only these three tweaks get a per-frame call from here; the remaining tweaks get
            // none.
            ArtificerHoverSpeed.Tick();
            ArtificerFlamethrowerSpeed.Tick();
            ArtificerHoverAcceleration.Tick();
        }
    }
}
