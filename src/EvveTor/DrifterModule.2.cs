/*
 * Sets up the Drifter features. It binds each submodule's config and logger, builds the Pandora
 * skill assets, applies every Harmony patch through one instance, and logs a combined summary.
 * Init must run first; Tick only retries ScrapTempItemPassive's prefab patch.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EvveTor
{
    // 拾荒者子模块：
    //   1) 变废为宝的被动 ⇄ 「潘多拉」被动 二选一
    //      ⇒ 实现见 DrifterPassiveChoice.cs
    //   2) ⇒ 实现见 ScrapTempItemPassive.cs
    //   3) ⇒ 实现见 SalvageScrapDrops.cs
    internal class DrifterModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.drifter";
        public const string PluginName = "EvveTor";
        public const string PluginVersion = "1.0.0";

        ConfigFile Config;
        ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            DrifterPassiveChoice.Init(Config, Logger);
            DrifterPassiveChoice.LoadIcon();
            DrifterPassiveChoice.CreateSkillDefs();

            ScrapTempItemPassive.Init(Config, Logger);
            // Reads the choice flag only after DrifterPassiveChoice.Init has bound it; called any
            // earlier, IsChoiceMode would report false.
            ScrapTempItemPassive.ApplyLanguage(DrifterPassiveChoice.IsChoiceMode());

            SalvageScrapDrops.Init(Config, Logger);

            // All three submodules install their patches through this one Harmony id.
            Harmony harmony = new Harmony(PluginGUID);

            // ── 拾荒者：变废为宝 ⇄ 潘多拉（被动 A/B）──────────────
            DrifterPassiveChoice.Patch(harmony);

            ScrapTempItemPassive.Patch(harmony);

            SalvageScrapDrops.Patch(harmony);

            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + DrifterPassiveChoice.Summary()
                + ScrapTempItemPassive.Summary()
                + SalvageScrapDrops.Summary());
        }

        public void Tick()
        {
            ScrapTempItemPassive.TryPatchPrefab();
        }
    }
}
