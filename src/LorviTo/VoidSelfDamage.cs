/*
 * Keeps a per-controller table of pending forced exits from corrupt mode and keeps lowering
 * corruption while each entry lives. ForceExitCorruptMode creates or refreshes an entry, zeroes
 * the void-item count of permanently corrupted controllers and drops corruption once. The
 * CorruptMode.FixedUpdate prefix and the per-frame Tick keep dropping it until the entry ends,
 * when Tick restores the saved count and removes the entry. A separate prefix blocks the
 * controller's heal handler entirely, and corruption is only changed on the server.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviTo
{
    /// <summary>
    /// 腐化值规则。
    ///
    ///   1. 受到治疗不再减少腐化值 —— 前缀拦掉 VoidSurvivorController.OnCharacterHealServer。
    ///   2. 强制退出腐化形态时把腐化值直接扣到下限。永久腐化时暂时把 voidItemCount 归零，
    ///      强制退出结束（超时、角色失去腐化 Buff 或控制器销毁）后立即还原。
    ///      挂起期间 CorruptMode.FixedUpdate 前缀与每帧 Tick 持续扣减腐化值。
    /// </summary>
    public static class VoidSelfDamage
    {
        /// <summary>
        /// 用于把腐化值一口气扣到下限的增量。
        /// </summary>
        internal const float FullCorruptionDrop = -1000000f;

        /// <summary>
        /// Seconds an entry survives after the most recent ForceExitCorruptMode call; each new call
        /// resets it to the full 2 s.
        /// </summary>
        const float ForceExitTimeout = 2f;

        // ---- 反射取到的成员 -----------------------------------------------------------------
        static readonly MethodInfo AddCorruptionMethod =
            AccessTools.Method(typeof(VoidSurvivorController), "AddCorruption");
        /// <summary>
        /// Read and written by reflection; when it cannot be found, permanently corrupted
        /// controllers keep their count and only the corruption drop is attempted.
        /// </summary>
        static readonly FieldInfo VoidItemCountField =
            AccessTools.Field(typeof(VoidSurvivorController), "voidItemCount");

        // CorruptMode.FixedUpdate + voidSurvivorController（取不到就不挂对应补丁，其他功能照常）
        static readonly Type CorruptModeType =
            AccessTools.TypeByName("EntityStates.VoidSurvivor.CorruptMode.CorruptMode");
        /// <summary>
        /// Null when the state type itself is not found, which makes Patch skip the FixedUpdate
        /// prefix.
        /// </summary>
        static readonly FieldInfo CorruptModeControllerField =
            CorruptModeType != null ? AccessTools.Field(CorruptModeType, "voidSurvivorController") : null;

        /// <summary>
        /// Keyed by controller so repeated calls for the same character share one entry; entries
        /// are only removed in TickForceExit.
        /// </summary>
        static readonly Dictionary<VoidSurvivorController, ForceExitState> _forceExit =
            new Dictionary<VoidSurvivorController, ForceExitState>();

        sealed class ForceExitState
        {
            public float Remaining;            // 剩余的强制退出时间（秒）
            public bool ItemCountOverridden;   // 是否暂时把 voidItemCount 归零了
            public int OriginalItemCount;      // 归零前的 voidItemCount
        }

        static ManualLogSource _log;
        static int _diagCount;
        const int DiagnosticCount = 6;

        /// <summary>
        /// Takes no config: these rules have no settings and are patched whenever Patch runs.
        /// </summary>
        public static void Init(ManualLogSource logger)
        {
            _log = logger;
        }

        public static void Patch(Harmony harmony)
        {
            // 1) 治疗不减腐化值
            MethodInfo heal = AccessTools.Method(typeof(VoidSurvivorController), "OnCharacterHealServer");
            // A missing heal method only skips rule 1; the FixedUpdate patch below is still
            // attempted.
            if (heal == null)
            {
                Log(LogLevel.Error, "治疗补丁失败：取不到 VoidSurvivorController.OnCharacterHealServer。");
            }
            else
            {
                harmony.Patch(heal,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(VoidSelfDamage), "OnCharacterHealServerPrefix")));
                Log(LogLevel.Info, "补丁已挂载：VoidSurvivorController.OnCharacterHealServer <- OnCharacterHealServerPrefix（受到治疗不再减少腐化值）");
            }

            // 2) 强制退出挂起期间在 CorruptMode.FixedUpdate 里继续扣减腐化值
            MethodInfo fixedUpdate = CorruptModeType != null ? AccessTools.Method(CorruptModeType, "FixedUpdate") : null;
            // Both are required, since without the field the prefix could not tell which
            // controller a CorruptMode state belongs to.
            if (fixedUpdate == null || CorruptModeControllerField == null)
            {
                Log(LogLevel.Error, "强制退出腐化补丁失败：取不到 CorruptMode.FixedUpdate / voidSurvivorController。");
                return;
            }
            harmony.Patch(fixedUpdate,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(VoidSelfDamage), "CorruptModeFixedUpdatePrefix")));
            Log(LogLevel.Info, "补丁已挂载：VoidSurvivor.CorruptMode.FixedUpdate <- CorruptModeFixedUpdatePrefix（抑制最后一次清空腐化值）");
        }

        static void CorruptModeFixedUpdatePrefix(object __instance)
        {
            // Fast exit when nothing is pending, avoiding a reflection read on every physics step.
            if (_forceExit.Count == 0 || CorruptModeControllerField == null)
            {
                return;
            }
            // Only states whose controller has a pending entry are affected; corruption is lowered
            // before the original FixedUpdate runs.
            VoidSurvivorController controller = CorruptModeControllerField.GetValue(__instance) as VoidSurvivorController;
            if (controller == null || !_forceExit.ContainsKey(controller))
            {
                return;
            }
            DropCorruption(controller);
        }

        public static string Summary()
        {
            return "腐化值规则：治疗不再减少腐化值；抑制最后一次才清空腐化值并退出形态。";
        }

        // ---------------------------------------------------------------------------------------
        // 1) OnCharacterHealServer（治疗不减腐化值）
        // ---------------------------------------------------------------------------------------

        // 返回 false 表示跳过原方法。
        static bool OnCharacterHealServerPrefix()
        {
            // Applies to every heal, not only those during corrupt mode, so no part of that
            // handler ever runs.
            return false;
        }

        // ---------------------------------------------------------------------------------------
        // 2) 强制退出腐化
        // ---------------------------------------------------------------------------------------

        /// <summary>每帧推进各挂起中的强制退出状态的倒计时；从 VoidFiendModule.Tick 调用。</summary>
        public static void Tick()
        {
            // Clients return early; the table only advances on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            TickForceExit(Time.deltaTime);
        }

        /// <summary>
        /// 给这个角色挂一个强制退出腐化形态的状态并立即扣减腐化值；之后持续扣减，
        /// 直到角色失去腐化 Buff、控制器销毁或 ForceExitTimeout 秒超时。
        /// </summary>
        public static void ForceExitCorruptMode(CharacterBody body)
        {
            if (body == null)
            {
                return;
            }
            // A body without the controller is logged and ignored, and no entry is created.
            VoidSurvivorController controller = body.GetComponent<VoidSurvivorController>();
            if (controller == null)
            {
                Log(LogLevel.Warning, "抑制：取不到 VoidSurvivorController，无法终止腐化形态。");
                return;
            }

            // Captured before any change, only for the diagnostic log line below.
            float beforeCorruption = controller.corruption;
            float beforeMinimum = controller.minimumCorruption;
            bool permanent = controller.isPermanentlyCorrupted;

            ForceExitState state;
            // Calling again while an entry exists reuses it and refreshes Remaining to the full
            // timeout.
            if (!_forceExit.TryGetValue(controller, out state))
            {
                state = new ForceExitState();
                _forceExit.Add(controller, state);
            }
            state.Remaining = ForceExitTimeout;

            // 永久腐化：暂时把 voidItemCount 归零以允许退出形态，强制退出结束后还原。
            if (permanent && VoidItemCountField != null && !state.ItemCountOverridden)
            {
                // The ItemCountOverridden guard keeps the first saved count: a second call while
                // already zeroed would otherwise save 0 as the original and later restore 0.
                try
                {
                    state.OriginalItemCount = Convert.ToInt32(VoidItemCountField.GetValue(controller));
                    VoidItemCountField.SetValue(controller, 0);
                    state.ItemCountOverridden = true;
                    Log(LogLevel.Info, "抑制：检测到永久腐化，临时把虚空物品计数归零以允许退出形态。");
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "抑制：永久腐化兜底失败（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }

            // The first drop happens right away; later drops come from the FixedUpdate prefix and
            // Tick.
            DropCorruption(controller);

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "抑制：最后一次使用，清空腐化值并退出形态 —— 腐化值 "
                    + beforeCorruption.ToString("0.##") + " → " + controller.corruption.ToString("0.##")
                    + "，下限 " + beforeMinimum.ToString("0.##")
                    + "，永久腐化=" + permanent + "。");
            }
        }

        static void DropCorruption(VoidSurvivorController controller)
        {
            // 只在服务器上扣减；已经在下限（含恰好等于）上就什么都不用做。
            if (controller == null || AddCorruptionMethod == null || !NetworkServer.active)
            {
                return;
            }
            if (controller.corruption <= controller.minimumCorruption)
            {
                return;
            }
            try
            {
                // The delta is passed by reflection as a boxed float; exceptions from the call are
                // logged and ignored, leaving corruption unchanged.
                AddCorruptionMethod.Invoke(controller, new object[] { FullCorruptionDrop });
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "抑制：清空腐化值失败（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Counts each entry down by dt and ends it on timeout, a destroyed controller or a lost
        /// corrupt-mode buff. Example: at 60 frames per second dt is about 0.0167, so an entry that
        /// is not refreshed lasts about 120 frames.
        /// </summary>
        static void TickForceExit(float dt)
        {
            if (_forceExit.Count == 0)
            {
                return;
            }
            BuffDef corruptBuff = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            // Finished entries are collected and removed after the loop, since removing from a
            // Dictionary while enumerating it throws.
            List<VoidSurvivorController> remove = new List<VoidSurvivorController>();
            foreach (KeyValuePair<VoidSurvivorController, ForceExitState> entry in _forceExit)
            {
                VoidSurvivorController controller = entry.Key;
                ForceExitState state = entry.Value;
                state.Remaining -= dt;
                // Unity's null comparison also catches a destroyed controller that is still held
                // as a key.
                bool stop = state.Remaining <= 0f || controller == null;
                // When the corrupt-mode BuffDef is unavailable, only the timeout or destruction
                // ends an entry.
                if (!stop && corruptBuff != null)
                {
                    // 角色已经没有腐化 Buff，就不再扣减。
                    CharacterBody target = controller.GetComponent<CharacterBody>();
                    stop = target == null || !target.HasBuff(corruptBuff);
                }
                if (!stop)
                {
                    // An entry that is still running gets another drop on each tick.
                    DropCorruption(controller);
                }
                else
                {
                    // 无论因为超时、失去腐化 Buff 还是对象销毁，都先还原被归零的虚空物品计数。
                    if (controller != null && state.ItemCountOverridden && VoidItemCountField != null)
                    {
                        try
                        {
                            VoidItemCountField.SetValue(controller, state.OriginalItemCount);
                        }
                        catch (Exception ex)
                        {
                            Log(LogLevel.Warning, "抑制：还原虚空物品计数失败（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                        }
                        // Cleared even if the restore threw, so no later pass writes the count
                        // again.
                        state.ItemCountOverridden = false;
                    }
                    // A destroyed controller is removed without any restore, since there is
                    // nothing to write back to.
                    remove.Add(controller);
                }
            }
            for (int i = 0; i < remove.Count; i++)
            {
                _forceExit.Remove(remove[i]);
            }
        }

        static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
