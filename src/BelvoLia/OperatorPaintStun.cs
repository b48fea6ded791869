/*
 * Raises the damage coefficient of the Headbutt entity state and adds a one-second stun to the
 * blast it fires, through Harmony patches on two methods. Init binds the config entries. Patch
 * finds Headbutt.Fire and the parameterless BlastAttack.Fire, and attaches the patches only when
 * the feature is enabled and both methods are found. The Headbutt prefix writes 5.5 into the
 * instance field and raises the static _firing flag, and the postfix lowers it again. The
 * BlastAttack prefix acts only while the flag is up, so blasts fired at any other time keep their
 * damage type.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace BelvoLia
{
    // 操作员替换 M2「涂装/无人机撞击」（EntityStates.Drone.Command.Headbutt）：
    //   伤害倍率 450% → 550%，撞击眩晕敌人 1 秒，且保留原版暴击点燃。
    //   Headbutt.Fire 期间打一个标记；只有带标记时触发的 BlastAttack.Fire 才追加 DamageType.Stun1s，
    //   不影响其他 BlastAttack。
    public static class OperatorPaintStun
    {
        // 配置项分组。
        private const string Section = "Operator.替换M2";

        /// <summary>
        /// Resolved by name through reflection, so the type is not referenced at compile time; the
        /// result is null when no such type is loaded, and Patch checks for that before doing
        /// anything.
        /// </summary>
        private const string HeadbuttTypeName = "EntityStates.Drone.Command.Headbutt";

        private static readonly Type HeadbuttType = AccessTools.TypeByName(HeadbuttTypeName);

        // 撞击伤害倍率（原版 4.5）。
        private const float DamageCoefficient = 5.5f;

        /// <summary>
        /// Null when the type or its field is missing; the ternary keeps AccessTools.Field from
        /// being called with a null type.
        /// </summary>
        private static readonly FieldInfo DamageCoefficientField = HeadbuttType != null
            ? AccessTools.Field(HeadbuttType, "damageCoefficient")
            : null;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _critOnly;
        /// <summary>
        /// True only between HeadbuttFirePrefix and HeadbuttFirePostfix; BlastFirePrefix reads it
        /// to tell a headbutt blast from any other blast.
        /// </summary>
        private static bool _firing;
        private static bool _logged;
        /// <summary>
        /// Shared by both catch blocks through LogOnce, so at most one warning is written across
        /// both patches combined.
        /// </summary>
        private static bool _errorLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "PaintStunEnabled",
                true,
                "操作员替换 M2「涂装/无人机撞击」（伤害倍率 450% → 550%）：撞击眩晕敌人 1 秒，\n并保留原版暴击点燃；不再因燃烧状态强制暴击。");
            _critOnly = cfg.Bind(
                Section,
                "StunOnCritOnly",
                false,
                "眩晕是否只在暴击时触发。\nfalse = 只要撞到就眩晕 1 秒（默认）；true = 只有暴击才眩晕。\n无论本项如何设置，暴击时的原版点燃都不被去掉。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [替换M2:原版]";
            }
            return " [替换M2:550% 眩晕1秒+暴击点燃" + (CritOnly ? "(仅暴击)" : "") + "]";
        }

        private static bool IsEnabled
        {
            // A missing entry, as before Init runs, counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        private static bool CritOnly
        {
            // A missing entry counts as false, so the stun applies on every hit.
            get { return _critOnly != null && _critOnly.Value; }
        }

        public static void Patch(Harmony harmony)
        {
            // Read only at patch time: changing the entry later neither adds nor removes the
            // patches.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "替换 M2 撞击：按配置保持原版，不挂补丁。");
                return;
            }
            if (HeadbuttType == null || DamageCoefficientField == null)
            {
                Log(LogLevel.Error, "替换 M2 补丁失败：找不到 EntityStates.Drone.Command.Headbutt 或其 damageCoefficient 字段。");
                return;
            }

            // The null parameter and generic lists let AccessTools pick Fire by name alone.
            var headbuttFire = AccessTools.Method(HeadbuttType, "Fire", null, null);
            // Type.EmptyTypes selects the overload that takes no arguments.
            var blastFire = AccessTools.Method(typeof(BlastAttack), nameof(BlastAttack.Fire), Type.EmptyTypes);
            if (headbuttFire == null || blastFire == null)
            {
                Log(LogLevel.Error, "替换 M2 补丁失败：取不到 Headbutt.Fire 或 BlastAttack.Fire()。");
                return;
            }

            // prefix：在 Fire 里把伤害倍率从 450% 改成 550%，并标记本次撞击
            harmony.Patch(headbuttFire,
                prefix: new HarmonyMethod(typeof(OperatorPaintStun), nameof(HeadbuttFirePrefix)),
                postfix: new HarmonyMethod(typeof(OperatorPaintStun), nameof(HeadbuttFirePostfix)));
            // BlastAttack.Fire 的 prefix：只有被标记的那次才往伤害里加 Stun1s（保留原版 IgniteOnHit）
            harmony.Patch(blastFire,
                prefix: new HarmonyMethod(typeof(OperatorPaintStun), nameof(BlastFirePrefix)));

            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.Drone.Command.Headbutt.Fire <- HeadbuttFirePrefix（伤害倍率 4.5 → 5.5，标记本次撞击），" +
                "BlastAttack.Fire <- BlastFirePrefix（只加 Stun1s，保留原版 IgniteOnHit" + (CritOnly ? "，仅暴击" : "") + "）");
        }

        private static void HeadbuttFirePrefix(object __instance)
        {
            // The flag is raised before the field write, so the blast is still stunned even if the
            // write throws.
            _firing = true;
            try
            {
                if (__instance != null)
                {
                    // The field is overwritten with an absolute value rather than scaled, so
                    // repeated fires stay at 5.5 instead of compounding.
                    DamageCoefficientField.SetValue(__instance, DamageCoefficient);
                }
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "替换 M2 伤害倍率异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void HeadbuttFirePostfix()
        {
            // Lowering the flag here keeps any blast fired after this headbutt from gaining the
            // stun.
            _firing = false;
        }

        private static void BlastFirePrefix(BlastAttack __instance)
        {
            try
            {
                if (!_firing || __instance == null)
                {
                    return;
                }
                // With StunOnCritOnly on, a non-critical headbutt blast keeps its damage type
                // unchanged.
                if (CritOnly && !__instance.crit)
                {
                    return;
                }
                // The bitwise OR adds the stun flag and keeps every flag already set, including
                // the ignite applied on a crit.
                __instance.damageType.damageType |= DamageType.Stun1s;
                // Only the first stunned blast produces this info line.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "替换 M2：无人机撞击倍率 550%，保留眩晕 1 秒与原版暴击点燃" + (CritOnly ? "，仅暴击时眩晕。" : "，命中即眩晕。"));
                }
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "替换 M2 眩晕异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void LogOnce(LogLevel level, string message)
        {
            if (_errorLogged)
            {
                return;
            }
            _errorLogged = true;
            Log(level, message);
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
