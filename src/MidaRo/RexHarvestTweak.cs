/*
 * Retunes the fruit-seed firing state of the Harvest skill: damage coefficient, state duration and
 * projectile speed. Patch resolves the state type and three of its fields by name and hooks a
 * prefix onto its OnEnter. The prefix writes new values before the original OnEnter runs, so the
 * animation and the spawned projectile already see them. Damage and duration are written on each
 * state instance, while speed is written on the shared projectile prefab. For that reason the
 * vanilla speed is cached per prefab and every write starts from that cached value. The three
 * writes are independent, and the Enabled entry switches them all off.
 */
using System;
using System.Reflection;

using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;

namespace MidaRo {
    public static class RexHarvestTweak {
        private const string StateTypeName = "EntityStates.Treebot.TreebotFireFruitSeed";
        /// <summary>
        /// Equals the default DamagePercent of 330 divided by 100; used as the target when that
        /// entry was never bound.
        /// </summary>
        private const float VanillaDamageCoefficient = 3.3f;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damagePercent;
        private static ConfigEntry<float> _durationMultiplier;
        private static ConfigEntry<float> _speedMultiplier;
        private static ManualLogSource _log;
        private static Type _stateType;
        private static FieldInfo _damageCoefficientField;
        private static FieldInfo _baseDurationField;
        private static FieldInfo _projectilePrefabField;
        private static GameObject _fruitSeedPrefab;        // 上一次查到的预制体，换了预制体就重查
        private static ProjectileSimple _fruitSeedProjectile;
        private static float _originalBaseDuration = float.NaN;     // 原版动作时长，只记一次
        private static float _originalProjectileSpeed = float.NaN;  // 原版飞行速度，每个预制体记一次
        private static float _originalDamageCoefficient = float.NaN; // 原版伤害系数，只记一次
        /// <summary>
        /// One-shot flag for the summary line written after the first prefix run.
        /// </summary>
        private static bool _applyLogged;
        private static bool _missingLogged; // 缺失提示只打一次
        private static readonly Vector3 PierceHitBoxSize = new Vector3(1.2f, 1.2f, 1.2f);

        /// <summary>
        /// 功能开关（Harvest · Enabled）。配置项不存在时视为开启。
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        public static void Init(ConfigFile config, ManualLogSource log) {
            _log = log;
            _enabled = config.Bind("Harvest", "Enabled", true,
                "是否加强「命令：收割」（DIRECTIVE: Harvest，替代 R）。\n" +
                "false = 完全保持原版。");
            _damagePercent = config.Bind("Harvest", "DamagePercent", 330f,
                "「命令：收割」的伤害倍率。" +
                "330 = 330%（1.4.9 起恢复原版；此前 1.2.84 起为 900，更早为 600）。\n" +
                "填 0 或负数 = 沿用原版数值。");
            _durationMultiplier = config.Bind("Harvest", "PostCastDurationMultiplier", 0.5f,
                "开火状态（发射 + 后摇）的总时长倍率。0.5 = 后摇减少 50%（动作同步加速）。\n" +
                "填 1 = 保持原版；不要填 0 或负数。");
            _speedMultiplier = config.Bind("Harvest", "ProjectileSpeedMultiplier", 3f,
                "射弹飞行速度倍率（相对原版）。3 = 1.2.84 之前那档 1.5 的两倍；1 = 原版。");
        }

        public static string Summary() {
            if (!IsEnabled) {
                return " [命令：收割:原版未改动]";
            }
            // _stateType is only set by Patch, so a Summary taken before Patch reports the state
            // as not found.
            if (_stateType == null) {
                return " [命令：收割:未找到状态类型，未生效]";
            }
            return " [命令：收割:" + _damagePercent.Value.ToString("0") + "% 伤害，后摇 ×"
                + _durationMultiplier.Value.ToString("0.##") + "，射弹速度 ×"
                + _speedMultiplier.Value.ToString("0.##") + "]";
        }

        public static void Patch(Harmony harmony) {
            _stateType = AccessTools.TypeByName(StateTypeName);
            if (_stateType == null) {
                Log(LogLevel.Error, "命令：收割 补丁失败：找不到状态类型 EntityStates.Treebot.TreebotFireFruitSeed。");
                return;
            }
            // damageCoefficient is looked up on BaseState first and then on the state type; either
            // way, the FieldInfo reads and writes that field on the running state instance.
            _damageCoefficientField = AccessTools.Field(typeof(EntityStates.BaseState), "damageCoefficient")
                                      ?? AccessTools.Field(_stateType, "damageCoefficient");
            _baseDurationField = AccessTools.Field(_stateType, "baseDuration");
            _projectilePrefabField = AccessTools.Field(_stateType, "projectilePrefab");
            // The Apply methods use these fields without null checks, so if any one is missing the
            // prefix is never installed at all.
            if (_damageCoefficientField == null || _baseDurationField == null || _projectilePrefabField == null) {
                Log(LogLevel.Error, "命令：收割 补丁失败：取不到 damageCoefficient / baseDuration / projectilePrefab 字段。");
                return;
            }
            // 挂在开火状态的 OnEnter 上：状态一开始执行就在同一帧生效。
            MethodInfo onEnter = AccessTools.Method(_stateType, "OnEnter");
            if (onEnter == null) {
                Log(LogLevel.Error, "命令：收割 补丁失败：取不到 EntityStates.Treebot.TreebotFireFruitSeed.OnEnter。");
                return;
            }
            try {
                harmony.Patch(onEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(RexHarvestTweak), nameof(OnEnterPrefix))));
                Log(LogLevel.Info, "补丁已挂载：" + StateTypeName + ".OnEnter <- OnEnterPrefix()（伤害倍率 / 后摇 / 射弹速度）");
            } catch (Exception ex) {
                Log(LogLevel.Error, "命令：收割 补丁异常：" + ex.Message);
            }
        }

        /// <summary>
        /// OnEnter 之前（执行本体方法之前）：还没播动作、没生成射弹的时候把三项数值改好。
        /// 字段通过反射读写。
        /// </summary>
        public static void OnEnterPrefix(object __instance) {
            // __instance is typed object because the state type is only known at runtime by name;
            // Harmony still passes the running state instance.
            if (!IsEnabled || __instance == null) {
                return;
            }
            // Each adjustment has its own try, so, for example, a missing projectile component
            // still leaves the damage and duration changes in place.
            try {
                ApplyDamage(__instance);
            } catch (Exception ex) {
                Log(LogLevel.Warning, "命令：收割 伤害系数改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            try {
                ApplyDuration(__instance);
            } catch (Exception ex) {
                Log(LogLevel.Warning, "命令：收割 后摇改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            try {
                ApplyProjectileSpeed(__instance);
            } catch (Exception ex) {
                Log(LogLevel.Warning, "命令：收割 射弹速度改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            // Called on every entry but prints only once, after the first run has captured the
            // original values it reports.
            LogApplied();
        }

        /// <summary>伤害：把 damageCoefficient 设为 DamagePercent / 100；值相同时不写。</summary>
        private static void ApplyDamage(object state) {
            // For example, DamagePercent 330 gives 3.3 and 900 gives 9.
            float target = (_damagePercent == null ? VanillaDamageCoefficient : _damagePercent.Value / 100f);
            if (target <= 0f) {
                return;// 填 0 或负数 = 沿用原版
            }
            float current = Convert.ToSingle(_damageCoefficientField.GetValue(state));
            // The first value read is kept only for the log line; it plays no part in computing
            // the target.
            if (float.IsNaN(_originalDamageCoefficient)) {
                _originalDamageCoefficient = current;
            }
            // Skips the reflection write when the state already carries the target, as it does
            // with the default 330.
            if (Math.Abs(current - target) < 0.0001f) {
                return;
            }
            _damageCoefficientField.SetValue(state, target);
        }

        /// <summary>后摇：以记下的原版 baseDuration 乘倍率，不会累乘。</summary>
        private static void ApplyDuration(object state) {
            float mult = (_durationMultiplier == null ? 1f : _durationMultiplier.Value);
            // Multipliers outside (0, 10] leave the duration untouched.
            if (mult <= 0f || mult > 10f) { // 离群值 = 保留原版
                return;
            }
            float current = Convert.ToSingle(_baseDurationField.GetValue(state));
            // A cached zero or negative is replaced once a positive value shows up. Because every
            // state computes from this cached base, the multiplier always applies to the vanilla
            // duration and never to an already shortened one.
            if (float.IsNaN(_originalBaseDuration) || (current > 0f && _originalBaseDuration <= 0f)) {
                _originalBaseDuration = current; // 还没有合法的原版值时才记
            }
            if (_originalBaseDuration <= 0f) {
                return;// 还没拿到原版值 → 本次不动，下次再试
            }
            // For example, a base of 2 s with multiplier 0.5 sets 1 s on every state, however many
            // times the skill is used.
            _baseDurationField.SetValue(state, _originalBaseDuration * mult);
        }

        /// <summary>
        /// 射弹速度：就地改射弹预制体的 ProjectileSimple.desiredForwardSpeed。
        /// 每个预制体第一次遇到时记下原版速度，之后始终以原版值乘倍率，避免累乘。
        /// </summary>
        private static void ApplyProjectileSpeed(object state) {
            float mult = (_speedMultiplier == null ? 1f : _speedMultiplier.Value);
            if (mult <= 0f) {
                return; // 填 0 或负数 = 沿用原版
            }
            // FruitSeedPrefab also clears the cached component and speed when the state carries a
            // different prefab, which sends control into the lookup below.
            GameObject prefab = FruitSeedPrefab(state);
            if (prefab == null) {
                return;
            }
            // Null only on first use or right after a prefab change; the component and its vanilla
            // speed are then captured before this prefab is ever written.
            if (_fruitSeedProjectile == null) {
                _fruitSeedProjectile = prefab.GetComponent<ProjectileSimple>();
                if (_fruitSeedProjectile == null) { // 改不了速度
                    if (!_missingLogged) {
                        _missingLogged = true;
                        Log(LogLevel.Warning, "命令：收割 的射弹 " + prefab.name + " 上没有 ProjectileSimple，飞行速度改不动（请把这条日志发给我）。");
                    }
                    return;
                }
                // 原版值每个预制体只记一次
                _originalProjectileSpeed = _fruitSeedProjectile.desiredForwardSpeed;
                Log(LogLevel.Info, "命令：收割 射弹预制体 = " + prefab.name
                    + "，原版飞行速度 = " + _originalProjectileSpeed.ToString("0.##"));
            }
            // A zero or negative vanilla speed is left as it is rather than scaled.
            if (_originalProjectileSpeed <= 0f) {
                return;
            }
            // The prefab is shared by every seed spawned from it, so this changes all later
            // projectiles. For example, a vanilla 40 with multiplier 3 becomes 120, and repeated
            // calls keep writing 120 instead of compounding.
            _fruitSeedProjectile.desiredForwardSpeed = _originalProjectileSpeed * mult;
        }

        /// <summary>
        /// 取「命令：收割」的射弹预制体。每次进来都核对当前预制体引用，预制体换了就把
        /// 记下的原版速度清掉重查。
        /// </summary>
        private static GameObject FruitSeedPrefab(object state) {
            // The "as" cast turns any non-GameObject value into null, which is handled like a
            // missing prefab.
            GameObject prefab = _projectilePrefabField.GetValue(state) as GameObject;
            if (prefab == null) {
                if (!_missingLogged) {
                    _missingLogged = true;
                    Log(LogLevel.Warning, "命令：收割 状态上没有 projectilePrefab，射弹改造未生效。");
                }
                return null;
            }
            if (ReferenceEquals(prefab, _fruitSeedPrefab)) {
                return prefab; // 同一个预制体不重查
            }
            // Resetting both forces ApplyProjectileSpeed to fetch the new prefab's component and
            // record that prefab's own vanilla speed.
            _fruitSeedProjectile = null;
            _originalProjectileSpeed = float.NaN;
            _fruitSeedPrefab = prefab;
            return prefab;
        }

        private static void SetField(object instance, Type declaringType, string name, object value) {
            FieldInfo field = AccessTools.Field(declaringType, name);
            if (field == null) {
                Log(LogLevel.Warning, "命令：收割：取不到字段 " + declaringType.Name + "." + name + "，该项改造未生效。");
                return;
            }
            field.SetValue(instance, value);
        }

        internal static void LogApplied() {
            if (_applyLogged) {
                return;
            }
            _applyLogged = true;
            // The "old → new" form appears only once a positive original coefficient has been
            // captured; otherwise just the target is printed.
            string dmg = (_originalDamageCoefficient > 0f
                ? _originalDamageCoefficient.ToString("0.##") + " → " + (_damagePercent.Value / 100f).ToString("0.##")
                : (_damagePercent.Value / 100f).ToString("0.##"));
            // The new speed shown is computed from the cached vanilla value, matching what
            // ApplyProjectileSpeed wrote; "未改动" is shown when no value was captured.
            string speed = (_originalProjectileSpeed > 0f
                ? _originalProjectileSpeed.ToString("0.##") + " → " + (_originalProjectileSpeed * _speedMultiplier.Value).ToString("0.##")
                : "未改动");
            Log(LogLevel.Info,
                "命令：收割 已生效：伤害系数 " + dmg
                + "，后摇 ×" + _durationMultiplier.Value.ToString("0.##")
                + "，射弹速度 " + speed + "（×" + _speedMultiplier.Value.ToString("0.##") + "）");
        }

        private static void Log(LogLevel level, string message) {
            if (_log != null) {
                _log.Log(level, message);
            }
        }
    }
}
