/*
 * Strips the overheal-to-barrier sentence from the healing beacon's skill description in the
 * Simplified Chinese and English string tables once the skill catalog can be read. Tick is polled
 * repeatedly and does the work at most once. It finds the first skill whose name identifies it as
 * the healing beacon, rewrites the description through LanguageAPI for each language, and then
 * latches _done.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;

namespace SparkleCaptainTweaks
{
    /// <summary>隊長 R「信標：治療」：從技能說明（中文與英文）中刪除「過量治療轉化為臨時屏障」的文本。
    /// 等技能目錄就緒後執行一次。</summary>
    internal static class CaptainHealBeaconText
    {
        private const string ZhSuffix = "过量治疗将转化为临时屏障。";
        private const string EnSuffix = "Overhealing is converted into temporary barrier.";
        private const string ZhName = "信标：治疗";
        private const string EnName = "Beacon: Healing";

        private static ManualLogSource _log;
        /// <summary>
        /// Latched after the first matching skill is handled or after any exception, so neither
        /// success nor failure is retried; it stays false while the catalog is null or has no
        /// match, and Tick keeps scanning.
        /// </summary>
        private static bool _done;

        internal static void Init(ManualLogSource log) => _log = log;

        internal static void Tick()
        {
            if (_done) return;
            try
            {
                IEnumerable<SkillDef> defs = SkillCatalog.allSkillDefs;
                // A null catalog is treated as not ready yet, and the next Tick tries again.
                if (defs == null) return;
                foreach (SkillDef def in defs)
                {
                    if (def == null || string.IsNullOrEmpty(def.skillDescriptionToken)) continue;
                    if (!IsHealingBeacon(def)) continue;
                    // Only the first matching definition is edited; the return below ends the loop
                    // even if neither language had the sentence.
                    _done = true;
                    string token = def.skillDescriptionToken;
                    bool zh = Remove(token, "zh-CN", ZhSuffix);
                    bool en = Remove(token, "en", EnSuffix);
                    Log(LogLevel.Message, "「信标：治疗」说明已删除溢出屏障文本（token " + token
                        + "，中文" + (zh ? "已删除" : "本就没有") + "，英文" + (en ? "已删除" : "本就没有") + "）。");
                    return;
                }
            }
            catch (Exception e)
            {
                _done = true;
                Log(LogLevel.Error, "删除「信标：治疗」说明文本时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Matches a substring of the display name in the current language, ordinal for the Chinese
        /// name and case-insensitive for the English one, and falls back to the exact name token
        /// when neither appears.
        /// </summary>
        private static bool IsHealingBeacon(SkillDef def)
        {
            string displayName = Language.GetString(def.skillNameToken);
            if (!string.IsNullOrEmpty(displayName))
            {
                if (displayName.IndexOf(ZhName, StringComparison.Ordinal) >= 0) return true;
                if (displayName.IndexOf(EnName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return string.Equals(def.skillNameToken, "CAPTAIN_SPECIAL_ALT1_NAME", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false without registering anything when the text equals the token, which is
        /// treated as having no translation, or when the sentence is absent. Only the first
        /// occurrence is removed and trailing whitespace is trimmed: "Heal allies. Overhealing is
        /// converted into temporary barrier." becomes "Heal allies."
        /// </summary>
        private static bool Remove(string token, string language, string suffix)
        {
            string text = Language.GetString(token, language);
            if (string.IsNullOrEmpty(text) || string.Equals(text, token, StringComparison.Ordinal)) return false;
            int index = text.IndexOf(suffix, StringComparison.Ordinal);
            if (index < 0) return false;
            string updated = text.Remove(index, suffix.Length).TrimEnd();
            LanguageAPI.Add(token, updated, language);
            return true;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
