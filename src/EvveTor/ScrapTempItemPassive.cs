/*
 * Gives the Drifter survivor random temporary items so that, for each item tier, its temporary
 * items catch up with the scrap it carries. Init binds the config. Patch hooks a postfix onto
 * CharacterBody.Update. ApplyLanguage rewrites the passive description, and TryPatchPrefab points
 * the passive slot at the passive tokens. On each server-side update of a Drifter body, the
 * postfix builds the catalog pools once and skips the body while a combined scrap/temporary
 * signature is unchanged. Otherwise it compares each tier's scrap with the temporary items from
 * that tier's pool and grants the difference, capped per check. With the drop-list option on,
 * pools come from the current run's drop lists, with the catalog pools as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor
{
    /// <summary>
    /// 拾荒者新被动（挂在原被动槽位）：
    ///   若某稀有度的物品碎片数量 多于 同稀有度的临时物品数量，
    ///   就给你补该稀有度的随机临时物品，直到两者相等（每次检查有上限）。
    ///
    ///   例：3 个白色碎片，临时白色 1 个 → 本次补 2 个。
    ///       碎片 2 个、临时白色 2 个 → 不动。
    ///
    /// 实现：CharacterBody.Update 后置补丁，只在服务端、只对拾荒者生效。
    /// </summary>
    public static class ScrapTempItemPassive
    {
        // ---------- 级别 ----------
        // 0 白 / 1 绿 / 2 红 / 4 黄（跳过 3 月球档）
        private static readonly ItemTier[] Tiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss };

        /// <summary>
        /// Index-aligned with Tiers, so entry i is the scrap item for Tiers[i]; EnsurePools
        /// resolves them into _scrapIndices in this order, and the log lines read exactly four
        /// entries.
        /// </summary>
        private static readonly string[] ScrapItemNames =
        {
            "ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow"
        };

        // ---------- 配置节 / 角色 ----------
        private const string Section = "Drifter";
        /// <summary>
        /// IsDrifter matches this as a prefix of body.name, so spawned instances whose names extend
        /// it still count; TryPatchPrefab also uses it for the BodyCatalog lookup.
        /// </summary>
        private const string DrifterBodyName = "DrifterBody";

        // ---------- 原被动的 token ----------
        internal const string PassiveNameToken = "DRIFTER_PASSIVE_NAME";
        /// <summary>
        /// ApplyLanguage overwrites the text behind this token, and TryPatchPrefab assigns both
        /// tokens to the passive slot.
        /// </summary>
        internal const string PassiveDescriptionToken = "DRIFTER_PASSIVE_DESCRIPTION";

        // ---------- 运行态 ----------
        private static readonly List<ItemIndex>[] _pools = new List<ItemIndex>[Tiers.Length];
        /// <summary>
        /// Filled once by EnsurePools; a scrap item that cannot be found stays ItemIndex.None here.
        /// </summary>
        private static readonly ItemIndex[] _scrapIndices = new ItemIndex[Tiers.Length];
        /// <summary>
        /// Regenerating scrap adds to the green tier only, and to the signature total; it stays
        /// None when the catalog has no such item.
        /// </summary>
        private static ItemIndex _regeneratingScrapIndex = ItemIndex.None;
        /// <summary>
        /// Keyed weakly by body, so an entry goes away with its body; GetOrCreateValue starts a new
        /// box at 0, which equals the signature of a body with no scrap and no temporary items.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<int>> _lastSignatures
            = new ConditionalWeakTable<CharacterBody, StrongBox<int>>();
        /// <summary>
        /// Snapshot of the drop lists for _poolRun, rebuilt by PoolFor only when Run.instance is a
        /// different object.
        /// </summary>
        private static List<ItemIndex>[] _runPools;
        private static Run _poolRun;
        /// <summary>
        /// Makes the run-pool log appear once per process, not once per run.
        /// </summary>
        private static bool _loggedRunPools;
        /// <summary>
        /// Set only after the item catalog was available and all pools were filled, so a failed
        /// early attempt is retried on a later update.
        /// </summary>
        private static bool _poolsBuilt;
        /// <summary>
        /// Also set on the failure paths so TryPatchPrefab stops retrying once it has given up.
        /// </summary>
        private static bool _prefabPatched;

        // ---------- 配置 ----------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxGrants;
        private static ConfigEntry<bool> _excludeDropListBlacklist;
        private static ManualLogSource _log;
        /// <summary>
        /// Static and never reset, so grant diagnostics stop after DiagnosticCount entries for the
        /// whole process.
        /// </summary>
        private static int _diagCount;

        // ---------- 池子构建 ----------
        // 开：只从本局掉落表随机，并在旧池子里剔除带 ItemTag.IgnoreForDropList 的物品；
        // 关：读整个 ItemCatalog 建的旧池子。
        private static bool ExcludeDropListBlacklist
        {
            // Before Init binds the entry, the option reads as on, matching its bound default.
            get { return _excludeDropListBlacklist == null || _excludeDropListBlacklist.Value; }
        }

        /// <summary>
        /// Must run before Patch, otherwise IsEnabled sees a null entry and treats the feature as
        /// on.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "ScrapTempItemEnabled", true,
                "拾荒者新被动：某种稀有度的物品碎片多于同稀有度的临时物品时，补一件该稀有度的随机临时物品。");
            _maxGrants = cfg.Bind(Section, "ScrapTempItemMaxPerCheck", DefaultMaxGrantsPerCheck,
                "一次检查最多补几件临时物品（正常情况下不会触发这个上限）。");
            _excludeDropListBlacklist = cfg.Bind(Section, "PandoraExcludeDropListBlacklist", true,
                "潘多拉：只从本局掉落表（Run.availableTier*DropList，和打印机是同一张表）里随机，于是打印机出不了的那些物品（带 ItemTag.IgnoreForDropList 的、本局被禁的、DLC 没开的）都不会出。");
        }

        public static string Summary()
        {
            return IsEnabled
                ? " [碎片换临时物品:开]"
                : " [碎片换临时物品:关]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static int MaxGrantsPerCheck()
        {
            // A missing entry uses the default.
            int v = _maxGrants != null ? _maxGrants.Value : DefaultMaxGrantsPerCheck;
            // Zero or negative settings also fall back to 8, so the cap cannot switch granting
            // off.
            return v > 0 ? v : DefaultMaxGrantsPerCheck;
        }

        private const int DefaultMaxGrantsPerCheck = 8;
        private const int DiagnosticCount = 8;
        /// <summary>
        /// Position of ItemTier.Tier2 in Tiers, the tier that regenerating scrap is added to.
        /// </summary>
        private const int GreenIndex = 1;
        private const string RegeneratingScrapName = "RegeneratingScrap";

        // ---------- 描述润色 ----------

        public static void ApplyLanguage(bool choiceMode)
        {
            // In choice mode LanguageAPI is not touched, so the stock description stays.
            if (choiceMode)
            {
                Log(LogLevel.Info, "拾荒者被动：二选一模式，原被动描述保持原样。");
                return;
            }

            // 补足句只讲确定性的部分：碎片多于临时物品时补一件。
            const string line = " Additionally, whenever you carry more Item Scrap of a tier than temporary items of that tier, gain a random temporary item of that tier.";

            // Registers the English and zh-CN strings under the same token; both keep the stock
            // passive sentence and add the scrap rule.
            LanguageAPI.Add(PassiveDescriptionToken,
                "<style=cIsUtility>Recycle</style>. Gain stackable buffs by carrying <style=cIsUtility>Item Scrap</style>." + line,
                "en");
            LanguageAPI.Add(PassiveDescriptionToken,
                "<style=cIsUtility>回收</style>。携带<style=cIsUtility>物品碎片</style>时获得可叠加的增益。"
                + "此外，当某种稀有度的物品碎片数量多于该稀有度的临时物品数量时，获得一件该稀有度的<style=cIsTemporary>随机临时物品</style>。",
                "zh-CN");
            Log(LogLevel.Info, "拾荒者被动描述已覆盖：DRIFTER_PASSIVE_DESCRIPTION（图标沿用原被动）");
        }

        // ---------- 补丁 ----------

        public static void Patch(Harmony harmony)
        {
            // When disabled at patch time no hook is installed at all, so turning the option on
            // later has no effect until Patch runs again.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "拾荒者新被动：按配置保持原版。");
                return;
            }

            // Looked up by name; if it cannot be found, the feature stays inactive and an error is
            // logged.
            var update = AccessTools.Method(typeof(CharacterBody), "Update");
            if (update == null)
            {
                Log(LogLevel.Error, "拾荒者新被动补丁失败：取不到 CharacterBody.Update。");
                return;
            }

            harmony.Patch(update,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ScrapTempItemPassive), "UpdatePostfix")));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.Update <- UpdatePostfix（拾荒者：碎片换临时物品）");
        }

        /// <summary>
        /// Runs after every CharacterBody.Update, so the cheap filters come first and the per-tier
        /// loop runs only when the signature changes.
        /// </summary>
        private static void UpdatePostfix(CharacterBody __instance)
        {
            try
            {
                // Granting happens only on the server, since temporary items are server-side
                // inventory state.
                if (!IsEnabled || !NetworkServer.active)
                {
                    return; // 临时物品是 Inventory 的服务端状态
                }

                var body = __instance;
                if (body == null || !IsDrifter(body))
                {
                    return;
                }

                // 返回 false 时本轮不处理
                if (!DrifterPassiveChoice.Apply(body))
                {
                    return;
                }

                // Reached only after DrifterPassiveChoice.Apply returned true for this body.
                var inventory = body.inventory;
                if (inventory == null)
                {
                    return;
                }

                // Returns false until the item catalog is available, so granting waits for a later
                // update.
                if (!EnsurePools())
                {
                    return;
                }

                // The total over all scrap kinds feeds only the change signature; per-tier counts
                // are taken again in the loop below.
                int scrapTotal = 0;
                for (int i = 0; i < _scrapIndices.Length; i++)
                {
                    scrapTotal += inventory.GetItemCountEffective(_scrapIndices[i]);
                }
                if (_regeneratingScrapIndex != ItemIndex.None)
                {
                    scrapTotal += inventory.GetItemCountEffective(_regeneratingScrapIndex);
                }

                int tempTotal = inventory.GetTotalTempItemCount();
                // Packs both totals into one int: 3 scrap and 1 temporary item give 300001. Only a
                // change in either total triggers the tier loop.
                int signature = scrapTotal * 100000 + tempTotal;

                var box = _lastSignatures.GetOrCreateValue(body);
                if (box.Value == signature)
                {
                    return; // 状态没动，不做任何事
                }
                // Saved before granting; if the grants change the temporary total, the next update
                // sees a new signature and runs the loop again, which finishes a deficit larger
                // than the cap over later frames.
                box.Value = signature;

                for (int t = 0; t < Tiers.Length; t++)
                {
                    int scrapCount = inventory.GetItemCountEffective(_scrapIndices[t]);
                    if (t == GreenIndex && _regeneratingScrapIndex != ItemIndex.None)
                    {
                        // 再生碎片算作绿色碎片
                        scrapCount += inventory.GetItemCountEffective(_regeneratingScrapIndex);
                    }

                    var pool = PoolFor(t);
                    int tempCount = 0;
                    // Counts only temporary items that belong to this tier's current pool, so a
                    // temporary item outside the pool does not reduce the deficit.
                    for (int j = 0; j < pool.Count; j++)
                    {
                        tempCount += inventory.GetItemCountTemp(pool[j]);
                    }

                    // For example, 3 white scrap and 1 temporary white item give a deficit of 2;
                    // with 2 and 2 it is 0 and the tier is skipped.
                    int deficit = scrapCount - tempCount;
                    // An empty pool is skipped, which also keeps Random.Range below from being
                    // called with an empty range.
                    if (deficit <= 0 || pool.Count == 0)
                    {
                        continue;
                    }

                    int granted = 0;
                    // With a deficit of 12 and the default cap of 8, this check grants 8 and
                    // leaves 4 for a later update.
                    while (deficit > 0 && granted < MaxGrantsPerCheck())
                    {
                        // The integer Random.Range excludes its upper bound, so the index is
                        // always valid; the same item can be picked more than once.
                        var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                        inventory.GiveItemTemp(pick, 1f);
                        deficit--;
                        granted++;
                    }

                    // Logs only the first DiagnosticCount tiers that received grants, counted
                    // across all bodies.
                    if (granted > 0 && _diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Info,
                            string.Concat(
                                "拾荒者新被动 #", _diagCount, "：", Tiers[t], " 碎片 ", scrapCount,
                                " > 临时物品 ", tempCount, "，补了 ", granted, " 件（本次上限 ",
                                MaxGrantsPerCheck(), "），body=",
                                body.name, "。"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught and logged as a warning, so a failure that repeats
                // logs on each update instead of breaking CharacterBody.Update.
                Log(LogLevel.Warning, "拾荒者新被动异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------- 池子 ----------

        private static bool EnsurePools()
        {
            if (_poolsBuilt)
            {
                return true;
            }

            // Without this check allItemDefs could be read before the catalog is filled, leaving
            // empty pools marked as built.
            if (!ItemCatalog.availability.available)
            {
                return false; // 物品目录还没就绪，下次再来
            }

            // Fresh lists are made here, so the pools are filled exactly once, after _poolsBuilt
            // becomes true.
            for (int i = 0; i < _pools.Length; i++)
            {
                _pools[i] = new List<ItemIndex>();
            }

            // Read once at build time; changing the option later switches PoolFor between pools
            // but does not rebuild the catalog pools.
            bool excludeBlacklist = ExcludeDropListBlacklist;
            int[] excluded = new int[Tiers.Length];

            foreach (var def in ItemCatalog.allItemDefs)
            {
                if (def == null || def.hidden)
                {
                    continue;
                }

                string n = def.name ?? string.Empty;
                // Skips any item whose name contains "scrap" in any letter case, so the scrap
                // items themselves are never granted.
                if (n.IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue; // 碎片不收容碎片
                }

                bool blacklisted = excludeBlacklist && IsDropListBlacklisted(def);

                // Items whose tier is not in Tiers, such as lunar ones, match no slot and are
                // dropped.
                for (int t = 0; t < Tiers.Length; t++)
                {
                    if (def.tier != Tiers[t])
                    {
                        continue;
                    }

                    if (blacklisted)
                    {
                        // Blacklisted items are only counted for the log line below; they never
                        // enter the pool.
                        excluded[t]++;
                    }
                    else
                    {
                        _pools[t].Add(def.itemIndex);
                    }
                    break;
                }
            }

            // Scrap indices are resolved here too, so they share the catalog-ready condition with
            // the pools.
            for (int i = 0; i < ScrapItemNames.Length; i++)
            {
                _scrapIndices[i] = FindItemIndex(ScrapItemNames[i]);
            }
            _regeneratingScrapIndex = FindItemIndex(RegeneratingScrapName);

            _poolsBuilt = true;
            Log(LogLevel.Info,
                "拾荒者新被动：候选池 白" + _pools[0].Count + " / 绿" + _pools[1].Count
                + " / 红" + _pools[2].Count + " / 黄" + _pools[3].Count
                + "；碎片索引 白=" + _scrapIndices[0] + " 绿=" + _scrapIndices[1]
                + " 红=" + _scrapIndices[2] + " 黄=" + _scrapIndices[3]
                + "；再生碎片=" + _regeneratingScrapIndex);
            if (excludeBlacklist)
            {
                Log(LogLevel.Info, "拾荒者新被动：已剔除打印机黑名单物品（白" + excluded[0] + " / 绿" + excluded[1] + " / 红" + excluded[2] + " / 黄" + excluded[3] + "）。");
            }
            return true;
        }

        private static List<ItemIndex> PoolFor(int tier)
        {
            // 默认（开）用本局掉落表：和打印机共用同一张表。
            if (!ExcludeDropListBlacklist)
            {
                return _pools[tier];
            }

            // Without an active run, the catalog-wide pool for the tier is used.
            Run run = Run.instance;
            if (run == null)
            {
                return _pools[tier]; // 没有本局时用按整个物品目录建的池子
            }

            // The drop lists are copied once per Run instance, so changes to them later in the
            // same run are not picked up.
            if (run != _poolRun || _runPools == null)
            {
                BuildRunPools(run);
            }

            var runPool = _runPools[tier];
            // Falls back to the catalog pool when the run's list for this tier produced no usable
            // items.
            return runPool == null || runPool.Count == 0 ? _pools[tier] : runPool; // 本 tier 表为空则退回旧池
        }

        private static void BuildRunPools(Run run)
        {
            _poolRun = run;
            _runPools = new List<ItemIndex>[Tiers.Length];
            for (int t = 0; t < Tiers.Length; t++)
            {
                _runPools[t] = BuildRunPool(DropListForTier(run, t));
            }

            // Logged only for the first run of the process.
            if (!_loggedRunPools)
            {
                _loggedRunPools = true;
                Log(LogLevel.Info,
                    "拾荒者新被动：改用本局掉落表当池子（与打印机一致）白" + _runPools[0].Count + " / 绿" + _runPools[1].Count
                    + " / 红" + _runPools[2].Count + " / 黄" + _runPools[3].Count + "。");
            }
        }

        /// <summary>
        /// Maps a Tiers position to the run's drop list for that tier; other tiers return null,
        /// which BuildRunPool turns into an empty pool.
        /// </summary>
        private static List<PickupIndex> DropListForTier(Run run, int tier)
        {
            switch (Tiers[tier])
            {
                case ItemTier.Tier1: return run.availableTier1DropList;
                case ItemTier.Tier2: return run.availableTier2DropList;
                case ItemTier.Tier3: return run.availableTier3DropList;
                case ItemTier.Boss: return run.availableBossDropList;
            }
            return null;
        }

        /// <summary>
        /// Converts pickups to item indices and applies the same hidden and name-contains-scrap
        /// filters as EnsurePools.
        /// </summary>
        private static List<ItemIndex> BuildRunPool(List<PickupIndex> dropList)
        {
            var pool = new List<ItemIndex>();
            if (dropList == null)
            {
                return pool;
            }

            for (int i = 0; i < dropList.Count; i++)
            {
                PickupDef p = PickupCatalog.GetPickupDef(dropList[i]);
                if (p == null)
                {
                    continue;
                }

                ItemIndex ii = p.itemIndex;
                // Pickups that are not items, such as equipment, carry ItemIndex.None and are
                // dropped here.
                if (ii == ItemIndex.None)
                {
                    continue; // 表里可能混了非物品的 pickup
                }

                ItemDef d = ItemCatalog.GetItemDef(ii);
                if (d == null || d.hidden)
                {
                    continue;
                }

                string n = d.name ?? string.Empty;
                if (n.IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue; // 碎片不收容碎片
                }

                pool.Add(ii);
            }

            return pool;
        }

        /// <summary>
        /// True when any tag is ItemTag.IgnoreForDropList; an item with a null tag array counts as
        /// allowed.
        /// </summary>
        private static bool IsDropListBlacklisted(ItemDef def)
        {
            ItemTag[] tags = def.tags;
            if (tags == null)
            {
                return false;
            }

            for (int i = 0; i < tags.Length; i++)
            {
                if (tags[i] == ItemTag.IgnoreForDropList)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the catalog's exact lookup first, then a case-insensitive scan over every item
        /// name, and returns None with an error log if both fail.
        /// </summary>
        private static ItemIndex FindItemIndex(string itemName)
        {
            var index = ItemCatalog.FindItemIndex(itemName);
            if (index != ItemIndex.None)
            {
                return index;
            }

            foreach (var def in ItemCatalog.allItemDefs)
            {
                if (def != null && string.Equals(def.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return def.itemIndex;
                }
            }

            Log(LogLevel.Error, "拾荒者新被动：物品目录里找不到 " + itemName + "。");
            return ItemIndex.None;
        }

        // ---------- 原被动槽位 ----------

        /// <summary>挂载原被动槽位 skillNameToken / skillDescriptionToken。幂等。</summary>
        public static void TryPatchPrefab()
        {
            if (_prefabPatched)
            {
                return;
            }

            try
            {
                // Returns without setting _prefabPatched, so a later call tries again once the
                // body catalog is ready.
                if (!BodyCatalog.availability.available)
                {
                    return;
                }

                var drifter = BodyCatalog.FindBodyPrefab(DrifterBodyName);
                if (drifter == null)
                {
                    // A missing body marks the work as done, so the warning is not repeated on
                    // every call.
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 DrifterBody，被动槽位未改动。");
                    _prefabPatched = true;
                    return;
                }

                var locator = drifter.GetComponent<SkillLocator>();
                if (locator == null)
                {
                    Log(LogLevel.Error, "DrifterBody 上没有 SkillLocator，被动槽位未改动。");
                    _prefabPatched = true;
                    return;
                }

                var passive = locator.passiveSkill;

                // Only a passive with no icon gets one, namely the white scrap's pickup icon; an
                // existing icon is kept.
                if (passive.icon == null)
                {
                    var whiteScrapIndex = FindItemIndex(ScrapItemNames[0]);
                    if (whiteScrapIndex != ItemIndex.None)
                    {
                        var whiteScrapDef = ItemCatalog.GetItemDef(whiteScrapIndex);
                        passive.icon = whiteScrapDef != null ? whiteScrapDef.pickupIconSprite : null;
                    }
                }

                // In choice mode the passive's enabled flag is left as it is.
                if (!DrifterPassiveChoice.IsChoiceMode()) passive.enabled = true;
                passive.skillNameToken = PassiveNameToken;
                passive.skillDescriptionToken = PassiveDescriptionToken;
                // The edited passive is assigned back to the locator, and this assignment is what
                // applies the changes.
                locator.passiveSkill = passive;

                _prefabPatched = true;
                Log(LogLevel.Info,
                    "拾荒者被动槽位已更新：" + PassiveNameToken + " / " + PassiveDescriptionToken
                    + "，图标沿用原被动（" + (passive.icon != null) + "）。");
            }
            catch (Exception ex)
            {
                // Even after an exception the work is marked as done, so a failing patch is
                // attempted only once.
                _prefabPatched = true;
                Log(LogLevel.Error, "挂载拾荒者被动槽位异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------- 公共工具 ----------

        private static bool IsDrifter(CharacterBody body)
        {
            string name = body.name;
            // Case-sensitive ordinal prefix match; a body with an empty name never counts.
            return !string.IsNullOrEmpty(name) && name.StartsWith(DrifterBodyName, StringComparison.Ordinal);
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently until Init has supplied a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
