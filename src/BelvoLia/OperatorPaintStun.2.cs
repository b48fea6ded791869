/*
 * Swaps the ignite effect for a one-second stun on blast attacks that the Headbutt state fires. A
 * prefix and a postfix on Headbutt.Fire raise and lower _firing around the call. The prefix on the
 * parameterless BlastAttack.Fire edits damage flags only while that flag is up, so blasts fired at
 * other times are left alone. An option limits the swap to critical hits.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace BelvoLia
{
    public static class OperatorPaintStun
    {
        private const string Section = "Operator.替换M2";
        private const string HeadbuttTypeName = "EntityStates.Drone.Command.Headbutt";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _critOnly;
        private static ManualLogSource _log;

        /// <summary>
        /// True only between Headbutt.Fire's prefix and postfix; any BlastAttack.Fire that runs in
        /// that window is treated as the headbutt's blast.
        /// </summary>
        private static bool _firing;
        private static bool _logged;
        private static bool _errorLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "PaintStunEnabled", true,
                "操作员替换 M2「涂装/无人机撞击」（450% 伤害）：把原版「暴击时点燃」改成「眩晕敌人 1 秒」。\n伤害倍率不变，仍然 450%。");
            _critOnly = cfg.Bind(Section, "StunOnCritOnly", false,
                "眩晕是否只在暴击时触发。\nfalse = 只要撞到就眩晕 1 秒（默认）；true = 和原版点燃一样，只有暴击才眩晕。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
                return " [替换M2:原版点燃]";
            return " [替换M2:450% 眩晕1秒" + (CritOnly ? "(仅暴击)" : "") + "]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static bool CritOnly
        {
            // Unlike IsEnabled, a missing entry here means false, so every hit stuns.
            get { return _critOnly != null && _critOnly.Value; }
        }

        /// <summary>
        /// Both lookups must succeed before anything is patched; a disabled setting installs no
        /// hooks at all.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "替换 M2 眩晕：按配置保持原版（暴击点燃），不挂补丁。");
                return;
            }

            Type headbuttType = AccessTools.TypeByName(HeadbuttTypeName);
            if (headbuttType == null)
            {
                Log(LogLevel.Error, "替换 M2 眩晕补丁失败：找不到 " + HeadbuttTypeName + "。");
                return;
            }

            MethodInfo fire = AccessTools.Method(headbuttType, "Fire");
            // Type.EmptyTypes picks the overload of Fire that takes no arguments.
            MethodInfo blastFire = AccessTools.Method(typeof(BlastAttack), "Fire", Type.EmptyTypes);
            if (fire == null || blastFire == null)
            {
                Log(LogLevel.Error, "替换 M2 眩晕补丁失败：取不到 Headbutt.Fire 或 BlastAttack.Fire()。");
                return;
            }

            harmony.Patch(fire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(OperatorPaintStun), nameof(HeadbuttFirePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(OperatorPaintStun), nameof(HeadbuttFirePostfix))));
            harmony.Patch(blastFire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(OperatorPaintStun), nameof(BlastFirePrefix))));
            Log(LogLevel.Info, "补丁已挂载：" + HeadbuttTypeName + ".Fire <- OperatorPaintStun（标记本次撞击），BlastAttack.Fire <- BlastFirePrefix（去掉 IgniteOnHit，加 Stun1s" + (CritOnly ? "，仅暴击" : "") + "）");
        }

        private static void HeadbuttFirePrefix()
        {
            _firing = true;
        }

        private static void HeadbuttFirePostfix()
        {
            _firing = false;
        }

        /// <summary>
        /// Edits the blast just before it fires, so the changed flags are the ones used for this
        /// hit.
        /// </summary>
        private static void BlastFirePrefix(BlastAttack __instance)
        {
            try
            {
                if (!_firing || __instance == null)
                    return;
                // With crit-only on, a non-crit blast keeps its original flags, including any
                // ignite.
                if (CritOnly && !__instance.crit)
                    return;

                // Only the combo's DamageType flags change; its other parts are kept.
                __instance.damageType.damageType &= ~DamageType.IgniteOnHit;
                __instance.damageType.damageType |= DamageType.Stun1s;

                // The success message is written once per session.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "替换 M2：无人机撞击已改为眩晕 1 秒（去掉了原版暴击时的 IgniteOnHit，伤害仍按 450% 结算）"
                        + (CritOnly ? "，仅暴击时生效。" : "，命中即眩晕。"));
                }
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, "替换 M2 眩晕异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Only the first exception of the whole session is logged; later ones are dropped
        /// silently.
        /// </summary>
        private static void LogOnce(LogLevel level, string message)
        {
            if (_errorLogged)
                return;
            _errorLogged = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
