/*
 * Changes two engineer abilities at runtime, the pressure mine through Harmony patches on its
 * entity states and the walker turret through a per-frame tick. Both classes bind their settings
 * in Init; until Init runs, each property getter falls back to its built-in default. For mines,
 * the arming postfix records each mine's fully armed state in a shared set and either scales
 * full-charge damage or zeroes the trigger radius. The wait-for-target patches check that set, or
 * the mine's arming state machine by reflection, and shut off target finding until the mine is
 * fully armed. For turrets, Tick runs only on the server, finds turret bodies by body index,
 * blocks their primary beam, and fires a harpoon missile at each AI's current enemy on a countdown
 * that scales with the owner's attack speed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Engi;
using EntityStates.Engi.Mine;
using EntityStates.Engi.EngiMissilePainter;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraRen
{
    // -----------------------------------------------------------------------
    // 压力地雷（M2）——两项独立的调整：
    //
    //   1) 满蓄力（MineArmingFull）档的伤害倍率按配置放大（默认 900% → 1000%）。
    //      只改满蓄力那一档，半蓄力档不受影响。
    //
    //   2) 未蓄满之前不会引爆：未蓄满档位的触发半径归零，并在等目标状态里
    //      关闭地雷上的索敌器、清掉已锁定的目标。
    // -----------------------------------------------------------------------
    static class EngineerPressureMine
    {
        /// <summary>
        /// Baseline for the ratio in DamageRatio: a configured 1000 gives 1000 / 900 ≈ 1.111, which
        /// multiplies the full-charge damageScale.
        /// </summary>
        const float VanillaDamagePercent = 900f;          // 投掷 300% × 满蓄力 3.0

        static ManualLogSource _log;
        /// <summary>
        /// All three entries stay null until Init binds them; the getters below then treat null as
        /// enabled, or as the vanilla value.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _damagePercent;
        static ConfigEntry<bool> _noEarlyDetonation;

        // WaitForTarget 上名为 targetFinder 的字段
        static readonly FieldInfo _targetFinderField = AccessTools.Field(typeof(WaitForTarget), "targetFinder");
        /// <summary>
        /// Resolved lazily from the runtime type of the first finder seen, then reused for every
        /// later finder.
        /// </summary>
        static FieldInfo _lookRangeField;

        // 蓄好状态的判定「两条路并行取或」：
        //   _fullyArmed：BaseMineArmingState.OnEnter 时记录的满蓄力地雷
        //   CurrentArmingState：直接读 mineState.armingStateMachine.state
        static PropertyInfo _armingMachineProp;
        /// <summary>
        /// Filled once by ResolveProps; if either is null, only the _fullyArmed set decides whether
        /// a mine counts as armed.
        /// </summary>
        static PropertyInfo _machineStateProp;
        static bool _propsResolved;

        /// <summary>
        /// Both values are shared by all mines rather than kept per mine, and they stop repeated
        /// scaling: with a base of 3 and a ratio of 1.111 the code writes 3.333; a state that later
        /// shows 3.333 matches _scaleLastWritten, so the base stays 3 and the result is not raised
        /// again to about 3.7.
        /// </summary>
        static float _scaleBase = -1f;             // 当前档位伤害倍率的原值
        static float _scaleLastWritten = float.MinValue;
        /// <summary>
        /// Holds instance IDs of mine GameObjects whose last arming state was MineArmingFull; past
        /// 256 entries it is wiped whole, and IsFullyArmed then relies on the reflected state
        /// machine.
        /// </summary>
        static readonly HashSet<int> _fullyArmed = new HashSet<int>();
        static bool _damageLogged;
        static bool _triggerLogged;
        static bool _suppressLogged;
        static bool _propsLogged;
        static bool _detonateLogged;
        /// <summary>
        /// Shared by all three patch handlers, so only the first exception from any of them is ever
        /// logged.
        /// </summary>
        static bool _errorLogged;

        /// <summary>
        /// Only binds config entries; if Patch runs before this, every getter returns its default
        /// and all patches attach.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("副武器.压力地雷", "PressureMineTweaks", true,
                "是否启用压力地雷（M2）的两项调整：满蓄力伤害提到 1000%，以及蓄满之前不会被引爆。");
            _damagePercent = config.Bind("副武器.压力地雷", "DamagePercent", 1000f,
                "满蓄力时地雷造成的伤害（百分比）：原版是 900（投掷 300% × 满蓄力倍率 3）。只改满蓄力那一档，半蓄力仍是原来的 300%。");
            _noEarlyDetonation = config.Bind("副武器.压力地雷", "NoEarlyDetonation", true,
                "地雷在完全准备好（蓄满）之前不会被引爆：原版蓄力中的 3 秒里，敌人进到 4 米内就能把它引爆（只有 300% 伤害、爆炸半径还只有 0.2 倍）。");
        }

        /// <summary>
        /// Returns an empty string when disabled; otherwise a bracketed tag with the percent, and
        /// the no-early-detonation marker when that option is on.
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled) return "";
            string extra = " [压力地雷:" + DamagePercent.ToString("0") + "%";
            if (NoEarlyDetonation) extra += " 蓄满前不炸";
            return extra + "]";
        }

        static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Negative settings clamp to 0, which gives DamageRatio 0, so full-charge damageScale is
        /// written as 0.
        /// </summary>
        static float DamagePercent { get { return _damagePercent == null ? VanillaDamagePercent : Mathf.Max(0f, _damagePercent.Value); } }
        static bool NoEarlyDetonation { get { return _noEarlyDetonation == null || _noEarlyDetonation.Value; } }
        static float DamageRatio { get { return DamagePercent / VanillaDamagePercent; } }

        /// <summary>
        /// The config is read once here, so WaitForTarget patches attach only if NoEarlyDetonation
        /// was on at patch time; the arming postfix still rereads the live value on every call.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Enabled)
            {
                Log(LogLevel.Info, "压力地雷：按配置保持原版，不挂补丁。");
                return;
            }

            // 蓄力阶段：记录档位 + 调整伤害倍率 + 未蓄满档位的触发半径归零。
            SafePatch(harmony, typeof(BaseMineArmingState), "OnEnter", "蓄力状态",
                "ArmingOnEnterPostfix", false);

            // 引爆瞬间：只打一次日志，记下当时的蓄力档和伤害倍率。
            SafePatch(harmony, typeof(Detonate), "OnEnter", "引爆（只打日志）",
                "DetonateOnEnterPostfix", false);

            // When this is off, only the arming and detonate postfixes exist, and vanilla early
            // triggering stays.
            if (NoEarlyDetonation)
            {
                // 等目标阶段：进入时关闭索敌器，之后每帧再屏蔽一次。
                SafePatch(harmony, typeof(WaitForTarget), "OnEnter", "等目标状态",
                    "WaitForTargetOnEnterPostfix", false);
                SafePatch(harmony, typeof(WaitForTarget), "FixedUpdate", "等目标状态每帧",
                    "WaitForTargetFixedUpdatePrefix", true);
            }
        }

        /// <summary>
        /// A missing target method is logged and skipped, so the remaining patches still attach;
        /// the patch method is found by name among this class's private statics.
        /// </summary>
        static void SafePatch(Harmony harmony, Type stateType, string methodName,
            string label, string patchName, bool prefix)
        {
            MethodInfo target = AccessTools.Method(stateType, methodName);
            if (target == null)
            {
                Log(LogLevel.Error, "压力地雷补丁失败：取不到 " + stateType.Name + "." + methodName + "。");
                return;
            }
            HarmonyMethod patch = new HarmonyMethod(
                AccessTools.Method(typeof(EngineerPressureMine), patchName));
            // Only the FixedUpdate hook is a prefix, so it runs before the original each tick; the
            // others run after the original OnEnter.
            if (prefix) harmony.Patch(target, prefix: patch);
            else harmony.Patch(target, postfix: patch);
            Log(LogLevel.Info, "补丁已挂载：" + stateType.Name + "." + methodName
                + " <- EngineerPressureMine." + patchName + "（" + label + "）");
        }

        // -------------------------------------------- 蓄力档位：伤害 + 触发半径 + 蓄好状态跟踪
        static void ArmingOnEnterPostfix(BaseMineArmingState __instance)
        {
            // As a postfix this sees the state's fields after the original OnEnter has set them,
            // so writes here replace the vanilla values.
            try
            {
                if (__instance == null) return;
                // Every arming state other than MineArmingFull counts as not fully armed and gets
                // its trigger radius zeroed instead of a damage change.
                bool full = __instance is MineArmingFull;
                TrackFullState(__instance, full);
                if (full) ApplyDamageScale(__instance);
                else ApplyNoEarlyTrigger(__instance);
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "压力地雷：改蓄力状态时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Entering any non-full arming state removes the mine's ID, so the set only reflects the
        /// most recent arming state.
        /// </summary>
        static void TrackFullState(BaseMineArmingState state, bool full)
        {
            // 按地雷对象记录是否已蓄满，供等目标状态判定
            if (state.outer == null) return;
            GameObject mine = state.outer.gameObject;
            if (mine == null) return;
            int id = mine.GetInstanceID();
            if (full)
            {
                // Clearing everything keeps the set bounded without tracking destroyed mines.
                if (_fullyArmed.Count > 256) _fullyArmed.Clear();
                _fullyArmed.Add(id);
            }
            else _fullyArmed.Remove(id);
        }

        // 覆写满蓄力档位的伤害倍率。读到的值不是上次自己写入的，就当作新的原值。
        static void ApplyDamageScale(BaseMineArmingState state)
        {
            float target = DamageRatio;
            // A ratio of 1, meaning 900% is configured, leaves the vanilla value untouched.
            if (Mathf.Abs(target - 1f) < 0.0001f) return;   // 配回 900%：保持原版
            float current = state.damageScale;
            // Non-positive values are skipped, including a 0 written earlier when the configured
            // percent was 0.
            if (current <= 0f) return;
            // Any value that is not the one this code last wrote counts as a fresh vanilla value
            // and becomes the new base.
            if (Mathf.Abs(current - _scaleLastWritten) > 0.0001f)
                _scaleBase = current;
            float final = _scaleBase * target;
            // Skips the write when the state already holds the scaled value.
            if (Mathf.Abs(current - final) <= 0.0001f) return;
            state.damageScale = final;
            _scaleLastWritten = final;
            if (!_damageLogged)
            {
                _damageLogged = true;
                Log(LogLevel.Info, "压力地雷：满蓄力伤害倍率 " + _scaleBase.ToString("0.###")
                    + " → " + final.ToString("0.###") + "（投掷 300% × 倍率 → 合计 "
                    + (300f * final).ToString("0.#") + "%）；半蓄力档不受影响。");
            }
        }

        // 未蓄满之前不会引爆：未蓄满档位的触发半径归零
        static void ApplyNoEarlyTrigger(BaseMineArmingState state)
        {
            // Reads the live setting, so turning it off at runtime restores vanilla radii for
            // newly entered states.
            if (!NoEarlyDetonation) return;
            // Avoids rewriting and relogging when the radius is already 0.
            if (state.triggerRadius == 0f) return;
            state.triggerRadius = 0f;
            if (!_triggerLogged)
            {
                _triggerLogged = true;
                Log(LogLevel.Info, "压力地雷：未蓄满的档位触发半径已归零（索敌器关闭 → 完全准备好之前不会引爆）。");
            }
        }

        // -------------------------------------------- 等目标状态：清空触发器，蓄满前都不会引爆
        static void WaitForTargetOnEnterPostfix(WaitForTarget __instance)
        {
            // A fully armed mine keeps vanilla targeting; otherwise Suppress clears the mine
            // object, and then the state's own finder field is disabled too.
            try
            {
                if (__instance == null) return;
                if (IsFullyArmed(__instance)) return;
                Suppress(__instance);
                // 再把状态自己的索敌器关掉、lookRange 归零
                if (_targetFinderField != null)
                {
                    // Cast to Behaviour so enabled can be switched without knowing the finder's
                    // concrete type; a non-Behaviour value becomes null and is skipped.
                    Behaviour finder = _targetFinderField.GetValue(__instance) as Behaviour;
                    if (finder != null)
                    {
                        finder.enabled = false;
                        // The field is looked up on the finder's runtime type because it was read
                        // through an untyped FieldInfo.
                        if (_lookRangeField == null)
                            _lookRangeField = AccessTools.Field(finder.GetType(), "lookRange");
                        if (_lookRangeField != null) _lookRangeField.SetValue(finder, 0f);
                    }
                }
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "压力地雷：关闭索敌器时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 每帧保险：未蓄满时在 FixedUpdate 之前再屏蔽一次索敌
        static void WaitForTargetFixedUpdatePrefix(WaitForTarget __instance)
        {
            // Repeats Suppress before every original FixedUpdate, so that update runs with finders
            // off and no locked target while the mine is not counted as armed.
            try
            {
                if (__instance == null) return;
                if (IsFullyArmed(__instance)) return;
                Suppress(__instance);
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "压力地雷：屏蔽索敌时异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Either source proving full arming is enough, so the reflected state machine covers IDs
        /// lost when the set is wiped.
        /// </summary>
        static bool IsFullyArmed(WaitForTarget state)
        {
            if (state.outer != null && state.outer.gameObject != null && _fullyArmed.Contains(state.outer.gameObject.GetInstanceID()))
                return true;
            return CurrentArmingState(state) is MineArmingFull;
        }

        /// <summary>
        /// Returns null when reflection failed or the machine is null; a null result then fails the
        /// MineArmingFull type test.
        /// </summary>
        static object CurrentArmingState(object mineState)
        {
            ResolveProps();
            if (_armingMachineProp == null || _machineStateProp == null) return null;
            object machine = _armingMachineProp.GetValue(mineState, null);
            if (machine == null) return null;
            return _machineStateProp.GetValue(machine, null);
        }

        // 反射入口只取一次
        static void ResolveProps()
        {
            // The flag is set before lookup, so a failed lookup is never retried and its warning
            // logs only once.
            if (_propsResolved) return;
            _propsResolved = true;
            _armingMachineProp = typeof(BaseMineState).GetProperty("armingStateMachine",
                                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            _machineStateProp = typeof(EntityStateMachine).GetProperty("state",
                                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (_armingMachineProp == null || _machineStateProp == null)
                LogOnce(ref _propsLogged, LogLevel.Warning,
                    "压力地雷：取不到蓄力状态机的反射入口，将只靠「是否记录过蓄满」判定。");
        }

        /// <summary>
        /// GetComponentsInChildren(true) also returns finders on inactive children; each one is
        /// disabled and its lookRange set to 0.
        /// </summary>
        static void Suppress(WaitForTarget state)
        {
            if (state.outer == null) return;
            GameObject go = state.outer.gameObject;
            if (go == null) return;
            // 关闭地雷上所有的球形索敌器，并清掉已锁定的目标
            ProjectileSphereTargetFinder[] finders = go.GetComponentsInChildren<ProjectileSphereTargetFinder>(true);
            for (int i = 0; i < finders.Length; i++)
            {
                if (finders[i] == null) continue;
                finders[i].enabled = false;
                finders[i].lookRange = 0f;
            }
            // Only a target component on the root object is cleared.
            ProjectileTargetComponent comp = go.GetComponent<ProjectileTargetComponent>();
            if (comp != null && comp.target != null)
                comp.target = null;
            if (!_suppressLogged)
            {
                _suppressLogged = true;
                Log(LogLevel.Info, "压力地雷：蓄满前屏蔽索敌（清掉已锁定的目标 + 关闭 " + finders.Length
                    + " 个索敌器）→ 只会在完全准备好之后引爆。");
            }
        }

        // -------------------------------------------- 引爆状态 OnEnter：只打日志
        static void DetonateOnEnterPostfix(Detonate __instance)
        {
            // Only the first detonation is logged; scale stays -1 when the arming state is unknown
            // or not a BaseMineArmingState.
            try
            {
                if (__instance == null || _detonateLogged) return;   // 仅用于定位问题的一次性日志
                object arming = CurrentArmingState(__instance);
                string name = arming != null ? arming.GetType().Name : "未知";
                float scale = -1f;
                BaseMineArmingState bas = arming as BaseMineArmingState;
                if (bas != null) scale = bas.damageScale;
                // The flag is set after CurrentArmingState, so an exception there allows a retry
                // on a later detonation.
                _detonateLogged = true;
                Log(LogLevel.Info, "压力地雷：引爆时蓄力档 = " + name + "，伤害倍率 = "
                    + scale.ToString("0.###") + "（合计约 " + (300f * Mathf.Max(0f, scale)).ToString("0.#") + "%）。");
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "压力地雷：引爆日志异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Takes the flag by ref, so each caller's own static field records that its message was
        /// logged.
        /// </summary>
        static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    // -----------------------------------------------------------------------
    // 移动炮台：停用原来的激光主武器，改为定时朝当前目标发射热鱼叉（Thermal Harpoons）导弹。
    //   射弹：EngiMissilePainter.Fire.projectilePrefab（取不到就从 ProjectileCatalog 找）
    //   伤害：炮台攻击力 × 配置的百分比
    //   枪口火焰：EngiMissilePainter.Fire.muzzleflashEffectPrefab
    // -----------------------------------------------------------------------
    static class EngineerShoulderHarpoons
    {
        /// <summary>
        /// Matched through BodyCatalog.FindBodyIndex, and the result is cached in _turretBodyIndex.
        /// </summary>
        const string TurretBodyName = "EngiWalkerTurretBody";
        const string HarpoonPrefabName = "EngiHarpoon";
        /// <summary>
        /// Also acts as a marker: DisableBeamNow compares against it to tell an already-disabled
        /// skill from an untouched one.
        /// </summary>
        const float BeamDisabledCooldown = 99999f;    // 把激光主武器的基础冷却顶到走不完

        /// <summary>
        /// Both fields are read with GetValue(null), so they are treated as static fields of the
        /// Fire state.
        /// </summary>
        static readonly Type _fireStateType = typeof(EntityStates.Engi.EngiMissilePainter.Fire);
        static readonly FieldInfo _prefabField = AccessTools.Field(_fireStateType, "projectilePrefab");
        static readonly FieldInfo _muzzleField = AccessTools.Field(_fireStateType, "muzzleflashEffectPrefab");

        static ManualLogSource _log;
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _interval;
        static ConfigEntry<float> _damagePercent;
        static ConfigEntry<bool> _disableBeam;
        static ConfigEntry<float> _attackSpeedScale;

        static GameObject _projectilePrefab;
        static GameObject _muzzleEffect;
        /// <summary>
        /// Seconds left until each turret's next shot, keyed by the CharacterBody instance ID.
        /// </summary>
        static readonly Dictionary<int, float> _timers = new Dictionary<int, float>();
        /// <summary>
        /// Rebuilt on every server tick with the turret IDs found; Prune removes timers whose ID is
        /// absent.
        /// </summary>
        static readonly List<int> _present = new List<int>();
        static float _pruneTimer;

        // 主人取法：AIOwnership.ownerMaster → MinionOwnership.ownerMaster
        static Type _aiOwnershipType;
        /// <summary>
        /// Found by type name in Init; when null, OwnerMasterOf skips that ownership path.
        /// </summary>
        static FieldInfo _aiOwnerMasterField;
        static Type _minionOwnershipType;
        static PropertyInfo _minionOwnerMasterProp;

        static bool _indexResolved;
        /// <summary>
        /// Valid only once _indexResolved is true.
        /// </summary>
        static BodyIndex _turretBodyIndex;
        static bool _missingLogged;
        static bool _errorLogged;
        static bool _prefabLogged;
        static bool _beamLogged;
        static bool _firstFireLogged;
        static bool _clientLogged;
        static bool _ownerMissingLogged;

        /// <summary>
        /// Ownership reflection is set up here, so without Init no owner is found and the turret's
        /// own attack speed is used.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("特殊技能.移动炮台.鱼叉", "HarpoonWeapon", true,
                "是否把移动炮台的主武器换成热鱼叉（Thermal Harpoons）导弹。");
            _interval = config.Bind("特殊技能.移动炮台.鱼叉", "Interval", 3f,
                "开火间隔（秒）：每隔这么久朝当前目标打一发。");
            _damagePercent = config.Bind("特殊技能.移动炮台.鱼叉", "DamagePercent", 500f,
                "鱼叉伤害倍率（百分比）：500 = 500% 攻击力。原版工程师的热鱼叉正好也是 500%/发。");
            _disableBeam = config.Bind("特殊技能.移动炮台.鱼叉", "DisableOriginalBeam", true,
                "是否停用移动炮台原来的激光主武器（把它的冷却顶到走不完）。");
            _attackSpeedScale = config.Bind("特殊技能.移动炮台.鱼叉", "AttackSpeedScale", 1f,
                "开火频率受攻击速度加成的比例：实际间隔 = 间隔 ÷ (1 + (攻击速度 - 1) × 这个值)。 " +
                "1 = 完全跟随攻击速度（像普通技能一样吃满额攻速，+200% 攻击速度就是 3 倍射速，3 秒一发变成 1 秒一发）；" +
                "0.5 = 只吃一半；0 = 完全不受攻击速度影响。");

            _aiOwnershipType = AccessTools.TypeByName("RoR2.CharacterAI.AIOwnership");
            if (_aiOwnershipType != null) _aiOwnerMasterField = AccessTools.Field(_aiOwnershipType, "ownerMaster");
            _minionOwnershipType = AccessTools.TypeByName("RoR2.MinionOwnership");
            if (_minionOwnershipType != null) _minionOwnerMasterProp = AccessTools.Property(_minionOwnershipType, "ownerMaster");

            // The missing field is only reported here; ResolveProjectile then falls back to
            // ProjectileCatalog.
            if (_prefabField == null && !_missingLogged)
            {
                _missingLogged = true;
                Log(LogLevel.Warning, "肩炮鱼叉：取不到 EngiMissilePainter.Fire.projectilePrefab，会改用 ProjectileCatalog 找 " + HarpoonPrefabName + "。");
            }
        }

        /// <summary>
        /// With defaults this shows interval 3, percent 500 and scale 1; the attack speed part is
        /// left out when the scale is 0.
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled) return "";
            string scale = AttackSpeedScale > 0f ? " 射速受攻速影响×" + AttackSpeedScale.ToString("0.##") : "";
            return " [主武器:热鱼叉 " + Interval.ToString("0.##") + "s / " + DamagePercent.ToString("0") + "%" + scale + "]";
        }

        static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Clamped to at least 0.05 seconds, so a 0 or negative setting cannot make a turret fire
        /// every frame.
        /// </summary>
        static float Interval { get { return _interval == null ? 3f : Mathf.Max(0.05f, _interval.Value); } }
        /// <summary>
        /// Unclamped, unlike the mine's percent.
        /// </summary>
        static float DamagePercent { get { return _damagePercent == null ? 500f : _damagePercent.Value; } }
        static bool DisableBeam { get { return _disableBeam == null || _disableBeam.Value; } }
        static float AttackSpeedScale { get { return _attackSpeedScale == null ? 1f : Mathf.Max(0f, _attackSpeedScale.Value); } }

        // 实际开火间隔（秒）：基础间隔 Interval 再吃多少攻击速度。
        // 公式：间隔 ÷ (1 + (攻击速度 - 1) × 生效比例)。
        // 生效比例 1 = 完全跟随攻击速度：攻击速度 ×3（+200%）→ 3 秒一发变成 1 秒一发（射速 3 倍），×1.5 → 每 2 秒，×0.5（减攻速）→ 每 6 秒。
        // 生效比例 0 = 完全不受攻击速度影响（回到固定间隔）；生效比例填 0.5 就只吃一半。
        static float IntervalFor(CharacterBody turret)
        {
            // Examples: with interval 3 and scale 1, attack speed 0 gives factor 0, raised to 0.1,
            // so 30 s; attack speed 100 gives 0.03 s, raised to 0.05.
            float scale = AttackSpeedScale;
            if (scale <= 0f) return Interval;
            float factor = 1f + (AttackSpeedOf(turret) - 1f) * scale;
            if (factor < 0.1f) factor = 0.1f;   // 攻击速度极低时不至于间隔飞到天上
            // 不卡上限：基础间隔填多大就多大。
            return Mathf.Max(0.05f, Interval / factor);
        }

        // 攻击速度：优先用炮台主人的数值，找不到主人才退回炮台自己的数值。
        static float AttackSpeedOf(CharacterBody turret)
        {
            // Each step of the chain can be null; any null falls through to the turret's own
            // value.
            CharacterMaster turretMaster = turret.master;
            CharacterMaster ownerMaster = turretMaster != null ? OwnerMasterOf(turretMaster) : null;
            CharacterBody ownerBody = ownerMaster != null ? ownerMaster.GetBody() : null;
            if (ownerBody != null) return ownerBody.attackSpeed;

            // Logged once for all turrets, not once per turret.
            LogOnce(ref _ownerMissingLogged, LogLevel.Info, "肩炮鱼叉：找不到炮台的主人，攻击速度改用炮台自己的数值（射速加成可能不生效）。");
            return turret.attackSpeed;
        }

        // 先看 AIOwnership.ownerMaster，再看 MinionOwnership.ownerMaster。
        static CharacterMaster OwnerMasterOf(CharacterMaster turretMaster)
        {
            if (turretMaster == null) return null;

            // AIOwnership wins when it holds a master; a null value falls through to
            // MinionOwnership.
            if (_aiOwnershipType != null && _aiOwnerMasterField != null)
            {
                Component ai = turretMaster.GetComponent(_aiOwnershipType);
                if (ai != null)
                {
                    CharacterMaster master = _aiOwnerMasterField.GetValue(ai) as CharacterMaster;
                    if (master != null) return master;
                }
            }
            if (_minionOwnershipType != null && _minionOwnerMasterProp != null)
            {
                Component minion = turretMaster.GetComponent(_minionOwnershipType);
                if (minion != null)
                {
                    CharacterMaster master = _minionOwnerMasterProp.GetValue(minion, null) as CharacterMaster;
                    if (master != null) return master;
                }
            }
            return null;
        }

        // 把主武器的冷却顶到走不完，并清空已有的充能
        internal static void DisableBeamNow(CharacterBody body)
        {
            // The SkillDef object is changed in place, so every GenericSkill that refers to this
            // same SkillDef gets the long cooldown.
            if (!DisableBeam || body == null) return;
            SkillLocator locator = body.skillLocator;
            GenericSkill primary = locator != null ? locator.primary : null;
            SkillDef def = primary != null ? primary.skillDef : null;
            if (def == null) return;

            // The marker check means RecalculateValues and the log run only on the first call per
            // SkillDef, not every frame.
            if (def.baseRechargeInterval != BeamDisabledCooldown)
            {
                float original = def.baseRechargeInterval;
                def.baseRechargeInterval = BeamDisabledCooldown;
                primary.RecalculateValues();
                if (!_beamLogged)
                {
                    _beamLogged = true;
                    Log(LogLevel.Info, "肩炮鱼叉：已停用移动炮台的激光主武器（" + def.name + "，冷却 "
                        + original.ToString("0.##") + " → " + BeamDisabledCooldown.ToString("0") + " 秒）。");
                }
            }
            // Runs on every call, so any charge already held or later regained is taken away.
            if (primary.stock > 0) primary.stock = 0;
        }

        // -------------------------------------------- 逻辑
        internal static void Tick()
        {
            if (!Enabled) return;
            try
            {
                // Returns without scanning until the body catalog knows the turret, and retries on
                // the next tick.
                if (!ResolveIndex()) return;
                ResolveProjectile();
                // Clients resolve the index and prefab but never fire, track timers or disable
                // beams.
                if (!NetworkServer.active)
                {
                    LogOnce(ref _clientLogged, LogLevel.Info, "肩炮鱼叉：当前不是服务端（联机客户端），开火交给主机处理。");
                    return;
                }

                // Cleared before scanning so Prune compares against this tick's turrets only.
                _present.Clear();
                ScanAndFire();
                Prune(Time.deltaTime);
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "肩炮鱼叉：逻辑异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Caches only success; BodyIndex.None leaves the flag false so lookup repeats each tick.
        /// </summary>
        static bool ResolveIndex()
        {
            if (_indexResolved) return true;
            BodyIndex idx = BodyCatalog.FindBodyIndex(TurretBodyName);
            if (idx == BodyIndex.None) return false;
            _turretBodyIndex = idx;
            _indexResolved = true;
            return true;
        }

        static void ResolveProjectile()
        {
            // Once found, the prefab is kept; until then both sources are tried on every tick, and
            // the muzzle effect is read only after the prefab exists.
            if (_projectilePrefab != null) return;
            if (_prefabField != null) _projectilePrefab = _prefabField.GetValue(null) as GameObject;
            if (_projectilePrefab == null)
            {
                int idx = ProjectileCatalog.FindProjectileIndex(HarpoonPrefabName);
                if (idx >= 0) _projectilePrefab = ProjectileCatalog.GetProjectilePrefab(idx);
            }
            if (_projectilePrefab == null) return;

            if (_muzzleField != null) _muzzleEffect = _muzzleField.GetValue(null) as GameObject;
            if (!_prefabLogged)
            {
                _prefabLogged = true;
                Log(LogLevel.Info, "肩炮鱼叉：已拿到热鱼叉射弹（" + _projectilePrefab.name + "）"
                    + (_muzzleEffect != null ? "，枪口火焰 " + _muzzleEffect.name : "") + "。");
            }
        }

        static void ScanAndFire()
        {
            // Walks every live body and keeps those whose bodyIndex matches the turret.
            IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return;
            float step = Time.deltaTime;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null || body.bodyIndex != _turretBodyIndex) continue;
                int id = body.GetInstanceID();
                _present.Add(id);
                // The beam is disabled even when no projectile prefab could be found.
                DisableBeamNow(body);
                if (_projectilePrefab == null) continue;   // 射弹拿不到就只做禁激光
                float left;
                // A new ID starts at 0, so after subtracting the step it is at or below 0 and
                // fires on the same tick.
                if (!_timers.TryGetValue(id, out left)) left = 0f;   // 第一次见到它：马上打一发
                left -= step;
                // A miss stores 0, which falls to -step next frame and retries; a hit stores the
                // full interval, for example 3 s.
                if (left <= 0f) left = Fire(body) ? IntervalFor(body) : 0f;   // 没有目标就下一帧再试，不干等
                _timers[id] = left;
            }
        }

        /// <summary>
        /// Returns false without firing when there is no BaseAI, no current enemy, or the target is
        /// within 0.5 units.
        /// </summary>
        static bool Fire(CharacterBody body)
        {
            CharacterMaster master = body.master;
            BaseAI ai = master != null ? master.GetComponent<BaseAI>() : null;
            if (ai == null) return false;
            BaseAI.Target target = ai.currentEnemy;
            if (target == null || target.gameObject == null) return false;

            // Falls back to the body's transform when there is no input bank.
            Vector3 origin = body.inputBank != null ? body.inputBank.aimOrigin : body.transform.position;
            Vector3 targetPos;
            if (!target.GetBullseyePosition(out targetPos)) targetPos = target.gameObject.transform.position;
            Vector3 direction = targetPos - origin;
            // 0.25 is the squared distance, so the cutoff is 0.5 units.
            if (direction.sqrMagnitude < 0.25f) return false;   // 太近就不打
            direction.Normalize();

            if (_muzzleEffect != null)
                EffectManager.SimpleEffect(_muzzleEffect, origin, Util.QuaternionSafeLookRotation(direction), true);

            // For example, body damage 12 at 500% gives 60 per missile.
            float damage = body.damage * (DamagePercent / 100f);
            bool crit = Util.CheckRoll(body.crit, master);
            // Vector3.up is passed as the launch direction and target.gameObject as the victim;
            // the computed direction is used only for the distance check and the muzzle flash
            // rotation.
            MissileUtils.FireMissile(origin, body, default(ProcChainMask), target.gameObject,
                damage, crit, _projectilePrefab, DamageColorIndex.Default, Vector3.up, 0f, false);

            if (!_firstFireLogged)
            {
                _firstFireLogged = true;
                // Resolves the owner again only so the first-shot log can show both attack speeds.
                CharacterMaster ownerMaster = body.master != null ? OwnerMasterOf(body.master) : null;
                CharacterBody ownerBody = ownerMaster != null ? ownerMaster.GetBody() : null;
                Log(LogLevel.Info, "肩炮鱼叉：第一发已打出 —— 伤害 " + damage.ToString("0.##") + "（"
                    + DamagePercent.ToString("0") + "% × 攻击力 " + body.damage.ToString("0.##")
                    + "），基础间隔 " + Interval.ToString("0.##") + " 秒，实际间隔 " + IntervalFor(body).ToString("0.##") + " 秒。"
                    + "攻击速度：炮台自身 " + body.attackSpeed.ToString("0.##")
                    + (ownerBody != null ? "，主人 " + ownerBody.attackSpeed.ToString("0.##") : "（未找到主人）")
                    + "，生效比例 " + AttackSpeedScale.ToString("0.##") + "。");
            }
            return true;
        }

        /// <summary>
        /// Runs at most every 5 s of accumulated deltas; the first call prunes at once because the
        /// timer starts at 0.
        /// </summary>
        static void Prune(float delta)
        {
            _pruneTimer -= delta;
            if (_pruneTimer > 0f) return;
            _pruneTimer = 5f;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, float> kvp in _timers) if (!_present.Contains(kvp.Key)) stale.Add(kvp.Key);
            for (int i = 0; i < stale.Count; i++) _timers.Remove(stale[i]);
        }

        /// <summary>
        /// Same pattern as the mine class; each message owns its own flag.
        /// </summary>
        static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        /// <summary>
        /// Silent when Init never set a logger.
        /// </summary>
        static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
