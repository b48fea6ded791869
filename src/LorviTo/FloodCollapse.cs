/*
 * Puts the game's Fracture damage-over-time effect on enemies when a projectile whose prefab name
 * contains the configured text settles. Init binds the settings and must run before Patch, because
 * IsEnabled is false while the entry is null. When enabled, Patch adds a postfix to
 * ProjectileManager.InitializeProjectile, which tags matching projectiles with
 * FloodCollapseMarker, and a postfix to ProjectileExplosion.DetonateServer. Both that postfix and
 * the marker's impact callback call Resolve, and the marker's Resolved flag lets each projectile
 * settle once. Resolve runs only on the server and takes its radius from the setting or the
 * projectile's blastRadius; with no radius, only the directly struck body is hit.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviTo
{
    // =================== 腐化流瓦解 ===================
    // 「腐化流」那颗 M2 射弹命中时，给敌人挂原版的瓦解 DOT（DotController.DotIndex.Fracture）。
    //   1. 拦 ProjectileManager.InitializeProjectile → 按预制体名识别射弹并打标记。
    //   2. 拦 ProjectileExplosion.DetonateServer / 射弹撞击 → 给圈里（或被直接命中）的敌人挂瓦解。
    // 圈大小：配置半径为 0 时跟着射弹自己的爆炸半径走；没有爆炸组件的射弹只作用于被直接命中的目标。
    // 关闭：配置 FloodCollapseEnabled = false 恢复原版（补丁根本不挂）。
    public static class FloodCollapse
    {
        private const string Section = "VoidFiend";
        /// <summary>
        /// Caps how many Resolve calls write verbose log lines; compared against _triggerCount, so
        /// only the first 8 settlements log details.
        /// </summary>
        private const int DiagnosticCount = 8;

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _stacksNormal;
        static ConfigEntry<int> _stacksCharged;
        static ConfigEntry<int> _stacksCorrupted;
        static ConfigEntry<float> _duration;
        static ConfigEntry<float> _radius;
        static ConfigEntry<string> _projectileName;

        static ManualLogSource _log;
        /// <summary>
        /// One-time flag so the "marker attached" message is logged only for the first tagged
        /// projectile.
        /// </summary>
        static bool _attached;
        /// <summary>
        /// Counts VoidSurvivor-named prefabs seen at initialization; it keeps growing after the log
        /// limit is reached.
        /// </summary>
        static int _diagCount;
        /// <summary>
        /// Counts settled projectiles for the whole session and is never reset, so verbose logging
        /// stops for good after DiagnosticCount.
        /// </summary>
        static int _triggerCount;

        public static bool IsEnabled
        {
            // A null entry means Init has not run yet, so Patch called too early treats the
            // feature as off and attaches nothing.
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // The enabled flag is read only when Patch runs; the other entries are read on each
            // use through the helpers below, which supply fallbacks and clamps.
            _enabled = cfg.Bind(Section, "FloodCollapseEnabled", true,
                "M2「腐化流」的射弹命中时，是否给敌人挂「瓦解」（3 秒后爆 400% 基础伤害）。\n未腐化与腐化形态都算，层数按蓄力档位分档。false = 完全保持原版。");
            _stacksCorrupted = cfg.Bind(Section, "FloodCollapseStacksCorrupted", 3,
                "腐化形态（射弹名带 Corrupted）命中时给每个敌人挂几层瓦解。运行期读取。");
            _stacksCharged = cfg.Bind(Section, "FloodCollapseStacksCharged", 2,
                "未腐化形态 + 完全蓄力（射弹名带 Big）时挂几层。运行期读取。");
            _stacksNormal = cfg.Bind(Section, "FloodCollapseStacksNormal", 1,
                "未腐化形态 + 没蓄满（射弹名带 Small）时挂几层。运行期读取。");
            _duration = cfg.Bind(Section, "FloodCollapseDuration", 3f,
                "单层瓦解的存活时长（秒）。3 = 和游戏原版一致（DotDef 的 interval 就是 3）。\n填 0 或负数也按 3 秒算。运行期读取。");
            _radius = cfg.Bind(Section, "FloodCollapseRadius", 0f,
                "作用半径（米）。0 = 跟着射弹自己的爆炸半径走；纯直击弹（没有爆炸组件）\n在 0 时只作用于被直接命中的那个目标。运行期读取。");
            _projectileName = cfg.Bind(Section, "FloodProjectileName", "VoidSurvivorMegaBlaster",
                "要改造的射弹预制体名（包含匹配，大小写不敏感）。\n命中这个名字之后，再按 Corrupted / Big / Small 判断是哪一档。\n游戏改版改名了就把这里改成新名字；清空 = 关闭识别。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            // Patches are attached only here, so turning the setting on later has no effect until
            // Patch is called again.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化流瓦解：按配置保持原版，不挂补丁。");
                return;
            }

            // ---- 1. 识别「腐化流」射弹 ----
            // 拦公共入口 InitializeProjectile，这时
            // fireProjectileInfo.projectilePrefab 就是预制体本体，名字能稳定覆盖各档预制体。
            var initInfo = AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile");
            if (initInfo == null)
            {
                Log(LogLevel.Error, "腐化流瓦解补丁失败：取不到 ProjectileManager.InitializeProjectile。");
                return;
            }
            // Harmony matches the postfix parameters to the original method's parameters by name,
            // so projectileController and fireProjectileInfo must keep those names; as a postfix
            // it runs after the controller is set up.
            harmony.Patch(initInfo, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(FloodCollapse), "InitializeProjectilePostfix")));
            Log(LogLevel.Info, "补丁已挂载：ProjectileManager.InitializeProjectile <- InitializeProjectilePostfix（腐化流射弹识别）");

            // ---- 2. 爆炸结算：给爆炸圈里的敌人挂瓦解 ----
            var detonateInfo = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            // If this lookup fails, the initialization postfix is already attached. Tagged
            // projectiles then settle only through the marker's impact callback.
            if (detonateInfo == null)
            {
                Log(LogLevel.Error, "腐化流瓦解补丁失败：取不到 ProjectileExplosion.DetonateServer。");
                return;
            }
            // Harmony passes the patched ProjectileExplosion as __instance.
            harmony.Patch(detonateInfo, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(FloodCollapse), "DetonateServerPostfix")));
            Log(LogLevel.Info, "补丁已挂载：ProjectileExplosion.DetonateServer <- DetonateServerPostfix（腐化流瓦解）");
        }

        // ---------------------------------------------------------------- 识别

        public static void InitializeProjectilePostfix(ProjectileController projectileController,
            FireProjectileInfo fireProjectileInfo)
        {
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            if (prefab == null)
            {
                return;
            }
            string prefabName = prefab.name;
            // Evaluated before the diagnostic block so the log line can report whether the prefab
            // matched.
            bool isTarget = IsTarget(prefabName);

            // 诊断只对「虚空恶鬼自己发的射弹」做，且只打前几条。
            if (prefabName.IndexOf("VoidSurvivor", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Post-increment means calls 0 through 9 log, which is the first ten VoidSurvivor
                // projectiles.
                if (_diagCount++ < 10)
                {
                    Log(LogLevel.Info, "腐化流诊断：虚空恶鬼射弹「" + prefabName + "」"
                        + (isTarget ? " → 命中目标，打标记（" + StacksFor(prefabName) + " 层）。"
                                   : " → 不是目标，跳过。"));
                }
            }

            // Without a controller there is no spawned object to tag.
            if (!isTarget || projectileController == null)
            {
                return;
            }

            GameObject projectile = projectileController.gameObject;
            // Prevents a second marker if initialization runs again on the same object, since two
            // markers would each receive impact callbacks.
            if (projectile.GetComponent<FloodCollapseMarker>() != null)
            {
                return;
            }
            // The marker implements IProjectileImpactBehavior, so impacts on this projectile reach
            // OnProjectileImpact and from there Resolve, with the struck collider.
            projectile.AddComponent<FloodCollapseMarker>();
            if (!_attached)
            {
                _attached = true;
                Log(LogLevel.Info, "腐化流瓦解：已在射弹「" + prefabName + "」上打标记。");
            }
        }

        // ---------------------------------------------------------------- 圈内结算

        public static void DetonateServerPostfix(ProjectileExplosion __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Passes no direct hit, so the skip for exploding projectiles in Resolve does not
            // apply; the blast is centred on the explosion object's position.
            Resolve(__instance.gameObject, __instance.transform.position, null);
        }

        internal static void Resolve(GameObject projectile, Vector3 center, Collider directHit)
        {
            // Clients return here. The damage-over-time effect is applied only where
            // NetworkServer.active is true.
            if (projectile == null || !NetworkServer.active)
            {
                return;
            }
            FloodCollapseMarker marker = projectile.GetComponent<FloodCollapseMarker>();
            // Unmarked projectiles are ignored, and the flag stops a second detonation or impact
            // from applying a second round.
            if (marker == null || marker.Resolved)
            {
                return;
            }
            // 有爆炸组件的射弹撞击这一路跳过，交给爆炸那一路结算：否则同一个命中点会补挂第二轮。
            if (directHit != null && projectile.GetComponent<ProjectileExplosion>() != null)
            {
                return;
            }
            // Set before any effect is applied, so a later impact or detonation on the same
            // projectile returns early.
            marker.Resolved = true;

            ProjectileController projectileController = projectile.GetComponent<ProjectileController>();
            GameObject attacker = projectileController != null ? projectileController.owner : null;
            // With no controller or team filter, Neutral stands in as the owner's team, and bodies
            // on every other team count as enemies.
            TeamIndex team = projectileController != null && projectileController.teamFilter != null
                ? projectileController.teamFilter.teamIndex : TeamIndex.Neutral;
            // Substring checks on the instance name, so extra text appended to the prefab name
            // does not change the tier.
            int stacks = StacksFor(projectile.name);

            // Any value of zero or less falls back to the explosion's blastRadius. For example, a
            // setting of 0 with blastRadius 5 gives 5. Without an explosion component the radius
            // stays 0, and the direct-hit branch is used.
            float radius = RadiusValue();
            if (radius <= 0f)
            {
                ProjectileExplosion explosion = projectile.GetComponent<ProjectileExplosion>();
                if (explosion != null)
                {
                    radius = explosion.blastRadius;
                }
            }

            _triggerCount++;
            bool verbose = _triggerCount <= DiagnosticCount;
            if (verbose)
            {
                Log(LogLevel.Info, "腐化流诊断 #" + _triggerCount + "：「" + projectile.name + "」结算，半径 "
                    + radius.ToString("0.##") + "，层数 " + stacks + "，队伍 " + team + "，攻击者 "
                    + (attacker != null ? attacker.name : "(无)"));
            }

            int affected = 0;
            // A positive configured radius makes even a pure impact projectile apply an area
            // effect around the impact point.
            if (radius > 0f)
            {
                affected = ApplyInRadius(center, radius, team, attacker, stacks, verbose);
            }
            else if (directHit != null)
            {
                // Only the hurt box on the struck collider is considered; this branch does not use
                // TryInflict's team and duplicate checks.
                HurtBox hurtBox = directHit.GetComponent<HurtBox>();
                if (hurtBox != null && hurtBox.healthComponent != null && hurtBox.healthComponent.body != null
                    && hurtBox.healthComponent.alive)
                {
                    InflictCollapse(hurtBox.healthComponent.body, attacker, stacks, verbose);
                    affected = 1;
                }
            }

            if (verbose)
            {
                Log(LogLevel.Info, "腐化流诊断 #" + _triggerCount + "：影响 " + affected + " 个目标。");
            }
        }

        /// <summary>
        /// Two passes share one handled set, so each body is counted at most once. If
        /// BullseyeSearch finds A and B and the overlap finds B and C, the result is 3, logged as 2
        /// plus 1.
        /// </summary>
        private static int ApplyInRadius(Vector3 center, float radius, TeamIndex team, GameObject attacker, int stacks,
            bool verbose)
        {
            var handled = new HashSet<CharacterBody>();
            var affected = 0;

            var search = new BullseyeSearch();
            search.searchOrigin = center;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(team);
            // Line of sight is off, so targets behind cover but inside the radius are still
            // included.
            search.filterByLoS = false;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = radius;
            // Candidates must be refreshed before GetResults returns anything for the filters set
            // above.
            search.RefreshCandidates();
            foreach (var hurtBox in search.GetResults())
            {
                if (TryInflict(hurtBox, team, attacker, stacks, handled, verbose))
                {
                    affected++;
                }
            }

            // Snapshot of the first pass's count, used by the log to split the total between the
            // two passes.
            var searchCount = affected;

            // 再补一道物理球扫描；去重靠 handled，同一个角色不会挂两次。
            foreach (var hurtBox in OverlapHurtBoxes(center, radius))
            {
                if (TryInflict(hurtBox, team, attacker, stacks, handled, verbose))
                {
                    affected++;
                }
            }

            if (verbose)
            {
                // Computed only when verbose, because it runs a second overlap query.
                var nearest = NearestEnemyDistance(center, radius, team);
                Log(LogLevel.Info, "腐化流诊断：中心 " + Format(center) + "，半径 " + radius.ToString("0.##")
                    + " —— BullseyeSearch " + searchCount + " 个，物理球补 " + (affected - searchCount) + " 个，合计 "
                    + affected + " 个；" + (nearest >= 0f
                        ? "范围内最近的敌人 " + nearest.ToString("0.##") + " 米。"
                        : "范围内一个敌人的 HurtBox 都没有。"));
            }
            return affected;
        }

        private static List<HurtBox> OverlapHurtBoxes(Vector3 center, float radius)
        {
            var results = new List<HurtBox>();
            // Trigger colliders are included; a body with several hurt boxes appears several
            // times, and the caller removes duplicates.
            var colliders = Physics.OverlapSphere(center, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (var index = 0; index < colliders.Length; index++)
            {
                var hurtBox = colliders[index] != null ? colliders[index].GetComponent<HurtBox>() : null;
                if (hurtBox != null)
                {
                    results.Add(hurtBox);
                }
            }
            return results;
        }

        private static float NearestEnemyDistance(Vector3 center, float radius, TeamIndex team)
        {
            // -1 means no enemy was found; the caller tests for values of zero or more.
            var nearest = -1f;
            foreach (var hurtBox in OverlapHurtBoxes(center, radius))
            {
                var body = hurtBox.healthComponent != null ? hurtBox.healthComponent.body : null;
                if (body == null || !IsEnemy(body, team))
                {
                    continue;
                }
                // Measures to the hurt box's transform, not to the nearest point on its collider.
                var distance = Vector3.Distance(center, hurtBox.transform.position);
                if (nearest < 0f || distance < nearest)
                {
                    nearest = distance;
                }
            }
            return nearest;
        }

        private static bool IsEnemy(CharacterBody body, TeamIndex team)
        {
            var teamComponent = body.teamComponent;
            // A body without a team component is treated as an enemy.
            return teamComponent == null || teamComponent.teamIndex != team;
        }

        private static bool TryInflict(HurtBox hurtBox, TeamIndex team, GameObject attacker, int stacks,
            HashSet<CharacterBody> handled, bool verbose)
        {
            if (hurtBox == null || hurtBox.healthComponent == null)
            {
                return false;
            }
            var body = hurtBox.healthComponent.body;
            // handled.Add both records the body and returns false for one already seen, so a
            // second hurt box on the same body adds no extra stacks.
            if (body == null || !body.healthComponent.alive || !IsEnemy(body, team) || !handled.Add(body))
            {
                return false;
            }

            InflictCollapse(body, attacker, stacks, verbose);
            return true;
        }

        private static string Format(Vector3 value)
        {
            return "(" + value.x.ToString("0.#") + ", " + value.y.ToString("0.#") + ", " + value.z.ToString("0.#") + ")";
        }

        private static void InflictCollapse(CharacterBody body, GameObject attacker, int stacks, bool verbose)
        {
            // Read once, so all stacks on this body share the same duration.
            float duration = DurationValue();
            // 每层一次 InflictDot，每次新建一份 dotInfo。
            for (int layer = 0; layer < stacks; layer++)
            {
                // Each stack is a separate InflictDot call with a fresh struct. With 3 stacks and
                // the default duration, that means three 3-second Fracture applications.
                InflictDotInfo dotInfo = new InflictDotInfo();
                dotInfo.victimObject = body.gameObject;
                dotInfo.attackerObject = attacker;
                dotInfo.dotIndex = DotController.DotIndex.Fracture;
                dotInfo.duration = duration;
                dotInfo.damageMultiplier = 1f;
                DotController.InflictDot(ref dotInfo);
            }
            if (verbose)
            {
                Log(LogLevel.Info, "腐化流诊断：→ " + body.name + " 挂 " + stacks + " 层瓦解。");
            }
        }

        // ---------------------------------------------------------------- 配置

        // Corrupted / Big / Small 名带判断。
        private static int StacksFor(string prefabName)
        {
            // Corrupted is checked before Big, so a name containing both gets the corrupted count.
            // Every other name, with or without Small, gets the normal count.
            if (prefabName.IndexOf("Corrupted", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StacksCorrupted();
            }
            if (prefabName.IndexOf("Big", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StacksCharged();
            }
            return StacksNormal();
        }

        private static bool IsTarget(string prefabName)
        {
            // A null or empty setting turns off recognition. It is re-read for each projectile, so
            // edits apply to the next spawn.
            string match = MatchValue();
            if (string.IsNullOrEmpty(match))
            {
                return false;
            }
            return prefabName.IndexOf(match, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string MatchValue()
        {
            return _projectileName == null ? string.Empty : _projectileName.Value;
        }

        private static int StacksNormal()
        {
            // The fallback covers a call before Init. Values of zero or less become 1, so there is
            // always at least one stack.
            int value = _stacksNormal != null ? _stacksNormal.Value : 1;
            if (value <= 0)
            {
                return 1;
            }
            return value;
        }

        private static int StacksCharged()
        {
            // A non-positive setting gives 1, not the default of 2.
            int value = _stacksCharged != null ? _stacksCharged.Value : 2;
            if (value <= 0)
            {
                return 1;
            }
            return value;
        }

        private static int StacksCorrupted()
        {
            // A non-positive setting gives 1, not the default of 3.
            int value = _stacksCorrupted != null ? _stacksCorrupted.Value : 3;
            if (value <= 0)
            {
                return 1;
            }
            return value;
        }

        private static float DurationValue()
        {
            float value = _duration != null ? _duration.Value : 3f;
            // Zero or negative becomes 3 seconds; for example, -1 gives 3.
            return value > 0f ? value : 3f;
        }

        private static float RadiusValue()
        {
            // Returned raw; Resolve treats negative values the same as 0.
            return _radius == null ? 0f : _radius.Value;
        }

        /// <summary>
        /// Reports the clamped values the effect will actually use, read at the moment of the call.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "腐化流瓦解：关。";
            }
            return "腐化流瓦解：未腐化 " + StacksNormal() + " 层 / 蓄满 " + StacksCharged() + " 层 / 腐化 "
                + StacksCorrupted() + " 层，" + DurationValue().ToString("0.#") + " 秒后爆（每层 400% 基础伤害）"
                + (RadiusValue() > 0f ? "，半径 " + RadiusValue().ToString("0.#") + " 米" : "，半径跟随爆炸") + "。";
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages logged before Init are dropped.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        public class FloodCollapseMarker : MonoBehaviour, IProjectileImpactBehavior
        {
            /// <summary>
            /// Shared between the detonation and impact paths; once set, Resolve returns early.
            /// </summary>
            public bool Resolved;

            public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
            {
                Vector3 point = impactInfo.estimatedPointOfImpact;
                // A zero point is treated as unknown and replaced by the projectile's position,
                // including a genuine impact at the world origin.
                if (point == Vector3.zero)
                {
                    point = transform.position;
                }
                // For projectiles with an explosion component, Resolve returns without setting
                // Resolved, which leaves settlement to the DetonateServer postfix.
                Resolve(gameObject, point, impactInfo.collider);
            }
        }
    }
}
