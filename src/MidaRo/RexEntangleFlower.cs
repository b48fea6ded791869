/*
 * Spawns one extra flower-turret summon where a projectile fired by the FireFlower2 state lands,
 * and finishes off such summons when the ProliferationTeleport state destroys them. Init binds the
 * toggle and looks up the reflection handles; Patch then hooks PerformImpact, the flower
 * projectile state's OnEnter and DestroyTurretServer, and each hook acts only on the server while
 * the toggle is on. Both spawn hooks go through TrySpawn, which shares a marker component on the
 * projectile with a static last-spawn time and position, so the two paths do not both spawn for
 * the same landing. SpawnFlower summons the master found by FlowerMasterPrefab and registers it as
 * a deployable of the projectile owner's master.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    // 标记：这根「增殖生长」已经被补过一次衍生体，避免重复生成。
    internal sealed class RexEntangleFlowerMarker : MonoBehaviour
    {
    }

    //
    // 中键「触须生长」落点处多生成一个「增殖生长」衍生体。
    //
    // 两条路径：ProjectileController.PerformImpact 的落点回调，
    // 以及 TreebotFlower2Projectile.OnEnter 的扎根兜底；
    // 两路共用 RexEntangleFlowerMarker 标记和「短时间内同一落点只生成一次」的去重。
    // 衍生体挂 Deployable，归属投射物主人的 master，slot 为 ProfFlowerTurret，走原版上限回收。
    // 「锁定传送」销毁衍生体后，另有补丁确保它真的被消耗掉。
    internal static class RexEntangleFlower
    {
        /// <summary>
        /// RexFlowerCloak binds its own toggle under this same section string, so both settings
        /// appear together in the config file.
        /// </summary>
        private const string Section = "Proliferation";

        private const string FireFlowerStateName = "EntityStates.FireFlower2";
        private const string FlowerProjectileStateName = "EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile";
        /// <summary>
        /// MasterCatalog is searched for this name first; FlowerMasterPrefab scans projectile
        /// prefabs only when this lookup finds nothing.
        /// </summary>
        private const string FlowerMasterName = "ProliferationFlowerTurretMaster";

        // ProjectileSpawnDeployableImpact：上面记着衍生体用哪个 master 预制体。
        private const string DeployComponentName = "RoR2.Projectile.ProjectileSpawnDeployableImpact";

        // 「锁定传送」状态。
        private const string TeleportStateName = "EntityStates.Treebot.ProliferationTeleport";

        /// <summary>
        /// Stays null until Init runs, and IsEnabled treats null as enabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        /// <summary>
        /// These reflection handles stay null when the type or field is not found; the code that
        /// reads each one either checks it first or is only patched when it was found.
        /// </summary>
        private static FieldInfo _fEntanglePrefab;
        private static FieldInfo _fDeployMasterPrefab;
        private static FieldInfo _fProjectilePrefabs;
        private static FieldInfo _fTrackedTarget;
        private static Type _deployComponentType;
        /// <summary>
        /// Holds the instance IDs of masters already consumed after a teleport. It is cleared all
        /// at once when it holds more than 256 entries.
        /// </summary>
        private static readonly HashSet<int> ConsumedMasters = new HashSet<int>();

        /// <summary>
        /// Both prefabs are cached after the first successful lookup and are never reset.
        /// </summary>
        private static GameObject _entanglePrefab;
        private static GameObject _flowerMasterPrefab;
        /// <summary>
        /// Makes sure the missing-master warning is written only once per session.
        /// </summary>
        private static bool _masterMissingLogged;
        private static int _spawnCount;
        private static Vector3 _lastSpawnPosition;
        /// <summary>
        /// Starts at -100 so that the first TrySpawn can never fall inside the 0.3 second dedup
        /// window.
        /// </summary>
        private static float _lastSpawnTime = -100f;

        // ─── 对外 ───────────────────────────────────────────────
        internal static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                Section,
                "EntangleFlowerEnabled",
                true,
                "是否让「触须生长」在命中处也生成一个「增殖生长」衍生体。\n" +
                "false = 完全保持原版。");

            // Only the field is located here. Its value is read later in EntanglePrefab, which
            // keeps trying on later calls until it gets a non-null prefab.
            Type fireFlowerType = AccessTools.TypeByName(FireFlowerStateName);
            _fEntanglePrefab = fireFlowerType != null ? AccessTools.Field(fireFlowerType, "projectilePrefab") : null;

            _deployComponentType = AccessTools.TypeByName(DeployComponentName);
            _fDeployMasterPrefab = _deployComponentType != null
                ? AccessTools.Field(_deployComponentType, "characterMasterPrefabToSpawn")
                : null;
            // This is the private prefab array of ProjectileCatalog, used only by the fallback
            // scan in FlowerMasterPrefab.
            _fProjectilePrefabs = AccessTools.Field(typeof(ProjectileCatalog), "projectilePrefabs");
        }

        internal static string Summary()
        {
            return IsEnabled ? " [触须生长:命中处生成衍生体]" : " [触须生长:不生成衍生体]";
        }

        internal static void Patch(Harmony harmony)
        {
            MethodInfo impact = AccessTools.Method(typeof(ProjectileController), "PerformImpact");
            if (impact == null)
            {
                LogWarning("触须生长衍生体：取不到 ProjectileController.PerformImpact，功能未生效。");
                // Returning here also skips the consume and OnEnter patches below, so neither of
                // them is installed without this hook.
                return;
            }

            harmony.Patch(impact, postfix: new HarmonyMethod(typeof(RexEntangleFlower), nameof(PerformImpactPostfix)));
            LogInfo("补丁已挂载：ProjectileController.PerformImpact <- PerformImpactPostfix()（「触须生长」落点补生成一个衍生体，原版预制体 / 上限回收不变）");

            PatchFlowerConsume(harmony);

            // If this handle is null, EntanglePrefab always returns null and IsEntangleProjectile
            // returns false, so neither spawn hook does anything.
            if (_fEntanglePrefab == null)
            {
                LogWarning("触须生长衍生体：取不到 EntityStates.FireFlower2.projectilePrefab，会在运行期重试。");
            }

            Type projectileType = AccessTools.TypeByName(FlowerProjectileStateName);
            MethodInfo onEnter = projectileType != null ? AccessTools.Method(projectileType, "OnEnter") : null;
            if (onEnter == null)
            {
                LogWarning("触须生长衍生体：取不到 EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.OnEnter，只保留落地回调这一条路径。");
                // The impact hook stays active without this one; only the fallback path is lost.
                return;
            }

            harmony.Patch(onEnter, postfix: new HarmonyMethod(typeof(RexEntangleFlower), nameof(FlowerProjectileOnEnterPostfix)));
            LogInfo("补丁已挂载：EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.OnEnter <- FlowerProjectileOnEnterPostfix()（扎根兜底，与落地回调共用去重标记）");
        }

        // 「锁定传送」销毁衍生体后，确保这株衍生体真的被消耗掉。
        private static void PatchFlowerConsume(Harmony harmony)
        {
            Type teleportType = AccessTools.TypeByName(TeleportStateName);
            MethodInfo destroy = teleportType != null ? AccessTools.Method(teleportType, "DestroyTurretServer") : null;
            _fTrackedTarget = teleportType != null ? AccessTools.Field(teleportType, "trackedTarget") : null;
            // The postfix needs both the method and the trackedTarget field, so a missing one
            // cancels the whole patch.
            if (destroy == null || _fTrackedTarget == null)
            {
                LogWarning("触须生长衍生体：取不到 EntityStates.Treebot.ProliferationTeleport.DestroyTurretServer / trackedTarget，消耗兜底未生效。");
                return;
            }

            harmony.Patch(destroy, postfix: new HarmonyMethod(typeof(RexEntangleFlower), nameof(DestroyTurretPostfix)));
            LogInfo("补丁已挂载：EntityStates.Treebot.ProliferationTeleport.DestroyTurretServer <- DestroyTurretPostfix()（锁定传送后确保衍生体被消耗）");
        }

        // trackedTarget 是被传送的衍生体 body：从它的 master 移出 Deployable 并结束它。
        private static void DestroyTurretPostfix(object __instance)
        {
            // Runs after the teleport state has destroyed the turret. It works on the master
            // behind the tracked body, not on the state itself.
            if (!IsEnabled || !NetworkServer.active || __instance == null)
            {
                return;
            }

            try
            {
                CharacterBody target = _fTrackedTarget.GetValue(__instance) as CharacterBody;
                if (target == null)
                {
                    return;
                }

                CharacterMaster collidedMaster = target.master;
                if (collidedMaster == null)
                {
                    return;
                }

                // 先从 master 取 Deployable，没有再从 body 取。
                Deployable deployable = collidedMaster.GetComponent<Deployable>();
                if (deployable == null)
                {
                    deployable = target.GetComponent<Deployable>();
                }
                // A deployable with no owner is left alone. If no Deployable is found at all, the
                // code still falls through to TrueKill below.
                if (deployable != null && deployable.ownerMaster == null)
                {
                    return;
                }

                // 按 master 实例去重，防止同一根被反复处理。
                if (ConsumedMasters.Count > 256)
                {
                    ConsumedMasters.Clear();
                }
                // HashSet.Add returns false for an ID it already holds, so a repeated call for the
                // same master exits here. After the set is cleared, an earlier master could be
                // processed again.
                if (!ConsumedMasters.Add(collidedMaster.GetInstanceID()))
                {
                    return;
                }

                // 只调死亡方法，不对 master 做 “直接 Destroy” hack。
                if (deployable != null)
                {
                    CharacterMaster owner = deployable.ownerMaster;
                    if (owner != null)
                    {
                        // The deployable is removed from the owner first so that it no longer
                        // takes up a place in the owner's slot.
                        owner.RemoveDeployable(deployable);
                    }
                    // 有 onUndeploy 就触发它，否则直接 TrueKill。
                    if (deployable.onUndeploy != null)
                    {
                        // For flowers spawned by SpawnFlower, onUndeploy holds a listener that
                        // calls TrueKill on the spawned master, so both branches end the same way
                        // for them.
                        deployable.onUndeploy.Invoke();
                    }
                    else
                    {
                        collidedMaster.TrueKill();
                    }
                }
                else
                {
                    collidedMaster.TrueKill();
                }

                LogInfo("触须生长衍生体：传送后已补上消耗（RemoveDeployable + onUndeploy + TrueKill）。");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so that a failure here cannot break the
                // teleport state.
                LogWarning("触须生长衍生体消耗兜底异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void PerformImpactPostfix(ProjectileController __instance, ProjectileImpactInfo impactInfo)
        {
            // Only the server spawns, because MasterSummon and the Deployable bookkeeping happen
            // on the server.
            if (!IsEnabled || !NetworkServer.active || __instance == null)
            {
                return;
            }

            if (!IsEntangleProjectile(__instance))
            {
                return;
            }

            Transform flowerTransform = __instance.transform;
            // The estimated impact point and normal place the flower on the surface that was hit.
            // The projectile's own up and forward vectors are passed only as orientation hints.
            TrySpawn(__instance, impactInfo.estimatedPointOfImpact, impactInfo.estimatedImpactNormal, flowerTransform.up, flowerTransform.forward);
        }

        // 扎根兜底：取状态机所在对象上的 ProjectileController，是「触须生长」的射弹才生成。
        private static void FlowerProjectileOnEnterPostfix(EntityState __instance)
        {
            // outer is the entity state machine, so a null outer means there is no GameObject to
            // inspect.
            if (!IsEnabled || !NetworkServer.active || __instance == null || __instance.outer == null)
            {
                return;
            }

            GameObject flyingFlower = __instance.outer.gameObject;
            ProjectileController controller = flyingFlower.GetComponent<ProjectileController>();
            if (controller == null || !IsEntangleProjectile(controller))
            {
                return;
            }

            Transform flowerTransform = flyingFlower.transform;
            // This path has no surface normal, so world up is passed in; SpawnFlower then takes
            // the flower's facing from the projectile's up vector, or from its forward vector when
            // up is vertical.
            TrySpawn(controller, flowerTransform.position, Vector3.up, flowerTransform.up, flowerTransform.forward);
        }

        /// <summary>
        /// Shared by both hooks. Example: after a spawn at time 10.0 at (0,0,0), a call at 10.2
        /// from 2 m away returns early, while a call at 10.2 from 4 m away, or a call at 10.4 from
        /// anywhere, goes ahead.
        /// </summary>
        private static void TrySpawn(
            ProjectileController controller,
            Vector3 position,
            Vector3 normal,
            Vector3 up,
            Vector3 forward)
        {
            try
            {
                GameObject flower = controller.gameObject;
                // A projectile that already carries the marker has been handled by the other hook.
                if (flower.GetComponent<RexEntangleFlowerMarker>() != null)
                {
                    return;
                }

                // 同一落点在短时间内只补生成一次，过滤重复判定；判定窗口为 3 米、
                // 0.3 秒。
                if (Time.time - _lastSpawnTime < 0.3f && Vector3.Distance(_lastSpawnPosition, position) < 3f)
                {
                    return;
                }
                // The window is updated before spawning, so even a spawn that fails still blocks
                // nearby calls for 0.3 seconds.
                _lastSpawnTime = Time.time;
                _lastSpawnPosition = position;

                // The marker is added before the spawn, so the other hook skips this projectile
                // even if SpawnFlower returns early or throws.
                flower.AddComponent<RexEntangleFlowerMarker>();
                SpawnFlower(controller, position, normal, up, forward);
            }
            catch (Exception ex)
            {
                LogWarning("触须生长衍生体异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Compares, by reference, the catalog prefab for the controller's catalogIndex with
        /// FireFlower2's projectile prefab. Any exception from the catalog lookup counts as no
        /// match.
        /// </summary>
        private static bool IsEntangleProjectile(ProjectileController controller)
        {
            GameObject prefab = EntanglePrefab();
            if (prefab == null)
            {
                return false;
            }

            try
            {
                return ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex) == prefab;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // EntityStates.FireFlower2.projectilePrefab 是静态字段，取到就缓存。
        private static GameObject EntanglePrefab()
        {
            if (_entanglePrefab != null)
            {
                return _entanglePrefab;
            }
            if (_fEntanglePrefab == null)
            {
                return null;
            }

            try
            {
                // GetValue(null) reads a static field. A null result is not cached, so the read is
                // repeated on the next call.
                _entanglePrefab = _fEntanglePrefab.GetValue(null) as GameObject;
            }
            catch (Exception)
            {
                return null;
            }
            return _entanglePrefab;
        }

        // 在落点生成一个「增殖生长」衍生体：
        // Deployable 归属投射物主人的 master，slot = ProfFlowerTurret，走原版上限回收。
        private static void SpawnFlower(
            ProjectileController controller,
            Vector3 position,
            Vector3 normal,
            Vector3 up,
            Vector3 forward)
        {
            GameObject flowerMaster = FlowerMasterPrefab();
            if (flowerMaster == null)
            {
                if (!_masterMissingLogged)
                {
                    _masterMissingLogged = true;
                    LogWarning("触须生长衍生体：找不到 ProliferationFlowerTurretMaster，本次不生成（原版「增殖生长」不受影响）。");
                }
                return;
            }

            // The owner is the body object that fired the projectile; without it there is no
            // master to own the summon.
            GameObject ownerBodyObject = controller.owner;
            if (ownerBodyObject == null)
            {
                return;
            }

            CharacterBody ownerBody = ownerBodyObject.GetComponent<CharacterBody>();
            CharacterMaster ownerMaster = ownerBody != null ? ownerBody.master : null;
            if (ownerMaster == null)
            {
                return;
            }

            // A normal of near-zero length is replaced by world up so that the cross products
            // below stay meaningful.
            if (normal.sqrMagnitude < 0.001f)
            {
                normal = Vector3.up;
            }
            // Projects up onto the plane perpendicular to the normal. Example: normal (0,1,0) and
            // up (1,0,0) give up×normal = (0,0,1), then normal×(0,0,1) = (1,0,0), so the flower
            // faces +X. When up is parallel to the normal, both products are zero and forward is
            // used instead.
            Vector3 planar = Vector3.Cross(normal, Vector3.Cross(up, normal));
            if (planar.sqrMagnitude < 0.001f)
            {
                planar = forward;
            }
            // The surface normal becomes the flower's up axis.
            Quaternion rotation = Quaternion.LookRotation(planar, normal);

            MasterSummon summon = new MasterSummon();
            summon.masterPrefab = flowerMaster;
            summon.position = position;
            summon.rotation = rotation;
            summon.summonerBodyObject = ownerBodyObject;
            // Lets the summon spawn even when the team member limit has been reached.
            summon.ignoreTeamMemberLimit = true;

            TeamFilter filter = controller.teamFilter;
            if (filter != null)
            {
                // The summon joins the projectile's team rather than whatever team it would
                // otherwise get from the summoner.
                summon.teamIndexOverride = filter.teamIndex;
            }

            // Runs on the new master before its spawn completes. It attaches a Deployable whose
            // undeploy kills the master and puts it in the owner's ProfFlowerTurret slot, so it
            // shares that slot's limit with any other deployables there.
            summon.preSpawnSetupCallback = delegate(CharacterMaster spawnedMaster)
            {
                Deployable deployable = spawnedMaster.gameObject.AddComponent<Deployable>();
                deployable.onUndeploy = new UnityEngine.Events.UnityEvent();
                deployable.onUndeploy.AddListener(delegate { spawnedMaster.TrueKill(); });
                ownerMaster.AddDeployable(deployable, DeployableSlot.ProfFlowerTurret);
            };

            // A null result means the summon failed; nothing was counted or logged in that case.
            if (summon.Perform() == null)
            {
                return;
            }

            // This counter is used only to number the log lines.
            _spawnCount++;
            LogInfo("触须生长衍生体 #" + _spawnCount + "：在落点 " + position.ToString("F1")
                + " 生成 " + flowerMaster.name + "，ownerMaster = " + ownerMaster.name
                + "，slot = ProfFlowerTurret（走原版上限回收）。");
        }

        // 先按名字查 MasterCatalog；查不到再从射弹目录里找带生成衍生体组件的射弹，反查它的 master 预制体。
        private static GameObject FlowerMasterPrefab()
        {
            if (_flowerMasterPrefab != null)
            {
                return _flowerMasterPrefab;
            }

            try
            {
                MasterCatalog.MasterIndex byName = MasterCatalog.FindMasterIndex(FlowerMasterName);
                if (byName != MasterCatalog.MasterIndex.none)
                {
                    GameObject prefab = MasterCatalog.GetMasterPrefab(byName);
                    if (prefab != null)
                    {
                        _flowerMasterPrefab = prefab;
                        return prefab;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning("触须生长衍生体：按名字查 master 异常（已忽略）：" + ex.Message);
            }

            // The fallback needs all three reflection handles; if any is missing, it gives up and
            // the lookup is repeated on the next spawn.
            if (_deployComponentType == null || _fDeployMasterPrefab == null || _fProjectilePrefabs == null)
            {
                return null;
            }

            try
            {
                GameObject[] all = _fProjectilePrefabs.GetValue(null) as GameObject[];
                if (all == null)
                {
                    return null;
                }

                for (int i = 0; i < all.Length; i++)
                {
                    GameObject projectile = all[i];
                    if (projectile == null)
                    {
                        continue;
                    }

                    Component deployComponent = projectile.GetComponent(_deployComponentType);
                    if (deployComponent == null)
                    {
                        // The true argument also searches inactive children.
                        deployComponent = projectile.GetComponentInChildren(_deployComponentType, true);
                    }
                    if (deployComponent == null)
                    {
                        continue;
                    }

                    GameObject prefab = _fDeployMasterPrefab.GetValue(deployComponent) as GameObject;
                    // The first projectile, in catalog order, whose master prefab name contains
                    // FlowerTurret (ignoring case) wins and is cached.
                    if (prefab != null && prefab.name.IndexOf("FlowerTurret", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _flowerMasterPrefab = prefab;
                        return prefab;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning("触须生长衍生体：从射弹目录反查 master 异常（已忽略）：" + ex.Message);
            }

            return null;
        }

        private static void LogInfo(string message)
        {
            // Logging does nothing before Init has set _log.
            if (_log != null)
            {
                _log.LogInfo(message);
            }
        }

        private static void LogWarning(string message)
        {
            if (_log != null)
            {
                _log.LogWarning(message);
            }
        }
    }
}
