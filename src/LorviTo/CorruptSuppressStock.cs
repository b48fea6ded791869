/*
 * Sets the corrupted special's maximum stock to its SkillDef base stock plus the body's void item
 * count, and only acts on the server. Two entry points feed Apply. A postfix on
 * CorruptMode.OnEnter fills the stock at transformation. Tick, which must be called repeatedly,
 * rescans all bodies every 0.25 unscaled seconds, reapplies to bodies with the corrupt-mode buff
 * and drops the recorded StockState of the rest. The per-body dictionary remembers the last
 * written maximum, so later passes can add only the increase instead of refilling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.VoidSurvivor.CorruptMode;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviTo
{
    /// <summary>
    /// 腐化形态「抑制」特殊技能的充能层数随玩家身上的虚空物品增加。
    /// 每件虚空物品 +1 层，原版基础层数保持不变。
    ///
    ///   - 层数上限 = SkillDef.baseMaxStock + VoidItemCount.Count(body)，至少 1，经 GenericSkill.OverrideMaxStock 写入。
    ///   - 进入腐化形态（CorruptMode.OnEnter 后缀）时 stock 补满。
    ///   - 腐化期间每 0.25 秒校正一次：物品增加时补上差值，层数超出上限时压回上限。
    ///   - 只在服务器侧改写。
    /// </summary>
    public static class CorruptSuppressStock
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 6;
        /// <summary>
        /// Seconds of unscaled time between Tick scans.
        /// </summary>
        private const float ScanInterval = 0.25f;

        private static ConfigEntry<bool> _enabled;

        private static ManualLogSource _log;
        private static int _diagCount;
        /// <summary>
        /// Unscaled time at which Tick may scan next; starting at 0 lets the first call scan at
        /// once.
        /// </summary>
        private static float _nextScan;

        // 不可变的反射句柄（类型与成员名属于游戏，不属于任何一局）。
        private static readonly MethodInfo OverrideMaxStockMethod =
            AccessTools.Method(typeof(GenericSkill), "OverrideMaxStock");
        /// <summary>
        /// The skillDef property is read through its compiler-generated backing field.
        /// </summary>
        private static readonly FieldInfo SkillDefField =
            AccessTools.Field(typeof(GenericSkill), "<skillDef>k__BackingField");
        private static readonly FieldInfo BaseMaxStockField =
            AccessTools.Field(typeof(SkillDef), "baseMaxStock");
        private static readonly MethodInfo BodyGetter =
            AccessTools.Method(typeof(EntityState), "get_characterBody");
        /// <summary>
        /// The type is looked up by name, and Patch logs an error and returns if it or its OnEnter
        /// is missing.
        /// </summary>
        private static readonly Type CorruptModeType =
            AccessTools.TypeByName("EntityStates.VoidSurvivor.CorruptMode.CorruptMode");

        // 每个处于腐化形态的角色上次写入的状态；离开腐化形态即移除。
        private static readonly Dictionary<CharacterBody, StockState> _states =
            new Dictionary<CharacterBody, StockState>();

        /// <summary>
        /// Per-body memory between passes. Desired is the maximum last written, which Apply
        /// compares against to decide whether to top up or clamp.
        /// </summary>
        private sealed class StockState
        {
            public int VoidItems;  // 计入的虚空物品数
            public int Desired;    // 上次写入的 maxStock（= 基础 + 虚空物品数）
        }

        // ---------------------------------------------------------------- 配置

        /// <summary>配置开关（LorviTo.cfg → [VoidFiend]）。</summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>绑定配置（[VoidFiend]，本地化标题与说明）。Init 里先调用。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "SuppressVoidItemStockEnabled", true,
                "腐化形态「抑制」的初始充能层数是否随虚空物品增加。每 1 个虚空物品 +1 层。\n"
                + "false = 充能层数完全保持原版。运行期读取。");
        }

        /// <summary>挂载补丁。Init 之后调用。</summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled) { Log(LogLevel.Info, "抑制初始充能：按配置保持原版，不挂补丁。"); return; }

            if (OverrideMaxStockMethod == null || SkillDefField == null || BaseMaxStockField == null)
            {
                Log(LogLevel.Error,
                    "抑制初始充能补丁失败：取不到 GenericSkill.OverrideMaxStock / skillDef / SkillDef.baseMaxStock。");
                return;
            }
            // OnEnter is looked up again just below for the actual patch, so this check guarantees
            // that call gets a method.
            if (CorruptModeType == null || AccessTools.Method(CorruptModeType, "OnEnter") == null)
            {
                Log(LogLevel.Error, "抑制初始充能补丁失败：取不到 CorruptMode.OnEnter。");
                return;
            }

            harmony.Patch(
                AccessTools.Method(CorruptModeType, "OnEnter"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CorruptSuppressStock), nameof(CorruptOnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：VoidSurvivor.CorruptMode.OnEnter <- CorruptOnEnterPostfix（抑制初始充能 = 基础层数 + 虚空物品数）");
        }

        /// <summary>启动日志摘要。</summary>
        public static string Summary()
        {
            if (!IsEnabled) return "抑制初始充能：保持原版。";
            return "抑制初始充能：基础层数 + 每件虚空物品 1 层，进入腐化形态时补满。";
        }

        // ------------------------------------------------------------ 变身瞬间

        /// <summary>
        /// CorruptMode.OnEnter 的后缀：进入腐化形态时写入上限并补满层数。
        /// </summary>
        private static void CorruptOnEnterPostfix(object __instance)
        {
            // Stock is only written while NetworkServer.active is true; clients do nothing here.
            if (!IsEnabled || !NetworkServer.active) return;
            // ResolveBody reads characterBody from the state; if no body is found, nothing is
            // applied.
            CharacterBody body = ResolveBody(__instance);
            if (body != null) Apply(body, initial: true);
        }

        // --------------------------------------------------------- 定时校正

        /// <summary>
        /// 每 0.25 秒扫描一次全部角色：带腐化形态 buff 的重新校正，其余移除记录。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled || !NetworkServer.active) return;
            // Unscaled time keeps the scan interval the same when the game's time scale changes.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;

            // Without the buff definition no body can be recognized, so the whole scan is skipped.
            BuffDef corruptMode = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            if (corruptMode == null) return;

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null) continue;
                // Remove is a no-op for bodies never recorded, so every non-corrupted body can be
                // passed through it.
                if (body.HasBuff(corruptMode)) Apply(body, initial: false);
                else _states.Remove(body); // 离开腐化形态，下次进入时重新补满。
            }
        }

        // ------------------------------------------------------------ 核心逻辑

        private static void Apply(CharacterBody body, bool initial)
        {
            if (body == null || !IsEnabled || OverrideMaxStockMethod == null) return;
            GenericSkill special = body.skillLocator != null ? body.skillLocator.special : null;
            if (special == null) return;

            // Example: base 2 with 3 void items gives desired 5.
            int voidItems = VoidItemCount.Count(body);
            int baseStock = ReadBaseStock(special);
            // A base of 0 with no void items would give 0, so the maximum is raised to 1.
            int desired = Math.Max(1, baseStock + voidItems); // 0 层充不了，最少 1

            StockState st;
            bool inited = _states.TryGetValue(body, out st);
            // The entry is added before the write, so it exists even if the write below throws.
            if (!inited) { st = new StockState(); _states.Add(body, st); }
            // A new entry has Desired 0.
            int oldDesired = st.Desired;

            // The reflected OverrideMaxStock is invoked only when maxStock differs, so an
            // unchanged count makes no call.
            try
            {
                // maxStock 经 GenericSkill.OverrideMaxStock(int)（反射）写入。
                if (special.maxStock != desired)
                    OverrideMaxStockMethod.Invoke(special, new object[] { desired });

                // On entry, or for a body seen for the first time, stock is filled to the maximum.
                // Example of a later pass: desired rises 5 → 6 with stock 3, so stock becomes
                // min(6, 3 + 1) = 4. If items drop and desired falls to 4 with stock 5, stock is
                // clamped to 4.
                if (initial || !inited) special.stock = desired;
                else if (desired > oldDesired)
                {
                    // 物品增加：补差值，不是满格。
                    special.stock = Math.Min(desired, Math.Max(0, special.stock) + (desired - oldDesired));
                }
                else if (special.stock > desired) special.stock = desired;
            }
            catch (Exception e)
            {
                // Returning here leaves VoidItems and Desired at their previous values, so the
                // next pass still compares against the old maximum.
                Log(LogLevel.Warning, "抑制初始充能应用失败（已忽略）—— " + e.GetType().Name + " " + e.Message);
                return;
            }

            // VoidItems is only recorded here and is not read back in the logic shown.
            st.VoidItems = voidItems;
            st.Desired = desired;

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info,
                    "抑制充能诊断 #" + _diagCount + "：基础 " + baseStock + " 层 + 虚空物品 " + voidItems
                    + " 件 -> maxStock " + special.maxStock + "，当前 stock " + special.stock + "。");
            }
        }

        private static int ReadBaseStock(GenericSkill special)
        {
            object def = SkillDefField != null ? SkillDefField.GetValue(special) : null;
            // An unreadable definition is treated as a base of 2 stock.
            if (def == null || BaseMaxStockField == null) return 2; // 拿不到就按基础 2 层
            object value = BaseMaxStockField.GetValue(def);
            int baseStock = value != null ? Convert.ToInt32(value) : 2;
            // A zero or negative base is treated as 1.
            return baseStock > 0 ? baseStock : 1;
        }

        private static CharacterBody ResolveBody(object state)
        {
            if (BodyGetter != null)
            {
                // The characterBody getter is invoked by reflection with no arguments; a
                // non-CharacterBody result also yields null.
                CharacterBody body = BodyGetter.Invoke(state, null) as CharacterBody;
                if (body != null) return body;
            }
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
