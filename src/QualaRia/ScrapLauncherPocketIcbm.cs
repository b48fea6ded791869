/*
 * Makes the DLC1 MoreMissile item affect MUL-T's scrap launcher by hooking
 * FireGrenadeLauncher.ModifyProjectileInfo, the step that prepares each grenade's
 * FireProjectileInfo. Init must run before Patch, because Patch reads the enabled flag once to
 * decide whether to install the postfix. On each shot the postfix reads the owner's item stack,
 * multiplies the main projectile's damage by the missile multiplier, and fires two extra
 * projectiles yawed left and right by the configured spread. The config accessors fall back to
 * defaults when Init has not run, and only the first few boosted shots are logged.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Toolbot;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 碎片发射器（GrenadeLauncher，主技能）× 袖珍型洲际导弹（DLC1 More Missile）。
    /// 在 FireGrenadeLauncher.ModifyProjectileInfo 之后额外发射两枚，并把主弹伤害乘上导弹倍率。
    /// </summary>
    public static class ScrapLauncherPocketIcbm
    {
        private const string Section = "Toolbot";
        private const float DefaultSpread = 15f;
        /// <summary>
        /// Number of boosted shots that get a log line; _diagCount counts up to it and is never
        /// reset, so only the first three shots are logged.
        /// </summary>
        private const int DiagnosticCount = 3;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _spread;
        private static ManualLogSource _log;
        private static int _diagCount;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section,
                "ScrapLauncherPocketIcbmEnabled",
                true,
                "碎片发射器（MUL-T 主技能）是否受「袖珍型洲际导弹」影响：持有该物品时每次开火额外发射 2 枚导弹，且伤害 × 导弹倍率。");
            _spread = cfg.Bind(
                Section,
                "ScrapLauncherPocketIcbmSpread",
                DefaultSpread,
                "额外两枚导弹相对主弹的扩散角（度），原版导弹类物品用的是 45。");
        }

        public static void Patch(Harmony harmony)
        {
            // The flag is read once here: if it is off at this point, the postfix is never
            // installed, so turning it on later has no effect.
            if (!Enabled)
            {
                Log(LogLevel.Info, "碎片发射器「袖珍型洲际导弹」联动：按配置未启用。");
                return;
            }

            MethodInfo target = AccessTools.Method(
                typeof(FireGrenadeLauncher), "ModifyProjectileInfo");
            if (target == null)
            {
                Log(LogLevel.Error,
                    "碎片发射器「袖珍型洲际导弹」联动补丁失败：取不到 FireGrenadeLauncher.ModifyProjectileInfo。");
                return;
            }
            MethodInfo post = AccessTools.Method(
                typeof(ScrapLauncherPocketIcbm), "ModifyProjectileInfoPostfix");
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Log(LogLevel.Info,
                "碎片发射器「袖珍型洲际导弹」联动补丁已挂载：额外 2 枚导弹，扩散 ±"
                + Spread().ToString("0") + " 度，伤害倍率走原版 MissileUtils。");
        }

        public static string Summary()
        {
            if (!Enabled)
            {
                return "碎片发射器洲际导弹联动：关闭。";
            }
            return "碎片发射器洲际导弹联动：开启（+2 枚，±"
                + Spread().ToString("0") + " 度）；";
        }

        public static void ModifyProjectileInfoPostfix(object __instance, ref FireProjectileInfo fireProjectileInfo)
        {
            // The flag is checked again on every shot, so switching the option off after the patch
            // is installed stops the extra missiles.
            if (!Enabled)
            {
                return;
            }
            try
            {
                CharacterBody body = OwnerBody(fireProjectileInfo.owner);
                if (body == null || body.inventory == null)
                {
                    return;
                }
                ItemDef item = DLC1Content.Items.MoreMissile;
                if (item == null)
                {
                    return;
                }
                int count = body.inventory.GetItemCountEffective(item);
                // A count of zero or less means the owner has no stack, and the original
                // projectile is left untouched.
                if (count <= 0)
                {
                    return;
                }

                float multiplier = MissileUtils.GetMoreMissileDamageMultiplier(count);
                float baseDamage = fireProjectileInfo.damage;
                // Damage is multiplied on the ref argument before the template is taken, so the
                // main shot and both extras carry the boosted damage.
                fireProjectileInfo.damage *= multiplier;

                // 左右各一枚
                FireProjectileInfo template = fireProjectileInfo;
                // Both extra rotations are built from the main shot's rotation, not from each
                // other. With the default 15, the pair lands at +15 and −15 degrees of yaw around
                // world up, 30 degrees apart.
                template.rotation = Quaternion.AngleAxis(Spread(), Vector3.up) * fireProjectileInfo.rotation;
                ProjectileManager.instance.FireProjectile(template);
                template.rotation = Quaternion.AngleAxis(-Spread(), Vector3.up) * fireProjectileInfo.rotation;
                ProjectileManager.instance.FireProjectile(template);

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "碎片发射器洲际导弹 #" + _diagCount + "：层数 " + count
                        + "，伤害倍率 " + multiplier.ToString("0.##")
                        + "（" + baseDamage.ToString("0.#") + " → "
                        + fireProjectileInfo.damage.ToString("0.#") + "），额外发射 2 枚，扩散 ±"
                        + Spread().ToString("0") + " 度。");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so they do not escape into the launcher's firing
                // path. A damage change made before the throw stays in place.
                Log(LogLevel.Error, "碎片发射器洲际导弹联动出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static CharacterBody OwnerBody(GameObject owner)
        {
            if (owner == null)
            {
                return null;
            }
            return owner.GetComponent<CharacterBody>();
        }

        private static bool Enabled
        {
            // Returns true when Init has not yet bound the entry.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Spread()
        {
            return _spread != null ? _spread.Value : DefaultSpread;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
