/*
 * Sets up the captain tweaks. Init binds every tweak's config, applies each tweak's Harmony
 * patches through one shared Harmony instance, and logs a combined summary of all tweaks. The host
 * must call Tick every frame to drive the orbital probe and the defense matrix attack.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleCaptainTweaks
{
    /// <summary>
    ///   「船长」角色模块。
    ///
    ///   负责初始化各项调整的配置、给技能挂 Harmony 补丁，并每帧驱动轨道探测器与
    ///   「防御用微型机器人」的额外攻击（见 <see cref="CaptainDefenseMatrixTurret"/>）。
    ///   每个补丁独立挂载，某一项失败不影响其它项。
    /// </summary>
    internal class CaptainModule
    {
        // ── 插件本体 ────────────────────────────────────────────────────────
        public const string PluginGUID    = "com.obbenor.rallatra.captain";
        public const string PluginName    = "SparkleCaptainTweaks";
        public const string PluginVersion = "1.4.5";

        private ConfigFile Config;
        internal ManualLogSource Logger;

        // ── 入口 ─────────────────────────────────────────────────────────────
        public void Init(ConfigFile config, ManualLogSource logger)
        {
            // Logger must be assigned before SafePatch runs, since failures are reported through
            // it.
            Config = config;
            Logger = logger;

            // Every Init runs before any patching, so patches and the summaries below read bound
            // config.
            CaptainShotgunCharge.Init(Config, Logger);
            CaptainTazerBurst.Init(Config, Logger);
            CaptainTazerDamage.Init(Config, Logger);
            CaptainTazerChainLightning.Init(Config, Logger);
            CaptainOrbitalProbe.Init(Config, Logger);
            CaptainSupplyRestockSkills.Init(Config, Logger);
            CaptainDefenseMatrixTurret.Init(Config, Logger);

            // One instance, keyed by the plugin GUID, owns all the patches applied below.
            var harmony = new Harmony(PluginGUID);

            SafePatch("M1 蓄力时间",       () => CaptainShotgunCharge.Patch(harmony));
            SafePatch("M2 连发",            () => CaptainTazerBurst.Patch(harmony));
            SafePatch("M2 伤害",        () => CaptainTazerDamage.Patch(harmony));
            SafePatch("M2 闪电链",      () => CaptainTazerChainLightning.Patch(harmony));
            SafePatch("Shift 轨道探测器",   () => CaptainOrbitalProbe.Patch(harmony));
            SafePatch("R 信标补给",         () => CaptainSupplyRestockSkills.Patch(harmony));
            // 微型机器人不挂补丁：物品索引在 Tick 里按需重试解析，这里只把配置存好。

            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。"
                           + CaptainShotgunCharge.Summary()
                           + CaptainTazerBurst.Summary()
                           + CaptainTazerDamage.Summary()
                           + CaptainTazerChainLightning.Summary()
                           + CaptainOrbitalProbe.Summary()
                           + CaptainSupplyRestockSkills.Summary()
                           + CaptainDefenseMatrixTurret.Summary());
        }

        // ── 每帧心跳 ──────────────────────────────────────────────────────────
        // 轨道探测器 + 微型机器人（防御用微型机器人）的额外攻击。每帧调一次。
        public void Tick()
        {
            // Both tweaks throttle themselves internally; the turret does so through its retry
            // timer and its 0.25 s attachment scan.
            CaptainOrbitalProbe.Tick();
            CaptainDefenseMatrixTurret.Tick();
        }

        // 单个补丁挂失败不应当拖垮整个插件（例如游戏版本变了，方法签名不匹配）：
        // 每个补丁独立 try/catch，失败只记日志，其它补丁照常工作。
        private void SafePatch(string label, System.Action patch)
        {
            try
            {
                patch();
            }
            catch (System.Exception ex)
            {
                // The label names which tweak was left unpatched. The exception is not rethrown.
                Logger.LogError($"{PluginName}：「{label}」挂补丁时抛异常，已跳过该模块 —— {ex.GetType().Name} {ex.Message}");
            }
        }
    }
}
