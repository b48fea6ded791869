/*
 * Replaces what Salvage.DropTempItemServer drops with a conversion: one held item, with scrap
 * preferred, is removed and a random item of the same tier is thrown out as a pickup droplet.
 * Patch installs a Harmony prefix only when the config entry is on. That prefix returns false so
 * the original drop is skipped, and returns true to fall back to it on the client, when disabled,
 * or when an exception is thrown. PickSource chooses what to consume and RollReplacement chooses
 * what to drop. Both share one RNG seeded per call and both filter the ItemCatalog with the same
 * tag and pickup rules.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Drifter;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor {
  internal static class SalvageConvert {
    private const string Section = "Drifter";
    /// <summary>
    /// Stays null until Init runs, and IsEnabled treats null as enabled, so Init must run before
    /// Patch for the default of false to take effect.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _log;

    /// <summary>
    /// Salvage states already converted. A second DropTempItemServer call on the same state skips
    /// the original without consuming another item.
    /// </summary>
    private static readonly HashSet<Salvage> _handled = new HashSet<Salvage>();
    /// <summary>
    /// Names treated as scrap: they are the items PickSource consumes first, and they are kept out
    /// of the replacement pool.
    /// </summary>
    private static readonly string[] ScrapNames = { ScrapWhite, ScrapGreen, ScrapYellow, ScrapRed };
    private const string ScrapWhite = "ScrapWhite";
    private const string ScrapGreen = "ScrapGreen";
    private const string ScrapYellow = "ScrapYellow";
    private const string ScrapRed = "ScrapRed";

    /// <summary>
    /// Both flags stay set for the life of the process, so each message is logged once at most.
    /// </summary>
    private static bool _loggedOnce;
    private static bool _noCandidateLogged;

    internal static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

    internal static void Init(ConfigFile config, ManualLogSource log) {
      _log = log;
      _enabled = config.Bind(Section, "SalvageConvertEnabled", false,
        "是否把 R「打捞」改成「随机转化身上 1 件物品为同品质的另一件，以掉落物形式出现」（优先消耗物品碎片）。默认关 = R 走原版（吐 4 个物品，见 SalvageRentalItemsEnabled）。");
    }

    internal static string Summary() {
      return IsEnabled ? " [打捞:转化1件同品质物品]" : " [打捞:原版临时物品]";
    }

    internal static void Patch(Harmony harmony) {
      if (!IsEnabled) {
        Log(LogLevel.Info, "漂泊者「打捞」：按配置保持原版，不挂补丁。");
        return;
      }
      System.Reflection.MethodInfo target = AccessTools.Method(typeof(Salvage), "DropTempItemServer");
      if (target == null) {
        Log(LogLevel.Error, "漂泊者「打捞」补丁失败：取不到 Salvage.DropTempItemServer。");
        return;
      }
      harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(SalvageConvert), "DropTempItemServerPrefix")));
      Log(LogLevel.Info, "补丁已挂载：Salvage.DropTempItemServer <- SalvageConvert.DropTempItemServerPrefix（转化 1 件物品，优先碎片）。");
    }

    /// <summary>
    /// Harmony prefix: true runs the original four-item drop, and false skips it.
    /// </summary>
    public static bool DropTempItemServerPrefix(Salvage __instance) {
      // Inventories and pickups are server-side, so clients always fall through to the original.
      if (!IsEnabled || __instance == null || !NetworkServer.active) {
        return true;
      }
      try {
        if (_handled.Contains(__instance)) {
          return false;
        }
        // The set is emptied once it passes 64 entries, which keeps it bounded; states from before
        // the clear would be converted again if called.
        if (_handled.Count > 64) {
          _handled.Clear();
        }
        _handled.Add(__instance);
        ConvertOne(__instance);
        return false; // 不再生成原版的 4 个临时物品
      } catch (System.Exception e) {
        Log(LogLevel.Warning, "漂泊者「打捞」转化时异常（本次回退原版掉落）—— " + e.GetType().Name + " " + e.Message);
        return true;
      }
    }

    private static void ConvertOne(Salvage state) {
      // The body is taken from the GameObject of the state machine that runs this Salvage state.
      CharacterBody body = state.outer != null ? state.outer.GetComponent<CharacterBody>() : null;
      if (body == null || body.inventory == null) {
        return;
      }
      Inventory inventory = body.inventory;
      // Draws the seed from the run's RNG when a run exists, otherwise from Unity's global Random.
      Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)(Run.instance != null ? (long)Run.instance.runRNG.Next() : UnityEngine.Random.Range(1, int.MaxValue)));

      ItemIndex source = PickSource(inventory, rng);
      if (source == ItemIndex.None) {
        if (!_noCandidateLogged) {
          _noCandidateLogged = true;
          Log(LogLevel.Info, "漂泊者「打捞」：背包里没有可转化的物品（只认白/绿/红品质普通物品与碎片）。");
        }
        return;
      }
      ItemDef sourceDef = ItemCatalog.GetItemDef(source);
      if (sourceDef == null) {
        return;
      }
      ItemTier tier = sourceDef.tier;
      ItemIndex replacement = RollReplacement(tier, rng, source);
      if (replacement == ItemIndex.None) {
        Log(LogLevel.Warning, "漂泊者「打捞」：品质 " + tier.ToString() + " 找不到可产出的物品，本次不转化。");
        return;
      }
      PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(replacement);
      if (pickupIndex == PickupIndex.none) {
        return;
      }
      // The item is removed only after a replacement and its pickup index are both found, so every
      // early return above leaves the inventory unchanged.
      inventory.RemoveItem(source, 1);

      Vector3 toss = body.transform.forward;
      // For a body facing +Z at the origin, the droplet spawns at (0, 1.2, 1.8) with velocity (0,
      // 6, 8).
      Vector3 position = body.transform.position + toss * 1.8f + Vector3.up * 1.2f;
      Vector3 velocity = toss * 8f + Vector3.up * 6f;
      PickupDropletController.CreatePickupDroplet(pickupIndex, position, velocity);

      if (!_loggedOnce) {
        _loggedOnce = true;
        Log(LogLevel.Info, "漂泊者「打捞」已生效：把 1 件物品转化为同品质随机物品并以掉落物形式出现（优先碎片，范围同打印机 / 多重商店）。");
      }
      Log(LogLevel.Info, "漂泊者「打捞」：消耗 " + sourceDef.name + "（" + tier.ToString() + "）→ 掉落 " + ItemCatalog.GetItemDef(replacement).name + "。");
    }

    // 有就先吃碎片：打印机/商店的转化碎片优先。
    private static ItemIndex PickSource(Inventory inventory, Xoroshiro128Plus rng) {
      // Each scrap kind held counts once, not per stack: 5 white scrap and 1 green scrap give each
      // kind a 1-in-2 chance.
      List<ItemIndex> candidates = new List<ItemIndex>();
      for (int i = 0; i < ScrapNames.Length; i++) {
        ItemIndex idx = FindItemIndex(ScrapNames[i]);
        if (idx != ItemIndex.None && inventory.GetItemCount(idx) > 0) {
          candidates.Add(idx);
        }
      }
      if (candidates.Count > 0) {
        return candidates[rng.RangeInt(0, candidates.Count)];
      }
      // 没碎片：退回「白/绿/红品质的普通物品」（不要 CannotCopy / WorldUnique 道具）。
      List<ItemIndex> normal = new List<ItemIndex>();
      // Reached only when no scrap is held; it collects every eligible Tier1/2/3 item the
      // inventory has at least one of.
      foreach (ItemDef def in ItemCatalog.allItemDefs) {
        if (IsConvertibleSource(def) && inventory.GetItemCount(def.itemIndex) > 0) {
          normal.Add(def.itemIndex);
        }
      }
      return normal.Count > 0 ? normal[rng.RangeInt(0, normal.Count)] : ItemIndex.None;
    }

    // 在目标品质的物品池里抽一件（排除碎片、CannotCopy / WorldUnique，并避开刚消耗掉的那一件）。
    private static ItemIndex RollReplacement(ItemTier tier, Xoroshiro128Plus rng, ItemIndex exclude) {
      List<ItemIndex> pool = new List<ItemIndex>();
      foreach (ItemDef def in ItemCatalog.allItemDefs) {
        if (def == null) { continue; }
        // Skipping the consumed item means a tier with only one eligible item yields None, and the
        // conversion is aborted.
        if (def.itemIndex == exclude) { continue; }
        if (def.tier != tier) { continue; }
        if (IsScrap(def)) { continue; }
        if (def.ContainsTag(ItemTag.CannotCopy) || def.ContainsTag(ItemTag.WorldUnique)) { continue; }
        if (PickupCatalog.FindPickupIndex(def.itemIndex) == PickupIndex.none) { continue; }
        pool.Add(def.itemIndex);
      }
      return pool.Count > 0 ? pool[rng.RangeInt(0, pool.Count)] : ItemIndex.None;
    }

    private static bool IsConvertibleSource(ItemDef def) {
      if (def == null) { return false; }
      if (IsScrap(def)) { return false; }
      if (def.tier != ItemTier.Tier1 && def.tier != ItemTier.Tier2 && def.tier != ItemTier.Tier3) {
        return false; // 只认白/绿/红品质的普通物品
      }
      if (def.ContainsTag(ItemTag.CannotCopy) || def.ContainsTag(ItemTag.WorldUnique)) {
        return false;
      }
      return PickupCatalog.FindPickupIndex(def.itemIndex) != PickupIndex.none;
    }

    /// <summary>
    /// Matches by exact, case-sensitive name, while FindItemIndex's fallback compares names
    /// ignoring case.
    /// </summary>
    private static bool IsScrap(ItemDef def) {
      if (def == null || string.IsNullOrEmpty(def.name)) { return false; }
      for (int i = 0; i < ScrapNames.Length; i++) {
        if (string.Equals(def.name, ScrapNames[i], System.StringComparison.Ordinal)) { return true; }
      }
      return false;
    }

    // 先 FindItemIndex，不行就扫一遍目录按名字找。
    private static ItemIndex FindItemIndex(string name) {
      // Tries the catalog's own lookup first and falls back to a case-insensitive scan of all item
      // definitions.
      ItemIndex index = ItemCatalog.FindItemIndex(name);
      if (index != ItemIndex.None) {
        return index;
      }
      foreach (ItemDef def in ItemCatalog.allItemDefs) {
        if (def != null && string.Equals(def.name, name, System.StringComparison.OrdinalIgnoreCase)) {
          return def.itemIndex;
        }
      }
      return ItemIndex.None;
    }

    /// <summary>
    /// Logging is silent until Init has supplied a log source.
    /// </summary>
    private static void Log(LogLevel level, string message) {
      if (_log != null) { _log.Log(level, message); }
    }
  }
}
