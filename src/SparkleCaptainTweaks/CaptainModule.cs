/*
 * Sets up the Captain tweaks: binds each submodule's config and logger, attaches their Harmony
 * patches under one shared Harmony id, logs a combined summary, and forwards Tick to the
 * submodules that need polling. All Init calls run before any Patch, because patch code such as
 * CaptainHealBeaconOutOfCombat.Patch reads the config entries and logger set in Init.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleCaptainTweaks
{
    /// <summary>隊長技能調整模組：初始化各子模組的設定，逐一掛上 Harmony 補丁
    /// （單一補丁失敗時跳過該模組），並每幀更新各子模組的文本。</summary>
    internal class CaptainModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.captain";
        public const string PluginName = "SparkleCaptainTweaks";
        public const string PluginVersion = "1.4.8";

        private ConfigFile Config;
        internal ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            CaptainShotgunCharge.Init(Config, Logger);
            CaptainTazerBurst.Init(Config, Logger);
            CaptainTazerDamage.Init(Config, Logger);
            CaptainTazerChainLightning.Init(Config, Logger);
            CaptainTazerChainStun.Init(Config, Logger);
            CaptainTazerWorldHit.Init(Config, Logger);
            CaptainOrbitalProbe.Init(Config, Logger);
            CaptainSupplyDrone.Init(Config, Logger);
            CaptainDefenseMatrixRangedReduction.Init(Logger);
            CaptainHealBeaconOutOfCombat.Init(Config, Logger);
            CaptainBeaconTweaks.Init(Logger);
            CaptainHealBeaconText.Init(Logger);   // 清掉「信標：治療」說明裡的溢出屏障文本
            CaptainOfflineSkills.Init(Config, Logger);

            // One Harmony instance, keyed by the plugin GUID, owns all the patches below.
            Harmony harmony = new Harmony(PluginGUID);
            // Each Patch is wrapped so that an exception skips just that module and the rest still
            // load; a module that only logs and returns, as CaptainHealBeaconOutOfCombat does on
            // missing members, never reaches the catch.
            SafePatch("M1 蓄力时间", () => CaptainShotgunCharge.Patch(harmony));
            SafePatch("M2 连发", () => CaptainTazerBurst.Patch(harmony));
            SafePatch("M2 伤害", () => CaptainTazerDamage.Patch(harmony));
            SafePatch("M2 闪电链", () => CaptainTazerChainLightning.Patch(harmony));
            SafePatch("M2 闪电链眩晕", () => CaptainTazerChainStun.Patch(harmony));
            SafePatch("M2 撞地形视为命中", () => CaptainTazerWorldHit.Patch(harmony));
            SafePatch("Shift 轨道探测器", () => CaptainOrbitalProbe.Patch(harmony));
            SafePatch("R 信标补给", () => CaptainSupplyDrone.Patch(harmony));
            SafePatch("防御用微型机器人远程伤害减免", () => CaptainDefenseMatrixRangedReduction.Patch(harmony));
            SafePatch("R 信标治疗刷新脱离危险", () => CaptainHealBeaconOutOfCombat.Patch(harmony));
            SafePatch("R 信标震荡/破解", () => CaptainBeaconTweaks.Patch(harmony));
            SafePatch("离线技能（肾上腺素/应急除颤仪）", () => CaptainOfflineSkills.Patch(harmony));
            // Runs after all patching, whether or not each patch succeeded; CaptainHealBeaconText
            // has neither a summary nor a patch and acts only through Tick.
            Logger.LogInfo("SparkleCaptainTweaks v" + PluginVersion + " 已加载。"
                + CaptainShotgunCharge.Summary() + CaptainTazerBurst.Summary() + CaptainTazerDamage.Summary()
                + CaptainTazerChainLightning.Summary() + CaptainTazerChainStun.Summary() + CaptainTazerWorldHit.Summary()
                + CaptainOrbitalProbe.Summary() + CaptainSupplyDrone.Summary() + CaptainDefenseMatrixRangedReduction.Summary()
                + CaptainHealBeaconOutOfCombat.Summary() + CaptainBeaconTweaks.Summary() + CaptainOfflineSkills.Summary());
        }

        /// <summary>
        /// The host must call this repeatedly; CaptainHealBeaconText relies on it to retry until
        /// the skill catalog is available.
        /// </summary>
        public void Tick()
        {
            CaptainOrbitalProbe.Tick();
            CaptainHealBeaconText.Tick();     // 信標：治療 說明文本（等技能目錄就緒後補刪一次）
            CaptainOfflineSkills.Tick();
        }

        /// <summary>
        /// Needs Logger from Init before it runs, because the catch writes through it.
        /// </summary>
        private void SafePatch(string label, Action patch)
        {
            try { patch(); }
            catch (Exception e)
            { Logger.LogError("SparkleCaptainTweaks：「" + label + "」挂补丁时抛异常，已跳过该模块 —— "
                + e.GetType().Name + " " + e.Message); }
        }
    }
}
