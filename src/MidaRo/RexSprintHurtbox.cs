/*
 * Each Tick scans live CharacterBody instances for the Treebot body index. While such a body is
 * grounded and moving horizontally, it lowers the centers of that body's hurtbox colliders in
 * world space, and restores them otherwise. Per-body BodyState entries in States keep the
 * HurtBoxGroup they were built from and each collider's original center, so every shift is
 * computed from the original rather than stacking frame after frame. An entry is rebuilt when the
 * body's group changes, and restored and dropped once the body leaves the instance list, dies or
 * lacks a health component. Tick must be called repeatedly, since restoring depends on later
 * calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace MidaRo
{
    // =====================================================================
    // REX (Treebot) 在地面上奔跑时，把自身受击判定框(hurtbox)沿世界垂直方向下移。
    //
    // 只改 hurtbox 碰撞体的 center，不碰相机、动画、技能或移速。
    // 停下或离地时还原到原版位置。
    //
    // 实现要点：
    //   * 首次 Tick 时用 BodyCatalog.FindBodyIndex("TreebotBody") 解析 REX 的 bodyIndex；
    //   * 每帧枚举 CharacterBody.readOnlyInstancesList 里的 Treebot，按 body 缓存 hurtbox 的原始 center；
    //   * hurtBoxGroup 换了、body 消失或死亡时，先还原再丢弃缓存；
    //   * 有 center 变动时调用 Physics.SyncTransforms()。
    // =====================================================================
    public static class RexSprintHurtbox
    {
        private const string TreebotBodyName = "TreebotBody";
        // 水平速度超过此值(米/秒)、且人物站在地面上，才算“奔跑”
        private const float MoveSpeedThreshold = 0.5f;

        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<float> _sinkDistance;
        private static ManualLogSource    _log;

        // 每个 TreebotBody 当前的判定框缓存 + 还原信息。
        private sealed class HurtBoxSlot
        {
            public Collider Collider;
            public Vector3 OriginalCenter;
            /// <summary>
            /// Sunk marks slots whose center this code has moved, so RestoreState writes back only
            /// those.
            /// </summary>
            public bool Sunk;
        }

        private sealed class BodyState
        {
            /// <summary>
            /// This is the group the slots were read from. A mismatch with body.hurtBoxGroup means
            /// the cached colliders are out of date.
            /// </summary>
            public HurtBoxGroup Group;
            public readonly List<HurtBoxSlot> Slots = new List<HurtBoxSlot>();
        }

        /// <summary>
        /// Only bodies with usable colliders get an entry here. Bodies are removed through the
        /// group-change check or the stale sweep at the end of Tick.
        /// </summary>
        private static readonly Dictionary<CharacterBody, BodyState> States = new Dictionary<CharacterBody, BodyState>();

        private static BodyIndex _treebotIndex = BodyIndex.None;
        /// <summary>
        /// The lookup is retried on every Tick until BodyCatalog returns a real index, then kept
        /// for the rest of the session.
        /// </summary>
        private static bool _indexResolved;

        // 只在首次下移/首次还原时输出一次，避免每帧刷屏。
        private static bool _loggedSink;
        private static bool _loggedRestore;
        private static bool _loggedNoGroup;
        /// <summary>
        /// ApplySink and RestoreState set this when any center actually changed. The end of Tick
        /// consumes it for a single sync.
        /// </summary>
        private static bool _needsPhysicsSync;

        private static bool IsEnabled   => _enabled == null || _enabled.Value;
        private static float SinkDistance => _sinkDistance != null ? _sinkDistance.Value : 3f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                "SprintHurtbox", "Enabled", true,
                "雷克斯在地面上奔跑（着地且水平移动）时，是否把自身受击判定框(hurtbox)往下移，\n" +
                "使判定更贴合压低后的模型视觉。false = 完全保持原版判定。");

            _sinkDistance = cfg.Bind(
                "SprintHurtbox", "SinkDistance", 3f,
                "奔跑时受击判定框往下移动的距离（米，沿世界垂直方向）。默认 3。\n" +
                "调小判定更高、更容易被打中；调大判定更低、更贴地。0 = 不下移。\n" +
                "改这一项下一帧即生效，无需重启。");
        }

        public static string Summary()
        {
            return IsEnabled
                ? $" [奔跑受击框:着地移动时 -{SinkDistance:0.##}m]"
                : " [奔跑受击框:原版未改动]";
        }

        // 每帧调用：下移或还原所有 REX 的判定框，并清理失效的缓存。
        public static void Tick()
        {
            if (!_indexResolved)
            {
                // Until the index resolves, Tick returns here, before any sinking, restoring or
                // cleanup.
                _treebotIndex = BodyCatalog.FindBodyIndex(TreebotBodyName);
                if (_treebotIndex == BodyIndex.None) return;
                _indexResolved = true;
            }

            bool enabled = IsEnabled;
            float distance = SinkDistance;
            // A negative distance is treated as 0, which sends every body down the restore branch.
            if (distance < 0f) distance = 0f;

            var instances = CharacterBody.readOnlyInstancesList;
            // seen records every Treebot found this frame, including ones skipped for lacking a
            // group. The stale sweep uses it to detect bodies that disappeared.
            var seen = new List<CharacterBody>(instances != null ? instances.Count : 0);
            if (instances != null)
            {
                for (int i = 0; i < instances.Count; i++)
                {
                    var body = instances[i];
                    if (body == null || body.bodyIndex != _treebotIndex) continue;
                    seen.Add(body);

                    var group = body.hurtBoxGroup;
                    BodyState state;
                    // On a group change, the old colliders are restored before the entry is
                    // dropped, and a fresh state is built from the new group further down.
                    if (States.TryGetValue(body, out state) && state.Group != group)
                    {
                        RestoreState(state);
                        States.Remove(body);
                        state = null;
                    }

                    // If a body's group went from a value to null, the mismatch check above has
                    // already restored and dropped its old state.
                    if (group == null || group.hurtBoxes == null)
                    {
                        if (!_loggedNoGroup)
                        {
                            _loggedNoGroup = true;
                            Log(LogLevel.Warning, "奔跑受击框：某个 Treebot 暂时没有 hurtBoxGroup，跳过。");
                        }
                        continue;
                    }

                    if (state == null)
                    {
                        // A null result means no supported colliders were found. Nothing is
                        // cached, so the build is attempted again on the next Tick.
                        state = BuildState(group);
                        if (state == null) continue;
                        States[body] = state;
                    }

                    // Sinking or restoring is decided fresh each frame, so changes to SinkDistance
                    // or Enabled apply to every body on the next Tick.
                    if (enabled && distance > 0f && IsRunningOnGround(body))
                        ApplySink(state, distance);
                    else
                        RestoreState(state);
                }
            }

            // 兜底移除：已销毁、已死亡或不再存在的 body 不再占着缓存。
            List<CharacterBody> stale = null;
            // Stale bodies are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            foreach (var pair in States)
            {
                var body = pair.Key;
                // Unity's overloaded == reports destroyed bodies as null, so destroyed bodies,
                // bodies missing from this frame, dead bodies and entries without a group all
                // count as stale.
                if (body == null
                    || !seen.Contains(body)
                    || body.healthComponent == null
                    || !body.healthComponent.alive
                    || pair.Value.Group == null)
                {
                    if (stale == null) stale = new List<CharacterBody>();
                    stale.Add(body);
                }
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    BodyState state;
                    if (States.TryGetValue(stale[i], out state))
                    {
                        // Restoring before removal ensures no collider keeps a lowered center once
                        // its entry is gone.
                        RestoreState(state);
                        States.Remove(stale[i]);
                    }
                }
            }

            if (_needsPhysicsSync)
            {
                _needsPhysicsSync = false;
                // One sync per Tick after all center changes, and none on frames where nothing
                // moved.
                Physics.SyncTransforms();
            }
        }

        private static bool IsRunningOnGround(CharacterBody body)
        {
            var motor = body.characterMotor;
            // A missing motor or an airborne body counts as not running, which triggers a restore.
            if (motor == null || !motor.isGrounded) return false;

            Vector3 v = motor.velocity;
            // Only horizontal speed is compared, squared against 0.25. Velocity (0.3, 5, 0.3)
            // gives 0.18, so it is not running, while (0.6, 0, 0) gives 0.36 and counts.
            return v.x * v.x + v.z * v.z > MoveSpeedThreshold * MoveSpeedThreshold;
        }

        private static BodyState BuildState(HurtBoxGroup group)
        {
            var state = new BodyState { Group = group };
            foreach (var hurtBox in group.hurtBoxes)
            {
                if (hurtBox == null) continue;
                var collider = hurtBox.collider;
                Vector3 center;
                if (collider != null && TryGetCenter(collider, out center))
                    state.Slots.Add(new HurtBoxSlot { Collider = collider, OriginalCenter = center });
            }
            // Returns null rather than an empty state, so bodies with no supported colliders never
            // enter States.
            return state.Slots.Count > 0 ? state : null;
        }

        // 世界向下的位移按每个碰撞体自己的 transform 折算成本地方向，再加到原始 center 上。
        private static void ApplySink(BodyState state, float distance)
        {
            Vector3 worldOffset = Vector3.down * distance;
            for (int i = 0; i < state.Slots.Count; i++)
            {
                var slot = state.Slots[i];
                var collider = slot.Collider;
                if (collider == null) continue;

                // center is in local space, so the world-down vector is turned into the collider's
                // local axes. With identity rotation, (0,-3,0) stays (0,-3,0), and an original
                // center of (0,1,0) becomes (0,-2,0). Because the new center is always computed
                // from OriginalCenter, repeated frames do not accumulate.
                Vector3 localOffset = collider.transform.InverseTransformDirection(worldOffset);
                if (SetCenter(collider, slot.OriginalCenter + localOffset))
                    _needsPhysicsSync = true;
                // Sunk is set even when SetCenter reports no change, so a later restore still
                // writes the original center back.
                slot.Sunk = true;
            }

            if (!_loggedSink)
            {
                _loggedSink = true;
                Log(LogLevel.Info, $"奔跑受击框已生效：REX 着地奔跑时，自身 hurtbox 判定沿世界垂直方向下移 {distance:0.##} 米（停下/离地自动恢复）。");
            }
        }

        private static void RestoreState(BodyState state)
        {
            for (int i = 0; i < state.Slots.Count; i++)
            {
                var slot = state.Slots[i];
                // Slots that were never sunk, and destroyed colliders, are skipped, so restoring
                // an idle body writes nothing.
                if (!slot.Sunk || slot.Collider == null) continue;

                if (SetCenter(slot.Collider, slot.OriginalCenter))
                    _needsPhysicsSync = true;
                slot.Sunk = false;
            }

            // This logs once, on the first call, whether or not any slot actually moved.
            if (!_loggedRestore)
            {
                _loggedRestore = true;
                Log(LogLevel.Info, "奔跑受击框：REX 停下/离地，受击判定已还原到原版位置。");
            }
        }

        /// <summary>
        /// Only sphere, box and capsule colliders expose a center here. Any other collider type
        /// returns false and is never cached.
        /// </summary>
        private static bool TryGetCenter(Collider c, out Vector3 center)
        {
            var sphere = c as SphereCollider;
            if (sphere != null) { center = sphere.center; return true; }

            var box = c as BoxCollider;
            if (box != null) { center = box.center; return true; }

            var capsule = c as CapsuleCollider;
            if (capsule != null) { center = capsule.center; return true; }

            center = Vector3.zero;
            return false;
        }

        // 返回 true 表示 center 确实变了。
        private static bool SetCenter(Collider c, Vector3 value)
        {
            var sphere = c as SphereCollider;
            if (sphere != null)
            {
                // Unity's Vector3 == is approximate, so a nearly identical value counts as
                // unchanged and does not request a physics sync.
                if (sphere.center == value) return false;
                sphere.center = value;
                return true;
            }

            var box = c as BoxCollider;
            if (box != null)
            {
                if (box.center == value) return false;
                box.center = value;
                return true;
            }

            var capsule = c as CapsuleCollider;
            if (capsule != null)
            {
                if (capsule.center == value) return false;
                capsule.center = value;
                return true;
            }

            // Unsupported collider types report no change.
            return false;
        }

        private static void Log(LogLevel level, string message)
        {
            _log?.Log(level, message);
        }
    }
}
