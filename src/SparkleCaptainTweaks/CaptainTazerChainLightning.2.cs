/*
 * Adds a chain of lightning to tazer hits by postfixing ProjectileExplosion.DetonateServer, acting
 * only while NetworkServer is active. The postfix pulls the explosion's private controller and
 * damage components by reflection. It maps the controller's catalog index back to its prefab and
 * tests that against the prefab CaptainTazerBurst recorded or, failing that, a configured object
 * name. For a tazer it scales the blast damage, optionally takes the directly hit enemy as start
 * point and exclusion, and hands a configured LightningOrb to OrbManager. Each setting accessor
 * falls back to a fixed default before Init runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// M2「能量电镖」引爆后，像尤克里里一样甩出一道<b>连锁闪电</b>：逐跳弹向附近的其他敌人。
    /// 入口是服务端的 <c>ProjectileExplosion.DetonateServer</c>；通过射弹目录还原 prefab，
    /// 只对电镖射弹生效。
    /// </summary>
    internal static class CaptainTazerChainLightning
    {
        // ---- cfg：开关 ----
        private static ConfigEntry<bool> _enabled;

        // ---- cfg：连锁闪电本体（默认 = 尤克里里的配置）----
        private static ConfigEntry<float> _damageRatio;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<int> _chainTargets;  // 这道闪电一共弹几个敌人（不含被电镖直接命中的那个）
        private static ConfigEntry<float> _range;
        private static ConfigEntry<bool> _inheritCrit;
        private static ConfigEntry<bool> _excludePrimaryTarget;

        // ---- cfg：这个包自己的改动 ----
        private static ConfigEntry<bool> _singleTargetFallback;   // 只打到 1 个敌人时，要不要回头打被直接命中那个
        private static ConfigEntry<bool> _electrical;             // 闪电带不带 Electrical（电击）伤害标记
        private static ConfigEntry<string> _projectileName;       // prefab 对象名兜底
        private static ManualLogSource _log;

        // ---- 反射到的私有字段 ----
        private static FieldInfo _controllerField;
        /// <summary>
        /// Resolved lazily by EnsureFields on the first detonation rather than when the class
        /// loads.
        /// </summary>
        private static FieldInfo _damageField;
        /// <summary>
        /// Set before the lookup, so a failed lookup is attempted and logged only once.
        /// </summary>
        private static bool _fieldsTried;

        /// <summary>
        /// _firedLogged gates the one detailed first-fire message, and _firedCount drives the
        /// every-twentieth summary.
        /// </summary>
        private static bool _firedLogged;
        private static int _firedCount;

        // =================================================================
        //  配置
        // =================================================================

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(
                "Captain.ChainLightning", "Enabled", true,
                "是否让 M2「能量电镖」命中后甩出一道尤克里里式连锁闪电。");
            _damageRatio = config.Bind(
                "Captain.ChainLightning", "DamageRatio", 0.8f,
                "闪电每一跳的伤害 = 电镖原本伤害 × 这个值。尤克里里是 0.8（原版还会保底 1 点伤害）。");
            _procCoefficient = config.Bind(
                "Captain.ChainLightning", "ProcCoefficient", 0.2f,
                "闪电的触发系数。尤克里里是 0.2（填 0 就等于完全不触发道具）。");
            _chainTargets = config.Bind(
                "Captain.ChainLightning", "ChainTargets", 3,
                "这道闪电一共能打到几个敌人（不含被电镖直接命中的那个）。");
            _range = config.Bind(
                "Captain.ChainLightning", "Range", 20f,
                "每次弹跳的搜索半径（米）。尤克里里基础 20。");
            _inheritCrit = config.Bind(
                "Captain.ChainLightning", "InheritCrit", true,
                "true = 电镖那一下暴击的话，闪电也跟着暴击（尤克里里就是这么干的）。");
            _excludePrimaryTarget = config.Bind(
                "Captain.ChainLightning", "ExcludePrimaryTarget", true,
                "true = 被电镖直接命中的那个敌人不会再被闪电打一次（跟尤克里里一样）；\n" +
                "false = 闪电也可能回头打他。");
            _singleTargetFallback = config.Bind(
                "Captain.ChainLightning", "SingleTargetFallback", false,
                "附近没有别的敌人时，要不要让闪电回头打被直接命中的那个？\n" +
                "false（默认）= 跟尤克里里一致：只有 1 个敌人时不会有任何闪电。");
            _electrical = config.Bind(
                "Captain.ChainLightning", "Electrical", true,
                "闪电要不要带 <b>Electrical</b>（电击）伤害标记。\n" +
                "true（默认）= 带。原版电镖本身就带这个标记，带上才统一；\n" +
                "带它会让 <c>HealthComponent.CheckElectrocutionSpread</c> 以 50% 概率在 15 米内\n" +
                "再放一次范围伤害并挂上持续伤害（就是原版电镖的电击扩散）。\n" +
                "false = 闪电只是纯伤害，不会额外扩散。");
            _projectileName = config.Bind(
                "Captain.ChainLightning", "ProjectileName", CaptainTazerBurst.TazerProjectileName,
                "电镖射弹的对象名（兜底用，不区分大小写）。游戏更新后改名了可以在这里改。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return " [M2闪电链:关闭]";
            return " [M2闪电链:命中后弹 " + ChainTargets() + " 个 / 半径 " + Range().ToString("0.#") +
                   "m / 每跳 " + DamageRatio().ToString("0.##") + " 倍伤害，触发系数 " + ProcCoefficient().ToString("0.##") + "]";
        }

        internal static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        /// <summary>
        /// Each accessor returns the same default as its Bind call when Init has not run.
        /// </summary>
        private static float DamageRatio() { return _damageRatio == null ? 0.8f : _damageRatio.Value; }
        private static float ProcCoefficient() { return _procCoefficient == null ? 0.2f : _procCoefficient.Value; }
        /// <summary>
        /// Clamped to at least 1 so the bouncesRemaining computed in FireChain is never negative: 0
        /// or -5 both become 1.
        /// </summary>
        private static int ChainTargets() { var n = _chainTargets == null ? 3 : _chainTargets.Value; return n < 1 ? 1 : n; }
        private static float Range() { return _range == null ? 20f : _range.Value; }
        private static bool InheritCrit() { return _inheritCrit == null || _inheritCrit.Value; }
        private static bool ExcludePrimaryTarget() { return _excludePrimaryTarget == null || _excludePrimaryTarget.Value; }
        private static bool SingleTargetFallback() { return _singleTargetFallback != null && _singleTargetFallback.Value; }
        private static bool Electrical() { return _electrical == null || _electrical.Value; }

        // =================================================================
        //  挂载
        // =================================================================

        internal static void Patch(Harmony harmony)
        {
            // Checked before hooking: if it is off at this point the hook is never attached. The
            // postfix also checks it again on every detonation.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "M2 闪电链：按配置保持原版，不挂任何补丁。");
                return;
            }
            MethodInfo detonateMethod = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            if (detonateMethod == null)
            {
                Log(LogLevel.Error, "M2 闪电链补丁失败：取不到 ProjectileExplosion.DetonateServer。");
                return;
            }
            try
            {
                harmony.Patch(detonateMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(CaptainTazerChainLightning), "DetonateServerPostfix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileExplosion.DetonateServer <- CaptainTazerChainLightning.DetonateServerPostfix（电镖命中后甩闪电链）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error,
                    "M2 闪电链补丁失败（DetonateServer 没挂上，功能将完全失效）—— " +
                    ex.GetType().Name + " " + ex.Message);
            }
        }

        // =================================================================
        //  运行时
        // =================================================================

        /// <summary>
        /// 射弹在服务端引爆时，判断是不是电镖；是的话按电镖的伤害放出连锁闪电。
        /// </summary>
        public static void DetonateServerPostfix(ProjectileExplosion __instance)
        {
            try
            {
                // Returns on clients, where NetworkServer.active is false, so damage and orbs come
                // only from the server.
                if (!IsEnabled || __instance == null || !NetworkServer.active) return;

                // The controller supplies the catalog index, owner and team; the damage component
                // supplies base damage and crit.
                ProjectileController controller = GetProjectileController(__instance);
                ProjectileDamage damage = GetProjectileDamage(__instance);
                if (controller == null || damage == null) return;

                // The exploding object is a spawned instance, so the catalog index is used to get
                // back the prefab that IsTazer compares against.
                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
                if (prefab == null) return;
                if (!IsTazer(prefab)) return;

                // Example: damage 12 with a blastDamageCoefficient of 1 gives 12, and the default
                // ratio 0.8 then gives 9.6 per jump; an original of 0.5 would give 0.4, which is
                // lifted to 1. Zero or negative originals skip the chain.
                float originalDamage = damage.damage * __instance.blastDamageCoefficient;
                if (originalDamage <= 0f) return;

                // 每跳伤害 = 原伤害 × 倍率，保底 1 点；暴击按配置继承电镖那一下。
                float lightningDamage = Mathf.Max(1f, originalDamage * DamageRatio());
                // The blast radius is used only to search for the directly hit enemy, and
                // originalDamage only for logging.
                FireChain(__instance.transform.position, TeamOf(controller), controller.owner,
                        InheritCrit() && damage.crit, lightningDamage,
                        __instance.blastRadius, originalDamage);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "M2 闪电链：引雷时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 发出闪电：构造一个尤克里里式的 <c>LightningOrb</c>，直接交给 <c>OrbManager.AddOrb</c>。
        /// </summary>
        private static void FireChain(Vector3 position, TeamIndex teamIndex, GameObject attacker,
                                      bool crit, float lightningDamage, float blastRadius, float originalDamage)
        {
            // With exclusion on, the nearest enemy within the blast radius is treated as the one
            // the tazer hit. With it off, primary stays null and the chain starts at the blast
            // point with no one excluded.
            HurtBox primary = ExcludePrimaryTarget() ? FindNearestEnemy(position, teamIndex, blastRadius) : null;
            Vector3 startPosition = primary != null ? primary.transform.position : position;

            LightningOrb orb = new LightningOrb();
            orb.origin = startPosition;
            orb.damageValue = lightningDamage;
            orb.isCrit = crit;
            orb.teamIndex = teamIndex;
            orb.attacker = attacker;
            // The orb's first target counts as one hit, so ChainTargets 3 leaves 2 further
            // bounces, and ChainTargets 1 leaves none.
            orb.bouncesRemaining = ChainTargets() - 1;

            orb.bouncedObjects = new List<HealthComponent>();
            // Listing the primary's HealthComponent as already bounced is what keeps it out of the
            // chain.
            if (primary != null && primary.healthComponent != null)
                orb.bouncedObjects.Add(primary.healthComponent);

            // A fresh mask is used rather than the tazer's, with only ChainLightning set.
            orb.procChainMask = new ProcChainMask();
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.procCoefficient = ProcCoefficient();
            orb.damageType = new DamageTypeCombo();
            if (Electrical())
                orb.damageType.damageTypeExtended = DamageTypeExtended.Electrical;
            orb.lightningType = LightningOrb.LightningType.Ukulele;
            orb.damageColorIndex = DamageColorIndex.Item;
            orb.range = Range();

            // The first target comes from the orb's own search from startPosition, using the range
            // and bounced list set above.
            HurtBox next = orb.PickNextTarget(startPosition);
            // The fallback applies only when a primary was found: the bounced list is emptied so
            // later bounces may also return to it, and the primary becomes the first target.
            if (next == null && SingleTargetFallback() && primary != null)
            {
                orb.bouncedObjects = new List<HealthComponent>();
                next = primary;
            }
            // With no target, which also covers exclusion being off with nobody in range, no orb
            // is added.
            if (next == null)
            {
                Log(LogLevel.Debug,
                    "M2 闪电链：半径 " + Range().ToString("0.#") + " 米内没有第二个敌人可弹，这一发没有闪电" +
                    "（想要单挑时也出闪电就把 cfg 里的 SingleTargetFallback 改成 true）。");
                return;
            }
            orb.target = next;
            // From here the orb manager carries out the hits and bounces; this method does nothing
            // more to the orb.
            OrbManager.instance.AddOrb(orb);

            _firedCount++;
            if (!_firedLogged)
            {
                _firedLogged = true;
                Log(LogLevel.Info,
                    "M2 闪电链已生效：电镖命中，原伤害 " + originalDamage.ToString("0.#") + " → 闪电每跳 " +
                    lightningDamage.ToString("0.#") + "（最多打 " + ChainTargets() + " 个目标，半径 " +
                    Range().ToString("0.#") + " 米" + (Electrical() ? "，带电击标记" : "，不带电击标记") +
                    "，触发系数 " + ProcCoefficient().ToString("0.##") + "）");
            }
            else if ((_firedCount % 20) == 0)
            {
                Log(LogLevel.Info, "M2 闪电链已放出 " + _firedCount + " 次，最近一次每跳 " +
                    lightningDamage.ToString("0.#") + " 伤害，目标 " + next.name);
            }
        }

        /// <summary>
        /// 找起始目标：最近的、非己方的 HurtBox（不查视线）。
        /// 半径不大于 0 时用 1 米。
        /// </summary>
        private static HurtBox FindNearestEnemy(Vector3 position, TeamIndex teamIndex, float radius)
        {
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = position;
            search.searchDirection = Vector3.zero;
            search.teamMaskFilter = TeamMask.allButNeutral;
            // All teams except neutral and the projectile's own, so allies and neutral objects are
            // never returned.
            search.teamMaskFilter.RemoveTeam(teamIndex);
            // Line of sight is not checked, so an enemy behind cover within the radius still
            // counts.
            search.filterByLoS = false;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            // A blast radius of 0 or less is replaced by 1 m.
            search.maxDistanceFilter = radius > 0f ? radius : 1f;
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
                return hurtBox;           // 按距离升序：第一个就是最近的
            return null;
        }

        // ---- 反射 / 判定帮手 ----

        private static void EnsureFields()
        {
            if (_fieldsTried) return;
            _fieldsTried = true;

            _controllerField = AccessTools.Field(typeof(ProjectileExplosion), "projectileController");
            _damageField = AccessTools.Field(typeof(ProjectileExplosion), "projectileDamage");

            if (_controllerField == null || _damageField == null)
                Log(LogLevel.Error, "M2 闪电链：取不到 ProjectileExplosion 的 projectileController / projectileDamage 字段，认不出射弹也算不出伤害。");
        }

        private static ProjectileController GetProjectileController(ProjectileExplosion explosion)
        {
            EnsureFields();
            // Returns null when the field is missing or holds no ProjectileController, which makes
            // the postfix return early.
            return _controllerField == null ? null : _controllerField.GetValue(explosion) as ProjectileController;
        }

        private static ProjectileDamage GetProjectileDamage(ProjectileExplosion explosion)
        {
            EnsureFields();
            return _damageField == null ? null : _damageField.GetValue(explosion) as ProjectileDamage;
        }

        /// <summary>判断某个 prefab 是不是电镖射弹：先比对首次 Fire 记住的 prefab，再按 cfg 的对象名兜底。</summary>
        private static bool IsTazer(GameObject prefab)
        {
            if (prefab == null) return false;
            GameObject remembered = CaptainTazerBurst.TazerPrefab;
            // The reference match works only once CaptainTazerBurst has seen a Fire; before that,
            // remembered is null and cannot equal the non-null prefab.
            if (object.ReferenceEquals(prefab, remembered))
                return true;

            // The name fallback ignores case, so "captaintazer" matches the default name.
            string name = _projectileName == null ? CaptainTazerBurst.TazerProjectileName : _projectileName.Value;
            // An empty configured name turns the fallback off.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(prefab.name)) return false;
            return string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>射弹的队伍：优先 <c>teamFilter.teamIndex</c>，退而求其次问一下 owner 的队伍。</summary>
        private static TeamIndex TeamOf(ProjectileController controller)
        {
            if (controller != null)
            {
                // teamFilter takes priority, and the owner's team is asked only when there is no
                // filter.
                TeamFilter teamFilter = controller.teamFilter;
                if (teamFilter != null) return teamFilter.teamIndex;
                if (controller.owner != null) return TeamComponent.GetObjectTeam(controller.owner);
            }
            // With Neutral, the enemy search removes a team that allButNeutral already leaves out,
            // so every non-neutral team stays a target.
            return TeamIndex.Neutral;
        }

        // ---- 日志门面（交由主类设好的 _log；未设时静默）----
        internal static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
