/*
 * Makes the captain's supply beacon also refill the user's skill charges, and can loosen when the
 * beacon may be used. Patch always calls PatchInteractability first. That hooks a postfix on
 * GetInteractability which upgrades ConditionsNotMet to Available, by default only while the
 * beacon's energy covers its activation cost. If restocking is enabled, Patch also hooks a postfix
 * on OnInteractionBegin. That postfix turns the interactor argument into a CharacterBody and adds
 * one stock to each skill slot or fills it. The two hooks are independent: either can be off while
 * the other is installed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.CaptainSupplyDrop;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 船长 R「信标：补给」(EntityStates.CaptainSupplyDrop.EquipmentRestockMainState)：
    // 被交互时，除了原版给装备充能，顺便把交互者的技能冷却也补上。
    //
    // —— 实现 ——
    // 在 EquipmentRestockMainState.OnInteractionBegin 上挂 postfix，从交互者身上找到 CharacterBody，
    // 然后按配置给每个技能补一层或直接补满。
    //
    // —— 顺便把信标变成「随时都能按」（AlwaysInteractable，默认开）——
    // 原版交互条件写在 EquipmentRestockMainState.GetInteractability 里；
    // 在它后面挂 postfix：只收「原版判成 ConditionsNotMet」这一种情况，改成 Available；
    // 默认仍要求信标自身能量够（IgnoreEnergyRequirement = true 时连能量也不卡）。
    internal static class CaptainSupplyRestockSkills
    {
        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _addOneStockOnly;
        private static ConfigEntry<bool> _includeSpecial;
        private static ConfigEntry<bool> _alwaysInteractable;
        private static ConfigEntry<bool> _ignoreEnergy;

        /// <summary>
        /// These throttle the two success logs. _energyProperty is looked up lazily from the first
        /// energy component seen and then reused.
        /// </summary>
        private static bool _appliedLogged;
        private static int _appliedCount;
        private static bool _interactLogged;
        private static PropertyInfo _energyProperty;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Special.信标补给", "RestockSkillsEnabled", true,
                "是否让 R「信标：补给」在给装备充能的同时，也把所有技能的冷却补满。");
            _addOneStockOnly = config.Bind("Special.信标补给", "AddOneStockOnly", true,
                "补技能冷却的方式：true = 每个技能只补一层（默认，已满的技能不动）；false = 直接把每个技能的层数和冷却恢复到满。");
            _includeSpecial = config.Bind("Special.信标补给", "IncludeSpecial", true,
                "是否连 R（补给信标本身）一起补。它本来就没有冷却、永远是满的，勾不勾都一样。");
            _alwaysInteractable = config.Bind("Special.信标补给", "AlwaysInteractable", true,
                "是否让补给信标随时都能交互。false = 原版条件（必须持有主动装备、且装备有待补的充能）。");
            _ignoreEnergy = config.Bind("Special.信标补给", "IgnoreEnergyRequirement", false,
                "连信标自身能量不足时也强行允许交互（true = 完全无条件，能量空了也能按）。默认 false：至少信标自己还有能量才让按。");
        }

        internal static string Summary()
        {
            string inter = AlwaysInteractable() ? " [信标:随时可交互]" : " [信标:原版交互条件]";
            if (!IsEnabled) return inter + " [信标补给:只充装备]";
            return inter + " [信标补给:装备 + 全部技能冷却" + (AddOneStockOnly() ? "（每层+1）" : "（补满）") + "]";
        }

        private static bool IsEnabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// AddOneStockOnly and IgnoreEnergy default to false when unbound; the other three default
        /// to true, matching their bound defaults.
        /// </summary>
        private static bool AddOneStockOnly() => _addOneStockOnly != null && _addOneStockOnly.Value;
        private static bool IncludeSpecial() => _includeSpecial == null || _includeSpecial.Value;
        private static bool AlwaysInteractable() => _alwaysInteractable == null || _alwaysInteractable.Value;
        private static bool IgnoreEnergy() => _ignoreEnergy != null && _ignoreEnergy.Value;

        internal static void Patch(Harmony harmony)
        {
            // This runs before the enable check, so the interactability change applies even when
            // skill restocking is off.
            PatchInteractability(harmony);
            if (!IsEnabled)
            {
                Log(LogLevel.Message, "信标补给：按配置只给装备充能，不补技能冷却。");
                return;
            }
            // 挂在信标被交互的那一刻 —— EquipmentRestockMainState.OnInteractionBegin。
            MethodInfo onInteractionBegin = AccessTools.Method(typeof(EntityStates.CaptainSupplyDrop.EquipmentRestockMainState), "OnInteractionBegin");
            if (onInteractionBegin == null)
            {
                Log(LogLevel.Error, "信标补给补丁失败：取不到 EntityStates.CaptainSupplyDrop.EquipmentRestockMainState.OnInteractionBegin。");
                return;
            }
            // As a postfix, this runs only after the original OnInteractionBegin has completed.
            harmony.Patch(onInteractionBegin,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainSupplyRestockSkills), nameof(OnInteractionBeginPostfix))));
            Log(LogLevel.Message,
                "补丁已挂载：EntityStates.CaptainSupplyDrop.EquipmentRestockMainState.OnInteractionBegin <- CaptainSupplyRestockSkills.OnInteractionBeginPostfix（信标补给顺手补满技能冷却）");
        }

        private static void PatchInteractability(Harmony harmony)
        {
            if (!AlwaysInteractable())
            {
                Log(LogLevel.Message, "信标补给：按配置保持原版交互条件（要持有待充能的主动装备）。");
                return;
            }
            MethodInfo guard = AccessTools.Method(typeof(EntityStates.CaptainSupplyDrop.EquipmentRestockMainState), "GetInteractability");
            if (guard == null)
            {
                Log(LogLevel.Error, "信标补给交互补丁失败：取不到 EquipmentRestockMainState.GetInteractability。");
                return;
            }
            harmony.Patch(guard,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainSupplyRestockSkills), nameof(GetInteractabilityPostfix))));
            Log(LogLevel.Message,
                "补丁已挂载：EntityStates.CaptainSupplyDrop.EquipmentRestockMainState.GetInteractability <- CaptainSupplyRestockSkills.GetInteractabilityPostfix（补给信标不再要求「有主动装备且它在冷却」" + (IgnoreEnergy() ? "，连能量也不卡" : "，但信标自身仍要有能量") + "）");
        }

        // postfix：把「原版判成 ConditionsNotMet」的交互改成 Available；
        // Disabled 等其他结果不动。默认还要求信标自身能量够。
        public static void GetInteractabilityPostfix(
            EntityStates.CaptainSupplyDrop.EquipmentRestockMainState __instance,
            ref Interactability __result)
        {
            try
            {
                if (!AlwaysInteractable() || __instance == null) return;
                // Only the ConditionsNotMet result is changed: Available stays as it is, and
                // Disabled or any other result is never overridden.
                if (__result != Interactability.ConditionsNotMet) return;
                // With IgnoreEnergy off, a beacon whose energy is below its cost keeps the
                // ConditionsNotMet result.
                if (!IgnoreEnergy() && !HasEnoughEnergy(__instance)) return;
                __result = Interactability.Available;
                if (!_interactLogged)
                {
                    _interactLogged = true;
                    Log(LogLevel.Message, "补给信标交互条件已放宽：即使没有主动装备（或装备没在冷却）也能交互补技能。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "补给信标：放宽交互条件时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 信标自身能量是否够一次激活；取不到能量或激活花费时按「够」处理。
        private static bool HasEnoughEnergy(EntityStates.CaptainSupplyDrop.EquipmentRestockMainState instance)
        {
            // Every lookup that fails resolves to "enough", so a missing field or an unexpected
            // type never blocks interaction.
            if (_energyComponentField == null) return true;
            object comp = _energyComponentField.GetValue(instance);
            if (comp == null) return true;
            if (_energyProperty == null)
            {
                // Resolved from the first component's runtime type and cached for all later
                // beacons.
                _energyProperty = AccessTools.Property(comp.GetType(), "energy");
            }
            if (_energyProperty == null) return true;
            object energyValue = _energyProperty.GetValue(comp, null);
            if (!(energyValue is float)) return true;

            // When the cost cannot be read it stays 0, so any non-negative energy passes.
            float activationCost = 0f;
            if (_activationCostField != null)
            {
                object cost = _activationCostField.GetValue(instance);
                if (cost is float) activationCost = (float)cost;
            }
            // Example: energy 40 against a cost of 33 returns true; energy 20 returns false.
            return (float)energyValue >= activationCost;
        }

        // postfix：信标被交互后，给交互者补技能冷却。__args[0] 是交互者。
        public static void OnInteractionBeginPostfix(object[] __args)
        {
            try
            {
                if (!IsEnabled) return;
                // Harmony fills __args with the original call's arguments, and the first one is
                // taken as the interactor.
                if (__args == null || __args.Length == 0) return;

                CharacterBody body = FindBody(__args[0]);
                if (body == null || body.skillLocator == null) return;

                int restocked = RestockAllSkills(body.skillLocator);
                // Nothing is counted or logged when every slot was already full or missing.
                if (restocked <= 0) return;

                _appliedCount++;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Message,
                        "R「信标：补给」已给 " + body.GetDisplayName() + " 补了 " + restocked + " 个技能的冷却（" +
                        (AddOneStockOnly() ? "每层 +1" : "补到满") + "）。");
                }
                else if (_appliedCount % 10 == 0)
                {
                    Log(LogLevel.Message, "R「信标：补给」补技能冷却已触发 " + _appliedCount + " 次。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "信标补给：补技能冷却时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 从交互者（Component / GameObject）取出它的 CharacterBody。
        private static CharacterBody FindBody(object raw)
        {
            // Accepts either a component on the interactor or its GameObject. A GameObject is
            // routed through its transform so GetComponent can be called the same way.
            Component comp = raw as Component;
            if (comp == null)
            {
                GameObject go = raw as GameObject;
                if (go != null) comp = go.transform;
            }
            if (comp == null) return null;
            return comp.GetComponent<CharacterBody>();
        }

        // 把持有人的每个技能都补一下冷却：本次是补一层，还是直接补满。
        private static int RestockAllSkills(SkillLocator locator)
        {
            // Returns how many slots actually changed, e.g. primary full, secondary 0/1 and
            // utility 1/2 give 2 in one-stock mode.
            int count = 0;
            count += RestockSkill(locator.primary);
            count += RestockSkill(locator.secondary);
            count += RestockSkill(locator.utility);
            // The special slot is included unless the config turns it off.
            if (IncludeSpecial()) count += RestockSkill(locator.special);
            return count;
        }

        private static int RestockSkill(GenericSkill skill)
        {
            if (skill == null) return 0;
            // In one-stock mode, a skill at 1 of 2 charges goes to 2; at 2 of 2 it returns 0.
            if (AddOneStockOnly())
            {
                // 已满就不动。
                if (skill.stock >= skill.maxStock) return 0;
                skill.AddOneStock();
                return 1;
            }
            else
            {
                int desired = skill.maxStock;
                // Slots with no stock capacity are skipped.
                if (desired <= 0) return 0;
                // 只补真正还没满的技能（已满的不动）。
                if (skill.stock >= desired) return 0;
                // Full mode sets stock straight to the maximum and restarts the recharge timer at
                // 0, discarding any partial progress.
                skill.stock = desired;
                skill.rechargeStopwatch = 0f;
                return 1;
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Both fields are resolved once at class load. When either is null, HasEnoughEnergy treats
        /// the energy as sufficient or the cost as 0.
        /// </summary>
        private static readonly FieldInfo _energyComponentField =
            AccessTools.Field(typeof(EntityStates.CaptainSupplyDrop.BaseCaptainSupplyDropState), "energyComponent");
        private static readonly FieldInfo _activationCostField =
            AccessTools.Field(typeof(EntityStates.CaptainSupplyDrop.EquipmentRestockMainState), "activationCost");
    }
}
