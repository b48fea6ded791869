/*
 * Changes the bandit's Lights Out special through Harmony patches. LightsOutCrit rescales the
 * firing state's damageCoefficient in a prefix on OnEnter. It also multiplies damage in
 * HealthComponent.TakeDamage when the hit carries ResetCooldownsOnKill and counts as a backstab.
 * LightsOutNoSelfReset brackets SkillLocator.ResetSkills with a depth counter and a frame stamp,
 * and a GenericSkill.Reset prefix skips the Lights Out slot while that counter is open. Init binds
 * the config before Patch reads the Enabled entries once, and the installed patches re-check those
 * entries on every call.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    public static class LightsOutCrit
    {
        // 盗贼 R 技能（熄灯）原版基础伤害倍率 = 600%。
        private const float VanillaDamagePercent = 600f;

        /// <summary>
        /// All three stay null until Init runs, and every patch and Summary treat a null entry as
        /// disabled or unknown.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DamagePercent;
        internal static ConfigEntry<float> BackstabMultiplier;

        private static ManualLogSource _log;
        /// <summary>
        /// One-shot flags, so the first rescale and the first boosted backstab are logged once
        /// rather than on every hit.
        /// </summary>
        private static bool _damageLogged;
        private static bool _backstabLogged;

        /// <summary>
        /// Both are resolved by reflection when the class is first used and can be null, in which
        /// case the paths that use them fall back to vanilla behaviour.
        /// </summary>
        private static readonly FieldInfo DamageCoefficientField =
            AccessTools.Field(typeof(BaseFireSidearmRevolverState), "damageCoefficient");
        private static readonly FieldInfo ComboRawField =
            AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");

        /// <summary>
        /// BepInEx keeps a value already stored under an existing key, so these defaults only apply
        /// to a fresh config file.
        /// </summary>
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            Enabled = config.Bind("LightsOut", "Enabled", true,
                "是否启用「熄灯」修改（倍率 + 背刺增伤）。\n" +
                "false = 完全保持原版（600%）。");

            DamagePercent = config.Bind("LightsOut", "LightsOutDamagePercent", 800f,
                "熄灯（盗贼默认 R 技能）的基础伤害倍率。800 = 800%，原版是 600。\n" +
                "技能的其他效果保持原版（击败敌人重置的是「其它技能」的冷却，见 KeepSelfCooldownOnKill）。");

            BackstabMultiplier = config.Bind("LightsOut", "BackstabMultiplier", 1.0f,
                "命中时若你位于目标身后（判定同盗贼被动的「背刺」），这一击的伤害倍率。\n" +
                "1 = 没有背刺额外加成（默认，1.2.44 起）。2 = 最终伤害 ×2（旧行为）。");
        }

        public static void Patch(Harmony harmony)
        {
            // Only an explicit false skips patching; with a null entry the prefixes are still
            // installed, but each one returns early on its own null check.
            if (Enabled != null && !Enabled.Value)
            {
                Log(LogLevel.Info, "熄灯：修改已关闭，保持原版 600%");
                return;
            }

            // 熄灯射出时把伤害系数换成新倍率（挂在射击状态的基类 OnEnter 上）。
            ApplyPrefix(harmony,
                typeof(BaseFireSidearmRevolverState), "OnEnter", Type.EmptyTypes, "OnEnterPrefix");

            // 背刺增伤：Hook 受击判定。
            ApplyPrefix(harmony,
                typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) }, "TakeDamagePrefix");
        }

        /// <summary>
        /// Looks up both the game method and the named patch method on this class. A missing method
        /// or a Harmony exception is logged as a warning and leaves that target unpatched instead
        /// of throwing out of Patch.
        /// </summary>
        private static void ApplyPrefix(Harmony harmony, Type targetType, string targetMethod,
            Type[] args, string patchMethod)
        {
            string tag = targetType.Name + "." + targetMethod;
            // The argument array selects the overload, e.g. TakeDamage(DamageInfo) or the
            // parameterless OnEnter.
            MethodInfo target = AccessTools.Method(targetType, targetMethod, args);
            MethodInfo patch = AccessTools.Method(typeof(LightsOutCrit), patchMethod);

            if (target == null)
            {
                Log(LogLevel.Warning, "熄灯补丁失败：找不到目标方法 " + tag);
                return;
            }
            if (patch == null)
            {
                Log(LogLevel.Warning, "熄灯补丁失败：找不到补丁方法 " + patchMethod);
                return;
            }

            try
            {
                harmony.Patch(target, prefix: new HarmonyMethod(patch));
                Log(LogLevel.Info, "熄灯补丁已挂载：" + tag + " <- " + patchMethod + "()");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "熄灯补丁异常：" + tag + " —— " + e.Message);
            }
        }

        /// <summary>
        /// 熄灯射击状态 OnEnter 之前。__instance 是继承
        /// BaseFireSidearmRevolverState 的状态对象，改它的 damageCoefficient。
        /// 反射找不到任一成员都静默跳过 —— 伤害回原版，不崩、不报错。
        /// </summary>
        public static void OnEnterPrefix(EntityState __instance)
        {
            if (Enabled == null || !Enabled.Value || __instance == null) return;

            // 只有「熄灯」本身的射击状态才改。基类的 OnEnter 由所有子类共用，
            // 这里确认一次类型。
            if (!(__instance is FireSidearmResetRevolver)) return;

            // Without the reflected field there is nothing to rewrite, so the shot keeps its
            // vanilla damage.
            if (DamagePercent == null || DamageCoefficientField == null) return;

            // Worked example: 800 / 600 ≈ 1.333, so a coefficient of 6 becomes 8; a setting of 600
            // gives a factor within 0.0001 of 1 and leaves the field untouched.
            float factor = DamagePercent.Value / VanillaDamagePercent;
            if (Math.Abs(factor - 1f) < 0.0001f) return;

            try
            {
                float original = Convert.ToSingle(DamageCoefficientField.GetValue(__instance));
                // A zero or negative coefficient is left as it is rather than scaled.
                if (original <= 0f) return;

                // The scaled value is written into this state instance before the original OnEnter
                // runs.
                DamageCoefficientField.SetValue(__instance, original * factor);

                if (!_damageLogged)
                {
                    _damageLogged = true;
                    Log(LogLevel.Info, "熄灯：伤害系数 " + original.ToString("0.##") + " → " +
                                       (original * factor).ToString("0.##") + "（倍率 " +
                                       VanillaDamagePercent.ToString("0") + "% → " +
                                       DamagePercent.Value.ToString("0") + "%）");
                }
            }
            catch (Exception e)
            {
                // 反射失败静默跳过 —— 宁可回原版，不能崩。
                Log(LogLevel.Debug, "熄灯：改 damageCoefficient 失败（已忽略）：" + e.Message);
            }
        }

        /// <summary>
        /// TakeDamage 之前。命中时从 DamageInfo.position 取命中点，
        /// 用 BackstabManager.IsBackstab 做「你在目标身后」判定 —— 和游戏原版
        /// 盗贼被动的背刺口径一致。
        /// </summary>
        public static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (Enabled == null || !Enabled.Value || damageInfo == null || __instance == null) return;
            if (BackstabMultiplier == null) return;
            // A multiplier within 0.0001 of 1, the default, turns the whole prefix into a no-op,
            // so TakeDamage pays only for these checks.
            if (Math.Abs(BackstabMultiplier.Value - 1f) < 0.0001f) return;

            // 只作用于熄灯（熄灯的 DamageType 带 DamageType.ResetCooldownsOnKill 标志）。
            if (!HasFlag(damageInfo.damageType, DamageType.ResetCooldownsOnKill)) return;

            // The direction test needs both bodies, so damage with no attacker, or from an
            // attacker without a CharacterBody, is never boosted.
            CharacterBody victim = __instance.body;
            if (victim == null || damageInfo.attacker == null) return;

            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            if (attacker == null) return;

            Vector3 hitPoint = damageInfo.position;
            // The direction passed to IsBackstab runs from the attacker's core position to the hit
            // point, and the victim body decides whether that counts as coming from behind.
            if (!BackstabManager.IsBackstab(hitPoint - attacker.corePosition, victim)) return;

            // 只在是背刺时乘，不碰通用伤害接口。
            damageInfo.damage *= BackstabMultiplier.Value;

            if (!_backstabLogged)
            {
                _backstabLogged = true;
                Log(LogLevel.Info, "熄灯：背刺命中 " + victim.GetDisplayName() +
                                   "，伤害 ×" + BackstabMultiplier.Value.ToString("0.##"));
            }
        }

        /// <summary>
        /// Builds a one-line status text from the current config and prints ? for any entry that is
        /// not bound yet.
        /// </summary>
        public static string Summary()
        {
            if (Enabled == null || !Enabled.Value)
                return "熄灯：保持原版（600%）。";

            return "熄灯：基础倍率 " + VanillaDamagePercent.ToString("0") + "% → " +
                   (DamagePercent != null ? DamagePercent.Value.ToString("0") : "?") + "%；" +
                   "背刺增伤 ×" + (BackstabMultiplier != null ? BackstabMultiplier.Value.ToString("0.##") : "?") +
                   (BackstabMultiplier == null || Math.Abs(BackstabMultiplier.Value - 1f) < 0.0001f ? "（无额外加成）" : "（命中时）") +
                   "（其余效果保持原版）。";
        }

        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            // Masks the combo's raw bits with the flag's numeric value; when RawOf cannot read the
            // field it returns 0, so every flag test is false and no backstab boost applies.
            return (RawOf(combo) & ((ulong)flag)) != 0UL;
        }

        private static ulong RawOf(DamageTypeCombo combo)
        {
            if (ComboRawField == null) return 0UL;
            // The struct is boxed so that FieldInfo.GetValue can read its private field.
            object boxed = combo;
            object value = ComboRawField.GetValue(boxed);
            if (value == null) return 0UL;
            return Convert.ToUInt64(value);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    /// <summary>
    /// 击杀刷新：击杀敌人时只刷新「其它技能」的冷却，熄灯自己的冷却不受影响。
    ///
    /// 实现：Harmony 前置 / 后置补丁包住 SkillLocator.ResetSkills（设一个标记），
    /// 再前置 GenericSkill.Reset，标记期间若当前槽是熄灯技能就直接返回（跳过）。
    /// 全程只读 skillNameToken / activationState.stateType。
    /// </summary>
    internal static class LightsOutNoSelfReset
    {
        private const string Section = "LightsOut";

        // 盗贼 R（熄灯）的技能名 token。
        private const string SkillNameToken = "BANDIT2_SPECIAL_NAME";

        /// <summary>
        /// Null until Init runs; IsEnabled treats null as off, so the Reset prefix then lets every
        /// reset through.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _logged;

        // 重置标记：ResetSkills 执行期间为 true。每帧起点自愈，防止中途异常漏掉 Postfix 导致常开。
        private static int _resetFrame = -1;
        /// <summary>
        /// Counts the ResetSkills calls in progress. Together with _resetFrame, a count left open
        /// by a missed postfix only lasts until a later frame.
        /// </summary>
        private static int _resetDepth;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "KeepSelfCooldownOnKill", true,
                "熄灯击杀敌人时只刷新其它技能，不再刷新熄灯自己的冷却（true，默认）。\n" +
                "false = 保持原版：击杀后所有技能冷却一起归零，包括熄灯自己。");
        }

        public static void Patch(Harmony harmony)
        {
            // Only an explicit false skips patching; with a null entry the patches are still
            // installed, but SkillResetPrefix passes everything through.
            if (_enabled != null && !_enabled.Value)
            {
                Log(LogLevel.Info, "熄灯：击杀刷新保持原版（连熄灯自己一起重置）。");
                return;
            }

            var resetSkills = AccessTools.Method(typeof(SkillLocator), "ResetSkills");
            var skillReset = AccessTools.Method(typeof(GenericSkill), "Reset");
            if (resetSkills == null || skillReset == null)
            {
                Log(LogLevel.Warning, "熄灯：找不到 SkillLocator.ResetSkills / GenericSkill.Reset，击杀刷新仍是原版行为。");
                return;
            }

            try
            {
                // ResetSkills gets both a prefix and a postfix so the counter is open for the
                // whole call, including any GenericSkill.Reset made while it runs.
                harmony.Patch(resetSkills,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LightsOutNoSelfReset), "ResetSkillsPrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LightsOutNoSelfReset), "ResetSkillsPostfix")));
                harmony.Patch(skillReset,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LightsOutNoSelfReset), "SkillResetPrefix")));
                Log(LogLevel.Info, "熄灯补丁已挂载：SkillLocator.ResetSkills 期间跳过 GenericSkill.Reset（熄灯那一格），击杀刷新只对其它技能生效。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "熄灯：挂载击杀刷新补丁失败 —— " + e.Message);
            }
        }

        /// <summary>
        /// Trace: a call at frame 100 raises the depth from 0 to 1 and stamps 100, and the postfix
        /// lowers it back to 0. If that postfix was missed, a later call at frame 250 sees depth 1
        /// with a stale frame, clears it, and then counts to 1.
        /// </summary>
        private static void ResetSkillsPrefix()
        {
            // 自愈：若上一次崩掉导致计数常开，帧号不同就重置。
            if (_resetDepth > 0 && Time.frameCount != _resetFrame) _resetDepth = 0;
            _resetDepth++;
            _resetFrame = Time.frameCount;
        }

        private static void ResetSkillsPostfix()
        {
            // Guarded so that an unmatched postfix never drives the depth below zero.
            if (_resetDepth > 0) _resetDepth--;
        }

        private static bool SkillResetPrefix(GenericSkill __instance)
        {
            // Returning true lets Harmony run the original Reset. Resets outside a ResetSkills
            // call in the current frame, or on a null skill, therefore behave as in vanilla, even
            // for the Lights Out slot.
            if (!IsEnabled || _resetDepth <= 0 || Time.frameCount != _resetFrame || __instance == null)
                return true;
            if (!IsLightsOutSlot(__instance))
                return true;

            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, "熄灯：击杀敌人时只刷新其它技能，熄灯自己的冷却保持不变。");
            }
            return false; // 跳过「熄灯自己」这一槽的重置
        }

        /// <summary>判断当前技能槽是不是熄灯（盗贼 R）—— 按语言无关的 skillNameToken，
        /// 并附带状态类型双保险。只读访问，读取失败一律返回 false。</summary>
        private static bool IsLightsOutSlot(GenericSkill skill)
        {
            // A slot without a SkillDef is never treated as Lights Out.
            SkillDef def = skill.skillDef;
            if (def == null) return false;
            // The name token is checked first. Otherwise the activation state type must be one of
            // the two reset-revolver states, and any exception while reading it counts as no
            // match.
            if (def.skillNameToken == SkillNameToken) return true;
            try
            {
                Type state = def.activationState.stateType;
                return state == typeof(PrepSidearmResetRevolver) || state == typeof(FireSidearmResetRevolver);
            }
            catch (Exception) { return false; }
        }

        public static string Summary()
        {
            return IsEnabled
                ? "熄灯：击杀敌人只刷新其它技能，熄灯自己的冷却保持不变。"
                : "熄灯：击杀刷新保持原版（连熄灯自己一起重置）。";
        }

        /// <summary>
        /// Reads the live config value, so the Reset prefix follows runtime changes, while whether
        /// the patches exist at all was decided once in Patch.
        /// </summary>
        private static bool IsEnabled { get { return _enabled != null && _enabled.Value; } }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
