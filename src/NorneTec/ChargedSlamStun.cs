/*
 * Adds a one-second stun to the blast fired by a fully charged slam. The prefix on
 * DetonateAuthority copies the swing state's chargeMetMinimumHold into the static _chargedBlast
 * flag, and the postfix clears it. Every parameterless BlastAttack.Fire passes through
 * BlastFirePrefix, which ORs in Stun1s only while that flag is set, so the flag is the one piece
 * of state linking the two patches. Init should run before Patch: with no config bound, IsEnabled
 * counts as true.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// 给“蓄力猛击”的砸击伤害加上原版的眩晕判定 DamageType.Stun1s：命中可被眩晕的敌人时，
    /// 眩晕 1 秒。
    ///
    /// =========================================================================
    /// 【挂载点】
    ///   · ChargedClubSwing.DetonateAuthority() 的【前后】：
    ///       前缀读 chargeMetMinimumHold，记下这一次砸击是不是蓄满的蓄力猛击；后缀清掉标记。
    ///   · BlastAttack.Fire()（无参数版本）的前缀：
    ///       若 DetonateAuthority() 正在执行且是蓄满的那一下，把 Stun1s 位 OR 进 __instance.damageType。
    ///    效果：
    ///      · 只对“蓄满、砸下去的那一下”加眩晕；
    ///      · 普通挥击不经过 DetonateAuthority，不带 Stun1s，保持原版。
    /// =========================================================================
    internal static class ChargedSlamStun
    {
        /// <summary>
        /// Resolved by name once, when the class loads; if the type is absent, the field and method
        /// handles below stay null too.
        /// </summary>
        static readonly Type ChargedSwingType = AccessTools.TypeByName("EntityStates.FalseSon.ChargedClubSwing");
        static readonly FieldInfo ChargeMetMinimumHoldField =
            ChargedSwingType == null ? null : AccessTools.Field(ChargedSwingType, "chargeMetMinimumHold");
        static readonly MethodInfo DetonateMethod =
            ChargedSwingType == null ? null : AccessTools.Method(ChargedSwingType, "DetonateAuthority", null, null);
        /// <summary>
        /// Type.EmptyTypes picks the parameterless Fire overload, the only one patched here.
        /// </summary>
        static readonly MethodInfo BlastFireMethod =
            AccessTools.Method(typeof(BlastAttack), "Fire", Type.EmptyTypes, null);

        private const string Section = "FalseSon";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        // 只在 DetonateAuthority() 执行期间置位：挂 BlastAttack.Fire 的 Prefix 就在
        // DetonateAuthority 正在执行期间触发，所以这个标志不会串到别的攻击。
        private static bool _chargedBlast;
        /// <summary>
        /// Set after the first successful injection, so the confirmation line is logged only once.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Shared by both catch blocks, so at most one warning is ever logged from either path.
        /// </summary>
        private static bool _errorLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section, "ChargedSlamStunEnabled", true,
                "蓄力猛击是否用原版 damageType.Stun1s 眩晕敌人 1 秒。只影响蓄满砸下的那一下，" +
                "普通挥击不带眩晕；只对可被眩晕的敌人生效。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [蓄力猛击眩晕:Stun1s]" : " [蓄力猛击眩晕:关闭]";
        }

        /// <summary>
        /// An unbound config reads as enabled. At run time the prefixes check it again, so
        /// switching it off later stops the stun even though the patches stay on.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled) { Log(LogLevel.Info, "蓄力猛击眩晕：按配置关闭。"); return; }
            if (DetonateMethod == null || BlastFireMethod == null)
            {
                Log(LogLevel.Error, "蓄力猛击眩晕补丁失败：取不到 ChargedClubSwing.DetonateAuthority" +
                                    " 或 BlastAttack.Fire()。");
                return;
            }
            // This is only a warning. The patches still go on, but DetonatePrefix then returns
            // early with the flag false, so no blast gets the stun.
            if (ChargeMetMinimumHoldField == null)
                Log(LogLevel.Warning, "蓄力猛击眩晕：取不到 chargeMetMinimumHold，补丁可能不生效。");

            harmony.Patch(DetonateMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamStun), "DetonatePrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamStun), "DetonatePostfix")));
            harmony.Patch(BlastFireMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamStun), "BlastFirePrefix")));

            Log(LogLevel.Info, "补丁已挂载：FalseSon.ChargedClubSwing.DetonateAuthority <- DetonatePrefix/Postfix，" +
                               "BlastAttack.Fire <- BlastFirePrefix（蓄力猛击附带 Stun1s，普通挥击不受影响）");
        }

        // ================== DetonateAuthority() 前后：记下这一次砸击是不是蓄满的蓄力猛击 ==================
        static void DetonatePrefix(object __instance)
        {
            // Reset before any early return or exception, so a failed read can never reuse the
            // value from an earlier detonation.
            _chargedBlast = false;
            if (!IsEnabled || __instance == null || ChargeMetMinimumHoldField == null) return;
            try
            {
                // Convert.ToBoolean unboxes the field value read by reflection.
                _chargedBlast = Convert.ToBoolean(ChargeMetMinimumHoldField.GetValue(__instance));
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "蓄力猛击眩晕：读取 chargeMetMinimumHold 失败（已忽略）—— " +
                                          ex.GetType().Name + " " + ex.Message);
            }
        }

        static void DetonatePostfix()
        {
            _chargedBlast = false;
        }

        // ================== BlastAttack.Fire() 前缀：仅在那一下砸击期间，把 Stun1s 并进伤害类型 ==================
        static void BlastFirePrefix(BlastAttack __instance)
        {
            // Any BlastAttack fired outside a charged DetonateAuthority finds the flag false and
            // passes through unchanged.
            if (!_chargedBlast || __instance == null) return;
            try
            {
                // Read the value, change its inner damageType and assign it back, so the change
                // lands on the instance whether the value is a struct or a reference.
                var dt = __instance.damageType;
                // The OR keeps any damage flags already set; if Stun1s is already there, nothing
                // changes.
                dt.damageType |= DamageType.Stun1s;
                __instance.damageType = dt;

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "蓄力猛击眩晕已挂载：蓄满砸击附带 Stun1s（1 秒，普通挥击不眩晕）。");
                }
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "蓄力猛击眩晕异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }
        /// <summary>
        /// Drops every message after the first, whichever caller sent it.
        /// </summary>
        private static void LogOnce(LogLevel level, string message)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            // With no logger from Init, all logging is silently skipped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
