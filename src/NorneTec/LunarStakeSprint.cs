/*
 * Changes False Son's alternate secondary, Lunar Stake, so it can be used while sprinting and
 * fires repeatedly while the key is held. The behaviour state itself is not patched. Instead, a
 * postfix on SkillCatalog.Init finds the Lunar Stake SkillDef by its activation state type, and
 * also the Lunar Spikes one for comparison. Each flag is then rewritten in place, and the old and
 * new values are logged. The per-flag options decide whether a flag is forced to false or left as
 * it is.
 */
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Skills;

namespace NorneTec
{
    /// <summary>
    /// False Son 替换技能「月之尖桩」(EntityStates.FalseSon.LunarStake) 也能在奔跑中使用，并支持长按连发。
    ///
    /// 实现：
    ///  1. 在 SkillCatalog.Init 之后扫描所有 SkillDef，按 activationState.stateType 找出
    ///     LunarStake 的 SkillDef，以及用来对照的 LunarSpikes 的 SkillDef。
    ///  2. 按配置改写 LunarStake 的 SkillDef 字段：
    ///     · canceledFromSprinting / cancelSprintingOnActivation / forceSprintDuringState → false（可奔跑）
    ///     · mustKeyPress → false（允许按住 M2 自动连发）
    /// </summary>
    public static class LunarStakeSprint
    {
        /// <summary>
        /// Shares the FalseSon section with the other False Son classes.
        /// </summary>
        private const string Section = "FalseSon";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _allowSprint;
        private static ConfigEntry<bool> _autoFire;
        private static ManualLogSource _log;

        /// <summary>
        /// Must run before Patch. Until it does, all three options read as on.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LunarStakeSprintEnabled", true,
                "替换 M2「月之尖桩」是否改成可以边跑边用、按住不放自动连发（和原装 M2「月之刺」一致）。");
            _allowSprint = cfg.Bind(Section, "LunarStakeAllowSprint", true,
                "月之尖桩是否允许在奔跑状态下使用（取消 canceledFromSprinting / cancelSprintingOnActivation）。");
            _autoFire = cfg.Bind(Section, "LunarStakeAutoFire", true,
                "月之尖桩是否允许按住 M2 不放时自动连发（取消 mustKeyPress）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [月之尖桩:原版未改动]";
            }
            return " [月之尖桩:"
                + (AllowSprint() ? "可奔跑中使用" : "奔跑限制保持原版")
                + "，" + (AutoFire() ? "长按自动连发" : "连发保持原版") + "]";
        }

        /// <summary>
        /// A null entry reads as true, so these are the defaults when Init has not run.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        private static bool AllowSprint() { return _allowSprint == null || _allowSprint.Value; }
        private static bool AutoFire() { return _autoFire == null || _autoFire.Value; }

        /// <summary>
        /// 改动只落在 SkillDef 字段上；不 patch EntityState。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "月之尖桩：按配置保持原版，不改 SkillDef。");
                return;
            }

            // The postfix takes effect only if SkillCatalog.Init runs after this patch is
            // installed. That is the point at which allSkillDefs is filled.
            MethodInfo catalogInit = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (catalogInit == null)
            {
                Log(LogLevel.Error, "月之尖桩补丁失败：取不到 SkillCatalog.Init。");
                return;
            }

            harmony.Patch(catalogInit, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(LunarStakeSprint), "SkillCatalogInitPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：SkillCatalog.Init <- SkillCatalogInitPostfix"
                + "（月之尖桩：可奔跑=" + (AllowSprint() ? "是" : "否")
                + "，长按连发=" + (AutoFire() ? "是" : "否") + "）");
        }

        /// <summary>
        /// Postfix：技能目录初始化完成后，从 allSkillDefs 里按 activationState.stateType 找出
        /// LunarStake 和 LunarSpikes 的 SkillDef，再按配置改写 4 个 flag。
        /// </summary>
        private static void SkillCatalogInitPostfix()
        {
            if (!IsEnabled)
            {
                return;
            }
            try
            {
                // Only the first def for each state type is kept. Later defs with the same state
                // type are ignored.
                RoR2.Skills.SkillDef stakeDef = null;
                RoR2.Skills.SkillDef lunarSpikesDef = null;
                foreach (RoR2.Skills.SkillDef def in RoR2.Skills.SkillCatalog.allSkillDefs)
                {
                    if (def == null)
                    {
                        continue;
                    }
                    System.Type stateType = null;
                    // Any exception while reading the activation state counts as "no state", and
                    // that def is skipped.
                    try
                    {
                        stateType = def.activationState.stateType;
                    }
                    catch (System.Exception)
                    {
                        stateType = null;
                    }
                    if (stateType == null)
                    {
                        continue;
                    }
                    // else-if means one def can fill at most one of the two slots.
                    if (stakeDef == null && stateType == typeof(EntityStates.FalseSon.LunarStake))
                    {
                        stakeDef = def;
                    }
                    else if (lunarSpikesDef == null && stateType == typeof(EntityStates.FalseSon.LunarSpikes))
                    {
                        lunarSpikesDef = def;
                    }
                }

                // Without the stake def nothing is written. A missing spikes def only changes the
                // log text, with the value false.
                if (stakeDef == null)
                {
                    Log(LogLevel.Warning, "月之尖桩：技能目录里没找到 LunarStake 的 SkillDef，没改动。");
                    return;
                }

                Log(LogLevel.Info,
                    "月之尖桩：找到 SkillDef「" + stakeDef.skillName + "」"
                    + "（" + stakeDef.skillNameToken + "）"
                    + (lunarSpikesDef != null ? "，对照月之刺「" + lunarSpikesDef.skillName + "」" : "，没找到月之刺做对照，按目标值直接写") + "。");

                // The spikes value is passed for logging only. The ref points at the field of the
                // shared SkillDef object, so the change reaches every body that uses this skill.
                ApplyFlag(stakeDef, "canceledFromSprinting",
                    lunarSpikesDef != null && lunarSpikesDef.canceledFromSprinting,
                    AllowSprint(), target: false, ref stakeDef.canceledFromSprinting);
                ApplyFlag(stakeDef, "cancelSprintingOnActivation",
                    lunarSpikesDef != null && lunarSpikesDef.cancelSprintingOnActivation,
                    AllowSprint(), target: false, ref stakeDef.cancelSprintingOnActivation);
                ApplyFlag(stakeDef, "forceSprintDuringState",
                    lunarSpikesDef != null && lunarSpikesDef.forceSprintDuringState,
                    AllowSprint(), target: false, ref stakeDef.forceSprintDuringState);
                ApplyFlag(stakeDef, "mustKeyPress",
                    lunarSpikesDef != null && lunarSpikesDef.mustKeyPress,
                    AutoFire(), target: false, ref stakeDef.mustKeyPress);
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Error, "月之尖桩补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// The new value is target when the option is on, and otherwise the current value, so a
        /// disabled option always logs "no change". For example, with on=true, target=false and
        /// field=true, the log reads "True → False" and the field becomes false.
        /// </summary>
        private static void ApplyFlag(RoR2.Skills.SkillDef def, string name, bool vanillaValue,
            bool on, bool target, ref bool field)
        {
            bool v = on ? target : field;
            if (field == v)
            {
                Log(LogLevel.Info,
                    "月之尖桩：SkillDef「" + def.skillName + "」" + name + " = " + v + "（无需改动）。");
                return;
            }
            Log(LogLevel.Info,
                "月之尖桩：SkillDef「" + def.skillName + "」" + name + " "
                + field + " → " + v + "（月之刺的原值是 " + vanillaValue + "）。");
            field = v;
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
