/*
 * Adjusts several TREEBOT skill definitions after the skill catalog has loaded. A Harmony postfix
 * on SkillCatalog.Init walks SkillCatalog.allSkillDefs and matches entries by skillNameToken. For
 * the proliferation skill it clears cancelSprintingOnActivation and sets the cooldown, and for the
 * harvest skill it sets the cooldown. For every matched skill it swaps in the replacement
 * description token when that key resolves in the language table. Init should run before Patch so
 * the config entries and logger exist; without it the cooldown helpers fall back to built-in
 * defaults and logging is silent. Tick is a fallback that retries only the two cooldowns, and the
 * applied flags it shares with the postfix keep each cooldown written at most once.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace MidaRo
{
    // =====================================================================
    // REX 技能「校正」：按技能的 skillNameToken 锁定几个 TREEBOT_* 技能，
    // 修正三件事（都不删技能、不换 skill family）：
    //
    //   1) 说明文本：只在「目标键确实存在于语言表、而技能当前挂的不是它」时，
    //      把 skillDescriptionToken 改挂上去。
    //   2) 增殖生长 冷却：原版 6 秒，默认改为 12 秒（可配置）；命令：收割 冷却可配置，默认保持原版 6 秒。
    //   3) 增殖生长 取消「使用即打断奔跑」（灵巧）。
    //
    // 关于「灵巧」：把 SkillDef 的 `cancelSprintingOnActivation` 设为 false
    // 才会真正取消「使用即打断奔跑」。
    // =====================================================================
    internal static class RexSkillDefs
    {
        // ---- 校正目标：技能当前自带的 skillNameToken ----
        internal const string SecondaryNameToken     = "TREEBOT_SECONDARY_NAME";      // 种子弹幕
        internal const string SecondaryAlt1NameToken = "TREEBOT_SECONDARY_ALT1_NAME"; // 钻头
        internal const string UtilityAlt1NameToken   = "TREEBOT_UTILITY_ALT1_NAME";   // 树莓齐射
        internal const string UtilityAlt2NameToken   = "TREEBOT_UTILITY_ALT2_NAME";   // 增殖生长
        internal const string SpecialAlt1NameToken   = "TREEBOT_SPECIAL_ALT1_NAME";   // 命令：收割

        // ---- 冷却配置 ----
        private const float VanillaCooldown     = 6f;   // 原版（实测）= 不改
        /// <summary>
        /// Serves as the config default and also as the value Cooldown() returns if it is called
        /// before Init has bound the entry.
        /// </summary>
        private const float DefaultCooldown     = 12f;  // 增殖生长默认 12 秒
        /// <summary>
        /// Serves as the harvest config default and as the fallback HarvestCooldown() returns
        /// before Init.
        /// </summary>
        private const float HarvestDefaultCooldown = 6f; // 收割默认保持原版 6 秒

        private static ManualLogSource          _log;
        private static ConfigEntry<float>       _proliferationCooldown;
        private static ConfigEntry<float>       _harvestCooldown;
        /// <summary>
        /// Set once a cooldown has been handled. The postfix and Tick both check these flags, so a
        /// second catalog pass or a later Tick never writes that cooldown again.
        /// </summary>
        private static bool                     _cooldownApplied;
        private static bool                     _harvestCooldownApplied;
        private static bool                     _cooldownMissingLogged;   // 兜底找不到 token 只报一次
        private static bool                     _harvestCooldownMissingLogged;

        // ---------------------------------------------------------------------
        // Init：绑 config、设 logger。【不挂任何补丁、不碰游戏常量】。
        // ---------------------------------------------------------------------
        public static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // The value is read lazily through Cooldown(), so only the value present when the
            // postfix or Tick applies it takes effect.
            _proliferationCooldown = config.Bind(
                section: "Proliferation",
                key: "Cooldown",
                defaultValue: DefaultCooldown,
                description: "「增殖生长」的冷却时间（秒）。原版 6；默认 12。\n填 6 = 保持原版。");
            // This uses the same key name as proliferation under a separate section, so the two
            // entries coexist in one config file.
            _harvestCooldown = config.Bind(
                section: "Harvest",
                key: "Cooldown",
                defaultValue: HarvestDefaultCooldown,
                description: "「命令：收割」的冷却时间（秒）。1.4.9 起恢复原版 6 秒（此前默认 12）。\n" +
                             "填 0 或负数 = 保持原版冷却。");
        }

        // ---------------------------------------------------------------------
        // 供外部启动信息显示：只报「生效状态」，不做任何读游戏常量的操作。
        // ---------------------------------------------------------------------
        public static string Summary()
        {
            // Proliferation shows the fixed vanilla constant next to the clamped value from
            // Cooldown(), which reads 6s→12s with defaults. Harvest shows the clamped value, where
            // 0 means the vanilla interval is kept.
            return $" [技能表:增殖生长冷却 {VanillaCooldown:0}s→{Cooldown():0.##}s，" +
                   $"命令：收割冷却 {HarvestCooldown():0.##}s，按 token 校正说明文本]";
        }

        // ---------------------------------------------------------------------
        // Patch：给 SkillCatalog.Init 挂 Postfix，此时全部 TREEBOT_* SkillDef 都已就绪。
        // 任一问题都只记日志、不阻断启动。
        // ---------------------------------------------------------------------
        public static void Patch(Harmony harmony)
        {
            // AccessTools.Method yields null when the method is not found, so that case is logged
            // and the postfix is never installed. Tick can still apply the cooldowns later.
            var init = AccessTools.Method(typeof(SkillCatalog), "Init");
            if (init == null)
            {
                Log(LogLevel.Error, "技能表：取不到 SkillCatalog.Init，冷却与说明文本校正未挂载。");
                return;
            }

            try
            {
                // A postfix runs after the original Init body, which is why allSkillDefs is
                // already filled when SkillCatalogInitPostfix executes.
                harmony.Patch(
                    original: init,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(RexSkillDefs), nameof(SkillCatalogInitPostfix))));
                Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init <- RexSkillDefs.SkillCatalogInitPostfix（按 skillNameToken 校正冷却 / 说明文本）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"技能表补丁异常：{e.Message}");
            }
        }

        // ---------------------------------------------------------------------
        // SkillCatalog.Init 的 postfix：此时 allSkillDefs 已由原版 Init 填满，
        // 逐个匹配 TREEBOT_* 技能并打 EntityStateType 级日志，再施加冷却/描述校正。
        // ---------------------------------------------------------------------
        private static void SkillCatalogInitPostfix()
        {
            try
            {
                var defs = SkillCatalog.allSkillDefs;
                // This returns without touching the flags, so Tick remains free to apply the
                // cooldowns once the catalog exists.
                if (defs == null)
                {
                    Log(LogLevel.Warning, "技能表：SkillCatalog.allSkillDefs 还是空的，校正未执行。");
                    return;
                }

                int matched = 0;
                // Every def with a matching token is processed, so duplicates each get the agile
                // and description fixes. Because of the applied flags, only the first
                // proliferation def and the first harvest def get a cooldown.
                foreach (var def in defs)
                {
                    if (def == null) continue;
                    string token = def.skillNameToken;
                    if (token != SecondaryNameToken
                        && token != SecondaryAlt1NameToken
                        && token != UtilityAlt1NameToken
                        && token != UtilityAlt2NameToken
                        && token != SpecialAlt1NameToken) continue;

                    matched++;
                    Log(LogLevel.Info, $"REX 技能表：{token} → 状态 {StateTypeName(def)}，原说明 token {def.skillDescriptionToken}");

                    // Per-skill edits come first, then the description swap runs for all five
                    // tokens.
                    if (token == UtilityAlt2NameToken)   // 增殖生长
                    {
                        ApplyAgile(def);
                        ApplyCooldown(def);
                    }
                    else if (token == SpecialAlt1NameToken) // 命令：收割
                    {
                        ApplyHarvestCooldown(def);
                    }

                    ApplyDescriptionToken(def, token);
                }

                if (matched == 0)
                    Log(LogLevel.Warning, "技能表：没找到任何 TREEBOT_* 技能定义（技能表可能还没加载完）。");
            }
            catch (Exception e)
            {
                // An exception partway through leaves earlier defs modified and later ones
                // untouched. The error is only logged, so startup continues.
                Log(LogLevel.Warning, $"技能表校正异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        // ---- 灵巧：取消「使用即打断奔跑」（SkillDef.cancelSprintingOnActivation）----
        private static void ApplyAgile(SkillDef def)
        {
            // Returning when the flag is already false makes repeat calls change and log nothing.
            if (!def.cancelSprintingOnActivation) return;

            def.cancelSprintingOnActivation = false;
            Log(LogLevel.Info,
    $"增殖生长：取消「使用即打断奔跑」（灵巧）。");
        }

        // ---- 增殖生长 冷却 = _proliferationCooldown.Value ----
        private static void ApplyCooldown(SkillDef def)
        {
            // Only the first call writes. Any later def carrying the same token keeps its own
            // interval.
            if (_cooldownApplied) return;

            float want = Cooldown();
            float was  = def.baseRechargeInterval;

            // The write is unconditional. A config value of 0 comes back from Cooldown() as 0.1,
            // so the interval becomes 0.1 s.
            def.baseRechargeInterval = want;

            _cooldownApplied = true;
            Log(LogLevel.Info,
    $"增殖生长 冷却：{was:0.##}s → {want:0.##}s。");
        }

        private static void ApplyHarvestCooldown(SkillDef def)
        {
            if (_harvestCooldownApplied) return;
            float want = HarvestCooldown();
            float was  = def.baseRechargeInterval;
            // A zero or negative config value reaches here as 0, which skips the write but still
            // marks the cooldown applied. The vanilla interval stays, and Tick will not retry.
            if (want > 0f)
            {
                def.baseRechargeInterval = want;
            }

            _harvestCooldownApplied = true;
            Log(LogLevel.Info,
                $"命令：收割 冷却：{was:0.##}s → {(want > 0f ? want.ToString("0.##") + "s" : was.ToString("0.##") + "s（保持原版）")}。");
        }

        private static float Cooldown()
        {
            if (_proliferationCooldown == null) return DefaultCooldown;
            float v = _proliferationCooldown.Value;
            // Values are clamped to a floor of 0.1: -5 becomes 0.1, 0.05 becomes 0.1, and 12 stays
            // 12.
            return v > 0.1f ? v : 0.1f;   // 配置里填个 0 或负数也不至于把冷却彻底归零得离谱
        }

        private static float HarvestCooldown()
        {
            if (_harvestCooldown == null) return HarvestDefaultCooldown;
            float v = _harvestCooldown.Value;
            // Negatives collapse to 0, which ApplyHarvestCooldown reads as "keep vanilla".
            return v > 0f ? v : 0f;
        }

        // ---------------------------------------------------------------------
        // Tick：兜底。补丁已生效后两项冷却都已施加，这里直接返回；
        // 否则按 token 遍历 allSkillDefs 补施加冷却，找不到时各报一次。
        // ---------------------------------------------------------------------
        internal static void Tick()
        {
            // After both cooldowns are handled, or while the catalog is still null, this check is
            // the only cost of calling Tick repeatedly.
            if ((_cooldownApplied && _harvestCooldownApplied) || SkillCatalog.allSkillDefs == null) return;

            try
            {
                foreach (var def in SkillCatalog.allSkillDefs)
                {
                    if (def == null) continue;
                    // A def carries only one name token, so the else-if just picks which helper
                    // applies.
                    if (!_cooldownApplied && def.skillNameToken == UtilityAlt2NameToken)
                    {
                        ApplyCooldown(def);
                    }
                    else if (!_harvestCooldownApplied && def.skillNameToken == SpecialAlt1NameToken)
                    {
                        ApplyHarvestCooldown(def);
                    }
                    // Stops scanning as soon as both cooldowns are handled.
                    if (_cooldownApplied && _harvestCooldownApplied) break;
                }

                // Each missing-token warning is logged at most once, even though Tick may keep
                // running while the token is absent.
                if (!_cooldownApplied && !_cooldownMissingLogged)
                {
                    _cooldownMissingLogged = true;
                    Log(LogLevel.Warning, "增殖生长 冷却：技能表里找不到 TREEBOT_UTILITY_ALT2_NAME，冷却没改。");
                }
                if (!_harvestCooldownApplied && !_harvestCooldownMissingLogged)
                {
                    _harvestCooldownMissingLogged = true;
                    Log(LogLevel.Warning, "命令：收割 冷却：技能表里找不到 TREEBOT_SPECIAL_ALT1_NAME，冷却没改。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"REX 冷却兜底异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        // ---------------------------------------------------------------------
        // 校正1：按 token 守卫挂上「有真实 key 的」description token。
        // 只在目标 key 确实存在于语言表、且技能当前不挂它时才改（没 key 就保留原说明 token），
        // 幂等。
        // ---------------------------------------------------------------------
        private static void ApplyDescriptionToken(SkillDef def, string nameToken)
        {
            string want = null;
            if      (nameToken == SecondaryNameToken)     want = "SST_TREEBOT_SEEDBARRAGE_DESC";
            else if (nameToken == UtilityAlt1NameToken) want = "SST_TREEBOT_BRAMBLEVOLLEY_DESC";
            else if (nameToken == SecondaryAlt1NameToken) want = "SST_TREEBOT_DRILL_DESC";
            else if (nameToken == UtilityAlt2NameToken)   want = "SST_TREEBOT_PROLIFERATION_DESC";
            else if (nameToken == SpecialAlt1NameToken) want = "SST_TREEBOT_HARVEST_DESC";
            if (string.IsNullOrEmpty(want)) return;
            // A def already using the target key is left alone, so repeated catalog passes make no
            // further changes.
            if (def.skillDescriptionToken == want) return;   // 已正确，幂等

            string desc;
            // Language.GetString returning the key itself or an empty string counts as a missing
            // key. A thrown exception is treated the same way.
            try { desc = Language.GetString(want); }
            catch (Exception) { desc = null; }

            // For example, if GetString("SST_TREEBOT_DRILL_DESC") returns that same text, the
            // skill keeps its current description token.
            if (desc == want || string.IsNullOrEmpty(desc))
            {
                // 语言表里没这个键 → 写上只会裸 token。保留原说明 token。
                Log(LogLevel.Warning, $"REX 技能表：{want} 还没进语言表，先保留原说明 token {def.skillDescriptionToken}。");
                return;
            }

            string from = def.skillDescriptionToken;
            def.skillDescriptionToken = want;
            Log(LogLevel.Info, $"REX 技能表：{nameToken} 说明 token {from} → {want}");
        }

        private static string StateTypeName(SkillDef def)
        {
            try
            {
                // A null stateType is reported as unresolved, and any exception as a read failure,
                // so this log detail never aborts the postfix.
                var t = def.activationState.stateType;
                return t != null ? t.FullName : "（未解析）";
            }
            catch (Exception) { return "（读取失败）"; }
        }

        private static void Log(LogLevel level, string message)
        {
            // The null-conditional operator lets every method log safely, silently doing nothing
            // before Init.
            _log?.Log(level, message);
        }
    }
}
