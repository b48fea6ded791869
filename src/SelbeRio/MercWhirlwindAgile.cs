/*
 * Makes the Mercenary skill whose token is MERC_SECONDARY_NAME copy three sprint flags from the
 * skill whose token is MERC_PRIMARY_NAME, so it treats sprinting the same way. Init binds the
 * switch. When the switch is on, Patch adds a postfix to SkillCatalog.Init, and that postfix edits
 * the SkillDef's fields directly once the catalog has run. _applied is set only after all three
 * flags are written, so a catalog init that hits an exception can be retried, while a successful
 * one is not repeated.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace SelbeRio
{
    /// <summary>
    /// 雇佣兵原装副武器「旋风斩」（skillNameToken = MERC_SECONDARY_NAME）加上「灵巧」，
    /// 使用时不打断奔跑：
    /// 在 SkillCatalog.Init 后缀里按 token 找到 M1（MERC_PRIMARY_NAME）和旋风斩的 SkillDef，
    /// 把旋风斩的 canceledFromSprinting / cancelSprintingOnActivation / forceSprintDuringState
    /// 改成 M1 的值（找不到 M1 时都写 false）。
    /// 找不到旋风斩或出异常就跳过，绝不动其他技能。
    /// </summary>
    internal static class MercWhirlwindAgile
    {
        private const string PrimaryToken = "MERC_PRIMARY_NAME";
        private const string SecondaryToken = "MERC_SECONDARY_NAME";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static bool _applied;

        /// <summary>
        /// Must run before Patch; otherwise IsEnabled treats the null entry as on.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "副武器.旋风斩", "Agile", true,
                "是否给雇佣兵原装 M2「旋风斩」加上「灵巧」：使用时不会打断奔跑（照雇佣兵 M1 的那套 SkillDef 设置对齐）。");
        }

        internal static string Summary()
        {
            // An unbound entry counts as enabled, so the tag is shown.
            return IsEnabled ? " [旋风斩:灵巧]" : "";
        }

        internal static void Patch(Harmony harmony)
        {
            // The switch is checked when patching, so turning it on later in the session adds no
            // postfix.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "旋风斩：按配置保持原版（会打断奔跑）。");
                return;
            }
            // SkillCatalog.Init is looked up by name; if it is missing, nothing is patched and
            // only an error is logged.
            MethodInfo target = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (target == null)
            {
                Log(LogLevel.Error, "旋风斩补丁失败：取不到 SkillCatalog.Init。");
                return;
            }
            // Not inside a try, so an exception from harmony.Patch reaches the caller.
            harmony.Patch(
                target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MercWhirlwindAgile), nameof(SkillCatalogInitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- MercWhirlwindAgile.SkillCatalogInitPostfix（旋风斩：对齐 M1 的灵巧设置）");
        }

        // ---------------- 补丁实现 ----------------

        private static void SkillCatalogInitPostfix()
        {
            // IsEnabled is checked again at run time, and _applied stops later catalog inits from
            // writing again.
            if (!IsEnabled || _applied)
            {
                return;
            }
            try
            {
                // 对照 = M1（MERC_PRIMARY_NAME），目标 = 旋风斩（MERC_SECONDARY_NAME）
                SkillDef m1 = FindByToken(PrimaryToken);
                // FindByToken returns the first match, so if several SkillDefs share a token, only
                // the earliest in allSkillDefs is used.
                SkillDef whirlwind = FindByToken(SecondaryToken);

                // A missing primary does not stop the edit; only a missing target skill does.
                if (whirlwind == null)
                {
                    Log(LogLevel.Warning, "旋风斩：技能目录里没找到 MERC_SECONDARY_NAME 的 SkillDef，没改动。");
                    return;
                }
                Log(LogLevel.Info, "旋风斩：找到 SkillDef「" + whirlwind.skillName + "」（" + whirlwind.skillNameToken + "）" + (m1 != null ? "，对照 M1「" + m1.skillName + "」" : "，没找到 M1 做对照，按目标值直接写") + "。");

                // m1 为 null 时三项都按 false 写。
                bool srcCanceled = m1 != null ? m1.canceledFromSprinting : false;
                // Example: with no primary found, all three sources are false, so a whirlwind flag
                // that was true becomes false.
                bool srcCancelSprint = m1 != null ? m1.cancelSprintingOnActivation : false;
                bool srcForceSprint = m1 != null ? m1.forceSprintDuringState : false;

                // The ref argument is the SkillDef's own field, so ApplyFlag writes straight into
                // the shared definition that every user of this skill reads.
                ApplyFlag(whirlwind, "canceledFromSprinting", srcCanceled, ref whirlwind.canceledFromSprinting);
                ApplyFlag(whirlwind, "cancelSprintingOnActivation", srcCancelSprint, ref whirlwind.cancelSprintingOnActivation);
                ApplyFlag(whirlwind, "forceSprintDuringState", srcForceSprint, ref whirlwind.forceSprintDuringState);

                // Only reached when no exception occurred, so a partial failure leaves _applied
                // false.
                _applied = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "旋风斩补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Linear scan with ordinal (case-sensitive, culture-free) comparison. Null entries are
        /// skipped, and a null catalog array returns null.
        /// </summary>
        private static SkillDef FindByToken(string token)
        {
            if (SkillCatalog.allSkillDefs == null)
            {
                return null;
            }
            foreach (SkillDef def in SkillCatalog.allSkillDefs)
            {
                if (def != null && string.Equals(def.skillNameToken, token, StringComparison.Ordinal))
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>
        /// Logs either "unchanged" or the old → new pair; for example, current True and target
        /// False logs "True → False".
        /// </summary>
        private static void ApplyFlag(SkillDef def, string name, bool target, ref bool field)
        {
            bool current = field;
            if (current == target)
            {
                Log(LogLevel.Info, "旋风斩：" + name + " = " + current + "（无需改动）。");
                return;
            }
            field = target;
            Log(LogLevel.Info, "旋风斩：" + name + " " + current + " → " + target + "。");
        }

        private static bool IsEnabled
        {
            // A null entry (Init not run) counts as enabled.
            get { return _enabled == null || _enabled.Value; }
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
