/*
 * Sets up every Commando change from one entry point. Init stores the config and logger and hands
 * them to each feature's Init so its settings are bound. It then creates a single Harmony instance
 * keyed by PluginGUID and passes it to each feature's Patch. Every setting is bound before any
 * patch is applied, so patched methods already have their config entries the first time they run.
 * Tick only forwards to the hollow-point passive's Tick.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 斯帕克勒幸存者二次开发模块（特工 / Commando）。
    /// 自定义被动「空尖弹」、M2「相位子弹」的调整，以及 R「火力压制」攻速 +50% 与子弹数 6 → 9 的调整。
    /// </summary>
    internal class CommandoModule
    {
        public const string PluginGUID = "com.obbenor.rallatra.commando";
        public const string PluginName = "SparkleCommandoTweaks";
        public const string PluginVersion = "1.25.0";

        private ConfigFile Config;
        internal ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            CommandoHollowPointPassive.Init(Config, Logger);
            // The icon is loaded right after the passive's Init and before any patch is applied.
            CommandoHollowPointPassive.LoadIcon();

            CommandoPhaseRoundTweaks.Init(Config, Logger);
            // This feature takes only the logger, so it binds no config entries here.
            CommandoBarrageBonusAttack.Init(Logger);
            CommandoGrenadeTweaks.Init(Config, Logger);
            CommandoSabotageChainLightning.Init(Logger);
            CommandoGrenadeTrajectory.Init(Config, Logger);
            CommandoGrenadeAim.Init(Config, Logger);
            CommandoBarrageTweaks.Init(Config, Logger);       // R「火力压制」攻速 ×1.5、子弹数 6 → 9
            CommandoDodgeInvulnerability.Init(Config, Logger);
            CommandoDodgeDistance.Init(Config, Logger);
            CommandoDodgeSprint.Init(Config, Logger);
            CommandoDodgeHorizontal.Init(Config, Logger);

            // One Harmony instance owns every patch, so all of them share PluginGUID as their id.
            var harmony = new Harmony(PluginGUID);
            CommandoHollowPointPassive.Patch(harmony);
            CommandoPhaseRoundTweaks.Patch(harmony);
            CommandoBarrageBonusAttack.Patch(harmony);
            CommandoGrenadeTweaks.Patch(harmony);
            CommandoSabotageChainLightning.Patch(harmony);
            CommandoGrenadeAim.Patch(harmony);
            CommandoBarrageTweaks.Patch(harmony);
            CommandoDodgeInvulnerability.Patch(harmony);
            CommandoDodgeDistance.Patch(harmony);
            CommandoDodgeSprint.Patch(harmony);                      // 战术俯冲内不再清除冲刺
            CommandoDodgeHorizontal.Patch(harmony);

            // The startup summary joins fixed text with Summary() results from three features, so
            // it must run after their Init calls.
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。被动「空尖弹」（攻击有几率使敌人流血，3 秒内 240% 伤害，受触发系数影响）" +
                $"{CommandoHollowPointPassive.Summary()} + M2「相位子弹」连发两枚且射弹速度 +100%（描述已同步） + " +
                "替代 R「碎片击伤手雷」碰撞即引爆、爆炸后追加 3 次 70% 伤害（proc=1） + " +
                "替代 R「蓄意破坏」爆炸后甩出与等离子弹一致的连锁闪电" +
                $"{CommandoGrenadeTrajectory.Summary()}" +
                $"{CommandoGrenadeAim.Summary()}" +
                $" + R「火力压制」攻速收益 ×1.5（仅射击间隔）且子弹数 6 → 9 + " +
                "R「火力压制」每 6 发子弹追加一次当前 M2 的单次攻击 + " +
                "默认 Shift「战术俯冲」给予自身 0.5 秒无敌且位移 ×1.5，且不再清除冲刺状态，且完全水平移动。");
        }

        public void Tick()
        {
            CommandoHollowPointPassive.Tick();
        }
    }
}
