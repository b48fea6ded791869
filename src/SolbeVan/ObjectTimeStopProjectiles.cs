/*
 * Tracks live projectile controllers and freezes those not on the player team until a deadline on
 * the unscaled clock, then restores them. Register and Unregister maintain the live list. ScanAll
 * walks that list, freezing new enemy projectiles or extending the deadlines of ones already
 * frozen. Tick is expected to run regularly and thaws entries whose deadline has passed or whose
 * controller is gone. Each freeze records what it changed in a Frozen entry keyed by the
 * projectile's GameObject, so thawing restores exactly those scripts, animator speeds and
 * rigidbody settings, while ReleaseAll thaws everything at once.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 对象时停的射弹部分：登记存活的射弹，把非玩家阵营的射弹冻结到期限为止
    /// （停用脚本、动画速度归零、刚体改 kinematic 并暂存速度），到期或整体释放时恢复。
    /// </summary>
    internal static class ObjectTimeStopProjectiles
    {
        /// <summary>
        /// Every registered controller, frozen or not; destroyed entries are pruned lazily by
        /// ScanAll.
        /// </summary>
        private static readonly List<ProjectileController> _live = new List<ProjectileController>();
        /// <summary>
        /// One entry per frozen projectile; a GameObject already present is never frozen again, so
        /// its saved state remains the pre-freeze state.
        /// </summary>
        private static readonly Dictionary<GameObject, Frozen> _frozen = new Dictionary<GameObject, Frozen>();
        /// <summary>
        /// Scratch buffer reused by Tick so expired keys are removed after enumerating _frozen
        /// rather than during it, which would throw.
        /// </summary>
        private static readonly List<GameObject> _expired = new List<GameObject>();
        /// <summary>
        /// Object names already logged this round; cleared by ReleaseAll.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>();

        internal static int FrozenCount => _frozen.Count;

        internal static void Register(ProjectileController controller)
        {
            if (controller != null)
            {
                _live.Add(controller);
            }
        }

        internal static void Unregister(ProjectileController controller)
        {
            if (controller == null)
            {
                return;
            }

            // Removing a frozen entry here does not thaw it, since the object is going away.
            _live.Remove(controller);
            GameObject go = controller.gameObject;
            if (go != null)
            {
                _frozen.Remove(go);
            }
        }

        internal static void ScanAll(TeamIndex playerTeam, float until)
        {
            // Iterates backwards so RemoveAt on a dead entry does not shift the next unvisited
            // index.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                ProjectileController controller = _live[i];
                // Unity's overloaded equality treats destroyed controllers as null, so this also
                // prunes destroyed projectiles.
                if (controller == null)
                {
                    _live.RemoveAt(i);
                    continue;
                }

                GameObject go = controller.gameObject;
                if (go == null)
                {
                    _live.RemoveAt(i);
                    continue;
                }

                // Already frozen: only extend. Frozen until 12.0 and scanned with 10.0 keeps 12.0;
                // scanned with 15.0 it moves to 15.0.
                if (_frozen.TryGetValue(go, out Frozen existing))
                {
                    if (until > existing.Until)
                    {
                        existing.Until = until;
                    }
                    continue;
                }

                // Player-team projectiles stay in _live unfrozen and are checked again on every
                // later scan.
                if (TeamOf(controller) == playerTeam)
                {
                    continue;
                }

                Freeze(controller, go, until);
            }
        }

        private static TeamIndex TeamOf(ProjectileController controller)
        {
            TeamFilter filter = controller.teamFilter;
            if (filter != null)
            {
                return filter.teamIndex;
            }

            GameObject owner = controller.owner;
            if (owner != null)
            {
                CharacterBody body = owner.GetComponent<CharacterBody>();
                if (body != null && body.teamComponent != null)
                {
                    return body.teamComponent.teamIndex;
                }
            }

            // With neither a team filter nor an owner body carrying a team, the projectile counts
            // as player team and is not frozen.
            return TeamIndex.Player;
        }

        private static void Freeze(ProjectileController controller, GameObject go, float until)
        {
            Frozen frozen = new Frozen
            {
                Controller = controller,
                Until = until,
            };

            // Includes inactive children; only currently enabled scripts are disabled and
            // recorded, so thawing never enables one that was already off.
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !behaviour.enabled)
                {
                    continue;
                }

                // ProjectileController 与 TeamFilter 保持启用。
                if (behaviour is ProjectileController || behaviour is TeamFilter)
                {
                    continue;
                }

                behaviour.enabled = false;
                frozen.Disabled.Add(behaviour);
            }

            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null || !animator.enabled)
                {
                    continue;
                }

                // Animators and AnimatorSpeeds are parallel lists, index i of one matching index i
                // of the other.
                frozen.Animators.Add(animator);
                frozen.AnimatorSpeeds.Add(animator.speed);
                animator.speed = 0f;
            }

            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                frozen.Body = body;
                frozen.BodyWasKinematic = body.isKinematic;
                // Velocities are saved only for a body moving under physics; a body that was
                // already kinematic gets nothing saved.
                if (!body.isKinematic)
                {
                    frozen.Velocity = body.velocity;
                    frozen.AngularVelocity = body.angularVelocity;
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.isKinematic = true;
            }

            _frozen[go] = frozen;

            // Logging is deduplicated by object name, so many copies of one projectile type
            // produce a single line per round.
            string key = go.name ?? "?";
            if (_reported.Add(key))
            {
                ObjectTimeStop.Log(
                    LogLevel.Info,
                    "极性力场：敌方射弹已冻结 —— " + key + "（本轮累计 " + _reported.Count + " 种，立场结束后按被停止之前的速度继续飞）。");
            }
        }

        internal static void Tick()
        {
            if (_frozen.Count == 0)
            {
                return;
            }

            // Deadlines are compared against unscaled time, so the until values given to ScanAll
            // must use the same clock and are unaffected by Time.timeScale.
            float now = Time.unscaledTime;
            _expired.Clear();
            foreach (KeyValuePair<GameObject, Frozen> pair in _frozen)
            {
                // Entries whose controller was destroyed are dropped too; Unfreeze then returns
                // without touching anything.
                if (pair.Value.Controller == null || now >= pair.Value.Until)
                {
                    _expired.Add(pair.Key);
                }
            }

            for (int i = 0; i < _expired.Count; i++)
            {
                if (_frozen.TryGetValue(_expired[i], out Frozen frozen))
                {
                    _frozen.Remove(_expired[i]);
                    Unfreeze(frozen);
                }
            }

            _expired.Clear();
        }

        private static void Unfreeze(Frozen frozen)
        {
            if (frozen.Controller == null)
            {
                return;
            }

            // Kinematic is restored first because a kinematic body is not moved by its velocity;
            // the saved velocities are written last, after scripts are back on.
            if (frozen.Body != null)
            {
                frozen.Body.isKinematic = frozen.BodyWasKinematic;
            }

            for (int i = 0; i < frozen.Animators.Count; i++)
            {
                if (frozen.Animators[i] != null)
                {
                    frozen.Animators[i].speed = frozen.AnimatorSpeeds[i];
                }
            }

            for (int i = 0; i < frozen.Disabled.Count; i++)
            {
                if (frozen.Disabled[i] != null)
                {
                    frozen.Disabled[i].enabled = true;
                }
            }

            // A projectile frozen while moving at (0, 0, 40) resumes at (0, 0, 40); a body that
            // was kinematic keeps whatever motion it has.
            if (frozen.Body != null && !frozen.BodyWasKinematic)
            {
                frozen.Body.velocity = frozen.Velocity;
                frozen.Body.angularVelocity = frozen.AngularVelocity;
            }
        }

        /// <summary>
        /// Takes the projectile being destroyed and drops it from both tracking tables.
        /// </summary>
        public static void ProjectileDestroyPostfix(ProjectileController __instance)
        {
            Unregister(__instance);
        }

        internal static void ReleaseAll()
        {
            // Thaws every entry regardless of deadline; the dictionary is cleared only after the
            // loop because it cannot change during enumeration.
            foreach (KeyValuePair<GameObject, Frozen> pair in _frozen)
            {
                Unfreeze(pair.Value);
            }
            _frozen.Clear();
            _reported.Clear();
            _expired.Clear();
        }

        internal static void ClearAll()
        {
            ReleaseAll();
            // Registered projectiles are forgotten too, so ScanAll sees only those registered
            // afterwards.
            _live.Clear();
        }

        /// <summary>
        /// Record of everything Freeze changed on one projectile, which Unfreeze uses to undo it.
        /// </summary>
        private sealed class Frozen
        {
            internal ProjectileController Controller;
            internal Rigidbody Body;
            internal bool BodyWasKinematic;
            internal Vector3 Velocity;
            internal Vector3 AngularVelocity;
            /// <summary>
            /// Deadline in Time.unscaledTime seconds; ScanAll can move it later but never earlier.
            /// </summary>
            internal float Until;
            internal readonly List<MonoBehaviour> Disabled = new List<MonoBehaviour>();
            internal readonly List<Animator> Animators = new List<Animator>();
            internal readonly List<float> AnimatorSpeeds = new List<float>();
        }
    }
}
