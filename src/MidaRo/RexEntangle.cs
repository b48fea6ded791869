/*
 * Repeats the flower state's root pulse on a fixed timer instead of once per target, and adds
 * optional extras: a shorter tendril lifetime, a Weak buff, on-hit item procs, a damage multiplier
 * and a fast scan for newly arrived targets. Init binds the config entries, and Patch runs next.
 * Patch caches the IL constants and resolves the state type. It then transpiles FixedUpdate and
 * wraps RootPulse with a prefix, a postfix and a transpiler. If the Contains rewrite succeeded, it
 * also adds a FixedUpdate postfix that re-invokes RootPulse with the shared static CatchOnlyNew
 * flag raised. The prefix and postfix share _storedDamage to change the damage field for one call
 * and then put it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MidaRo
{
    /// <summary>
    /// 雷克斯 Q「触须生长」（TreebotFlower2Projectile，状态机 EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile）：
    /// 花朵存活期间，每隔 PulseInterval 生成一条触须、牵引并捆住一次敌人。
    ///   · IL：间隔 = duration / rootPulseCount，改成 PulseInterval；
    ///   · IL：每条触须存活 = Mathf.Max(0.2f, duration - fixedAge)，改成 TendrilLifetime（不填就维持原版）；
    ///   · IL：「已捆绑的敌人跳过」——rootedBodies.Contains 的结果再 AND CatchOnlyNew，
    ///        正常脉冲时捆着的也拉一遍、再吃一次伤害，补扫时只处理新目标；
    ///   · IL：每次牵引附加 WeakenDuration 秒「弱化」（RoR2Content.Buffs.Weak，= 自然毒素同款减益；0 = 不附加）；
    ///   · 前缀：把花朵上的 damage 字段临时乘上 DamageMultiplier，后缀还原。
    /// 只动这个技能。
    ///
    /// 配置（[TendrilGrowth] 段）：
    ///   Enabled               true/false，关掉 = 完全保持原版
    ///   PulseInterval         触须重新捆绑的间隔（秒），原版 duration / rootPulseCount
    ///   TendrilLifetime       每次生成的触须存活多久（秒）；原版一直挂到花谢，填 1.5 这种就能做到循环
    ///   DamageMultiplier      每次捆绑的伤害倍率，1 = 不改
    ///   WeakenDuration        每次捆绑给目标附加的「弱化」秒数，0 = 不附加
    ///   CatchScanInterval     额外扫描「溜进范围但还没被捆过」的新目标的间隔（秒），原版只在每次循环那一刻做一次范围
    ///                         检测，移速快的敌人会在两次循环之间直接冲过花朵——开着就能补抓到；0 = 不补扫
    ///   ProcCoefficient       捆绑伤害的 proc 系数（DamageInfo.procCoefficient），原版花朵 = 0（道具完全不触发）；
    ///                         1 = 每次捆绑都能触发道具效果，< 0 = 沿用原版
    ///   TriggerItemProcs      原版从不调 GlobalEventManager.OnHitEnemy，proc 写 1 也没用；开着就在花朵每下伤害之后
    ///                         补一句官方命中流程，道具才会真的触发；false = 保持原版
    /// </summary>
    public static class RexEntangle
    {
        // ===== 配置 =====
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Filled by Init. Each accessor below falls back to the same default as its Bind call when
        /// these are still null, so Summary and Patch also work if Init never ran.
        /// </summary>
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _tendrilLifetime;
        private static ConfigEntry<float> _damageMultiplier;
        private static ConfigEntry<float> _weakenDuration;
        private static ConfigEntry<float> _catchInterval;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<bool>  _triggerProcs;

        // 运行时缓存：写进 IL 的常量在 Patch() 时定下来（改配置需要重启游戏）
        private static float _intervalValue = 1.5f;
        private static float _tendrilValue = 1.5f;
        private static float _weakenValue = 3f;
        /// <summary>
        /// Decides at patch time whether the OnHitEnemy call is inserted at all; turning it on or
        /// off later has no effect on already transpiled IL.
        /// </summary>
        private static bool _triggerProcsValue = true;

        /// <summary>
        /// Stays null until Init, and Log silently drops messages while it is null.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Set by Patch. Field() returns null while this is null, which makes every transpiler step
        /// and the prefix/postfix skip their reflective work.
        /// </summary>
        private static Type _flowerType;
        /// <summary>
        /// Kept so the catch-scan postfix can invoke RootPulse by reflection on any flower
        /// instance.
        /// </summary>
        private static MethodInfo _rootPulseMethod;

        /// <summary>
        /// These one-shot flags are static, so they are shared by all flowers: the first-pulse
        /// summary and each failure message appear at most once per process.
        /// </summary>
        private static bool _firstPulseLogged;
        private static float _lastLogAt = -999f;
        private static bool _fieldResolveFailedLogged;
        private static bool _damageFieldFailedLogged;
        /// <summary>
        /// NaN means the prefix did not change damage, so the postfix has nothing to restore. The
        /// prefix sets it, and the postfix's finally clears it again.
        /// </summary>
        private static float _storedDamage = float.NaN;

        // 触发系数：把原版字段覆写成配置值（运行期读取），第一次读到的原版值记下来供日志使用；
        // 字段已经是配置值就不再重复写。
        private static float _vanillaProcCoefficient = float.NaN;
        /// <summary>
        /// Set after the first logged overwrite, so that only the first overwrite is logged.
        /// </summary>
        private static bool  _procCoefficientLogged;
        /// <summary>
        /// Set when the procCoefficient field cannot be resolved, so that this error is logged only
        /// once.
        /// </summary>
        private static bool  _procCoefficientFieldFailedLogged;

        // 补扫：给 FixedUpdate 挂的后缀，按配置间隔令 CatchOnlyNew = true 再调一次 RootPulse，
        // IL 改出来的「Contains 再 AND CatchOnlyNew」判定只放行新目标，捆绑续伤不受影响。
        public static bool CatchOnlyNew;
        /// <summary>
        /// Set only by RootPulseTranspiler, when at least one Contains branch was rewritten. Patch
        /// reads it right after patching RootPulse to decide whether the catch scan may be
        /// installed.
        /// </summary>
        private static bool _skipContainsPatched;
        /// <summary>
        /// Holds one countdown per flower instance. The weak table does not keep a finished state
        /// object alive, so its entry goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, StrongBox<float>> _catchTimers = new ConditionalWeakTable<object, StrongBox<float>>();
        private static bool _catchLogged;
        private static bool _catchFailedLogged;

        /// <summary>
        /// Guard the first success message and the first failure message of TriggerOnHit.
        /// </summary>
        private static bool _procTriggerLogged;
        private static bool _procTriggerFailedLogged;

        /// <summary>
        /// Both spellings are tried: the first is the reflection form with '+' for a nested type,
        /// and the second is the dotted form.
        /// </summary>
        private const string FlowerTypeNameNested = "EntityStates.Treebot.TreebotFlower+TreebotFlower2Projectile";
        private const string FlowerTypeNameDotted = "EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile";

        /// <summary>
        /// Must run before Patch, because Patch reads these entries to decide whether to patch at
        /// all and which constants to bake into the IL.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "TendrilGrowth", "Enabled", true,
                "是否让「触须生长」在花朵存续期间反复捆绑敌人。false = 完全保持原版（每个目标只被拉动、伤害一次）。");
            _interval = cfg.Bind(
                "TendrilGrowth", "PulseInterval", 1.5f,
                "触须重新捆绑的间隔（秒）。原版是 duration / rootPulseCount。\n" +
                "这个值会被写进 IL，改完需要重启游戏；填 0 或负数 = 沿用原版间隔。");
            _tendrilLifetime = cfg.Bind(
                "TendrilGrowth", "TendrilLifetime", 1.5f,
                "每次生成的触须存活多久（秒）。原版是「一直到花朵消失」。\n" +
                "这个值会被写进 IL，改完需要重启游戏；填 0 或负数 = 沿用原版（一直挂到花谢）。\n" +
                "和上面的间隔填一样的数，就能做到「旧触须刚消失，新触须立刻捆上」。");
            _damageMultiplier = cfg.Bind(
                "TendrilGrowth", "DamageMultiplier", 1f,
                "每次捆绑造成的伤害倍率。1 = 和原版那一次伤害一样（200%）；\n" +
                "想削弱持续输出就填 0.5 之类。这个值是运行期读取的。");
            _weakenDuration = cfg.Bind(
                "TendrilGrowth", "WeakenDuration", 3f,
                "触须每次拉扯时给目标附加的「弱化」时间（秒）。\n" +
                "弱化 = 雷克斯被动「自然毒素」那个减益（降低移动速度、护甲和伤害），\n" +
                "也就是 M1 最后一个注射器附带的效果。填 0 或负数 = 不附加弱化。\n" +
                "这个值会被写进 IL，改完需要重启游戏。");
            _catchInterval = cfg.Bind(
                "TendrilGrowth", "CatchScanInterval", 0.15f,
                "额外扫描「溜进范围但还没被捆过」的敌人的间隔（秒）。\n" +
                "原版只在每次脉冲那一刻做一次范围检测，移速快的敌人可能从两次脉冲之间\n" +
                "直接冲过花朵范围、压根没被捆住。开着这个就会高频补扫，新目标一进范围\n" +
                "立刻被拉住、吃一次伤害（已有的目标仍按上面的间隔结算，不会多打）。\n" +
                "填 0 或负数 = 关掉补扫（回到原版那种只在脉冲时检测的行为）。这个值运行期读取。");
            _procCoefficient = cfg.Bind(
                "TendrilGrowth", "ProcCoefficient", 1f,
                "捆绑伤害的触发系数（procCoefficient）。1 = 每次捆绑都能正常触发道具效果\n" +
                "（尤克里里、导弹、吸血镰刀等），原版这个技能通常是 0（完全不触发）。\n" +
                "填负数 = 沿用原版值。这个值运行期读取。");
            _triggerProcs = cfg.Bind(
                "TendrilGrowth", "TriggerItemProcs", true,
                "让捆绑伤害走官方的命中流程（TakeDamage 之后补一句 GlobalEventManager.OnHitEnemy），这样道具效果才会真的触发。\n" +
                "原版花朵只调了 TakeDamage、从没调过 OnHitEnemy，所以哪怕触发系数是 1，\n" +
                "三尖匕首、尤克里里之类的命中类道具也一次都不会触发。\n" +
                "false = 保持原版（不触发任何命中类道具）。");
        }

        public static bool IsEnabled
        {
            // Counts as enabled when Init has not run, which matches the Bind default of true.
            get { return _enabled == null || _enabled.Value; }
        }

        public static string Summary()
        {
            // Builds a one-line bracketed description from the live config. Example: the defaults
            // 1.5/1.5/3/0.15/1 list every part. The proc coefficient is left out when it is
            // negative, because a negative value means vanilla.
            if (_enabled == null || !_enabled.Value) return " [触须生长:原版未改动]";
            string s = " [触须生长:每" + IntervalValue().ToString("0.##") + "s 重新捆绑一次，触须存活 " + TendrilLifetimeValue().ToString("0.##") + "s";
            if (WeakenDurationValue() > 0f) s += "，每次拉扯附加弱化 " + WeakenDurationValue().ToString("0.##") + "s";
            if (CatchIntervalValue() > 0f) s += "，新目标进范围立刻捆住";
            float pc = ProcCoefficientValue();
            if (pc >= 0f) s += "，触发系数 " + pc.ToString("0.##");
            return s + "]";
        }

        public static void Patch(Harmony harmony)
        {
            // When disabled, Patch returns before touching the type, so nothing is patched and the
            // cached constants keep their initial values.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "触须生长：按配置保持原版，不挂任何补丁。");
                return;
            }

            // These must be cached before any harmony.Patch call, because the transpilers run
            // inside that call and read these statics there.
            _intervalValue = IntervalValue();
            _tendrilValue = TendrilLifetimeValue();
            _weakenValue = WeakenDurationValue();
            _triggerProcsValue = TriggerProcsValue();
            // TypeByName returns null when not found, so the ?? tries the dotted spelling next.
            _flowerType = AccessTools.TypeByName(FlowerTypeNameNested)
                ?? AccessTools.TypeByName(FlowerTypeNameDotted);
            if (_flowerType == null)
            {
                Log(LogLevel.Error, "触须生长补丁失败：找不到状态类型 " + FlowerTypeNameDotted + "（" + FlowerTypeNameNested + "）。");
                return;
            }

            MethodInfo fixedUpdate = AccessTools.Method(_flowerType, "FixedUpdate");
            MethodInfo rootPulse = AccessTools.Method(_flowerType, "RootPulse");
            if (fixedUpdate == null || rootPulse == null)
            {
                Log(LogLevel.Error, "触须生长补丁失败：取不到方法（FixedUpdate=" + (fixedUpdate == null ? "缺失" : "OK")
                    + "，RootPulse=" + (rootPulse == null ? "缺失" : "OK") + "）。");
                return;
            }

            // A zero or negative value means vanilla: for the interval, FixedUpdate gets no
            // transpiler; for the lifetime, the RootPulse transpiler skips its step 2.
            bool patchInterval = _intervalValue > 0f;
            bool patchTendril = _tendrilValue > 0f;

            // 1) 写死脉冲间隔（和持续时间解绑）
            if (patchInterval)
            {
                // The transpiler runs synchronously inside this call, so any pattern-match failure
                // is already logged before the next line.
                harmony.Patch(fixedUpdate,
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexEntangle), "PulseIntervalTranspiler")));
                Log(LogLevel.Info, "补丁已挂载：" + _flowerType.Name + ".FixedUpdate <- PulseIntervalTranspiler"
                    + "（脉冲间隔写死为 " + _intervalValue.ToString("0.##") + "s）");
            }
            else
            {
                Log(LogLevel.Info, "脉冲间隔沿用原版 duration / rootPulseCount。");
            }

            // 2) 已捆绑目标不再跳过（从第一次脉冲起就每下都能吃到伤害）+ 每次牵引附加弱化 + 每次伤害过命中流程（道具 proc）
            _rootPulseMethod = rootPulse;
            // RootPulse is always patched here, even with TendrilLifetime, Weaken and procs off.
            // This is because the Contains rewrite, the proc coefficient and the damage multiplier
            // do not depend on those settings.
            harmony.Patch(rootPulse,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RexEntangle), "RootPulsePrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RexEntangle), "RootPulsePostfix")),
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexEntangle), "RootPulseTranspiler")));
            Log(LogLevel.Info, "补丁已挂载：" + _flowerType.Name + ".RootPulse <- RootPulseTranspiler"
                + "（已捆绑目标不再跳过" + (patchTendril ? "，触须存活写死为 " + _tendrilValue.ToString("0.##") + "s" : "，触须存活沿用原版") + "）");

            // 3) 补扫「溜进范围的新目标」：每 CatchScanInterval 再调一次 RootPulse，只做新目标的范围检测（高频补扫）。
            //    只有 RootPulse → rootedBodies.Contains 那段 IL 改成功了（确认跳过判定真的动过）才挂补扫，否则补扫一开
            //    就会变成按 CatchScanInterval 节奏对「已捆绑的」再吃一次伤害，所以拿不准的话宁可不挂、只提示一声。
            if (CatchIntervalValue() > 0f && _skipContainsPatched)
            {
                // Reached only after the RootPulse patch above, since _skipContainsPatched becomes
                // true only while that transpiler runs.
                harmony.Patch(fixedUpdate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(RexEntangle), "CatchStragglersPostfix")));
                Log(LogLevel.Info, "补丁已挂载：" + _flowerType.Name + ".FixedUpdate <- CatchStragglersPostfix"
                    + "（每 " + CatchIntervalValue().ToString("0.##") + "s 补扫一次新目标）");
            }
            else if (CatchIntervalValue() <= 0f)
            {
                Log(LogLevel.Info, "补扫按配置关闭：只在每次脉冲那一刻检测范围。");
            }
            else
            {
                Log(LogLevel.Warning, "补扫未启用：「已捆绑不再跳过」那段 IL 没改成功，开了补扫会变成高频伤害，已跳过。");
            }
        }

        /// <summary>
        /// The accessors read the config on every call, so the runtime-read settings (multiplier,
        /// catch interval, proc coefficient) follow changes. The defaults mirror the Bind defaults.
        /// </summary>
        private static float IntervalValue()
        {
            return _interval != null ? _interval.Value : 1.5f;
        }

        private static float TendrilLifetimeValue()
        {
            return _tendrilLifetime != null ? _tendrilLifetime.Value : 1.5f;
        }

        private static float WeakenDurationValue()
        {
            return _weakenDuration != null ? _weakenDuration.Value : 3f;
        }

        private static float CatchIntervalValue()
        {
            return _catchInterval != null ? _catchInterval.Value : 0.15f;
        }

        private static float ProcCoefficientValue()
        {
            return _procCoefficient != null ? _procCoefficient.Value : 1f;
        }

        private static bool TriggerProcsValue()
        {
            // A null entry counts as true, the same as the Bind default.
            return _triggerProcs == null || _triggerProcs.Value;
        }

        // ===== IL：间隔 = duration / rootPulseCount  →  间隔 = 常量 =====
        public static IEnumerable<CodeInstruction> PulseIntervalTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Harmony passes the original IL of FixedUpdate. The returned list becomes the new
            // body, and it is returned unchanged on any failure.
            List<CodeInstruction> list = instructions.ToList();
            FieldInfo durationField = Field("duration");
            FieldInfo countField = Field("rootPulseCount");
            if (durationField == null || countField == null)
            {
                LogResolveFailed("PulseIntervalTranspiler", "duration=" + (durationField == null ? "缺失" : "OK") + "，rootPulseCount=" + (countField == null ? "缺失" : "OK"));
                return list;
            }

            // 原始 IL：ldsfld duration ; ldsfld rootPulseCount ; div 。
            // 第一条换成常量，后面两条换成 nop，间隔就不再受花朵存活时间/循环次数影响。
            for (int i = 0; i + 2 < list.Count; i++)
            {
                // The stack effect is kept: the original three instructions leave one float, and
                // so do ldc.r4 plus two nops. Example: PulseInterval 1.5 makes the timer compare
                // against 1.5 whatever duration is. Only the first match is rewritten.
                if (list[i].opcode == OpCodes.Ldsfld && IsField(list[i].operand, durationField)
                    && list[i + 1].opcode == OpCodes.Ldsfld && IsField(list[i + 1].operand, countField)
                    && list[i + 2].opcode == OpCodes.Div)
                {
                    list[i] = new CodeInstruction(OpCodes.Ldc_R4, _intervalValue);
                    list[i + 1] = new CodeInstruction(OpCodes.Nop);
                    list[i + 2] = new CodeInstruction(OpCodes.Nop);
                    Log(LogLevel.Info, "脉冲间隔已改写为 " + _intervalValue.ToString("0.##") + "s（原版是 duration / rootPulseCount）。");
                    return list;
                }
            }

            // Reached only when no ldsfld duration, ldsfld rootPulseCount, div sequence exists;
            // FixedUpdate then keeps its vanilla interval.
            Log(LogLevel.Error, "脉冲间隔改写失败：FixedUpdate 里没找到 duration / rootPulseCount。");
            return list;
        }

        // ===== IL：RootPulse 的改动 =====
        //   1) 已捆绑判定：rootedBodies.Contains(healthComponent) + brtrue → 再补 `and CatchOnlyNew`，
        //      正常脉冲时 CatchOnlyNew = false，捆着的目标仍被拉过去（再吃一次伤害）；补扫时 CatchOnlyNew = true，只放行新目标。
        //   2) 触须存活：...Max(0.2f, duration - fixedAge) → 常量（TendrilLifetime）。
        //   3) 每次牵引附加弱化；4) 伤害后补命中流程；5) procCoefficient 改取配置值。
        public static IEnumerable<CodeInstruction> RootPulseTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The five steps edit one shared list in order. Steps 1, 3 and 4 insert instructions,
            // so the later searches scan the already modified list.
            List<CodeInstruction> list = instructions.ToList();
            FieldInfo rootedBodiesField = Field("rootedBodies");
            FieldInfo durationField = Field("duration");

            // ---- 1) 已捆绑判定 ----
            if (rootedBodiesField != null)
            {
                // Resolved by reflection so it can be the operand of the inserted ldsfld.
                FieldInfo catchOnlyNewField = AccessTools.Field(typeof(RexEntangle), "CatchOnlyNew");
                int patched = 0;
                if (catchOnlyNewField == null)
                {
                    Log(LogLevel.Error, "已捆绑判定改写失败：取不到字段 CatchOnlyNew。");
                }
                else
                {
                    // 按方法名 Contains 识别，且前面几条里要有 ldfld rootedBodies。
                    for (int i = 3; i + 1 < list.Count; i++)
                    {
                        // The loop starts at 3 so that the three instructions before the call
                        // exist for PrecededBy. A match is a callvirt named Contains directly
                        // followed by brtrue or brtrue.s, with ldfld rootedBodies among the
                        // previous three instructions.
                        MethodInfo target = list[i].operand as MethodInfo;
                        bool branchBySucceed = list[i + 1].opcode == OpCodes.Brtrue || list[i + 1].opcode == OpCodes.Brtrue_S;
                        if (list[i].opcode == OpCodes.Callvirt && target != null && target.Name == "Contains"
                            && branchBySucceed
                            && PrecededBy(list, i, 3, OpCodes.Ldfld, rootedBodiesField))
                        {
                            // The ldsfld and and sit between the bool result of Contains and the
                            // branch, so the branch sees Contains & CatchOnlyNew. In a normal
                            // pulse, 1 & 0 = 0, so rooted targets are not skipped. In the catch
                            // scan, 1 & 1 = 1, so they are skipped; new targets give 0 either way.
                            list.InsertRange(i + 1, new[]
                            {
                                new CodeInstruction(OpCodes.Ldsfld, catchOnlyNewField),
                                new CodeInstruction(OpCodes.And),
                            });
                            patched++;
                            i += 2; // 跳过刚插进去的两条，避免再次命中（新插入的不含 Contains/Brtrue_S）
                        }
                    }
                    if (patched > 0)
                    {
                        // This flag, read by Patch step 3, is the only signal that the catch scan
                        // cannot double-hit rooted targets.
                        _skipContainsPatched = true;
                        Log(LogLevel.Info, "已捆绑判定已改写（" + patched + " 处：跳过条件变成「已捆绑 且 本次是补抓调用」）："
                            + "正常脉冲时被捆住的目标每轮都会再拉一次、再吃一次伤害；补扫只处理新目标。");
                    }
                    else
                    {
                        Log(LogLevel.Error, "已捆绑判定改写失败：RootPulse 里没找到 rootedBodies.Contains + brtrue。");
                    }
                }
            }
            else
            {
                LogResolveFailed("RootPulseTranspiler", "rootedBodies=缺失");
            }

            // ---- 2) 触须存活时间 ----
            if (_tendrilValue > 0f)
            {
                if (durationField != null)
                {
                    // 找 ldc.r4 ; ldsfld duration ; ldarg.0 ; call ; sub ; call Max，
                    // 把 ldc.r4 换成常量，其余五条换成 nop。
                    bool tendrilPatched = false;
                    // The loop starts at 1 because the ldc.r4 is checked at i - 1. The call at i +
                    // 2 is matched by opcode only, and only the call at i + 4 is checked by the
                    // name Max.
                    for (int i = 1; i + 4 < list.Count; i++)
                    {
                        MethodInfo max = list[i + 4].operand as MethodInfo;
                        if (list[i].opcode == OpCodes.Ldsfld && IsField(list[i].operand, durationField)
                            && list[i + 1].opcode == OpCodes.Ldarg_0 && list[i + 2].opcode == OpCodes.Call
                            && list[i + 3].opcode == OpCodes.Sub
                            && list[i + 4].opcode == OpCodes.Call && max != null && max.Name == "Max"
                            && list[i - 1].opcode == OpCodes.Ldc_R4)
                        {
                            // Keeping the first constant slot and nopping the other five leaves
                            // exactly one float on the stack. Example: TendrilLifetime 1.5 passes
                            // 1.5 where Max(0.2, duration - fixedAge) was.
                            list[i - 1] = new CodeInstruction(OpCodes.Ldc_R4, _tendrilValue);
                            for (int j = i; j <= i + 4; j++) list[j] = new CodeInstruction(OpCodes.Nop);
                            tendrilPatched = true;
                            Log(LogLevel.Info, "触须存活时间已改写为 " + _tendrilValue.ToString("0.##") + "s（原版是一直挂到花朵消失）。");
                            break;
                        }
                    }
                    if (!tendrilPatched)
                    {
                        Log(LogLevel.Error, "触须存活时间改写失败：RootPulse 里没找到 Mathf.Max(0.2, duration - fixedAge)。");
                    }
                }
                else
                {
                    LogResolveFailed("RootPulseTranspiler（触须存活）", "duration=缺失");
                }
            }

            // ---- 3) 每次牵引附加弱化 ----
            //   原版：body.AddBuff(RoR2Content.Buffs.Entangle); 之后插：
            //          body.AddTimedBuff(RoR2Content.Buffs.Weak, X);
            //   AddTimedBuff 的第一个参数类型取自 Weak 字段自身的类型。
            if (_weakenValue > 0f)
            {
                // Both lookups must succeed; the field's own type decides which AddTimedBuff
                // overload is used.
                FieldInfo weakField = WeakBuffField();
                MethodInfo addTimedBuff = AddTimedBuffMethod(weakField);
                if (weakField == null || addTimedBuff == null)
                {
                    Log(LogLevel.Error, "弱化附加失败：取不到 RoR2Content.Buffs.Weak（" + (weakField == null ? "缺失" : "OK")
                        + "）或 CharacterBody.AddTimedBuff（" + (addTimedBuff == null ? "缺失" : "OK") + "）。");
                }
                else
                {
                    bool weakenPatched = false;
                    // The loop ends after the first insertion, so only one AddBuff(Entangle) site
                    // gets the Weak buff.
                    for (int i = 1; i + 1 < list.Count && !weakenPatched; i++)
                    {
                        FieldInfo buff = list[i].operand as FieldInfo;
                        // Matches ldsfld of a field named Entangle followed by a callvirt; the
                        // called method's name is not checked.
                        if (list[i].opcode != OpCodes.Ldsfld || buff == null || buff.Name != "Entangle") continue;
                        if (list[i + 1].opcode != OpCodes.Callvirt) continue;

                        // Entangle 前一条应是装载 body 的 ldloc，照抄这条装载指令。
                        CodeInstruction loadBody = list[i - 1];
                        // The instruction before the Entangle load must be an ldloc form. Its
                        // opcode and operand are copied so the new call targets the same body
                        // local.
                        if (!IsLoadLocal(loadBody.opcode)) continue;

                        // Inserted after the callvirt at i + 1, so Weak is added after Entangle in
                        // every pulse, including catch scans that reach a new target.
                        list.InsertRange(i + 2, new[]
                        {
                            new CodeInstruction(loadBody.opcode, loadBody.operand),
                            new CodeInstruction(OpCodes.Ldsfld, weakField),
                            new CodeInstruction(OpCodes.Ldc_R4, _weakenValue),
                            new CodeInstruction(OpCodes.Callvirt, addTimedBuff),
                        });
                        weakenPatched = true;
                        Log(LogLevel.Info, "弱化附加已插入：每次拉扯给目标 " + _weakenValue.ToString("0.##") + "s 弱化（RoR2Content.Buffs.Weak）。");
                    }
                    if (!weakenPatched)
                    {
                        Log(LogLevel.Error, "弱化附加失败：RootPulse 里没找到 AddBuff(Entangle) 那一段。");
                    }
                }
            }

            // ---- 4) 伤害过命中流程（让三尖匕首、尤克里里之类的道具有机会反应）----
            //   原版只调 healthComponent.TakeDamage，没调官方在造成命中时会调的
            //   GlobalEventManager.OnHitEnemy，所以道具根本收不到命中事件。
            //   在 RootPulse 里找「callvirt TakeDamage」，之后补：
            //     TriggerOnHit(damageInfo, hurtBox);          // = GlobalEventManager.OnHitEnemy(damageInfo, healthComponent.gameObject)
            //   （damageInfo / hurtBox 两个原变量照抄装载指令）。
            if (_triggerProcsValue)
            {
                // TriggerOnHit must stay public static with parameters (DamageInfo, HurtBox),
                // because the inserted loads push exactly those two locals in that order.
                MethodInfo triggerOnHit = AccessTools.Method(typeof(RexEntangle), "TriggerOnHit");
                FieldInfo healthField = AccessTools.Field(typeof(HurtBox), "healthComponent");
                if (triggerOnHit == null || healthField == null)
                {
                    Log(LogLevel.Error, "命中流程接入失败：取不到 TriggerOnHit（" + (triggerOnHit == null ? "缺失" : "OK")
                        + "）或 HurtBox.healthComponent（" + (healthField == null ? "缺失" : "OK") + "）。");
                }
                else
                {
                    bool hitPatched = false;
                    // The loop starts at 3 because the shape check looks back three instructions,
                    // and it stops after the first insertion.
                    for (int i = 3; i < list.Count && !hitPatched; i++)
                    {
                        MethodInfo target = list[i].operand as MethodInfo;
                        if (list[i].opcode != OpCodes.Callvirt || target == null || target.Name != "TakeDamage") continue;

                        // 前面应是 ldloc(hurtBox) ldfld(healthComponent) ldloc(damageInfo)，照抄这三条
                        CodeInstruction loadDamageInfo = list[i - 1];
                        // Required shape: ldloc hurtBox, ldfld HurtBox.healthComponent, ldloc
                        // damageInfo, callvirt TakeDamage. Any other shape is passed over and the
                        // search goes on.
                        CodeInstruction loadHurtBox = list[i - 3];
                        if (!IsLoadLocal(loadDamageInfo.opcode)) continue;
                        if (list[i - 2].opcode != OpCodes.Ldfld || !IsField(list[i - 2].operand, healthField)) continue;
                        if (!IsLoadLocal(loadHurtBox.opcode)) continue;

                        // Inserted right after TakeDamage, so on-hit handling runs after the
                        // damage is applied. The reused DamageInfo carries the proc coefficient
                        // set by step 5.
                        list.InsertRange(i + 1, new[]
                        {
                            new CodeInstruction(loadDamageInfo.opcode, loadDamageInfo.operand),
                            new CodeInstruction(loadHurtBox.opcode, loadHurtBox.operand),
                            new CodeInstruction(OpCodes.Call, triggerOnHit),
                        });
                        hitPatched = true;
                        Log(LogLevel.Info, "命中流程已接入：TakeDamage 之后补一句 GlobalEventManager.OnHitEnemy"
                            + "（照抄官方 FireSonicBoom 的写法），现在捆绑伤害能正常触发三尖匕首、尤克里里之类的道具了。");
                    }
                    if (!hitPatched)
                    {
                        Log(LogLevel.Error, "命中流程接入失败：RootPulse 里没找到 hurtBox.healthComponent.TakeDamage。");
                    }
                }
            }

            // ---- 5) 伤害的 proc 系数固定成配置值 ----
            //   原版花朵 procCoefficient = 0（道具完全不触发）；RootPulsePrefix 里会覆写实例字段（运行期读取），
            //   这里再把读取 procCoefficient 的那两条指令（ldarg.0 + ldfld procCoefficient）换成
            //   对静态方法 CurrentProcCoefficient 的调用，两条保持一致。
            FieldInfo procField = Field("procCoefficient");
            // Step 5 works even when the prefix's field write fails, because the DamageInfo value
            // comes from this static call instead.
            MethodInfo currentProcCoef = AccessTools.Method(typeof(RexEntangle), "CurrentProcCoefficient");
            if (procField == null || currentProcCoef == null)
            {
                Log(LogLevel.Error, "触发系数 IL 改写失败：取不到字段 procCoefficient（" + (procField == null ? "缺失" : "OK")
                    + "）或方法 CurrentProcCoefficient（" + (currentProcCoef == null ? "缺失" : "OK") + "）。");
            }
            else
            {
                // 只替换第一处 ldarg.0 + ldfld procCoefficient。
                bool patched = false;
                for (int i = 0; i + 1 < list.Count && !patched; i++)
                {
                    // ldarg.0 becomes nop, and ldfld becomes a call with no arguments. The old
                    // pair pushed this and then swapped it for the field value, so both forms
                    // leave one float. Example: config 1 gives 1, and -1 gives the recorded
                    // vanilla value or 0.
                    if (IsLoadArg0(list[i]) && list[i + 1].opcode == OpCodes.Ldfld && IsField(list[i + 1].operand, procField))
                    {
                        list[i] = new CodeInstruction(OpCodes.Nop);
                        list[i + 1] = new CodeInstruction(OpCodes.Call, currentProcCoef);
                        patched = true;
                        Log(LogLevel.Info, "触发系数 IL 已改写：DamageInfo.procCoefficient 现在直接取配置值（当前 " + CurrentProcCoefficient().ToString("0.##")
                            + "），每次捆绑都能触发道具效果；原版字段值见首次扎根那行日志。");
                    }
                }
                // Without this rewrite, damage still uses the instance field, which the prefix
                // already overwrites when the config is 0 or more.
                if (!patched)
                {
                    Log(LogLevel.Error, "触发系数 IL 改写失败：RootPulse 里没找到 ldarg.0 / ldfld procCoefficient。");
                }
            }

            // The list is returned even if some steps failed; the steps that matched stay applied.
            return list;
        }

        // ===== 补扫：再调一次 RootPulse，只收范围内的新目标 =====
        //   CatchOnlyNew = true 期间 IL 里「跳过已捆绑的目标」那段判定变成「已捆绑 且是补抓调用」，
        //   所以只对本次脉冲新溜进来的目标生效，捆绑续伤仍按上面配置的间隔走、不会因为补扫变更频。
        public static void CatchStragglersPostfix(object __instance)
        {
            try
            {
                // Harmony hands over the state as object. The postfix does nothing when the
                // feature is off, the catch interval is 0 or less, or RootPulse was never
                // resolved.
                if (!IsEnabled || __instance == null || _rootPulseMethod == null) return;
                float interval = CatchIntervalValue();
                if (interval <= 0f) return;

                // Falls back to frame delta when the fixed step reads 0 or less, so the countdown
                // still advances.
                float dt = Time.fixedDeltaTime;
                if (dt <= 0f) dt = Time.deltaTime;

                // A new flower's timer starts at the full interval and is decremented on the same
                // call. Example: 0.15 with a 0.02 step gives 0.13 … 0.01, then -0.01 on the eighth
                // tick. That tick fires the scan and resets to 0.15, dropping the 0.01 overshoot.
                StrongBox<float> timer = _catchTimers.GetValue(__instance, delegate { return new StrongBox<float>(interval); });
                timer.Value -= dt;
                if (timer.Value > 0f) return;
                timer.Value = interval;

                // CatchOnlyNew is static and shared, and the finally lowers it even if RootPulse
                // throws. Otherwise, later normal pulses would skip rooted targets. An exception
                // thrown by the invoked method arrives wrapped in TargetInvocationException in the
                // outer catch.
                CatchOnlyNew = true;
                try { _rootPulseMethod.Invoke(__instance, null); }
                finally { CatchOnlyNew = false; }

                // Logged once, after the first successful scan of any flower.
                if (!_catchLogged)
                {
                    _catchLogged = true;
                    Log(LogLevel.Info, "补扫已启用：每 " + interval.ToString("0.##") + "s 额外检测一次范围内的新目标"
                        + "（持续伤害仍按每 " + (_intervalValue > 0f ? _intervalValue.ToString("0.##") : "原版")
                        + "s 结算）。");
                }
            }
            catch (Exception e)
            {
                // Only the first exception is reported; later ones are swallowed silently.
                if (!_catchFailedLogged)
                {
                    _catchFailedLogged = true;
                    Log(LogLevel.Warning, "补扫调用异常（已忽略，之后不再提示）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // ===== proc 系数：实例字段覆写 =====
        // 在每次 RootPulse 前把实例上的 procCoefficient 覆写成配置值（运行期读取），
        // 第一次读到的值当作原版值记下；已经是配置值就不再重复写。
        private static void ApplyProcCoefficient(object instance)
        {
            // A negative config value leaves the instance field untouched, so the vanilla value
            // stays in use.
            float want = ProcCoefficientValue();
            if (want < 0f || instance == null) return;

            FieldInfo procField = Field("procCoefficient");
            if (procField == null)
            {
                if (!_procCoefficientFieldFailedLogged)
                {
                    _procCoefficientFieldFailedLogged = true;
                    Log(LogLevel.Error, "触发系数未生效：取不到字段 procCoefficient。");
                }
                return;
            }

            // Convert.ToSingle unboxes whatever numeric type the field holds.
            float current = Convert.ToSingle(procField.GetValue(instance));
            // The first value read from any flower, before this method writes to it, is recorded
            // as the vanilla value for logs and for CurrentProcCoefficient.
            if (float.IsNaN(_vanillaProcCoefficient)) _vanillaProcCoefficient = current;
            // Values within 0.0001 of the target count as equal, which skips the reflective write
            // on repeat pulses.
            if (Mathf.Abs(current - want) < 0.0001f) return;

            procField.SetValue(instance, want);
            if (!_procCoefficientLogged)
            {
                _procCoefficientLogged = true;
                Log(LogLevel.Info, "触发系数（实例字段覆写）已设为 " + want.ToString("0.##")
                    + "（原版 " + _vanillaProcCoefficient.ToString("0.##") + "）。");
            }
        }

        // 运行时的 proc 系数：配置值且 >= 0 时返回配置值，否则沿用记下的原版值（没有就 0）。
        public static float CurrentProcCoefficient()
        {
            // Called from the rewritten IL on every pulse. It reads the live config, so a changed
            // ProcCoefficient applies without a restart.
            float want = ProcCoefficientValue();
            if (want >= 0f) return want;
            return !float.IsNaN(_vanillaProcCoefficient) ? _vanillaProcCoefficient : 0f;
        }

        // 前缀：先覆写 procCoefficient，再把 `this.damage` 临时放大到配置倍率，后缀里还原
        public static void RootPulsePrefix(object __instance)
        {
            // Cleared first, so that a skipped or failed boost leaves the postfix nothing to
            // restore from an earlier call.
            _storedDamage = float.NaN;
            try
            {
                // 先写实例的 procCoefficient（运行期读取配置），覆盖原版的值；
                // IL 里把读取 procCoefficient 那一句换成了 CurrentProcCoefficient() 调用，两条彼此一致。
                ApplyProcCoefficient(__instance);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "触发系数（实例字段覆写）异常，IL 改写那路仍会生效：" + e.GetType().Name + " " + e.Message);
            }

            try
            {
                // The proc overwrite above still runs when this block returns early.
                if (_enabled == null || !_enabled.Value || __instance == null || _damageMultiplier == null) return;
                float multiplier = _damageMultiplier.Value;
                // A multiplier within 0.001 of 1, or 0 or less, leaves damage alone. Example: 0.5
                // with damage 2 sets it to 1 for this call, and the postfix writes 2 back.
                if (multiplier <= 0f || Mathf.Abs(multiplier - 1f) < 0.001f) return;

                FieldInfo damageField = Field("damage");
                if (damageField == null)
                {
                    if (!_damageFieldFailedLogged)
                    {
                        _damageFieldFailedLogged = true;
                        Log(LogLevel.Error, "伤害倍率未生效：取不到字段 damage。");
                    }
                    return;
                }

                float original = Convert.ToSingle(damageField.GetValue(__instance));
                float boosted = original * multiplier;
                damageField.SetValue(__instance, boosted);
                // Stored only after SetValue succeeded, so the postfix restores only what was
                // actually changed.
                _storedDamage = original;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "伤害倍率改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        public static void RootPulsePostfix(object __instance)
        {
            try
            {
                // The restore depends on RootPulse having run on the same instance right after the
                // prefix, because _storedDamage is a single static slot.
                if (!float.IsNaN(_storedDamage) && __instance != null)
                {
                    FieldInfo damageField = Field("damage");
                    if (damageField != null) damageField.SetValue(__instance, _storedDamage);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "伤害倍率还原异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                // Always reset, so a failed restore cannot leak into the next pulse.
                _storedDamage = float.NaN;
            }

            // Everything after this runs once per process, on the first RootPulse of any flower,
            // whether it was a normal pulse or a catch scan.
            if (_firstPulseLogged) return;
            _firstPulseLogged = true;

            try
            {
                FieldInfo durationField = Field("duration");
                FieldInfo countField = Field("rootPulseCount");
                if (durationField == null || countField == null) return;
                // GetValue(null), because both fields are static, which matches the ldsfld reads
                // in the IL.
                float duration = Convert.ToSingle(durationField.GetValue(null));
                float count = Convert.ToSingle(countField.GetValue(null));
                // A count of 0 or less falls back to the whole duration. Example: duration 6 and
                // count 3 give 2 s.
                float origInterval = count > 0f ? duration / count : duration;
                float newInterval = _intervalValue > 0f ? _intervalValue : origInterval;
                // With TendrilLifetime off, the log shows the vanilla interval as the lifetime.
                float newTendril = _tendrilValue > 0f ? _tendrilValue : origInterval;
                string vpc = float.IsNaN(_vanillaProcCoefficient) ? "未知" : _vanillaProcCoefficient.ToString("0.##");
                Log(LogLevel.Info, "触须生长已生效：花朵存活 " + duration.ToString("0.##") + "s，原版脉冲间隔 " + origInterval.ToString("0.##")
                    + "s → 现在 " + newInterval.ToString("0.##") + "s；触须存活 " + newTendril.ToString("0.##")
                    + "s；触发系数 " + vpc + " → " + (ProcCoefficientValue() < 0f ? "沿用原版" : ProcCoefficientValue().ToString("0.##")) + "。");
                LogFlowerSnapshot(__instance);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "读取原版节奏失败（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 按花朵状态类型解析字段
        private static FieldInfo Field(string name)
        {
            // Returns null before Patch resolves the type, or if it failed, which every caller
            // treats as "field missing".
            if (_flowerType == null) return null;
            return AccessTools.Field(_flowerType, name);
        }

        // 按引用、Equals 或「名字 + 声明类型」判断操作数是不是同一字段
        private static bool IsField(object operand, FieldInfo field)
        {
            // Needed because an instruction operand may be a different FieldInfo object for the
            // same field; name plus declaring type also matches that case.
            FieldInfo op = operand as FieldInfo;
            if (op == null || field == null) return false;
            return op == field || op.Equals(field) || (op.Name == field.Name && op.DeclaringType == field.DeclaringType);
        }

        // 第 i 条指令前面 back 条里有没有「opcode + 该字段」的指令
        private static bool PrecededBy(List<CodeInstruction> list, int i, int back, OpCode opcode, FieldInfo field)
        {
            // The window is the `back` instructions before i, clamped at index 0; instruction i
            // itself is not checked.
            for (int j = Mathf.Max(0, i - back); j < i; j++)
            {
                if (list[j].opcode == opcode && IsField(list[j].operand, field)) return true;
            }

            return false;
        }

        // 造成命中流程：
        //   GlobalEventManager.instance.OnHitEnemy(damageInfo, hurtBox.healthComponent.gameObject);
        public static void TriggerOnHit(DamageInfo damageInfo, HurtBox hurtBox)
        {
            try
            {
                // Any null (no global manager, hurt box or health component) skips the call; the
                // damage already dealt stays.
                GlobalEventManager global = GlobalEventManager.instance;
                if (global == null || hurtBox == null) return;
                HealthComponent health = hurtBox.healthComponent;
                if (health == null) return;

                // The victim passed is the health component's GameObject, not the hurt box's.
                global.OnHitEnemy(damageInfo, health.gameObject);
                if (!_procTriggerLogged)
                {
                    _procTriggerLogged = true;
                    Log(LogLevel.Info, "捆绑伤害已接入命中流程：触发系数 " + damageInfo.procCoefficient.ToString("0.##")
                        + "，attacker=" + (damageInfo.attacker == null ? "null" : damageInfo.attacker.name)
                        + "，victim=" + health.gameObject.name);
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed so a failing item handler cannot break RootPulse; only
                // the first one is logged.
                if (!_procTriggerFailedLogged)
                {
                    _procTriggerFailedLogged = true;
                    Log(LogLevel.Warning, "命中流程调用异常（已忽略，之后不再提示）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // 首次脉冲后记录一次花朵实例的关键字段
        private static void LogFlowerSnapshot(object instance)
        {
            // 实例字段快照：procCoefficient / procChainMask / damageType / owner
            if (instance == null) return;
            try
            {
                // Fields that do not resolve keep their placeholder text in the log.
                string procChain = "缺失";
                string damageType = "缺失";
                string procCoef = "缺失";
                string owner = "缺失";

                FieldInfo ownerField = Field("owner");
                if (ownerField != null)
                {
                    // A non-Unity owner, or a destroyed one (Unity's overloaded == null), prints
                    // as null.
                    UnityEngine.Object o = ownerField.GetValue(instance) as UnityEngine.Object;
                    owner = o == null ? "null" : o.name + "（" + o.GetType().Name + "）";
                }
                FieldInfo chainField = Field("procChainMask");
                if (chainField != null)
                {
                    object v = chainField.GetValue(instance);
                    procChain = v == null ? "null" : v.ToString();
                }
                FieldInfo dmgTypeField = Field("damageType");
                if (dmgTypeField != null)
                {
                    object v = dmgTypeField.GetValue(instance);
                    damageType = v == null ? "null" : v.ToString();
                }
                FieldInfo procField = Field("procCoefficient");
                if (procField != null)
                {
                    // Three decimals here, against two in the other logs.
                    procCoef = Convert.ToSingle(procField.GetValue(instance)).ToString("0.###");
                }
                Log(LogLevel.Info, "花朵字段快照：procCoefficient=" + procCoef
                    + "，procChainMask=" + procChain + "，damageType=" + damageType + "，owner=" + owner + "。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "花朵字段快照失败（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ===== 弱化（RoR2Content.Buffs.Weak）的静态字段 =====
        // 先在 CharacterBody 所在程序集里按全名找内层类 RoR2Content+Buffs，拿不到再用 AccessTools.TypeByName 搜。
        private static FieldInfo WeakBuffField()
        {
            // The false argument makes GetType return null instead of throwing; the '+' marks
            // Buffs as nested in RoR2Content.
            Type t = typeof(CharacterBody).Assembly.GetType("RoR2.RoR2Content+Buffs", false);
            if (t == null) t = AccessTools.TypeByName("RoR2.RoR2Content+Buffs");
            return t == null ? null : AccessTools.Field(t, "Weak");
        }

        // 取 CharacterBody.AddTimedBuff(buff, float)：优先按类型精确匹配，退回按参数形态扫一遍。
        private static MethodInfo AddTimedBuffMethod(FieldInfo weakField)
        {
            // When there is no Weak field, the BuffIndex type is tried, although the caller
            // already needs the field to insert the call.
            Type buffType = weakField != null ? weakField.FieldType : AccessTools.TypeByName("RoR2.BuffIndex");
            if (buffType == null) return null;

            // Exact match first; null means no overload with exactly these parameter types.
            MethodInfo timed = AccessTools.Method(typeof(CharacterBody), "AddTimedBuff", new[] { buffType, typeof(float) });
            if (timed != null) return timed;

            // 形态扫描兜底：两个参数、第 1 个是 buff 类型、第 2 个是 float 的公开实例方法 AddTimedBuff
            foreach (MethodInfo m in typeof(CharacterBody).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                // Fallback scan: a public instance method named AddTimedBuff with two parameters,
                // buff type then float; the first match wins.
                if (m.Name != "AddTimedBuff") continue;
                ParameterInfo[] req = m.GetParameters();
                if (req.Length == 2 && req[0].ParameterType == buffType && req[1].ParameterType == typeof(float)) return m;
            }

            return null;
        }

        private static bool IsLoadArg0(CodeInstruction ins)
        {
            // Also accepts ldarg and ldarg.s with operand 0; an operand that cannot convert counts
            // as no match.
            if (ins.opcode == OpCodes.Ldarg_0) return true;
            if (ins.opcode != OpCodes.Ldarg && ins.opcode != OpCodes.Ldarg_S) return false;
            try { return Convert.ToInt32(ins.operand) == 0; }
            catch (Exception) { return false; }
        }

        private static bool IsLoadLocal(OpCode opcode)
        {
            // Only value loads of locals are accepted; address loads (ldloca) are not.
            return opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc_0
                || opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3;
        }

        private static void LogResolveFailed(string where, string detail)
        {
            // Shared by all callers, so only the first resolve failure from any transpiler is
            // logged.
            if (_fieldResolveFailedLogged) return;
            _fieldResolveFailedLogged = true;
            Log(LogLevel.Error, "触须生长未生效：" + where + " 取不到字段（" + detail + "）。");
        }

        private static void Log(LogLevel level, string message)
        {
            // A no-op until Init sets the logger.
            if (_log != null) _log.Log(level, message);
        }

        // 限流日志：两次之间至少隔 3 秒
        private static void LogThrottled(string message)
        {
            // Uses Time.time; the -999 start lets the first message through, and later ones are
            // dropped if under 3 s apart.
            if (Time.time - _lastLogAt < 3f) return;
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }
    }
}
