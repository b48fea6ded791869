using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Captain.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// Server-side add-on to the tazer's explosion. After ProjectileExplosion.DetonateServer runs
    /// for the tazer projectile, it builds one LightningOrb chain. It then hands that chain's
    /// bouncedObjects list to CaptainTazerChainStun, which uses the list to recognise the chain.
    /// </summary>
    internal static class CaptainTazerChainLightning
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damageRatio;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<int> _chainTargets;
        private static ConfigEntry<float> _range;
        private static ConfigEntry<bool> _inheritCrit;
        private static ConfigEntry<bool> _excludePrimaryTarget;
        private static ConfigEntry<bool> _singleTargetFallback;
        private static ConfigEntry<bool> _electrical;
        private static ConfigEntry<string> _projectileName;
        private static ManualLogSource _log;
        private static FieldInfo _controllerField;
        private static FieldInfo _damageField;
        private static bool _fieldsTried;
        private static bool _firedLogged;
        private static int _firedCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "Captain.ChainLightning",
                "Enabled",
                true,
                "是否让 M2「能量电镖」命中后甩出一道尤克里里式连锁闪电。");
            _damageRatio = config.Bind(
                "Captain.ChainLightning",
                "DamageRatio",
                0.8f,
                "闪电每一跳的伤害 = 电镖原本伤害 × 这个值。尤克里里是 0.8（原版还会保底 1 点伤害）。");
            _procCoefficient = config.Bind(
                "Captain.ChainLightning",
                "ProcCoefficient",
                0.2f,
                "闪电的触发系数。尤克里里是 0.2（填 0 就等于完全不触发道具）。");
            _chainTargets = config.Bind(
                "Captain.ChainLightning",
                "ChainTargets",
                3,
                "这道闪电一共能打到几个敌人（不含被电镖直接命中的那个）。");
            _range = config.Bind(
                "Captain.ChainLightning",
                "Range",
                20f,
                "每次弹跳的搜索半径（米）。尤克里里基础 20。");
            _inheritCrit = config.Bind(
                "Captain.ChainLightning",
                "InheritCrit",
                true,
                "true = 电镖那一下暴击的话，闪电也跟着暴击（尤克里里就是这么干的）。");
            _excludePrimaryTarget = config.Bind(
                "Captain.ChainLightning",
                "ExcludePrimaryTarget",
                true,
                "true = 被电镖直接命中的那个敌人不会再被闪电打一次（跟尤克里里一样）；\n" +
                "false = 闪电也可能回头打他。");
            _singleTargetFallback = config.Bind(
                "Captain.ChainLightning",
                "SingleTargetFallback",
                false,
                "附近没有别的敌人时，要不要让闪电回头打被直接命中的那个？\n" +
                "false（默认）= 跟尤克里里一致：只有 1 个敌人时不会有任何闪电。");
            _electrical = config.Bind(
                "Captain.ChainLightning",
                "Electrical",
                true,
                "闪电要不要带 <b>Electrical</b>（电击）伤害标记。\n" +
                "true（默认）= 带。原版电镖本身就带这个标记，带上才统一；\n" +
                "带它会让 <c>HealthComponent.CheckElectrocutionSpread</c> 以 50% 概率在 15 米内\n" +
                "再放一次范围伤害并挂上持续伤害（就是原版电镖的电击扩散）。\n" +
                "false = 闪电只是纯伤害，不会额外扩散。");
            _projectileName = config.Bind(
                "Captain.ChainLightning",
                "ProjectileName",
                "CaptainTazer",
                "电镖射弹的对象名（兜底用，不区分大小写）。游戏更新后改名了可以在这里改。");
        }

        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return " [M2闪电链:关闭]";
            }

            return " [M2闪电链:命中后弹 " + ChainTargets() + " 个 / 半径 "
                + Range().ToString("0.#") + "m / 每跳 " + DamageRatio().ToString("0.##")
                + " 倍伤害，触发系数 " + ProcCoefficient().ToString("0.##") + "]";
        }

        internal static bool IsEnabled
        {
            // A null entry means Init has not run yet. Every accessor below then falls back to the
            // same default that Init binds, so behaviour matches before and after binding.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float DamageRatio()
        {
            return _damageRatio == null ? 0.8f : _damageRatio.Value;
        }

        private static float ProcCoefficient()
        {
            return _procCoefficient == null ? 0.2f : _procCoefficient.Value;
        }

        private static int ChainTargets()
        {
            int value = _chainTargets == null ? 3 : _chainTargets.Value;
            // Clamped to at least 1 so bouncesRemaining (this value minus 1) is never negative. A
            // setting of 0 or -5 still gives one target.
            return value < 1 ? 1 : value;
        }

        private static float Range()
        {
            return _range == null ? 20f : _range.Value;
        }

        private static bool InheritCrit()
        {
            return _inheritCrit == null || _inheritCrit.Value;
        }

        private static bool ExcludePrimaryTarget()
        {
            return _excludePrimaryTarget == null || _excludePrimaryTarget.Value;
        }

        private static bool SingleTargetFallback()
        {
            return _singleTargetFallback != null && _singleTargetFallback.Value;
        }

        private static bool Electrical()
        {
            return _electrical == null || _electrical.Value;
        }

        internal static void Patch(Harmony harmony)
        {
            // Read once at patch time. Turning Enabled on later adds no patch, but turning it off
            // later is still honoured by the check inside the postfix.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "M2 闪电链：按配置保持原版，不挂任何补丁。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            if (target == null)
            {
                Log(LogLevel.Error, "M2 闪电链补丁失败：取不到 ProjectileExplosion.DetonateServer。");
                return;
            }

            try
            {
                harmony.Patch(
                    target,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(CaptainTazerChainLightning), "DetonateServerPostfix")));
                Log(LogLevel.Info,
                    "补丁已挂载：ProjectileExplosion.DetonateServer <- CaptainTazerChainLightning.DetonateServerPostfix（电镖命中后甩闪电链）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "M2 闪电链补丁失败（DetonateServer 没挂上，功能将完全失效）—— "
                    + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Exceptions are caught and only logged, so a failure here never escapes into the game's
        /// detonation call.
        /// </summary>
        public static void DetonateServerPostfix(ProjectileExplosion __instance)
        {
            try
            {
                // Orbs are only created where NetworkServer.active is true, so clients never add
                // lightning of their own.
                if (!IsEnabled || __instance == null || !NetworkServer.active)
                {
                    return;
                }

                ProjectileController controller = GetProjectileController(__instance);
                ProjectileDamage projectileDamage = GetProjectileDamage(__instance);
                if (controller == null || projectileDamage == null)
                {
                    return;
                }

                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
                if (prefab == null)
                {
                    return;
                }

                if (!IsTazer(prefab))
                {
                    return;
                }

                // Worked numbers: projectile damage 50 with blast coefficient 2 gives a base of
                // 100, and with DamageRatio 0.8 each hop deals 80. A base of zero or less stops
                // here.
                float baseDamage = projectileDamage.damage * __instance.blastDamageCoefficient;
                if (baseDamage <= 0f)
                {
                    return;
                }

                // The floor of 1 means even DamageRatio 0 still deals 1 per hop. A base of 1 × 0.8
                // gives 0.8, which becomes 1.
                float lightningDamage = Mathf.Max(1f, baseDamage * DamageRatio());
                FireChain(__instance.transform.position, TeamOf(controller), controller.owner,
                    InheritCrit() && projectileDamage.crit, lightningDamage,
                    __instance.blastRadius, baseDamage);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "M2 闪电链：引雷时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void FireChain(Vector3 position, TeamIndex teamIndex, GameObject attacker,
            bool crit, float lightningDamage, float blastRadius, float originalDamage)
        {
            // The directly hit enemy is not passed in. It is taken to be the nearest enemy within
            // the explosion's blast radius, which need not be the body the tazer struck.
            HurtBox primary = ExcludePrimaryTarget()
                ? FindNearestEnemy(position, teamIndex, blastRadius)
                : null;

            // When there is a primary, the chain starts from it rather than from the explosion
            // point.
            Vector3 origin = primary != null ? primary.transform.position : position;

            LightningOrb orb = new LightningOrb();
            orb.origin = origin;
            orb.damageValue = lightningDamage;
            orb.isCrit = crit;
            orb.teamIndex = teamIndex;
            orb.attacker = attacker;
            // The first target picked below already counts as one hit, so 3 targets means the
            // first hit plus 2 bounces.
            orb.bouncesRemaining = ChainTargets() - 1;

            // Each chain gets a new list. Its reference is what CaptainTazerChainStun registers
            // and matches, and putting the primary in it keeps the primary out of the target
            // picks.
            orb.bouncedObjects = new List<HealthComponent>();
            if (primary != null && primary.healthComponent != null)
            {
                orb.bouncedObjects.Add(primary.healthComponent);
            }

            orb.procChainMask = default(ProcChainMask);
            // Marks the lightning as a ChainLightning proc, so item logic that checks the proc
            // chain mask does not start another chain from it.
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.procCoefficient = ProcCoefficient();
            orb.damageType = default(DamageTypeCombo);
            if (Electrical())
            {
                orb.damageType.damageTypeExtended = DamageTypeExtended.Electrical;
            }
            orb.lightningType = LightningOrb.LightningType.Ukulele;
            orb.damageColorIndex = DamageColorIndex.Item;
            orb.range = Range();

            HurtBox next = orb.PickNextTarget(origin);
            if (next == null && SingleTargetFallback() && primary != null)
            {
                // The fallback swaps in an empty list so the primary becomes a legal target again.
                // Register runs after this, so the registered list is the one the orb actually
                // carries.
                orb.bouncedObjects = new List<HealthComponent>();
                next = primary;
            }

            if (next == null)
            {
                Log(LogLevel.Debug, "M2 闪电链：半径 " + Range().ToString("0.#")
                    + " 米内没有第二个敌人可弹，这一发没有闪电（想要单挑时也出闪电就把 cfg 里的 SingleTargetFallback 改成 true）。");
                return;
            }

            // Registered before AddOrb so the very first arrival is already recognised as this
            // chain.
            CaptainTazerChainStun.Register(orb.bouncedObjects);

            orb.target = next;
            OrbManager.instance.AddOrb(orb);
            _firedCount++;

            // Logs once on the first chain, then on every 20th; the counter is never reset.
            if (!_firedLogged)
            {
                _firedLogged = true;
                Log(LogLevel.Info, "M2 闪电链已生效：电镖命中，原伤害 " + originalDamage.ToString("0.#")
                    + " → 闪电每跳 " + lightningDamage.ToString("0.#")
                    + "（最多打 " + ChainTargets() + " 个目标，半径 " + Range().ToString("0.#") + " 米"
                    + (Electrical() ? "，带电击标记" : "，不带电击标记")
                    + "，触发系数 " + ProcCoefficient().ToString("0.##") + "）");
            }
            else if (_firedCount % 20 == 0)
            {
                Log(LogLevel.Info, "M2 闪电链已放出 " + _firedCount + " 次，最近一次每跳 "
                    + lightningDamage.ToString("0.#") + " 伤害，目标 " + next.name);
            }
        }

        /// <summary>
        /// Finds the nearest enemy by distance within the radius, ignoring line of sight. Any team
        /// except neutral and the given team counts. A radius of zero or less is treated as 1 m.
        /// Returns null when nothing is in range.
        /// </summary>
        private static HurtBox FindNearestEnemy(Vector3 position, TeamIndex teamIndex, float radius)
        {
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = position;
            search.searchDirection = Vector3.zero;
            search.teamMaskFilter = TeamMask.allButNeutral;
            search.teamMaskFilter.RemoveTeam(teamIndex);
            search.filterByLoS = false;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = radius > 0f ? radius : 1f;
            search.RefreshCandidates();

            foreach (HurtBox candidate in search.GetResults())
            {
                return candidate;
            }

            return null;
        }

        private static void EnsureFields()
        {
            // The lookup is attempted only once. If either field is missing, the getters return
            // null from then on and every detonation is ignored.
            if (_fieldsTried)
            {
                return;
            }

            _fieldsTried = true;
            _controllerField = AccessTools.Field(typeof(ProjectileExplosion), "projectileController");
            _damageField = AccessTools.Field(typeof(ProjectileExplosion), "projectileDamage");
            if (_controllerField == null || _damageField == null)
            {
                Log(LogLevel.Error,
                    "M2 闪电链：取不到 ProjectileExplosion 的 projectileController / projectileDamage 字段，"
                    + "认不出射弹也算不出伤害。");
            }
        }

        private static ProjectileController GetProjectileController(ProjectileExplosion explosion)
        {
            EnsureFields();
            if (_controllerField == null)
            {
                return null;
            }
            return _controllerField.GetValue(explosion) as ProjectileController;
        }

        private static ProjectileDamage GetProjectileDamage(ProjectileExplosion explosion)
        {
            EnsureFields();
            if (_damageField == null)
            {
                return null;
            }
            return _damageField.GetValue(explosion) as ProjectileDamage;
        }

        /// <summary>
        /// Checks for a reference match on CaptainTazerBurst.TazerPrefab first, then a
        /// case-insensitive name match against ProjectileName. An empty ProjectileName turns off
        /// the name match.
        /// </summary>
        private static bool IsTazer(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            if (ReferenceEquals(prefab, CaptainTazerBurst.TazerPrefab))
            {
                return true;
            }

            string expected = _projectileName == null ? "CaptainTazer" : _projectileName.Value;
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(prefab.name))
            {
                return false;
            }

            return string.Equals(prefab.name, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The team comes from the projectile's TeamFilter, then from its owner. With neither,
        /// Neutral is returned.
        /// </summary>
        private static TeamIndex TeamOf(ProjectileController controller)
        {
            if (controller != null)
            {
                TeamFilter filter = controller.teamFilter;
                if (filter != null)
                {
                    return filter.teamIndex;
                }

                if (controller.owner != null)
                {
                    return TeamComponent.GetObjectTeam(controller.owner);
                }
            }

            return TeamIndex.Neutral;
        }

        internal static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
