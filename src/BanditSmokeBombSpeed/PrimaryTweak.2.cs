/*
 * Rescales Bandit's two primary weapons through a single Harmony postfix on
 * Bandit2FirePrimaryBase.ModifyBullet, which receives the BulletAttack after the original method
 * has set it up. PrimaryPostfix chooses by the state's runtime type. The shotgun state gets its
 * damage multiplied by configured ÷ vanilla percent and its proc coefficient overwritten. The
 * rifle state gets the same kind of damage ratio plus reduced spread and bloom. The vanilla
 * percents only form the ratio, so the configured percent is reached only if they match the game's
 * own values. Init must run before Patch, and Summary reads every entry without null checks.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// M1 两把枪的伤害 / 触发系数 / 弹道偏移调整
    ///
    ///   M1 迸射  ->  EntityStates.Bandit2.Weapon.FireShotgun2（霰弹枪）
    ///                一次打出 5 颗弹丸，每颗伤害按比例缩放，触发系数直接改写
    ///
    ///   M1 轰击  ->  EntityStates.Bandit2.Weapon.Bandit2FireRifle（步枪）
    ///                一下 1 颗子弹，伤害按比例缩放，弹道偏移按倍率缩放
    /// </summary>
    public static class PrimaryTweak
    {
        // 迸射固定一次打出 5 颗弹丸
        private const int ShotgunPellets = 5;

        // ----------------------------------------------------------------------
        // 配置项
        // ----------------------------------------------------------------------
        internal static ConfigEntry<float> ShotgunDamagePercent;        // 迸射：每颗伤害百分比
        /// <summary>
        /// Used only as a divisor. Changing it changes the scaling, not the game's base value.
        /// </summary>
        internal static ConfigEntry<float> VanillaShotgunDamagePercent; // 原版每颗伤害百分比（只用来换算）
        /// <summary>
        /// An absolute value written onto each shotgun BulletAttack, not a ratio.
        /// </summary>
        internal static ConfigEntry<float> ShotgunProcCoefficient;      // 迸射触发系数

        /// <summary>
        /// The rifle's damage is scaled by this divided by VanillaRifleDamagePercent.
        /// </summary>
        internal static ConfigEntry<float> RifleDamagePercent;          // 轰击：伤害百分比
        internal static ConfigEntry<float> VanillaRifleDamagePercent;   // 原版伤害百分比（只用来换算）
        /// <summary>
        /// Square-rooted for the bullet spread values and applied in full to spreadBloomValue.
        /// </summary>
        internal static ConfigEntry<float> RifleSpreadMultiplier;       // 轰击的弹道偏移缩放

        private static ManualLogSource _log;
        /// <summary>
        /// These flags make each weapon's confirmation message appear at most once per session.
        /// </summary>
        private static bool _shotgunLogged;   // 迸射日志只打一次
        private static bool _rifleLogged;     // 轰击日志只打一次

        // ==================================================================
        // 1) 读取配置
        // ==================================================================
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            // Stored so Patch and the postfix can log. Log drops messages while this is null.
            _log = logger;

            // With the defaults, each pellet's damage is multiplied by 80 / 100 = 0.8.
            ShotgunDamagePercent = config.Bind(
                "Primary",
                "ShotgunDamagePercent",
                80f,
                "迸射（霰弹枪）每颗弹丸的伤害百分比。80 = 每段 80%（原版 100%）。\n" +
                "一次打出 5 颗，所以满命中是 5 x 80% = 400%。");

            VanillaShotgunDamagePercent = config.Bind(
                "Primary",
                "VanillaShotgunDamagePercent",
                100f,
                "迸射的原版每段伤害百分比，只用来换算缩放比例，一般不用改。");

            ShotgunProcCoefficient = config.Bind(
                "Primary",
                "ShotgunProcCoefficient",
                0.7f,
                "迸射的触发系数（影响道具触发几率）。0.7 = 每颗弹丸 70%。");

            RifleDamagePercent = config.Bind(
                "Primary",
                "RifleDamagePercent",
                380f,
                "轰击（步枪）的伤害百分比。380 = 380%（原版 330%）。");

            VanillaRifleDamagePercent = config.Bind(
                "Primary",
                "VanillaRifleDamagePercent",
                330f,
                "轰击的原版伤害百分比，只用来换算缩放比例，一般不用改。");

            // 1 leaves every spread value unchanged. Values below 1 tighten the shot and values
            // above 1 widen it.
            RifleSpreadMultiplier = config.Bind(
                "Primary",
                "RifleSpreadMultiplier",
                0.15f,
                "轰击（步枪）的弹道偏移缩放系数。1 = 保持原版；0.15 = 弹道偏移（含开火后\n" +
                "准星扩大造成的偏移）降到原版的 15%。数值越小弹道越集中。");
        }

        // ==================================================================
        // 2) 补丁挂载
        // ==================================================================
        public static void Patch(Harmony harmony)
        {
            // 一个补丁同时照顾两把枪：它们都继承自 Bandit2FirePrimaryBase，
            // 直接补 Bandit2FirePrimaryBase.ModifyBullet 即可。
            string targetTag = "Bandit2FirePrimaryBase.ModifyBullet";
            // The base-class method is patched, so one postfix covers every state that goes
            // through it.
            MethodInfo original = AccessTools.Method(
                typeof(Bandit2FirePrimaryBase),
                "ModifyBullet");
            // Looked up by name, so renaming PrimaryPostfix without updating this string breaks
            // the patch.
            MethodInfo postfix = AccessTools.Method(
                typeof(PrimaryTweak),
                "PrimaryPostfix");

            // Without the target there is nothing to patch. Both weapons then keep their
            // unmodified values.
            if (original == null)
            {
                Log(LogLevel.Error, $"补丁失败：找不到目标方法 {targetTag}");
                return;
            }

            try
            {
                // Failures while patching are logged and swallowed, so the rest of the plugin
                // keeps loading.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Info, $"补丁已挂载：{targetTag} <- {nameof(PrimaryPostfix)}()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"补丁异常：{targetTag} -- {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony fills __instance with the firing state and bulletAttack with the original
        /// method's parameter of the same name, after ModifyBullet has run.
        /// </summary>
        public static void PrimaryPostfix(Bandit2FirePrimaryBase __instance, BulletAttack bulletAttack)
        {
            if (bulletAttack == null || __instance == null) return;

            // Any other subclass of the base falls through both checks and keeps its bullet
            // unchanged.
            if (__instance is FireShotgun2)
            {
                ApplyShotgun(bulletAttack);
            }
            else if (__instance is Bandit2FireRifle)
            {
                ApplyRifle(__instance, bulletAttack);
            }
        }

        // ------------------------------------------------------------------
        // 迸射 = 5 颗弹丸：既要改每颗伤害，又要定触发系数
        // ------------------------------------------------------------------
        private static void ApplyShotgun(BulletAttack bulletAttack)
        {
            // Returns without any change, including the proc coefficient, if either damage entry
            // is missing.
            if (ShotgunDamagePercent == null || VanillaShotgunDamagePercent == null) return;

            // 按比例缩放每颗弹丸的伤害
            if (VanillaShotgunDamagePercent.Value > 0f)
            {
                // Skipped when the vanilla percent is 0 or less, to avoid dividing by zero.
                // Example: 80 / 100 turns a 10-damage pellet into 8.
                bulletAttack.damage *= ShotgunDamagePercent.Value / VanillaShotgunDamagePercent.Value;
            }

            // 直接写具体数值
            if (ShotgunProcCoefficient != null)
            {
                // Overwrites whatever proc coefficient the game set, for every pellet this
                // BulletAttack fires.
                bulletAttack.procCoefficient = ShotgunProcCoefficient.Value;
            }

            if (!_shotgunLogged)
            {
                _shotgunLogged = true;
                Log(LogLevel.Info,
                    $"M1 迸射补丁已生效：{VanillaShotgunDamagePercent.Value:0}% -> " +
                    $"{ShotgunDamagePercent.Value:0}%（x{ShotgunPellets} 颗），" +
                    $"触发系数 {(ShotgunProcCoefficient == null ? 0f : ShotgunProcCoefficient.Value):0.##}");
            }
        }

        // ------------------------------------------------------------------
        // 轰击 = 1 颗子弹，改伤害与弹道偏移（触发系数保持原版）
        // ------------------------------------------------------------------
        private static void ApplyRifle(Bandit2FirePrimaryBase instance, BulletAttack bulletAttack)
        {
            // Unlike the shotgun path, the proc coefficient is never touched here.
            if (RifleDamagePercent == null || VanillaRifleDamagePercent == null) return;

            if (VanillaRifleDamagePercent.Value > 0f)
            {
                // With the defaults the factor is 380 / 330 ≈ 1.152.
                bulletAttack.damage *= RifleDamagePercent.Value / VanillaRifleDamagePercent.Value;
            }

            // 弹道偏移：最小 / 最大散布与俯仰 / 偏航缩放一起按倍率缩小
            if (RifleSpreadMultiplier != null)
            {
                // Each of the four values is multiplied by the square root. For 0.15 that is about
                // 0.387, and a spread times a pitch or yaw scale then shrinks by 0.387 × 0.387 ≈
                // 0.15.
                float scale = (float)Math.Sqrt(RifleSpreadMultiplier.Value);
                bulletAttack.minSpread      *= scale;
                bulletAttack.maxSpread      *= scale;
                bulletAttack.spreadPitchScale *= scale;
                bulletAttack.spreadYawScale   *= scale;
            }

            // 开火后准星扩大造成的偏移（spreadBloomValue）也按同一倍率缩放
            if (instance is Bandit2FireRifle rifle)
            {
                // The bloom gets the full multiplier, not its square root. A missing entry falls
                // back to 1, which leaves the bloom as it was.
                float scale = RifleSpreadMultiplier != null ? RifleSpreadMultiplier.Value : 1f;
                // This writes to the state instance rather than to the BulletAttack, so it changes
                // the bloom that state applies after firing.
                rifle.spreadBloomValue *= scale;
            }

            if (!_rifleLogged)
            {
                _rifleLogged = true;
                Log(LogLevel.Info,
                    $"M1 轰击补丁已生效：{VanillaRifleDamagePercent.Value:0}% -> " +
                    $"{RifleDamagePercent.Value:0}%（触发系数不变）" +
                    (RifleSpreadMultiplier != null ? $"；弹道偏移 x{RifleSpreadMultiplier.Value:0.##}" : ""));
            }
        }

        // ==================================================================
        // 对外摘要
        // ==================================================================
        public static string Summary()
        {
            // The total is the per-pellet percent times the pellet count, for example 80 × 5 =
            // 400.
            return "M1 迸射：每段 " + VanillaShotgunDamagePercent.Value.ToString("0") + "% -> "
                + ShotgunDamagePercent.Value.ToString("0") + "%（" + ShotgunPellets.ToString() + " 颗共 "
                + (ShotgunDamagePercent.Value * ShotgunPellets).ToString("0") + "%），触发系数 "
                + ShotgunProcCoefficient.Value.ToString("0.##")
                + "；M1 轰击：" + VanillaRifleDamagePercent.Value.ToString("0") + "% -> "
                + RifleDamagePercent.Value.ToString("0") + "%，弹道偏移 x"
                + RifleSpreadMultiplier.Value.ToString("0.##") + "。";
        }

        private static void Log(LogLevel level, string message)
        {
            // A silent no-op until Init has stored a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
