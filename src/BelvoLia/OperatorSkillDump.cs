/*
 * Logs every skill definition whose name token starts with DRONETECH_, once the skill catalog has
 * finished initializing. Init binds the toggle, and Patch attaches a postfix to SkillCatalog.Init
 * only while that toggle is on. The postfix walks SkillCatalog.allSkillDefs and writes one line
 * per matching skill, then a line with the total. It only reads and logs, and it changes no game
 * data.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace BelvoLia
{
    // 操作员技能数据诊断 / 技能清单打印。
    //
    // Patch() 只挂一个 SkillCatalog.Init 的 Postfix，
    // 在 SkillDef 集合定稿后遍历打印所有 token 以 DRONETECH_ 开头的技能（token / 状态类 / 冷却 / 层数 / 是否需要按键）。
    public static class OperatorSkillDump
    {
        private const string Section = "Operator";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "OperatorSkillDumpEnabled", true,
                "是否在日志里打印操作员的技能清单（token / 状态类 / 冷却 / 层数），用来核对技能定位。");
        }

        public static string Summary()
        {
            // Returns an empty string, so this feature adds no text to a summary.
            return string.Empty;
        }

        private static bool IsEnabled
        {
            // A missing entry counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                return;
            }
            var target = AccessTools.Method(typeof(RoR2.Skills.SkillCatalog), "Init");
            if (target == null)
            {
                Log(LogLevel.Error, "操作员技能清单：取不到 SkillCatalog.Init。");
                return;
            }
            // Passing null as the prefix attaches only a postfix, so the dump runs after Init has
            // filled allSkillDefs.
            harmony.Patch(target, null, new HarmonyMethod(typeof(OperatorSkillDump), nameof(InitPostfix)));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- InitPostfix（打印操作员技能清单）");
        }

        // 操作员技能清单打印（token / 冷却 / 状态类 / 条件旗标），用于核对技能定位。
        private static void InitPostfix()
        {
            try
            {
                // Counts matching skills only; it numbers each log line starting at 1 and gives
                // the final total.
                int n = 0;
                foreach (var def in RoR2.Skills.SkillCatalog.allSkillDefs)
                {
                    // Null entries, empty tokens and tokens with another prefix are skipped; the
                    // comparison ignores case, so dronetech_ also matches.
                    if (def == null || string.IsNullOrEmpty(def.skillNameToken) ||
                        !def.skillNameToken.StartsWith("DRONETECH_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    n++;
                    string state = "<无>";
                    // A skill with no activation state has a null stateType, and reading Name from
                    // it would throw, so the placeholder stays.
                    if (def.activationState.stateType != null)
                    {
                        state = def.activationState.stateType.Name;
                    }
                    Log(LogLevel.Info,
                        "操作员技能 #" + n + "：" + def.skillNameToken +
                        " | 状态=" + state +
                        " | 冷却=" + def.baseRechargeInterval.ToString("0.###") +
                        " | 层数=" + def.rechargeStock +
                        " | 需要按键=" + def.mustKeyPress);
                }
                Log(LogLevel.Info, "操作员技能清单打印完毕，共 " + n + " 条。");
            }
            catch (Exception ex)
            {
                // Any exception ends the listing part-way and is logged as a warning instead of
                // escaping into SkillCatalog.Init.
                Log(LogLevel.Warning, "操作员技能清单异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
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
