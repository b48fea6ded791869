/*
 * Spawns an allied drone when a Captain supply beacon enters its restock state on the server, and
 * keeps respawning it after death. A Harmony postfix on the base beacon state's OnEnter resolves
 * the drone prefab, the beacon's position, team and owner, and hands the spawned master to a
 * lazily created respawn manager. The manager's Update polls one record per drone, notices death,
 * waits RespawnDelay seconds and respawns through the same SpawnDrone helper at the stored
 * position. The first spawn and every respawn pass CanSpawnNow, which compares the counted drones
 * with the number of state machines currently in the restock state. Without Init, Enabled reads
 * true and logging is silent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.CaptainSupplyDrop;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 船长小技能「信标：补给」(R)：补给信标落地时，生成一个 DroneBackupMaster（攻击无人机）。
    //
    // 挂在 BaseCaptainSupplyDropState.OnEnter 上，只处理补给状态 EquipmentRestockMainState。
    // 位置用 EntityState.transform 取（信标本身的落点），队伍用 TeamFilter，主人用 Deployable.ownerMaster。
    // 任一入口取不到（及所有异常）时放弃本次生成。
    internal static class CaptainSupplyDrone
    {
        private const string Section = "Special.信标补给";

        /// <summary>
        /// Seconds from a detected death to the first respawn attempt; Update adds it to Time.time,
        /// and the summary and log texts print it.
        /// </summary>
        internal const float RespawnDelay = 15f;
        /// <summary>
        /// Looked up by name in MasterCatalog on every beacon landing; the resolved prefab is
        /// stored in the drone's record and reused for respawns.
        /// </summary>
        private const string DroneMasterName = "DroneBackupMaster";

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // Defaults to true; Enabled also treats a missing entry as true.
            _enabled = config.Bind(Section, "SupplyDroneEnabled", true,
                "是否让 R「信标：补给」落地时生成一个友方攻击无人机（不再补充技能冷却）。");
        }

        internal static string Summary()
        {
            return Enabled
                ? " [信标补给:落地生成攻击无人机/阵亡" + RespawnDelay.ToString("0.#") + "s后从信标重生/数量≤信标数]"
                : " [信标补给:原版]";
        }

        private static bool Enabled
        {
            // A null entry means Init never ran, and the feature then counts as on.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(typeof(BaseCaptainSupplyDropState), "OnEnter");
            if (target == null)
            {
                Log(LogLevel.Error, "信标补给无人机补丁失败：取不到 EntityStates.CaptainSupplyDrop.BaseCaptainSupplyDropState.OnEnter。");
                return;
            }

            // Postfix runs after the original OnEnter; AccessTools finds the private
            // OnEnterPostfix by name.
            harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainSupplyDrone), "OnEnterPostfix")));
            Log(LogLevel.Info, "补丁已挂载：BaseCaptainSupplyDropState.OnEnter <- CaptainSupplyDrone.OnEnterPostfix（补给信标落地生成友方攻击无人机，阵亡 " + RespawnDelay.ToString("0.#") + "s 后从信标重生，同时在场数量不得超过补给信标数量）");
        }

        /// <summary>
        /// Resolved once when the class initializes; if the field is absent this stays null and the
        /// drone's team stays Neutral.
        /// </summary>
        private static readonly FieldInfo TeamFilterField = AccessTools.Field(typeof(BaseCaptainSupplyDropState), "teamFilter");
        private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");

        private static void OnEnterPostfix(BaseCaptainSupplyDropState __instance)
        {
            // Only the server spawns; clients and disabled configs return before any reflection or
            // catalog work.
            if (!Enabled || !NetworkServer.active || __instance == null)
            {
                return;
            }

            // 只有「补给」状态生成无人机。
            if (!(__instance is EquipmentRestockMainState))
            {
                return;
            }

            // Any exception in the spawn path is swallowed, and only the first one is logged,
            // through the _errorLogged flag shared with LogOnce.
            try
            {
                MasterCatalog.MasterIndex masterIndex = MasterCatalog.FindMasterIndex(DroneMasterName);
                if (masterIndex == MasterCatalog.MasterIndex.none)
                {
                    LogOnce("信标补给无人机：MasterCatalog 里找不到 DroneBackupMaster，本次不生成。");
                    return;
                }

                GameObject dronePrefab = MasterCatalog.GetMasterPrefab(masterIndex);
                if (dronePrefab == null)
                {
                    LogOnce("信标补给无人机：DroneBackupMaster 的 prefab 为空，本次不生成。");
                    return;
                }

                // Unlike the cached fields, this property is looked up again on every landing.
                PropertyInfo transformProperty = AccessTools.Property(typeof(EntityState), "transform");
                Transform dropTransform = transformProperty != null
                    ? transformProperty.GetValue(__instance, null) as Transform
                    : null;
                if (dropTransform == null)
                {
                    LogOnce("信标补给无人机：取不到信标 transform，本次不生成。");
                    return;
                }

                // Neutral is kept when the field or the filter is missing.
                TeamIndex team = TeamIndex.Neutral;
                TeamFilter filter = null;
                if (TeamFilterField != null)
                {
                    filter = TeamFilterField.GetValue(__instance) as TeamFilter;
                    if (filter != null)
                    {
                        team = filter.teamIndex;
                    }
                }

                CharacterMaster captainMaster = FindCaptainMaster(__instance, dropTransform, filter);
                if (captainMaster == null)
                {
                    LogOnce("信标补给无人机：找不到信标主人（船长），本次不生成。");
                    return;
                }

                // Captured once; every respawn of this drone reuses this point, not the beacon's
                // later state.
                Vector3 position = dropTransform.position;

                // 场上无人机数量必须≤补给信标数量。已阵亡的无人机不占名额。
                if (!CaptainSupplyDroneRespawnManager.CanSpawnNow())
                {
                    return;
                }

                // The cap check comes first, so a landing that would exceed the cap spawns nothing
                // and registers nothing.
                CharacterMaster spawnedMaster = SpawnDrone(dronePrefab, position, team, captainMaster);
                if (spawnedMaster == null)
                {
                    LogOnce("信标补给无人机：MasterSummon.Perform() 返回空，本次不生成。");
                    return;
                }

                // Must precede Register, which does nothing while no manager instance exists.
                CaptainSupplyDroneRespawnManager.EnsureCreated();
                CaptainSupplyDroneRespawnManager.Register(spawnedMaster, captainMaster, dronePrefab, team, position);

                // Static flag, so only the first successful spawn is logged.
                if (!_spawnLogged)
                {
                    _spawnLogged = true;
                    Log(LogLevel.Info, "信标补给无人机：补给信标落地，已生成 " + DroneMasterName + "（阵营 " + team + "，主人 " + captainMaster.name + "，落点 " + position.ToString("0.#") + "）。");
                }
            }
            catch (Exception ex)
            {
                // Shares the flag with LogOnce, so after any warning from either path, later
                // warnings are suppressed.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log(LogLevel.Warning, "信标补给无人机：生成时异常（已忽略本帧）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        // 场上「补给信标」数量 = 处于 EquipmentRestockMainState 的状态机数。
        internal static int CountActiveSupplyBeacons()
        {
            // Scans every loaded EntityStateMachine on each call; it runs on every landing and
            // every respawn attempt, and counts a machine purely by its current state.
            EntityStateMachine[] machines = UnityEngine.Object.FindObjectsOfType<EntityStateMachine>();
            int count = 0;
            for (int i = 0; i < machines.Length; i++)
            {
                EntityStateMachine machine = machines[i];
                if (machine != null && machine.state is EquipmentRestockMainState)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Shared by the first spawn and every respawn; returns null for a null prefab or captain,
        /// otherwise whatever MasterSummon.Perform returns.
        /// </summary>
        internal static CharacterMaster SpawnDrone(GameObject dronePrefab, Vector3 position, TeamIndex team, CharacterMaster captainMaster)
        {
            if (dronePrefab == null || captainMaster == null)
            {
                return null;
            }

            // Spawns one unit above the drop point, skips the team member limit, and uses the
            // captain's current body as summoner.
            return new MasterSummon
            {
                masterPrefab = dronePrefab,
                position = position + Vector3.up * 1f,
                rotation = Quaternion.identity,
                teamIndexOverride = team,
                summonerBodyObject = captainMaster.GetBodyObject(),
                ignoreTeamMemberLimit = true,
                preSpawnSetupCallback = (spawnedMaster) =>
                {
                    // Runs before the spawn finishes, so the drone is already owned by the
                    // captain's master once it exists.
                    if (spawnedMaster == null)
                    {
                        return;
                    }

                    if (spawnedMaster.minionOwnership != null)
                    {
                        spawnedMaster.minionOwnership.SetOwner(captainMaster);
                    }
                }
            }.Perform();
        }

        /// <summary>
        /// Tries owner sources in order and returns the first non-null ownerMaster: a Deployable on
        /// the filter's object, on the state's transform, on the body, then the body master's
        /// minion owner, then a Deployable on the body master.
        /// </summary>
        private static CharacterMaster FindCaptainMaster(BaseCaptainSupplyDropState state, Transform stateTransform, TeamFilter filter)
        {
            CharacterBody body = CharacterBodyProperty != null
                ? CharacterBodyProperty.GetValue(state, null) as CharacterBody
                : null;

            Deployable deployable = null;
            if (filter != null)
            {
                deployable = filter.GetComponent<Deployable>();
            }
            if (deployable == null && stateTransform != null)
            {
                deployable = stateTransform.GetComponent<Deployable>();
            }
            if (deployable == null && body != null)
            {
                deployable = body.GetComponent<Deployable>();
            }
            // A Deployable whose ownerMaster is null stops the search among later Deployable
            // sources; only the body-based checks remain after it.
            if (deployable != null && deployable.ownerMaster != null)
            {
                return deployable.ownerMaster;
            }

            if (body == null || body.master == null)
            {
                return null;
            }

            if (body.master.minionOwnership != null && body.master.minionOwnership.ownerMaster != null)
            {
                return body.master.minionOwnership.ownerMaster;
            }

            Deployable masterDeployable = body.master.GetComponent<Deployable>();
            return masterDeployable != null ? masterDeployable.ownerMaster : null;
        }

        /// <summary>
        /// Shares _errorLogged with the exception handler, so at most one warning is written per
        /// session across both paths.
        /// </summary>
        private static void LogOnce(string message)
        {
            if (_errorLogged)
            {
                return;
            }

            _errorLogged = true;
            Log(LogLevel.Warning, message);
        }

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _errorLogged;
        private static bool _spawnLogged;

        /// <summary>
        /// Also used by the respawn manager; does nothing until Init supplies a logger.
        /// </summary>
        internal static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
    // 补给无人机重生管理器。
    // 每架无人机都登记在这里，阵亡 RespawnDelay 秒后先
    // 确认场上数量不超过补给信标数量，再按记录的预制体/阵营 + 落地
    // 位置重新生成一架（与落地生成走同一个 SpawnDrone）。
    // 管理器挂在 DontDestroyOnLoad 的 GameObject 上，对局结束时自行销毁。
    internal class CaptainSupplyDroneRespawnManager : MonoBehaviour
    {
        /// <summary>
        /// Single instance; OnDestroy clears it so EnsureCreated can build a new one in the next
        /// run.
        /// </summary>
        static CaptainSupplyDroneRespawnManager _instance;

        readonly List<DroneRecord> _records = new List<DroneRecord>();

        /// <summary>
        /// Per-instance cap of 10 death logs; _limitLogCount below is static, so its 10 cap-reached
        /// logs span all managers.
        /// </summary>
        int _respawnLogCount;
        static int _limitLogCount;

        // 场上补给无人机数 < 补给信标数 才可生成；否则不生成。
        // 刚生成还未确认存活过的无人机也计入；确认存活过后阵亡的不占名额。
        internal static bool CanSpawnNow()
        {
            int beaconCount = CaptainSupplyDrone.CountActiveSupplyBeacons();
            int liveDrones = 0;
            if (_instance != null)
            {
                List<DroneRecord> list = _instance._records;
                for (int i = 0; i < list.Count; i++)
                {
                    DroneRecord record = list[i];
                    // A record counts unless it is waiting to respawn, or its drone has been seen
                    // alive and is now dead.
                    // Example: 2 beacons, one drone alive and one confirmed dead gives 1 < 2, so a
                    // spawn is allowed.
                    if (record.RespawnAt < 0f && (!record.HasBeenAlive || !IsDead(record.Master)))
                    {
                        liveDrones++;
                    }
                }
            }

            // With no beacons in the restock state, 0 >= 0 blocks every spawn and respawn.
            if (liveDrones >= beaconCount)
            {
                if (_limitLogCount < 10)
                {
                    _limitLogCount = _limitLogCount + 1;
                    CaptainSupplyDrone.Log(LogLevel.Info, "信标补给无人机：场上 " + liveDrones + " 架 / 补给信标 " + beaconCount + " 个，已达上限，本次不生成。");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Idempotent: calls after the first return while the instance lives.
        /// </summary>
        internal static void EnsureCreated()
        {
            if (_instance != null)
            {
                return;
            }

            GameObject go = new GameObject("SST_CaptainSupplyDroneRespawnManager");
            _instance = go.AddComponent<CaptainSupplyDroneRespawnManager>();
            // Kept across scene loads; Update drops the records of an earlier stage and destroys
            // the manager once the run ends.
            DontDestroyOnLoad(go);
            CaptainSupplyDrone.Log(LogLevel.Info, "信标补给无人机：已启动重生管理器（阵亡 " + CaptainSupplyDrone.RespawnDelay.ToString("0.#") + "s 后从信标重生）。");
        }

        internal static void Register(CharacterMaster spawned, CharacterMaster captain, GameObject prefab, TeamIndex team, Vector3 position)
        {
            if (_instance == null || spawned == null || captain == null)
            {
                return;
            }

            DroneRecord record = new DroneRecord();
            record.Master = spawned;
            record.Captain = captain;
            record.Prefab = prefab;
            record.Team = team;
            record.Position = position;
            // The stage is stored so Update can drop records from an earlier stage.
            record.Stage = Stage.instance;
            // 首次检测在生成 2 秒后，让新生成的无人机先出 body。
            record.NextCheck = Time.time + 2f;
            _instance._records.Add(record);
        }

        private void Update()
        {
            // Records are only advanced on the server.
            if (!NetworkServer.active)
            {
                return;
            }

            // 对局结束时清空记录并销毁管理器。
            if (Run.instance == null)
            {
                _records.Clear();
                Destroy(gameObject);
                return;
            }

            // Iterates backward so RemoveAt does not skip the following record.
            for (int i = _records.Count - 1; i >= 0; i--)
            {
                DroneRecord record = _records[i];
                // Unity's null check also catches a destroyed captain. The record is dropped and
                // its drone never respawns; so is a record from an earlier stage, whose drop point
                // is on the old map.
                if (record.Captain == null || record.Stage != Stage.instance)
                {
                    _records.RemoveAt(i);
                    continue;
                }

                // 等待阶段：无人机已阵亡，到时间后尝试重生。
                if (record.RespawnAt >= 0f)
                {
                    if (Time.time < record.RespawnAt)
                    {
                        continue;
                    }

                    // A waiting record does not count itself, so with 1 beacon and no other
                    // counted drones, 0 < 1 and it respawns; otherwise it retries every second.
                    if (!CanSpawnNow())
                    {
                        record.RespawnAt = Time.time + 1f;
                        continue;
                    }

                    CharacterMaster spawned = CaptainSupplyDrone.SpawnDrone(record.Prefab, record.Position, record.Team, record.Captain);
                    if (spawned == null)
                    {
                        record.RespawnAt = Time.time + 1f;
                        continue;
                    }

                    // Puts the record back into watching: new master, not yet seen alive, first
                    // check 2 seconds later.
                    record.Master = spawned;
                    record.HasBeenAlive = false;
                    record.RespawnAt = -1f;
                    record.NextCheck = Time.time + 2f;
                    continue;
                }

                // NextCheck is not advanced after a check, so once it passes, the drone is checked
                // every frame.
                if (Time.time < record.NextCheck)
                {
                    continue;
                }

                if (!IsDead(record.Master))
                {
                    // Marks the drone as having been alive, which CanSpawnNow uses to stop
                    // counting it once dead.
                    record.HasBeenAlive = true;
                    continue;
                }

                // A drone already dead at its first check also enters the wait; e.g. death seen at
                // t=100 gives a respawn attempt at t=115.
                record.RespawnAt = Time.time + CaptainSupplyDrone.RespawnDelay;
                if (_respawnLogCount < 10)
                {
                    _respawnLogCount = _respawnLogCount + 1;
                    CaptainSupplyDrone.Log(LogLevel.Info, "信标补给无人机 #" + _respawnLogCount + "：已阵亡，" + CaptainSupplyDrone.RespawnDelay.ToString("0.#") + " 秒后从信标落点 " + record.Position.ToString("0.#") + " 重生。");
                }
            }
        }

        // 没有 master、没有 body 或已无剩余生命即视为阵亡。
        private static bool IsDead(CharacterMaster master)
        {
            // A null master covers both a missing and a destroyed one, through Unity's null check.
            return master == null || !master.hasBody || master.IsDeadAndOutOfLivesServer();
        }

        private void OnDestroy()
        {
            _instance = null;
        }

        /// <summary>
        /// RespawnAt below zero means the drone is being watched; zero or more means it is dead and
        /// waiting for that time.
        /// </summary>
        private sealed class DroneRecord
        {
            internal CharacterMaster Master;
            internal CharacterMaster Captain;
            internal GameObject Prefab;
            internal TeamIndex Team;
            internal Vector3 Position;
            internal Stage Stage;
            internal float NextCheck;
            internal bool HasBeenAlive;
            internal float RespawnAt = -1f;
        }
    }
}
