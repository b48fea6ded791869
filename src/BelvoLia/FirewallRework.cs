/*
 * Reworks a drone-shield utility skill through Harmony patches and reflection over game types
 * looked up by name. Entering ShieldFormation creates or resets a per-body ShieldInfo record and
 * maps the shield controller and shield object back to the body. OnBlock then turns blocked damage
 * into charge, while the formation's timers are pinned at float.MaxValue and its authority update
 * is skipped, so neither ends the stance. Pressing the skill during the stance swaps the SkillDef
 * to FireShield for one execution at zero stock, and the FireShield state receives the stored
 * charge and drone object, after which the record is dropped. Init only stores the logger, Patch
 * installs the hooks, and repeated Tick calls reapply skill changes, prune dead bodies and push
 * one of four charge-based shield colors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BelvoLia
{
    // 炉石态「防火墙」重做：
    //  · ShieldFormation 的 chargeDuration / shieldDuration / shieldEmptyDuration 每帧置为 float.MaxValue，
    //    AuthorityFixedUpdate 整体跳过 → 架盾不会自动退出。
    //  · SkillCatalog.Init 之后给 DRONETECH_UTILITY_ALT_NAME 补挂 KEYWORD_AGILE，并关闭冲刺取消开关。
    //  · 举盾中按技能：SkillDef.OnExecute 执行期间临时把 activationState 换成 FireShield、stockToConsume 置 0，
    //    执行完立刻还原；HasRequiredStockAndDelay 在举盾时直接放行 → 击出不耗层。
    //  · 格挡伤害充能（OnBlock）；充能经 SetCharge / GetShieldColor / SetShieldColor 决定四档颜色。
    //  · 生成 / 进入 FireShield 时把充能度和无人机物件带过去。
    internal static class FirewallRework
    {
        /// <summary>
        /// Only skill defs whose name token equals this string are modified or intercepted; every
        /// SkillDef patch below compares against it before doing anything.
        /// </summary>
        private const string SkillToken = "DRONETECH_UTILITY_ALT_NAME";
        private const string AgileKeyword = "KEYWORD_AGILE";
        // charge 1 = 满充能；1 级时满充能需要 DamagePerFullChargeAtLevel1 点格挡伤害，每级按 DamagePointGrowthPerLevel 放大
        private const float DamagePerFullChargeAtLevel1 = 100f;
        /// <summary>
        /// Worked example: at level 11 the divisor is 1 + 0.3 × 10 = 4, so blocking 100 damage adds
        /// 100 / 4 / 100 = 0.25 charge, while at level 1 the same block adds 1.0 and fills the
        /// shield.
        /// </summary>
        private const float DamagePointGrowthPerLevel = 0.3f;
        /// <summary>
        /// Tier thresholds shared by GetShieldColorPrefix, PickColor and ColorTierName: below 0.275
        /// is the first color, then 0.275, 0.55 and 0.825 step up to the second, third and fourth;
        /// a value equal to a threshold belongs to the higher tier.
        /// </summary>
        private const float ColorTier1Charge = 0.275f;
        private const float ColorTier2Charge = 0.55f;
        private const float ColorTier3Charge = 0.825f;

        /// <summary>
        /// Stays null until Init runs; Log checks for that.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Caps the per-block diagnostic lines in OnBlock at 20 for the whole process.
        /// </summary>
        private static int _diagCount;
        private static bool _skillReported;
        /// <summary>
        /// Game types resolved by name when the class is loaded; any of them may be null. Each
        /// reflected member below is built only when its type was found and otherwise stays null,
        /// and Patch and the helpers check for null before use.
        /// </summary>
        private static readonly System.Type ShieldFormationType = AccessTools.TypeByName("EntityStates.DroneTech.Weapon.ShieldFormation");
        private static readonly System.Type FireShieldType = AccessTools.TypeByName("EntityStates.DroneTech.Weapon.FireShield");
        private static readonly System.Type ShieldControllerType = AccessTools.TypeByName("DroneTechShieldController");
        private static readonly FieldInfo ChargeDurationField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "chargeDuration") : null;
        private static readonly FieldInfo ShieldDurationField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "shieldDuration") : null;
        private static readonly FieldInfo ShieldEmptyDurationField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "shieldEmptyDuration") : null;
        private static readonly FieldInfo ShieldDroneField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "shieldDrone") : null;
        private static readonly FieldInfo ControllerField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "controller") : null;
        private static readonly FieldInfo ShieldObjectField = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "shieldObjectInstance") : null;
        private static readonly MethodInfo GetShieldColorMethod = ShieldFormationType != null ? AccessTools.Method(ShieldFormationType, "GetShieldColor") : null;
        private static readonly MethodInfo SetShieldColorMethod = ShieldControllerType != null ? AccessTools.Method(ShieldControllerType, "SetShieldColor") : null;
        private static readonly FieldInfo Color25Field = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "color25") : null;
        private static readonly FieldInfo Color50Field = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "color50") : null;
        private static readonly FieldInfo Color75Field = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "color75") : null;
        private static readonly FieldInfo Color100Field = ShieldFormationType != null ? AccessTools.Field(ShieldFormationType, "color100") : null;
        private static readonly FieldInfo DroneBodyObjectField = FireShieldType != null ? AccessTools.Field(FireShieldType, "droneBodyObject") : null;
        /// <summary>
        /// SkillDef members are looked up directly. A missing HasRequiredStockMethod only skips
        /// that patch, and a missing StockToConsumeField only means stock is left untouched during
        /// the swap.
        /// </summary>
        private static readonly MethodInfo SkillExecuteMethod = AccessTools.Method(typeof(SkillDef), "OnExecute");
        private static readonly FieldInfo StockToConsumeField = AccessTools.Field(typeof(SkillDef), "stockToConsume");
        private static readonly MethodInfo HasRequiredStockMethod = AccessTools.Method(typeof(SkillDef), "HasRequiredStockAndDelay");
        /// <summary>
        /// Patch requires FireShield's charge field; droneBodyObject is optional and skipped by
        /// SetSingle when absent.
        /// </summary>
        private static readonly FieldInfo FireChargeField = FireShieldType != null ? AccessTools.Field(FireShieldType, "charge") : null;
        private static readonly FieldInfo ActivationStateField = AccessTools.Field(typeof(SkillDef), "activationState");
        private static readonly PropertyInfo StateMachineProperty = AccessTools.Property(typeof(GenericSkill), "stateMachine");
        private static readonly PropertyInfo StateBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");
        private static readonly System.Type SerializableStateType = AccessTools.TypeByName("EntityStates.SerializableEntityStateType");
        /// <summary>
        /// Per-body shield record, created or reset in FormationEnterPostfix and removed when
        /// FireShield is entered or the body is dead or destroyed.
        /// </summary>
        private static readonly Dictionary<CharacterBody, ShieldInfo> Infos = new Dictionary<CharacterBody, ShieldInfo>();
        /// <summary>
        /// Keyed by the Unity instance ID of the shield controller component; lets callbacks that
        /// only see a controller find the owning body and its ShieldInfo.
        /// </summary>
        private static readonly Dictionary<int, CharacterBody> ControllerBodies = new Dictionary<int, CharacterBody>();
        /// <summary>
        /// Keyed by the Unity instance ID of the shield GameObject; used by
        /// FormationSetChargePrefix when the state itself yields no body.
        /// </summary>
        private static readonly Dictionary<int, CharacterBody> ShieldBodies = new Dictionary<int, CharacterBody>();
        /// <summary>
        /// Counts Tick calls; only used to reapply the skill defs on every 30th call.
        /// </summary>
        private static int _tickCount;
        /// <summary>
        /// One-shot flags so each informational message is written once per process.
        /// </summary>
        private static bool _fireReported;
        private static bool _orangeLogged;
        private static bool _redLogged;
        private static bool _clientChargeLogged;
        private static bool _colorLogged;
        /// <summary>
        /// Last color reported by PushShieldColors; a log line is written only when a pushed color
        /// differs from this one.
        /// </summary>
        private static Color _lastPushedColor;
        private static bool _hasPushedColor;

        /// <summary>
        /// Mutable record for one body's current stance: charge in 0..1 (clamped in OnBlock), plus
        /// the objects handed to FireShield and used for color updates.
        /// </summary>
        private sealed class ShieldInfo
        {
            public float charge;                 // 当前充能度（1 = 满）
            public GameObject droneObject;       // 架盾无人机的物件
            public object controller;            // DroneTechShieldController 实例
            /// <summary>
            /// Set once the full-charge message is logged; reset on each new stance so the message
            /// can appear once per stance.
            /// </summary>
            public bool fullLogged;
        }

        /// <summary>
        /// Carried through Harmony's __state from SkillExecutePrefix to SkillExecutePostfix so the
        /// SkillDef's original values can be written back after the one swapped execution.
        /// </summary>
        private sealed class ExecuteState
        {
            public object activation;            // 技能执行前的 activationState
            public int stockToConsume;           // 技能执行前的 stockToConsume
        }

        /// <summary>
        /// Only stores the logger; the config file is not read.
        /// </summary>
        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Returns a fixed description string regardless of whether patching succeeded.
        /// </summary>
        internal static string Summary()
        {
            return " [防火墙重做:无限/手动架盾/击出不耗层/每点伤害4%倍率充能/不再自动发射/四档颜色]";
        }

        /// <summary>
        /// Installs all hooks. If a required type, field or method is missing it logs an error and
        /// returns before patching anything; the stock check and the two color hooks are optional
        /// and only skipped individually.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (ShieldFormationType == null || FireShieldType == null || ChargeDurationField == null
                || ShieldDurationField == null || ShieldEmptyDurationField == null || FireChargeField == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "防火墙重做补丁失败：取不到 ShieldFormation / FireShield 或关键字段。");
                return;
            }

            var skillInitMethod = AccessTools.Method(typeof(SkillCatalog), "Init");
            var skillExecuteMethod = SkillExecuteMethod;
            var formationEnter = AccessTools.Method(ShieldFormationType, "OnEnter");
            var formationFixed = AccessTools.Method(ShieldFormationType, "FixedUpdate");
            var formationAuthority = AccessTools.Method(ShieldFormationType, "AuthorityFixedUpdate");
            var formationSetCharge = AccessTools.Method(ShieldFormationType, "SetCharge");
            var fireInit = AccessTools.Method(ShieldFormationType, "GenerateFireShieldState");
            var fireEnter = AccessTools.Method(FireShieldType, "OnEnter");

            if (skillInitMethod == null || skillExecuteMethod == null || formationEnter == null || formationFixed == null
                || formationAuthority == null || formationSetCharge == null || fireInit == null || fireEnter == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "防火墙重做补丁失败：取不到 SkillCatalog.Init / SkillDef.OnExecute / ShieldFormation / FireShield 的关键方法。");
                return;
            }

            // Postfix on SkillCatalog.Init applies the keyword and sprint changes once the catalog
            // is built; Tick repeats the same work every 30th call.
            harmony.Patch(skillInitMethod, null, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(SkillInitPostfix))));

            // ---- 举盾中击出：发射态临时换上/换回 ----
            harmony.Patch(skillExecuteMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(SkillExecutePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(SkillExecutePostfix))));
            // 取不到方法时跳过；举盾中（ShieldFormation 态）层数检查直接放行
            if (HasRequiredStockMethod != null)
            {
                harmony.Patch(HasRequiredStockMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(HasRequiredStockPrefix))));
            }

            harmony.Patch(formationEnter, null, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FormationEnterPostfix))));
            // Prefix runs before the original FixedUpdate and lets it continue, so the original
            // sees the pinned timers.
            harmony.Patch(formationFixed, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FormationFixedPrefix))));
            // This prefix returns false, so the original AuthorityFixedUpdate never runs while the
            // patch is installed.
            harmony.Patch(formationAuthority, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FormationAuthorityPrefix))));
            // Prefix rewrites the charge argument before the original SetCharge uses it.
            harmony.Patch(formationSetCharge, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FormationSetChargePrefix))));
            // Postfix hands the generated FireShield the stored charge; the FireShield OnEnter
            // prefix writes it again and its postfix drops the body's record.
            harmony.Patch(fireInit, null, new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(GenerateFireShieldPostfix))));
            harmony.Patch(fireEnter,
                new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FireEnterPrefix))),
                new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(FireEnterPostfix))));

            // Color hooks are optional: when a method is missing only a warning is logged and the
            // other patches stay in place.
            if (GetShieldColorMethod != null)
            {
                harmony.Patch(GetShieldColorMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(GetShieldColorPrefix))));
            }
            else
            {
                Log(BepInEx.Logging.LogLevel.Warning, "防火墙颜色补丁未挂载：取不到 ShieldFormation.GetShieldColor。");
            }

            if (SetShieldColorMethod != null)
            {
                harmony.Patch(SetShieldColorMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallRework), nameof(SetShieldColorPrefix))));
                Log(BepInEx.Logging.LogLevel.Info,
                    "防火墙颜色兜底：DroneTechShieldController.SetShieldColor 已挂钩（按充能强制覆盖颜色）。");
            }
            else
            {
                Log(BepInEx.Logging.LogLevel.Warning, "防火墙颜色兜底未挂载：取不到 DroneTechShieldController.SetShieldColor。");
            }

            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：防火墙重做（无限持续 / 手动按技能架盾并耗 1 层 / 举盾中击出且不耗层 / 不再自动举盾 / 按格挡伤害充能（每点 4% 倍率）/ 不再过载自动发射 / 四档颜色 310-420-530%）");
        }

        internal static void Tick()
        {
            // Every 30th call (30, 60, ...) reapplies the skill def changes, restoring the agile
            // keyword and sprint flags if they were reset after catalog init.
            _tickCount++;
            if (_tickCount % 30 == 0)
            {
                ApplySkillDefs();
            }
            // Pruning runs first so PushShieldColors walks only records whose bodies still exist.
            Prune();
            PushShieldColors();
        }

        /// <summary>
        /// Converts blocked damage into charge for the body's current stance. Nothing happens for
        /// non-positive damage, for a body without a ShieldInfo (no stance entered since its last
        /// FireShield), or once charge has reached 1.
        /// </summary>
        internal static void OnBlock(CharacterBody body, float blockedDamage)
        {
            if (body == null || blockedDamage <= 0f)
            {
                return;
            }
            ShieldInfo info;
            if (!Infos.TryGetValue(body, out info) || info == null || info.charge >= 1f)
            {
                return;
            }
            // A level of 0 or below counts as level 1; the divisor grows linearly with level and
            // is floored at 0.01 so the division stays finite.
            float level = body.level > 0f ? body.level : 1f;
            float percentageToCharge = 1f + DamagePointGrowthPerLevel * (level - 1f);
            if (percentageToCharge < 0.01f)
            {
                percentageToCharge = 0.01f;
            }
            // Example: level 1 with 50 damage gives 50 / 1 / 100 = 0.5; level 5 with 50 damage has
            // divisor 1 + 0.3 × 4 = 2.2 and gives 50 / 2.2 / 100 ≈ 0.227.
            float newlyCounted = blockedDamage / percentageToCharge / DamagePerFullChargeAtLevel1;
            float previous = info.charge;
            // Clamp01 caps charge at 1, so damage beyond what fills the shield is discarded.
            info.charge = Mathf.Clamp01(previous + newlyCounted);
            if (!info.fullLogged && info.charge >= 1f)
            {
                info.fullLogged = true;
                Log(BepInEx.Logging.LogLevel.Info, "防火墙充能已满：600%（红色档 530% 早已到达，但只点燃、不自动发射；需要玩家主动击出）。本次挡下 " + blockedDamage.ToString("0.##") + " 点，等级 " + level.ToString("0.##") + "，每 1% 倍率需 " + (percentageToCharge / 4f).ToString("0.###") + " 点伤害。");
            }
            else if (_diagCount < 20)
            {
                _diagCount++;
                Log(BepInEx.Logging.LogLevel.Info, "防火墙格挡充能 #" + _diagCount + "：挡下 " + blockedDamage.ToString("0.##") + " 点，charge " + previous.ToString("0.000") + " → " + info.charge.ToString("0.000") + "（等级 " + level.ToString("0.##") + "，每点伤害转化 " + (4f / percentageToCharge).ToString("0.##") + "% 倍率）。");
            }
        }

        /// <summary>
        /// Entry point for callers that only hold the shield controller; an unregistered controller
        /// yields a null body, which OnBlock ignores.
        /// </summary>
        internal static void OnBlockByShield(object shieldController, float blockedDamage)
        {
            OnBlock(GetBodyForShield(shieldController), blockedDamage);
        }

        /// <summary>
        /// Resolves the body through the controller's instance ID recorded in
        /// FormationEnterPostfix; returns null for non-Component arguments or controllers never
        /// registered.
        /// </summary>
        internal static CharacterBody GetBodyForShield(object shieldController)
        {
            var component = shieldController as Component;
            if (component == null)
            {
                return null;
            }
            CharacterBody body;
            ControllerBodies.TryGetValue(component.GetInstanceID(), out body);
            return body;
        }

        // ---------------------------------------------------------------- 补丁回调

        private static void SkillInitPostfix()
        {
            ApplySkillDefs();
        }

        /// <summary>
        /// Finds the first skill def with the target name token, appends KEYWORD_AGILE when absent
        /// and clears both sprint flags. It returns after that first match, so at most one def
        /// changes per call, and repeated calls are harmless because each change is guarded.
        /// Nothing is changed when ActivationStateField was not found.
        /// </summary>
        private static void ApplySkillDefs()
        {
            if (ActivationStateField == null)
            {
                return;
            }
            foreach (var def in SkillCatalog.allSkillDefs)
            {
                if (def == null || def.skillNameToken != SkillToken)
                {
                    continue;
                }
                bool changed = false;
                // A null keyword array is treated as empty, so the result is then a one-element
                // array holding only the agile keyword.
                var keywords = def.keywordTokens ?? new string[0];
                bool hasAgile = false;
                for (int i = 0; i < keywords.Length; i++)
                {
                    if (string.Equals(keywords[i], AgileKeyword, StringComparison.Ordinal))
                    {
                        hasAgile = true;
                        break;
                    }
                }
                if (!hasAgile)
                {
                    var added = new string[keywords.Length + 1];
                    Array.Copy(keywords, added, keywords.Length);
                    added[keywords.Length] = AgileKeyword;
                    def.keywordTokens = added;
                    changed = true;
                }
                if (def.cancelSprintingOnActivation)
                {
                    def.cancelSprintingOnActivation = false;
                    changed = true;
                }
                if (def.canceledFromSprinting)
                {
                    def.canceledFromSprinting = false;
                    changed = true;
                }
                // Logged only the first time a change is made; later calls with nothing to change
                // stay silent.
                if (changed && !_skillReported)
                {
                    _skillReported = true;
                    Log(BepInEx.Logging.LogLevel.Info, "防火墙「灵巧」已挂载：DRONETECH_UTILITY_ALT_NAME（KEYWORD_AGILE + 冲刺开关）。");
                }
                return;
            }
        }

        // SkillDef.OnExecute(GenericSkill)：举盾中（ShieldFormation 态）按技能时，临时把 activationState 换成 FireShield、
        // stockToConsume 置 0；原值存进 __state，由后缀还原。
        private static void SkillExecutePrefix(object __instance, object[] __args, out object __state)
        {
            // Exceptions are caught so a failure here does not stop the skill from executing;
            // __state is reset to null so the postfix restores nothing.
            __state = null;
            try { SkillExecutePrefixCore(__instance, __args, out __state); }
            catch (Exception ex) { __state = null; Log(BepInEx.Logging.LogLevel.Warning, "防火墙举盾发射前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Acts only when the skill is the target def and its slot's state machine is currently in
        /// ShieldFormation; in any other case __state stays null and OnExecute runs with the def's
        /// own values.
        /// </summary>
        private static void SkillExecutePrefixCore(object __instance, object[] __args, out object __state)
        {
            __state = null;

            var skillDef = __instance as SkillDef;
            if (skillDef == null || skillDef.skillNameToken != SkillToken || FireShieldType == null || ActivationStateField == null
                || __args == null || __args.Length == 0)
            {
                return;
            }

            var slot = __args[0] as GenericSkill;
            if (slot == null)
            {
                return;
            }

            // The exact runtime type is compared, so a subclass of ShieldFormation does not match.
            var sm = GetStateMachine(slot);
            if (sm == null || sm.state == null || sm.state.GetType() != ShieldFormationType)
            {
                return;
            }

            var executeState = new ExecuteState();
            executeState.activation = ActivationStateField.GetValue(skillDef);
            // When the stock field cannot be found, 1 is stored as a placeholder; it is never
            // written back because the postfix checks the field too.
            executeState.stockToConsume = StockToConsumeField != null ? (int)StockToConsumeField.GetValue(skillDef) : 1;

            // The swap is made on the SkillDef object itself rather than on the slot, and it stays
            // limited to this one call only because the postfix writes the original values back
            // right after OnExecute.
            ActivationStateField.SetValue(skillDef, MakeSerializableStateType(FireShieldType));
            if (StockToConsumeField != null)
            {
                StockToConsumeField.SetValue(skillDef, 0);
            }

            __state = executeState;
            if (!_fireReported)
            {
                _fireReported = true;
                Log(BepInEx.Logging.LogLevel.Info, "防火墙：举盾中按技能 → 临时切 FireShield 发射（不消耗层数）。");
            }
        }

        /// <summary>
        /// Restores activationState and stockToConsume from the values saved by the prefix; when no
        /// swap was made, __state is null and nothing is written.
        /// </summary>
        private static void SkillExecutePostfix(object __instance, object __state)
        {
            var executeState = __state as ExecuteState;
            if (executeState == null || ActivationStateField == null)
            {
                return;
            }
            try
            {
                var skillDef = __instance as SkillDef;
                if (skillDef == null || skillDef.skillNameToken != SkillToken)
                {
                    return;
                }
                ActivationStateField.SetValue(skillDef, executeState.activation);
                if (StockToConsumeField != null)
                {
                    StockToConsumeField.SetValue(skillDef, executeState.stockToConsume);
                }
            }
            catch (Exception ex)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "防火墙 activationState/stockToConsume 还原异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 举盾中（ShieldFormation 态）层数检查直接返回 true，跳过原方法
        private static bool HasRequiredStockPrefix(object __instance, object[] __args, ref bool __result)
        {
            // On exception it returns true so the original stock check runs unchanged.
            try { return HasRequiredStockPrefixCore(__instance, __args, ref __result); }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙击出层数放行前缀异常（已忽略，按原版处理）：" + ex.GetType().Name + " " + ex.Message); return true; }
        }

        /// <summary>
        /// Returning false skips the original method while __result true reports enough stock and
        /// no delay. This happens only for the target skill while its state machine is in
        /// ShieldFormation, so a press during the stance is not rejected by this check even at zero
        /// stock.
        /// </summary>
        private static bool HasRequiredStockPrefixCore(object __instance, object[] __args, ref bool __result)
        {
            var skillDef = __instance as SkillDef;
            if (skillDef == null || skillDef.skillNameToken != SkillToken || __args == null || __args.Length == 0)
            {
                return true;
            }
            var slot = __args[0] as GenericSkill;
            if (slot == null)
            {
                return true;
            }
            var sm = GetStateMachine(slot);
            if (sm == null || sm.state == null || sm.state.GetType() != ShieldFormationType)
            {
                return true;
            }
            __result = true;
            return false;
        }

        // 初始化架盾记录：充能度归零，记下无人机物件 / controller / 盾牌物件，并把三个计时器置为 float.MaxValue
        private static void FormationEnterPostfix(object __instance)
        {
            try { FormationEnterPostfixCore(__instance); }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙架盾记录异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static void FormationEnterPostfixCore(object __instance)
        {
            // The body comes from the state's characterBody property; states without a body get no
            // record.
            var body = GetStateBody(__instance);
            if (body == null)
            {
                return;
            }
            ShieldInfo info;
            // An existing record is reused but reset below, so each new stance starts from zero
            // charge even if the previous one never fired.
            if (!Infos.TryGetValue(body, out info) || info == null)
            {
                info = new ShieldInfo();
                Infos[body] = info;
            }
            info.charge = 0f;
            info.fullLogged = false;
            info.droneObject = GetDroneObject(__instance);
            // Controller and shield object are indexed by instance ID so OnBlockByShield,
            // SetShieldColorPrefix and FormationSetChargePrefix can reach this body from objects
            // that do not carry it.
            info.controller = ControllerField != null ? ControllerField.GetValue(__instance) : null;
            if (info.controller != null)
            {
                var component = info.controller as Component;
                if (component != null)
                {
                    ControllerBodies[component.GetInstanceID()] = body;
                }
            }
            var shield = ShieldObjectField != null ? ShieldObjectField.GetValue(__instance) as GameObject : null;
            if (shield != null)
            {
                ShieldBodies[shield.GetInstanceID()] = body;
            }
            // 持续时间兜底（FormationFixedPrefix 里每帧再置一次）
            SetSingle(ShieldDurationField, __instance, float.MaxValue);
            SetSingle(ShieldEmptyDurationField, __instance, float.MaxValue);
            SetSingle(ChargeDurationField, __instance, float.MaxValue);
        }

        // 无限持续：每帧把三个计时器置为 float.MaxValue → 架盾不会因时长耗尽自动退出
        private static bool FormationFixedPrefix(object __instance)
        {
            try
            {
                SetSingle(ShieldDurationField, __instance, float.MaxValue);
                SetSingle(ShieldEmptyDurationField, __instance, float.MaxValue);
                SetSingle(ChargeDurationField, __instance, float.MaxValue);
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙无限持续前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
            // Returning true lets the original FixedUpdate run after the timers have been set.
            return true;
        }

        // AuthorityFixedUpdate 整体跳过 → 不再自动退出、不再自动发射
        private static bool FormationAuthorityPrefix()
        {
            return false;
        }

        // SetCharge 的第一个参数换成来自格挡的充能度
        private static bool FormationSetChargePrefix(object __instance, object[] __args)
        {
            try { FormationSetChargePrefixCore(__instance, __args); }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙充能显示前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
            // Always returns true, so SetCharge runs even when the rewrite failed or found no
            // record.
            return true;
        }

        private static void FormationSetChargePrefixCore(object __instance, object[] __args)
        {
            var body = GetStateBody(__instance);
            // Only when the state yields no body is the shield object's instance ID used to find
            // the owner recorded on stance entry.
            if (body == null && ShieldObjectField != null)
            {
                var shield = ShieldObjectField.GetValue(__instance) as GameObject;
                if (shield != null)
                {
                    ShieldBodies.TryGetValue(shield.GetInstanceID(), out body);
                }
            }
            ShieldInfo info;
            if (body != null && Infos.TryGetValue(body, out info) && info != null && __args != null && __args.Length > 0)
            {
                // Without a matching record the caller's original argument is left in place.
                __args[0] = info.charge;
                if (!_clientChargeLogged)
                {
                    _clientChargeLogged = true;
                    Log(BepInEx.Logging.LogLevel.Info, "防火墙颜色：SetCharge 已改用格挡充能（charge=" + info.charge.ToString("0.000") + "）。");
                }
            }
        }

        // GetShieldColor 的第二个参数按四档充能度量化为 0.25 / 0.5 / 0.75 / 1
        private static void GetShieldColorPrefix(object[] __args)
        {
            try
            {
                // Arguments that are missing, fewer than two, or not a float are left alone.
                // Example: 0.6 is at least 0.55 but below 0.825, so it becomes 0.75; 0.2 becomes
                // 0.25.
                if (__args == null || __args.Length < 2 || !(__args[1] is float value))
                {
                    return;
                }
                if (value >= ColorTier3Charge)
                {
                    __args[1] = 1f;
                    if (!_redLogged)
                    {
                        _redLogged = true;
                        Log(BepInEx.Logging.LogLevel.Info, "防火墙颜色：530%（charge ≥ 0.825）→ 红色。");
                    }
                }
                else if (value >= ColorTier2Charge)
                {
                    __args[1] = 0.75f;
                    if (!_orangeLogged)
                    {
                        _orangeLogged = true;
                        Log(BepInEx.Logging.LogLevel.Info, "防火墙颜色：420%（charge ≥ 0.55）→ 第三档。");
                    }
                }
                else if (value >= ColorTier1Charge)
                {
                    __args[1] = 0.5f;
                }
                else
                {
                    __args[1] = 0.25f;
                }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙换色前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        // DroneTechShieldController.SetShieldColor：按 controller 查到的充能度覆盖颜色；
        // 查不到时取同类型 controller 的记录
        private static void SetShieldColorPrefix(object __instance, ref Color color)
        {
            try
            {
                // Overrides the color argument before the original SetShieldColor runs, so any
                // caller, including PushShieldColors, ends up with the tier color for the stored
                // charge.
                if (__instance == null || SetShieldColorMethod == null)
                {
                    return;
                }
                var component = __instance as Component;
                if (component == null)
                {
                    return;
                }
                CharacterBody body = null;
                ShieldInfo info;
                if (ControllerBodies.TryGetValue(component.GetInstanceID(), out body)
                    && body != null && Infos.TryGetValue(body, out info) && info != null)
                {
                    color = PickColor(info.charge);
                    return;
                }
                // Fallback for an unregistered controller: the first record in dictionary
                // enumeration order whose controller has the same runtime type supplies the
                // charge; if none matches, the passed color is kept.
                foreach (var pair in Infos)
                {
                    if (pair.Key == null || pair.Value == null || pair.Value.controller == null)
                    {
                        continue;
                    }
                    if (pair.Value.controller.GetType() == component.GetType())
                    {
                        color = PickColor(pair.Value.charge);
                        return;
                    }
                }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙颜色覆盖前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        // 每帧把按充能度选出的颜色推送给每个存活玩家的架盾 controller
        private static void PushShieldColors()
        {
            // Needs at least color25 and color100; all tier fields are read as static fields, with
            // a null target.
            if (SetShieldColorMethod == null || Color25Field == null || Color100Field == null)
            {
                return;
            }
            // This initial value is only a default and is overwritten for each live record before
            // use.
            Color pushedColor = Color25Field.GetValue(null) is Color c ? c : Color.white;
            foreach (var pair in Infos)
            {
                var info = pair.Value;
                if (info == null || pair.Key == null || info.controller == null)
                {
                    continue;
                }
                // Dead bodies are skipped even when Prune has not removed them yet.
                if (pair.Key.healthComponent == null || !pair.Key.healthComponent.alive)
                {
                    continue;
                }
                pushedColor = PickColor(info.charge);
                try
                {
                    // Invoke failures are ignored so one failing controller does not stop the
                    // loop.
                    SetShieldColorMethod.Invoke(info.controller, new object[] { pushedColor });
                }
                catch (Exception)
                {
                }
                // The last color is shared across all records, so a line is logged whenever the
                // pushed color differs from the previous push of any record.
                if (!_hasPushedColor || pushedColor != _lastPushedColor)
                {
                    _hasPushedColor = true;
                    _lastPushedColor = pushedColor;
                    if (!_colorLogged)
                    {
                        _colorLogged = true;
                    }
                    Log(BepInEx.Logging.LogLevel.Info, "防火墙颜色已推送：charge=" + info.charge.ToString("0.000") + " → " + ColorTierName(info.charge) + "。");
                }
            }
        }

        /// <summary>
        /// Maps charge to one of four static color fields with the same thresholds as
        /// GetShieldColorPrefix; a missing field or a non-Color value yields white. Example: 0.9
        /// picks color100, 0.3 picks color50.
        /// </summary>
        private static Color PickColor(float charge)
        {
            FieldInfo f;
            if (charge >= ColorTier3Charge)
            {
                f = Color100Field;
            }
            else if (charge >= ColorTier2Charge)
            {
                f = Color75Field;
            }
            else if (charge >= ColorTier1Charge)
            {
                f = Color50Field;
            }
            else
            {
                f = Color25Field;
            }
            object c = f != null ? f.GetValue(null) : null;
            return (c is Color) ? (Color)c : Color.white;
        }

        /// <summary>
        /// Labels used only in the push log line, aligned with the PickColor tiers.
        /// </summary>
        private static string ColorTierName(float charge)
        {
            if (charge >= ColorTier3Charge)
            {
                return "第四档(红)";
            }
            if (charge >= ColorTier2Charge)
            {
                return "第三档";
            }
            if (charge >= ColorTier1Charge)
            {
                return "第二档";
            }
            return "初始色";
        }

        // ---------------------------------------------------------------- 函数实现

        // GenerateFireShieldState 生成的 FireShield：把当前充能度和无人机物件带过去
        private static void GenerateFireShieldPostfix(object __instance, object __result)
        {
            // Copies the stored charge and drone object into the FireShield returned by
            // GenerateFireShieldState; fields that were not found are skipped by SetSingle.
            try
            {
                var body = GetStateBody(__instance);
                if (body == null)
                {
                    return;
                }
                ShieldInfo info;
                if (!Infos.TryGetValue(body, out info) || info == null || __result == null)
                {
                    return;
                }
                SetSingle(FireChargeField, __result, info.charge);
                SetSingle(DroneBodyObjectField, __result, info.droneObject);
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙 FireShield 生成后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        // FireShield.OnEnter 入口再写一次充能度 / 无人机物件
        private static void FireEnterPrefix(object __instance)
        {
            try
            {
                // Writes the same values again at FireShield entry, so a FireShield created by
                // another path still receives them.
                var body = GetStateBody(__instance);
                if (body == null)
                {
                    return;
                }
                ShieldInfo info;
                if (!Infos.TryGetValue(body, out info) || info == null)
                {
                    return;
                }
                SetSingle(FireChargeField, __instance, info.charge);
                SetSingle(DroneBodyObjectField, __instance, info.droneObject);
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "防火墙发射充能前缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// After FireShield.OnEnter the body's record is dropped, so later blocks are ignored and
        /// no color is pushed for that body until ShieldFormation is entered again; exceptions are
        /// swallowed silently.
        /// </summary>
        private static void FireEnterPostfix(object __instance)
        {
            try
            {
                var body = GetStateBody(__instance);
                if (body != null)
                {
                    Infos.Remove(body);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes records of destroyed or dead bodies, then shield mappings whose body is
        /// destroyed or was just removed, then controller mappings whose body is destroyed.
        /// Removals are collected first because a Dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private static void Prune()
        {
            List<CharacterBody> deadOrGone = null;
            foreach (var pair in Infos)
            {
                var body = pair.Key;
                // body == null uses Unity's overloaded equality, so destroyed bodies count as null
                // here.
                if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                {
                    if (deadOrGone == null)
                    {
                        deadOrGone = new List<CharacterBody>();
                    }
                    deadOrGone.Add(body);
                }
            }
            if (deadOrGone != null)
            {
                for (int i = 0; i < deadOrGone.Count; i++)
                {
                    Infos.Remove(deadOrGone[i]);
                }
            }
            List<int> deadShields = null;
            foreach (var pair in ShieldBodies)
            {
                if (pair.Value == null || (deadOrGone != null && deadOrGone.Contains(pair.Value)))
                {
                    if (deadShields == null)
                    {
                        deadShields = new List<int>();
                    }
                    deadShields.Add(pair.Key);
                }
            }
            if (deadShields != null)
            {
                for (int i = 0; i < deadShields.Count; i++)
                {
                    ShieldBodies.Remove(deadShields[i]);
                }
            }
            List<int> deadControllers = null;
            foreach (var pair in ControllerBodies)
            {
                // Only mappings whose body is destroyed are removed; mappings of dead but existing
                // bodies stay.
                if (pair.Value == null)
                {
                    if (deadControllers == null)
                    {
                        deadControllers = new List<int>();
                    }
                    deadControllers.Add(pair.Key);
                }
            }
            if (deadControllers != null)
            {
                for (int i = 0; i < deadControllers.Count; i++)
                {
                    ControllerBodies.Remove(deadControllers[i]);
                }
            }
        }

        // ---------------------------------------------------------------- 工具方法

        // 通过反射读取 GenericSkill.stateMachine
        private static EntityStateMachine GetStateMachine(GenericSkill slot)
        {
            // Returns null when the property was not found or its value is not an
            // EntityStateMachine.
            if (StateMachineProperty == null || slot == null)
            {
                return null;
            }
            return StateMachineProperty.GetValue(slot, null) as EntityStateMachine;
        }

        /// <summary>
        /// Reads EntityState.characterBody by reflection; returns null for a null state, a missing
        /// property or a non-CharacterBody value.
        /// </summary>
        private static CharacterBody GetStateBody(object state)
        {
            if (state == null || StateBodyProperty == null)
            {
                return null;
            }
            return StateBodyProperty.GetValue(state, null) as CharacterBody;
        }

        // 从 ShieldFormation.shieldDrone 的 characterBody 拿到无人机物件
        private static GameObject GetDroneObject(object formation)
        {
            if (formation == null || ShieldDroneField == null)
            {
                return null;
            }
            object drone = ShieldDroneField.GetValue(formation);
            if (drone == null)
            {
                return null;
            }
            // The characterBody field is looked up on the drone's runtime type on every call; a
            // drone type without that field yields null.
            FieldInfo characterBodyField = AccessTools.Field(drone.GetType(), "characterBody");
            var characterBody = characterBodyField != null ? characterBodyField.GetValue(drone) as CharacterBody : null;
            return characterBody != null ? characterBody.gameObject : null;
        }

        // Activator.CreateInstance(SerializableEntityStateType, stateType)
        private static object MakeSerializableStateType(System.Type stateType)
        {
            // Builds a SerializableEntityStateType through its constructor taking a Type; returns
            // null when either type is missing.
            if (SerializableStateType == null || stateType == null)
            {
                return null;
            }
            return Activator.CreateInstance(SerializableStateType, stateType);
        }

        /// <summary>
        /// Writes only when the field exists, so optional fields can be absent without error.
        /// </summary>
        private static void SetSingle(FieldInfo field, object target, float value)
        {
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        private static void SetSingle(FieldInfo field, object target, GameObject value)
        {
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        /// <summary>
        /// Drops messages until Init has supplied a logger.
        /// </summary>
        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
