/*
 * Lets the False Son keep using primary and secondary while the laser special is active, through
 * two hooks that can be turned on separately. A PickTargetStateMachine postfix sends the body's
 * special skill to its own state machine. That machine is found by custom name or created on the
 * body with Idle as its initial and main state. A LaserFatherCharged FixedUpdate prefix, on the
 * authority side only, marks a fresh primary press as already held before the state reads it. Init
 * should run before Patch. Both switches are read at patch time to choose which hooks to install,
 * and again inside each hook.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.FalseSon;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    // R「父之激光」（Laser Father）期间能不能用 M1 / M2 攻击。
    //
    // 改法 1（LaserFatherSeparateMachine）：
    //   挂在 GenericSkill.PickTargetStateMachine 上，把 FalseSon 的 R 技能指向一台独立状态机
    //   （SST_LaserMachine），激光不再占用 M1 / M2 用的那台。
    //
    // 改法 2（LaserFatherKeepLaser）：
    //   挂在 LaserFatherCharged.FixedUpdate 上，在原版读 inputBank.skill1.justPressed 之前，
    //   把 wasDown 置成 true：justPressed = !wasDown && down 变假，原版按键分支不再触发。
    //   只在玩家本体（isAuthority）吃键。
    //
    // 两个开关独立可调。
    public static class LaserFatherAttack
    {
        private const string Section = "FalseSon";
        /// <summary>
        /// Used both to find the machine and to name a new one, so repeated picks on the same
        /// object reuse a single machine.
        /// </summary>
        private const string LaserMachineName = "SST_LaserMachine";
        /// <summary>
        /// The body is identified by its base name token, not by its type.
        /// </summary>
        private const string FalseSonBodyToken = "FALSESON_BODY_NAME";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _separateMachine;
        private static ConfigEntry<bool> _keepLaser;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherAttackEnabled", true, "R「父之激光」期间是否能正常用 M1 / M2 攻击。");
            _separateMachine = cfg.Bind(Section, "LaserFatherSeparateMachine", true, "给 R 单独开一台状态机，让激光不占用 M1 / M2 用的那台（false = 保持原版共用）。");
            _keepLaser = cfg.Bind(Section, "LaserFatherKeepLaser", true, "保住激光：把这次 M1 按键吃掉，让原版「按 M1 就结束激光」的处理不再生效。");
        }

        /// <summary>
        /// With the separate machine off, the tag reads keep-laser only, whatever the keep-laser
        /// switch says.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [激光期间可攻击:关]";
            if (!SeparateMachine()) return " [激光期间可攻击:仅保激光]";
            return " [激光期间可攻击:R 独立状态机]";
        }

        /// <summary>
        /// A null entry means Init has not run, and that case counts as on for all three switches.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;
        private static bool SeparateMachine() => _separateMachine == null || _separateMachine.Value;
        private static bool KeepLaser() => _keepLaser == null || _keepLaser.Value;

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled) { Log(LogLevel.Info, "激光期间可攻击：按配置关闭。"); return; }

            // A missing PickTargetStateMachine only logs an error; the keep-laser hook is still
            // tried afterwards.
            if (SeparateMachine())
            {
                MethodInfo target = AccessTools.Method(typeof(GenericSkill), "PickTargetStateMachine");
                if (target == null)
                    Log(LogLevel.Error, "激光期间可攻击补丁失败：取不到 GenericSkill.PickTargetStateMachine。");
                else
                {
                    harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherAttack), nameof(PickTargetStateMachinePostfix))));
                    Log(LogLevel.Info, "补丁已挂载：GenericSkill.PickTargetStateMachine <- PickTargetStateMachinePostfix"
                        + "（FalseSon 的 R 改指向独立状态机「" + LaserMachineName + "」）");
                }
            }
            if (KeepLaser())
            {
                MethodInfo target = AccessTools.Method(typeof(LaserFatherCharged), "FixedUpdate");
                if (target == null)
                { Log(LogLevel.Error, "激光期间可攻击补丁失败：取不到 LaserFatherCharged.FixedUpdate。"); return; }
                harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherAttack), nameof(ChargedFixedUpdatePrefix))));
                // The prefix stays installed without wasDown, but Claim then does nothing, so this
                // case only logs a warning.
                if (WasDownField == null)
                    Log(LogLevel.Warning, "激光期间可攻击：取不到 ButtonState.wasDown，原版「按 M1 就结束激光」压不掉（激光仍会被 M1 掐掉）。");
                Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherCharged.FixedUpdate <- ChargedFixedUpdatePrefix（吃掉 M1 按键，保住激光）");
            }
        }

        // FalseSon 的 R（skillLocator.special）→ 改去独立状态机。
        private static void PickTargetStateMachinePostfix(GenericSkill __instance)
        {
            try
            {
                if (!IsEnabled || !SeparateMachine() || __instance == null) return;
                var body = __instance.characterBody;
                if (body == null || body.baseNameToken != FalseSonBodyToken) return;
                var sl = body.skillLocator;
                // The reference check limits the change to the special slot, so primary and
                // secondary keep their own machine.
                if (sl == null || !ReferenceEquals(sl.special, __instance)) return;

                var laser = EnsureLaserMachine(__instance.gameObject);
                if (laser == null) return;
                // Returns early when the skill already targets the laser machine, so repeated
                // picks do not call the setter again.
                if (SkillMachineGetter != null && SkillMachineGetter.Invoke(__instance, null) is EntityStateMachine current
                    && ReferenceEquals(current, laser)) return;
                if (StateMachineSetter == null)
                { Log(LogLevel.Warning, "激光期间可攻击：取不到 GenericSkill.stateMachine 的 setter。"); return; }
                // The setter is invoked through reflection, since it is looked up by name.
                StateMachineSetter.Invoke(__instance, new object[] { laser });
            }
            catch (Exception e)
            { Log(LogLevel.Warning, "激光期间可攻击（换机器）异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
        }

        // 按 customName 查找或给本体挂一台独立状态机：初始 / 主状态 = Idle。
        private static EntityStateMachine EnsureLaserMachine(GameObject target)
        {
            // The name lookup comes first, so a component is added only when no machine with that
            // name is found.
            if (target == null) return null;
            var found = EntityStateMachine.FindByCustomName(target, LaserMachineName);
            if (found != null) return found;

            var laser = target.AddComponent<EntityStateMachine>();
            if (laser == null) { Log(LogLevel.Warning, "激光期间可攻击：加不上独立状态机。"); return null; }
            try
            {
                // Each field is set through reflection, and Set skips any field that was not
                // found.
                Set(CustomNameField, laser, LaserMachineName);
                var idleType = new SerializableEntityStateType(typeof(Idle));
                Set(InitialStateField, laser, idleType);
                Set(MainStateField, laser, idleType);
                if (InstantiateStateMethod != null)
                {
                    // Puts the new machine into an Idle state right away, provided
                    // InstantiateState was found and returned a state.
                    var first = InstantiateStateMethod.Invoke(null, new object[] { typeof(Idle) }) as EntityState;
                    if (first != null) laser.SetState(first);
                }
            }
            catch (Exception e)
            { Log(LogLevel.Warning, "激光期间可攻击（初始化独立状态机）异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
            // Logged and returned even if setup threw, so the caller may get a partly set-up
            // machine.
            Log(LogLevel.Info, "激光期间可攻击：已为激光新建独立状态机「" + LaserMachineName + "」（主状态=Idle），body=" + target.name + "。");
            return laser;
        }

        // 仅玩家本体（isAuthority）吃键。
        private static void ChargedFixedUpdatePrefix(object __instance)
        {
            try
            {
                // Non-authority instances return early, so only the authority side changes the
                // input.
                if (!IsEnabled || !KeepLaser() || __instance == null || !IsAuthority(__instance)) return;
                var input = InputBankGetter != null ? InputBankGetter.Invoke(__instance, null) as InputBankTest : null;
                // Only a fresh press is claimed; a held button already has justPressed false.
                if (input == null || !input.skill1.justPressed) return;
                Claim(input);
            }
            catch (Exception e)
            { Log(LogLevel.Warning, "激光期间可攻击（保激光）异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
        }

        // ButtonState 是结构体：必须取出 → 改字段 → 写回输入包。
        // 用 wasDown=true：justPressed = !wasDown && down 为假 → 原版不在这一帧结束激光。
        private static void Claim(InputBankTest input)
        {
            if (WasDownField == null) return;
            // Boxing the struct lets FieldInfo.SetValue change the boxed copy; the unbox below
            // carries that change back.
            object button = input.skill1;
            WasDownField.SetValue(button, true);
            input.skill1 = (InputBankTest.ButtonState)button;
        }

        private static void Set(FieldInfo field, object target, object value)
        { if (field != null) field.SetValue(target, value); }

        private static bool IsAuthority(object instance)
        {
            // Without the getter every instance counts as authority; a non-bool result counts as
            // authority too.
            if (IsAuthorityGetter == null) return true;
            object v = IsAuthorityGetter.Invoke(instance, null);
            return !(v is bool) || (bool)v;
        }

        private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }

        private static readonly MethodInfo StateMachineSetter = AccessTools.PropertySetter(typeof(GenericSkill), "stateMachine");
        private static readonly MethodInfo SkillMachineGetter = AccessTools.PropertyGetter(typeof(GenericSkill), "stateMachine");
        private static readonly FieldInfo CustomNameField = AccessTools.Field(typeof(EntityStateMachine), "customName");
        private static readonly FieldInfo InitialStateField = AccessTools.Field(typeof(EntityStateMachine), "initialStateType");
        private static readonly FieldInfo MainStateField = AccessTools.Field(typeof(EntityStateMachine), "mainStateType");
        /// <summary>
        /// Picks the InstantiateState overload that takes a Type, matching the typeof(Idle)
        /// argument passed in EnsureLaserMachine.
        /// </summary>
        private static readonly MethodInfo InstantiateStateMethod = AccessTools.Method(typeof(EntityStateCatalog), "InstantiateState", new[] { typeof(Type) });
        private static readonly MethodInfo InputBankGetter = AccessTools.PropertyGetter(typeof(EntityState), "inputBank");
        private static readonly MethodInfo IsAuthorityGetter = AccessTools.PropertyGetter(typeof(EntityState), "isAuthority");
        /// <summary>
        /// Reads the wasDown field of the nested ButtonState struct through reflection; Claim
        /// checks it for null before use.
        /// </summary>
        private static readonly FieldInfo WasDownField = AccessTools.Field(typeof(InputBankTest).GetNestedType("ButtonState"), "wasDown");
    }
}
