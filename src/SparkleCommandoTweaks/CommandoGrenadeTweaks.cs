using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 替代 R「碎片击伤手雷」：碰撞即引爆，爆炸后在同一位置追加 3 次 70% 伤害（proc=1）。
    /// 同时给落点预测（CommandoGrenadeTrajectory）提供手雷射弹、出手速度与引信时间。
    /// </summary>
    internal static class CommandoGrenadeTweaks
    {
        private const string Section = "Special.碎片击伤手雷";
        private const string GrenadePrefabName = "CommandoGrenadeProjectile";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _impactDetonate;
        private static ConfigEntry<int> _extraHits;
        private static ConfigEntry<float> _extraHitDamage;
        private static ConfigEntry<float> _extraHitProc;

        /// <summary>
        /// Learned from the first ThrowGrenade shot. Until then the catalog entry of the same name
        /// stands in.
        /// </summary>
        private static GameObject _grenadePrefab;
        private static bool _loggedImpact;
        private static bool _loggedExtraHits;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _impactDetonate = config.Bind(Section, "ImpactDetonate", true,
                "「碎片击伤手雷」碰到敌人或地形立即引爆（不再弹跳等引信）。");
            _extraHits = config.Bind(Section, "ExtraHits", 3,
                "手雷爆炸后在同一位置追加几次伤害。0 = 不追加。");
            _extraHitDamage = config.Bind(Section, "ExtraHitDamageCoefficient", 0.7f,
                "每次追加伤害的倍率（乘投掷者攻击力）。0.7 = 70% 伤害。");
            _extraHitProc = config.Bind(Section, "ExtraHitProcCoefficient", 1f,
                "每次追加伤害的触发系数。");
        }

        /// <summary>
        /// The throw aims straight along the player's aim, so the preview adds no pitch.
        /// </summary>
        internal static float PitchBonus
        {
            get { return 0f; }
        }

        /// <summary>出手速度（m/s）：手雷射弹的 ProjectileSimple.desiredForwardSpeed；拿不到时为 0。</summary>
        internal static float LaunchSpeed
        {
            get
            {
                GameObject prefab = GrenadePrefab;
                ProjectileSimple simple = prefab != null ? prefab.GetComponent<ProjectileSimple>() : null;
                return simple != null ? simple.desiredForwardSpeed : 0f;
            }
        }

        /// <summary>引信时间（秒）：手雷射弹的 ProjectileImpactExplosion.lifetime；拿不到时为 0。</summary>
        internal static float DetonationTime
        {
            get
            {
                GameObject prefab = GrenadePrefab;
                ProjectileImpactExplosion explosion = prefab != null ? prefab.GetComponent<ProjectileImpactExplosion>() : null;
                return explosion != null ? explosion.lifetime : 0f;
            }
        }

        internal static GameObject GrenadePrefab
        {
            get
            {
                if (_grenadePrefab != null) return _grenadePrefab;
                return ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex(GrenadePrefabName));
            }
        }

        internal static void Patch(Harmony harmony)
        {
            var fireProjectile = AccessTools.Method(typeof(GenericProjectileBaseState), "FireProjectile");
            if (fireProjectile == null)
            {
                _log.LogError("找不到 GenericProjectileBaseState.FireProjectile，手雷射弹认不出来（只能按名字认）。");
            }
            else
            {
                harmony.Patch(fireProjectile,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(CommandoGrenadeTweaks), nameof(FireProjectilePrefix))));
                _log.LogInfo("补丁已挂载：GenericProjectileBaseState.FireProjectile <- CommandoGrenadeTweaks.FireProjectilePrefix（记住手雷射弹）");
            }

            var onImpact = AccessTools.Method(typeof(ProjectileImpactExplosion), "OnProjectileImpact");
            if (onImpact == null)
            {
                _log.LogError("找不到 ProjectileImpactExplosion.OnProjectileImpact，手雷碰撞即引爆未生效。");
            }
            else
            {
                harmony.Patch(onImpact,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoGrenadeTweaks), nameof(OnProjectileImpactPostfix))));
                _log.LogInfo("补丁已挂载：ProjectileImpactExplosion.OnProjectileImpact <- CommandoGrenadeTweaks（手雷碰撞即引爆）");
            }

            var detonate = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            if (detonate == null)
            {
                _log.LogError("找不到 ProjectileExplosion.DetonateServer，手雷追加伤害未生效。");
                return;
            }
            harmony.Patch(detonate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoGrenadeTweaks), nameof(DetonateServerPostfix))));
            _log.LogInfo("补丁已挂载：ProjectileExplosion.DetonateServer <- CommandoGrenadeTweaks（手雷爆炸后追加 "
                + _extraHits.Value + " 次 " + (_extraHitDamage.Value * 100f).ToString("0") + "% 伤害）");
        }

        public static void FireProjectilePrefix(GenericProjectileBaseState __instance)
        {
            try
            {
                if (_grenadePrefab == null && __instance is ThrowGrenade && __instance.projectilePrefab != null)
                {
                    _grenadePrefab = __instance.projectilePrefab;
                    _log.LogInfo("已捕获「碎片击伤手雷」射弹预制体: " + _grenadePrefab.name);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("捕获手雷射弹预制体异常: " + ex.Message);
            }
        }

        /// <summary>
        /// The grenade explodes on the spot and is removed, instead of bouncing until its fuse runs
        /// out.
        /// </summary>
        public static void OnProjectileImpactPostfix(ProjectileImpactExplosion __instance)
        {
            try
            {
                if (!_impactDetonate.Value || __instance == null || !NetworkServer.active || !IsGrenade(__instance.gameObject))
                {
                    return;
                }
                __instance.DetonateServer();
                UnityEngine.Object.Destroy(__instance.gameObject);
                if (!_loggedImpact)
                {
                    _loggedImpact = true;
                    _log.LogInfo("「碎片击伤手雷」碰撞即引爆已生效。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("手雷碰撞引爆异常: " + ex.Message);
            }
        }

        /// <summary>
        /// After the grenade's own blast, the same spot is hit again ExtraHits times, each for the
        /// thrower's damage times the coefficient.
        /// </summary>
        public static void DetonateServerPostfix(ProjectileExplosion __instance)
        {
            try
            {
                if (__instance == null || !NetworkServer.active || !IsGrenade(__instance.gameObject))
                {
                    return;
                }
                int hits = _extraHits.Value;
                if (hits <= 0)
                {
                    return;
                }
                ProjectileController controller = __instance.GetComponent<ProjectileController>();
                GameObject owner = controller != null ? controller.owner : null;
                CharacterBody body = owner != null ? owner.GetComponent<CharacterBody>() : null;
                if (body == null)
                {
                    return;
                }
                ProjectileDamage projectileDamage = __instance.GetComponent<ProjectileDamage>();

                for (int i = 0; i < hits; i++)
                {
                    new BlastAttack
                    {
                        attacker = owner,
                        inflictor = __instance.gameObject,
                        teamIndex = TeamComponent.GetObjectTeam(owner),
                        position = __instance.transform.position,
                        radius = __instance.blastRadius,
                        baseDamage = body.damage * _extraHitDamage.Value,
                        crit = projectileDamage != null && projectileDamage.crit,
                        procCoefficient = _extraHitProc.Value,
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                    }.Fire();
                }
                if (!_loggedExtraHits)
                {
                    _loggedExtraHits = true;
                    _log.LogInfo("「碎片击伤手雷」爆炸后追加 " + hits + " 次 " + (_extraHitDamage.Value * 100f).ToString("0")
                        + "% 伤害（proc=" + _extraHitProc.Value.ToString("0.##") + "）已生效。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("手雷追加伤害异常: " + ex.Message);
            }
        }

        private static bool IsGrenade(GameObject projectile)
        {
            if (projectile == null)
            {
                return false;
            }
            // The catalog prefab is compared first, because spawned copies carry "(Clone)".
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            GameObject prefab = controller != null ? ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex) : null;
            if (prefab != null)
            {
                return ReferenceEquals(prefab, _grenadePrefab) || string.Equals(prefab.name, GrenadePrefabName, StringComparison.Ordinal);
            }
            return projectile.name.StartsWith(GrenadePrefabName, StringComparison.Ordinal);
        }
    }
}
