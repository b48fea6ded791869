/*
 * Makes the walker turret's AI copy the static turret's. BaseAI and AISkillDriver field values are
 * copied by reflection from the static master prefab to the walker master prefab, and also to
 * walker masters already in play. Init binds the switch and resolves the field lists. Tick, called
 * repeatedly, waits until MasterCatalog yields both prefabs, patches the walker prefab once, then
 * syncs each new walker master once. Drivers are paired by component order, and walker drivers
 * without a partner are disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.EngiTurret.EngiTurretWeapon;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace ObraRen
{
    // 移动炮台的 AI 照抄固定炮台：把 EngiTurretMaster 上 BaseAI 和各条 AISkillDriver 的字段
    // 复制到 EngiWalkerTurretMaster 的 prefab 上，场上已经生成的移动炮台也各复制一次。
    internal static class EngineerWalkerTurretAI
    {
        private const string StaticMasterName = "EngiTurretMaster";
        private const string WalkerMasterName = "EngiWalkerTurretMaster";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;

        // AISkillDriver 里「决定它打不打得到谁、什么时候打」的字段
        private static readonly string[] DriverFields =
        {
            "customName",
            "skillSlot", "requiredSkill", "requireSkillReady", "requireEquipmentReady",
            "shouldFireEquipment",
            "minUserHealthFraction", "maxUserHealthFraction", "minTargetHealthFraction", "maxTargetHealthFraction",
            "minDistance", "maxDistance",
            "selectionRequiresTargetLoS", "selectionRequiresOnGround",
            "selectionRequiresTargetNonFlier", "selectionRequiresAimTarget",
            "maxTimesSelected",
            "moveTargetType",
            "activationRequiresTargetLoS", "activationRequiresAimTargetLoS", "activationRequiresAimConfirmation",
            "movementType", "moveInputScale",
            "aimVectorDampTimeOverride", "aimVectorMaxSpeedOverride",
            "aimType",
            "ignoreNodeGraph",
            "shouldSprint",
        };

        // BaseAI 里决定视野宽度、打强制目标、挑朋友不挑朋友那几条
        private static readonly string[] AiFields =
        {
            "fullVision", "xrayVision",
            "retaliateUntargetable", "neverRetaliateFriendlies",
            "ignoreFliers", "isHealer", "prioritizePlayers", "copyLeaderTarget",
            "enemyAttentionDuration", "leaderTargetCooldown",
            "desiredSpawnNodeGraphType",
            "aimVectorDampTime", "aimVectorMaxSpeed",
            "aimVectorDampTimeOverride", "aimVectorMaxSpeedOverride",
            "shouldMissFirstOffScreenShot",
            "forceUpdateEveryFrame",
        };

        // 故意没照抄的字段
        private static readonly string[] SkippedAiFields = { "targetRefreshInterval", "maxVisionDistance" };

        // 两套 prefab 要等 MasterCatalog 建好才取得到，所以取不到时就下一帧再试，
        // 直到两个都取到为止；取不到其中之一则什么都不做。
        private static GameObject _staticPrefab;
        private static GameObject _walkerPrefab;
        /// <summary>
        /// Used by SyncExisting to filter live masters; it is set together with both prefabs when
        /// _resolved becomes true.
        /// </summary>
        private static MasterCatalog.MasterIndex _walkerMasterIndex;
        private static bool _resolved;

        // 两个 prefab 是共享资产，改一次就够；场上炮台每只各同步一次（按实例 id 记下）。
        private static bool _prefabApplied;
        /// <summary>
        /// Unity instance ids of walker masters already synced; entries are only added, never
        /// removed.
        /// </summary>
        private static readonly HashSet<int> _syncedInstances = new HashSet<int>();
        /// <summary>
        /// Shared by both Resolve calls, so only the first missing field name gets logged.
        /// </summary>
        private static bool _missingLogged;
        /// <summary>
        /// Shared by Tick and Copy: after the first warning from either, later errors are silent.
        /// </summary>
        private static bool _errorLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("特殊技能.移动炮台.AI", "CopyStaticTurretAI", true,
                "让移动炮台的 AI 完整照抄固定炮台：站定在原地、60 米内对有视线的敌人瞄准后才开火，"
                + "不再追击、绕圈、跑回主人身边。改的是 master prefab，关掉本项需要重开游戏才恢复。");

            // Resolved once here; missing names are left out, so the arrays can be shorter than
            // the name lists.
            _driverFields = Resolve(typeof(AISkillDriver), DriverFields);
            _aiFields = Resolve(typeof(BaseAI), AiFields);
        }

        private static FieldInfo[] _driverFields;
        private static FieldInfo[] _aiFields;

        // 逐个解析字段，取不到的跳过（不破坏其余照抄）。
        private static FieldInfo[] Resolve(Type type, string[] names)
        {
            var list = new List<FieldInfo>();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo f = AccessTools.Field(type, names[i]);
                if (f != null)
                {
                    list.Add(f);
                    continue;
                }

                if (!_missingLogged)
                {
                    _missingLogged = true;
                    if (_log != null)
                        _log.Log(LogLevel.Warning, "移动炮台 AI：取不到字段 " + type.Name + "." + names[i]
                            + "（该字段不做照搬，其余照常）。");
                }
            }
            return list.ToArray();
        }

        // 关闭时返回空串
        internal static string Summary()
        {
            // Empty when off, so the caller can concatenate summaries without a gap.
            if (!Enabled) return "";
            return " [移动炮台 AI = 固定炮台 AI]";
        }

        private static bool Enabled
        {
            // Counts as enabled while the entry is unbound.
            get { return _enabled == null || _enabled.Value; }
        }

        // ── 每帧调一次 ──────────────────────
        internal static void Tick()
        {
            if (!Enabled) return;
            try
            {
                // Retried on every call until MasterCatalog returns both prefabs; until then
                // nothing is changed.
                if (!_resolved && !ResolvePrefabs()) return;

                if (!_prefabApplied)
                {
                    Apply(_staticPrefab, _walkerPrefab, "移动炮台 prefab");
                    // The prefab is a shared asset, so this flag keeps it from being rewritten
                    // every frame. Masters instantiated from it afterwards start with the copied
                    // values but still pass through SyncExisting once.
                    _prefabApplied = true;
                }

                SyncExisting();
            }
            catch (Exception ex)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning,
                    "移动炮台 AI：照搬时异常（已忽略本帧）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 按名字在 MasterCatalog 里找两个模板
        private static bool ResolvePrefabs()
        {
            MasterCatalog.MasterIndex staticIndex = MasterCatalog.FindMasterIndex(StaticMasterName);
            MasterCatalog.MasterIndex walkerIndex = MasterCatalog.FindMasterIndex(WalkerMasterName);
            // none is returned for a name that isn't in the catalog yet, so both names must
            // resolve before anything is cached.
            if (staticIndex == MasterCatalog.MasterIndex.none || walkerIndex == MasterCatalog.MasterIndex.none)
                return false; // MasterCatalog 还没建好

            GameObject src = MasterCatalog.GetMasterPrefab(staticIndex);
            GameObject dst = MasterCatalog.GetMasterPrefab(walkerIndex);
            if (src == null || dst == null) return false;

            _staticPrefab = src;
            _walkerPrefab = dst;
            _walkerMasterIndex = walkerIndex;
            _resolved = true;

            Log(LogLevel.Info, "移动炮台 AI：已定位到两个 master prefab（模板 " + StaticMasterName
                + " → 目标 " + WalkerMasterName + "）。");
            return true;
        }

        // ── 把 src 上的所有 AISkillDriver 照抄到 dst 上 ───────────
        //
        // 按挂载顺序一一对应；src 上没有对应条目的 driver 整个停用。
        private static void Apply(GameObject src, GameObject dst, string what)
        {
            // —— BaseAI 级开关（fullVision / retaliate* / prioritizePlayers …）
            BaseAI srcAi = src.GetComponent<BaseAI>();
            BaseAI dstAi = dst.GetComponent<BaseAI>();
            // BaseAI fields are copied only when both objects have a BaseAI; the drivers are
            // handled either way.
            if (srcAi != null && dstAi != null)
            {
                Copy(srcAi, dstAi, _aiFields);
            }

            // —— 逐个 AISkillDriver
            AISkillDriver[] srcDrivers = src.GetComponents<AISkillDriver>();
            AISkillDriver[] dstDrivers = dst.GetComponents<AISkillDriver>();
            if (srcDrivers == null || dstDrivers == null) return;

            // Drivers pair by index. For example, 2 source drivers and 4 target drivers give pairs
            // = 2: targets 0 and 1 receive copies, targets 2 and 3 are disabled, and any extra
            // source drivers are ignored.
            int pairs = Math.Min(srcDrivers.Length, dstDrivers.Length);
            var logLines = new List<string>();
            for (int i = 0; i < dstDrivers.Length; i++)
            {
                AISkillDriver dd = dstDrivers[i];
                if (dd == null) continue;
                if (i >= pairs || srcDrivers[i] == null)
                {
                    // 固定炮台上没有对应条目的 ⇒ 整个停用
                    logLines.Add("  " + dd.customName + " → 停用");
                    if (dd.enabled) dd.enabled = false;
                    continue;
                }

                AISkillDriver sd = srcDrivers[i];
                // The name is saved first because Copy overwrites customName, and the log line
                // shows old → new.
                string oldName = dd.customName;
                Copy(sd, dd, _driverFields);
                // enabled is a component property rather than one of the listed fields, so it is
                // set separately.
                dd.enabled = sd.enabled;
                logLines.Add("  " + oldName + " → " + dd.customName
                    + "（" + dd.minDistance.ToString("0.#") + "~"
                    + (float.IsInfinity(dd.maxDistance) ? "∞" : dd.maxDistance.ToString("0.#")) + "m"
                    + "，skillSlot " + dd.skillSlot + "）");
            }

            if (logLines.Count > 0)
            {
                Log(LogLevel.Info, "移动炮台 AI 已照抄固定炮台（" + what + "）：");
                for (int i = 0; i < logLines.Count; i++) Log(LogLevel.Info, logLines[i]);
            }
        }

        // ── 场上已生成的移动炮台（按 masterIndex 过滤，每只只同步一次）─────────────
        private static void SyncExisting()
        {
            IList<CharacterMaster> list = CharacterMaster.readOnlyInstancesList;
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                CharacterMaster m = list[i];
                // Only masters of the walker type are touched; static turrets and all other
                // masters are skipped.
                if (m == null || m.masterIndex != _walkerMasterIndex) continue;

                int id = m.GetInstanceID();
                // Each master is copied from the static prefab once; changes made to it later are
                // not overwritten.
                if (_syncedInstances.Contains(id)) continue; // 已按这只炮台同步过

                // The id is recorded before Apply, so a master whose copy throws is not retried.
                _syncedInstances.Add(id);
                Apply(_staticPrefab, m.gameObject, "场上已有炮台");
            }
        }

        // ── 逐字段复制 ──
        private static void Copy(object src, object dst, FieldInfo[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i];
                try
                {
                    // Each field is read from src and written to dst in turn; a failing field is
                    // skipped and the rest are still copied.
                    f.SetValue(dst, f.GetValue(src));
                }
                catch (Exception ex)
                {
                    LogOnce(ref _errorLogged, LogLevel.Warning,
                        "移动炮台 AI：字段 " + f.Name + " 照搬失败（已跳过）—— "
                        + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            // The flag is passed by reference, so the caller's static field is set and that kind
            // of message is logged once per session.
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
