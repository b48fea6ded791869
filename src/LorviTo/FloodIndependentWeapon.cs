/*
 * Moves the uncorrupted ChargeMegaBlaster skill onto its own state machine so it no longer
 * competes with the primary for the shared weapon machine. A Harmony postfix on
 * GenericSkill.PickTargetStateMachine runs after the game picks a machine for a skill. When the
 * skill's activation state is ChargeMegaBlaster, the postfix replaces that choice with a machine
 * named Flood on the same GameObject, creating it the first time. Init must run before Patch,
 * because IsEnabled is false until the entry is bound.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// 未腐化「腐化流」（ChargeMegaBlaster）改用独立状态机蓄力与发射，不再和 M1 抢同一台 Weapon 状态机。
    /// <para>
    /// 实现：挂 `GenericSkill.PickTargetStateMachine` 的 Postfix，技能的 activationState 是 ChargeMegaBlaster 时，
    /// 把技能的状态机换成角色身上名为「Flood」的状态机（没有就新建一台，主状态 Idle）。
    /// </para>
    /// </summary>
    public static class FloodIndependentWeapon
    {
        private const string Section = "VoidFiend";

        private const string StateTypeName =
            "EntityStates.VoidSurvivor.Weapon.ChargeMegaBlaster";

        // 独立状态机的名字。
        private const string MachineName = "Flood";

        /// <summary>
        /// Resolved by full name once, when the class is first used; null makes Patch log an error
        /// and skip.
        /// </summary>
        private static readonly Type StateType = AccessTools.TypeByName(StateTypeName);

        private static ConfigEntry<bool> _enabled;

        private static ManualLogSource _log;

        /// <summary>
        /// Counts diagnostic lines so that at most DiagnosticCount, here 5, are written for the
        /// life of the process.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 5;

        /// <summary>
        /// A null entry reads as disabled, unlike the modules that default to on.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                Section,
                "FloodIndependentWeaponEnabled",
                true,
                "未腐化「腐化流」是否用独立状态机蓄力与发射。\n" +
                "true = 蓄力、发射期间 M1 照常开火，互不打断；false = 保持原版（与 M1 共用 Weapon 状态机）。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化流独立武器：按配置保持原版，不挂补丁。");
                return;
            }
            if (StateType == null)
            {
                Log(LogLevel.Error, "腐化流独立武器：取不到 ChargeMegaBlaster，补丁未挂载。");
                return;
            }

            MethodInfo pick = AccessTools.Method(typeof(GenericSkill), "PickTargetStateMachine");
            if (pick == null)
            {
                Log(LogLevel.Error, "腐化流独立武器：取不到 GenericSkill.PickTargetStateMachine，补丁未挂载。");
                return;
            }

            harmony.Patch(
                pick,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FloodIndependentWeapon), "PickTargetStateMachinePostfix")));

            Log(LogLevel.Info,
                "补丁已挂载：GenericSkill.PickTargetStateMachine <- FloodIndependentWeapon（未腐化腐化流改用独立状态机「" + MachineName + "」）");
        }

        /// <summary>单行汇总。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "腐化流独立武器：保持原版。";
            }
            return "腐化流独立武器：未腐化腐化流在独立状态机「" + MachineName + "」上蓄力与发射，不打断 M1。";
        }

        private static void PickTargetStateMachinePostfix(GenericSkill __instance)
        {
            if (!IsEnabled || __instance == null || __instance.skillDef == null)
            {
                return;
            }
            // Only the skill whose state is ChargeMegaBlaster moves; the corrupted M2 keeps the
            // machine its own def names.
            if (__instance.skillDef.activationState.stateType != StateType)
            {
                return;
            }

            EntityStateMachine machine = EnsureMachine(__instance.gameObject);
            // Returning when the skill already points at this machine keeps repeated picks from
            // reassigning it or logging again.
            if (machine == null || __instance.stateMachine == machine)
            {
                return;
            }
            // Only this skill's reference changes; the weapon machine itself is untouched, so the
            // primary keeps using it.
            __instance.stateMachine = machine;

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info,
                    "腐化流独立武器诊断 #" + _diagCount + "：" + __instance.gameObject.name + " 的腐化流改用状态机「" + MachineName + "」。");
            }
        }

        /// 只建一次：已有同名状态机就直接用，否则新建一台主状态为 Idle 的状态机。
        private static EntityStateMachine EnsureMachine(GameObject target)
        {
            if (target == null)
            {
                return null;
            }
            // Looking up by custom name first gives each body at most one Flood machine, however
            // often the skill picks again.
            EntityStateMachine existing = EntityStateMachine.FindByCustomName(target, MachineName);
            if (existing != null)
            {
                return existing;
            }

            EntityStateMachine machine = target.AddComponent<EntityStateMachine>();
            machine.customName = MachineName;
            // Initial and main state are both Idle, so the machine idles between casts and has
            // Idle to return to when a state finishes.
            machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            // Puts Idle in place immediately instead of waiting for the new component's own
            // initialization.
            machine.SetState(new Idle());
            return machine;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
