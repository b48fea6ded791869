/*
 * Changes how the FalseSon survivor in RoR2 grows and how its R laser behaves, using BepInEx
 * config and Harmony patches applied through reflection. GrowthByLevel swaps the health-based
 * UpdateGrowth for a level-based prefix, flags growth for recalculation in an Update prefix, and
 * rederives the R stock bonus in an UpdateSpecialSkill postfix. LaserFatherAttack gives the
 * special skill its own EntityStateMachine on the same GameObject, and swallows M1 presses while
 * LaserFatherCharged runs. Each class is used by calling Init to bind config and then Patch;
 * config entries read before Init count as enabled or default. Every patch body catches its own
 * exceptions and logs a warning, so the game's method keeps running.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HG;
using HarmonyLib;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace NorneTec
{
    /// 成长机制：把原版按「额外血量」计算的成长改为按等级计算。
    ///   growthLevel = (等级 - 1) / GrowthLevelsPerStep，等级下降时也跟着降。
    /// Update 前缀每帧允许重算成长，并可把 isLaserBurstAvailable 强制为 true，让 R 一律吃成长层数。
    /// UpdateSpecialSkill 后缀按当前 growthLevel 重算 R 的额外层数并 RecalculateStats。
    /// 主机用 SetGrowthLevel，非主机用 CallCmdSetGrowthLevel 同步成长。
    public static class GrowthByLevel
    {
        /// <summary>
        /// Shared with LaserFatherAttack, so both classes bind into one config section and their
        /// keys must stay distinct.
        /// </summary>
        private const string Section = "FalseSon";

        /// GrowthLevelsPerStep 的默认值。
        private const int DefaultLevelsPerGrowth = 2;

        /// <summary>
        /// Null until Init runs; IsEnabled treats null as enabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        /// 每几级算一档成长（= (等级-1)/这个数）。
        private static ConfigEntry<int> _levelsPerGrowth;

        /// 「R 一律吃成长层数」= 把 isLaserBurstAvailable 强制为 true。
        private static ConfigEntry<bool> _forceSpecialStock;

        /// R 的层数除数：多少点成长换 1 层。0 = 用原版 laserBurstStockStatValue。
        private static ConfigEntry<int> _specialStockDivisor;

        /// <summary>
        /// Null until Init; Log silently drops messages before then.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>
        /// Resolved once by name when the class is first touched; if it is null, every lookup below
        /// is null too and Patch stops with an error.
        /// </summary>
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        /// <summary>
        /// Gives the patches the CharacterBody whose level drives growth and whose
        /// extraSpecialFromSkill receives the R stocks.
        /// </summary>
        private static readonly FieldInfo CharacterBodyField = ControllerType != null
            ? AccessTools.Field(ControllerType, "characterBody")
            : null;
        /// <summary>
        /// Needed for the Update prefix; if missing, Patch returns before the UpdateSpecialSkill
        /// postfix is installed as well.
        /// </summary>
        private static readonly FieldInfo ForceUpdateGrowthField = ControllerType != null
            ? AccessTools.Field(ControllerType, "forceUpdateGrowth")
            : null;
        /// <summary>
        /// UpdateGrowthPrefix needs both this getter and the setter below, or it leaves growth
        /// unchanged.
        /// </summary>
        private static readonly MethodInfo GrowthLevelGetter = ControllerType != null
            ? AccessTools.PropertyGetter(ControllerType, "growthLevel")
            : null;
        private static readonly MethodInfo GrowthLevelSetter = ControllerType != null
            ? AccessTools.PropertySetter(ControllerType, "growthLevel")
            : null;
        /// <summary>
        /// Host path; CallCmdSetGrowthLevel below is the path used when NetworkServer is not
        /// active.
        /// </summary>
        private static readonly MethodInfo SetGrowthLevelMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "SetGrowthLevel", new[] { typeof(int) })
            : null;
        private static readonly MethodInfo CallCmdSetGrowthLevelMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "CallCmdSetGrowthLevel", new[] { typeof(int) })
            : null;
        /// <summary>
        /// Read by the R postfix and written true by the Update prefix when forcing is on.
        /// </summary>
        private static readonly FieldInfo IsLaserBurstAvailableField = ControllerType != null
            ? AccessTools.Field(ControllerType, "isLaserBurstAvailable")
            : null;
        /// <summary>
        /// Fallback R divisor when GrowthSpecialStockDivisor is 0 or less.
        /// </summary>
        private static readonly FieldInfo LaserBurstStockStatValueField = ControllerType != null
            ? AccessTools.Field(ControllerType, "laserBurstStockStatValue")
            : null;
        private static readonly MethodInfo GetGrowthSpecialStockMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "GetGrowthSpecialStock")
            : null;
        /// <summary>
        /// Looked up by name; when it cannot be found, IsServer counts every peer as the server.
        /// </summary>
        private static readonly MethodInfo NetworkServerActiveGetter =
            AccessTools.PropertyGetter(
                AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"),
                "active");

        /// <summary>
        /// Binds the four FalseSon entries; must run before Patch for user settings to take effect.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "GrowthByLevelEnabled",
                true,
                "是否改为按等级成长（废弃原版「额外血量越多成长越高」的机制）。");
            // Values of 0 or less are replaced with 2 by LevelsPerGrowth, which avoids a division
            // by zero.
            _levelsPerGrowth = cfg.Bind(
                Section,
                "GrowthLevelsPerStep",
                DefaultLevelsPerGrowth,
                "每升几级长 1 点成长。2 = 每 2 级 +1 成长（1 级 0 成长，9 级 4 成长）。");
            _forceSpecialStock = cfg.Bind(
                Section,
                "GrowthForceSpecialStock",
                true,
                "原版只有装备「激光爆发」变体时 R 才吃成长层数，改成「R 一律吃成长层数」。");
            // Only values above 0 are used; negative entries fall back like 0.
            _specialStockDivisor = cfg.Bind(
                Section,
                "GrowthSpecialStockDivisor",
                0,
                "多少点成长换 1 层 R。0 = 用原版设定值（laserBurstStockStatValue），填 4 就是每 4 点成长 +1 层 R。");
        }

        /// 启动摘要的后缀片段。
        public static string Summary()
        {
            // Used in a startup summary line; shows the level step and R divisor only when the
            // mechanic is on.
            if (!IsEnabled)
                return " [成长:原版按额外血量]";
            return " [成长:每 " + LevelsPerGrowth() + " 级 +1，R 除数 "
                + (SpecialStockDivisor() > 0 ? SpecialStockDivisor().ToString() : "原版") + "]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static int LevelsPerGrowth()
        {
            // Example: a config value of -3 or 0 yields 2, so level 9 gives (9-1)/2 = 4 growth.
            int value = _levelsPerGrowth != null ? _levelsPerGrowth.Value : DefaultLevelsPerGrowth;
            return value <= 0 ? DefaultLevelsPerGrowth : value;
        }

        private static bool ForceSpecialStock()
        {
            return _forceSpecialStock == null || _forceSpecialStock.Value;
        }

        private static int SpecialStockDivisor()
        {
            return _specialStockDivisor != null ? _specialStockDivisor.Value : 0;
        }

        public static void Patch(Harmony harmony)
        {
            // When disabled, no patch is installed at all, so the game's own health-based growth
            // stays in effect.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "成长机制：按配置保持原版（按额外血量成长）。");
                return;
            }

            if (ControllerType == null)
            {
                Log(LogLevel.Error, "成长机制补丁失败：取不到 RoR2.FalseSonController 类型。");
                return;
            }

            // Looked up early but only used after UpdateGrowth is patched.
            MethodInfo update = AccessTools.Method(ControllerType, "Update");
            MethodInfo updateGrowth = AccessTools.Method(ControllerType, "UpdateGrowth");
            if (updateGrowth == null)
            {
                Log(LogLevel.Error, "成长机制补丁失败：取不到 FalseSonController.UpdateGrowth。");
                return;
            }

            // The prefix always returns false, so the game's UpdateGrowth body never runs once
            // this patch is in place.
            harmony.Patch(
                original: updateGrowth,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), "UpdateGrowthPrefix")));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSonController.UpdateGrowth <- UpdateGrowthPrefix（按等级成长，每 "
                + LevelsPerGrowth() + " 级 +1）");

            // If either Update or forceUpdateGrowth is missing, Patch returns here, so the R stock
            // postfix is skipped too.
            if (update != null && ForceUpdateGrowthField != null)
            {
                harmony.Patch(
                    original: update,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), "UpdatePrefix")));
                Log(LogLevel.Info, "补丁已挂载：FalseSonController.Update <- UpdatePrefix（每帧允许重算成长）");
            }
            else
            {
                Log(LogLevel.Warning, "成长机制：取不到 Update / forceUpdateGrowth，等级变化时可能要等血量变化才刷新。");
                return;
            }

            // Installed only after the Update prefix succeeded.
            MethodInfo updateSpecialSkill = AccessTools.Method(ControllerType, "UpdateSpecialSkill");
            if (updateSpecialSkill == null)
            {
                Log(LogLevel.Warning, "成长机制：取不到 UpdateSpecialSkill，R 的成长层数无法接管。");
                return;
            }

            harmony.Patch(
                original: updateSpecialSkill,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), "UpdateSpecialSkillPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSonController.UpdateSpecialSkill <- UpdateSpecialSkillPostfix（R 强制吃成长层数="
                + (ForceSpecialStock() ? "是" : "否") + "，除数="
                + (SpecialStockDivisor() > 0 ? SpecialStockDivisor().ToString() : "原版 laserBurstStockStatValue") + "）");
        }

        /// <summary>
        /// Runs before every Update; setting forceUpdateGrowth each frame lets a level change take
        /// effect without waiting for a health change, as the warning in Patch describes.
        /// ForceUpdateGrowthField is not null-checked because Patch installs this only when it
        /// exists.
        /// </summary>
        private static void UpdatePrefix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                    return;

                // 每帧允许重算成长，等级变化立刻生效
                ForceUpdateGrowthField.SetValue(__instance, true);

                // 把 isLaserBurstAvailable 设为 true，让 R 走成长层数分支
                if (ForceSpecialStock() && IsLaserBurstAvailableField != null)
                    IsLaserBurstAvailableField.SetValue(__instance, true);
            }
            catch (Exception e)
            {
                // Because this runs every frame, a persistent failure logs a warning each frame.
                Log(LogLevel.Warning, "成长机制（Update 前缀）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// UpdateSpecialSkill 之后用当前 growthLevel 重算 extraSpecialFromSkill。
        private static void UpdateSpecialSkillPostfix(object __instance, bool __0)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                    return;

                // Without a body there is nowhere to store the stock bonus, so the result of
                // UpdateSpecialSkill stands.
                CharacterBody body = CharacterBodyField != null ? CharacterBodyField.GetValue(__instance) as CharacterBody : null;
                if (body == null)
                    return;

                // 不强制且未装备激光爆发变体时，保留原版结果。
                if (!ForceSpecialStock() && IsLaserBurstAvailableField != null
                    && !Convert.ToBoolean(IsLaserBurstAvailableField.GetValue(__instance)))
                    return;

                // Missing getter means 0 growth, which yields 0 extra stocks.
                int growthLevel = GrowthLevelGetter != null
                    ? Convert.ToInt32(GrowthLevelGetter.Invoke(__instance, null)) : 0;

                int laserBurstStockStatValue = LaserBurstStockStatValueField != null
                    ? Convert.ToInt32(LaserBurstStockStatValueField.GetValue(__instance)) : 0;

                // Example: config 0 and laserBurstStockStatValue 4 with growth 9 give 9/4 = 2
                // stocks; config 3 gives 9/3 = 3; a stat value of 0 falls back to 1, giving 9
                // stocks.
                int divisor = SpecialStockDivisor() > 0
                    ? SpecialStockDivisor()
                    : (laserBurstStockStatValue > 0 ? laserBurstStockStatValue : 1);
                int extraSpecial = growthLevel / divisor;

                // RecalculateStats is called only when the stock count actually changes, not on
                // every UpdateSpecialSkill call.
                if (body.extraSpecialFromSkill != extraSpecial)
                {
                    body.extraSpecialFromSkill = extraSpecial;
                    body.RecalculateStats();
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "成长机制（R 后缀）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// 取代原版 UpdateGrowth：按等级算出成长，变化时主机直接设置，非主机发命令同步。
        private static bool UpdateGrowthPrefix(object __instance, ref bool __result)
        {
            // Set first so every early return and the exception path report no change.
            __result = false;

            try
            {
                if (!IsEnabled || __instance == null)
                    return false;

                CharacterBody body = CharacterBodyField != null
                    ? CharacterBodyField.GetValue(__instance) as CharacterBody : null;
                if (body == null || GrowthLevelGetter == null || GrowthLevelSetter == null)
                    return false;

                // Growth follows the current level both upward and downward; see
                // GetGrowthForLevel.
                int newGrowthLevel = GetGrowthForLevel(body.level);

                int currentGrowthLevel = Convert.ToInt32(GrowthLevelGetter.Invoke(__instance, null));
                // Equal values return early, so the network call and setter run only on a real
                // change.
                if (newGrowthLevel == currentGrowthLevel)
                    return false;

                // Host sets it directly; a client sends the command and also writes the property
                // locally so its own value matches at once; with neither method, only the local
                // property is set.
                if (SetGrowthLevelMethod != null && IsServer())
                {
                    SetGrowthLevelMethod.Invoke(__instance, new object[] { newGrowthLevel });
                }
                else if (CallCmdSetGrowthLevelMethod != null)
                {
                    CallCmdSetGrowthLevelMethod.Invoke(__instance, new object[] { newGrowthLevel });
                    GrowthLevelSetter.Invoke(__instance, new object[] { newGrowthLevel });
                }
                else
                {
                    GrowthLevelSetter.Invoke(__instance, new object[] { newGrowthLevel });
                }

                // Reached only after a new value was applied.
                __result = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "成长机制（UpdateGrowth 前缀）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            // Always false, including after an exception, so the original UpdateGrowth is skipped
            // in every case.
            return false;
        }

        /// <summary>
        /// Example with 2 levels per step: level 1 gives 0, level 9 gives 4, level 10.7 floors to
        /// 10 and gives 9/2 = 4; level 0 is clamped to 0 before dividing.
        /// </summary>
        private static int GetGrowthForLevel(float level)
        {
            // (等级 - 1) / 每档级数（配置 GrowthLevelsPerStep 控制）。
            return Mathf.Max(0, Mathf.FloorToInt(level) - 1) / LevelsPerGrowth();
        }

        /// <summary>
        /// A missing getter or a non-bool result counts as server, which sends control down the
        /// SetGrowthLevel path.
        /// </summary>
        private static bool IsServer()
        {
            if (NetworkServerActiveGetter == null)
                return true;

            object active = NetworkServerActiveGetter.Invoke(null, null);
            return !(active is bool) || (bool)active;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }

    /// 父之激光：让 R 激光期间也能正常攻击。
    ///
    /// 按配置两件事，各自独立：
    ///   LaserFatherKeepLaser       吃掉激光期间的 M1 按键，原版「按 M1 就结束激光」的处理不再触发；
    ///   LaserFatherSeparateMachine 为 R 单独开一台状态机，激光不再占住 M1 / M2 用的那台。
    public static class LaserFatherAttack
    {
        /// <summary>
        /// Same section as GrowthByLevel, so keys in the two classes must stay distinct.
        /// </summary>
        private const string Section = "FalseSon";

        /// R 专用状态机的 customName。
        private const string LaserMachineName = "SST_LaserMachine";

        /// FalseSon 的 baseNameToken。
        private const string FalseSonBodyToken = "FALSESON_BODY_NAME";

        /// <summary>
        /// Getter and setter of GenericSkill.stateMachine let the postfix read the current target
        /// and point it at the laser machine.
        /// </summary>
        private static readonly MethodInfo StateMachineSetter =
            AccessTools.PropertySetter(typeof(GenericSkill), "stateMachine");
        private static readonly MethodInfo SkillMachineGetter =
            AccessTools.PropertyGetter(typeof(GenericSkill), "stateMachine");
        /// <summary>
        /// customName, initialStateType and mainStateType are written on a freshly added machine;
        /// any that cannot be found is skipped by Set.
        /// </summary>
        private static readonly FieldInfo CustomNameField =
            AccessTools.Field(typeof(EntityStateMachine), "customName");
        private static readonly FieldInfo InitialStateField =
            AccessTools.Field(typeof(EntityStateMachine), "initialStateType");
        private static readonly FieldInfo MainStateField =
            AccessTools.Field(typeof(EntityStateMachine), "mainStateType");
        /// <summary>
        /// Used to create the first Idle state so the new machine has a state immediately.
        /// </summary>
        private static readonly MethodInfo InstantiateStateMethod =
            AccessTools.Method(typeof(EntityStateCatalog), "InstantiateState", new[] { typeof(Type) });
        /// <summary>
        /// Both getters are invoked on the LaserFatherCharged instance inside the FixedUpdate
        /// prefix.
        /// </summary>
        private static readonly MethodInfo InputBankGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "inputBank");
        private static readonly MethodInfo IsAuthorityGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "isAuthority");
        /// <summary>
        /// If wasDown cannot be resolved, Claim does nothing and M1 still ends the laser, as Patch
        /// warns.
        /// </summary>
        private static readonly FieldInfo WasDownField =
            AccessTools.Field(typeof(InputBankTest).GetNestedType("ButtonState"), "wasDown");
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _separateMachine;
        private static ConfigEntry<bool> _keepLaser;
        private static ManualLogSource _log;

        /// <summary>
        /// Binds three FalseSon entries; LaserFatherAttackEnabled gates both of the other two.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherAttackEnabled", true,
                "R「父之激光」期间是否能正常用 M1 / M2 攻击。");
            _separateMachine = cfg.Bind(Section, "LaserFatherSeparateMachine", true,
                "给 R 单独开一台状态机，让激光不占用 M1 / M2 用的那台（false = 保持原版共用）。");
            _keepLaser = cfg.Bind(Section, "LaserFatherKeepLaser", true,
                "保住激光：把这次 M1 按键吃掉，让原版「按 M1 就结束激光」的处理不再生效。");
        }

        /// 启动摘要的后缀片段。
        public static string Summary()
        {
            // Reports only the separate-machine choice; the keep-laser setting is not shown.
            if (!IsEnabled)
                return " [激光期间可攻击:关]";
            return SeparateMachine() ? " [激光期间可攻击:R 独立状态机]" : " [激光期间可攻击:仅保激光]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static bool SeparateMachine()
        {
            return _separateMachine == null || _separateMachine.Value;
        }

        private static bool KeepLaser()
        {
            return _keepLaser == null || _keepLaser.Value;
        }

        /// <summary>
        /// The two patches are installed independently, each under its own config switch.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "激光期间可攻击：按配置关闭。");
                return;
            }

            if (SeparateMachine())
            {
                // Patched as a postfix so the skill's own choice of machine runs first and is then
                // overridden for FalseSon's R.
                MethodInfo pick = AccessTools.Method(typeof(GenericSkill), "PickTargetStateMachine");
                if (pick == null)
                    Log(LogLevel.Error, "激光期间可攻击补丁失败：取不到 GenericSkill.PickTargetStateMachine。");
                else
                {
                    harmony.Patch(original: pick,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherAttack), "PickTargetStateMachinePostfix")));
                    Log(LogLevel.Info,
                        "补丁已挂载：GenericSkill.PickTargetStateMachine <- PickTargetStateMachinePostfix（FalseSon 的 R 改指向独立状态机「"
                        + LaserMachineName + "」）");
                }
            }

            if (KeepLaser())
            {
                // Installed even when wasDown is missing; the prefix then has no effect on the
                // input.
                MethodInfo charged = AccessTools.Method(typeof(EntityStates.FalseSon.LaserFatherCharged), "FixedUpdate");
                if (charged == null)
                    Log(LogLevel.Error, "激光期间可攻击补丁失败：取不到 LaserFatherCharged.FixedUpdate。");
                else
                {
                    harmony.Patch(original: charged,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherAttack), "ChargedFixedUpdatePrefix")));
                    if (WasDownField == null)
                        Log(LogLevel.Warning, "激光期间可攻击：取不到 ButtonState.wasDown，原版「按 M1 就结束激光」压不掉（激光仍会被 M1 掐掉）。");
                    Log(LogLevel.Info,
                        "补丁已挂载：FalseSon.LaserFatherCharged.FixedUpdate <- ChargedFixedUpdatePrefix（吃掉 M1 按键，保住激光）");
                }
            }
        }

        /// FalseSon 的 R 改用独立状态机。
        private static void PickTargetStateMachinePostfix(GenericSkill __instance)
        {
            // Filters down to the special skill of a body whose baseNameToken is FalseSon's; every
            // other skill keeps the machine it picked.
            try
            {
                if (!IsEnabled || !SeparateMachine() || __instance == null)
                    return;

                CharacterBody body = __instance.characterBody;
                if (body == null || body.baseNameToken != FalseSonBodyToken)
                    return;

                SkillLocator locator = body.skillLocator;
                // Reference comparison makes sure only the GenericSkill in the special slot is
                // redirected.
                if (locator == null || !ReferenceEquals(locator.special, __instance))
                    return;

                // The machine lives on the skill's own GameObject and is reused there on later
                // calls.
                EntityStateMachine laserMachine = EnsureLaserMachine(__instance.gameObject);
                if (laserMachine == null)
                    return;

                // Skips the setter when the skill already targets the laser machine.
                if (SkillMachineGetter != null && SkillMachineGetter.Invoke(__instance, null) as EntityStateMachine == laserMachine)
                    return;

                if (StateMachineSetter == null)
                {
                    Log(LogLevel.Warning, "激光期间可攻击：取不到 GenericSkill.stateMachine 的 setter。");
                    return;
                }

                StateMachineSetter.Invoke(__instance, new object[] { laserMachine });
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "激光期间可攻击（换机器）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// 只创建一次：已有同名状态机就直接返回，否则新建一台主状态为 Idle 的状态机。
        private static EntityStateMachine EnsureLaserMachine(GameObject target)
        {
            if (target == null)
                return null;

            EntityStateMachine existing = EntityStateMachine.FindByCustomName(target, LaserMachineName);
            if (existing != null)
                return existing;

            EntityStateMachine machine = target.AddComponent<EntityStateMachine>();
            if (machine == null)
            {
                Log(LogLevel.Warning, "激光期间可攻击：加不上独立状态机。");
                return null;
            }

            try
            {
                Set(CustomNameField, machine, LaserMachineName);
                // Idle as both initial and main state makes the machine rest in Idle when no R
                // state is running.
                SerializableEntityStateType idle = new SerializableEntityStateType(typeof(Idle));
                Set(InitialStateField, machine, idle);
                Set(MainStateField, machine, idle);

                if (InstantiateStateMethod != null)
                {
                    // Setting the state right away means the machine holds an Idle state as soon
                    // as it is added.
                    EntityState first = InstantiateStateMethod.Invoke(null, new object[] { typeof(Idle) }) as EntityState;
                    if (first != null)
                        machine.SetState(first);
                }
            }
            catch (Exception e)
            {
                // A setup failure is logged, but the machine is still returned and used.
                Log(LogLevel.Warning, "激光期间可攻击（初始化独立状态机）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            Log(LogLevel.Info,
                "激光期间可攻击：已为激光新建独立状态机「" + LaserMachineName + "」（主状态=Idle），body=" + target.name + "。");
            return machine;
        }

        /// <summary>
        /// Acts only on the authoritative instance; a missing isAuthority getter counts as
        /// authority, and a fresh M1 press is claimed before the original FixedUpdate reads it.
        /// </summary>
        private static void ChargedFixedUpdatePrefix(object __instance)
        {
            try
            {
                if (!IsEnabled || !KeepLaser() || __instance == null || !IsAuthority(__instance))
                    return;

                InputBankTest input = InputBankGetter != null ? InputBankGetter.Invoke(__instance, null) as InputBankTest : null;
                if (input == null)
                    return;

                // Only the frame of a new press is touched; a held button is left alone.
                if (!input.skill1.justPressed)
                    return;

                Claim(input);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "激光期间可攻击（保激光）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// 把 wasDown 置为 true，使 justPressed 失效；
        /// skill1 是结构体，改完要回写到 InputBankTest。
        private static void Claim(InputBankTest input)
        {
            // Marking the button as already down the previous frame makes justPressed false for
            // this frame.
            if (WasDownField == null)
                return;

            // Assigning the struct to object boxes a copy; SetValue edits that box, and the
            // cast-and-assign writes it back to the input bank.
            object button = input.skill1;
            WasDownField.SetValue(button, true);
            input.skill1 = (InputBankTest.ButtonState)button;
        }

        /// <summary>
        /// Ignores fields that could not be resolved, so missing members only skip that step.
        /// </summary>
        private static void Set(FieldInfo field, object target, object value)
        {
            if (field != null)
                field.SetValue(target, value);
        }

        /// <summary>
        /// Non-bool results also count as authority.
        /// </summary>
        private static bool IsAuthority(object instance)
        {
            if (IsAuthorityGetter == null)
                return true;

            object value = IsAuthorityGetter.Invoke(instance, null);
            return !(value is bool) || (bool)value;
        }

        /// <summary>
        /// Drops messages until Init has stored a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
