/*
 * Retunes the bandit's two primary attacks with one Harmony postfix on
 * Bandit2FirePrimaryBase.ModifyBullet, which edits the BulletAttack after the game has filled it
 * in. PrimaryPostfix dispatches on the concrete state type. FireShotgun2 goes to ApplyShotgun,
 * which scales damage and overwrites the proc coefficient. Bandit2FireRifle goes to ApplyRifle,
 * which scales damage and shrinks both the bullet spread and the state's spreadBloomValue. Damage
 * is scaled by the ratio of a configured percent to a configured vanilla percent. The Apply
 * methods return early on entries that Init has not bound yet.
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
    /// 盗贼 M1 调整：
    ///
    ///   · 迸射（霰弹枪 FireShotgun2）：每颗弹丸伤害按配置比例缩放，触发系数设为
    ///     配置值（默认 0.6）。一次开火出 5 颗弹丸。
    ///
    ///   · 轰击（步枪 Bandit2FireRifle）：伤害 380%（原版 330%）；弹道偏移 x0.15
    ///     —— 连同基础偏移一起缩放，开火后累积的准星扩大（spreadBloomValue）
    ///     也一并缩小。
    /// </summary>
    public static class PrimaryTweak
    {
        // ---- 迸射 ----
        private const int ShotgunPellets = 5;

        // ---- 配置项 ----
        internal static ConfigEntry<float> ShotgunDamagePercent;
        /// <summary>
        /// Used only as the divisor for ShotgunDamagePercent; at 0 or below, damage scaling is
        /// skipped while the proc coefficient is still set.
        /// </summary>
        internal static ConfigEntry<float> VanillaShotgunDamagePercent;
        internal static ConfigEntry<float> ShotgunProcCoefficient;
        internal static ConfigEntry<float> RifleDamagePercent;
        /// <summary>
        /// Example: 380 / 330 ≈ 1.15 raises the shot's damage by about 15%; at 0 or below, damage
        /// scaling is skipped while the spread changes still apply.
        /// </summary>
        internal static ConfigEntry<float> VanillaRifleDamagePercent;
        /// <summary>
        /// Applied as is to spreadBloomValue, and as its square root to the four BulletAttack
        /// spread fields.
        /// </summary>
        internal static ConfigEntry<float> RifleSpreadMultiplier;

        private static ManualLogSource _log;
        /// <summary>
        /// One-shot flags, so each branch logs its settings only on its first use.
        /// </summary>
        private static bool _shotgunLogged;
        private static bool _rifleLogged;

        /// <summary>
        /// Binds six entries in the Primary section; the two vanilla entries serve only as divisors
        /// for the damage ratios.
        /// </summary>
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            ShotgunDamagePercent = config.Bind("Primary", "ShotgunDamagePercent", 100f,
                "迸射（霰弹枪）每颗弹丸的伤害百分比。100 = 每段 100%（与原版相同）。\n" +
                "一次打出 5 颗，所以满命中是 5 x 100% = 500%。");

            VanillaShotgunDamagePercent = config.Bind("Primary", "VanillaShotgunDamagePercent", 100f,
                "迸射的原版每段伤害百分比，只用来换算缩放比例，一般不用改。");

            ShotgunProcCoefficient = config.Bind("Primary", "ShotgunProcCoefficient", 0.6f,
                "迸射的触发系数（影响道具触发几率）。0.6 = 每颗弹丸 60%。");

            RifleDamagePercent = config.Bind("Primary", "RifleDamagePercent", 380f,
                "轰击（步枪）的伤害百分比。380 = 380%（原版 330%）。");

            VanillaRifleDamagePercent = config.Bind("Primary", "VanillaRifleDamagePercent", 330f,
                "轰击的原版伤害百分比，只用来换算缩放比例，一般不用改。");

            RifleSpreadMultiplier = config.Bind("Primary", "RifleSpreadMultiplier", 0.15f,
                "轰击（步枪）的弹道偏移缩放系数。1 = 保持原版；0.15 = 弹道偏移（含开火后\n" +
                "准星扩大造成的偏移）降到原版的 15%。数值越小弹道越集中。");
        }

        public static void Patch(Harmony harmony)
        {
            // ----- 迸射 / 轰击 的逐弹丸命中伤害与弹道 -----
            string targetTag = "Bandit2FirePrimaryBase.ModifyBullet";
            MethodInfo target = AccessTools.Method(typeof(Bandit2FirePrimaryBase), "ModifyBullet");
            MethodInfo patch = AccessTools.Method(typeof(PrimaryTweak), "PrimaryPostfix");

            // When the target is missing, a warning is logged and both primaries stay vanilla.
            if (target == null)
            {
                Log(LogLevel.Warning, "补丁失败：找不到目标方法 " + targetTag);
                return;
            }

            try
            {
                // 等 ModifyBullet 设置好 BulletAttack 之后再改，所以补丁放在它执行完之后。
                harmony.Patch(target, postfix: new HarmonyMethod(patch));
                Log(LogLevel.Info, "补丁已挂载：" + targetTag + " <- PrimaryPostfix()");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "补丁异常：" + targetTag + " -- " + e.Message);
            }
        }

        /// <summary>
        /// ModifyBullet 之后运行。
        /// 迸射：每颗伤害按配置比例缩放，触发系数设为配置值。
        /// 轰击：伤害按比例缩放；弹道偏移与开火后累积的准星扩大一起缩小。
        /// </summary>
        public static void PrimaryPostfix(Bandit2FirePrimaryBase __instance, BulletAttack bulletAttack)
        {
            if (bulletAttack == null || __instance == null) return;

            // The shotgun branch returns early, so a state goes through at most one branch, and
            // any other subclass of the base passes through unchanged.
            FireShotgun2 shotgun = __instance as FireShotgun2;
            if (shotgun != null)
            {
                ApplyShotgun(bulletAttack);
                return;
            }

            Bandit2FireRifle rifle = __instance as Bandit2FireRifle;
            if (rifle != null)
            {
                ApplyRifle(__instance, bulletAttack);
            }
        }

        private static void ApplyShotgun(BulletAttack bulletAttack)
        {
            if (ShotgunDamagePercent == null || VanillaShotgunDamagePercent == null) return;

            // 每颗伤害按配置比例缩放。
            if (VanillaShotgunDamagePercent.Value > 0f)
            {
                // Example: 150 configured against 100 vanilla multiplies the damage by 1.5, and
                // the default 100 / 100 leaves it unchanged.
                bulletAttack.damage *= ShotgunDamagePercent.Value / VanillaShotgunDamagePercent.Value;
            }

            // 迸射触发道具的几率改小一些。
            if (ShotgunProcCoefficient != null)
            {
                // The value is overwritten rather than scaled, so the game's own coefficient is
                // discarded.
                bulletAttack.procCoefficient = ShotgunProcCoefficient.Value;
            }

            if (!_shotgunLogged)
            {
                _shotgunLogged = true;
                // ShotgunPellets only feeds this log text and Summary and has no effect on how
                // many pellets are fired.
                Log(LogLevel.Info, string.Format("M1 迸射补丁已生效：{0:0}% -> ", VanillaShotgunDamagePercent.Value) +
                                   string.Format("{0:0}%（x{1} 颗），", ShotgunDamagePercent.Value, ShotgunPellets) +
                                   string.Format("触发系数 {0:0.##}",
                                       ShotgunProcCoefficient == null ? 0f : ShotgunProcCoefficient.Value));
            }
        }

        private static void ApplyRifle(Bandit2FirePrimaryBase instance, BulletAttack bulletAttack)
        {
            if (RifleDamagePercent == null || VanillaRifleDamagePercent == null) return;

            // 伤害 330% -> 380%。
            if (VanillaRifleDamagePercent.Value > 0f)
            {
                bulletAttack.damage *= RifleDamagePercent.Value / VanillaRifleDamagePercent.Value;
            }

            // 弹道偏移（基础偏移）。
            if (RifleSpreadMultiplier != null)
            {
                // All four spread fields share one factor, the square root of the multiplier, since
                // angle and axis scale compound; the spread keeps its shape and its size shrinks to
                // the multiplier, e.g. 15% at 0.15.
                float mul = (float)Math.Sqrt(RifleSpreadMultiplier.Value);
                // With 0.15, mul = sqrt(0.15) ≈ 0.387, which is applied to each of these four
                // fields.
                bulletAttack.minSpread *= mul;
                bulletAttack.maxSpread *= mul;
                bulletAttack.spreadPitchScale *= mul;
                bulletAttack.spreadYawScale *= mul;
            }

            // 单发（Bandit2FireRifle）开火后的准星扩大偏移。
            Bandit2FireRifle rifle = instance as Bandit2FireRifle;
            if (rifle != null)
            {
                float mul = RifleSpreadMultiplier != null ? RifleSpreadMultiplier.Value : 1f;
                rifle.spreadBloomValue *= mul;
            }

            if (!_rifleLogged)
            {
                _rifleLogged = true;
                Log(LogLevel.Info, string.Format("M1 轰击补丁已生效：{0:0}% -> ", VanillaRifleDamagePercent.Value) +
                                   string.Format("{0:0}%（触发系数不变）", RifleDamagePercent.Value) +
                                   (RifleSpreadMultiplier != null
                                       ? string.Format("；弹道偏移 x{0:0.##}", RifleSpreadMultiplier.Value)
                                       : ""));
            }
        }

        /// <summary>
        /// Reads every entry's Value directly, so it expects Init to have bound all six entries
        /// first.
        /// </summary>
        public static string Summary()
        {
            return "M1 迸射：每段 " + VanillaShotgunDamagePercent.Value.ToString("0") + "% -> " +
                   ShotgunDamagePercent.Value.ToString("0") + "%（" + ShotgunPellets.ToString() + " 颗共 " +
                   (ShotgunDamagePercent.Value * ShotgunPellets).ToString("0") + "%），触发系数 " +
                   ShotgunProcCoefficient.Value.ToString("0.##") + "；" +
                   "M1 轰击：" + VanillaRifleDamagePercent.Value.ToString("0") + "% -> " +
                   RifleDamagePercent.Value.ToString("0") + "%，弹道偏移 x" +
                   RifleSpreadMultiplier.Value.ToString("0.##") + "。";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
