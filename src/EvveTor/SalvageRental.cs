/*
 * Makes the items dropped by the Drifter's Salvage rentals instead of temporary items. A prefix
 * and postfix on Salvage.DropTempItemServer raise a thread-static flag for the length of that
 * call. A prefix on the five-argument PickupDropletController.CreatePickupDroplet sets isRental on
 * any pickup created while the flag is raised.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Drifter;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor {
  internal static class SalvageRental {
    private const string Section = "Drifter";
    private const int DiagnosticCount = 4;

    /// <summary>
    /// The flag is per thread, so droplets created on other threads during the drop are not marked.
    /// </summary>
    [System.ThreadStatic]
    private static bool _inSalvageDrop;

    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _log;
    /// <summary>
    /// Counts the diagnostic messages logged so far; it stops at DiagnosticCount.
    /// </summary>
    private static int _diagCount;
    private static bool _warned;

    internal static void Init(ConfigFile config, ManualLogSource log) {
      _log = log;
      _enabled = config.Bind(Section, "SalvageRentalItemsEnabled", true,
        "漂泊者 R「回收」吐出的 4 个物品改成「租赁（Rental）」而不是「临时（Temporary）」。其余（消耗垃圾数量、掉落表、掉落动画）完全保持原版。");
    }

    internal static string Summary() {
      return Enabled ? " [回收:4件Rental]" : " [回收:原版临时物品]";
    }

    internal static void Patch(Harmony harmony) {
      if (!Enabled) {
        Log(LogLevel.Info, "漂泊者 R：按配置保持原版（临时物品）。");
        return;
      }
      System.Reflection.MethodInfo target = AccessTools.Method(typeof(Salvage), "DropTempItemServer");
      if (target == null) {
        Log(LogLevel.Error, "漂泊者 R 补丁失败：取不到 Salvage.DropTempItemServer。");
        return;
      }
      harmony.Patch(target,
        prefix: new HarmonyMethod(AccessTools.Method(typeof(SalvageRental), "DropPrefix")),
        postfix: new HarmonyMethod(AccessTools.Method(typeof(SalvageRental), "DropPostfix")));
      Log(LogLevel.Info, "补丁已挂载：Salvage.DropTempItemServer <- SalvageRental.DropPrefix/Postfix（R 掉落期间打标记）。");

      System.Reflection.MethodInfo create = AccessTools.Method(typeof(PickupDropletController), "CreatePickupDroplet",
        new[] { typeof(UniquePickup), typeof(Vector3), typeof(Vector3), typeof(bool), typeof(bool) });
      if (create == null) {
        Log(LogLevel.Error, "漂泊者 R 补丁失败：取不到 PickupDropletController.CreatePickupDroplet(UniquePickup, Vector3, Vector3, bool, bool)。");
        return;
      }
      harmony.Patch(create,
        prefix: new HarmonyMethod(AccessTools.Method(typeof(SalvageRental), "CreateDropletPrefix")));
      Log(LogLevel.Info, "补丁已挂载：PickupDropletController.CreatePickupDroplet <- SalvageRental.CreateDropletPrefix（R 掉落的物品标记为 Rental）。");
    }

    private static void DropPrefix() {
      if (!Enabled) { return; }
      // Stays raised until DropPostfix runs, covering every droplet the original creates in
      // between.
      _inSalvageDrop = true;
    }

    private static void DropPostfix() {
      // Cleared whether or not the option is on, so the flag never outlives the drop call.
      _inSalvageDrop = false;
    }

    // UniquePickup 为结构体：按 ref 受理，确保改动反映到实际掷出的拾取物（而非副本）。
    private static void CreateDropletPrefix(ref UniquePickup pickup) {
      // Harmony binds the argument by parameter name, so "pickup" has to match the name used by
      // the patched method.
      try {
        // Droplets with no pickup, and any droplet created outside a salvage drop, pass through
        // unchanged.
        if (!Enabled || !_inSalvageDrop || pickup.pickupIndex == PickupIndex.none) {
          return;
        }
        pickup.isRental = true;
        if (_diagCount < DiagnosticCount) {
          _diagCount++;
          Log(LogLevel.Info, "漂泊者 R：本次掉落的物品已标记为 Rental（" + pickup.pickupIndex.ToString() + "），捡起来会进「租赁」栏而不是「临时」栏。");
        }
      } catch (System.Exception e) {
        Warn("漂泊者 R：标记 Rental 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
      }
    }

    /// <summary>
    /// Missing config counts as enabled, matching the entry's default of true.
    /// </summary>
    private static bool Enabled { get { return _enabled == null || _enabled.Value; } }

    private static void Warn(string message) {
      // Only the first warning is logged; later ones are dropped.
      if (_warned) { return; }
      _warned = true;
      Log(LogLevel.Warning, message);
    }

    private static void Log(LogLevel level, string message) {
      if (_log != null) { _log.Log(level, message); }
    }
  }
}
