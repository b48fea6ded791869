/*
 * Scales and void-marks the corrupted secondary's projectile right after the game initializes it.
 * When enabled, Patch installs a single postfix on ProjectileManager.InitializeProjectile. For
 * each projectile, the postfix checks the prefab name with IsTarget, multiplies the existing
 * ProjectileDamage.damage by the ratio of target to vanilla coefficient, and passes the damage
 * type through VoidDamage.MarkCombo. It also sets the Void number color. Coefficients and the name
 * pattern are read from config for every projectile, while the enabled flag also gates
 * installation in Patch.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// LorviTo：腐化形态下，鼠标右键「腐化流」的调整。
    ///
    /// 在 ProjectileManager.InitializeProjectile 之后，按预制体名识别腐化 M2 射弹：
    ///   1. 伤害倍率 = CorruptSecondaryDamageCoefficient / CorruptSecondaryVanillaDamageCoefficient，
    ///      运行时读取，乘到 ProjectileDamage.damage 上。
    ///   2. 伤害类型交给 VoidDamage.MarkCombo 标记为「虚无」伤害，数字颜色改为 DamageColorIndex.Void。
    ///
    /// 预制体名需同时包含配置的名字与 Corrupted，其它射弹不受影响。
    /// </summary>
    public static class CorruptSecondaryTweaks
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 5;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _coefficient;      // 目标倍率（CorruptSecondaryDamageCoefficient）
        private static ConfigEntry<float> _vanillaCoefficient;
        private static ConfigEntry<string> _projectileName; // 预制体名匹配（包含、大小写不敏感）

        private static ManualLogSource _log;
        private static int _diagCount;

        /// <summary>配置开关（VoidFiendTweaks.cfg → [VoidFiend]）：Init 之前为 false。</summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        /// <summary>绑定配置（[VoidFiend]，本地化标题与说明）。Init 里先调用。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "CorruptSecondaryEnabled", true,
                "是否调整腐化形态 M2「腐化流」的伤害倍率并转成「虚无」伤害。\n"
                + "false = 保持原版 1100% 普通伤害。运行期读取。");
            _coefficient = cfg.Bind(Section, "CorruptSecondaryDamageCoefficient", 16f,
                "腐化 M2 的目标伤害倍率。16 = 1600%（原版 11 = 1100%）。运行期读取。");
            _vanillaCoefficient = cfg.Bind(Section, "CorruptSecondaryVanillaDamageCoefficient", 11f,
                "腐化 M2 原版的伤害倍率，用来换算缩放比例。11 = 1100%。\n"
                + "实际乘数 = CorruptSecondaryDamageCoefficient / 这个值。运行期读取。");
            _projectileName = cfg.Bind(Section, "CorruptSecondaryProjectileName", "VoidSurvivorMegaBlaster",
                "腐化 M2 射弹预制体名（包含匹配，大小写不敏感），还必须含 Corrupted。\n"
                + "清空 = 关闭识别。运行期读取。");
        }

        /// <summary>启动日志摘要。</summary>
        public static string Summary()
        {
            if (!IsEnabled) return "腐化 M2：保持原版。";
            // With defaults this prints 1600% and a scale of 16 / 11 ≈ ×1.455.
            return "腐化 M2：" + (CoefficientValue() * 100f).ToString("0.#") + "% 虚无伤害"
                + "（缩放 ×" + RatioValue().ToString("0.###") + "）。";
        }

        /// <summary>
        /// 只挂一枚 ProjectileManager.InitializeProjectile 的后缀。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化 M2：按配置保持原版，不挂补丁。");
                return;
            }
            MethodInfo initializeProjectile = AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile");
            if (initializeProjectile == null)
            {
                Log(LogLevel.Error, "腐化 M2 补丁失败：取不到 ProjectileManager.InitializeProjectile。");
                return;
            }

            // As a postfix this runs after the game has filled in the projectile's components, so
            // the damage it multiplies is already the computed value.
            harmony.Patch(initializeProjectile, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(CorruptSecondaryTweaks), nameof(InitializeProjectilePostfix))));
            Log(LogLevel.Info, "补丁已挂载：ProjectileManager.InitializeProjectile <- CorruptSecondaryTweaks.InitializeProjectilePostfix（腐化 M2 虚无伤害）");
        }

        /// <summary>InitializeProjectile 后缀：把配置写进腐化 M2 炸弹的 ProjectileDamage。</summary>
        public static void InitializeProjectilePostfix(
            ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            // IsEnabled is checked per projectile as well, so turning the option off after
            // patching stops the scaling.
            if (!IsEnabled || projectileController == null) return;

            GameObject prefab = fireProjectileInfo.projectilePrefab;
            // The name checked is the prefab's from the fire info, not the spawned instance's.
            if (prefab == null || !IsTarget(prefab.name)) return;

            ProjectileDamage damage = projectileController.GetComponent<ProjectileDamage>();
            if (damage == null) return;

            // Example: damage 100 with the default 16 / 11 ratio becomes about 145.45.
            float ratio = RatioValue();
            float before = damage.damage;
            // The ratio multiplies whatever damage the projectile already carries, so other
            // changes made earlier in initialization are scaled too.
            damage.damage *= ratio;

            // 伤害类型标记为虚无，数字改用 Void 配色。
            damage.damageType = VoidDamage.MarkCombo(damage.damageType);
            damage.damageColorIndex = DamageColorIndex.Void;
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info,
                    "腐化 M2 诊断 #" + _diagCount + "：「" + prefab.name + "」伤害 " + before.ToString("0.##")
                    + " → " + damage.damage.ToString("0.##") + "（×" + ratio.ToString("0.###") + "），已标记虚无。");
            }
        }

        private static bool IsTarget(string prefabName)
        {
            string pattern = _projectileName != null ? _projectileName.Value : null;
            // An empty pattern matches nothing, which switches recognition off without disabling
            // the module.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(prefabName)) return false;
            // Case-insensitive substring match; the default pattern matches any prefab name
            // containing it, in any casing.
            if (prefabName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) < 0) return false;
            // 名字同时要含 Corrupted：只圈腐化形态的 M2 炸弹。
            return prefabName.IndexOf("Corrupted", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static float CoefficientValue()
        {
            float value = _coefficient != null ? _coefficient.Value : 16f;
            // Zero or negative targets fall back to 16, so the ratio stays positive.
            return value > 0f ? value : 16f;
        }

        private static float VanillaCoefficientValue()
        {
            float value = _vanillaCoefficient != null ? _vanillaCoefficient.Value : 11f;
            // Example: a configured 0 yields 16 / 11 instead of a division by zero.
            return value > 0.01f ? value : 11f; // 防护：0 / 负数会让缩放比除零或反向
        }

        private static float RatioValue()
        {
            // The ratio is recomputed on every call, so config edits apply to the next projectile.
            return CoefficientValue() / VanillaCoefficientValue();
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
