using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// 「能量电镖」撞到地形时视作命中：撞到没有 HurtBox 的碰撞体时把射弹的 alive 置成 false。
    /// 开关 WorldHitAsHit = false 时不挂任何补丁 = 原版行为。
    /// </summary>
    internal static class CaptainTazerWorldHit
    {
        /// <summary>
        /// Resolved in the static initializer. A missing field leaves null here, and Patch then
        /// declines to install.
        /// </summary>
        private static readonly FieldInfo _aliveField =
            AccessTools.Field(typeof(ProjectileExplosion), "alive");
        private static readonly FieldInfo _controllerField =
            AccessTools.Field(typeof(ProjectileExplosion), "projectileController");

        // 结算异常只报一次，免得每颗电镖都刷屏。
        private static bool _errorLogged;
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _firedLogged;
        private static int _hitCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "Secondary.能量电镖",
                "WorldHitAsHit",
                true,
                "是否让 M2「能量电镖」撞到地形时直接视为命中（立即引爆，触发爆炸伤害 + 连锁闪电 + 眩晕），\n"
                + "而不是被地形弹开继续飞。false = 恢复原版：撞地形不引爆、会弹开。");
        }

        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return " [M2撞地形:原版弹开]";
            }
            return " [M2撞地形:视为命中]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "M2 撞地形视为命中：按配置保持原版，不挂补丁。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(ProjectileImpactExplosion), "OnProjectileImpact");
            if (target == null)
            {
                Log(LogLevel.Error, "M2 撞地形视为命中补丁失败：取不到 ProjectileImpactExplosion.OnProjectileImpact。");
                return;
            }

            if (_aliveField == null || _controllerField == null)
            {
                Log(LogLevel.Error, "M2 撞地形视为命中补丁失败：取不到 ProjectileExplosion 的 alive / projectileController 字段。");
                return;
            }

            try
            {
                harmony.Patch(
                    target,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(CaptainTazerWorldHit), "OnProjectileImpactPostfix")));
                Log(LogLevel.Info,
                    "补丁已挂载：RoR2.Projectile.ProjectileImpactExplosion.OnProjectileImpact <- CaptainTazerWorldHit.OnProjectileImpactPostfix（电镖撞地形视为命中）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "M2 撞地形视为命中补丁失败（OnProjectileImpact 没挂上）—— "
                    + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// OnProjectileImpact 的后处理：电镖仍处于存活态、且撞到的碰撞体上没有 HurtBox
        /// （非敌人碰撞体）时，把 alive 置成 false；命中敌人一律跳过。
        /// </summary>
        public static void OnProjectileImpactPostfix(ProjectileImpactExplosion __instance, ProjectileImpactInfo impactInfo)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // Runs on the server only, matching the chain-lightning postfix on DetonateServer.
                if (__instance == null || !NetworkServer.active)
                {
                    return;
                }

                ProjectileController controller = _controllerField.GetValue(__instance) as ProjectileController;
                if (controller == null)
                {
                    return;
                }

                if (!IsTazer(controller))
                {
                    return;
                }

                // Read as object so the cast cannot throw if the field is not a bool. A value of
                // false means the projectile is already finished and is left alone.
                object alive = _aliveField.GetValue(__instance);
                if (!(alive is bool) || !(bool)alive)
                {
                    return;
                }

                Collider hitCollider = impactInfo.collider;
                if (hitCollider == null)
                {
                    return;
                }

                // A HurtBox on the collider means a character was hit, and that impact keeps its
                // normal handling.
                if (hitCollider.GetComponent<HurtBox>() != null)
                {
                    return;
                }

                // This only clears the flag; nothing in this method detonates the projectile
                // directly.
                _aliveField.SetValue(__instance, false);
                _hitCount++;
                if (!_firedLogged)
                {
                    _firedLogged = true;
                    Log(LogLevel.Info, "M2 撞地形视为命中已生效：电镖撞到地形立即引爆，原版爆炸 + 连锁闪电 + 眩晕全部照常触发。");
                }
                else if (_hitCount % 20 == 0)
                {
                    Log(LogLevel.Info, "M2 撞地形视为命中已触发 " + _hitCount + " 次。");
                }
            }
            catch (Exception e)
            {
                // Only the first exception is ever logged; later ones are dropped silently.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log(LogLevel.Warning, "M2 撞地形视为命中：结算时异常（已忽略）—— "
                        + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static bool IsTazer(ProjectileController controller)
        {
            // A catalogIndex that ProjectileCatalog does not know gives null and counts as not a
            // tazer. Unlike the chain-lightning check, the name below is fixed and ignores the
            // ProjectileName setting.
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
            if (prefab == null)
            {
                return false;
            }

            if (ReferenceEquals(prefab, CaptainTazerBurst.TazerPrefab))
            {
                return true;
            }

            return string.Equals(prefab.name, "CaptainTazer", StringComparison.OrdinalIgnoreCase);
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
