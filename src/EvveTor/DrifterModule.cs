/*
 * Initializes the Drifter submodules, then installs their Harmony patches through one Harmony
 * instance keyed by PluginGUID. Every submodule's Init runs before any Patch, which
 * DrifterJunkCubeExplode.Patch needs for the members its Init caches. The load message joins each
 * submodule's Summary text. Tick passes each call on to three submodules.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RallaTra.Shared;
using UnityEngine;

namespace EvveTor
{
    // 漂流者模块：初始化各子模块配置，再统一挂载 Harmony 补丁。
    internal class DrifterModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.drifter";
        public const string PluginName = "EvveTor";
        public const string PluginVersion = "1.0.21";

        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // 被动选择：Init（配置）→ LoadIcon → CreateSkillDefs
            DrifterPassiveChoice.Init(Config, Logger);
            DrifterPassiveChoice.LoadIcon();
            DrifterPassiveChoice.CreateSkillDefs();
            // ApplyLanguage 依赖 DrifterPassiveChoice.IsChoiceMode，须在其 Init 之后运行
            ScrapTempItemPassive.Init(Config, Logger);
            ScrapTempItemPassive.ApplyLanguage(DrifterPassiveChoice.IsChoiceMode());

            SalvageConvert.Init(Config, Logger);
            SalvageRental.Init(Config, Logger);
            DrifterTornadoSlam.Init(Config, Logger);
            DrifterTornadoPull.Init(Config, Logger);
            DrifterSalvageTweaks.Init(Config, Logger);
            DrifterJunkCapacity.Init(Config, Logger);

            DrifterTinkerRework.Init(Config, Logger);

            DrifterPrimaryAgile.Init(Config, Logger);

            DrifterBluntForceSwingDamage.Init(Logger);
            DrifterBluntForceSlamDamage.Init(Logger);
            DrifterBluntForceAttackSpeed.Init(Logger);
            DrifterSecondaryTweaks.Init(Config, Logger);

            // 垃圾方块首击即爆（原版 3 次）+ 爆处生成随机掉落：10% 金块（25 金币，
            // 随难度缩放）、40% 能量球、40% 治疗球、10% 弹药包；掉落物 10 秒消失，爆炸处还会
            // 触发投放者本人的原版交互（例如背包里的烟花交互物品）
            DrifterJunkCubeExplode.Init(Config, Logger);

            DrifterRepossessRework.Init(Config, Logger);

            // One Harmony ID covers every patch below, so they can be identified or removed
            // together by that ID.
            Harmony harmony = new Harmony(PluginGUID);
            // Patched with the logger directly; it has no Init call here.
            PullFallDamageImmunity.Patch(harmony, Logger);
            DrifterPassiveChoice.Patch(harmony);
            ScrapTempItemPassive.Patch(harmony);
            SalvageConvert.Patch(harmony);
            SalvageRental.Patch(harmony);
            DrifterTornadoSlam.Patch(harmony);
            DrifterTornadoPull.Patch(harmony);
            DrifterSalvageTweaks.Patch(harmony);
            // Read after DrifterJunkCapacity.Init has run; when false, its patches are skipped but
            // its Summary still goes into the load message.
            if (DrifterJunkCapacity.Enabled)
            {
                DrifterJunkCapacity.Patch(harmony);
            }
            DrifterTinkerRework.Patch(harmony);
            DrifterPrimaryAgile.Patch(harmony);
            DrifterBluntForceSwingDamage.Patch(harmony);
            DrifterBluntForceSlamDamage.Patch(harmony);
            DrifterBluntForceAttackSpeed.Patch(harmony);
            DrifterSecondaryTweaks.Patch(harmony);
            // Runs after DrifterJunkCubeExplode.Init above, which set the cached Explode method
            // this call hooks.
            DrifterJunkCubeExplode.Patch(harmony);
            DrifterRepossessRework.Patch(harmony);

            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。" +
                $"{DrifterPassiveChoice.Summary()}{ScrapTempItemPassive.Summary()}{SalvageConvert.Summary()}{SalvageRental.Summary()}" +
                $"{DrifterTornadoSlam.Summary()}{DrifterTornadoPull.Summary()}{DrifterSalvageTweaks.Summary()}{DrifterJunkCapacity.Summary()}" +
                $"{DrifterTinkerRework.Summary()}" +
                $"{DrifterPrimaryAgile.Summary()}{DrifterBluntForceSwingDamage.Summary()}{DrifterBluntForceSlamDamage.Summary()}{DrifterBluntForceAttackSpeed.Summary()}{DrifterSecondaryTweaks.Summary()}{DrifterJunkCubeExplode.Summary()}{DrifterRepossessRework.Summary()}");
        }

        /// <summary>
        /// Passes each call on to three submodules in this order and does nothing else.
        /// </summary>
        public void Tick()
        {
            ScrapTempItemPassive.TryPatchPrefab();
            DrifterPrimaryAgile.Tick();
            DrifterSecondaryTweaks.Tick();
        }
    }
}
