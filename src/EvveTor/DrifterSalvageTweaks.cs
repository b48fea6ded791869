/*
 * Retunes the Drifter's Salvage special and its alternate, Recycle, through Harmony patches that
 * Patch installs after Init has bound the config entries. A shared prefix on DrifterSkillDef's
 * CanExecute, IsReady and OnExecute lowers each def's minimum junk cost to the configured ceiling,
 * or to zero for the Recycle def, and sets the Salvage def's base max stock. A SkillCatalog.Init
 * postfix runs that same prefix over every catalog def, with no slot. A prefix on
 * DrifterTrackingSkillDef zeroes the CastTinker def's junk threshold. Salvage.OnEnter gets
 * itemsToDrop overwritten after it returns, while Recycle.OnEnter zeroes its tier costs and raises
 * a static flag that makes Inventory.GiveItemTemp skip its body until the postfix clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace EvveTor
{
    // =====================================================================================
    //  漂泊者 R「打捞」 + 替代 R「改造」
    //   1. 「打捞」：初始充能层数 / 垃圾门槛 / 单次掉落件数（均可配置）；
    //   2. 替代 R「改造」：垃圾消耗归零（四档成本 + 门槛），且施法时不再产生临时物品。
    // =====================================================================================
    internal static class DrifterSalvageTweaks
    {
        // ---------- 配置 ----------
        private const string Section = "Drifter";
        /// <summary>
        /// The Salvage def is found by comparing skillNameToken to this string with an ordinal,
        /// case-sensitive match. Other DrifterSkillDefs still get the junk-cost change but never
        /// the stock change.
        /// </summary>
        private const string SalvageNameToken = "DRIFTER_SPECIAL_NAME"; // 漂泊者的"打捞"
        private const int VanillaStock = 1;
        private const int TargetStock = 1;
        /// <summary>
        /// Upper clamp in JunkCost(): a configured cost above this is cut down to it, so the
        /// setting can only lower a threshold, never push one past this value.
        /// </summary>
        private const int VanillaMaxJunkCost = 8;   // 原版最高一档垃圾消耗
        private const int TargetMaxJunkCost = 8;     // 替换后门槛（配置可调）
        private const int VanillaItemCount = 4;      // 原版 Salvage.itemsToDrop
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _stock;      // SalvageStock："打捞"初始充能层数（1 = 原版）
        private static ConfigEntry<int> _junkCost;    // SalvageMaxJunkCost：最高一档垃圾消耗（8 = 原版）
        private static ConfigEntry<int> _itemCount;   // SalvageItemCount：一次掉几件物品（4 = 原版；≤ 0 = 不改）
        private static ManualLogSource _log;

        /// <summary>
        /// A null entry means Init has not run yet, and that state counts as enabled, so patch
        /// bodies would act with the vanilla fallbacks from the readers at the bottom.
        /// </summary>
        internal static bool IsEnabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Defs whose junk-cost change has already been logged. Regular and tracking defs share
        /// this set, so each def logs once no matter how many hooked entry points reach it.
        /// </summary>
        private static readonly HashSet<SkillDef> _costLogged = new HashSet<SkillDef>();

        /// <summary>
        /// Resolved once when the class is initialised; if it resolves to null,
        /// SalvageOnEnterPostfix returns without writing anything.
        /// </summary>
        private static readonly FieldInfo _itemsToDropField =
            AccessTools.Field(typeof(EntityStates.Drifter.Salvage), "itemsToDrop");

        // 替代 R「改造」的四档垃圾成本与"不扣垃圾"标记都在父类 JunkSkill 上。
        private static readonly FieldInfo _doesntConsumeJunkField =
            AccessTools.Field(typeof(EntityStates.Drifter.JunkSkill), "doesntConsumeJunk");

        /// <summary>
        /// Written in order by RecycleOnEnterPrefix; an entry that fails to resolve stays null and
        /// is skipped there.
        /// </summary>
        private static readonly FieldInfo[] _junkTierCostFields =
        {
            AccessTools.Field(typeof(EntityStates.Drifter.JunkSkill), "SkillCost1"),
            AccessTools.Field(typeof(EntityStates.Drifter.JunkSkill), "SkillCost2"),
            AccessTools.Field(typeof(EntityStates.Drifter.JunkSkill), "SkillCost3"),
            AccessTools.Field(typeof(EntityStates.Drifter.JunkSkill), "SkillCost4"),
        };

        // GenericSkill.RecalculateMaxStock() 用反射拿一次即可。
        private static readonly MethodInfo _recalculateMaxStockMethod =
            AccessTools.Method(typeof(GenericSkill), "RecalculateMaxStock");

        /// <summary>
        /// One-shot log guards. _recycleLogged is shared by DrifterSkillPrefix and
        /// RecycleOnEnterPrefix, so only whichever of the two reaches it first writes its message.
        /// </summary>
        private static bool _stockLogged;
        private static bool _salvageLogged;
        private static bool _recycleLogged;

        // Recycle.OnEnter 前缀/后缀之间的"正在改造"标记，
        // 只用来拦掉这段时间内的 GiveItemTemp。
        private static bool _inRecycle;

        // =========================================================================
        //  公共入口
        // =========================================================================
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            // Init has to run before Patch; until it does, every reader below falls back to its
            // vanilla constant and Log() drops messages.
            _log = log;
            _enabled = config.Bind(Section, "SalvageTweaksEnabled", true,
                "是否调整「打捞」的充能层数 / 垃圾消耗 / 转化件数，以及替代 R「回收」的垃圾消耗。");
            _stock = config.Bind(Section, "SalvageStock", VanillaStock,
                "「打捞」的初始充能层数。1 = 原版（模组预设）；3 = 三层。");
            _junkCost = config.Bind(Section, "SalvageMaxJunkCost", VanillaMaxJunkCost,
                "「打捞」最高一档的垃圾消耗。8 = 原版（模组预设）；4 = 最高消耗 4 个垃圾。");
            _itemCount = config.Bind(Section, "SalvageItemCount", VanillaItemCount,
                "「打捞」一次掉几件物品。4 = 原版（配合 SalvageRentalItemsEnabled 就是 4 件 Rental）；1 = 只掉 1 件。"
                + "设成 0 或负数 = 不改（用原版值）。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return " [打捞:原版充能/消耗]";
            return " [打捞:充能" + Stock() + "层，最高耗" + JunkCost() + "垃圾，单次" + ItemCount() + "件]"
                + " [改造:不耗垃圾/不产临时物品]";
        }

        internal static void Patch(Harmony harmony)
        {
            // With the switch off at patch time nothing is hooked. When it is on, each hook also
            // re-checks IsEnabled, so turning it off later stops further edits but leaves values
            // already written on the defs.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "漂泊者 R 数值：按配置保持原版，不挂补丁。");
                return;
            }

            var initOriginal = AccessTools.Method(typeof(SkillCatalog), "Init");
            var onEnterOriginal = AccessTools.Method(typeof(EntityStates.Drifter.Salvage), "OnEnter");
            var recycleOnEnterOriginal = AccessTools.Method(typeof(EntityStates.Drifter.Recycle), "OnEnter");
            var canExecute = AccessTools.Method(typeof(DrifterSkillDef), "CanExecute");
            var isReady = AccessTools.Method(typeof(DrifterSkillDef), "IsReady");
            var onExecute = AccessTools.Method(typeof(DrifterSkillDef), "OnExecute");

            // ---- 垃圾消耗（作用于 DrifterSkillDef.minimumJunkCost）----
            var skillPrefix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(DrifterSkillPrefix));
            // Each entry point is hooked only if it resolved; the count only picks the log
            // message. One hook is enough, because the first call of any hooked method rewrites
            // the shared def.
            int hooked = 0;
            if (canExecute != null) { harmony.Patch(canExecute, prefix: new HarmonyMethod(skillPrefix)); hooked++; }
            if (isReady != null) { harmony.Patch(isReady, prefix: new HarmonyMethod(skillPrefix)); hooked++; }
            if (onExecute != null) { harmony.Patch(onExecute, prefix: new HarmonyMethod(skillPrefix)); hooked++; }
            if (hooked == 0)
                Log(LogLevel.Error, "漂泊者 R：取不到 DrifterSkillDef 的 CanExecute/IsReady/OnExecute，垃圾消耗改动不会生效。");
            else
                Log(LogLevel.Info, "漂泊者 R：已在 DrifterSkillDef 的 " + hooked + " 个入口挂补丁（垃圾门槛按需压到 " + JunkCost() + "）。");

            // ---- 「改造」（替代 R）的垃圾消耗 ----
            var trackingPrefix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(TrackingSkillPrefix));
            int trackingHooked = 0;
            // Three more entry points, each hooked only if it resolved. They get the tracking
            // prefix, which acts only on the CastTinker def.
            var trackingIsReady = AccessTools.Method(typeof(DrifterTrackingSkillDef), "IsReady");
            var trackingOnExecute = AccessTools.Method(typeof(DrifterTrackingSkillDef), "OnExecute");
            var hasRequiredJunk = AccessTools.Method(typeof(DrifterTrackingSkillDef), "HasRequiredJunk");
            if (trackingIsReady != null)
            {
                harmony.Patch(trackingIsReady, prefix: new HarmonyMethod(trackingPrefix));
                trackingHooked++;
            }
            if (hasRequiredJunk != null)
            {
                harmony.Patch(hasRequiredJunk, prefix: new HarmonyMethod(trackingPrefix));
                trackingHooked++;
            }
            if (trackingOnExecute != null)
            {
                harmony.Patch(trackingOnExecute, prefix: new HarmonyMethod(trackingPrefix));
                trackingHooked++;
            }
            if (trackingHooked == 0)
                Log(LogLevel.Warning, "漂泊者 R：取不到 DrifterTrackingSkillDef 的入口，「改造」的垃圾消耗改动不会生效。");
            else
                Log(LogLevel.Info, "漂泊者 R：已在 DrifterTrackingSkillDef 的 " + trackingHooked + " 个入口挂补丁（「改造」垃圾消耗 → 0）。");

            // ---- 充能层数 ----
            if (initOriginal != null)
            {
                // A postfix, so it runs after the catalog has filled allSkillDefs and can rewrite
                // the defs before any slot calls the hooked methods.
                var initPost = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(SkillCatalogInitPostfix));
                harmony.Patch(initOriginal, postfix: new HarmonyMethod(initPost));
            }
            else
            {
                Log(LogLevel.Warning, "漂泊者 R：取不到 SkillCatalog.Init，充能层数改动不会生效。");
            }

            // ---- 打捞 OnEnter（扣垃圾 + 掉落件数）----
            if (onEnterOriginal != null)
            {
                var prefix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(SalvageOnEnterPrefix));
                var postfix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(SalvageOnEnterPostfix));
                // The prefix only logs; the postfix overwrites itemsToDrop after the original
                // OnEnter has returned.
                harmony.Patch(onEnterOriginal, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
            }
            else
            {
                Log(LogLevel.Error, "漂泊者 R：取不到 Salvage.OnEnter。");
            }

            // ---- 替代 R「改造」OnEnter（垃圾归零 + 不再产生临时物品）----
            if (recycleOnEnterOriginal != null)
            {
                var prefix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(RecycleOnEnterPrefix));
                var postfix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(RecycleOnEnterPostfix));
                // The prefix raises _inRecycle and the postfix clears it. Together they bracket
                // the original OnEnter, so the GiveItemTemp prefix only blocks grants made inside
                // that call.
                harmony.Patch(recycleOnEnterOriginal, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
            }
            else
            {
                Log(LogLevel.Warning, "漂泊者 R：取不到 Recycle.OnEnter，替代 R 的垃圾消耗改动不会生效。");
            }

            // ---- 替代 R「改造」的临时物品拦截（只拦 Recycle.OnEnter 期间的 GiveItemTemp）----
            var giveItemTempOriginal = AccessTools.Method(typeof(Inventory), nameof(Inventory.GiveItemTemp));
            if (giveItemTempOriginal != null)
            {
                var prefix = AccessTools.Method(typeof(DrifterSalvageTweaks), nameof(GiveItemTempPrefix));
                // GiveItemTemp is patched for every caller; the _inRecycle flag, not the hook, is
                // what limits the block to Recycle.
                harmony.Patch(giveItemTempOriginal, prefix: new HarmonyMethod(prefix));
            }
            else
            {
                Log(LogLevel.Warning, "漂泊者 R：取不到 Inventory.GiveItemTemp，「改造」可能仍会产临时物品。");
            }

            Log(LogLevel.Info, "补丁已挂载：SkillCatalog.Init（打捞充能 " + Stock() + " 层）"
                + "+ Salvage.OnEnter（最高耗 " + JunkCost() + " 垃圾、单次 " + ItemCount() + " 件） + Recycle.OnEnter（四档垃圾归零、不产临时物品）。");
        }

        // =========================================================================
        //  垃圾消耗（DrifterSkillDef.minimumJunkCost）
        // =========================================================================
        public static void DrifterSkillPrefix(DrifterSkillDef __instance, GenericSkill __0)
        {
            if (!IsEnabled || __instance == null) return;

            // Runs on every call of a hooked method, but ApplyJunkCost returns at once when the
            // threshold is already at or below its target, so repeat calls only pay for that
            // check.
            ApplyJunkCost(__instance);

            // 「改造」的 SkillDef：关闭施法时的垃圾要求。
            if (__instance.requireJunkForActivation && IsRecycleDef(__instance))
            {
                // Written on the def object itself, so the change holds for everything that
                // references this def, not only the calling slot.
                __instance.requireJunkForActivation = false;
                if (!_recycleLogged)
                {
                    _recycleLogged = true;
                    Log(LogLevel.Info, "替代 R「改造」：关闭施法时的垃圾扣除（requireJunkForActivation = false）。");
                }
            }

            // __0 is the GenericSkill that Harmony passes as the patched method's first argument.
            // It is null when this method is called from SkillCatalogInitPostfix.
            if (string.Equals(__instance.skillNameToken, SalvageNameToken, StringComparison.Ordinal))
                ApplyStock(__instance, __0);
        }

        /// <summary>
        /// Lowers minimumJunkCost and never raises it. For example, with the setting at 4, a def at
        /// 8 drops to 4 while one at 2 stays at 2. The Recycle def's target is 0, so any positive
        /// cost there goes to 0.
        /// </summary>
        private static void ApplyJunkCost(DrifterSkillDef def)
        {
            // 「改造」的门槛压到 0，其余技能压到配置值。
            int targetJunkCost = IsRecycleDef(def) ? 0 : JunkCost();

            // 门槛只降不升：不高于目标值就维持不动。
            if (def.minimumJunkCost <= targetJunkCost) return;

            // Captured before the write so that the log shows the old value next to the new one.
            float vanilla = def.minimumJunkCost;
            def.minimumJunkCost = targetJunkCost;

            // Add returns false for a def that is already in the set, which suppresses the repeat
            // message.
            if (_costLogged.Add(def))
            {
                Log(LogLevel.Info, "漂泊者技能「" + def.skillName + "」垃圾消耗："
                    + vanilla.ToString("0.##") + " → " + def.minimumJunkCost.ToString("0.##")
                    + "（token " + def.skillNameToken + "）。");
            }
        }

        // =========================================================================
        //  初始充能（SkillDef.baseMaxStock）
        // =========================================================================
        private static void ApplyStock(DrifterSkillDef def, GenericSkill slot)
        {
            // Returns when the def already holds the target. As a result, the slot refresh below
            // happens only on the call that performs the change.
            if (def.baseMaxStock == Stock()) return;

            int vanilla = def.baseMaxStock;
            def.baseMaxStock = Stock();

            // 有技能槽时刷新最大充能：层数变多就补满，变少就截断当前层数。
            if (slot != null)
            {
                try
                {
                    // RecalculateMaxStock is invoked by reflection; if it is null, the refresh is
                    // skipped but the stock checks still run. For example, raising 1 → 3 sets
                    // stock to the recomputed maxStock, so the skill starts full. Lowering 3 → 1
                    // while holding 2 charges cuts stock down to maxStock.
                    _recalculateMaxStockMethod?.Invoke(slot, null);
                    if (vanilla < def.baseMaxStock)
                        slot.stock = slot.maxStock;
                    else if (slot.stock > slot.maxStock)
                        slot.stock = slot.maxStock;
                }
                catch (Exception)
                {
                    // 刷新失败不影响改动本身。
                }
            }

            // Only the first change is logged, whichever def it hits.
            if (!_stockLogged)
            {
                _stockLogged = true;
                Log(LogLevel.Info, "「打捞」初始充能：" + vanilla + " → " + def.baseMaxStock + " 层（SkillDef："
                    + def.skillName + "）。");
            }
        }

        // SkillCatalog.Init 的 Postfix：SkillDef 初始化之后重新写一遍漂泊者技能的数值
        public static void SkillCatalogInitPostfix()
        {
            if (!IsEnabled) return;
            try
            {
                // allSkillDefs may still be null. In that case nothing changes here, and the
                // prefixes apply the values when the hooked methods first run.
                var defs = SkillCatalog.allSkillDefs;
                if (defs == null) return;
                foreach (var skillDef in defs)
                {
                    // With a null slot, only the def's fields change: cost, the Recycle activation
                    // flag and the Salvage baseMaxStock.
                    if (skillDef is DrifterSkillDef drifterSkillDef)
                        DrifterSkillPrefix(drifterSkillDef, null);
                }
            }
            catch (Exception ex)
            {
                // An exception aborts the rest of the loop. Defs it did not reach are left for the
                // prefixes to fix on first use.
                Log(LogLevel.Warning, "改漂泊者技能数值时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // =========================================================================
        //  打捞 OnEnter（扣垃圾 + 掉落件数）
        // =========================================================================
        public static void SalvageOnEnterPrefix(EntityStates.Drifter.Salvage __instance)
        {
            // Only logs, and only once; the junk gate itself lives in minimumJunkCost, set by
            // DrifterSkillPrefix.
            if (!IsEnabled || __instance == null) return;

            // 门槛由 DrifterSkillDef.minimumJunkCost 控制（见 DrifterSkillPrefix）。
            if (!_salvageLogged)
            {
                _salvageLogged = true;
                Log(LogLevel.Info, "「打捞」起手：垃圾门槛由 SkillDef 控制（已改为 " + JunkCost()
                    + "），单次掉 " + ItemCount() + " 件。");
            }
        }

        public static void SalvageOnEnterPostfix(EntityStates.Drifter.Salvage __instance)
        {
            if (!IsEnabled || __instance == null || _itemsToDropField == null) return;

            // For example, a setting of 1 writes 1, while 0 or -2 returns here and leaves the
            // game's own value.
            int target = ItemCount();
            if (target <= 0) return;

            // SetValue boxes the int. Any reflection failure is caught and logged, so it never
            // escapes the OnEnter postfix.
            try
            {
                // 反射写入 itemsToDrop 字段。
                _itemsToDropField.SetValue(__instance, target);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「打捞」改掉落件数时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // =========================================================================
        //  替代 R「改造」的垃圾消耗（JunkSkill.SkillCost1..4）
        // =========================================================================
        public static void RecycleOnEnterPrefix(EntityStates.Drifter.Recycle __instance)
        {
            // If this guard returns, _inRecycle stays false and GiveItemTemp runs normally during
            // this cast.
            if (!IsEnabled || __instance == null) return;
            // The flag is raised before the field writes, so the GiveItemTemp block still covers
            // this OnEnter even if a write throws.
            _inRecycle = true;

            // 四档垃圾成本在父类 JunkSkill 上：全部归零，并标记为不扣垃圾。
            try
            {
                for (int tier = 0; tier < _junkTierCostFields.Length; tier++)
                {
                    var field = _junkTierCostFields[tier];
                    if (field == null) continue;
                    // Picks a zero of the field's own kind: 0f for a float field, otherwise an int
                    // 0.
                    field.SetValue(__instance, field.FieldType == typeof(float) ? (object)0f : 0);
                }
                // If the field did not resolve, only the tier costs are zeroed.
                _doesntConsumeJunkField?.SetValue(__instance, true);

                if (!_recycleLogged)
                {
                    _recycleLogged = true;
                    Log(LogLevel.Info, "替代 R「改造」：四档垃圾成本已归零，且不再产生临时物品。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「改造」改垃圾消耗时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void RecycleOnEnterPostfix()
        {
            // Cleared unconditionally, including after a prefix that returned early without
            // setting it.
            _inRecycle = false;
        }

        // =========================================================================
        //  替代 R「改造」不再产生临时物品（GiveItemTemp 拦截）
        //  只在 Recycle.OnEnter 期间（_inRecycle = true）返回 false 跳过原方法；
        //  其它任何地方的 GiveItemTemp 都正常执行。
        // =========================================================================
        public static bool GiveItemTempPrefix()
        {
            // Harmony skips the original when a bool prefix returns false. While _inRecycle is
            // set, every GiveItemTemp call is dropped, whoever makes it; outside that window this
            // returns true and the original runs.
            return !_inRecycle;
        }

        // =========================================================================
        //  「改造」（CastTinker / DrifterTrackingSkillDef）的垃圾门槛
        //  挂在 DrifterTrackingSkillDef.IsReady / HasRequiredJunk / OnExecute 上，
        //  运行期把 minimumJunkCost 设成 0。
        // =========================================================================
        public static void TrackingSkillPrefix(DrifterTrackingSkillDef __instance)
        {
            if (!IsEnabled || __instance == null) return;

            // 只作用于 CastTinker 这条技能，别的 DrifterTrackingSkillDef 不碰。
            if (!IsTinkerDef(__instance)) return;

            // 门槛 ≤ 0 说明已经正常，不碰。
            if (__instance.minimumJunkCost <= 0f) return;

            // Same lower-only pattern as ApplyJunkCost, but with a fixed target of 0 and only for
            // the CastTinker def.
            float vanilla = __instance.minimumJunkCost;
            __instance.minimumJunkCost = 0f;

            if (_costLogged.Add(__instance))
            {
                Log(LogLevel.Info, "「改造」垃圾消耗：" + vanilla.ToString("0.##") + " → 0（token "
                    + __instance.skillNameToken + "）。");
            }
        }

        // 这条 SkillDef 是否属于 CastTinker。靠
        // activationState.stateType == typeof(CastTinker) 判断，其次回退识别 typeName。
        private static bool IsTinkerDef(SkillDef def)
        {
            try
            {
                // An exact type comparison comes first; any exception reading activationState
                // falls through to the name match.
                if (def.activationState.stateType == typeof(EntityStates.Drifter.CastTinker)) return true;
            }
            catch (Exception)
            {
                // 读 stateType 失败就走名称匹配。
            }

            try
            {
                // Ordinal substring match: any type name containing "CastTinker" counts, and a
                // null or empty name gives false.
                string typeName = def.activationState.typeName;
                return !string.IsNullOrEmpty(typeName)
                    && typeName.IndexOf("CastTinker", StringComparison.Ordinal) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 这条 SkillDef 是否就是"改造"（Recycle / 替代 R）的技能。
        // 靠 activationState.stateType == typeof(Recycle) 判断，其次回退到识别 typeName。
        private static bool IsRecycleDef(SkillDef def)
        {
            try
            {
                // The same two-step check as IsTinkerDef, with an exact type comparison first and
                // the name match as fallback.
                if (def.activationState.stateType == typeof(EntityStates.Drifter.Recycle))
                    return true;
            }
            catch (Exception)
            {
                // 读 stateType 失败就走名称匹配。
            }

            try
            {
                string typeName = def.activationState.typeName;
                // Any type name containing "Recycle", case-sensitive, counts as the Recycle def; a
                // null or empty name gives false.
                return !string.IsNullOrEmpty(typeName)
                    && typeName.IndexOf("Recycle", StringComparison.Ordinal) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // =========================================================================
        //  配置读取（容错：配置文件里可能写出非法值）
        // =========================================================================
        private static int Stock()
        {
            if (_stock == null) return VanillaStock;
            // Lower bound only: 0 or -5 gives 1, while 3 gives 3.
            return Math.Max(1, _stock.Value);
        }

        private static int JunkCost()
        {
            if (_junkCost == null) return VanillaMaxJunkCost;
            // Clamped to 0..8: 12 → 8, -3 → 0, 4 → 4.
            return Math.Max(0, Math.Min(VanillaMaxJunkCost, _junkCost.Value));
        }

        private static int ItemCount()
        {
            if (_itemCount == null) return VanillaItemCount;
            // Passed through raw; SalvageOnEnterPostfix treats 0 or below as leaving the game's
            // value alone.
            return _itemCount.Value; // <= 0 = 不改
        }

        private static void Log(LogLevel level, string message)
        {
            // Before Init stores the logger, messages are silently dropped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
