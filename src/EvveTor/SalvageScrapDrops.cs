/*
 * Two server-side changes for the Drifter body, each behind its own config switch.
 * SalvageScrapDrops brackets Salvage.DropTempItemServer with a prefix and postfix that raise and
 * lower a static flag. While the flag is up, a prefix on PickupDropTable.GeneratePickup swaps each
 * result for a scrap pickup picked by weighted roll, and lets the original method run whenever the
 * lookup or roll yields nothing. ScrapTempItemPassive postfixes CharacterBody.Update so that, on
 * the server, each tier's scrap count on a Drifter body is compared with the temporary items it
 * holds from that tier's pool, and the shortfall is granted as random temporary items. A per-body
 * signature in a ConditionalWeakTable skips that comparison on frames where the totals have not
 * changed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API.ContentManagement;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor
{
    /// <summary>
    /// 拾荒者 R「回收」：原版产出 4 个<b>随机</b>临时物品，现在产出 4 个<b>物品碎片</b>。
    ///
    /// 方法：用 Harmony 包住 <c>Salvage.DropTempItemServer</c>：前缀打开标记，后缀关掉标记；
    /// 标记打开期间，<c>PickupDropTable.GeneratePickup(Xoroshiro128Plus)</c> 的结果被换成按权重掷出的碎片。
    /// </summary>
    public static class SalvageScrapDrops
    {
        /// <summary>
        /// Same section name as ScrapTempItemPassive, so both classes' keys land in one config
        /// group.
        /// </summary>
        private const string Section = "Drifter";

        // 四种碎片的下标，与下面 ScrapNames 的顺序一致。
        private const int WhiteIndex = 0;
        private const int GreenIndex = 1;
        private const int YellowIndex = 2;
        private const int RedIndex = 3;

        // 默认权重：白 60 / 绿 25 / 黄 10 / 红 5，玩家可以在下面四个配置里改成任意权重。
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// These are relative weights summed in RollScrap, not percentages: 30/10/0/0 gives white
        /// 30/40 = 75% and green 25%.
        /// </summary>
        private static ConfigEntry<int> _whiteChance;
        private static ConfigEntry<int> _greenChance;
        private static ConfigEntry<int> _yellowChance;
        private static ConfigEntry<int> _redChance;

        private static ManualLogSource _log;
        /// <summary>
        /// Set only when all four scrap pickups resolve; until then Resolve repeats the full lookup
        /// on every roll.
        /// </summary>
        private static bool _resolved;

        // 标记当前是否正处在「拾荒者掷临时物品」的调用里。
        private static bool _inSalvage;
        /// <summary>
        /// Limits the confirmation log in GeneratePickupPrefix to the first replaced pickup of the
        /// process.
        /// </summary>
        private static bool _loggedOnce;

        /// <summary>
        /// Must run before Patch: with _enabled unbound, IsEnabled reads false and Patch installs
        /// nothing.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SalvageScrapDropsEnabled", true,
                "拾荒者的 R「回收」：原本产出 4 个随机临时物品，改成产出 4 个临时物品碎片（每一件单独掷：白 60% / 绿 25% / 黄 10% / 红 5%，比例可在下面四个配置里改）。");
            _whiteChance = cfg.Bind(Section, "SalvageScrapWhiteChance", 60,
                "「回收」每件碎片掷出白色的权重。");
            _greenChance = cfg.Bind(Section, "SalvageScrapGreenChance", 25,
                "「回收」每件碎片掷出绿色的权重。");
            _yellowChance = cfg.Bind(Section, "SalvageScrapYellowChance", 10,
                "「回收」每件碎片掷出黄色的权重。");
            _redChance = cfg.Bind(Section, "SalvageScrapRedChance", 5,
                "「回收」每件碎片掷出红色的权重。");
        }

        /// <summary>写进拾荒者 MOD 的扩展名后缀，便于在设置面板里一眼看出 MOD 是否生效。</summary>
        public static string Summary()
        {
            return IsEnabled ? " [回收:4 件临时碎片]" : " [回收:原版随机临时物品]";
        }

        private static bool IsEnabled
        {
            // False until Init binds the entry, the opposite default from
            // ScrapTempItemPassive.IsEnabled.
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>某个稀有度碎片的权重。index 的顺序见文件头四个常量。</summary>
        private static float Chance(int index)
        {
            // Fallbacks mirror the config defaults and apply only before Init; any index outside
            // 0..3 weighs 0.
            switch (index)
            {
                case WhiteIndex: return _whiteChance != null ? _whiteChance.Value : 60;
                case GreenIndex: return _greenChance != null ? _greenChance.Value : 25;
                case YellowIndex: return _yellowChance != null ? _yellowChance.Value : 10;
                case RedIndex: return _redChance != null ? _redChance.Value : 5;
                default: return 0f;
            }
        }

        public static void Patch(Harmony harmony)
        {
            // Read once at patch time: switching on later installs no hooks, while switching off
            // later is still honored inside GeneratePickupPrefix.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "拾荒者「回收」：按配置保持原版（随机临时物品）。");
                return;
            }

            var target = AccessTools.Method(typeof(EntityStates.Drifter.Salvage), "DropTempItemServer");
            if (target == null)
            {
                Log(LogLevel.Error, "拾荒者「回收」补丁失败：取不到 Salvage.DropTempItemServer。");
                return;
            }

            // 第二个补丁点是 PickupDropTable.GeneratePickup(Xoroshiro128Plus)：只在 DropTempItemServer 执行期间把返回值换成配置里的碎片。
            var generate = AccessTools.Method(typeof(PickupDropTable), "GeneratePickup", new Type[] {typeof(Xoroshiro128Plus)});
            // Both targets are resolved before either is patched, so a failed lookup leaves no
            // half-installed pair.
            if (generate == null)
            {
                Log(LogLevel.Error, "拾荒者「回收」补丁失败：取不到 PickupDropTable.GeneratePickup(Xoroshiro128Plus)。");
                return;
            }

            // The flag is true only between this prefix and postfix, so GeneratePickup calls made
            // anywhere else see it false and run unchanged.
            harmony.Patch(
                target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SalvageScrapDrops), nameof(DropPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SalvageScrapDrops), nameof(DropPostfix)))
            );
            harmony.Patch(
                generate,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SalvageScrapDrops), nameof(GeneratePickupPrefix)))
            );
            Log(LogLevel.Info, "补丁已挂载：Salvage.DropTempItemServer（标记）+ PickupDropTable.GeneratePickup（换成碎片）");
        }

        private static void DropPrefix()
        {
            _inSalvage = true;
        }

        private static void DropPostfix()
        {
            _inSalvage = false;
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original and hands back __result; returning
        /// true lets the original run and overwrite it, so every fallback path returns true.
        /// </summary>
        private static bool GeneratePickupPrefix(ref UniquePickup __result)
        {
            try
            {
                if (!IsEnabled || !_inSalvage) { return true; }

                PickupIndex scrap = RollScrap();
                // None means the catalogs are not ready or a scrap item is missing; this pickup
                // then keeps the original random temporary item.
                if (scrap == PickupIndex.none) { return true; }

                var pickup = new UniquePickup();
                pickup.pickupIndex = scrap;
                // Only pickupIndex and decayValue are set; every other UniquePickup field keeps
                // its default.
                pickup.decayValue = 1f;
                __result = pickup;

                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    Log(LogLevel.Info, "拾荒者「回收」：已改成产出临时物品碎片（白 " + Chance(WhiteIndex) + " / 绿 " + Chance(GreenIndex) + " / 黄 " + Chance(YellowIndex) + " / 红 " + Chance(RedIndex) + "，每件单独掷）。");
                }
                return false;
            }
            catch (Exception e)
            {
                // Returning true after an exception lets the original GeneratePickup supply the
                // item.
                Log(LogLevel.Warning, "拾荒者「回收」掷碎片异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>按权重掷出一块碎片；只掷一次，结果直接作为那件物品。</summary>
        private static PickupIndex RollScrap()
        {
            // Passing none up makes GeneratePickupPrefix fall back to the original pick.
            if (!Resolve()) { return PickupIndex.none; }

            float total = 0f;
            for (int i = 0; i < ScrapNames.Length; i++) { total += Chance(i); }
            // A zero or negative weight sum would give an empty range, so white is returned
            // outright.
            if (total <= 0f) { return _scrapPickups[WhiteIndex]; }

            // With 60/25/10/5 and roll 72: 72−60 = 12, then 12−25 = −13 < 0, so index 1, green, is
            // returned.
            float roll = UnityEngine.Random.Range(0f, total);
            for (int i = 0; i < ScrapNames.Length; i++)
            {
                roll -= Chance(i);
                if (roll < 0f) { return _scrapPickups[i]; }
            }
            // Reached when the roll equals the total exactly, since Unity's float Range can return
            // its maximum; the last index, red, is used.
            return _scrapPickups[ScrapNames.Length - 1];
        }

        // 顺序与文件头四个常量一致（白→绿→黄→红）；只在首次全部成功后缓存。
        private static readonly string[] ScrapNames = {"ScrapWhite", "ScrapGreen", "ScrapYellow", "ScrapRed"};
        /// <summary>
        /// Filled by Resolve; RollScrap reads it only after Resolve has returned true.
        /// </summary>
        private static readonly PickupIndex[] _scrapPickups = new PickupIndex[ScrapNames.Length];

        private static bool Resolve()
        {
            if (_resolved) { return true; }
            // Returns without touching _resolved, so a later roll tries again once both catalogs
            // are available.
            if (!PickupCatalog.availability.available || !ItemCatalog.availability.available) { return false; }

            bool ok = true;
            for (int i = 0; i < ScrapNames.Length; i++)
            {
                // Exact-name lookup first; the case-insensitive scan below runs only when it
                // fails.
                ItemIndex item = ItemCatalog.FindItemIndex(ScrapNames[i]);
                if (item == ItemIndex.none)
                {
                    // 按名字查不到时，再扫一次 ItemDef 本身兜底（忽略大小写）。
                    foreach (ItemDef def in ItemCatalog.allItemDefs)
                    {
                        if (def != null && string.Equals(def.name, ScrapNames[i], StringComparison.OrdinalIgnoreCase))
                        {
                            item = def.itemIndex;
                            break;
                        }
                    }
                }
                // A miss marks the attempt failed but the loop continues, so every missing name
                // gets its own warning.
                if (item == ItemIndex.none)
                {
                    ok = false;
                    Log(LogLevel.Warning, "拾荒者「回收」：物品目录里找不到 " + ScrapNames[i] + "。");
                    continue;
                }
                _scrapPickups[i] = PickupCatalog.FindPickupIndex(item);
                if (_scrapPickups[i] == PickupIndex.none)
                {
                    ok = false;
                    Log(LogLevel.Warning, "拾荒者「回收」：拿不到 " + ScrapNames[i] + " 的 PickupIndex。");
                }
            }
            // Partial success is not cached: the next roll repeats the whole lookup and its
            // warnings.
            _resolved = ok;
            return ok;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) { _log.Log(level, message); }
        }
    }

    /// <summary>
    /// 拾荒者新被动：任一稀有度的物品碎片多于同稀有度的临时物品时，免费补该稀有度的随机临时物品。
    ///
    /// 只在服务器上检查，挂在 CharacterBody.Update 的后缀上：每帧先算一次签名（碎片总数 × 100000 + 临时物品总数），
    /// 签名没变就立即返回；变了才逐稀有度比较碎片数与临时物品数，差多少补多少（每档每次检查有上限）。
    /// 签名按 CharacterBody 存在 ConditionalWeakTable 里，不占存档、不占 config。
    /// </summary>
    public static class ScrapTempItemPassive
    {
        private const string Section = "Drifter";
        /// <summary>
        /// Used both for the prefab lookup in TryPatchPrefab and the name-prefix test in IsDrifter.
        /// </summary>
        private const string DrifterBodyName = "DrifterBody";

        // 拾荒者被动槽位使用的两个语言键。
        internal const string PassiveNameToken = "DRIFTER_PASSIVE_NAME";
        internal const string PassiveDescriptionToken = "DRIFTER_PASSIVE_DESCRIPTION";

        // 四档稀有度：0 白 / 1 绿 / 2 红 / 3 黄，与 ScrapItemNames、_pools、_scrapIndices 的下标一致。
        private static readonly ItemTier[] Tiers = {ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss};
        /// <summary>
        /// Order follows Tiers (Tier1, Tier2, Tier3, Boss), so red precedes yellow here, unlike the
        /// white/green/yellow/red order in SalvageScrapDrops.
        /// </summary>
        private static readonly string[] ScrapItemNames = {"ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow"};
        // 再生碎片（Regenerating Scrap）：等价绿色碎片，计入绿色碎片数量
        private const string RegeneratingScrapName = "RegeneratingScrap";

        /// <summary>
        /// Also marks the tier whose scrap count includes RegeneratingScrap.
        /// </summary>
        private const int GreenIndex = 1;             // Tiers 数组里对应 1 的是绿色

        /// <summary>
        /// Cap per tier per check, not per frame total; four tiers can grant up to four times this
        /// in one check.
        /// </summary>
        private const int DefaultMaxGrantsPerCheck = 8;
        // 只给前几次补发写日志。
        private const int DiagnosticCount = 8;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxGrants;   // 每档每次检查最多补几件；≤0 时按默认值
        private static ConfigEntry<bool> _excludeDropListBlacklist;
        private static ManualLogSource _log;
        /// <summary>
        /// Counts logged grants across all bodies and runs; logging stops after DiagnosticCount.
        /// </summary>
        private static int _diagCount;

        // 本局掉落表对应的池子；换局时重建。
        private static List<ItemIndex>[] _runPools;
        /// <summary>
        /// Compared by reference in PoolFor to notice a new run and rebuild _runPools.
        /// </summary>
        private static Run _poolRun;
        private static bool _loggedRunPools;
        private static bool _poolsBuilt;
        private static bool _prefabPatched;

        // 从物品目录建的稀有度池（不含碎片与隐藏物品）。
        private static readonly List<ItemIndex>[] _pools = new List<ItemIndex>[Tiers.Length];
        // 碎片对应关系：白→ScrapWhite、绿→ScrapGreen(+Regenerating)、红→ScrapRed、黄→ScrapYellow，
        // 缓存 ItemIndex，避免每帧反复查 ItemCatalog。
        private static readonly ItemIndex[] _scrapIndices = new ItemIndex[Tiers.Length];
        /// <summary>
        /// Stays none when the item is missing; green then counts only ScrapGreen.
        /// </summary>
        private static ItemIndex _regeneratingScrapIndex = ItemIndex.none;

        /// <summary>
        /// Weak keys let destroyed bodies drop out of the table; the StrongBox lets UpdatePostfix
        /// update the stored signature in place.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterBody, System.Runtime.CompilerServices.StrongBox<int>> _lastSignatures =
            new System.Runtime.CompilerServices.ConditionalWeakTable<CharacterBody, System.Runtime.CompilerServices.StrongBox<int>>();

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

        // 默认开、可关。
        private static bool ExcludeDropListBlacklist
        {
            // True when Init has not run, so the run-drop-list pools are the default.
            get { return _excludeDropListBlacklist == null || _excludeDropListBlacklist.Value; }
        }

        public static string Summary()
        {
            return IsEnabled ? " [碎片换临时物品:开]" : " [碎片换临时物品:关]";
        }
        private static bool IsEnabled
        {
            // True when Init has not run, so the passive is on by default.
            get { return _enabled == null || _enabled.Value; }
        }
        private static int MaxGrantsPerCheck()
        {
            int v = _maxGrants != null ? _maxGrants.Value : DefaultMaxGrantsPerCheck;
            // A configured value of 0 or −3 falls back to 8.
            return v > 0 ? v : DefaultMaxGrantsPerCheck;
        }

        /// <summary>
        /// 二选一模式下保持原被动描述；否则给被动描述加上「碎片换临时物品」这一句（英文与中文）。
        /// </summary>
        public static void ApplyLanguage(bool choiceMode)
        {
            // In choice mode the description tokens are left as they are; otherwise both language
            // entries are replaced in full.
            if (choiceMode)
            {
                Log(LogLevel.Info, "拾荒者被动：二选一模式，原被动描述保持原样。");
                return;
            }

            const string mergeSuffixEn = " Additionally, whenever you carry more Item Scrap of a tier than temporary items of that tier, gain a random temporary item of that tier.";

            // The English text is the base description with mergeSuffixEn appended; the Chinese
            // text carries the same extra sentence written inline.
            R2API.LanguageAPI.Add(PassiveDescriptionToken, "<style=cIsUtility>Recycle</style>. Gain stackable buffs by carrying <style=cIsUtility>Item Scrap</style>." + mergeSuffixEn, "en");
            R2API.LanguageAPI.Add(PassiveDescriptionToken, "<style=cIsUtility>回收</style>。携带<style=cIsUtility>物品碎片</style>时获得可叠加的增益。此外，当某种稀有度的物品碎片数量多于该稀有度的临时物品数量时，获得一件该稀有度的<style=cIsTemporary>随机临时物品</style>。", "zh-CN");
            Log(LogLevel.Info, "拾荒者被动描述已覆盖：DRIFTER_PASSIVE_DESCRIPTION（图标沿用原被动）");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "拾荒者新被动：按配置保持原版。");
                return;
            }

            // Update runs every frame on every body, so the postfix puts its cheap checks first.
            var updateMethod = AccessTools.Method(typeof(CharacterBody), "Update");
            if (updateMethod == null)
            {
                Log(LogLevel.Error, "拾荒者新被动补丁失败：取不到 CharacterBody.Update。");
                return;
            }

            harmony.Patch(
                updateMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ScrapTempItemPassive), nameof(UpdatePostfix)))
            );
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.Update <- UpdatePostfix（拾荒者：碎片换临时物品）");
        }

        /// <summary>
        /// CharacterBody.Update 的后缀：只在服务器上、只对拾荒者身体生效；签名没变就直接返回，
        /// 变了就逐稀有度把「碎片数 − 该档临时物品数」补成随机临时物品。
        /// </summary>
        private static void UpdatePostfix(CharacterBody __instance)
        {
            try
            {
                // Clients return here; item grants happen only on the server.
                if (!IsEnabled || !NetworkServer.active) { return; }

                var body = __instance;
                if (body == null || !IsDrifter(body)) { return; }

                if (!DrifterPassiveChoice.Apply(body)) { return; }

                var inventory = body.inventory;
                if (inventory == null) { return; }

                // Returns until the item catalog is ready; no grants happen before the pools
                // exist.
                if (!EnsurePools()) { return; }

                int scrapTotal = 0;
                for (int i = 0; i < _scrapIndices.Length; i++)
                {
                    scrapTotal += inventory.GetItemCountEffective(_scrapIndices[i]);
                }
                if (_regeneratingScrapIndex != ItemIndex.none)
                {
                    scrapTotal += inventory.GetItemCountEffective(_regeneratingScrapIndex);
                }
                int tempTotal = inventory.GetTotalTempItemCount();
                // For example, 3 scrap and 1 temporary item give 300001; any change in either
                // total changes the signature.
                int signature = scrapTotal * 100000 + tempTotal;

                var lastSignature = _lastSignatures.GetOrCreateValue(body);
                // A new box starts at 0, so a body with no scrap and no temporary items returns
                // here on its first frame.
                if (lastSignature.Value == signature) { return; }
                // Stored before granting; the grants change tempTotal, so the next frame
                // recomputes, which lets grants held back by the cap arrive on later frames.
                lastSignature.Value = signature;

                for (int tier = 0; tier < Tiers.Length; tier++)
                {
                    int scrapCount = inventory.GetItemCountEffective(_scrapIndices[tier]);
                    if (tier == GreenIndex && _regeneratingScrapIndex != ItemIndex.none)
                    {
                        scrapCount += inventory.GetItemCountEffective(_regeneratingScrapIndex);
                    }

                    int tempCount = 0;
                    // Only temporary items in this tier's pool are counted; temporary items
                    // outside the pool, such as excluded ones, do not offset scrap.
                    List<ItemIndex> pool = PoolFor(tier);
                    for (int i = 0; i < pool.Count; i++)
                    {
                        tempCount += inventory.GetItemCountTemp(pool[i]);
                    }

                    int missing = scrapCount - tempCount;
                    // An empty pool has nothing to grant, so that tier is skipped even when scrap
                    // exceeds temporary items.
                    if (missing <= 0 || pool.Count == 0) { continue; }

                    int granted = 0;
                    // With 12 scrap, 2 temporary items and a cap of 8: 8 are granted now, the
                    // signature changes, and next frame 12 vs 10 grants the last 2.
                    while (missing > 0 && granted < MaxGrantsPerCheck())
                    {
                        ItemIndex item = pool[UnityEngine.Random.Range(0, pool.Count)];
                        inventory.GiveItemTemp(item, 1f);
                        missing--;
                        granted++;
                    }

                    // Logged only when something was granted, and only for the first
                    // DiagnosticCount such events.
                    if (granted > 0 && _diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Info, "拾荒者新被动 #" + _diagCount + "：" + Tiers[tier] + " 碎片 " + scrapCount + " > 临时物品 " + tempCount + "，补了 " + granted + " 件（本次上限 " + MaxGrantsPerCheck() + "），body=" + body.name + "。");
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "拾荒者新被动异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>从物品目录建四档候选池并缓存碎片索引；只建一次。</summary>
        private static bool EnsurePools()
        {
            // Built once per process; the blacklist switch is read only at this moment, so later
            // changes do not rebuild these pools.
            if (_poolsBuilt) { return true; }
            if (!ItemCatalog.availability.available) { return false; }

            for (int i = 0; i < Tiers.Length; i++)
            {
                _pools[i] = new List<ItemIndex>();
            }

            bool excludeBlacklist = ExcludeDropListBlacklist;
            int[] excluded = new int[Tiers.Length];
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (def == null || def.hidden) { continue; }
                // Any name containing "scrap", case-insensitive, is dropped, so scrap items
                // including RegeneratingScrap are never granted and never counted as temporary
                // items of a tier.
                if ((def.name ?? string.Empty).IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }

                bool blacklisted = excludeBlacklist && IsDropListBlacklisted(def);
                for (int tier = 0; tier < Tiers.Length; tier++)
                {
                    // An item has a single tier, so the loop breaks after its one match whether it
                    // was added or excluded.
                    if (def.tier != Tiers[tier]) { continue; }
                    if (blacklisted)
                    {
                        excluded[tier]++;
                        // Excluded items are only counted, for the log below.
                        break;
                    }
                    _pools[tier].Add(def.itemIndex);
                    break;
                }
            }

            // Scrap indices are cached here together with the pools, so per-frame counting never
            // queries the catalog by name.
            for (int i = 0; i < ScrapItemNames.Length; i++)
            {
                _scrapIndices[i] = FindItemIndex(ScrapItemNames[i]);
            }
            _regeneratingScrapIndex = FindItemIndex(RegeneratingScrapName);
            _poolsBuilt = true;

            Log(LogLevel.Info, "拾荒者新被动：候选池 白" + _pools[0].Count + " / 绿" + _pools[1].Count + " / 红" + _pools[2].Count + " / 黄" + _pools[3].Count
                + "；碎片索引 白=" + _scrapIndices[0] + " 绿=" + _scrapIndices[1] + " 红=" + _scrapIndices[2] + " 黄=" + _scrapIndices[3]
                + "；再生碎片=" + _regeneratingScrapIndex);
            if (excludeBlacklist)
            {
                Log(LogLevel.Info, "拾荒者新被动：已剔除打印机黑名单物品（白" + excluded[0] + " / 绿" + excluded[1] + " / 红" + excluded[2] + " / 黄" + excluded[3] + "）。");
            }
            return true;
        }

        /// <summary>取某档的候选池：开关开着且有本局时用本局掉落表，否则（或本局池为空时）用目录池。</summary>
        private static List<ItemIndex> PoolFor(int tier)
        {
            // With the switch off, the catalog pools are used, including IgnoreForDropList items.
            if (!ExcludeDropListBlacklist) { return _pools[tier]; }

            Run run = Run.instance;
            if (run == null) { return _pools[tier]; }

            // Rebuilt when Run.instance is a different object from the run the pools were built
            // for.
            if (!object.ReferenceEquals(run, _poolRun) || _runPools == null)
            {
                BuildRunPools(run);
            }

            List<ItemIndex> pool = _runPools != null ? _runPools[tier] : null;
            // An empty run list for a tier falls back to the catalog pool instead of granting
            // nothing.
            if (pool == null || pool.Count <= 0) { return _pools[tier]; }
            return pool;
        }

        private static void BuildRunPools(Run run)
        {
            _poolRun = run;
            _runPools = new List<ItemIndex>[Tiers.Length];
            for (int tier = 0; tier < Tiers.Length; tier++)
            {
                _runPools[tier] = BuildRunPool(DropListForTier(run, tier));
            }

            if (!_loggedRunPools)
            {
                _loggedRunPools = true;
                Log(LogLevel.Info, "拾荒者新被动：改用本局掉落表当池子（与打印机一致）白" + _runPools[0].Count + " / 绿" + _runPools[1].Count + " / 红" + _runPools[2].Count + " / 黄" + _runPools[3].Count + "。");
            }
        }

        private static List<PickupIndex> DropListForTier(Run run, int tier)
        {
            // Switches on the ItemTier value, so the order of Tiers decides which index maps to
            // which run list.
            switch (Tiers[tier])
            {
                case ItemTier.Tier1: return run.availableTier1DropList;
                case ItemTier.Tier2: return run.availableTier2DropList;
                case ItemTier.Tier3: return run.availableTier3DropList;
                case ItemTier.Boss: return run.availableBossDropList;
                default: return null;
            }
        }

        private static List<ItemIndex> BuildRunPool(List<PickupIndex> dropList)
        {
            var pool = new List<ItemIndex>();
            // A null drop list yields an empty pool, which PoolFor replaces with the catalog pool.
            if (dropList == null) { return pool; }

            for (int i = 0; i < dropList.Count; i++)
            {
                PickupDef pickupDef = PickupCatalog.GetPickupDef(dropList[i]);
                if (pickupDef == null) { continue; }

                ItemIndex itemIndex = pickupDef.itemIndex;
                // Pickups with no item index, such as non-item pickups, are skipped.
                if (itemIndex == ItemIndex.none) { continue; }

                ItemDef def = ItemCatalog.GetItemDef(itemIndex);
                if (def == null || def.hidden) { continue; }
                // Same hidden and name filters as EnsurePools, so run pools and catalog pools
                // exclude the same kinds of items.
                if ((def.name ?? string.Empty).IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }

                pool.Add(itemIndex);
            }
            return pool;
        }

        /// <summary>
        /// True only when the item carries ItemTag.IgnoreForDropList; a null tag array counts as
        /// not blacklisted.
        /// </summary>
        private static bool IsDropListBlacklisted(ItemDef def)
        {
            ItemTag[] tags = def.tags;
            if (tags == null) { return false; }
            for (int i = 0; i < tags.Length; i++)
            {
                if (tags[i] == ItemTag.IgnoreForDropList) { return true; }
            }
            return false;
        }

        private static ItemIndex FindItemIndex(string itemName)
        {
            ItemIndex index = ItemCatalog.FindItemIndex(itemName);
            if (index != ItemIndex.none) { return index; }

            // Case-insensitive fallback when the exact-name lookup finds nothing; the first
            // matching def wins.
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (def != null && string.Equals(def.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return def.itemIndex;
                }
            }

            Log(LogLevel.Warning, "拾荒者新被动：物品目录里找不到 " + itemName + "。");
            return ItemIndex.none;
        }

        /// <summary>
        /// 改写 DrifterBody prefab 的被动槽位：启用、换上本 MOD 的语言键；原被动没有图标时用白色碎片的图标。只做一次。
        /// </summary>
        public static void TryPatchPrefab()
        {
            // One-shot: later calls return at once after any attempt that set this flag.
            if (_prefabPatched) { return; }

            try
            {
                // Returns without setting the flag, so a later call retries once the body catalog
                // is ready.
                if (!BodyCatalog.availability.available) { return; }

                GameObject prefab = BodyCatalog.FindBodyPrefab(DrifterBodyName);
                if (prefab == null)
                {
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 DrifterBody，被动槽位未改动。");
                    // Permanent failures still set the flag so the warning is not repeated on
                    // every call.
                    _prefabPatched = true;
                    return;
                }

                SkillLocator skillLocator = prefab.GetComponent<SkillLocator>();
                if (skillLocator == null)
                {
                    Log(LogLevel.Error, "DrifterBody 上没有 SkillLocator，被动槽位未改动。");
                    _prefabPatched = true;
                    return;
                }

                SkillLocator.PassiveSkill passive = skillLocator.passiveSkill;
                // Only a missing icon is replaced; an existing passive icon is kept.
                if (passive.icon == null)
                {
                    ItemIndex scrapIndex = FindItemIndex(ScrapItemNames[0]);
                    if (scrapIndex != ItemIndex.none)
                    {
                        ItemDef scrapDef = ItemCatalog.GetItemDef(scrapIndex);
                        passive.icon = scrapDef != null ? scrapDef.pickupIconSprite : null;
                    }
                }
                passive.enabled = true;
                passive.skillNameToken = PassiveNameToken;
                passive.skillDescriptionToken = PassiveDescriptionToken;
                // The modified local is assigned back so the prefab's SkillLocator holds the new
                // values.
                skillLocator.passiveSkill = passive;
                _prefabPatched = true;

                Log(LogLevel.Info, "拾荒者被动槽位已更新：DRIFTER_PASSIVE_NAME / DRIFTER_PASSIVE_DESCRIPTION，图标沿用原被动（" + (passive.icon != null) + "）。");
            }
            catch (Exception e)
            {
                // An exception also marks the work done, so no further attempt is made.
                _prefabPatched = true;
                Log(LogLevel.Error, "挂载拾荒者被动槽位异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static bool IsDrifter(CharacterBody body)
        {
            var name = body.name;
            // A prefix test, so instance names that add a suffix to "DrifterBody" still match; the
            // comparison is ordinal and case-sensitive.
            return !string.IsNullOrEmpty(name) && name.StartsWith(DrifterBodyName, StringComparison.Ordinal);
        }

        private static void Log(LogLevel level, string message)
        {
            // Does nothing when called before Init supplies the logger.
            if (_log != null) { _log.Log(level, message); }
        }
    }
}
