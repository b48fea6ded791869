/*
 * Makes the engineer's walker turret use the same AI settings as the stationary turret by copying
 * fields, by name through reflection, from one master prefab onto the other. Init binds the toggle
 * and resolves the BaseAI and AISkillDriver field lists once. Tick is then called repeatedly. It
 * waits until MasterCatalog can return both prefabs, applies the copy to the walker prefab once,
 * and afterwards applies it once to each live walker master, tracked by instance id. Skill drivers
 * are paired by their GetComponents index, and walker drivers with no stationary counterpart are
 * disabled. Failures are caught and logged at most once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace ObraRen
{
    // AI 照搬：让移动炮台像固定炮台一样「站定在原地、60m 内对有视线的敌人瞄准后才开火」，
    // 不再追击、不再绕圈、不再跑回主人身边。
    //
    // 做法：把固定炮台 EngiTurretMaster 身上 BaseAI 与各个 AISkillDriver 的配置字段按名字反射拷贝到
    // 移动炮台 EngiWalkerTurretMaster 身上；AISkillDriver 按 GetComponents 顺序一一对应，
    // 移动炮台多出来、固定炮台没有对应的驱动直接停用。
    internal static class EngineerWalkerTurretAI
    {
        /// <summary>
        /// Both names are looked up in MasterCatalog: the first prefab is the template and the
        /// second is the one being overwritten.
        /// </summary>
        private const string StaticMasterName = "EngiTurretMaster";
        private const string WalkerMasterName = "EngiWalkerTurretMaster";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        // 按名字照搬的 AISkillDriver 字段；取不到的字段跳过，其余照常。
        private static readonly string[] DriverFields =
        {
            "customName",
            "skillSlot",
            "requiredSkill",
            "requireSkillReady",
            "requireEquipmentReady",
            "shouldFireEquipment",
            "minUserHealthFraction",
            "maxUserHealthFraction",
            "minTargetHealthFraction",
            "maxTargetHealthFraction",
            "minDistance",
            "maxDistance",
            "selectionRequiresTargetLoS",
            "selectionRequiresOnGround",
            "selectionRequiresTargetNonFlier",
            "selectionRequiresAimTarget",
            "maxTimesSelected",
            "moveTargetType",
            "activationRequiresTargetLoS",
            "activationRequiresAimTargetLoS",
            "activationRequiresAimConfirmation",
            "movementType",
            "moveInputScale",
            "aimVectorDampTimeOverride",
            "aimVectorMaxSpeedOverride",
            "aimType",
            "ignoreNodeGraph",
            "shouldSprint",
        };

        // 按名字照搬的 BaseAI 字段
        private static readonly string[] AiFields =
        {
            "fullVision",
            "xrayVision",
            "retaliateUntargetable",
            "neverRetaliateFriendlies",
            "ignoreFliers",
            "isHealer",
            "prioritizePlayers",
            "copyLeaderTarget",
            "enemyAttentionDuration",
            "leaderTargetCooldown",
            "desiredSpawnNodeGraphType",
            "aimVectorDampTime",
            "aimVectorMaxSpeed",
            "aimVectorDampTimeOverride",
            "aimVectorMaxSpeedOverride",
            "shouldMissFirstOffScreenShot",
            "forceUpdateEveryFrame",
        };

        // 不照搬的 BaseAI 字段
        private static readonly string[] SkippedAiFields =
        {
            "targetRefreshInterval",
            "maxVisionDistance",
        };

        /// <summary>
        /// Built once in Init from the name lists. Names that could not be resolved are simply
        /// absent, so Copy only ever touches fields that exist.
        /// </summary>
        private static FieldInfo[] _driverFields;
        private static FieldInfo[] _aiFields;

        private static GameObject _staticPrefab;
        private static GameObject _walkerPrefab;
        /// <summary>
        /// Cached with the prefabs so SyncExisting can pick out walker masters among all live
        /// CharacterMasters.
        /// </summary>
        private static MasterCatalog.MasterIndex _walkerMasterIndex;
        /// <summary>
        /// _resolved becomes true only after both prefabs are found, and _prefabApplied makes the
        /// prefab edit happen once. The three log flags each suppress repeats of one kind of
        /// message.
        /// </summary>
        private static bool _resolved;
        private static bool _prefabApplied;
        private static bool _missingLogged;
        private static bool _errorLogged;

        // 记 instance id，每台场上已有的炮台只照搬一次
        private static readonly HashSet<int> _syncedInstances = new HashSet<int>();

        /// <summary>
        /// Must run before Tick so the FieldInfo arrays exist when Apply hands them to Copy.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "特殊技能.移动炮台.AI",
                "CopyStaticTurretAI",
                true,
                "让移动炮台的 AI 完整照抄固定炮台：站定在原地、60 米内对有视线的敌人瞄准后才开火，不再追击、绕圈、跑回主人身边。"
              + "改的是 master prefab，关掉本项需要重开游戏才恢复。");

            _driverFields = Resolve(typeof(AISkillDriver), DriverFields);
            _aiFields = Resolve(typeof(BaseAI), AiFields);
        }

        internal static string Summary()
        {
            return Enabled ? " [移动炮台 AI = 固定炮台 AI]" : "";
        }

        /// <summary>
        /// A missing config entry (before Init) counts as enabled.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// _missingLogged is shared by both calls, so only the first missing name across BaseAI and
        /// AISkillDriver produces a warning, and later misses are dropped silently.
        /// </summary>
        private static FieldInfo[] Resolve(Type type, string[] names)
        {
            var list = new List<FieldInfo>();
            for (int i = 0; i < names.Length; i++)
            {
                var f = AccessTools.Field(type, names[i]);
                if (f != null)
                    list.Add(f);
                else if (!_missingLogged)
                {
                    _missingLogged = true;
                    if (_log != null)
                        _log.Log(LogLevel.Warning,
                            "移动炮台 AI：取不到字段 " + type.Name + "." + names[i] + "（该字段不做照搬，其余照常）。");
                }
            }
            return list.ToArray();
        }

        // ---- 逐帧：首次拿到 prefab 后照搬一次，之后只做「场上已有炮台」照搬 -----------

        internal static void Tick()
        {
            // Turning this off only stops further copying. The prefab already edited keeps its
            // values, which is why the config text asks for a restart.
            if (!Enabled)
                return;
            try
            {
                // ResolvePrefabs returns false until the catalog knows both masters, so this
                // retries on every tick until then.
                if (!_resolved && !ResolvePrefabs())
                    return;

                if (!_prefabApplied)
                {
                    // Editing the prefab means walkers spawned later start with the copied values.
                    // SyncExisting then covers masters that already exist, and it also reapplies
                    // once to any new walker it sees.
                    Apply(_staticPrefab, _walkerPrefab, "移动炮台 prefab");
                    _prefabApplied = true;
                }

                SyncExisting();
            }
            catch (Exception ex)
            {
                // Shares _errorLogged with Copy, so only the first failure of either kind is ever
                // logged.
                LogOnce(ref _errorLogged, LogLevel.Warning, "移动炮台 AI：照搬时异常（已忽略本帧）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool ResolvePrefabs()
        {
            var staticIndex = MasterCatalog.FindMasterIndex(StaticMasterName);
            var walkerIndex = MasterCatalog.FindMasterIndex(WalkerMasterName);
            // MasterIndex.none means the catalog has no master under that name yet.
            if (staticIndex == MasterCatalog.MasterIndex.none || walkerIndex == MasterCatalog.MasterIndex.none)
                return false;

            var src = MasterCatalog.GetMasterPrefab(staticIndex);
            var dst = MasterCatalog.GetMasterPrefab(walkerIndex);
            if (src == null || dst == null)
                return false;

            _staticPrefab = src;
            _walkerPrefab = dst;
            _walkerMasterIndex = walkerIndex;
            _resolved = true;
            Log(LogLevel.Info, "移动炮台 AI：已定位到两个 master prefab（模板 EngiTurretMaster → 目标 EngiWalkerTurretMaster）。");
            return true;
        }

        /// <summary>
        /// The same routine serves both the prefab and live instances. src is always the stationary
        /// prefab, and dst is either the walker prefab or a live walker master's GameObject.
        /// </summary>
        private static void Apply(GameObject src, GameObject dst, string what)
        {
            // ---- BaseAI 字段 ----------------------------------------------------
            var srcAi = src.GetComponent<BaseAI>();
            var dstAi = dst.GetComponent<BaseAI>();
            // If either side lacks a BaseAI, its fields are skipped but the drivers below are
            // still processed.
            if (srcAi != null && dstAi != null)
                Copy(srcAi, dstAi, _aiFields);

            // ---- AISkillDriver：按 GetComponents 顺序一一对应拷贝 ----------------
            var srcDrivers = src.GetComponents<AISkillDriver>();
            var dstDrivers = dst.GetComponents<AISkillDriver>();
            if (srcDrivers == null || dstDrivers == null)
                return;

            // For example, if the stationary turret has 3 drivers and the walker has 5, then
            // copyCount is 3: walker drivers 0–2 receive copies and 3–4 are disabled.
            int copyCount = Math.Min(srcDrivers.Length, dstDrivers.Length);
            var lines = new List<string>();
            for (int i = 0; i < dstDrivers.Length; i++)
            {
                var dstDriver = dstDrivers[i];
                if (dstDriver == null)
                    continue;
                if (i < copyCount && srcDrivers[i] != null)
                {
                    var srcDriver = srcDrivers[i];
                    // Captured before Copy overwrites customName, so the log line can show the old
                    // and new names.
                    var oldName = dstDriver.customName;
                    Copy(srcDriver, dstDriver, _driverFields);
                    // enabled is a Behaviour property rather than a listed field, so it is copied
                    // separately and a disabled template driver stays disabled.
                    dstDriver.enabled = srcDriver.enabled;
                    lines.Add(
                        "  " + oldName + " → " + dstDriver.customName
                        + "（" + dstDriver.minDistance.ToString("0.#") + "~" + (float.IsInfinity(dstDriver.maxDistance) ? "∞" : dstDriver.maxDistance.ToString("0.#")) + "m"
                        + "，skillSlot " + dstDriver.skillSlot + "）");
                }
                else
                {
                    // 固定炮台没有对应的行 → 移动炮台这条行不照搬、直接停掉
                    lines.Add("  " + dstDriver.customName + " → 停用");
                    // Checked first so that a driver which is already off is not written again.
                    if (dstDriver.enabled)
                        dstDriver.enabled = false;
                }
            }

            // Empty only when the walker has no AISkillDriver components.
            if (lines.Count > 0)
            {
                Log(LogLevel.Info, "移动炮台 AI 已照抄固定炮台（" + what + "）：");
                for (int i = 0; i < lines.Count; i++)
                    Log(LogLevel.Info, lines[i]);
            }
        }

        private static void SyncExisting()
        {
            var instances = CharacterMaster.readOnlyInstancesList;
            if (instances == null)
                return;
            for (int i = 0; i < instances.Count; i++)
            {
                var master = instances[i];
                if (master == null || master.masterIndex != _walkerMasterIndex)
                    continue;
                // The id is recorded before Apply, so a master whose Apply throws is not retried
                // on later ticks.
                int id = master.GetInstanceID();
                if (_syncedInstances.Contains(id))
                    continue;
                _syncedInstances.Add(id);
                // Uses the stationary prefab as the template, not the already-edited walker
                // prefab.
                Apply(_staticPrefab, master.gameObject, "场上已有炮台");
            }
        }

        /// <summary>
        /// Each field gets its own try, so one failing SetValue skips only that field and the rest
        /// are still copied.
        /// </summary>
        private static void Copy(object src, object dst, FieldInfo[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                var f = fields[i];
                try
                {
                    f.SetValue(dst, f.GetValue(src));
                }
                catch (Exception ex)
                {
                    LogOnce(ref _errorLogged, LogLevel.Warning, "移动炮台 AI：字段 " + f.Name + " 照搬失败（已跳过）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The flag is passed by ref so the caller's static field is set and the message is never
        /// logged again.
        /// </summary>
        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag)
                return;
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
