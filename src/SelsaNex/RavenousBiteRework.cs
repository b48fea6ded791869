/*
 * Reworks Acrid's Ravenous Bite through Harmony patches: a config-driven damage coefficient
 * replaces the vanilla 3.1, and optionally the skill loses its cooldown but keeps a short,
 * attack-speed-scaled gap between bites. Init must run before Patch, because IsEnabled reads the
 * config entries it binds. Patch hooks BasicMeleeAttack.OnEnter for damage and, when no-cooldown
 * is on, also hooks SkillCatalog.Init, Croco.Bite.OnExit and GenericSkill.CanExecute. OnExit
 * writes a per-body ready time into _readyAt and CanExecute reads it back, while _biteDef is
 * shared between the catalog postfix and CanExecute to identify the skill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SelsaNex
{
    /// <summary>
    /// 重做尖啸蜥蜴（Acrid）的「贪婪撕咬」（原版 310% 伤害的 M2）：
    /// 伤害倍率换成配置值（默认 200%），并可去掉冷却、改成持续使用的攻击技能。
    ///
    /// 伤害：`EntityStates.BasicMeleeAttack.OnEnter` 的前缀按 `__instance is
    /// EntityStates.Croco.Bite` 过滤，把本实例的 `damageCoefficient` 换成配置值。
    ///
    /// 无冷却：技能目录初始化后直接改贪婪撕咬的 SkillDef；两口之间的间隔在
    /// `Croco.Bite.OnExit` 时登记，由 `GenericSkill.CanExecute` 的前缀把关。
    ///
    /// 日志只打挂载那一行 + 前三次伤害替换 + 前三次间隔（`LogLevel.Info`）。
    /// </summary>
    public static class RavenousBiteRework
    {
        /// <summary>
        /// Config section shared by all four entries bound in Init.
        /// </summary>
        private const string Section = "Acrid";

        // SkillDef 匹配用：贪婪撕咬的名称与说明 token，只用于在技能目录里把它找出来。
        private const string NameToken = "CROCO_SECONDARY_ALT_NAME";
        private const string DescriptionToken = "CROCO_SECONDARY_ALT_DESCRIPTION";

        // RoR2.dll 里 EntityStates.Croco.Bite 写死的倍率：
        private const float VanillaCoefficient = 3.1f;
        // 本 mod 的默认倍率：2 = 200%（原版 3.1 = 310%）。
        private const float DefaultCoefficient = 2f;

        // 「去掉冷却的咬与咬之间的最小间隔」默认 0.3 秒。
        private const float DefaultInterval = 0.3f;

        // 诊断日志最多打几条。
        private const int MaxDiagnostics = 3;

        // ---------- 配置 ----------
        private static ConfigEntry<bool>  _enabled;
        /// <summary>
        /// Read through Coefficient, NoCooldown and Interval, which fall back to the defaults when
        /// an entry is unbound or, for the floats, negative.
        /// </summary>
        private static ConfigEntry<float> _coefficient;
        private static ConfigEntry<bool>  _noCooldown;
        private static ConfigEntry<float> _interval;

        // ---------- 按 body 实例记录「下一口允许咬下去的时间点」 ----------
        private static readonly Dictionary<int, float> _readyAt = new Dictionary<int, float>();

        // ---------- 连接好的运行期成员（伤害相关的取不到就整体跳过） ----------
        private static readonly FieldInfo DamageCoefficientField =
            AccessTools.Field(typeof(EntityStates.BasicMeleeAttack), "damageCoefficient");

        // OnEnter 是实例方法、没有重载：不指定参数类型也找得到。
        private static readonly MethodInfo MeleeOnEnterMethod =
            AccessTools.Method(typeof(EntityStates.BasicMeleeAttack), "OnEnter");

        // ----- 间隔（只在 noCooldown 时挂载）需要的成员 -----
        // 挂在「本次咬结束」那一刻往后顺一小段。
        private static readonly MethodInfo BiteOnExitMethod =
            AccessTools.Method(typeof(EntityStates.Croco.Bite), "OnExit");
        // CanExecute 是实例方法、没有重载：间隔没到时在这里拦下施放。
        private static readonly MethodInfo SkillCanExecuteMethod =
            AccessTools.Method(typeof(GenericSkill), "CanExecute");
        // OnExit 后缀里要拿 body 作键、取攻速（EntityState.characterBody）。
        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");

        /// <summary>
        /// Null until Init; Log drops messages silently in that case.
        /// </summary>
        private static ManualLogSource _log;
        private static int _diagCount;
        // 间隔的「播报」计数：独立于 _diagCount（后者被伤害倍率补丁占用）。
        private static int _intervalDiagCount;

        // 贪婪撕咬的 SkillDef：技能目录初始化后找出，或在 CanExecute 里首次遇到时记下。
        private static SkillDef _biteDef;

        /// <summary>
        /// False before Init has bound the entry, so Patch called first leaves the game vanilla.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Only binds config entries and stores the logger; patches are applied separately by
        /// Patch.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "RavenousBiteReworkEnabled", true,
                "是否重做「贪婪撕咬」（替代 M2）：伤害倍率改 200%、去掉冷却变成持续攻击技能。");
            _coefficient = cfg.Bind(Section, "RavenousBiteDamageCoefficient", DefaultCoefficient,
                "「贪婪撕咬」的伤害倍率。2 = 200%（原版 3.1 = 310%）。");
            _noCooldown = cfg.Bind(Section, "RavenousBiteNoCooldown", true,
                "「贪婪撕咬」是否去掉冷却、改成可以持续使用的攻击技能。false = 保留原版冷却。");
            _interval = cfg.Bind(Section, "RavenousBiteInterval", DefaultInterval,
                "两口「贪婪撕咬」之间的额外间隔（秒）；实际间隔 = 本值 / 当前攻击速度，攻速越高越短。间隔期间角色可自由使用其它技能。");
        }

        public static void Patch(Harmony harmony)
        {
            // Disabled means nothing is patched at all, so toggling later at runtime does not add
            // hooks; the prefixes also recheck IsEnabled for the reverse case.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "贪婪撕咬：按配置保持原版（310% / 有冷却）。");
                return;
            }

            // Damage members are required; if either is missing the no-cooldown hooks are skipped
            // too, since the method returns here.
            if (DamageCoefficientField == null || MeleeOnEnterMethod == null)
            {
                Log(LogLevel.Error, "贪婪撕咬补丁失败：取不到 BasicMeleeAttack.OnEnter / damageCoefficient。");
                return;
            }

            // 伤害倍率：丢在 OnEnter 之前，把本实例的倍率换成配置值。
            harmony.Patch(MeleeOnEnterMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RavenousBiteRework), nameof(MeleeOnEnterPrefix))));

            // 去掉冷却：技能目录初始化后改这个技能的 SkillDef。
            if (NoCooldown())
            {
                // The SkillDef is edited in a postfix so that the catalog's skill list exists when
                // the edit runs.
                MethodInfo skillCat = AccessTools.Method(typeof(SkillCatalog), "Init");
                if (skillCat != null)
                {
                    harmony.Patch(skillCat,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(RavenousBiteRework), nameof(SkillCatalogInitPostfix))));
                }
                else
                {
                    Log(LogLevel.Error, "贪婪撕咬无冷却补丁失败：取不到 SkillCatalog.Init。");
                }

                // 咬与咬之间最短间隔：挂在「本次咬结束」这一刻登记，下一口在 CanExecute 时把关。
                if (BiteOnExitMethod != null)
                {
                    harmony.Patch(BiteOnExitMethod,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(RavenousBiteRework), nameof(BiteOnExitPostfix))));
                }
                else
                {
                    Log(LogLevel.Error, "贪婪撕咬间隔补丁失败：取不到 Croco.Bite.OnExit。");
                }

                if (SkillCanExecuteMethod != null)
                {
                    harmony.Patch(SkillCanExecuteMethod,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(RavenousBiteRework), nameof(CanExecutePrefix))));
                }
                else
                {
                    Log(LogLevel.Error, "贪婪撕咬间隔补丁失败：取不到 GenericSkill.CanExecute。");
                }

                // BiteOnExitPostfix returns early without this property, so no ready time is
                // recorded and CanExecutePrefix never blocks.
                if (CharacterBodyProperty == null)
                {
                    Log(LogLevel.Error, "贪婪撕咬间隔补丁失败：取不到 EntityState.characterBody。");
                }
            }

            // With the defaults this reports 310% → 200% and an interval of 0.3s.
            Log(LogLevel.Info, "贪婪撕咬补丁已挂载：伤害倍率 " + (VanillaCoefficient * 100f).ToString("0") + "% → " +
                (Coefficient() * 100f).ToString("0") + "%" +
                (NoCooldown() ? "，去掉冷却改为持续攻击技能，咬间间隔 " + Interval().ToString("0.##") + "s / 攻速" : "，冷却保持原版") + "。");
        }

        /// <summary>
        /// Reports the current config values, not whether the hooks were actually installed.
        /// </summary>
        public static string Summary()
        {
            return IsEnabled
                ? " [贪婪撕咬:" + (Coefficient() * 100f).ToString("0") + "%" +
                  (NoCooldown() ? "/无冷却持续攻击/间隔 " + Interval().ToString("0.##") + "s÷攻速" : "/原版冷却") + "]"
                : " [贪婪撕咬:原版 " + (VanillaCoefficient * 100f).ToString("0") + "%/有冷却]";
        }

        // ---------- 伤害倍率：只改 Croco.Bite，其它 BasicMeleeAttack 派生一律不动 ----------
        // OnEnter 之前把本实例的 `damageCoefficient` 换掉就是替换原版倍率。
        private static void MeleeOnEnterPrefix(object __instance)
        {
            // The prefix runs for every BasicMeleeAttack subclass, so the type test below is what
            // limits the change to Bite.
            if (__instance == null || !IsEnabled) return;

            // 只处理 Croco.Bite（含其派生类）。
            if (!(__instance is EntityStates.Croco.Bite)) return;

            try
            {
                // The field is read and written by reflection; Convert.ToSingle unboxes the stored
                // float.
                float current = Convert.ToSingle(DamageCoefficientField.GetValue(__instance));
                float wanted = Coefficient();
                // The tolerance skips instances already holding the wanted value, so diagnostics
                // only count real replacements.
                if (Math.Abs(current - wanted) > 0.0001f)
                {
                    DamageCoefficientField.SetValue(__instance, wanted);
                    // Only the first three replacements are logged, for the whole session.
                    if (_diagCount < MaxDiagnostics)
                    {
                        _diagCount++;
                        Log(LogLevel.Info, "贪婪撕咬 #" + _diagCount + "：伤害倍率 " + current.ToString("0.###") +
                            " → " + wanted.ToString("0.###") + "（" + (wanted * 100f).ToString("0") + "%）。");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "贪婪撕咬伤害补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------- 间隔：记录「本次咬结束」到「下一口允许施放」的换算时刻 ----------
        private static void BiteOnExitPostfix(EntityStates.Croco.Bite __instance)
        {
            // Ready times are only recorded while both switches are on; otherwise CanExecutePrefix
            // lets every cast through.
            if (!IsEnabled || !NoCooldown() || __instance == null) return;
            if (CharacterBodyProperty == null) return;

            try
            {
                CharacterBody body = CharacterBodyProperty.GetValue(__instance, null) as CharacterBody;
                if (body == null) return;

                // 以这一刻的攻击速度算间隔的真实长度：攻速越高越短（下限防除以极小数）。
                float atkSpeed = Mathf.Max(0.01f, body.attackSpeed);
                // Example: an interval of 0.3 s at attack speed 1.5 gives 0.2 s; attack speed 0 is
                // clamped to 0.01, giving 30 s.
                float gap = Mathf.Max(0f, Interval()) / atkSpeed;
                // Keyed by the body's Unity instance ID, so each character has its own timer; the
                // ready time is overwritten on every bite rather than accumulated.
                _readyAt[body.GetInstanceID()] = Time.time + gap;

                if (_intervalDiagCount < MaxDiagnostics)
                {
                    _intervalDiagCount++;
                    Log(LogLevel.Info, "贪婪撕咬间隔 #" + _intervalDiagCount + "：" + gap.ToString("0.###") + " 秒（基础 " +
                        Interval().ToString("0.##") + " 秒 / 攻速 " + atkSpeed.ToString("0.##") + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "贪婪撕咬间隔记录异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------- 间隔：没到下一口允许的时刻就不让施放 ----------
        private static bool CanExecutePrefix(GenericSkill __instance, ref bool __result)
        {
            // Returning true lets the original CanExecute decide; only the blocked case below
            // skips it.
            if (!IsEnabled || !NoCooldown() || __instance == null) return true;

            // If the catalog postfix did not find the def, the first bite skill seen here is
            // remembered instead.
            if (_biteDef == null)
            {
                SkillDef current = __instance.skillDef;
                if (current == null || !IsRavenousBite(current)) return true;
                _biteDef = current;
            }

            // Identity comparison, so any other skill on the same body passes straight through.
            if (!ReferenceEquals(__instance.skillDef, _biteDef)) return true;

            CharacterBody body = __instance.characterBody;
            if (body == null) return true;

            float readyAt;
            // A body with no recorded bite yet has no entry and is never blocked.
            if (_readyAt.TryGetValue(body.GetInstanceID(), out readyAt) && Time.time < readyAt)
            {
                // Returning false skips the original method, and __result becomes the value
                // CanExecute returns.
                __result = false;
                return false;
            }
            return true;
        }

        // ---------- 无冷却：改「咬」那枚 SkillDef 本身 ----------
        // 技能目录初始化之后找出贪婪撕咬的 SkillDef，把冷却、充能相关的设置直接改掉；
        // 找不到就不改。
        private static void SkillCatalogInitPostfix()
        {
            // The def is edited once at catalog init; changing the config afterwards does not
            // restore it.
            if (!IsEnabled || !NoCooldown()) return;

            try
            {
                // 先按名称 token 直接取；对不上时退回在目录里搜一遍。
                SkillDef def = RallaTra.Shared.SkillShared.FindSkillDef(NameToken);
                // Falls back to the first catalog entry that IsRavenousBite accepts.
                if (def == null)
                {
                    foreach (SkillDef d in SkillCatalog.allSkillDefs)
                    {
                        if (d != null && IsRavenousBite(d))
                        {
                            def = d;
                            break;
                        }
                    }
                }

                if (def == null)
                {
                    Log(LogLevel.Warning, "贪婪撕咬：技能目录里没找到它的 SkillDef，冷却没改。");
                    return;
                }

                // Stored so CanExecutePrefix can match the skill by reference without rescanning.
                _biteDef = def;
                float oldInterval = def.baseRechargeInterval;
                int oldStock = def.baseMaxStock;

                def.baseRechargeInterval = 0f;   // 没有冷却可充
                def.baseMaxStock = 1;            // 只留一层
                def.rechargeStock = 1;           // 充能一次就满
                // With requiredStock and stockToConsume both 0, casting never depends on the stock
                // count, so only CanExecutePrefix's gap limits the rate.
                def.requiredStock = 0;           // 随时可用，不被「凑不够充能」挡住
                def.stockToConsume = 0;          // 施放不消耗层数
                def.beginSkillCooldownOnSkillEnd = false; // 不按「技能结束」开冷却
                def.mustKeyPress = false;        // 可按住连打，不要求每口单击
                def.hideStockCount = true;        // 不显示层数
                def.hideCooldown = true;          // 不显示冷却
                Log(LogLevel.Info, "贪婪撕咬 SkillDef「" + def.skillName + "」（" + def.skillNameToken + "）冷却 " +
                    oldInterval.ToString("0.##") + "s → 0s，充能 " + oldStock + " → 1 且不消耗，已隐藏冷却与层数显示。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "贪婪撕咬无冷却补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>判定目录里的技能定义是不是「撕咬」那一枚：先看激活状态，再看名称/说明 token。</summary>
        private static bool IsRavenousBite(SkillDef def)
        {
            // The state-type check uses an exact type match, unlike the `is` test in
            // MeleeOnEnterPrefix, which also accepts subclasses.
            try
            {
                if (def.activationState.stateType == typeof(EntityStates.Croco.Bite)) return true;
            }
            catch (Exception) { /* activationState 没读出来就退回用 token 判断 */ }

            // Substring matching ignores case, so a token containing the name or description token
            // also counts; null tokens are treated as empty.
            return (def.skillNameToken ?? string.Empty).IndexOf(NameToken, StringComparison.OrdinalIgnoreCase) >= 0
                || (def.skillDescriptionToken ?? string.Empty).IndexOf(DescriptionToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static float Coefficient()
        {
            float v = _coefficient != null ? _coefficient.Value : DefaultCoefficient;
            // Zero is accepted, giving 0% damage; only negative values such as -1 fall back to 2.
            return v >= 0f ? v : DefaultCoefficient;
        }

        private static bool NoCooldown()
        {
            // Treats an unbound entry as on; callers check IsEnabled first, which requires the
            // entries to be bound.
            return _noCooldown == null || _noCooldown.Value;
        }

        private static float Interval()
        {
            float v = _interval != null ? _interval.Value : DefaultInterval;
            // A value of 0 is allowed and means no extra gap, so bites are limited only by the
            // skill state itself.
            return v >= 0f ? v : DefaultInterval;
        }

        private static void Log(LogLevel level, string message)
        {
            // No-op before Init.
            if (_log != null) _log.Log(level, message);
        }
    }
}
