/*
 * Wires up every FalseSon feature class. Init first hands the shared ConfigFile and logger to each
 * class so it can bind its config entries. It then creates one Harmony instance, runs each class's
 * Patch through SafePatch, and logs one Info line that joins every class's Summary text. The Init
 * calls must come before the Patch calls, because Patch methods such as GrowthByLevel.Patch read
 * those bound entries to decide whether to hook anything. Tick is a separate per-frame entry that
 * only forwards to two classes, and nothing in this file calls it.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NorneTec
{
    /// <summary>
    /// 虚伪真王（FalseSon）专属补丁的统一入口模块。
    /// 这里自行声明 PluginGUID 并自行调用 new Harmony(...) 挂补丁。
    /// </summary>
    internal class FalseSonModule
    {
        /// <summary>
        /// Used as the Harmony instance id below, so every hook attached through this module shares
        /// this one owner id.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.falseson";
        public const string PluginName = "NorneTec";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Both fields stay null until Init runs, so SafePatch and the final log line depend on
        /// Init having been called first.
        /// </summary>
        private ConfigFile Config;
        private ManualLogSource Logger;

        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // Each Init only stores the logger and binds config keys, and nothing is hooked yet.
            // If a class's Init is skipped, its entries stay null and the shown classes fall back
            // to their defaults, for example enabled.
            ChargedSlamCharge.Init(Config, Logger);
            SlamAirNoHop.Init(Config, Logger);
            LunarStakeSprint.Init(Config, Logger);
            StepBrothersHitRefund.Init(Config, Logger);
            StepBrothersDamage.Init(Config, Logger);
            GrowthByLevel.Init(Config, Logger);
            GrowthTamperingStats.Init(Config, Logger);
            LunarSpikesDump.Init(Config, Logger);
            LunarSpikesLuminousShot.Init(Config, Logger);
            LunarSpikesCooldown.Init(Config, Logger);
            // SharedStrikeCounter gets only the logger and has no Patch call below, but it still
            // contributes a Summary fragment.
            SharedStrikeCounter.Init(Logger);
            LaserFatherStrike.Init(Config, Logger);
            LaserFatherAttack.Init(Config, Logger);
            ClubSwingAirRelease.Init(Config, Logger);
            StepBrothersAutoSlam.Init(Config, Logger);
            LaserFatherNoSlow.Init(Config, Logger);
            ChargedSlamRework.Init(Config, Logger);
            LaserFatherProc.Init(Config, Logger);
            LaserFatherAutoLock.Init(Config, Logger);
            LaserBurstDamage.Init(Config, Logger);
            ChargedSlamStun.Init(Config, Logger);
            ChargedSlamIcon.Init(Config, Logger);
            MeridiansWillCooldown.Init(Config, Logger);
            MeridiansWillStrike.Init(Config, Logger);
            ChargedSlamLightning.Init(Config, Logger);
            ClubSwingTweak.Init(Config, Logger);
            SlamFallDamageImmunity.Init(Config, Logger);
            StepBrothersGrowthCooldown.Init(Config, Logger);
            MaulChargeStock.Init(Config, Logger);
            LaserBurstGrowthCooldown.Init(Config, Logger);
            // Like SharedStrikeCounter, this Init takes no ConfigFile, but this class is patched
            // below.
            LaserBurstRefundKeepRecharge.Init(Logger);

            // One Harmony instance is shared by all of the patches that follow.
            Harmony harmony = new Harmony(PluginGUID);

            // 每块补丁单独包一层 try/catch：某一块挂载时抛异常只让那一块失效，记一条 Error 日志，
            // 不会逃出本方法、连累其它补丁。
            SafePatch(harmony, "蓄力时间", h => ChargedSlamCharge.Patch(h));
            // SafePatch never unpatches, so if a class's Patch throws partway, the hooks it
            // attached before the throw stay active and only the rest of that class is skipped.
            SafePatch(harmony, "空中释放取消小跳", h => SlamAirNoHop.Patch(h));
            SafePatch(harmony, "月之尖桩边跑边用", h => LunarStakeSprint.Patch(h));
            SafePatch(harmony, "兄弟之路命中返还", h => StepBrothersHitRefund.Patch(h));
            SafePatch(harmony, "兄弟之路伤害", h => StepBrothersDamage.Patch(h));
            SafePatch(harmony, "成长分段", h => GrowthByLevel.Patch(h));
            SafePatch(harmony, "成长属性加成", h => GrowthTamperingStats.Patch(h));
            SafePatch(harmony, "月之刺打空层数", h => LunarSpikesDump.Patch(h));
            SafePatch(harmony, "月之刺发光弹丸", h => LunarSpikesLuminousShot.Patch(h));
            SafePatch(harmony, "月之刺冷却", h => LunarSpikesCooldown.Patch(h));
            SafePatch(harmony, "父之激光落雷", h => LaserFatherStrike.Patch(h));
            SafePatch(harmony, "父之激光期间出手", h => LaserFatherAttack.Patch(h));
            SafePatch(harmony, "空中蓄力释放", h => ClubSwingAirRelease.Patch(h));
            SafePatch(harmony, "兄弟之路自动放重击", h => StepBrothersAutoSlam.Patch(h));
            SafePatch(harmony, "父之激光减速", h => LaserFatherNoSlow.Patch(h));
            SafePatch(harmony, "蓄力重击重做", h => ChargedSlamRework.Patch(h));
            SafePatch(harmony, "父之激光触发系数", h => LaserFatherProc.Patch(h));
            SafePatch(harmony, "父之激光自动锁定", h => LaserFatherAutoLock.Patch(h));
            SafePatch(harmony, "激光迸射伤害倍率", h => LaserBurstDamage.Patch(h));
            SafePatch(harmony, "蓄力猛击眩晕", h => ChargedSlamStun.Patch(h));
            SafePatch(harmony, "重击图标", h => ChargedSlamIcon.Patch(h));
            SafePatch(harmony, "子午线意志冷却", h => MeridiansWillCooldown.Patch(h));
            SafePatch(harmony, "子午线意志落雷", h => MeridiansWillStrike.Patch(h));
            SafePatch(harmony, "蓄力猛击落雷", h => ChargedSlamLightning.Patch(h));
            SafePatch(harmony, "轻击倍率", h => ClubSwingTweak.Patch(h));
            SafePatch(harmony, "蓄力坠落免疫", h => SlamFallDamageImmunity.Patch(h));
            SafePatch(harmony, "兄弟之路冷却", h => StepBrothersGrowthCooldown.Patch(h));
            SafePatch(harmony, "槌充能层数", h => MaulChargeStock.Patch(h));
            SafePatch(harmony, "激光迸射冷却", h => LaserBurstGrowthCooldown.Patch(h));
            SafePatch(harmony, "激光迸射补层保留冷却", h => LaserBurstRefundKeepRecharge.Patch(h));

            // The shown Summary methods each return a short bracketed fragment that begins with a
            // space, so concatenating them gives one readable line. A disabled feature still
            // contributes its own "vanilla" fragment.
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。" +
                           $"{ChargedSlamCharge.Summary()}" +
                           $"{SlamAirNoHop.Summary()}" +
                           $"{LunarStakeSprint.Summary()}" +
                           $"{StepBrothersHitRefund.Summary()}" +
                           $"{StepBrothersDamage.Summary()}" +
                           $"{GrowthByLevel.Summary()}" +
                           $"{GrowthTamperingStats.Summary()}" +
                           $"{LunarSpikesDump.Summary()}" +
                           $"{LunarSpikesLuminousShot.Summary()}" +
                           $"{LunarSpikesCooldown.Summary()}" +
                           $"{SharedStrikeCounter.Summary()}" +
                           $"{LaserFatherStrike.Summary()}" +
                           $"{LaserFatherAttack.Summary()}" +
                           $"{ClubSwingAirRelease.Summary()}" +
                           $"{StepBrothersAutoSlam.Summary()}" +
                           $"{LaserFatherNoSlow.Summary()}" +
                           $"{ChargedSlamRework.Summary()}" +
                           $"{LaserFatherProc.Summary()}" +
                           $"{LaserFatherAutoLock.Summary()}" +
                           $"{LaserBurstDamage.Summary()}" +
                           $"{ChargedSlamStun.Summary()}" +
                           $"{ChargedSlamIcon.Summary()}" +
                           $"{MeridiansWillCooldown.Summary()}" +
                           $"{MeridiansWillStrike.Summary()}" +
                           $"{ChargedSlamLightning.Summary()}" +
                           $"{ClubSwingTweak.Summary()}" +
                           $"{SlamFallDamageImmunity.Summary()}" +
                           $"{StepBrothersGrowthCooldown.Summary()}" +
                           $"{MaulChargeStock.Summary()}" +
                           $"{LaserBurstGrowthCooldown.Summary()}" +
                           $"{LaserBurstRefundKeepRecharge.Summary()}");
        }

        /// <summary>
        /// 包住单个补丁的「挂载」步骤：失败只记 Error 并继续（见 Init 里的说明）。
        /// </summary>
        private void SafePatch(Harmony harmony, string label, System.Action<Harmony> patch)
        {
            // Only the delegate is guarded. The catch logs the exception type and message under
            // the given label and then returns, so the caller moves on to the next patch.
            try
            {
                patch(harmony);
            }
            catch (System.Exception ex)
            {
                Logger.LogError($"{PluginName}：「{label}」补丁挂载失败（跳过，不影响其它补丁）：{ex.GetType().Name} {ex.Message}");
            }
        }

        /// <summary>
        /// Forwards a frame tick to ChargedSlamIcon and then SlamFallDamageImmunity; no other class
        /// gets a Tick here.
        /// </summary>
        public void Tick()
        {
            ChargedSlamIcon.Tick();
            SlamFallDamageImmunity.Tick();
        }
    }
}
