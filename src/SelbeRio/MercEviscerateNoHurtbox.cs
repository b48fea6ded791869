/*
 * Makes the Merc's hurtboxes inactive during Eviscerate's slashing state by raising the reference
 * counter on its HurtBoxGroup when Evis enters, and lowering it a set time after Evis exits.
 * OnEnterPostfix opens a Hold per body in the static Holds dictionary, and OnExitPostfix stamps
 * that hold's release time. Tick releases holds that are due, whose body is gone or dead, or that
 * stayed open past MaxHoldSeconds, and it has to be called repeatedly for any release to happen.
 * Each Hold stands for exactly one count on its group. ReleaseHold removes that count and the
 * dictionary entry together, so re-entering Evis never stacks counts on the same group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
    // 剔除内脏（雇佣兵 R / Evis）：进入“持续斩击”阶段（EntityStates.Merc.Evis.OnEnter）时，
    // 通过 HurtBoxGroup.hurtBoxesDeactivatorCounter 把自己的所有受击判定框整体取消激活，
    // 让敌方无法再命中自己；持续斩击阶段结束（OnExit）后再保持 Lingering 秒后还原。
    public static class MercEviscerateNoHurtbox
    {
        // 安全阀：连续斩击阶段无论如何不会无限挂着的秒数，超时一律还原判定框。
        private const float MaxHoldSeconds = 20f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Lingering;
        private static ManualLogSource _log;
        /// <summary>
        /// Getter for EntityState.characterBody, resolved once in Init; when it is null, GetBody
        /// always returns null and no hold is ever opened.
        /// </summary>
        private static PropertyInfo _bodyProperty;

        private static bool _loggedFirstEnter;
        private static bool _loggedFirstExit;
        private static bool _loggedFirstRelease;
        private static bool _loggedBodyMissing;

        /// <summary>
        /// One entry per body; each entry accounts for one count that was added to its group and
        /// not yet removed.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Hold> Holds = new Dictionary<CharacterBody, Hold>();

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;
            Enabled = config.Bind(
                "Eviscerate",
                "EviscerateNoHurtboxEnabled",
                true,
                "命中敌人后的持续斩击阶段是否停用自身受击判定框（与「异端跨越 / 影逝」同款效果）。");
            Lingering = config.Bind(
                "Eviscerate",
                "EviscerateNoHurtboxLingering",
                0.6f,
                "持续斩击阶段结束后，无碰撞箱效果额外保持的秒数。0.6 = 整个斩击阶段 +0.6 秒。\n与影逝一致，用 HurtBoxGroup.hurtBoxesDeactivatorCounter 的引用计数实现。");
            _bodyProperty = AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");
            if (_bodyProperty == null)
            {
                Log(LogLevel.Error, "找不到 EntityState.characterBody，剔除内脏无碰撞箱功能不可用");
            }
        }

        public static void Patch(Harmony harmony)
        {
            PatchOne(harmony, typeof(EntityStates.Merc.Evis), "OnEnter", nameof(OnEnterPostfix));
            PatchOne(harmony, typeof(EntityStates.Merc.Evis), "OnExit", nameof(OnExitPostfix));
        }

        /// <summary>
        /// Each method is patched on its own, so a failure on one still leaves the other attached;
        /// exceptions are logged instead of being thrown to the caller.
        /// </summary>
        private static void PatchOne(Harmony harmony, Type target, string targetMethod, string patchMethod)
        {
            try
            {
                MethodInfo original = AccessTools.Method(target, targetMethod);
                MethodInfo postfix = AccessTools.Method(typeof(MercEviscerateNoHurtbox), patchMethod);
                if (original == null || postfix == null)
                {
                    Log(LogLevel.Error, "剔除内脏无碰撞箱：找不到方法 " + target.Name + "." + targetMethod + " / " + patchMethod + "，补丁未挂");
                    return;
                }
                harmony.Patch(original, null, new HarmonyMethod(postfix));
                Log(LogLevel.Info, "剔除内脏无碰撞箱：已挂 " + target.Name + "." + targetMethod + " Postfix");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "剔除内脏无碰撞箱：挂 " + targetMethod + " 失败 -> " + ex);
            }
        }

        // 进入持续斩击阶段：关自己的 hurtBoxGroup（计数器 +1）。
        // 同一 hurtBoxGroup 只关一次，避免反复 +1 / -1 把计数器调乱。
        public static void OnEnterPostfix(EntityStates.Merc.Evis __instance)
        {
            // Checked on each call, so disabling the feature stops new holds while Tick releases
            // the existing ones.
            if (!Enabled.Value)
            {
                return;
            }

            CharacterBody body = GetBody(__instance);
            HurtBoxGroup group = body != null ? body.hurtBoxGroup : null;
            // A null body or group means there is nothing to deactivate; the warning is written
            // only once.
            if (group == null)
            {
                if (!_loggedBodyMissing)
                {
                    _loggedBodyMissing = true;
                    Log(LogLevel.Warning, "剔除内脏：拿不到 characterBody / hurtBoxGroup，本次不启用无碰撞箱");
                }
                return;
            }

            Hold existing;
            if (Holds.TryGetValue(body, out existing))
            {
                // Example: the counter goes from 0 to 1 on the first entry and stays at 1 on a
                // re-entry with the same group.
                if (existing.Group == group)
                {
                    // 同一 hurtBoxGroup：取消未完成的 OnExit 释放定时，并刷新阶段起点，让释放从这次阶段算起。
                    existing.ReleaseAt = -1f;
                    existing.EnteredAt = Time.time;
                    return;
                }
                // A different group for the same body has its old count released first, so that
                // count is not left raised.
                ReleaseHold(body, existing);
            }

            // Example: 0 becomes 1 and stays there until ReleaseHold lowers it back to 0.
            group.hurtBoxesDeactivatorCounter += 1;
            Holds[body] = new Hold { Group = group, ReleaseAt = -1f, EnteredAt = Time.time };
            if (!_loggedFirstEnter)
            {
                _loggedFirstEnter = true;
                Log(LogLevel.Info, "剔除内脏：持续斩击阶段已停用自身受击判定框（hurtBoxesDeactivatorCounter +1）");
            }
        }

        // 持续斩击阶段结束：不立刻释放，记下释放时刻（当前时间 + Lingering），由 Tick() 在到点时释放。
        public static void OnExitPostfix(EntityStates.Merc.Evis __instance)
        {
            if (!Enabled.Value)
            {
                return;
            }

            CharacterBody body = GetBody(__instance);
            Hold hold;
            // Without a hold, OnEnter skipped this body and there is nothing to schedule.
            if (body == null || !Holds.TryGetValue(body, out hold))
            {
                return;
            }

            float linger = Lingering.Value;
            // A negative lingering time is clamped to 0, so the release happens on the next Tick.
            if (linger < 0f)
            {
                linger = 0f;
            }
            // Example: exiting at 30 with 0.6 gives 30.6. Hold is a class, so this write changes
            // the entry stored in Holds.
            hold.ReleaseAt = Time.time + linger;
            if (!_loggedFirstExit)
            {
                _loggedFirstExit = true;
                Log(LogLevel.Info, "剔除内脏：斩击阶段结束，受击判定框继续停用 " + linger.ToString("0.##") + " 秒");
            }
        }

        // 到点释放，并兜底 body 死亡 / 功能禁用 / 超时。
        public static void Tick()
        {
            if (Holds.Count == 0)
            {
                return;
            }
            // Disabling the feature releases every hold at once.
            if (!Enabled.Value)
            {
                ReleaseAll();
                return;
            }

            float now = Time.time;
            // Bodies are collected first because ReleaseHold removes entries from Holds, which
            // cannot be modified while it is being enumerated.
            List<CharacterBody> dead = null;
            foreach (KeyValuePair<CharacterBody, Hold> kv in Holds)
            {
                CharacterBody body = kv.Key;
                Hold hold = kv.Value;
                // A missing group, body or health component, or a dead body, all count as gone.
                bool bodyGone = hold.Group == null || body == null || body.healthComponent == null || !body.healthComponent.alive;
                // Only a hold whose exit has been seen (ReleaseAt >= 0) is released by time.
                bool timedOutAtExit = hold.ReleaseAt >= 0f && now >= hold.ReleaseAt;
                // A hold still inside the slashing phase is forced open after 20 seconds from its
                // last entry; entered at 10 and never exited, it is released on the first Tick
                // after 30.
                bool wayTooLong = hold.ReleaseAt < 0f && now - hold.EnteredAt > MaxHoldSeconds;
                if (bodyGone || timedOutAtExit || wayTooLong)
                {
                    if (dead == null)
                    {
                        dead = new List<CharacterBody>();
                    }
                    dead.Add(body);
                    if (wayTooLong)
                    {
                        Log(LogLevel.Warning, "剔除内脏：斩击阶段超过 " + MaxHoldSeconds.ToString("0.#") + " 秒未结束，强制还原受击判定框");
                    }
                }
            }

            if (dead == null)
            {
                return;
            }
            for (int i = 0; i < dead.Count; i++)
            {
                Hold h;
                if (Holds.TryGetValue(dead[i], out h))
                {
                    ReleaseHold(dead[i], h);
                }
            }
        }

        private static void ReleaseAll()
        {
            // Keys are copied because ReleaseHold removes entries during the loop.
            List<CharacterBody> keys = new List<CharacterBody>(Holds.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                Hold h;
                if (Holds.TryGetValue(keys[i], out h))
                {
                    ReleaseHold(keys[i], h);
                }
            }
        }

        private static void ReleaseHold(CharacterBody body, Hold hold)
        {
            if (hold.Group != null)
            {
                int c = hold.Group.hurtBoxesDeactivatorCounter;
                // Lowered only while above 0, so the counter never goes negative.
                if (c > 0)
                {
                    hold.Group.hurtBoxesDeactivatorCounter = c - 1;
                }
            }
            // The entry is removed even when the group is null, so such a hold does not stay in
            // Holds.
            Holds.Remove(body);
            if (!_loggedFirstRelease)
            {
                _loggedFirstRelease = true;
                Log(LogLevel.Info, "剔除内脏：已还原自身受击判定框（hurtBoxesDeactivatorCounter -1）");
            }
        }

        private static CharacterBody GetBody(object state)
        {
            if (_bodyProperty == null || state == null)
            {
                return null;
            }
            try
            {
                // A thrown getter or a value that is not a CharacterBody both give null, and
                // callers treat null as no body.
                return _bodyProperty.GetValue(state, null) as CharacterBody;
            }
            catch
            {
                return null;
            }
        }

        public static string Summary()
        {
            return "剔除内脏（雇佣兵 R）：命中后的持续斩击阶段停用自身受击判定框（同异端跨越 / 影逝），阶段结束后再保持 " + Lingering.Value.ToString("0.##") + " 秒。";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// A reference type, so OnEnterPostfix and OnExitPostfix change the stored hold in place
        /// without writing it back.
        /// </summary>
        private sealed class Hold
        {
            public HurtBoxGroup Group;
            /// <summary>
            /// Time of the most recent entry, refreshed on re-entry; Tick measures MaxHoldSeconds
            /// from it.
            /// </summary>
            public float EnteredAt;
            public float ReleaseAt = -1f;   // <0 = 还在斩击阶段中；>=0 = OnExit 已触发，到点释放
        }
    }
}
