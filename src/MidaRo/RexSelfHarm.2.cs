/*
 * Rewrites one team comparison inside HealthComponent.TakeDamageProcess with a Harmony transpiler,
 * so that its constant operand 1 becomes the result of TeamComparand. Init binds the config
 * entries and should run before Patch, which installs the transpiler only when Enabled and
 * SkipEclipseCurse are both true at that moment. At damage time TeamComparand gets the hurt body
 * and the DamageInfo. It returns 1 to keep the original branch, or Sentinel so the bne.un jumps
 * and the guarded block is skipped. Static counters cap the diagnostic log lines, and two cached
 * FieldInfo values read the integer flags out of the damageType struct.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MidaRo
{
    /// <summary>
    /// 技能自伤的副作用处理。
    /// HealthComponent.TakeDamageProcess 里日食 8 的「永久诅咒」那一支要先判定
    /// body.teamComponent.teamIndex == TeamIndex.Player。
    /// 这个补丁把这一处比较的右值换成 TeamComparand 的返回值：
    /// 符合特征的技能自伤返回 Sentinel，比较不成立，照常扣血但不再进"永久诅咒"那一支；
    /// 其余情况返回 1（TeamIndex.Player），保持原版。
    /// </summary>
    public static class RexSelfHarm
    {
        // 不会和任何 TeamIndex 相等的值，返回它就让 TeamIndex.Player 那个比较不成立
        private const int Sentinel = int.MaxValue;

        /// <summary>
        /// Bit tested against the damageType integer; only together with a near-zero proc
        /// coefficient does it mark a sourceless hit as skill self-damage.
        /// </summary>
        private const int NonLethal = 1;
        /// <summary>
        /// Bit tested against the damageTypeExtended integer; when it is set on a sourceless hit,
        /// that hit is suppressed whatever its proc coefficient is.
        /// </summary>
        private const int SojournVehicleDamage = 0x8000000;

        /// <summary>
        /// These entries stay null until Init runs, and every reader below then falls back to the
        /// same default that Bind uses.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _skipCurse;
        private static ConfigEntry<bool> _onlyTreebot;
        private static ConfigEntry<int> _diagnosticCount;
        private static ManualLogSource _log;

        // damageType 结构体里的 damageType / damageTypeExtended 字段，反射按名字取
        private static FieldInfo _comboDamageType;
        private static FieldInfo _comboDamageTypeExtended;
        /// <summary>
        /// _callCount caps the unconditional per-call log at three lines. _suppressedCount and
        /// _unknownCount each stop at Diagnostic(), so with the default 8 at most eight lines of
        /// each kind are written while the process lives.
        /// </summary>
        private static int _callCount;
        private static int _suppressedCount;
        private static int _unknownCount;

        /// <summary>
        /// Must run before Patch, or Patch sees null entries and uses the defaults: enabled, with
        /// the curse skipped.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("SelfHarm", "Enabled", true,
                "是否处理技能自伤在日食难度下的副作用。false = 完全保持原版。");
            _skipCurse = cfg.Bind("SelfHarm", "SkipEclipseCurse", true,
                "技能自伤是否跳过日食 8 的「永久诅咒」（每次受伤都会永久降低一点生命值上限）。\n" +
                "扣的血一分不少，只是不再叠这个层数。被真正的敌人打到时照常叠。\n" +
                "这个值是运行期读取的。");
            _onlyTreebot = cfg.Bind("SelfHarm", "OnlyForTreebot", false,
                "只处理雷克斯的自伤。false（默认）= 任何角色符合特征的自伤都不叠诅咒，\n和 CurseCatcher 的 Self Damage=false 是一个语义。这个值是运行期读取的。");
            _diagnosticCount = cfg.Bind("SelfHarm", "DiagnosticCount", 8,
                "向日志打印多少条自伤诊断。看每次自伤是哪个角色、伤害类型和判定结果。\n0 = 不打印。用来确认虚空恶鬼 / 探寻者的自伤有没有被认出来。");
        }

        /// <summary>背包页摘要。</summary>
        public static string Summary()
        {
            // Text depends only on the current config values, not on whether Patch actually
            // managed to install the transpiler.
            if (!IsEnabled)
            {
                return " [自伤:原版未改动]";
            }
            if (SkipCurseValue())
            {
                // The Treebot-only wording is used only when OnlyForTreebot is true; otherwise
                // matching self-damage on any body is suppressed.
                return _onlyTreebot != null && _onlyTreebot.Value
                    ? " [自伤:雷克斯技能不叠日食诅咒]"
                    : " [自伤:雷克斯/虚空恶鬼/探寻者的技能自伤不叠日食诅咒]";
            }
            return " [自伤:照常叠日食诅咒]";
        }

        /// <summary>
        /// Null entries read as Enabled=true, SkipEclipseCurse=true and OnlyForTreebot=false, which
        /// match the Bind defaults in Init.
        /// </summary>
        static bool IsEnabled => _enabled == null || _enabled.Value;
        static bool SkipCurseValue() => _skipCurse == null || _skipCurse.Value;
        static bool OnlyTreebotValue() => _onlyTreebot != null && _onlyTreebot.Value;

        /// <summary>挂载：改写 HealthComponent.TakeDamageProcess 里的队伍判定。</summary>
        public static void Patch(Harmony harmony)
        {
            // Both switches are checked only here. If either is off at startup, no transpiler is
            // installed and turning it on later has no effect until restart. Turning either off
            // later still works, because TeamComparand checks both again on every call.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "自伤处理：按配置保持原版，不挂任何补丁。");
                return;
            }
            if (!SkipCurseValue())
            {
                Log(LogLevel.Info, "自伤处理：按配置保留日食诅咒，不挂补丁。");
                return;
            }
            // Looked up by name, including non-public methods; if it is absent, the game method
            // runs unpatched.
            var target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (target == null)
            {
                Log(LogLevel.Error, "自伤补丁失败：取不到 HealthComponent.TakeDamageProcess。");
                return;
            }
            harmony.Patch(target,
                transpiler: new HarmonyMethod(
                    AccessTools.Method(typeof(RexSelfHarm), nameof(TakeDamageProcessTranspiler))));
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessTranspiler（自伤跳过日食诅咒）");
        }

        /// <summary>
        /// 不用整方法替换：原版方法里的其余逻辑要照常工作。
        /// 只在"body.teamComponent.teamIndex == TeamIndex.Player" 这一处换判定源。
        /// </summary>
        public static IEnumerable<CodeInstruction> TakeDamageProcessTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Edits are made on this copy and the copy is returned, so when a lookup fails the
            // method body goes back unchanged.
            var list = new List<CodeInstruction>(instructions);
            var teamComparand = AccessTools.Method(typeof(RexSelfHarm), nameof(TeamComparand));
            // Each getter is resolved by property name across three types. IsCall compares
            // MethodInfo by equality, so a window matches only if the IL calls exactly these
            // getters through callvirt.
            var getTeamComponent = FindGetter("get_teamComponent");
            var getTeamIndex = FindGetter("get_teamIndex");
            var bodyField = AccessTools.Field(typeof(HealthComponent), "body");
            if (getTeamComponent == null || getTeamIndex == null || bodyField == null)
            {
                Log(LogLevel.Error, "日食诅咒改写失败：取不到 teamComponent / teamIndex / body 引用。");
                return list;
            }

            // 模式：callvirt <get_teamComponent...>; callvirt <get_teamIndex>; ldc.i4.1; bne.un[.s]
            // → ldc.i4.1 被换成 call TeamComparand(this.body, damageInfo)：
            //   返回 1（TeamIndex.Player）= bne.un 比较相等 ⇒ 原版逻辑，叠层；
            //   返回 Sentinel             = bne.un 比较不等 ⇒ 跳过，不叠。
            var hits = 0;
            // index + 3 < list.Count keeps the four-instruction window inside the list; a list
            // shorter than four instructions is never matched.
            for (var index = 0; index + 3 < list.Count; index++)
            {
                if (!IsCall(list[index], getTeamComponent)
                    || !IsCall(list[index + 1], getTeamIndex)
                    || list[index + 2].opcode != OpCodes.Ldc_I4_1)
                {
                    continue;
                }
                // Only the not-equal branch is accepted, because the meaning of the returned value
                // depends on it: equal falls through into the guarded block, not equal jumps past
                // it.
                var branch = list[index + 3].opcode;
                if (branch != OpCodes.Bne_Un && branch != OpCodes.Bne_Un_S)
                {
                    continue;
                }
                // At this point the stack already holds teamIndex. These push this.body and
                // argument 1 (the DamageInfo) and call TeamComparand, whose int result takes the
                // place of the constant 1 as the second operand of bne.un.
                var replacement = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldarg_0), // HealthComponent
                    new CodeInstruction(OpCodes.Ldfld, bodyField), // .body
                    new CodeInstruction(OpCodes.Ldarg_1), // damageInfo
                    new CodeInstruction(OpCodes.Call, teamComparand),
                };
                // Slot index+2 is overwritten and three instructions are inserted after it. For
                // example [callvirt, callvirt, ldc.i4.1, bne.un] becomes [callvirt, callvirt,
                // ldarg.0, ldfld body, ldarg.1, call, bne.un].
                list[index + 2] = replacement[0];
                list.InsertRange(index + 3, replacement.GetRange(1, replacement.Count - 1));
                hits++;
                // With the loop increment the scan resumes at the inserted ldarg.1. None of the
                // remaining inserted instructions is a callvirt to the getter, so each occurrence
                // is rewritten only once, and all occurrences are rewritten, not just the first.
                index += 3;
            }
            // hits counts rewritten comparisons; zero leaves the method unchanged and logs an
            // error instead.
            if (hits > 0)
            {
                Log(LogLevel.Info, "日食诅咒已改写（" + hits + " 处 TeamIndex.Player 比较 → TeamComparand）：符合条件的技术自伤照常扣血，但不再叠「永久诅咒」。");
            }
            else
            {
                Log(LogLevel.Error, "日食诅咒改写失败：TakeDamageProcess 里没找到 get_teamComponent / get_teamIndex / ldc.i4.1 / bne.un 这一串。");
            }
            return list;
        }

        /// <summary>
        /// 替身判定：自伤返回 Sentinel，让 TeamIndex.Player 比较不成立；其余返回 1（原文是 TeamIndex.Player）。
        /// 任何异常、任何带来源的伤害，都降级为 1 = 原版行为。
        /// </summary>
        public static int TeamComparand(CharacterBody body, DamageInfo damageInfo)
        {
            try
            {
                // With either switch off or a null argument the original comparand is returned, so
                // the game's own branch decides.
                if (!IsEnabled || !SkipCurseValue() || body == null || damageInfo == null)
                {
                    return 1;
                }
                // isSilent is true when |procCoefficient| ≤ 0.0001. For example, proc 0 is silent
                // and proc 0.5 is not.
                var hasSource = damageInfo.attacker != null || damageInfo.inflictor != null;
                var isSilent = !(Math.Abs(damageInfo.procCoefficient) > 0.0001f);
                // The first three calls are logged whatever their outcome, including hits that
                // have a source.
                if (_callCount < 3)
                {
                    _callCount++;
                    Log(LogLevel.Info,
                        "日食诅咒判定 #" + _callCount + "：body=" + body.name
                        + "，伤害 " + damageInfo.damage.ToString("0.##")
                        + "，有来源=" + (hasSource ? "是" : "否")
                        + "，proc=" + damageInfo.procCoefficient.ToString("0.##")
                        + "，attacker=" + (damageInfo.attacker != null ? damageInfo.attacker.name : "null")
                        + "，inflictor=" + (damageInfo.inflictor != null ? damageInfo.inflictor.name : "null"));
                }
                // 自伤没有真实实体（attacker/inflictor 都是 null）。
                // 带来源的伤害一律按原版处理。
                if (hasSource)
                {
                    return 1;
                }
                // Both readers return 0 when the field is missing or cannot be read, and then
                // neither test below can pass, so the hit keeps the original behaviour.
                var damageType = DamageTypeValue(damageInfo);
                var damageTypeExtended = DamageTypeExtendedValue(damageInfo);
                // Worked cases for a sourceless hit: damageType 1 with proc 0 is suppressed;
                // damageType 1 with proc 1 is suppressed only if the extended bit is set;
                // damageType 0 with proc 0 is suppressed only through the extended bit.
                var isSojournVehicle = (damageTypeExtended & SojournVehicleDamage) != 0;
                // 只认两种技术自伤：静音伤害（proc=0，DamageType.NonLethal）或 SojournVehicleDamage。
                // 其余的原版照常叠。
                if (!((damageType & NonLethal) != 0 && isSilent) && !isSojournVehicle)
                {
                    // Sourceless hits that match neither pattern are logged up to Diagnostic()
                    // times, then return 1 without logging.
                    if (_unknownCount < Diagnostic())
                    {
                        _unknownCount++;
                        Log(LogLevel.Warning,
                            "自伤候选未识别 #" + _unknownCount + "：body=" + body.name
                            + "，伤害 " + damageInfo.damage.ToString("0.##")
                            + "，proc=" + damageInfo.procCoefficient.ToString("0.##")
                            + "，damageType=" + damageType
                            + "，damageTypeExtended=" + damageTypeExtended
                            + "（这一下仍会照常叠日食诅咒）。");
                    }
                    return 1;
                }
                // 默认任何角色符合特征的自伤都不叠诅咒，和 CurseCatcher 的 Self Damage=false 同一个东西。
                // 只想改雷克斯自己时把 OnlyForTreebot 开成 true。
                if (OnlyTreebotValue()
                    && (body.name == null || !body.name.StartsWith("TreebotBody")))
                {
                    return 1;
                }
                // Reaching here means the hit matched a pattern and passed the OnlyForTreebot
                // filter. When that filter is on, only body names starting with TreebotBody get
                // this far.
                if (_suppressedCount < Diagnostic())
                {
                    _suppressedCount++;
                    Log(LogLevel.Info,
                        "技能自伤已识别 #" + _suppressedCount + "：body=" + body.name
                        + "，伤害 " + damageInfo.damage.ToString("0.##")
                        + "，来源=" + (isSojournVehicle ? "DamageTypeExtended.SojournVehicleDamage" : "DamageType.NonLethal")
                        + "（扣血保留，不再叠日食的「永久诅咒」）。");
                }
                // Sentinel is int.MaxValue, so it differs from the team index the comparison
                // loads; bne.un therefore takes its branch and the guarded block is skipped.
                return Sentinel;
            }
            catch (Exception exception)
            {
                // Any exception falls back to 1, so a failure inside the check never changes the
                // original outcome.
                Log(LogLevel.Warning, "自伤判定异常（已忽略）：" + exception.GetType().Name + " " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// A null entry yields 8 and a negative value is clamped to 0. Because the counters start
        /// at 0, a result of 0 turns off both capped logs.
        /// </summary>
        private static int Diagnostic()
        {
            var value = _diagnosticCount != null ? _diagnosticCount.Value : 8;
            return value > 0 ? value : 0;
        }

        // --- 反射读 DamageInfo.damageType 的整数值 ---
        private static int DamageTypeValue(DamageInfo info)
        {
            try
            {
                // The field is looked up from the runtime type of info.damageType on first use and
                // then cached. A failed lookup stays null and is tried again on every call.
                if (_comboDamageType == null)
                {
                    _comboDamageType = AccessTools.Field(info.damageType.GetType(), "damageType");
                }
                if (_comboDamageType == null)
                {
                    return 0;
                }
                // GetValue boxes the struct, and Convert.ToInt32 turns the field's value into a
                // plain int for the bit tests.
                return Convert.ToInt32(_comboDamageType.GetValue(info.damageType));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // 读 damageType 结构体里的 damageTypeExtended。
        private static int DamageTypeExtendedValue(DamageInfo info)
        {
            try
            {
                // Same lazy lookup and caching as DamageTypeValue, but for the extended flags
                // field; failures also yield 0.
                if (_comboDamageTypeExtended == null)
                {
                    _comboDamageTypeExtended = AccessTools.Field(info.damageType.GetType(), "damageTypeExtended");
                }
                if (_comboDamageTypeExtended == null)
                {
                    return 0;
                }
                return Convert.ToInt32(_comboDamageTypeExtended.GetValue(info.damageType));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Only callvirt counts; a plain call to the same getter would not match the pattern.
        /// </summary>
        private static bool IsCall(CodeInstruction instruction, MethodInfo method)
        {
            return instruction.opcode == OpCodes.Callvirt && instruction.operand is MethodInfo && ((MethodInfo)instruction.operand) == method;
        }

        /// <summary>
        /// Strips a leading get_ and returns the first getter found on HealthComponent,
        /// CharacterBody and TeamComponent, in that order; null when none of them has the property.
        /// </summary>
        private static MethodInfo FindGetter(string name)
        {
            var targets = new[] { typeof(HealthComponent), typeof(CharacterBody), typeof(TeamComponent) };
            var property = name.StartsWith("get_") ? name.Substring(4) : name;
            foreach (var targetType in targets)
            {
                var getter = AccessTools.PropertyGetter(targetType, property);
                if (getter != null)
                {
                    return getter;
                }
            }
            return null;
        }

        /// <summary>
        /// Messages are dropped while _log is null, that is, before Init has run.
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
