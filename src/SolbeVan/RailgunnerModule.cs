/*
 * Sets up the plugin's railgunner feature modules from one shared config and logger. Init first
 * runs the modules' Init methods, then creates one Harmony instance and runs their Patch methods.
 * Each call is wrapped in Safe, so a failure is logged and the rest still run. The Init pass comes
 * first so Patch methods can read their bound config entries. It ends by logging the version and
 * each module's summary text, while Tick and FixedTick forward periodic calls to the few modules
 * that need them.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SolbeVan
{
    internal class RailgunnerModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.railgunner";
        public const string PluginName = "SolbeVan";
        public const string PluginVersion = "1.28.14";

        private ConfigFile Config;
        private ManualLogSource Logger;

        // 每个补丁独立 try/catch：某个补丁抛异常时，
        // 绝不能连带卡死同插件里其它补丁。
        private void Safe(string label, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.LogError("SolbeVan：「" + label + "」失败（其余补丁继续）—— "
                        + e.GetType().Name + " " + e.Message);
            }
        }

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Not every module takes both steps: GrayscaleFilter, TimeStopSound and
            // AttackRecoveryReset only initialize here, while TimeStop only patches.
            Safe("极性力场 初始化", () => PolarField.Init(Config, Logger));
            Safe("HH44 射速 初始化", () => HH44FireRate.Init(Config, Logger));
            Safe("HH44 伤害 初始化", () => HH44Damage.Init(Logger));
            Safe("HH44 攻速 初始化", () => HH44AttackSpeed.Init(Config, Logger));
            Safe("HH44 暴击伤害 初始化", () => HH44CritDamage.Init(Config, Logger));
            Safe("HH44 瞄准镜 初始化", () => HH44Scope.Init(Config, Logger));
            Safe("低温充能 初始化", () => CryochargeFrost.Init(Config, Logger));
            Safe("攻击恢复 初始化", () => AttackRecoveryReset.Init(Config, Logger));
            Safe("瞬开镜 初始化", () => InstantScope.Init(Config, Logger));
            Safe("灰度滤镜 初始化", () => GrayscaleFilter.Init(Config, Logger));
            Safe("时间停止音效 初始化", () => TimeStopSound.Init(Config, Logger));
            Safe("瞄准镜预热 初始化", () => ScopeWarmup.Init(Config, Logger));
            Safe("磁轨暴击转化 初始化", () => RailgunnerCritConversion.Init(Config, Logger));

            // All patches share this single Harmony instance, identified by PluginGUID.
            var harmony = new Harmony(PluginGUID);
            Safe("极性力场 补丁", () => PolarField.Patch(harmony));
            Safe("时间停止 补丁", () => TimeStop.Patch(harmony));
            Safe("HH44 射速 补丁", () => HH44FireRate.Patch(harmony));
            Safe("HH44 伤害 补丁", () => HH44Damage.Patch(harmony));
            Safe("HH44 攻速 补丁", () => HH44AttackSpeed.Patch(harmony));
            Safe("HH44 暴击伤害 补丁", () => HH44CritDamage.Patch(harmony));
            Safe("HH44 瞄准镜 补丁", () => HH44Scope.Patch(harmony));
            Safe("低温充能 补丁", () => CryochargeFrost.Patch(harmony));
            Safe("瞬开镜 补丁", () => InstantScope.Patch(harmony));
            Safe("瞄准镜预热 补丁", () => ScopeWarmup.Patch(harmony));
            Safe("磁轨暴击转化 补丁", () => RailgunnerCritConversion.Patch(harmony));

            // Summary strings are appended directly, and a disabled feature can add an empty
            // string, as RailgunnerCritConversion.Summary does.
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + PolarField.Summary() + HH44FireRate.Summary() + HH44Damage.Summary() + HH44AttackSpeed.Summary()
                + HH44Scope.Summary() + CryochargeFrost.Summary() + AttackRecoveryReset.Summary()
                + InstantScope.Summary() + HH44CritDamage.Summary() + TimeStopSound.Summary()
                + ScopeWarmup.Summary() + RailgunnerCritConversion.Summary());
        }

        /// <summary>
        /// Tick covers PolarField's cooldown patch attempt and the two scope modules. FixedTick
        /// drives only PolarField.
        /// </summary>
        public void Tick()
        {
            PolarField.TryPatchCooldown();
            HH44Scope.Tick();
            ScopeWarmup.Tick();
        }

        public void FixedTick()
        {
            PolarField.Tick();
        }
    }
}
