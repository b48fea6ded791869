/*
 * Adds self-knockback to FireSyringe. A prefix on its FixedUpdate saves the projectilesFired count
 * in Harmony's __state, and a postfix reads it again afterwards; when it has grown, the body is
 * pushed opposite its aim. Patch resolves _firedField, which both hooks read, so it must run
 * first. The push magnitude comes from ResolveForce, which settles on one value on first use and
 * caches it. The push is applied only on a body with authority and a CharacterMotor.
 */
using System;
using System.Reflection;
using EntityStates;
using HarmonyLib;
using RoR2;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    /// <summary>
    /// "命令：注射"（M1）的发射反冲 —— 补上磁轨炮手 M1 那种"向后推自己一下"。
    ///
    /// 推力从哪里来（按顺序）：
    ///   1) 推力大小填了 0 或正数，就直接用这个值。
    ///   2) 填 -1（自动）时，实例化磁轨炮手 M1（EntityStates.Railgunner.Weapon.FirePistol）
    ///      的状态，反射取 selfKnockbackForce。
    ///   3) 读不到就用兜底值（默认 100）。
    ///
    /// 方向：和 inputBank.aimDirection 相反，通过 CharacterMotor.ApplyForce 施加。
    ///
    /// 只在有权限的物体上做（body.hasAuthority）。
    /// </summary>
    internal static class RexSyringeRecoil
    {
        // FixedUpdate 之后 projectilesFired 涨了，就表示这一拍射出了新的注射器。
        private const string SyringeStateName = "EntityStates.Treebot.Weapon.FireSyringe";
        /// <summary>
        /// Used only by ReadRailgunnerKnockback, and only when the configured force is negative.
        /// </summary>
        private const string PistolStateName = "EntityStates.Railgunner.Weapon.FirePistol";
        private const string FiredFieldName = "projectilesFired";
        private const string KnockbackFieldName = "selfKnockbackForce";

        /// <summary>
        /// Entries stay null until Init; null Enabled counts as on, a null force as -1 (auto) and a
        /// null fallback as 0.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _force;
        private static ConfigEntry<float> _fallbackForce;
        private static ManualLogSource _log;

        /// <summary>
        /// Set in Patch. While it is null, the prefix stores -1 and the postfix does nothing.
        /// </summary>
        private static FieldInfo _firedField;
        /// <summary>
        /// NaN means not resolved yet. Once set, the value is kept for the whole process, so later
        /// changes to the force entries are not seen until restart.
        /// </summary>
        private static float _resolvedForce = float.NaN;
        /// <summary>
        /// Makes the "applied" message appear only on the first push.
        /// </summary>
        private static bool _applied;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("主武器.注射器", "产生推力", true,
                "发射「命令：注射」的每一枚注射器时，是否给角色一个与当前视角朝向完全相反的作用力。\n" +
                "false = 保持原版（开火不会推动自己）。");
            _force = config.Bind("主武器.注射器", "推力大小", -1f,
                "作用力的大小。\n" +
                "-1 = 自动取磁轨炮手 M1 的 selfKnockbackForce（与她的 M1 完全一致）。\n" +
                "0 = 没有推力。正数 = 直接用这个值（不再去读磁轨炮手）。");
            _fallbackForce = config.Bind("主武器.注射器", "推力大小.自动读取失败时的兜底值", 100f,
                "只有「自动读取磁轨炮手 M1 的数值」失败时才会用到这个值。");
        }

        /// <summary>
        /// Returns an empty string when disabled, so nothing is added to the summary text.
        /// </summary>
        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return "";
            }
            return " [命令：注射:开火产生反向推力]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Checked only here for installation; the postfix also checks Enabled again, so
            // turning it off at runtime stops further pushes.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "命令：注射：按配置保持原版（开火不产生推力）。");
                return;
            }
            var type = AccessTools.TypeByName(SyringeStateName);
            if (type == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：找不到状态类型 " + SyringeStateName + "。");
                return;
            }
            // Both hooks depend on this field; without it no patch is installed.
            _firedField = AccessTools.Field(type, FiredFieldName);
            if (_firedField == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：取不到字段 " + FiredFieldName + "。");
                return;
            }
            var fixedUpdate = AccessTools.Method(type, "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：取不到 FixedUpdate。");
                return;
            }
            // Harmony passes the prefix's __state to the postfix of the same call, which is how
            // the before and after counts meet.
            harmony.Patch(fixedUpdate,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RexSyringeRecoil), nameof(FixedUpdatePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RexSyringeRecoil), nameof(FixedUpdatePostfix))));
            Log(LogLevel.Info, "补丁已挂载：" + type.Name + ".FixedUpdate <- FixedUpdatePrefix / FixedUpdatePostfix（每发射一枚注射器就反向推自己一下）");
        }

        private static void FixedUpdatePrefix(EntityState __instance, ref int __state)
        {
            try
            {
                // -1 marks an unreadable count, and the postfix skips any negative state.
                __state = _firedField == null ? -1 : Convert.ToInt32(_firedField.GetValue(__instance));
            }
            catch (Exception exception)
            {
                __state = -1;
                Log(LogLevel.Warning, "命令：注射推力：读 " + FiredFieldName + " 异常（已跳过）："
                    + exception.GetType().Name + " " + exception.Message);
            }
        }

        private static void FixedUpdatePostfix(EntityState __instance, int __state)
        {
            try
            {
                // Reading Enabled again here lets the config panel turn pushing off without a
                // restart.
                if (!IsEnabled || _firedField == null || __state < 0 || __instance == null)
                {
                    return;
                }
                var after = Convert.ToInt32(_firedField.GetValue(__instance));
                // For example, before 1 and after 2 gives one push, while before 2 and after 2
                // gives none.
                if (after <= __state)
                {
                    return; // 这一拍没有新注射器（还没到发射间隔）
                }
                // 每一拍只推一次，不乘新增的枚数。
                ApplyKnockback(__instance);
            }
            catch (Exception exception)
            {
                Log(LogLevel.Warning, "命令：注射推力异常（已忽略）：" + exception.GetType().Name + " " + exception.Message);
            }
        }

        private static void ApplyKnockback(EntityState state)
        {
            // A force of 0 or less, from config 0 or a zero fallback, means no push at all.
            var force = ResolveForce();
            if (force <= 0f)
            {
                return;
            }
            if (state.outer == null)
            {
                return;
            }
            var body = state.outer.GetComponent<CharacterBody>();
            // Only the authoritative copy applies the force; other copies and bodies without a
            // motor are left alone.
            if (body == null || !body.hasAuthority || body.characterMotor == null)
            {
                return;
            }

            // 用 inputBank.aimDirection 作瞄准方向，取不到时退回 -outer.transform.forward。
            var aim = body.inputBank != null ? body.inputBank.aimDirection : Vector3.zero;
            // The fallback is used when inputBank is missing or aimDirection is exactly zero.
            if (aim == Vector3.zero)
            {
                aim = -state.outer.transform.forward;
            }
            // The direction is normalized before scaling, so the magnitude is always exactly
            // force; for example, force 100 yields a push of 100 opposite the aim.
            body.characterMotor.ApplyForce(-aim.normalized * force, false, false);
            if (!_applied)
            {
                _applied = true;
                Log(LogLevel.Info, "命令：注射推力已生效 —— 每枚注射器反向推 " + force.ToString("0.##")
                    + "（与磁轨炮手 M1 的 selfKnockbackForce 一致）。");
            }
        }

        /// <summary>
        /// Order: an already cached value, then a non-negative configured value, then the value
        /// read from the other state, then the fallback entry.
        /// </summary>
        private static float ResolveForce()
        {
            if (!float.IsNaN(_resolvedForce))
            {
                return _resolvedForce; // 已解析过（正数、0 或已兜底）
            }
            var configured = _force == null ? -1f : _force.Value;
            if (configured >= 0f)
            {
                _resolvedForce = configured;
                Log(LogLevel.Info, "命令：注射推力：按配置使用 " + configured.ToString("0.##") + "（不读取磁轨炮手的数值）。");
                return _resolvedForce;
            }
            // A read of 0 or less counts as failure. If the fallback is also 0 or less, the cached
            // result disables pushing for the rest of the process.
            _resolvedForce = ReadRailgunnerKnockback();
            if (_resolvedForce <= 0f)
            {
                _resolvedForce = _fallbackForce == null ? 0f : _fallbackForce.Value;
                Log(LogLevel.Warning, "命令：注射推力：没能读到磁轨炮手 M1 的 selfKnockbackForce，改用兜底值 "
                    + _resolvedForce.ToString("0.##") + "。");
            }
            else
            {
                Log(LogLevel.Info, "命令：注射推力：读到磁轨炮手 M1 的 selfKnockbackForce = "
                    + _resolvedForce.ToString("0.##") + "。");
            }
            return _resolvedForce;
        }

        /// <summary>
        /// 用 EntityStateCatalog.InstantiateState + InitializeStateFields 实例化磁轨炮手 M1 的状态，
        /// 反射取 selfKnockbackForce。
        /// </summary>
        private static float ReadRailgunnerKnockback()
        {
            // The type and field are looked up by name; if either is missing the result is 0,
            // which ResolveForce treats as failure.
            var pistolType = AccessTools.TypeByName(PistolStateName);
            if (pistolType == null)
            {
                Log(LogLevel.Warning, "命令：注射推力：找不到状态类型 " + PistolStateName + "。");
                return 0f;
            }
            var knockbackField = AccessTools.Field(pistolType, KnockbackFieldName);
            if (knockbackField == null)
            {
                Log(LogLevel.Warning, "命令：注射推力：取不到字段 " + PistolStateName + "." + KnockbackFieldName + "。");
                return 0f;
            }
            try
            {
                // The state is created through the catalog and its fields initialized before
                // selfKnockbackForce is read. A null state or any exception yields 0.
                var state = EntityStateCatalog.InstantiateState(pistolType);
                if (state == null)
                {
                    return 0f;
                }
                EntityStateCatalog.InitializeStateFields(state);
                return Convert.ToSingle(knockbackField.GetValue(state));
            }
            catch (Exception exception)
            {
                Log(LogLevel.Warning, "命令：注射推力：读取 selfKnockbackForce 异常："
                    + exception.GetType().Name + " " + exception.Message);
                return 0f;
            }
        }

        /// <summary>
        /// Null entry counts as enabled, matching the Bind default.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Messages are dropped while _log is null, that is, before Init.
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
