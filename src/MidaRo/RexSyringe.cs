/*
 * Changes the primary syringe attack through Harmony. Init binds the config entries. Patch reads
 * them once and picks at most one FixedUpdate transpiler: one makes every shot load the special
 * prefab and sound, the other compares against 0 instead of projectileCount − 1. Patch also
 * installs a postfix on ProjectileManager.InitializeProjectile. That postfix checks each spawned
 * projectile against the state's two static prefab fields and, for matches, writes the current
 * proc coefficient and heal fraction from config. Init must run before Patch, and Patch must set
 * _stateType before calling harmony.Patch, because the transpilers and the prefab check read it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace MidaRo
{
    public static class RexSyringe
    {
        /// <summary>
        /// Resolved by name in Patch; if the game has no type by this name, Patch logs an error and
        /// installs nothing.
        /// </summary>
        const string StateTypeName = "EntityStates.Treebot.Weapon.FireSyringe";

        /// <summary>
        /// These stay null until Init runs; the getters below read null as the bound default rather
        /// than failing.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<bool> _allSyringesSpecial;
        static ConfigEntry<bool> _firstSyringeSpecial;
        static ConfigEntry<float> _procCoefficient;
        static ConfigEntry<float> _healFraction;

        static ManualLogSource _log;
        static Type _stateType;
        /// <summary>
        /// One-shot flags so the "applied" messages are logged once per session, not once per
        /// projectile.
        /// </summary>
        static bool _firstApplyLogged;
        static bool _healApplyLogged;
        /// <summary>
        /// NaN means "not captured yet". The first syringe seen records its original coefficient
        /// here, and it is used only in the one-time log.
        /// </summary>
        static float _vanillaProcCoefficient = float.NaN;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("Inject", "Enabled", true,
                "是否调整 M1「命令：注射」。false = 完全保持原版。");
            _allSyringesSpecial = cfg.Bind("Inject", "AllSyringesSpecial", true,
                "让 M1「命令：注射」三枚注射器**全都**带原版的弱化 debuff 与吸取（1.4.65 起 30%）。\n" +
                "原版只有最后一枚是特殊注射器（finalProjectilePrefab 上挂了弱化 + 吸血组件），\n" +
                "本项改为三枚都用那枚特殊预制体；「增殖生长」衍生体的三连发也同步这一设置。\n" +
                "false = 退回旧行为，由 FirstSyringeIsSpecial 决定特殊枚排第几位。改完需要重启游戏。");
            _firstSyringeSpecial = cfg.Bind("Inject", "FirstSyringeIsSpecial", true,
                "把带弱化 + 吸取的那枚注射器挪到**最先发射**的那枚。\n" +
                "原版它是最后一枚（技能原文：The last syringe Weakens and heals for 60% of damage dealt，\n" +
                "本模组把吸取倍率改成了下面的 HealFraction，默认 30%）。\n" +
                "这样第一发先挂上弱化，后面两发吃到更高的伤害。\n" +
                "false = 保持原版顺序（最后一枚才是特殊的）。改完需要重启游戏。");
            _procCoefficient = cfg.Bind("Inject", "ProcCoefficient", 0.7f,
                "M1 每枚注射器的触发系数（原版 0.5）。系数越高，\n" +
                "尤克里里、导弹、三尖匕首之类的命中类道具越容易触发。\n" +
                "填负数 = 沿用原版 0.5。这个值运行期读取，改完下次开火就生效。");
            _healFraction = cfg.Bind("Inject", "HealFraction", 0.3f,
                "特殊注射器的吸取比例：按造成伤害的多少比例治疗雷克斯。原版 0.6（60%），1.4.65 起默认 0.3（30%）。\n" +
                "对「增殖生长」衍生体三连发同样生效（共用同一枚特殊注射器预制体）。\n" +
                "填负数 = 沿用原版 0.6。这个值运行期读取，改完下次开火就生效。");
        }

        public static bool IsEnabled
        {
            // A missing entry counts as enabled, so the patched behaviour is the default.
            get { return _enabled == null || _enabled.Value; }
        }

        public static bool AllSyringesSpecialEnabled
        {
            // When both this and FirstSyringeIsSpecial are true, this one wins in Patch and in
            // Summary.
            get { return IsEnabled && (_allSyringesSpecial == null || _allSyringesSpecial.Value); }
        }

        public static bool FirstSyringeSpecialEnabled
        {
            get { return IsEnabled && (_firstSyringeSpecial == null || _firstSyringeSpecial.Value); }
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [命令：注射:原版未改动]";
            }

            string order = " [命令：注射:";
            if (AllSyringesSpecialEnabled)
            {
                order += "三枚全带弱化+吸取";
            }
            else
            {
                order += FirstSyringeSpecialEnabled ? "第一枚带弱化+吸取" : "顺序沿用原版";
            }

            // Worked example with defaults 0.7 and 0.3: the text ends "，触发系数 0.5 → 0.7，吸取 60% →
            // 30%]". A negative value drops that part. The 0.5 and 60% are fixed text, not values
            // read from the game.
            if (ProcCoefficientValue() >= 0f)
            {
                order += "，触发系数 0.5 → " + ProcCoefficientValue().ToString("0.##");
            }

            if (HealFractionValue() >= 0f)
            {
                order += "，吸取 60% → " + (HealFractionValue() * 100f).ToString("0.#") + "%";
            }

            return order + "]";
        }

        // 旧的「特殊枚排第几位」开关，只在 AllSyringesSpecial 关掉时才起作用。
        static bool IsSpecialOrderEnabled
        {
            // Unlike FirstSyringeSpecialEnabled this ignores IsEnabled; Patch has already returned
            // by the time it is read when the feature is off.
            get { return _firstSyringeSpecial == null || _firstSyringeSpecial.Value; }
        }

        static float ProcCoefficientValue()
        {
            // The fallback matches the bound default, so Summary and the postfix agree even before
            // Init.
            return _procCoefficient != null ? _procCoefficient.Value : 0.7f;
        }

        static float HealFractionValue()
        {
            return _healFraction != null ? _healFraction.Value : 0.3f;
        }

        public static void Patch(Harmony harmony)
        {
            // When disabled, neither the transpiler nor the postfix is installed; the postfix also
            // rechecks IsEnabled at run time.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "命令：注射：按配置保持原版，不挂任何补丁。");
                return;
            }

            // Kept in a static field because Harmony calls the transpiler inside harmony.Patch,
            // and the transpiler reads this type to find its fields.
            _stateType = AccessTools.TypeByName(StateTypeName);
            if (_stateType == null)
            {
                Log(LogLevel.Error, "命令：注射补丁失败：找不到状态类型 " + StateTypeName + "。");
                return;
            }

            bool allSpecial = AllSyringesSpecialEnabled;
            // The two transpilers are exclusive: with both options true only the all-special one
            // is applied, and the reorder one is used only when AllSyringesSpecial is false.
            bool reorder = !allSpecial && IsSpecialOrderEnabled;
            if (allSpecial || reorder)
            {
                MethodInfo fixedUpdate = AccessTools.Method(_stateType, "FixedUpdate");
                if (fixedUpdate != null)
                {
                    string transpilerName = allSpecial ? "AllSyringesSpecialTranspiler" : "FirstSyringeTranspiler";
                    harmony.Patch(fixedUpdate,
                        transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexSyringe), transpilerName)));
                    Log(LogLevel.Info, "补丁已挂载：" + _stateType.Name + ".FixedUpdate <- " + transpilerName +
                        (allSpecial
                            ? "（三枚全部使用特殊注射器：弱化 + 吸取）"
                            : "（特殊注射器挪到第一枚）"));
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

            // Installed regardless of the order options, so proc and heal overrides apply even
            // with the vanilla firing order. It runs for every projectile in the game, and the
            // filtering happens in the postfix.
            MethodInfo initializeProjectile = AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile");
            if (initializeProjectile != null)
            {
                harmony.Patch(initializeProjectile,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(RexSyringe), "InitializeProjectilePostfix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileManager.InitializeProjectile <- InitializeProjectilePostfix" +
                    "（触发系数 → " + (ProcCoefficientValue() >= 0f ? ProcCoefficientValue().ToString("0.##") : "原版") +
                    "，吸取 → " + (HealFractionValue() >= 0f ? (HealFractionValue() * 100f).ToString("0.#") + "%" : "原版") +
                    "；衍生体三连发共用此补丁）");
            }
            else
            {
                Log(LogLevel.Error, "命令：注射补丁失败：取不到 ProjectileManager.InitializeProjectile。");
            }
        }

        // ---------------------------------------------------------
        // Transpiler「三枚都用特殊注射器」：
        //   FixedUpdate 里「ldsfld projectilePrefab → stloc.1」那一处换成 finalProjectilePrefab，
        //   「ldsfld attackSound → stloc.2」那一处换成 finalAttackSound，
        //   于是每一枚都用带弱化 + 吸取组件的特殊注射器预制体。
        //
        // Transpiler「把特殊那枚挪到第一枚」（AllSyringesSpecial 关掉时的旧选项）：
        //   把判断里的「ldsfld projectileCount + ldc.i4.1 + sub」换成「ldc.i4.0」，bne.un / bne.un.s 不动，
        //   于是特殊注射器改在第一枚发射。
        // ---------------------------------------------------------
        public static IEnumerable<CodeInstruction> AllSyringesSpecialTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Works on a copy of the IL list and edits it in place by index, so instruction count
            // and branch targets stay unchanged.
            var codes = new List<CodeInstruction>(instructions);
            FieldInfo normalField = AccessTools.Field(_stateType, "projectilePrefab");
            FieldInfo specialField = AccessTools.Field(_stateType, "finalProjectilePrefab");
            FieldInfo normalSound = AccessTools.Field(_stateType, "attackSound");
            FieldInfo specialSound = AccessTools.Field(_stateType, "finalAttackSound");
            // Without both prefab fields nothing can be swapped, so the IL is returned untouched;
            // the sound fields are optional.
            if (normalField == null || specialField == null)
            {
                Log(LogLevel.Error, "三枚特殊注射器失败：取不到 projectilePrefab / finalProjectilePrefab。");
                return codes;
            }

            int patched = 0;
            int soundPatched = 0;
            // The bound i + 1 < Count guarantees codes[i + 1] exists for the store check below.
            for (int i = 0; i + 1 < codes.Count; i++)
            {
                if (codes[i].opcode != OpCodes.Ldsfld)
                {
                    continue;
                }

                var field = codes[i].operand as FieldInfo;
                if (field == null)
                {
                    continue;
                }

                // Only a projectilePrefab load stored directly into local 1 is replaced, so any
                // other read of projectilePrefab in FixedUpdate keeps its original meaning.
                if (field == normalField && IsLocalStore(codes[i + 1], 1))
                {
                    codes[i] = new CodeInstruction(OpCodes.Ldsfld, specialField); // 投射体预制体
                    patched++;
                    continue;
                }

                // The sound swap needs finalAttackSound to exist and the load to be stored into
                // local 2; if it fails, the prefab swap still stands.
                if (field == normalSound && specialSound != null && IsLocalStore(codes[i + 1], 2))
                {
                    codes[i] = new CodeInstruction(OpCodes.Ldsfld, specialSound); // 音效
                    soundPatched++;
                }
            }

            // Success means exactly one prefab match. Zero or several matches log an error, but
            // the list is returned either way with whatever replacements were made.
            if (patched == 1)
            {
                Log(LogLevel.Info, "三枚注射器已全部改为特殊注射器（预制体" +
                    (soundPatched == 1 ? " + 音效" : "") + "）；弱化 + 吸取每枚都生效。");
            }
            else
            {
                Log(LogLevel.Error, "三枚特殊注射器失败：FixedUpdate 里匹配到 " + patched +
                    " 处 projectilePrefab→stloc.1（期望 1 处）。");
            }

            return codes;
        }

        /// <summary>
        /// Returns true when the instruction stores into local slot index. Slots 0–3 match their
        /// short opcodes, and any slot can match stloc.s with a byte operand or stloc with a short
        /// operand.
        /// </summary>
        static bool IsLocalStore(CodeInstruction ins, int index)
        {
            OpCode op = ins.opcode;
            if (index == 0 && op == OpCodes.Stloc_0)
            {
                return true;
            }

            if (index == 1 && op == OpCodes.Stloc_1)
            {
                return true;
            }

            if (index == 2 && op == OpCodes.Stloc_2)
            {
                return true;
            }

            if (index == 3 && op == OpCodes.Stloc_3)
            {
                return true;
            }

            if (op == OpCodes.Stloc_S && ins.operand is byte && (byte)ins.operand == index)
            {
                return true;
            }

            if (op == OpCodes.Stloc && ins.operand is short && (short)ins.operand == index)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for the exact four-instruction run ldsfld projectileCount, ldc.i4.1, sub,
        /// bne.un(.s), and makes the branch compare against 0. With projectileCount 3, the special
        /// shot test changes from "== 2" to "== 0".
        /// </summary>
        public static IEnumerable<CodeInstruction> FirstSyringeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            FieldInfo projectileCountField = AccessTools.Field(_stateType, "projectileCount");
            if (projectileCountField == null)
            {
                Log(LogLevel.Error, "顺序调整失败：取不到字段 projectileCount。");
                return codes;
            }

            int patched = 0;
            // The bound i + 3 < Count keeps the branch check at codes[i + 3] in range.
            for (int i = 0; i + 3 < codes.Count; i++)
            {
                if (codes[i].opcode != OpCodes.Ldsfld)
                {
                    continue;
                }

                var loadedField = codes[i].operand as FieldInfo;
                if (loadedField == null || loadedField != projectileCountField)
                {
                    continue;
                }

                if (codes[i + 1].opcode != OpCodes.Ldc_I4_1 || codes[i + 2].opcode != OpCodes.Sub)
                {
                    continue;
                }

                OpCode branch = codes[i + 3].opcode;
                if (branch != OpCodes.Bne_Un && branch != OpCodes.Bne_Un_S)
                {
                    continue;
                }

                // 「projectileCount - 1」换成 0，特殊注射器改在第一枚发射；随后跳过改过的这几条指令。
                codes[i] = new CodeInstruction(OpCodes.Ldc_I4_0);
                // The two instructions become nops instead of being removed, so the list keeps its
                // length and the branch stays at i + 3.
                codes[i + 1].opcode = OpCodes.Nop;
                codes[i + 1].operand = null;
                codes[i + 2].opcode = OpCodes.Nop;
                codes[i + 2].operand = null;
                patched++;
                // Together with the loop's own increment, this skips past the branch so the
                // patched run is not scanned again.
                i += 3;
            }

            // Every matching run is patched, unlike the all-special transpiler, which expects
            // exactly one match.
            if (patched > 0)
            {
                Log(LogLevel.Info, "顺序已调整（" + patched + " 处 projectileCount-1 → 0）：" +
                    "最先发射的那枚现在是带弱化 + 吸取的特殊注射器。");
            }
            else
            {
                Log(LogLevel.Error, "顺序调整失败：FixedUpdate 里没找到 projectileCount - 1 + bne.un 那一串。");
            }

            return codes;
        }

        /// <summary>
        /// Harmony binds these parameters by name to the patched method's arguments. Any exception
        /// is caught and logged as a warning so projectile spawning continues.
        /// </summary>
        public static void InitializeProjectilePostfix(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                if (!IsEnabled || projectileController == null)
                {
                    return;
                }

                // The filter is by prefab identity, so any projectile spawned with either syringe
                // prefab gets these changes, whatever fired it.
                if (!IsSyringePrefab(fireProjectileInfo.projectilePrefab))
                {
                    return;
                }

                float procCoefficient = ProcCoefficientValue();
                // A negative config value leaves the coefficient the projectile already has.
                if (procCoefficient >= 0f)
                {
                    float before = projectileController.procCoefficient;
                    if (float.IsNaN(_vanillaProcCoefficient))
                    {
                        _vanillaProcCoefficient = before;
                    }

                    // The 0.0001 tolerance skips the write and the log when the value already
                    // matches, for example a config of 0.5 on a projectile already at 0.5.
                    if (Mathf.Abs(before - procCoefficient) >= 0.0001f)
                    {
                        projectileController.procCoefficient = procCoefficient;
                        if (!_firstApplyLogged)
                        {
                            _firstApplyLogged = true;
                            Log(LogLevel.Info, "命令：注射已生效 —— 触发系数 " +
                                _vanillaProcCoefficient.ToString("0.##") + " → " + procCoefficient.ToString("0.##") +
                                "，每一枚注射器都能更容易触发道具效果。");
                        }
                    }
                }

                float healFraction = HealFractionValue();
                if (healFraction >= 0f)
                {
                    // Every heal component on the projectile is rewritten. A projectile without
                    // this component gets only the proc change above.
                    ProjectileHealOwnerOnDamageInflicted[] healers = projectileController.GetComponents<ProjectileHealOwnerOnDamageInflicted>();
                    for (int i = 0; i < healers.Length; i++)
                    {
                        ProjectileHealOwnerOnDamageInflicted healer = healers[i];
                        // The same 0.0001 tolerance applies here: with a config of 0.3, a healer
                        // already at 0.3 is skipped.
                        if (healer == null || Mathf.Abs(healer.fractionOfDamage - healFraction) < 0.0001f)
                        {
                            continue;
                        }

                        healer.fractionOfDamage = healFraction;
                        if (!_healApplyLogged)
                        {
                            _healApplyLogged = true;
                            Log(LogLevel.Info, "命令：注射吸取已生效：原版 60% → " + (healFraction * 100f).ToString("0.#") + "%（衍生体三连发同步）。");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "注射射弹改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false until Patch has set _stateType, so the postfix does nothing before then.
        /// </summary>
        static bool IsSyringePrefab(GameObject prefab)
        {
            if (prefab == null || _stateType == null)
            {
                return false;
            }

            // 原版特殊枚（最后一枚）的预制体 = finalProjectilePrefab。
            FieldInfo normalField = AccessTools.Field(_stateType, "projectilePrefab");
            FieldInfo specialField = AccessTools.Field(_stateType, "finalProjectilePrefab");
            if (normalField != null)
            {
                // Both fields are static, hence the null target; they are re-read on every call,
                // so later changes to the fields are seen.
                object normal = normalField.GetValue(null);
                // The compare is by reference because one side is typed object.
                if (prefab == normal)
                {
                    return true;
                }
            }

            if (specialField != null)
            {
                object special = specialField.GetValue(null);
                if (prefab == special)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Silently drops messages if Init has not supplied a logger.
        /// </summary>
        static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
