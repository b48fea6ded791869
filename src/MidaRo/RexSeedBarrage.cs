/*
 * Makes the Seed Barrage alternate attack (EntityStates.Treebot.Weapon.AimMortar2) use its damage
 * multiplier and self-damage fraction from config, and can switch its damage to a share of current
 * health. Init binds the config entries. Patch then resolves the aim and fire state types by name
 * and caches their fields. It installs prefixes on AimMortar2.OnEnter, AimMortar2.ModifyProjectile
 * and FireMortar2.OnEnter. Each time one of these prefixes runs, it reads the config again. Static
 * NaN markers and one-shot flags record the values first seen and limit each success message to a
 * single log line.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RallaTra.Shared;

namespace MidaRo
{
    /// <summary>
    /// 让默认 M2「种子大炮」（EntityStates.Treebot.Weapon.AimMortar2）的伤害倍率
    /// 和自伤比例按配置生效，并可改为按当前生命值结算伤害。
    ///
    /// 挂了三处补丁：
    ///   AimMortar2.OnEnter 前缀：改实例字段 damageCoefficient / healthCostFraction；
    ///   AimMortar2.ModifyProjectile 前缀：按当前生命值改写 FireProjectileInfo.damage；
    ///   FireMortar2.OnEnter 前缀：兜底，改它的同名静态字段。
    /// </summary>
    public static class RexSeedBarrage
    {
        /// <summary>
        /// Both state types are resolved by full name inside Patch with AccessTools.TypeByName.
        /// When a name does not resolve, the patches for that type are skipped and nothing throws.
        /// </summary>
        private const string AimTypeName = "EntityStates.Treebot.Weapon.AimMortar2";
        private const string FireTypeName = "EntityStates.Treebot.Weapon.FireMortar2";

        // 原版取值：damageCoefficient / healthCostFraction = 4.5 / 0.15。
        private const float VanillaDamageCoefficient = 4.5f;
        /// <summary>
        /// Kept for reference only; the code below overwrites the fields with absolute values taken
        /// from config, not with multiples of these.
        /// </summary>
        private const float VanillaHealthCostFraction = 0.15f;

        /// <summary>
        /// These stay null until Init runs. The Target* helpers and IsEnabled check for null and
        /// fall back to defaults, so a prefix that fires before Init still gets usable numbers.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damagePercent;
        private static ConfigEntry<float> _healthPercent;
        private static ConfigEntry<float> _selfDamagePercent;
        private static ManualLogSource _log;

        // 缓存到的伤害倍率、自伤比例两个字段的原值，供日志使用
        private static float _originalDamageCoefficient = float.NaN;
        /// <summary>
        /// NaN means nothing has been captured yet. ApplyDamage and ApplyHealthCost keep only the
        /// first value they read. In LogAimApplied the test 0 &lt; NaN is false, so a missing
        /// original is left out of the log line.
        /// </summary>
        private static float _originalHealthCost = float.NaN;

        /// <summary>
        /// Filled in by Patch. While it is null, Summary reports the state type as not found,
        /// AimOnEnterPrefix returns early and PatchProjectileDamage does nothing.
        /// </summary>
        private static Type _aimType;
        private static FieldInfo _aimDamageField;
        private static FieldInfo _aimHealthCostField;

        // FireMortar2 的同名静态字段兜底，和 AimMortar2 上的两个字段一起改。
        private static Type _fireType;
        /// <summary>
        /// These may be null independently of each other. FireOnEnterPrefix writes each field only
        /// when its own FieldInfo was found.
        /// </summary>
        private static FieldInfo _fireDamageField;
        private static FieldInfo _fireHealthCostField;

        /// <summary>
        /// One-shot flags: each success message is logged once per process, not every time the
        /// skill is used.
        /// </summary>
        private static bool _aimApplyLogged;
        private static bool _fireApplyLogged;
        private static bool _healthDamageLogged;

        private static bool IsEnabled
        {
            // A missing entry counts as enabled, so calling Patch before Init would install the
            // patches.
            get { return (object)_enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// DamagePercent is a percentage, so 900 becomes a coefficient of 9.0. A null entry gives
        /// 0, which ApplyDamage and FireOnEnterPrefix treat as "leave the field alone".
        /// </summary>
        private static float TargetDamage()
        {
            // 填 0 或负数 = 沿用原版数值、不改这一项，
            // 而不是改成 0%。
            return (null != _damagePercent) ? _damagePercent.Value / 100f : 0f;
        }

        private static float TargetHealthCost()
        {
            // Same scale as TargetDamage: SelfDamagePercent 25 becomes 0.25. Zero or below leaves
            // the game's health cost in place.
            return (null != _selfDamagePercent) ? _selfDamagePercent.Value / 100f : 0f;
        }

        /// <summary>
        /// 「按当前生命值结算」的比例，返回值 &lt;= 0 表示不改动、沿用攻击力倍率。
        /// 默认 75%。见 ModifyProjectilePrefix。
        /// </summary>
        private static float TargetHealthPercent()
        {
            // Unlike the other two helpers, a missing entry falls back to 0.75 instead of 0.
            // Health-based damage is therefore active even before Init binds the setting.
            return (null != _healthPercent) ? _healthPercent.Value / 100f : 0.75f;
        }

        /// <summary>
        /// Must run before Patch for Enabled = false to prevent patching. The other entries are
        /// read on every prefix call, so changes to them apply at runtime.
        /// </summary>
        public static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(
                "SeedBarrage",
                "Enabled",
                true,
                "是否加强默认 M2「种子大炮」（DIRECTIVE: Seed Barrage）。\nfalse = 完全保持原版。");

            _damagePercent = config.Bind(
                "SeedBarrage",
                "DamagePercent",
                900f,
                "「种子大炮」的伤害倍率。900 = 900%（原版 450）。\n填 0 或负数 = 沿用原版数值。");

            _healthPercent = config.Bind(
                "SeedBarrage",
                "HealthPercent",
                75f,
                "「种子大炮」改为按「当前生命值」结算：75 = 造成当前生命值 75% 的伤害。\n"
                + "伤害在真正发射的那一刻按当时的生命值计算（自伤还没扣）。\n"
                + "填 0 或负数 = 回到按攻击力结算（用 DamagePercent）。");

            _selfDamagePercent = config.Bind(
                "SeedBarrage",
                "SelfDamagePercent",
                25f,
                "「种子大炮」对自己造成的最大生命值百分比。25 = 25%（原版 15）。\n填 0 或负数 = 沿用原版数值。");
        }

        /// <summary>写进启动日志的简短摘要，说明这一项实际生效的是什么</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [种子大炮:原版未改动]";
            }

            // Both types being null means either Patch has not run yet or neither name resolved.
            if ((null == _aimType) && (null == _fireType))
            {
                return " [种子大炮:未找到状态类型，未生效]";
            }

            // A positive HealthPercent takes priority over DamagePercent. With the defaults, the
            // text reads 75% current health plus 25% self-damage, and the 900% damage figure is
            // not shown.
            string head = (0f < TargetHealthPercent())
                ? ((null == _healthPercent) ? 75f : _healthPercent.Value).ToString("0") + "% 当前生命值"
                : ((null == _damagePercent) ? 900f : _damagePercent.Value).ToString("0") + "% 伤害";
            return " [种子大炮:" + head + "，自伤 " + ((null == _selfDamagePercent) ? 25f : _selfDamagePercent.Value).ToString("0") + "%]";
        }

        /// <summary>
        /// Installs up to three prefixes. Each Harmony.Patch call has its own try/catch, so one
        /// failed install leaves the others in place.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "种子大炮：按配置保持原版，不挂补丁。");
                return;
            }

            _aimType = AccessTools.TypeByName(AimTypeName);
            if (null != _aimType)
            {
                _aimDamageField = AccessTools.Field(_aimType, "damageCoefficient");
                _aimHealthCostField = AccessTools.Field(_aimType, "healthCostFraction");

                // Even when this field is missing, the OnEnter prefix is still installed:
                // ApplyDamage returns early on a null field while ApplyHealthCost keeps working.
                if (null == _aimDamageField)
                {
                    Log(LogLevel.Error, "种子大炮：取不到 AimMortar2.damageCoefficient（基类 AimThrowableBase 上），伤害倍率未改动。");
                }

                MethodInfo onEnter = AccessTools.Method(_aimType, "OnEnter");
                if (null != onEnter)
                {
                    try
                    {
                        harmony.Patch(onEnter,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(RexSeedBarrage), "AimOnEnterPrefix")));
                        Log(LogLevel.Info, "补丁已挂载：EntityStates.Treebot.Weapon.AimMortar2.OnEnter <- AimOnEnterPrefix()（伤害倍率 / 自伤）");
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Error, "种子大炮补丁异常：" + e.Message);
                    }
                }
                else
                {
                    Log(LogLevel.Error, "种子大炮补丁失败：取不到 EntityStates.Treebot.Weapon.AimMortar2.OnEnter。");
                }

                // Called only inside this branch, because finding ModifyProjectile needs the
                // resolved aim type.
                PatchProjectileDamage(harmony);
            }
            else
            {
                Log(LogLevel.Error, "种子大炮补丁失败：找不到状态类型 " + AimTypeName + "。");
            }

            // FireMortar2 兜底：改它的静态字段。
            _fireType = AccessTools.TypeByName(FireTypeName);
            // The fallback is looked up even when the aim type failed to resolve, so the static
            // fields can still be changed on their own.
            if (null != _fireType)
            {
                _fireDamageField = AccessTools.Field(_fireType, "damageCoefficient");
                _fireHealthCostField = AccessTools.Field(_fireType, "healthCostFraction");
                MethodInfo fireOnEnter = AccessTools.Method(_fireType, "OnEnter");
                // Installed only when the damage field exists. A missing health-cost field is
                // allowed, because FireOnEnterPrefix checks it separately.
                if ((null != fireOnEnter) && (null != _fireDamageField))
                {
                    try
                    {
                        harmony.Patch(fireOnEnter,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(RexSeedBarrage), "FireOnEnterPrefix")));
                        Log(LogLevel.Info, "补丁已挂载：" + FireTypeName + ".OnEnter <- FireOnEnterPrefix()（兜底：伤害倍率 / 自伤）");
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Error, "种子大炮兜底补丁异常：" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 在 AimMortar2.ModifyProjectile 上挂前缀，
        /// 把默认 M2 的伤害改成按射击那一刻的当前生命值结算。
        /// </summary>
        private static void PatchProjectileDamage(Harmony harmony)
        {
            if (null == _aimType)
            {
                return;
            }

            MethodInfo modifyProjectile = AccessTools.Method(_aimType, "ModifyProjectile");
            // AccessTools.Method found nothing, so retry with reflection limited to instance
            // methods declared on the aim type itself.
            if (null == modifyProjectile)
            {
                // 回退：只查本类声明的实例方法
                modifyProjectile = _aimType.GetMethod("ModifyProjectile",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (null == modifyProjectile)
            {
                Log(LogLevel.Error, "种子大炮：取不到 " + AimTypeName + ".ModifyProjectile，按当前生命值结算不可用。");
                return;
            }

            try
            {
                harmony.Patch(modifyProjectile,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(RexSeedBarrage), "ModifyProjectilePrefix")));
                Log(LogLevel.Info, "补丁已挂载：" + AimTypeName + ".ModifyProjectile <- ModifyProjectilePrefix()（伤害改为当前生命值的 " + ((null == _healthPercent) ? 75f : _healthPercent.Value).ToString("0") + "%）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "种子大炮 ModifyProjectile 补丁异常：" + e.Message);
            }
        }

        /// <summary>
        /// 把 FireProjectileInfo.damage 改写为当前生命值 × TargetHealthPercent。
        ///
        /// 短路顺序：
        ///   1) 配置关闭 / 比例 &lt;= 0 → 短路，原版游戏逻辑不受影响
        ///   2) 当前生命值读不出来（&lt;= 0）→ 跳过，原版伤害
        ///   3) 改写 & 写回；只打印一次日志
        /// 任何异常都吞掉（Log Warning），不影响其它补丁
        /// </summary>
        public static void ModifyProjectilePrefix(object __instance, ref FireProjectileInfo fireProjectileInfo)
        {
            float percent = TargetHealthPercent();
            // With HealthPercent at 0 or below, the method returns before touching
            // fireProjectileInfo and the game's damage stands. The exact-type check excludes
            // subclasses of the aim state.
            if (!IsEnabled || percent <= 0f || __instance.GetType() != _aimType)
            {
                return;
            }

            try
            {
                CharacterBody body = SkillShared.GetBody(__instance);
                // If this returns zero or less, the projectile keeps the damage it was given
                // instead of being set to 0.
                float hp = SkillShared.CurrentHealth(body);
                if (hp <= 0f)
                {
                    return;
                }

                // 先把原版伤害留着打日志用，再把它覆盖。只改 damage 一个字段。
                float original = fireProjectileInfo.damage;
                // Example: 300 current health at 75% gives 300 × 0.75 = 225. The body's damage
                // stat and DamagePercent play no part here.
                fireProjectileInfo.damage = hp * percent;
                if (!_healthDamageLogged)
                {
                    _healthDamageLogged = true;
                    Log(LogLevel.Info, "种子大炮已按当前生命值结算：" + original.ToString("0.##") + " → " + fireProjectileInfo.damage.ToString("0.##")
                        + "（生命值 " + hp.ToString("0.##") + " × " + (percent * 100f).ToString("0") + "%）");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "种子大炮 生命值伤害改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Runs before every AimMortar2.OnEnter and writes the per-instance fields on that fresh
        /// state object before the original OnEnter body runs.
        /// </summary>
        public static void AimOnEnterPrefix(object __instance)
        {
            if (!IsEnabled || null == __instance || null == _aimType)
            {
                return;
            }

            // 只改雷克斯的 AimMortar2，不碰继承出去的别的状态
            if (__instance.GetType() != _aimType)
            {
                return;
            }

            // Damage and health cost are rewritten in separate try blocks, so an exception in one
            // still lets the other apply.
            try
            {
                ApplyDamage(__instance);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "种子大炮 伤害倍率改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            try
            {
                ApplyHealthCost(__instance);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "种子大炮 自伤改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            // Called even when both rewrites were skipped or failed; the flag inside limits it to
            // a single log line.
            LogAimApplied();
        }

        private static void ApplyDamage(object state)
        {
            float target = TargetDamage();
            // Zero or a negative setting, or a missing field, leaves the instance's value
            // untouched.
            if ((target <= 0f) || null == _aimDamageField)
            {
                return;
            }

            // Convert.ToSingle accepts whatever numeric type the field holds. Because of the NaN
            // check, only the very first reading is kept as the original.
            float current = Convert.ToSingle(_aimDamageField.GetValue(state));
            if (float.IsNaN(_originalDamageCoefficient))
            {
                _originalDamageCoefficient = current;
            }
            // Writes the absolute coefficient (9.0 for DamagePercent 900) instead of scaling the
            // current value.
            _aimDamageField.SetValue(state, target);
        }

        private static void ApplyHealthCost(object state)
        {
            float target = TargetHealthCost();
            if ((target <= 0f) || null == _aimHealthCostField)
            {
                return;
            }

            float current = Convert.ToSingle(_aimHealthCostField.GetValue(state));
            if (float.IsNaN(_originalHealthCost))
            {
                _originalHealthCost = current;
            }
            // Writes the absolute fraction, e.g. 0.25 of maximum health for SelfDamagePercent 25.
            _aimHealthCostField.SetValue(state, target);
        }

        private static void LogAimApplied()
        {
            if (_aimApplyLogged)
            {
                return;
            }
            _aimApplyLogged = true;

            // With a captured original of 4.5 and DamagePercent 900 this gives "450% → 900%". With
            // nothing captured, only the configured value appears.
            string damage = (0f < _originalDamageCoefficient)
                ? (_originalDamageCoefficient * 100f).ToString("0") + "% → " + ((null == _damagePercent) ? 900f : _damagePercent.Value).ToString("0") + "%"
                : ((null == _damagePercent) ? 900f : _damagePercent.Value).ToString("0") + "%";

            string self = (0f < _originalHealthCost)
                ? (_originalHealthCost * 100f).ToString("0") + "% → " + ((null == _selfDamagePercent) ? 25f : _selfDamagePercent.Value).ToString("0") + "%"
                : ((null == _selfDamagePercent) ? 25f : _selfDamagePercent.Value).ToString("0") + "%";

            Log(LogLevel.Info, "种子大炮已生效：伤害 " + damage + "，自伤 " + self);
        }

        /// <summary>兜底补丁：改 FireMortar2 的静态字段</summary>
        public static void FireOnEnterPrefix()
        {
            // The static fields are shared by every FireMortar2 instance. This rewrite repeats on
            // each entry, each time using the current config values.
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                float target = TargetDamage();
                float targetCost = TargetHealthCost();
                if (null == _fireDamageField)
                {
                    return;
                }

                // Passing null to GetValue and SetValue addresses the static fields. The values
                // are read before writing so the one-time log can show them.
                float original = Convert.ToSingle(_fireDamageField.GetValue(null));
                // NaN when the health-cost field is missing; it formats as NaN in the log line.
                float originalCost = (null != _fireHealthCostField)
                    ? Convert.ToSingle(_fireHealthCostField.GetValue(null))
                    : float.NaN;

                // Each field is written only for a positive target, the same rule ApplyDamage and
                // ApplyHealthCost follow.
                if (0f < target)
                {
                    _fireDamageField.SetValue(null, target);
                }

                if ((0f < targetCost) && (null != _fireHealthCostField))
                {
                    _fireHealthCostField.SetValue(null, targetCost);
                }

                if (!_fireApplyLogged)
                {
                    _fireApplyLogged = true;
                    Log(LogLevel.Info, "种子大炮（FireMortar2 兜底）已生效：伤害 " + (original * 100f).ToString("0") + "% → "
                        + _damagePercent.Value.ToString("0") + "%，自伤 " + (originalCost * 100f).ToString("0") + "% → "
                        + _selfDamagePercent.Value.ToString("0") + "%");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "种子大炮（兜底）改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Drops messages quietly when Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (null != _log)
            {
                _log.Log(level, message);
            }
        }
    }
}
