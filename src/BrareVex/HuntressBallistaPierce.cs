/*
 * Lets each Ballista energy bolt keep flying through enemies while still stopping at walls. Init
 * binds the switch and the pierce cap, and Patch attaches a postfix to
 * FireArrowSnipe.ModifyBullet. For every bullet built there, that postfix swaps the hit callback
 * for a wrapper that first asks the existing callback, or the game's default fetched by
 * reflection. The wrapper only turns a "stop" answer into "continue" when the hit is on an entity
 * and the cap allows it. Init must run before Patch and before any shot, because the postfix and
 * Summary read the entries it creates.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Huntress.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace BrareVex
{
    internal static class HuntressBallistaPierce
    {
        private const string SectionName = "Ballista.石弩";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxPierce;

        private static int _wrapCount;
        /// <summary>
        /// Set on the first wrapped bullet, so the takeover message is logged once rather than on
        /// every shot.
        /// </summary>
        private static bool _loggedWrap;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(SectionName, "Enabled", true,
                "是否让女猎人 R2「石弩」射出的能量矢穿透敌人（撞到墙还是会停）。");
            _maxPierce = config.Bind(SectionName, "MaxPierce", 0,
                "每道能量矢最多穿透几个敌人。0 = 无限穿透（打穿射线上所有敌人）。");
        }

        internal static string Summary()
        {
            // Empty before Init has bound the entries, so nothing is appended to the caller's
            // summary.
            if (_enabled == null)
            {
                return string.Empty;
            }
            if (!_enabled.Value)
            {
                return " [石弩穿透:关闭]";
            }
            // A cap of 0 or below prints as unlimited, matching how the hit wrapper treats it.
            return " [石弩穿透:开启 上限=" + (_maxPierce.Value <= 0 ? "无限" : _maxPierce.Value + "个") + "]";
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(typeof(FireArrowSnipe), "ModifyBullet");
            // Without this method the postfix is never attached, and bolts keep their original
            // behavior.
            if (target == null)
            {
                Log(LogLevel.Warning, "石弩穿透：取不到 FireArrowSnipe.ModifyBullet，穿透未挂载。");
                return;
            }

            harmony.Patch(
                target,
                prefix: null,
                postfix: new HarmonyMethod(typeof(HuntressBallistaPierce)
                    .GetMethod("Postfix_ModifyBullet", BindingFlags.Static | BindingFlags.NonPublic)),
                transpiler: null,
                finalizer: null);

            Log(LogLevel.Info, "补丁已挂载：FireArrowSnipe.ModifyBullet <- Postfix_ModifyBullet()（石弩穿透）");
        }

        private static void Postfix_ModifyBullet(object __instance, object[] __args)
        {
            if (_enabled == null || !_enabled.Value)
            {
                return;
            }
            if (!(__instance is FireArrowSnipe))
            {
                return;
            }

            BulletAttack bullet = null;
            if (__args != null)
            {
                // Harmony's __args holds ModifyBullet's arguments in order, and the first
                // BulletAttack among them is the bullet being set up.
                for (int i = 0; i < __args.Length; i++)
                {
                    bullet = __args[i] as BulletAttack;
                    if (bullet != null)
                    {
                        break;
                    }
                }
            }
            if (bullet == null)
            {
                return;
            }

            try
            {
                // A bullet with no callback of its own falls back to the game default, so the
                // wrapper always has a real hit resolution to defer to.
                BulletAttack.HitCallback original = bullet.hitCallback ?? DefaultHitCallback();
                if (original == null)
                {
                    // 取不到游戏默认回调就索性不动，绝不能让本版把原版命中结算弄坏。
                    return;
                }
                // The cap is read once per bullet and captured with its own pierced counter, so
                // each bolt counts separately and a config change affects only later shots.
                int maxPierce = _maxPierce != null ? _maxPierce.Value : 0;
                int pierced = 0;
                bullet.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit info)
                {
                    // When the original already continues, its answer stands and the hit is not
                    // counted.
                    if (original(b, ref info))
                    {
                        return true;
                    }
                    // A hit with neither a hurtbox nor an entity is treated as a wall, so the
                    // original stop is kept.
                    if (info.hitHurtBox == null && info.entityObject == null)
                    {
                        return false;
                    }
                    // With a cap of 2, the first two enemies raise pierced to 1 and 2 and
                    // continue; the third finds pierced >= 2 and the bolt stops there.
                    if (maxPierce > 0 && pierced >= maxPierce)
                    {
                        return false;
                    }
                    pierced++;
                    // 返回 true 让原版继续扫描射线后方下一个碰撞体 —— 这就是穿透。
                    return true;
                };

                if (!_loggedWrap)
                {
                    _loggedWrap = true;
                    _wrapCount++;
                    Log(LogLevel.Info, "石弩穿透：已接管能量矢的命中回调（上限 " + (maxPierce <= 0 ? "无限" : maxPierce + "个") + "，撞墙仍会停下）。");
                }
                else
                {
                    _wrapCount++;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the bullet keeps whatever callback it had when it
                // happened.
                Log(LogLevel.Error, "石弩穿透改写异常: " + ex);
            }
        }

        /// <summary>
        /// 取原版 BulletAttack.DefaultHitCallback 这把"静态属性"。经反射取，取不到返回 null
        /// （此时调用方原样保留原回调、模块退化为不生效，不会弄坏原版命中结算）。
        /// </summary>
        private static BulletAttack.HitCallback DefaultHitCallback()
        {
            try
            {
                // Searched as a static property of any visibility; a missing property or a failed
                // read both end in null.
                PropertyInfo prop = typeof(BulletAttack).GetProperty(
                    "DefaultHitCallback",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (prop != null)
                {
                    return prop.GetValue(null, null) as BulletAttack.HitCallback;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "石弩穿透：取原版默认命中回调失败：" + ex.GetType().Name + " " + ex.Message);
            }
            return null;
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
