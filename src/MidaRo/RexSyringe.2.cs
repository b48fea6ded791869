/*
 * Changes the FireSyringe entity state in two ways: a transpiler on its FixedUpdate changes which
 * shot gets the special prefab, and a postfix on ProjectileManager.InitializeProjectile rewrites
 * procCoefficient on projectiles spawned from either syringe prefab. Init binds the config, and
 * Patch resolves the state type into _stateType, which both the transpiler and IsSyringePrefab
 * depend on, so Patch must run first. The shot order is fixed at startup, while the coefficient
 * value is read again on every spawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MidaRo
{
    /// <summary>
    /// "命令：注射"（M1）的调整。
    /// 原版 FireSyringe 每发射 3 枚：前 2 枚是 projectilePrefab，最后一枚是
    /// finalProjectilePrefab（带弱化减益 + 60% 吸血），原因是
    /// «The last syringe Weakens and heals.»。
    /// 两件事：
    ///  1) 把特殊的那枚挪到**最先发射**的那枚（FirstSyringeIsSpecial，默认开）。
    ///  2) 触发系数 proc 0.5 → 0.7（ProcCoefficient，负数 = 沿用原版）。系数影响
    ///     所有命中类道具的命中检定：尤克里里、卫星、导弹、冰块隐刀、三尖匕首、
    ///     神经毒素……
    /// </summary>
    public static class RexSyringe
    {
        /// <summary>
        /// Resolved by name at Patch time; if the type is missing, neither patch is installed.
        /// </summary>
        private const string StateTypeName = "EntityStates.Treebot.Weapon.FireSyringe";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _firstSyringeSpecial;
        private static ConfigEntry<float> _procCoefficient;
        private static ManualLogSource _log;
        /// <summary>
        /// Set in Patch. While it is null, IsSyringePrefab returns false and the postfix leaves
        /// every projectile alone.
        /// </summary>
        private static Type _stateType;
        /// <summary>
        /// Makes the "applied" message appear only once per process.
        /// </summary>
        private static bool _firstApplyLogged;
        /// <summary>
        /// NaN means no syringe has been seen yet; the first coefficient seen is captured only for
        /// the log text.
        /// </summary>
        private static float _vanillaProcCoefficient = float.NaN;

        /// <summary>绑定配置。游戏数据还没加载，这里只注册 Config Manager 项。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("Inject", "Enabled", true,
                "是否调整 M1「命令：注射」。false = 完全保持原版。");
            _firstSyringeSpecial = cfg.Bind("Inject", "FirstSyringeIsSpecial", true,
                "把带弱化 + 吸取的那枚注射器挪到**最先发射**的那枚。\n" +
                "原版它是最后一枚（技能原文：The last syringe Weakens and heals for 60% of damage dealt）。\n" +
                "这样第一发先挂上弱化，后面两发吃到更高的伤害。\n" +
                "false = 保持原版顺序（最后一枚才是特殊的）。改完需要重启游戏。");
            _procCoefficient = cfg.Bind("Inject", "ProcCoefficient", 0.7f,
                "M1 每枚注射器的触发系数（原版 0.5）。系数越高，\n" +
                "尤克里里、导弹、三尖匕首之类的命中类道具越容易触发。\n" +
                "填负数 = 沿用原版 0.5。这个值运行期读取，改完下次开火就生效。");
        }

        /// <summary>
        /// A null entry counts as enabled, matching the Bind default.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>「命令：注射」是否启用了"特殊注射器随第一枚"的顺序。</summary>
        public static bool FirstSyringeSpecialEnabled =>
            IsEnabled && (_firstSyringeSpecial == null || _firstSyringeSpecial.Value);

        /// <summary>背包页摘要。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [命令：注射:原版未改动]";
            }
            var text = " [命令：注射:";
            // Reports the config, not whether the transpiler actually found its pattern.
            if (FirstSyringeSpecialEnabled)
            {
                text += "第一枚带弱化+吸取";
            }
            else
            {
                text += "顺序沿用原版";
            }
            // A negative coefficient means the original value is kept, so the arrow text is left
            // out; the 0.5 shown is fixed text, not read from the game.
            if (ProcCoefficientValue() >= 0f)
            {
                text += "，触发系数 0.5 → " + ProcCoefficientValue().ToString("0.##");
            }
            return text + "]";
        }

        /// <summary>
        /// Unlike FirstSyringeSpecialEnabled this ignores Enabled, which is fine here because Patch
        /// has already returned when Enabled is false.
        /// </summary>
        private static bool IsSpecialOrderEnabled => _firstSyringeSpecial == null || _firstSyringeSpecial.Value;

        // 运行期读取，面板改完下一次开火就生效。
        private static float ProcCoefficientValue() => _procCoefficient != null ? _procCoefficient.Value : 0.7f;

        /// <summary>挂载两个补丁：发射顺序 + 触发系数。</summary>
        public static void Patch(Harmony harmony)
        {
            // Nothing is installed when disabled, and turning Enabled on later needs a restart;
            // the postfix also checks IsEnabled again, so turning it off later stops the
            // coefficient change.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "命令：注射：按配置保持原版，不挂任何补丁。");
                return;
            }

            // Must be set before harmony.Patch runs the transpiler, which reads _stateType to find
            // projectileCount.
            _stateType = AccessTools.TypeByName(StateTypeName);
            if (_stateType == null)
            {
                Log(LogLevel.Error, "命令：注射补丁失败：找不到状态类型 " + StateTypeName + "。");
                return;
            }

            // Read only here, which is why changing FirstSyringeIsSpecial needs a restart.
            if (IsSpecialOrderEnabled)
            {
                var fixedUpdate = AccessTools.Method(_stateType, "FixedUpdate");
                if (fixedUpdate != null)
                {
                    harmony.Patch(fixedUpdate,
                        transpiler: new HarmonyMethod(
                            AccessTools.Method(typeof(RexSyringe), "FirstSyringeTranspiler")));
                    Log(LogLevel.Info, "补丁已挂载：" + _stateType.Name + ".FixedUpdate <- FirstSyringeTranspiler（特殊注射器挪到第一枚）");
                }
                else
                {
                    Log(LogLevel.Error, "命令：注射补丁失败：取不到 FixedUpdate。");
                }
            }
            else
            {
                Log(LogLevel.Info, "命令：注射：按配置保持原版顺序（最后一枚才是特殊的）。");
            }

            // The postfix is installed only if the value is non-negative at startup. Switching
            // from negative to positive later needs a restart, while a later negative value makes
            // the installed postfix do nothing.
            if (ProcCoefficientValue() >= 0f)
            {
                // Hooking projectile initialization covers every projectile in the game, so the
                // postfix itself filters for syringe prefabs.
                var initialize = AccessTools.Method(typeof(RoR2.Projectile.ProjectileManager), "InitializeProjectile");
                if (initialize != null)
                {
                    harmony.Patch(initialize,
                        postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(RexSyringe), "InitializeProjectilePostfix")));
                    Log(LogLevel.Info, "补丁已挂载：ProjectileManager.InitializeProjectile <- InitializeProjectilePostfix（触发系数 → " + ProcCoefficientValue().ToString("0.##") + "）");
                }
                else
                {
                    Log(LogLevel.Error, "命令：注射补丁失败：取不到 ProjectileManager.InitializeProjectile。");
                }
            }
        }

        /// <summary>
        /// 把 FixedUpdate 里和 "projectileCount - 1" 比较的那几处改成和 0 比较，
        /// 这样特殊注射器就在第 1 枚发出，后续两枚是 projectilePrefab。
        ///
        /// 命中的指令形状是
        ///     ldsfld projectileCount ; ldc.i4.1 ; sub ; bne.un[.s]
        /// 前三条换成 ldc.i4.0 ; nop ; nop，分支指令原样保留。
        /// </summary>
        public static IEnumerable<CodeInstruction> FirstSyringeTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            // Depends on _stateType set in Patch; if the field is missing, the method is returned
            // unchanged.
            var projectileCountField = AccessTools.Field(_stateType, "projectileCount");
            if (projectileCountField == null)
            {
                Log(LogLevel.Error, "顺序调整失败：取不到字段 projectileCount。");
                return list;
            }

            var hits = 0;
            // Window of four instructions; index + 3 < list.Count keeps it in range.
            for (var index = 0; index + 3 < list.Count; index++)
            {
                var instruction = list[index];
                if (instruction.opcode != OpCodes.Ldsfld)
                {
                    continue;
                }
                var field = instruction.operand as FieldInfo;
                if (field == null || field != projectileCountField)
                {
                    continue;
                }
                // For a projectileCount of 3 the original compares against 2, the last zero-based
                // shot. After the rewrite it compares against 0, so the path that the last shot
                // took is now taken by the first.
                if (list[index + 1].opcode != OpCodes.Ldc_I4_1 || list[index + 2].opcode != OpCodes.Sub)
                {
                    continue;
                }
                var branch = list[index + 3].opcode;
                if (branch != OpCodes.Bne_Un && branch != OpCodes.Bne_Un_S)
                {
                    continue;
                }
                // ldc.i4.0 pushes one int, just as the three original instructions did. Turning
                // the next two into nop in place keeps the list length, so no later index shifts.
                list[index] = new CodeInstruction(OpCodes.Ldc_I4_0);
                list[index + 1].opcode = OpCodes.Nop;
                list[index + 1].operand = null;
                list[index + 2].opcode = OpCodes.Nop;
                list[index + 2].operand = null;
                hits++;
                // Jumps past the rewritten window so the same instructions are not checked again.
                index += 3;
            }

            if (hits > 0)
            {
                Log(LogLevel.Info, "顺序已调整（" + hits + " 处 projectileCount-1 → 0）：最先发射的那枚现在是带弱化 + 吸取的特殊注射器。");
            }
            else
            {
                Log(LogLevel.Error, "顺序调整失败：FixedUpdate 里没找到 projectileCount - 1 + bne.un 那一串。");
            }
            return list;
        }

        /// <summary>
        /// 改每枚注射器的 procCoefficient。只命中 FireSyringe 发射的弹体（靠预制体引用判断），
        /// 其他弹丸不受影响。
        /// </summary>
        public static void InitializeProjectilePostfix(
            RoR2.Projectile.ProjectileController projectileController,
            RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                // Runs for every projectile, so the early returns keep all non-syringe projectiles
                // untouched.
                if (!IsEnabled || projectileController == null)
                {
                    return;
                }
                if (!IsSyringePrefab(fireProjectileInfo.projectilePrefab))
                {
                    return;
                }
                // Read on every spawn, so a change in the config panel applies from the next shot.
                var target = ProcCoefficientValue();
                if (target < 0f)
                {
                    return;
                }
                // vanilla is the controller's coefficient as the game set it. Only the first one
                // seen is kept, and only for the log message.
                var vanilla = projectileController.procCoefficient;
                if (float.IsNaN(_vanillaProcCoefficient))
                {
                    _vanillaProcCoefficient = vanilla;
                }
                // Within 0.0001 of the target there is nothing to write; for example, a config of
                // 0.5 on a projectile already at 0.5.
                if (Mathf.Abs(vanilla - target) < 0.0001f)
                {
                    return;
                }
                projectileController.procCoefficient = target;
                if (!_firstApplyLogged)
                {
                    _firstApplyLogged = true;
                    Log(LogLevel.Info, "命令：注射已生效 —— 触发系数 " + _vanillaProcCoefficient.ToString("0.##")
                        + " → " + target.ToString("0.##") + "，每一枚注射器都能更容易触发道具效果。");
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed so projectile spawning carries on with the
                // unmodified coefficient.
                Log(LogLevel.Warning, "触发系数改写异常（已忽略）：" + exception.GetType().Name + " " + exception.Message);
            }
        }

        /// <summary>判断一个预制体是不是 FireSyringe 的两个弹体预制体之一。</summary>
        private static bool IsSyringePrefab(GameObject prefab)
        {
            // A null prefab, or a null _stateType before Patch, never counts as a syringe.
            if (prefab == null || _stateType == null)
            {
                return false;
            }
            // 按 FireSyringe 的两个静态预制体字段比对引用
            var projectileField = AccessTools.Field(_stateType, "projectilePrefab");
            var finalField = AccessTools.Field(_stateType, "finalProjectilePrefab");
            // Both static fields are read with GetValue(null) on every call. The comparison is a
            // reference comparison after casting to object, so Unity's overloaded == is not
            // involved.
            if (projectileField != null)
            {
                var candidate = projectileField.GetValue(null);
                if ((object)prefab == candidate)
                {
                    return true;
                }
            }
            if (finalField != null)
            {
                var candidate = finalField.GetValue(null);
                if ((object)prefab == candidate)
                {
                    return true;
                }
            }
            return false;
        }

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
