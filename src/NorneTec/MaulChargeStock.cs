/*
 * Turns the primary skill into a limited stock of charges that only the charged slam uses up.
 * Ordinary swings never use a charge. The skill def is rewritten when the skill catalog
 * initializes and again whenever a SkillLocator wakes. A postfix on the controller's Update pins
 * the recharge to a fixed interval every frame and refills each body's stock once. Two
 * state-machine hooks spend the charges. The ClubSwing prefix picks OverheadClubSwing when the
 * stock is empty. The ClubSwing3 postfix takes one charge, or cuts the slam short if none is left.
 * Init must run before Patch, or every setting reads as its default.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.FalseSon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RallaTra.Shared;
using UnityEngine;

namespace NorneTec
{
    // 「被遗弃者之槌」：主技能 2 层充能，只有「M1 + M2」蓄力猛击会消耗 1 层，普通挥击不消耗。
    // 0 层时「M1 + M2」只出一次普通挥击（回退到 OverheadClubSwing）。
    public static class MaulChargeStock
    {
        private const string Section = "FalseSon";

        // 主技能的名称 token。
        private const string SkillToken = "FALSESON_PRIMARY_NAME";
        // 给主技能加上的眩晕关键词。
        private const string StunKeywordToken = "KEYWORD_STUNNING";

        private const bool DefaultEnabled = true;
        private const int DefaultMaxStock = 2;
        private const float DefaultCooldown = 8f;

        /// <summary>
        /// Resolved by name when the class loads. If the type is absent, this is null and so is
        /// CharacterBodyField, and Patch skips the per-frame cooldown hook.
        /// </summary>
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        private static readonly FieldInfo CharacterBodyField = ControllerType != null ? AccessTools.Field(ControllerType, "characterBody") : null;

        private static readonly Type ClubSwingType = typeof(ClubSwing);
        /// <summary>
        /// Resolved by name. When it is null, no charge is ever taken, because the OnEnter postfix
        /// is never attached.
        /// </summary>
        private static readonly Type ClubSwing3Type = AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");
        private static readonly MethodInfo GetNextStateMethod = AccessTools.Method(ClubSwingType, "GetNextStateAuthority");
        private static readonly MethodInfo BodyGetter = AccessTools.PropertyGetter(typeof(EntityState), "characterBody");
        private static readonly FieldInfo OuterField = AccessTools.Field(typeof(EntityState), "outer");
        /// <summary>
        /// Reading and writing the raw field sets the stock directly. When the lookup fails,
        /// BaseStockOf and SetBaseStock fall back to GetBaseStock and the public stock property.
        /// </summary>
        private static readonly FieldInfo BaseStockField = AccessTools.Field(typeof(GenericSkill), "baseStock");
        private static readonly FieldInfo BaseStopwatchField = AccessTools.Field(typeof(GenericSkill), "baseRechargeStopwatch");

        /// <summary>
        /// Holds the instance IDs of bodies whose primary stock has already been refilled. Nothing
        /// removes entries, so each ID is refilled at most once.
        /// </summary>
        private static readonly HashSet<int> InitializedBodies = new HashSet<int>();

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<float> _cooldown;
        private static ManualLogSource _log;

        /// <summary>
        /// Each of these flags lets its info message be logged a single time, however often the
        /// path runs.
        /// </summary>
        private static bool _firstSkillLog;
        private static bool _firstConsumeLog;
        private static bool _firstFallbackLog;

        /// <summary>
        /// Binds the three settings. Until this runs, Enabled, MaxStock and Cooldown return the
        /// constants above.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "MaulChargeStockEnabled", DefaultEnabled,
                "主技能「被遗弃者之槌」是否使用 2 层充能（只由蓄力猛击消耗，普通挥击无限）。");
            _maxStock = cfg.Bind(Section, "MaulChargeStockMax", DefaultMaxStock,
                "蓄力猛击的充能层数（主技能图标上显示）。");
            _cooldown = cfg.Bind(Section, "MaulChargeStockCooldown", DefaultCooldown,
                "每层充能的固定冷却（秒）。冷却不再随成长缩短。");
        }

        public static string Summary()
        {
            if (!Enabled())
            {
                return " [槌充能:关]";
            }

            return " [槌充能:" + MaxStock() + "层/" + Cooldown().ToString("0.##") + "s固定冷却，仅蓄力猛击消耗]";
        }

        internal static bool Enabled()
        {
            return _enabled == null ? DefaultEnabled : _enabled.Value;
        }

        /// <summary>
        /// A non-positive setting falls back to the default. For example, 0 or -3 gives 2 charges.
        /// </summary>
        private static int MaxStock()
        {
            var value = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
            return value > 0 ? value : DefaultMaxStock;
        }

        /// <summary>
        /// A non-positive setting falls back to the default. For example, 0 or -1 gives 8 seconds
        /// per charge.
        /// </summary>
        private static float Cooldown()
        {
            var value = _cooldown == null ? DefaultCooldown : _cooldown.Value;
            return value > 0f ? value : DefaultCooldown;
        }

        /// <summary>
        /// When disabled at patch time, no hook is attached at all. The postfixes also check
        /// Enabled, so they do nothing if it reads false later.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!Enabled())
            {
                Log(LogLevel.Info, "槌充能：按配置关闭。");
                return;
            }

            // 1) 主技能定义：层数与每层冷却。
            var catalogInit = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (catalogInit != null)
            {
                harmony.Patch(catalogInit,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MaulChargeStock), nameof(InitPostfix))));
            }

            // SkillLocator.Awake runs for every body that spawns, so ApplySkillDef runs again at
            // each spawn. It rewrites the def whenever its values differ from the configured ones.
            var awake = AccessTools.Method(typeof(SkillLocator), "Awake");
            if (awake != null)
            {
                harmony.Patch(awake,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MaulChargeStock), nameof(LocatorAwakePostfix))));
            }

            // 1.5) 在 FalseSonController.Update 之后每帧把主技能冷却改回固定值（不随成长缩短）。
            if (ControllerType != null)
            {
                var controllerUpdate = AccessTools.Method(ControllerType, "Update");
                if (controllerUpdate != null)
                {
                    harmony.Patch(controllerUpdate,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(MaulChargeStock), nameof(UpdatePostfix))));
                    Log(LogLevel.Info, "补丁已挂载：FalseSonController.Update <- MaulChargeStock.UpdatePostfix（槌冷却固定，不随成长缩短）");
                }
            }

            // 2) ClubSwing.GetNextStateAuthority：0 层时只出普通挥击；
            //    ClubSwing3.OnEnter：开始蓄力时扣 1 层，0 层时改为普通挥击。
            if (GetNextStateMethod != null)
            {
                // This must be a prefix: returning false from it replaces the next state before
                // the original method runs.
                harmony.Patch(GetNextStateMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MaulChargeStock), nameof(GetNextStateAuthorityPrefix))));
                Log(LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing.GetNextStateAuthority <- GetNextStateAuthorityPrefix（0 层时只打普通挥击）");
            }
            else
            {
                Log(LogLevel.Error, "槌充能补丁失败：取不到 ClubSwing.GetNextStateAuthority。");
            }

            if (ClubSwing3Type != null)
            {
                var clubSwing3OnEnter = AccessTools.Method(ClubSwing3Type, "OnEnter");
                if (clubSwing3OnEnter != null)
                {
                    // As a postfix, this runs after the original OnEnter has set up the slam. Only
                    // then does it take a charge or queue the fallback swing.
                    harmony.Patch(clubSwing3OnEnter,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(MaulChargeStock), nameof(ClubSwing3OnEnterPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.OnEnter <- ClubSwing3OnEnterPostfix（开始蓄力扣 1 层）");
                }
            }

            Log(LogLevel.Info, "补丁已挂载：槌充能（SkillCatalog.Init / SkillLocator.Awake 兜底 → "
                + MaxStock() + " 层 / " + Cooldown().ToString("0.##") + " 秒）");
        }

        private static void InitPostfix()
        {
            ApplySkillDef();
        }

        private static void LocatorAwakePostfix()
        {
            ApplySkillDef();
        }

        /// <summary>
        /// Scans every def and acts only on the first one whose name token matches exactly
        /// (ordinal). Does nothing if the catalog is not built yet.
        /// </summary>
        private static void ApplySkillDef()
        {
            if (!Enabled() || SkillCatalog.allSkillDefs == null)
            {
                return;
            }

            try
            {
                foreach (var def in SkillCatalog.allSkillDefs)
                {
                    if (def == null || !string.Equals(def.skillNameToken, SkillToken, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // These two calls run on every pass, before the already-applied check below.
                    SkillShared.ApplyRapid(def);
                    SkillShared.AddKeyword(def, StunKeywordToken);

                    var maxStock = MaxStock();
                    var cooldown = Cooldown();
                    // 已经改过就不再重复修改。
                    if (def.baseMaxStock == maxStock
                        && Math.Abs(def.baseRechargeInterval - cooldown) < 0.001f
                        && !def.hideStockCount
                        && def.requiredStock == 0
                        && def.stockToConsume == 0)
                    {
                        // The def already holds the configured values, so it is left alone. The
                        // two shared helpers above have still been called.
                        return;
                    }

                    def.baseMaxStock = maxStock;
                    def.baseRechargeInterval = cooldown;
                    // Each recharge restores one charge. With 2 charges at 8 s, an empty skill is
                    // full again after 16 s.
                    def.rechargeStock = 1;
                    // 普通挥击不扣层：requiredStock / stockToConsume 清零（0 层即是「只能出普通挥击」）。
                    def.requiredStock = 0;
                    def.stockToConsume = 0;
                    def.hideStockCount = false;
                    // These flags keep the stock from going past the maximum and refill it when
                    // the skill is assigned. A new body therefore starts with full charges.
                    def.dontAllowPastMaxStocks = true;
                    def.fullRestockOnAssign = true;

                    if (!_firstSkillLog)
                    {
                        _firstSkillLog = true;
                        Log(LogLevel.Info, "槌充能已生效：主技能 " + def.skillNameToken + " 改为 " + maxStock
                            + " 层 / " + cooldown.ToString("0.##") + " 秒；普通挥击不扣层，蓄力猛击每次扣 1 层。");
                    }

                    // Stops after the first matching def, so no more than one def is changed per
                    // call.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "槌充能（SkillDef）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// The instance is typed as object because the controller type is only known through
        /// reflection at run time.
        /// </summary>
        private static void UpdatePostfix(object __instance)
        {
            if (!Enabled() || __instance == null || ControllerType == null)
            {
                return;
            }

            try
            {
                var characterBody = CharacterBodyField != null ? CharacterBodyField.GetValue(__instance) as CharacterBody : null;
                if (characterBody == null || characterBody.skillLocator == null)
                {
                    return;
                }

                var primary = characterBody.skillLocator.primary;
                if (primary == null || primary.skillDef == null
                    || !string.Equals(primary.skillDef.skillNameToken, SkillToken, StringComparison.Ordinal))
                {
                    return;
                }

                // 固定冷却：覆盖成配置值，避免 FalseSonController.Update 把它缩回去。
                var cooldown = Cooldown();
                // The tolerance check keeps RecalculateValues from running every frame. For
                // example, if the controller has shortened the interval to 6.4, it differs from 8
                // by more than 0.0001, so 8 is written and the values are recalculated once.
                if (primary.overriddenRechargeInterval == null
                    || Math.Abs(primary.overriddenRechargeInterval.Value - cooldown) >= 0.0001f)
                {
                    primary.overriddenRechargeInterval = cooldown;
                    // 改完冷却后重新计算技能数值。
                    primary.RecalculateValues();
                }

                // 每个 FalseSon 身体第一次看到时，把主技能可用层数补满一次。
                var bodyId = characterBody.GetInstanceID();
                // HashSet.Add returns true only the first time an ID is seen, so the refill below
                // happens once per body.
                if (InitializedBodies.Add(bodyId))
                {
                    // This fills the stock to the base maximum. SetBaseStock also sets the
                    // recharge stopwatch to zero.
                    SetBaseStock(primary, primary.GetBaseMaxStock());
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "槌充能冷却异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ClubSwing.GetNextStateAuthority 决定挥击之后进入的状态。
        // 0 层时把它指向普通挥击 OverheadClubSwing。
        public static bool GetNextStateAuthorityPrefix(object __instance, ref EntityState __result)
        {
            // Runs wherever the state has authority. When disabled, or on any early return, the
            // original method picks the next state.
            if (!Enabled() || __instance == null)
            {
                return true;
            }

            try
            {
                // The body comes from EntityState's characterBody getter, invoked through
                // reflection.
                var characterBody = BodyGetter != null ? BodyGetter.Invoke(__instance, null) as CharacterBody : null;
                if (characterBody == null || !ChargedSlamRework.IsFalseSon(characterBody) || characterBody.skillLocator == null)
                {
                    return true;
                }

                var primary = characterBody.skillLocator.primary;
                // With one or more charges left, the original method runs and the charged path
                // stays open.
                if (primary == null || BaseStockOf(primary) > 0)
                {
                    return true;
                }

                // 0 层：这次「M1 + M2」只出普通挥击，不扣层、不能蓄力。
                __result = new OverheadClubSwing();

                if (!_firstFallbackLog)
                {
                    _firstFallbackLog = true;
                    Log(LogLevel.Info, "槌充能：0 层，「M1 + M2」只打出普通挥击。");
                }

                // Returning false skips the original method, so the OverheadClubSwing set above
                // becomes the next state.
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "槌充能（0 层回退）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                // After an exception, the original method picks the next state as usual.
                return true;
            }
        }

        // ClubSwing3 是蓄力猛击开始的状态；这里扣 1 层。
        // 如果进入时可用层数已经为 0，就把下一个状态换成普通挥击。
        public static void ClubSwing3OnEnterPostfix(object __instance)
        {
            // Only where the body has authority, as in the prefix, so the deduction happens once.
            if (!Enabled() || __instance == null)
            {
                return;
            }

            try
            {
                var characterBody = BodyGetter != null ? BodyGetter.Invoke(__instance, null) as CharacterBody : null;
                // Stops on any body without effective authority, a body that is not this
                // character, or one that has no skill locator.
                if (characterBody == null || !characterBody.hasEffectiveAuthority || !ChargedSlamRework.IsFalseSon(characterBody) || characterBody.skillLocator == null)
                {
                    return;
                }

                var primary = characterBody.skillLocator.primary;
                if (primary == null)
                {
                    return;
                }

                // For example, a stock of 2 is written back as 1. A stock of 0 takes the fallback
                // branch, which takes nothing.
                var baseStock = BaseStockOf(primary);
                if (baseStock <= 0)
                {
                    // 进入蓄力前就没层了：直接换成普通挥击收招。
                    var outerMachine = OuterField != null ? OuterField.GetValue(__instance) as EntityStateMachine : null;
                    if (outerMachine != null)
                    {
                        // This queues a move out of the slam state into the ordinary overhead
                        // swing. If the machine cannot be read, the slam goes on with no charge
                        // taken.
                        outerMachine.SetNextState(new OverheadClubSwing());
                    }

                    if (!_firstFallbackLog)
                    {
                        _firstFallbackLog = true;
                        Log(LogLevel.Info, "槌充能：0 层兜底，蓄力已打断为普通挥击。");
                    }

                    return;
                }

                // 通过反射把 GenericSkill.baseStock 写回减 1 后的值。
                SetBaseStock(primary, baseStock - 1);

                if (!_firstConsumeLog)
                {
                    _firstConsumeLog = true;
                    Log(LogLevel.Info, "槌充能：蓄力开始，消耗 1 层（剩余 "
                        + (baseStock - 1) + "/" + primary.maxStock + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "槌充能（扣层）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 for a null skill. Otherwise it reads the raw field, or GetBaseStock if the
        /// field lookup failed.
        /// </summary>
        private static int BaseStockOf(GenericSkill skill)
        {
            if (skill == null)
            {
                return 0;
            }

            if (BaseStockField != null)
            {
                return (int)BaseStockField.GetValue(skill);
            }

            return skill.GetBaseStock();
        }

        /// <summary>
        /// Writes the stock and sets the recharge stopwatch to zero, so any partial recharge is
        /// thrown away. For example, a charge spent 5 s into an 8 s recharge gets its next charge 8
        /// s later, not 3 s.
        /// </summary>
        private static void SetBaseStock(GenericSkill skill, int stock)
        {
            if (skill == null)
            {
                return;
            }

            if (BaseStockField != null)
            {
                BaseStockField.SetValue(skill, stock);
            }
            else
            {
                skill.stock = stock;
            }

            if (BaseStopwatchField != null)
            {
                BaseStopwatchField.SetValue(skill, 0f);
            }
            else
            {
                skill.rechargeStopwatch = 0f;
            }
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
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
