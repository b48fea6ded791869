/*
 * Edits the Frenzied Leap SkillDef in place, setting its recharge interval and max stock and, if
 * configured, adding the heavy keyword. Init binds the config, and Patch installs a postfix on
 * SkillCatalog.Init. That postfix looks up the definition through the shared token search and,
 * failing that, scans every catalog entry with IsFrenziedLeap. The found SkillDef object is
 * changed directly, so anything that uses it reads the new values. Errors are logged and
 * swallowed, leaving the definition as it was at the point of failure.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace SelsaNex
{
    // 狂躁跳跃 = altUtilitySkill（Acrid 的 Shift 替代技能）。改它的 SkillDef：冷却、库存上限，
    // 并按配置追加「重型」关键字。
    //
    // 把「改参数」接到 SkillCatalog.Init 之后，而不是在 Awake 里直接找：替代技能 / 怪物技能的 SkillDef
    // 在内容加载完成时才就绪。
    public static class FrenziedLeapSkillDef
    {
        private const string Section = "Acrid";

        // 原版狂躁跳跃的名字 token。
        private const string NameToken = "CROCO_UTILITY_ALT1_NAME";

        // 原版 10 秒 → 改成 6 秒（此处）
        private const float DefaultRechargeInterval = 6f;

        /// <summary>
        /// Becomes baseMaxStock on the skill.
        /// </summary>
        private const int DefaultMaxStock = 2;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _rechargeInterval;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<bool> _heavyKeyword;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "FrenziedLeapSkillDefEnabled", true,
                "是否调整「狂躁跳跃」（Shift 替代技能）的冷却时间、初始充能层数与关键字。");
            _rechargeInterval = cfg.Bind(Section, "FrenziedLeapRechargeInterval", DefaultRechargeInterval,
                "「狂躁跳跃」的冷却时间（秒），原版 10 秒。");
            _maxStock = cfg.Bind(Section, "FrenziedLeapMaxStock", DefaultMaxStock,
                "「狂躁跳跃」的初始充能层数，原版 2 层。");
            _heavyKeyword = cfg.Bind(Section, "FrenziedLeapHeavyKeyword", true,
                "是否给「狂躁跳跃」挂上「重型」关键字（界面悬停时显示「移动速度越快，技能造成伤害越高」）。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [狂躁跳跃:原版 10s/2层]";
            return " [狂躁跳跃:" + Interval().ToString("0.##") + "s/" + Stock().ToString()
                + "层" + (HeavyKeyword() ? "/重型" : "") + "]";
        }

        /// <summary>
        /// Reads as enabled while Init has not bound the entry.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float Interval()
        {
            float value = _rechargeInterval != null ? _rechargeInterval.Value : DefaultRechargeInterval;
            // Non-positive intervals fall back to 6, so a configured 0 or -3 becomes 6 seconds.
            return value > 0f ? value : DefaultRechargeInterval;
        }

        private static int Stock()
        {
            int value = _maxStock != null ? _maxStock.Value : DefaultMaxStock;
            // Zero is kept as configured, while negative values fall back to 2.
            return value >= 0 ? value : DefaultMaxStock;
        }

        private static bool HeavyKeyword()
        {
            return _heavyKeyword == null || _heavyKeyword.Value;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "狂躁跳跃技能定义：按配置保持原版（10 秒 / 2 层）。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (target == null)
            {
                Log(LogLevel.Error, "狂躁跳跃技能定义补丁失败：取不到 SkillCatalog.Init。");
                return;
            }

            var postfix = new HarmonyMethod(AccessTools.Method(typeof(FrenziedLeapSkillDef), nameof(SkillCatalogInitPostfix)));
            // A postfix runs after the catalog has finished loading, when the SkillDef can be
            // found.
            harmony.Patch(target, postfix: postfix);
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- FrenziedLeapSkillDef.SkillCatalogInitPostfix（狂躁跳跃 → "
                + Interval().ToString("0.##") + " 秒 / " + Stock().ToString() + " 层" + (HeavyKeyword() ? " / 挂「重型」关键字" : "") + "）");
        }

        private static void SkillCatalogInitPostfix()
        {
            // Checked again here because the config may have been switched off between patching
            // and catalog initialization.
            if (!IsEnabled) return;
            try
            {
                SkillDef target = RallaTra.Shared.SkillShared.FindSkillDef(NameToken);
                if (target == null)
                {
                    // 按 token 找不到时，遍历技能目录逐个判断
                    foreach (SkillDef def in SkillCatalog.allSkillDefs)
                    {
                        // The first matching definition in catalog order is used, and the scan
                        // stops there.
                        if (def != null && IsFrenziedLeap(def))
                        {
                            target = def;
                            break;
                        }
                    }
                }

                if (target == null)
                {
                    Log(LogLevel.Warning, "狂躁跳跃技能定义：技能目录里没找到「狂躁跳跃」的 SkillDef，没改动。");
                    return;
                }

                // The old values are kept only for the log line, since the fields are overwritten
                // right after.
                float oldInterval = target.baseRechargeInterval;
                int oldStock = target.baseMaxStock;
                target.baseRechargeInterval = Interval();
                target.baseMaxStock = Stock();
                // AddKeyword is called only when the option is on. Its result decides whether the
                // log reports the keyword as added.
                bool keywordAdded = HeavyKeyword() && RallaTra.Shared.SkillShared.AddKeyword(target, "KEYWORD_HEAVY");

                Log(LogLevel.Info, "狂躁跳跃技能定义：SkillDef「" + target.skillName + "」（" + target.skillNameToken + "）冷却 "
                    + oldInterval.ToString("0.##") + "s → " + target.baseRechargeInterval.ToString("0.##") + "s，初始充能 "
                    + oldStock.ToString() + " → " + target.baseMaxStock.ToString() + " 层"
                    + (keywordAdded ? "，已挂「重型」关键字" : "") + "。");
            }
            catch (Exception ex)
            {
                // A failure partway through can leave interval and stock already changed.
                Log(LogLevel.Error, "狂躁跳跃技能定义补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool IsFrenziedLeap(SkillDef def)
        {
            string token = null;
            try
            {
                // The token is read inside a try, so a definition that throws here falls through
                // to the state-type check.
                token = def.skillNameToken;
            }
            catch (Exception)
            {
                token = null;
            }

            // A case-insensitive substring test, so any token containing the name token also
            // matches.
            if (!string.IsNullOrEmpty(token) && token.IndexOf(NameToken, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // 再按激活状态的类型名判断
            try
            {
                // Second test: any activation state whose type name contains ChainableLeap counts
                // as Frenzied Leap.
                Type stateType = def.activationState.stateType;
                if (stateType != null && stateType.Name.IndexOf("ChainableLeap", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
