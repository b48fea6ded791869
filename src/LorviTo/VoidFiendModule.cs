/*
 * Wires up the corrupt-form adjustments in three phases. Init first hands the config and logger to
 * every feature, then installs all Harmony patches under one Harmony instance, then logs one
 * status line built from each feature's Summary. Tick forwards to the features that keep per-frame
 * state.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LorviTo
{
    /// <summary>
    /// 腐化流各项调整的入口：读取配置、挂载补丁，并每帧推进需要计时的部分。
    /// </summary>
    internal class VoidFiendModule
    {
        /// <summary>
        /// Also serves as the Harmony instance id for every patch installed below.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.voidfiend";
        public const string PluginName = "LorviTo";
        public const string PluginVersion = "1.2.2";

        ConfigFile Config;
        ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Every Init runs before any Patch, because some Patch methods read their setting to
            // decide whether to install at all (VoidDamage.Patch does).
            FloodCollapse.Init(Config, Logger);
            FloodIndependentWeapon.Init(Config, Logger);
            FloodChargeTime.Init(Config, Logger);
            CorruptModeStats.Init(Config, Logger);
            PrimaryFireRate.Init(Config, Logger);
            CorruptPrimaryTweaks.Init(Config, Logger);
            CorruptSecondaryTweaks.Init(Config, Logger);
            VoidDamage.Init(Config, Logger);
            CorruptionMinimum.Init(Config, Logger);
            CorruptFormRegen.Init(Config, Logger);
            VoidSelfDamage.Init(Logger);
            CorruptSuppressTweaks.Init(Config, Logger);
            CorruptSuppressStock.Init(Config, Logger);

            // FloodCollapse and CorruptionMinimum are only initialized here and get no Patch call.
            Harmony harmony = new Harmony(PluginGUID);
            FloodIndependentWeapon.Patch(harmony);
            FloodChargeTime.Patch(harmony);
            CorruptModeStats.Patch(harmony);
            PrimaryFireRate.Patch(harmony);
            VoidDamage.Patch(harmony);
            CorruptFormRegen.Patch(harmony);
            VoidSelfDamage.Patch(harmony);
            CorruptPrimaryTweaks.Patch(harmony);
            CorruptSecondaryTweaks.Patch(harmony);
            CorruptSuppressTweaks.Patch(harmony);
            CorruptSuppressStock.Patch(harmony);

            // Summaries are concatenated in this order; FloodCollapse contributes none.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。「腐化流瓦解：停用」"
                + FloodIndependentWeapon.Summary()
                + FloodChargeTime.Summary()
                + CorruptModeStats.Summary()
                + PrimaryFireRate.Summary()
                + VoidDamage.Summary()
                + CorruptPrimaryTweaks.Summary()
                + CorruptSecondaryTweaks.Summary()
                + CorruptionMinimum.Summary()
                + CorruptFormRegen.Summary()
                + VoidSelfDamage.Summary()
                + CorruptSuppressTweaks.Summary()
                + CorruptSuppressStock.Summary());
        }

        /// <summary>
        /// Meant to run once per frame: VoidSelfDamage.Tick advances its timers by Time.deltaTime
        /// and does nothing off the server.
        /// </summary>
        public void Tick()
        {
            CorruptionMinimum.Tick();
            CorruptFormRegen.Tick();
            CorruptSuppressTweaks.Tick();
            CorruptSuppressStock.Tick();
            VoidSelfDamage.Tick();
        }
    }
}
