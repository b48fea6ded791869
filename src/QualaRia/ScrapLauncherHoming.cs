/*
 * Sets the Scrap Launcher's per-rocket damage coefficient and makes its rockets home, both from a
 * postfix on FireGrenadeLauncher.OnEnter. Patch has no enable switch: once its reflection handles
 * resolve, the hook is installed and the damage override applies on every entry. Homing is gated
 * per call by IsHomingEnabled and is added to the shared projectile prefab, so it reaches every
 * rocket spawned from that prefab afterwards. PatchedPrefabs lets each prefab be configured only
 * once, so later edits to the homing values do not reach a prefab already recorded. Init must run
 * before Patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Projectile;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 主技能「碎片发射器」（EntityStates.Toolbot.FireGrenadeLauncher）的伤害与追踪调整。
    ///
    /// 伤害倍率：FireProjectile() 读的是 damageCoefficient 字段，OnEnter 后置钩子把它改成配置值。
    ///
    /// 追踪：在火箭预制体（projectilePrefab）上挂
    ///   ProjectileTargetComponent + ProjectileDirectionalTargetFinder + ProjectileSteerTowardTarget，
    ///   每个预制体只挂一次；搜索范围、锥角、排序、搜索间隔、转向速度、是否锁定目标都取配置值。
    ///   预制体上的 ProjectileSimple.updateAfterFiring 打开，飞行中的转向才会作用到弹道上。
    /// </summary>
    public static class ScrapLauncherHoming
    {
        private const string Section = "Toolbot";

        // 原版伤害倍率 360%，仅作对照。
        private const float VanillaCoefficient = 3.6f;

        /// <summary>默认伤害倍率 360%。</summary>
        private const float DefaultCoefficient = 3.6f;

        /// <summary>这条诊断日志只打到第几次开火为止。</summary>
        private const int DiagnosticCount = 3;

        /// <summary>
        /// Keyed by GameObject.GetInstanceID(), filled only in EnsureHoming, and never cleared.
        /// </summary>
        private static readonly HashSet<int> PatchedPrefabs = new HashSet<int>();

        private static readonly FieldInfo DamageCoefficientField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "damageCoefficient");

        /// <summary>
        /// Read on each OnEnter to find which prefab to equip with homing.
        /// </summary>
        private static readonly FieldInfo ProjectilePrefabField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "projectilePrefab");

        /// <summary>
        /// Read through Coefficient(), which replaces zero or negative values with 3.6.
        /// </summary>
        private static ConfigEntry<float> _coefficient;

        private static ConfigEntry<bool> _homingEnabled;
        private static ConfigEntry<float> _homingRange;
        private static ConfigEntry<float> _homingCone;
        private static ConfigEntry<float> _homingRotationSpeed;
        private static ConfigEntry<int> _homingSortMode;
        private static ConfigEntry<float> _homingSearchInterval;
        /// <summary>
        /// Read through LockTarget(), which treats an unbound entry as true.
        /// </summary>
        private static ConfigEntry<bool> _homingLockTarget;

        private static ManualLogSource _log;

        private static int _diagCount;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _coefficient = cfg.Bind(Section, "ScrapLauncherDamageCoefficient", DefaultCoefficient,
                "碎片发射器（MUL-T 主技能）每枚火箭的伤害倍率。3.6 = 360%（也是原版值），2 = 200%。");
            _homingEnabled = cfg.Bind(Section, "ScrapLauncherHomingEnabled", true,
                "碎片发射器的火箭弹是否主动追踪敌人（类似磁轨炮手 M1 的 XQR 智能弹药）。");
            _homingRange = cfg.Bind(Section, "ScrapLauncherHomingRange", 60f,
                "追踪搜索距离（米）。默认 60（与原版 XQR 智能弹药一致）。");
            _homingCone = cfg.Bind(Section, "ScrapLauncherHomingCone", 25f,
                "追踪搜索锥角（度），以火箭当前朝向为中心的圆锥。默认 25（与原版一致）。");
            _homingRotationSpeed = cfg.Bind(Section, "ScrapLauncherHomingRotationSpeed", 360f,
                "追踪转向速度（度/秒）。越大咬得越紧。\n默认 360（与原版 XQR 智能弹药一致）。");
            _homingSortMode = cfg.Bind(Section, "ScrapLauncherHomingSortMode", 0,
                "在锥角范围内挑目标时的排序方式：0 = 不排序（取第一个，原版行为），\n" +
                "1 = 距离最近优先，2 = 角度最小优先，3 = 距离与角度综合。默认 0。");
            _homingSearchInterval = cfg.Bind(Section, "ScrapLauncherHomingSearchInterval", 0.1f,
                "重新搜索目标的间隔（秒）。0 = 每个物理帧都重新搜索。\n默认 0.1（与原版 XQR 智能弹药一致）。");
            _homingLockTarget = cfg.Bind(Section, "ScrapLauncherHomingLockTarget", true,
                "射弹一旦锁定目标就不再更换：不再重新搜索，也不会因为目标跑出范围而丢掉它。\n" +
                "只有当目标被摧毁（死亡）时才会重新找一个。");
        }

        public static void Patch(Harmony harmony)
        {
            // Without both handles, neither the damage change nor homing is hooked.
            if (DamageCoefficientField == null || ProjectilePrefabField == null)
            {
                Log(LogLevel.Error, "碎片发射器伤害/追踪补丁失败：取不到 GenericProjectileBaseState 的 damageCoefficient / projectilePrefab。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(typeof(EntityStates.Toolbot.FireGrenadeLauncher), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "碎片发射器伤害/追踪补丁失败：取不到 Toolbot.FireGrenadeLauncher.OnEnter。");
                return;
            }

            // FireProjectile() 读的是 damageCoefficient 字段，在 OnEnter 之后改成配置值。
            harmony.Patch(onEnter, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(ScrapLauncherHoming), "OnEnterPostfix")));

            // The logged values are clamped, so a configured range of 0 shows as 60.
            Log(LogLevel.Info, "碎片发射器伤害补丁已挂载：倍率 → " + Coefficient().ToString("0.###") +
                "（" + (Coefficient() * 100f).ToString("0") + "%）；追踪 " +
                (IsHomingEnabled()
                    ? "开启，范围 " + Range().ToString("0") + " 米 / 锥角 " + Cone().ToString("0") + " 度 / 转向 " +
                      RotationSpeed().ToString("0") + " 度每秒"
                    : "关闭") + "。");
        }

        /// <summary>写进配置总览的一行说明。</summary>
        public static string Summary()
        {
            string line = "碎片发射器伤害倍率：" + Coefficient().ToString("0.###") + "（" +
                          (Coefficient() * 100f).ToString("0") + "%，原版 360%）；";
            if (IsHomingEnabled())
            {
                line += "火箭追踪：开启。";
            }
            else
            {
                line += "火箭追踪：关闭。";
            }
            return line;
        }

        /// <summary>
        /// False until Init has bound the entry.
        /// </summary>
        public static bool IsHomingEnabled()
        {
            return _homingEnabled != null && _homingEnabled.Value;
        }

        private static void OnEnterPostfix(object __instance)
        {
            if (__instance == null)
            {
                return;
            }

            try
            {
                // FireProjectile() 读的正是 damageCoefficient 字段，OnEnter 之后覆写成配置值。
                float oldCoefficient = Convert.ToSingle(DamageCoefficientField.GetValue(__instance));
                // Example: the default 3.6 matches vanilla, so the write is skipped; a config of 2
                // writes 2 and the state fires at 200%.
                float newCoefficient = Coefficient();
                if (Math.Abs(oldCoefficient - newCoefficient) > 0.0001f)
                {
                    DamageCoefficientField.SetValue(__instance, newCoefficient);
                }

                // Checked on every entry, but EnsureHoming only does work the first time it sees a
                // given prefab.
                if (IsHomingEnabled())
                {
                    // A null or non-GameObject value becomes null through 'as', and EnsureHoming
                    // then returns at once.
                    EnsureHoming(ProjectilePrefabField.GetValue(__instance) as GameObject);
                }

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "碎片发射器伤害/追踪 #" + _diagCount +
                        "：倍率 " + oldCoefficient.ToString("0.###") + " → " + newCoefficient.ToString("0.###") +
                        "（" + (newCoefficient * 100f).ToString("0") + "%）" +
                        (IsHomingEnabled() ? "，追踪已就绪" : "，追踪按配置关闭") + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "碎片发射器伤害/追踪补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 在火箭预制体上挂追踪组件（每个预制体只做一次，按实例 ID 记）。
        /// </summary>
        private static void EnsureHoming(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            // The ID is recorded before any component is touched, so a prefab is processed at most
            // once even if a later step throws.
            int id = prefab.GetInstanceID();
            if (PatchedPrefabs.Contains(id))
            {
                return;
            }
            PatchedPrefabs.Add(id);

            // A component already on the prefab is reused rather than duplicated.
            if (prefab.GetComponent<ProjectileTargetComponent>() == null)
            {
                prefab.AddComponent<ProjectileTargetComponent>();
            }

            ProjectileDirectionalTargetFinder finder = prefab.GetComponent<ProjectileDirectionalTargetFinder>();
            if (finder == null)
            {
                // testLoS and ignoreAir are set only on a newly added finder; an existing finder
                // keeps its own values, while the settings below are overwritten either way.
                finder = prefab.AddComponent<ProjectileDirectionalTargetFinder>();
                // 不做视线检测、允许打空中目标；搜索范围 / 锥角 / 排序 / 搜索间隔 全取配置值。
                finder.testLoS = false;
                finder.ignoreAir = false;
            }
            finder.lookRange = Range();
            finder.lookCone = Cone();
            finder.sortMode = SortMode();
            finder.targetSearchInterval = SearchInterval();
            // With lock on, the finder searches only while it has no target and may not drop one.
            // With lock off, both flags flip, so it keeps searching every interval and can lose
            // targets.
            bool lockTarget = LockTarget();
            finder.onlySearchIfNoTarget = lockTarget;
            finder.allowTargetLoss = !lockTarget;

            ProjectileSteerTowardTarget steer = prefab.GetComponent<ProjectileSteerTowardTarget>();
            if (steer == null)
            {
                steer = prefab.AddComponent<ProjectileSteerTowardTarget>();
                // 不只转 Y 轴、速度不随时间变化（转向快慢由 rotationSpeed 决定）。
                steer.yAxisOnly = false;
                steer.modifySpeedOverTime = false;
            }
            // Always overwritten, including on a steer component that was already present.
            steer.rotationSpeed = RotationSpeed();

            ProjectileSimple simple = prefab.GetComponent<ProjectileSimple>();
            // When the prefab has no ProjectileSimple nothing changes here, and the log below
            // warns instead.
            if (simple != null && !simple.updateAfterFiring)
            {
                // 飞行中逐帧按朝向更新速度，转向才会作用到弹道上。
                simple.updateAfterFiring = true;
            }

            Log(LogLevel.Info, "碎片发射器追踪已挂到火箭预制体「" + prefab.name + "」：" +
                (simple != null
                    ? "ProjectileSimple.updateAfterFiring=" + simple.updateAfterFiring
                    : "警告：预制体上没有 ProjectileSimple，火箭可能不是靠它推进的") + "。");
        }

        /// <summary>
        /// Zero or negative values fall back to 3.6, so this entry cannot set the damage to 0.
        /// </summary>
        private static float Coefficient()
        {
            float value = _coefficient != null ? _coefficient.Value : DefaultCoefficient;
            return value > 0f ? value : DefaultCoefficient;
        }

        /// <summary>
        /// Range, Cone and RotationSpeed each replace a non-positive or unbound value with their
        /// default: 60, 25 and 360.
        /// </summary>
        private static float Range()
        {
            float value = _homingRange != null ? _homingRange.Value : 60f;
            return value > 0f ? value : 60f;
        }

        private static float Cone()
        {
            float value = _homingCone != null ? _homingCone.Value : 25f;
            return value > 0f ? value : 25f;
        }

        private static float RotationSpeed()
        {
            float value = _homingRotationSpeed != null ? _homingRotationSpeed.Value : 360f;
            return value > 0f ? value : 360f;
        }

        /// <summary>
        /// Values outside 0–3 become 0 before the cast to BullseyeSearch.SortMode.
        /// </summary>
        private static RoR2.BullseyeSearch.SortMode SortMode()
        {
            int value = _homingSortMode != null ? _homingSortMode.Value : 0;
            if (value < 0 || value > 3) { value = 0; }
            return (RoR2.BullseyeSearch.SortMode)value;
        }

        /// <summary>
        /// Zero is accepted here, unlike the other values; only negatives fall back to 0.1.
        /// </summary>
        private static float SearchInterval()
        {
            float value = _homingSearchInterval != null ? _homingSearchInterval.Value : 0.1f;
            return value >= 0f ? value : 0.1f;
        }

        private static bool LockTarget()
        {
            return _homingLockTarget == null || _homingLockTarget.Value;
        }

        /// <summary>
        /// Messages sent before Init are dropped.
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
