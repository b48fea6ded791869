/*
 * Lets skill self-damage still remove health without adding stacks of the Eclipse 8 permanent
 * curse. At startup, if both Enabled and SkipEclipseCurse are on, Patch installs a transpiler on
 * HealthComponent.TakeDamageProcess. The transpiler replaces the constant 1 in each team-index
 * comparison with a call to TeamComparand. On every damage event, TeamComparand reads the config
 * again and classifies the hit using the tag, attacker and inflictor, damage-type bits and proc
 * coefficient. It returns 1 to keep the game's branch, or Sentinel to make the Player comparison
 * fail. Static counters cap how many diagnostic lines each outcome writes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RallaTra.Shared;
using UnityEngine;

namespace MidaRo
{
    /// <summary>
    /// 技能自伤在日食难度下的副作用：符合技能自伤特征的伤害**扣血一分不少，
    /// 只是不再叠日食 8 的「永久诅咒」**。
    ///
    /// 做法：
    ///   Harmony 补丁挂在 HealthComponent.TakeDamageProcess 上加一个 Transpiler，
    ///   把 `teamComponent.teamIndex == TeamIndex.Player` 比较里的常量 1，
    ///   改为调用本文件提供的 TeamComparand(body, damageInfo) 的返回值。
    ///   识别为技能自伤时它返回一个不等于 1 的哨兵值，比较因此不成立；否则返回 1，原版逻辑不变。
    ///
    /// 技能自伤的识别：
    ///   SelfDamageTag.Active 标记命中时直接认定；否则需同时满足：
    ///     1) damageInfo.attacker == null && damageInfo.inflictor == null；
    ///     2) damageType 含 DamageType.NonLethal 且 procCoefficient == 0，
    ///        或 damageTypeExtended 含 SojournVehicleDamage 位。
    /// </summary>
    public static class RexSelfHarm
    {
        /// <summary>识别为技能自伤时代替常量 1 (TeamIndex.Player) 的返回值，
        /// 绝不等于 1，使比较不成立。</summary>
        private const int Sentinel = int.MaxValue;
        /// <summary>
        /// Cast to int once so it can be masked against the raw value returned by DamageTypeValue.
        /// </summary>
        private const int NonLethal = (int)DamageType.NonLethal;

        /// <summary>伤害扩展类型 DamageTypeExtended 中的 SojournVehicleDamage 位</summary>
        private const int SojournVehicleDamage = 134217728;

        /// <summary>
        /// Bound by Init. The getters below treat a missing Enabled or SkipEclipseCurse as on, and
        /// a missing OnlyForTreebot as off.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _skipCurse;
        private static ConfigEntry<bool> _onlyTreebot;
        private static ConfigEntry<int> _diagnosticCount;

        private static ManualLogSource _log;
        /// <summary>
        /// Each is looked up from the runtime type of damageInfo.damageType on first use, then
        /// reused for later hits.
        /// </summary>
        private static FieldInfo _comboDamageType;
        private static FieldInfo _comboDamageTypeExtended;

        // 游戏启动后只打印前几次判定，避免日志刷屏
        private static int _callCount;
        /// <summary>
        /// Separate counters for suppressed, unrecognised and tagged hits, each capped by
        /// Diagnostic(), so one busy category cannot use up another's log lines.
        /// </summary>
        private static int _suppressedCount;
        private static int _unknownCount;
        private static int _taggedCount;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("SelfHarm", "Enabled", true,
                "是否处理技能自伤在日食难度下的副作用。false = 完全保持原版。");

            _skipCurse = cfg.Bind("SelfHarm", "SkipEclipseCurse", true,
                "技能自伤是否跳过日食 8 的「永久诅咒」（每次受伤都会永久降低一点生命值上限）。\n"
                + "扣的血一分不少，只是不再叠这个层数。被真正的敌人打到时照常叠。\n"
                + "这个值是运行期读取的。");

            _onlyTreebot = cfg.Bind("SelfHarm", "OnlyForTreebot", false,
                "只处理雷克斯的自伤。false（默认）= 任何角色符合特征的自伤都不叠诅咒，\n"
                + "和 CurseCatcher 的 Self Damage=false 是一个语义。这个值是运行期读取的。");

            _diagnosticCount = cfg.Bind("SelfHarm", "DiagnosticCount", 8,
                "向日志打印多少条自伤诊断。看每次自伤是哪个角色、伤害类型和判定结果。\n"
                + "0 = 不打印。用来确认虚空恶鬼 / 探寻者的自伤有没有被认出来。");
        }

        /// <summary>写进启动日志的简短摘要</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [自伤:原版未改动]";
            }

            // Reflects the config at the time of the call, while Patch decided once at startup
            // whether the transpiler exists.
            if (SkipCurseValue())
            {
                return ((null == _onlyTreebot) || !_onlyTreebot.Value)
                    ? " [自伤:雷克斯/虚空恶鬼/探寻者的技能自伤不叠日食诅咒]"
                    : " [自伤:雷克斯技能不叠日食诅咒]";
            }

            return " [自伤:照常叠日食诅咒]";
        }

        private static bool IsEnabled
        {
            get { return (null == _enabled) || _enabled.Value; }
        }

        private static bool SkipCurseValue()
        {
            return (null == _skipCurse) || _skipCurse.Value;
        }

        private static bool OnlyTreebotValue()
        {
            return (null != _onlyTreebot) && _onlyTreebot.Value;
        }

        /// <summary>
        /// Both config checks happen only here. If SkipEclipseCurse is off at this point, no
        /// transpiler is installed, and switching it on later has no path to take effect.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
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

            MethodInfo target = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (null == target)
            {
                Log(LogLevel.Error, "自伤补丁失败：取不到 HealthComponent.TakeDamageProcess。");
                return;
            }

            // Unlike the seed barrage installs, this call has no try/catch, so an exception from
            // Harmony reaches the caller.
            harmony.Patch(target,
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(RexSelfHarm), "TakeDamageProcessTranspiler")));

            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessTranspiler（自伤跳过日食诅咒）");
        }

        /// <summary>
        /// 把 TakeDamageProcess 里每一处 `teamComponent.teamIndex` 与常量 1 比较、紧跟 bne.un 分支的序列中，
        /// 那个常量 1 改为调用 TeamComparand(body, damageInfo)。
        /// </summary>
        public static IEnumerable<CodeInstruction> TakeDamageProcessTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Harmony uses the returned list in place of the method body, so a list returned
            // unchanged keeps the game's logic exactly.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            MethodInfo teamComparand = AccessTools.Method(typeof(RexSelfHarm), "TeamComparand");
            MethodInfo teamGetter = FindGetter("get_teamComponent");
            MethodInfo indexGetter = FindGetter("get_teamIndex");
            FieldInfo bodyField = AccessTools.Field(typeof(HealthComponent), "body");

            if ((null == teamGetter) || (null == indexGetter) || (null == bodyField))
            {
                Log(LogLevel.Error, "日食诅咒改写失败：取不到 teamComponent / teamIndex / body 引用。");
                return code;
            }

            int replaced = 0;
            // The pattern spans four instructions, so the loop stops once fewer than four remain
            // from i.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                // Only the exact run callvirt get_teamComponent, callvirt get_teamIndex, ldc.i4.1,
                // bne.un or bne.un.s qualifies. Other team comparisons are left alone.
                if (!IsCall(code[i], teamGetter) || !IsCall(code[i + 1], indexGetter))
                {
                    continue;
                }

                if (code[i + 2].opcode != OpCodes.Ldc_I4_1)
                {
                    continue;
                }

                OpCode b = code[i + 3].opcode;
                if ((b != OpCodes.Bne_Un) && (b != OpCodes.Bne_Un_S))
                {
                    continue;
                }

                // 用 ldarg.0 / ldfld / ldarg.1 / call 把「ldc.i4.1」那一条替换成一次调用。
                List<CodeInstruction> replacement = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, bodyField),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Call, teamComparand)
                };

                // The stack stays balanced. ldc.i4.1 pushed one int. The replacement pushes this,
                // turns it into the body field, pushes argument 1, and the call consumes both and
                // pushes one int. The bne.un that follows therefore sees the same stack shape.
                code[i + 2] = replacement[0];
                code.InsertRange(i + 3, replacement.GetRange(1, replacement.Count - 1));
                replaced++;
                // After three insertions the bne.un sits at i+6. Adding 3 here plus the loop's i++
                // resumes scanning at i+4, past the replaced constant.
                i += 3;
            }

            if (replaced > 0)
            {
                Log(LogLevel.Info, "日食诅咒已改写（" + replaced.ToString() + " 处 TeamIndex.Player 比较 → TeamComparand）：符合条件的技术自伤照常扣血，但不再叠「永久诅咒」。");
            }
            else
            {
                Log(LogLevel.Error, "日食诅咒改写失败：TakeDamageProcess 里没找到 get_teamComponent / get_teamIndex / ldc.i4.1 / bne.un 这一串。");
            }

            return code;
        }

        /// <summary>
        /// Returns 1 in every case that keeps the game's behaviour: setting off, null argument, an
        /// attacker or inflictor present, no match, or an exception. Returns Sentinel only for a
        /// tagged or recognised self-damage hit.
        /// </summary>
        public static int TeamComparand(CharacterBody body, DamageInfo damageInfo)
        {
            try
            {
                if (!IsEnabled || !SkipCurseValue())
                {
                    return 1;
                }

                if ((null == body) || (null == damageInfo))
                {
                    return 1;
                }

                // 显式标记的技能自伤直接返回哨兵值。
                if (SelfDamageTag.Active)
                {
                    if (_taggedCount < Diagnostic())
                    {
                        _taggedCount++;
                        Log(LogLevel.Info, "技能自伤已识别（标记）#" + _taggedCount.ToString()
                            + "：body=" + body.name + "，伤害 " + damageInfo.damage.ToString("0.##")
                            + "（扣血保留，不再叠日食的「永久诅咒」）。");
                    }
                    return RexSelfHarm.Sentinel;
                }

                // An attacker or inflictor rules the hit out (unless it was tagged above), so
                // damage from a real source keeps adding the curse.
                bool hasSource = (damageInfo.attacker != null) || (damageInfo.inflictor != null);

                // A proc coefficient within 0.0001 of zero counts as none; for example, 0.00005
                // gives noProc = true.
                bool noProc = !(Math.Abs(damageInfo.procCoefficient) > 0.0001f);

                // Logged before the source check, so these first three entries may also be hits
                // that do have a source.
                if (_callCount < 3)
                {
                    _callCount++;
                    Log(LogLevel.Info, "日食诅咒判定 #" + _callCount.ToString()
                        + "：body=" + body.name
                        + "，伤害 " + damageInfo.damage.ToString("0.##")
                        + "，有来源=" + (hasSource ? "是" : "否")
                        + "，proc=" + damageInfo.procCoefficient.ToString("0.##")
                        + "，attacker=" + (damageInfo.attacker != null ? damageInfo.attacker.name : "null")
                        + "，inflictor=" + (damageInfo.inflictor != null ? damageInfo.inflictor.name : "null"));
                }

                if (hasSource)
                {
                    return 1;
                }

                int type = DamageTypeValue(damageInfo);
                int extended = DamageTypeExtendedValue(damageInfo);

                bool nonLethal = (type & NonLethal) != 0;
                bool sojourn = (extended & SojournVehicleDamage) != 0;
                // Example: NonLethal with proc 0 qualifies, while NonLethal with proc 1 does not.
                // The Sojourn bit in damageTypeExtended qualifies on its own, whatever the proc
                // value.
                bool looksLikeSelfDamage = ((nonLethal && noProc) || sojourn);

                if (!looksLikeSelfDamage)
                {
                    if (_unknownCount < Diagnostic())
                    {
                        _unknownCount++;
                        Log(LogLevel.Warning, "自伤候选未识别 #" + _unknownCount.ToString()
                            + "：body=" + body.name
                            + "，伤害 " + damageInfo.damage.ToString("0.##")
                            + "，proc=" + damageInfo.procCoefficient.ToString("0.##")
                            + "，damageType=" + type.ToString()
                            + "，damageTypeExtended=" + extended.ToString()
                            + "（这一下仍会照常叠日食诅咒）。");
                    }
                    return 1;
                }

                if (OnlyTreebotValue())
                {
                    // A prefix match on the object's name: any body whose name begins with
                    // TreebotBody passes, and every other body keeps the curse.
                    if ((null == body.name) || !body.name.StartsWith("TreebotBody"))
                    {
                        return 1;
                    }
                }

                // Logged only for hits that actually return Sentinel, up to the DiagnosticCount
                // cap.
                if (_suppressedCount < Diagnostic())
                {
                    _suppressedCount++;
                    string reason = sojourn ? "DamageTypeExtended.SojournVehicleDamage" : "DamageType.NonLethal";
                    Log(LogLevel.Info, "技能自伤已识别 #" + _suppressedCount.ToString()
                        + "：body=" + body.name
                        + "，伤害 " + damageInfo.damage.ToString("0.##")
                        + "，来源=" + reason
                        + "（扣血保留，不再叠日食的「永久诅咒」）。");
                }

                return Sentinel;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "自伤判定异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                // Falling back to 1 leaves the game's normal branch in place for that hit.
                return 1;
            }
        }

        private static int Diagnostic()
        {
            // DiagnosticCount defaults to 8 before Init. Negative values clamp to 0, which turns
            // off the capped logs.
            int value = (null != _diagnosticCount) ? _diagnosticCount.Value : 8;
            if (value <= 0)
            {
                return 0;
            }
            return value;
        }

        /// <summary>
        /// Reads the damageType member out of the combined damage-type value by reflection. Any
        /// failure returns 0, so the NonLethal test comes out false.
        /// </summary>
        private static int DamageTypeValue(DamageInfo info)
        {
            try
            {
                if (null == _comboDamageType)
                {
                    _comboDamageType = AccessTools.Field(info.damageType.GetType(), "damageType");
                }

                if (null == _comboDamageType)
                {
                    return 0;
                }

                return Convert.ToInt32(_comboDamageType.GetValue(info.damageType));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same reflection approach for the extended member. A failure returns 0, leaving the
        /// Sojourn test false.
        /// </summary>
        private static int DamageTypeExtendedValue(DamageInfo info)
        {
            try
            {
                if (null == _comboDamageTypeExtended)
                {
                    _comboDamageTypeExtended = AccessTools.Field(info.damageType.GetType(), "damageTypeExtended");
                }

                if (null == _comboDamageTypeExtended)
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
        /// Only callvirt matches; a plain call to the same getter is not recognised.
        /// </summary>
        private static bool IsCall(CodeInstruction instruction, MethodInfo method)
        {
            return (instruction.opcode == OpCodes.Callvirt) && (instruction.operand as MethodInfo == method);
        }

        /// <summary>
        /// 按 HealthComponent → CharacterBody → TeamComponent 的顺序查属性 getter，
        /// 哪个声明就用哪个。
        /// </summary>
        private static MethodInfo FindGetter(string name)
        {
            // Searched in this order, and the first type that declares the property wins.
            Type[] owners = new Type[] { typeof(HealthComponent), typeof(CharacterBody), typeof(TeamComponent) };
            // Accepts either "get_teamIndex" or "teamIndex" and strips the accessor prefix before
            // the property lookup.
            string propertyName = name.StartsWith("get_") ? name.Substring(4) : name;

            foreach (Type owner in owners)
            {
                MethodInfo getter = AccessTools.PropertyGetter(owner, propertyName);
                if (null != getter)
                {
                    return getter;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops messages quietly when Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (null != _log)
            {
                _log.Log(level, message);
            }
        }
    }
}
