/*
 * Repairs broken Turret1Body units when the CrowdControlSlamGround state deploys, using a Harmony
 * postfix on DeployOnceServer that acts only on the server. The postfix scans every
 * DronePurchaseRepair in the scene and resolves each to its CharacterBody, master and
 * DroneRepairMaster. It keeps those whose repair flag is set and whose default and current body
 * index both equal Turret1Body's. Each candidate goes to TryRepair, which first fires free copies
 * of nearby turret purchase interactions as the deployer, then calls PurchaseRepair if the flag is
 * still set. When no candidate turns up, RepairNearbyInteractions fires every turret interaction
 * within 80 m of the deployer instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RenroVia
{
    /// <summary>
    /// 集结据点部署时修复已损坏的枪手机枪塔。
    /// 挂在 CrowdControlSlamGround.DeployOnceServer 之后：按场景中的 DronePurchaseRepair
    /// 组件找出损坏的 Turret1Body，先免费触发其附近的 TURRET1 交互，未生效时再调用
    /// DronePurchaseRepair.PurchaseRepair()；没有候选时免费触发部署者附近的 TURRET1 交互。
    /// </summary>
    internal static class EnforcerRallyTurretRepair
    {
        /// <summary>
        /// Gates LogOnce for the whole session. It is shared by all three LogOnce messages, so only
        /// the first of them is ever written.
        /// </summary>
        private static ManualLogSource _log;
        private static bool _logged;

        /// <summary>
        /// Reads the state's characterBody, which DeployPostfix treats as the deployer.
        /// </summary>
        private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(
            typeof(EntityState), "characterBody");

        /// <summary>
        /// HaveRepairBody is used both to pick candidates and, once it reads false, to judge a
        /// repair done.
        /// </summary>
        private static readonly FieldInfo HaveRepairBodyField = AccessTools.Field(
            typeof(DroneRepairMaster), "HaveRepairBody");

        private static readonly FieldInfo DefaultBodyIndexField = AccessTools.Field(
            typeof(DroneRepairMaster), "defaultBodyIndex");

        /// <summary>
        /// droneBody and ownerMaster are only read for the candidate log line.
        /// </summary>
        private static readonly FieldInfo DroneBodyField = AccessTools.Field(
            typeof(DroneRepairMaster), "droneBody");

        private static readonly FieldInfo OwnerMasterField = AccessTools.Field(
            typeof(DroneRepairMaster), "ownerMaster");

        private static readonly FieldInfo PurchaseRepairBodyField = AccessTools.Field(
            typeof(DronePurchaseRepair), "characterBody");

        /// <summary>
        /// bodyIndex is read by reflection and compared as an int, like defaultBodyIndex.
        /// </summary>
        private static readonly FieldInfo BodyIndexField = AccessTools.Field(
            typeof(CharacterBody), "bodyIndex");

        /// <summary>
        /// Invoked directly with the deployer's Interactor to start a purchase on the deployer's
        /// behalf.
        /// </summary>
        private static readonly MethodInfo OnInteractionBeginMethod = AccessTools.Method(
            typeof(PurchaseInteraction), "OnInteractionBegin");

        private static readonly MethodInfo PurchaseRepairMethod = AccessTools.Method(
            typeof(DronePurchaseRepair), "PurchaseRepair");

        // 机枪塔修复交互的标识。
        private const string TurretInteractableToken = "TURRET1_INTERACTABLE_NAME";
        /// <summary>
        /// An interaction counts as a turret repair when either its display name token or its
        /// context token matches.
        /// </summary>
        private const string TurretContextToken = "TURRET1_CONTEXT";
        private const string TurretBodyName = "Turret1Body";

        /// <summary>
        /// Only keeps the logger; the config is not read.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [集结据点:部署时修复已损坏的枪手机枪塔]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Any missing member here stops the patch from being installed, so DeployPostfix never
            // runs with these null.
            if (CharacterBodyProperty == null
                || HaveRepairBodyField == null || DefaultBodyIndexField == null
                || PurchaseRepairBodyField == null
                || OnInteractionBeginMethod == null
                || PurchaseRepairMethod == null)
            {
                Log(LogLevel.Error,
                    "集结据点修塔补丁失败：反射取不到必要成员"
                    + "（characterBody/HaveRepairBody/defaultBodyIndex/DronePurchaseRepair.characterBody/OnInteractionBegin/PurchaseRepair）。");
                return;
            }

            // The slam state is looked up by name. If the type or its DeployOnceServer method is
            // absent, nothing is patched.
            Type slamType = AccessTools.TypeByName(
                "EntityStates.Enforcer.CrowdControlSlamGround");
            MethodInfo deployMethod = slamType == null
                ? null
                : AccessTools.Method(slamType, "DeployOnceServer");
            if (deployMethod == null)
            {
                Log(LogLevel.Error,
                    "集结据点修塔补丁失败：取不到 CrowdControlSlamGround.DeployOnceServer。");
                return;
            }

            harmony.Patch(
                deployMethod,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(EnforcerRallyTurretRepair), "DeployPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：CrowdControlSlamGround.DeployOnceServer <- DeployPostfix"
                + "（部署据点时按 DronePurchaseRepair 组件识别并修复损坏炮塔）。");
        }

        /// <summary>
        /// Runs after each DeployOnceServer. The instance is typed as object because the state type
        /// is only found by name.
        /// </summary>
        private static void DeployPostfix(object __instance)
        {
            try
            {
                if (!NetworkServer.active)
                {
                    return;
                }

                // With no owner body or master there is no deployer to act for, so nothing is
                // repaired.
                CharacterBody ownerBody = CharacterBodyProperty.GetValue(__instance) as CharacterBody;
                if (ownerBody == null || ownerBody.master == null)
                {
                    return;
                }

                // 部署者作为交互发起者。
                Interactor interactor = ownerBody.GetComponent<Interactor>();

                // The interactor may be null; then the interactions are made free and available
                // for a moment but never started. The turret index is looked up on every deploy.
                int turretIndex = (int)BodyCatalog.FindBodyIndex(TurretBodyName);

                // 按 DronePurchaseRepair 组件找出损坏的枪手机枪塔并逐个修复。
                {
                    // Each deploy logs the component count. It then resolves each component's body
                    // from its characterBody field, falling back to a CharacterBody on the same
                    // object.
                    DronePurchaseRepair[] purchaseRepairs = UnityEngine.Object.FindObjectsOfType<DronePurchaseRepair>();
                    Log(LogLevel.Info,
                        "集结据点修塔：场景 DronePurchaseRepair 组件数 = " + purchaseRepairs.Length);
                    int candidate = 0;
                    int repaired = 0;
                    HashSet<DroneRepairMaster> seenRepairs = new HashSet<DroneRepairMaster>();
                    for (int i = 0; i < purchaseRepairs.Length; i++)
                    {
                        DronePurchaseRepair purchaseRepair = purchaseRepairs[i];
                        if (purchaseRepair == null)
                        {
                            continue;
                        }
                        CharacterBody brokenBody = PurchaseRepairBodyField.GetValue(purchaseRepair) as CharacterBody;
                        if (brokenBody == null)
                        {
                            brokenBody = purchaseRepair.GetComponent<CharacterBody>();
                        }
                        CharacterMaster brokenMaster = brokenBody != null ? brokenBody.master : null;
                        // A missing body, master or DroneRepairMaster is logged for that
                        // component, which is then skipped.
                        DroneRepairMaster repair = brokenMaster != null
                            ? brokenMaster.GetComponent<DroneRepairMaster>()
                            : null;
                        if (repair == null)
                        {
                            Log(LogLevel.Info,
                                "集结据点修塔：DronePurchaseRepair 无有效 body/master/repair（"
                                + (brokenBody != null ? brokenBody.name : "null") + "）。");
                            continue;
                        }
                        // Several DronePurchaseRepair components can lead to the same
                        // DroneRepairMaster. HashSet.Add returns false for repeats, so each master
                        // is handled once.
                        if (!seenRepairs.Add(repair))
                        {
                            continue;
                        }
                        bool haveRepairBody = (bool)HaveRepairBodyField.GetValue(repair);
                        object defaultBodyIndex = DefaultBodyIndexField.GetValue(repair);
                        object currentBodyIndex = BodyIndexField.GetValue(brokenBody);

                        CharacterMaster droneOwner =
                            OwnerMasterField.GetValue(repair) as CharacterMaster;
                        CharacterBody droneBody = DroneBodyField.GetValue(repair) as CharacterBody;
                        // Every resolved master is logged with its flag and indices before the
                        // candidate test, so rejected ones can be traced.
                        Log(LogLevel.Info,
                            "集结据点修塔候选：body=" + brokenBody.name
                            + "，HaveRepairBody=" + haveRepairBody
                            + "，default=" + Convert.ToInt32(defaultBodyIndex)
                            + "，current=" + Convert.ToInt32(currentBodyIndex)
                            + "（Turret1Body=" + turretIndex
                            + "），ownerMaster="
                            + (droneOwner != null ? droneOwner.name : "null")
                            + "，droneBody="
                            + (droneBody != null ? droneBody.name : "null"));
                        // Candidate rule: HaveRepairBody must be true, and both the default and
                        // current body index must equal Turret1Body's. A master whose current
                        // index differs from its default is skipped.
                        if (!haveRepairBody
                            || Convert.ToInt32(defaultBodyIndex) != turretIndex
                            || Convert.ToInt32(currentBodyIndex) != turretIndex)
                        {
                            continue;
                        }

                        // candidate counts every qualifying turret whether or not TryRepair
                        // succeeds; repaired counts only those whose HaveRepairBody cleared.
                        candidate++;
                        if (TryRepair(
                            purchaseRepair, repair, brokenBody, interactor))
                        {
                            repaired++;
                            Log(LogLevel.Info,
                                "集结据点：已修复损坏的枪手机枪塔（"
                                + brokenBody.name + "）。");
                        }
                        else
                        {
                            Log(LogLevel.Warning,
                                "集结据点：损坏炮塔修复失败（" + brokenBody.name + "）。");
                        }
                    }

                    // The no-components and no-candidates cases go through LogOnce, so they appear
                    // at most once per session. Otherwise each deploy writes a statistics line.
                    if (purchaseRepairs.Length == 0)
                    {
                        LogOnce(LogLevel.Warning,
                            "集结据点修塔：场上没有 DronePurchaseRepair 组件。");
                    }
                    else if (candidate == 0)
                    {
                        LogOnce(LogLevel.Warning,
                            "集结据点修塔：找到 DronePurchaseRepair 但没有损坏枪手机枪塔候选。");
                    }
                    else
                    {
                        Log(LogLevel.Info, "集结据点修塔统计：候选 " + candidate
                            + "，成功 " + repaired + "。");
                    }

                    // The 80 m fallback runs when nothing qualified, including when the scene has
                    // no DronePurchaseRepair at all.
                    if (candidate == 0)
                    {
                        RepairNearbyInteractions(ownerBody, interactor);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends this deploy's work. The warning shares LogOnce's single flag.
                LogOnce(LogLevel.Warning,
                    "集结据点修塔异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Fires every turret interaction within 80 m of the deployer's footPosition, one at a
        /// time. Each is made available and free for the call and restored afterwards.
        /// </summary>
        private static void RepairNearbyInteractions(
            CharacterBody owner, Interactor interactor)
        {
            try
            {
                // 兜底：免费触发部署者 80m 内的 TURRET1 交互。
                PurchaseInteraction[] interactions = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>();
                int fired = 0;
                for (int i = 0; i < interactions.Length; i++)
                {
                    PurchaseInteraction p = interactions[i];
                    if (p == null
                        || (p.displayNameToken != TurretInteractableToken
                            && p.contextToken != TurretContextToken))
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(
                        p.transform.position, owner.footPosition);
                    if (distance > 80f)
                    {
                        continue;
                    }

                    // 临时设为免费且可用，结束后恢复原值。
                    int oldCost = p.cost;
                    // Both values are saved before they change. The finally block puts them back
                    // even when OnInteractionBegin throws, and that exception then ends the loop
                    // through the outer catch.
                    bool oldAvailable = p.available;
                    try
                    {
                        p.available = true;
                        p.cost = 0;
                        if (interactor != null)
                        {
                            OnInteractionBeginMethod.Invoke(p, new object[] { interactor });
                        }
                        fired++;
                        Log(LogLevel.Info,
                            "集结据点修塔兜底：已免费触发 TURRET1 交互（距离 "
                            + distance.ToString("F1") + "m，原价格 "
                            + oldCost + "）。");
                    }
                    finally
                    {
                        p.cost = oldCost;
                        p.available = oldAvailable;
                    }
                }
                Log(LogLevel.Info,
                    "集结据点修塔兜底：附近 TURRET1 交互触发数 = " + fired);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning,
                    "集结据点修塔兜底异常：" + e.GetType().Name + " " + e.Message);
            }
        }


        /// <summary>
        /// Returns true once the master's HaveRepairBody reads false. It first tries turret
        /// interactions within 5 m of the broken body, checking the flag after each. If none clears
        /// it, or that path throws, it enables the DronePurchaseRepair component, calls
        /// PurchaseRepair, and reports the flag's final state.
        /// </summary>
        private static bool TryRepair(
            DronePurchaseRepair purchaseRepair,
            DroneRepairMaster repair,
            CharacterBody brokenBody,
            Interactor interactor)
        {
            try
            {
                // 优先免费触发损坏炮塔 5m 内的 TURRET1 交互。
                PurchaseInteraction[] purchaseInteractions = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>();
                for (int p = 0; p < purchaseInteractions.Length; p++)
                {
                    PurchaseInteraction purchase = purchaseInteractions[p];
                    if (purchase == null
                        || (purchase.displayNameToken != TurretInteractableToken
                            && purchase.contextToken != TurretContextToken))
                    {
                        continue;
                    }
                    // Example: an interaction 4.2 m from the broken body is fired; one at 5.1 m is
                    // skipped.
                    float distance = Vector3.Distance(
                        purchase.transform.position, brokenBody.transform.position);
                    if (distance > 5f)
                    {
                        continue;
                    }
                    int oldCost = purchase.cost;
                    bool oldAvailable = purchase.available;
                    try
                    {
                        purchase.available = true;
                        purchase.cost = 0;
                        if (interactor != null)
                        {
                            OnInteractionBeginMethod.Invoke(purchase, new object[] { interactor });
                        }
                        Log(LogLevel.Info,
                            "集结据点修塔：已触发付费交互（距离 "
                            + distance.ToString("F1") + "m，原价格 "
                            + oldCost + "）。");
                    }
                    finally
                    {
                        purchase.cost = oldCost;
                        purchase.available = oldAvailable;
                    }
                    // A cleared flag means this turret is repaired, so the remaining interactions
                    // are not fired. Otherwise the next one in range is tried.
                    if (!(bool)HaveRepairBodyField.GetValue(repair))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // 交互路径失败时继续走下面的 PurchaseRepair。
                Log(LogLevel.Info,
                    "集结据点修塔：交互路径未生效 —— "
                    + e.GetType().Name + " " + e.Message);
            }

            try
            {
                // The component is switched on before PurchaseRepair is invoked and stays on
                // afterwards.
                purchaseRepair.enabled = true;
                PurchaseRepairMethod.Invoke(purchaseRepair, null);
                Log(LogLevel.Info,
                    "集结据点修塔：已调用 DronePurchaseRepair.PurchaseRepair()。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning,
                    "集结据点修塔：PurchaseRepair 异常 —— "
                    + e.GetType().Name + " " + e.Message);
            }
            // The flag is read again even when PurchaseRepair threw, so the result reflects
            // whatever state either path left.
            return !(bool)HaveRepairBodyField.GetValue(repair);
        }

        /// <summary>
        /// Writes only the first message passed in over the whole session; later calls are dropped
        /// even with different text.
        /// </summary>
        private static void LogOnce(LogLevel level, string message)
        {
            if (_logged)
            {
                return;
            }
            _logged = true;
            Log(level, message);
        }

        /// <summary>
        /// Drops messages until Init supplies a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
