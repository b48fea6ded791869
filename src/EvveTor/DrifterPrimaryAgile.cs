/*
 * Makes the Drifter's primary skill usable while sprinting by clearing the two sprint-cancel flags
 * on its SkillDef and appending the agile keyword token. TryApply does the work and is reached in
 * two ways: from a postfix on SkillCatalog.Init, and from Tick, which the host calls repeatedly
 * and which retries every 30th call. _applied stops both paths after the first success, so the
 * change is made once. Patch returns early when the setting is off, and both entry points check
 * IsEnabled again.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace EvveTor
{
    // =====================================================================================
    //  漂泊者 M1「钝击」（技能名 DRIFTER_PRIMARY_NAME）加上「灵巧」：使用时不打断奔跑。
    //  挂在 SkillCatalog.Init 上；若 Init 已经跑完，Tick() 里定期补扫。
    // =====================================================================================
    internal static class DrifterPrimaryAgile
    {
        private const string Section = "Drifter";
        private const string PrimaryToken = "DRIFTER_PRIMARY_NAME";
        private const string AgileKeyword = "KEYWORD_AGILE";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Once true, Tick and TryApply return at once.
        /// </summary>
        private static bool _applied;
        private static int _frames;

        /// <summary>
        /// Null before Init, so the feature counts as on by default.
        /// </summary>
        internal static bool IsEnabled => _enabled == null || _enabled.Value;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "PrimaryAgileEnabled", true,
                "是否给漂泊者 M1「钝击」加上「灵巧」：使用时不会打断奔跑。");
        }

        internal static string Summary()
        {
            return IsEnabled ? " [钝击:灵巧]" : "";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "漂泊者 M1：按配置保持原版（会打断奔跑）。");
                return;
            }

            var initOriginal = AccessTools.Method(typeof(SkillCatalog), "Init");
            // If Init isn't patched, Tick's retries are the only path that applies the change.
            if (initOriginal == null)
            {
                Log(LogLevel.Warning, "钝击灵巧：取不到 SkillCatalog.Init，改由 Tick 补扫。");
                return;
            }
            harmony.Patch(initOriginal, postfix: new HarmonyMethod(AccessTools.Method(typeof(DrifterPrimaryAgile), nameof(SkillCatalogInitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- DrifterPrimaryAgile.SkillCatalogInitPostfix（钝击：灵巧）");
        }

        private static void SkillCatalogInitPostfix()
        {
            TryApply();
        }

        // 还没改成功时，每 30 次调用补扫一次。
        internal static void Tick()
        {
            if (_applied || !IsEnabled) return;
            // The counter is incremented first and then tested: calls 1 to 29 return, call 30
            // retries, then calls 60, 90 and so on.
            if ((_frames = _frames + 1) % 30 != 0) return;

            TryApply();
        }

        private static void TryApply()
        {
            if (_applied || !IsEnabled) return;
            try
            {
                SkillDef primary = FindByToken(PrimaryToken);
                if (primary == null) return; // 可能还没装载，稍后 Tick 里重试

                primary.canceledFromSprinting = false;
                primary.cancelSprintingOnActivation = false;
                // The keyword is added only when absent, so it is never duplicated, and a null
                // array is treated as empty.
                if (primary.keywordTokens == null || Array.IndexOf(primary.keywordTokens, AgileKeyword) < 0)
                {
                    string[] old = primary.keywordTokens ?? new string[0];
                    // Arrays cannot grow, so a copy one element longer is built; for example [A,
                    // B] becomes [A, B, KEYWORD_AGILE].
                    string[] grown = new string[old.Length + 1];
                    Array.Copy(old, grown, old.Length);
                    grown[old.Length] = AgileKeyword;
                    primary.keywordTokens = grown;
                }
                // Set only after every edit has succeeded; if anything above throws, the catch
                // logs it and a later Tick tries again.
                _applied = true;
                Log(LogLevel.Info, "钝击「灵巧」已挂载：" + PrimaryToken + "（" + AgileKeyword + "，奔跑中可用、不打断奔跑）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "钝击改灵巧时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static SkillDef FindByToken(string token)
        {
            if (SkillCatalog.allSkillDefs == null) return null;
            foreach (var skillDef in SkillCatalog.allSkillDefs)
            {
                // Ordinal, case-sensitive match on the name token, and the first matching def
                // wins.
                if (skillDef != null && string.Equals(skillDef.skillNameToken, token, StringComparison.Ordinal))
                    return skillDef;
            }
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
