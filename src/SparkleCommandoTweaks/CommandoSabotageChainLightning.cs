/*
 * Adds a chain-lightning strike to each sticky-grenade explosion by postfixing
 * StickyGrenadeExplodeState.Fire. On the server only, the postfix reads the explosion state's
 * projectileDamage field and projectileController property by reflection. From these it derives
 * damage, team, owner, crit and position, then passes them with the state's blast radius to
 * ArtificerChainLightning.FirePlasmaStyleChain. The field lookup is done once and cached, and all
 * logging goes through a null-guarded helper.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Commando.StickyGrenade;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// 替代 R「蓄意破坏」：手雷爆炸后甩出与等离子弹一致的连锁闪电。
    /// </summary>
    internal static class CommandoSabotageChainLightning
    {
        private static ManualLogSource _log;
        private static FieldInfo _damageField;
        /// <summary>
        /// Marks the field lookup as attempted, so a failed lookup is not retried or warned about
        /// again on every explosion.
        /// </summary>
        private static bool _fieldsTried;
        /// <summary>
        /// Limits the success message to the first explosion that sends lightning.
        /// </summary>
        private static bool _firedLogged;

        internal static void Init(ManualLogSource log)
        {
            _log = log;
        }

        internal static void Patch(Harmony harmony)
        {
            var fire = AccessTools.Method(typeof(StickyGrenadeExplodeState), "Fire");
            if (fire == null)
            {
                Log(LogLevel.Error, "蓄意破坏连锁闪电补丁失败：取不到 StickyGrenadeExplodeState.Fire。");
                return;
            }

            try
            {
                harmony.Patch(fire,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoSabotageChainLightning), nameof(FirePostfix))));
                Log(LogLevel.Info, "补丁已挂载：StickyGrenadeExplodeState.Fire <- CommandoSabotageChainLightning.FirePostfix（蓄意破坏引雷）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "蓄意破坏连锁闪电补丁失败（Fire 没挂上）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void FirePostfix(StickyGrenadeExplodeState __instance)
        {
            try
            {
                // Clients return here, so lightning is started only where NetworkServer is active.
                if (__instance == null || !NetworkServer.active)
                {
                    return;
                }

                EnsureFields();
                var projectileDamage = _damageField != null ? _damageField.GetValue(__instance) as ProjectileDamage : null;
                var projectileController = AccessTools.Property(typeof(EntityState), "projectileController")
                    .GetValue(__instance) as ProjectileController;
                // Without either component there is no damage, owner or team to pass on, so no
                // lightning is sent.
                if (projectileDamage == null || projectileController == null)
                {
                    return;
                }

                // Damage follows the grenade blast: with a projectile damage of 120 and a
                // coefficient of 2, the chain receives 240.
                float damage = projectileDamage.damage * StickyGrenadeExplodeState.damageCoefficient;
                // The team comes from the projectile's filter when one is present, otherwise from
                // the owner object.
                TeamIndex team = projectileController.teamFilter != null
                    ? projectileController.teamFilter.teamIndex
                    : TeamComponent.GetObjectTeam(projectileController.owner);
                // A missing transform makes the strike start at the world origin.
                var transform = AccessTools.Property(typeof(EntityState), "transform").GetValue(__instance) as Transform;

                CalveVel.ArtificerChainLightning.FirePlasmaStyleChain(
                    transform != null ? transform.position : Vector3.zero,
                    team,
                    projectileController.owner,
                    projectileDamage.crit,
                    damage,
                    StickyGrenadeExplodeState.blastRadius,
                    "蓄意破坏");

                if (!_firedLogged)
                {
                    _firedLogged = true;
                    Log(LogLevel.Info, "蓄意破坏连锁闪电已生效：原伤害 " + damage.ToString("0.#") + "，参数与等离子弹一致。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure here does not propagate out of
                // Fire.
                Log(LogLevel.Warning, "蓄意破坏引雷时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Does the lookup only on the first call. If it fails, _damageField stays null and the
        /// postfix returns early on every later explosion.
        /// </summary>
        private static void EnsureFields()
        {
            if (_fieldsTried)
            {
                return;
            }
            _fieldsTried = true;

            _damageField = AccessTools.Field(typeof(StickyGrenadeExplodeState), "projectileDamage");
            if (_damageField == null)
            {
                Log(LogLevel.Warning, "蓄意破坏连锁闪电：取不到 projectileDamage 字段，闪电将无法读取原伤害。");
            }
        }

        /// <summary>
        /// Skips logging when Init has not yet set the logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
