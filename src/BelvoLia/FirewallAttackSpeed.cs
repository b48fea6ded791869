/*
 * Adds a configurable amount to a body's attack speed while it holds the ShieldFormation state.
 * The OnEnter postfix puts the body into a shared set and forces a stat recalculation. The
 * RecalculateStats postfix adds the bonus after every recalculation for bodies in that set. The
 * OnExit prefix takes the body out and recalculates once more so the value drops back. Init should
 * run before Patch so the config entries exist; without it the feature counts as enabled with a
 * bonus of 0.5.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace BelvoLia
{
    public static class FirewallAttackSpeed
    {
        private const string Section = "Operator";
        /// <summary>
        /// The bonus is added straight onto the attackSpeed value rather than multiplied: with a
        /// bonus of 0.5, a body at 1.2 ends at 1.7.
        /// </summary>
        private const float DefaultBonus = 0.5f;
        /// <summary>
        /// Caps the diagnostic lines. The single counter in _diagCount is shared by enter and exit,
        /// so six lines are written in total across both.
        /// </summary>
        private const int DiagnosticCount = 6;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _bonus;
        private static ManualLogSource _log;
        private static int _diagCount;

        /// <summary>
        /// Resolved by name and read through reflection. It is null when the type cannot be found,
        /// which makes Patch stop before hooking anything.
        /// </summary>
        private static readonly Type ShieldFormationType = AccessTools.TypeByName("EntityStates.DroneTech.Weapon.ShieldFormation");
        private static readonly MethodInfo CharacterBodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        /// <summary>
        /// AddAttackSpeed writes through this setter when it exists and falls back to the field
        /// below; if both are null, the bonus is silently skipped.
        /// </summary>
        private static readonly MethodInfo AttackSpeedSetter = AccessTools.PropertySetter(typeof(CharacterBody), "attackSpeed");
        private static readonly FieldInfo AttackSpeedField = AccessTools.Field(typeof(CharacterBody), "<attackSpeed>k__BackingField");
        /// <summary>
        /// Bodies currently shielding. Membership alone decides whether RecalculateStatsPostfix
        /// adds the bonus, so a body must be added before its recalculation and removed before the
        /// one that clears it.
        /// </summary>
        private static readonly HashSet<CharacterBody> _shielding = new HashSet<CharacterBody>();

        /// <summary>
        /// Binds the two config entries and keeps the logger; Patch, Summary and the hooks read
        /// them afterwards.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "FirewallAttackSpeedEnabled", true,
                "ALT-SHIFT「FIREWALL」举盾期间是否获得额外攻击速度。");
            _bonus = cfg.Bind(Section, "FirewallAttackSpeedBonus", DefaultBonus,
                "举盾期间加多少攻击速度。0.5 = +50%（攻击速度 1.0 变成 1.5）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
                return " [防火墙:举盾不加攻速]";
            // The bonus is shown as a whole percent, so 0.5 becomes "+50%" and 0.25 becomes
            // "+25%".
            return " [防火墙:举盾 +" + (Bonus() * 100f).ToString("0") + "% 攻速]";
        }

        private static bool IsEnabled
        {
            // A missing entry, as before Init runs, counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Bonus()
        {
            if (_bonus == null)
                return DefaultBonus;
            return _bonus.Value;
        }

        /// <summary>
        /// All three targets are looked up before any patch is applied. The enabled check decides
        /// hooking only here: if it is off now, no hooks exist, and turning it on later in the
        /// session does nothing.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "防火墙：按配置保持原版，举盾不加攻速。");
                return;
            }

            if (ShieldFormationType == null)
            {
                Log(LogLevel.Error, "防火墙补丁失败：取不到 EntityStates.DroneTech.Weapon.ShieldFormation。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(ShieldFormationType, "OnEnter");
            MethodInfo onExit = AccessTools.Method(ShieldFormationType, "OnExit");
            MethodInfo recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (onEnter == null || onExit == null || recalc == null)
            {
                Log(LogLevel.Error, "防火墙补丁失败：取不到 ShieldFormation.OnEnter / OnExit 或 CharacterBody.RecalculateStats。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallAttackSpeed), nameof(OnEnterPostfix))));
            // 收盾时撤加成要自己补一次重算。
            harmony.Patch(onExit,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallAttackSpeed), nameof(OnExitPrefix))));
            // 加成挂在每次重算之后，否则下一次 RecalculateStats 会把它冲掉。
            harmony.Patch(recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallAttackSpeed), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Info, "补丁已挂载：DroneTech.Weapon.ShieldFormation.OnEnter <- OnEnterPostfix；"
                + "ShieldFormation.OnExit <- OnExitPrefix；CharacterBody.RecalculateStats <- RecalculateStatsPostfix"
                + "（举盾 +" + (Bonus() * 100f).ToString("0") + "% 攻速）");
        }

        /// <summary>ALT-SHIFT 举盾，OnEnter 之后再执行。
        /// 这里记下来 + 再算一次，这一次重算会走到 RecalculateStatsPostfix 加上加成。</summary>
        private static void OnEnterPostfix(object __instance)
        {
            // __instance is typed object because ShieldFormation is only reached through
            // reflection. Exceptions are logged and swallowed so a failure here does not break
            // entering the state.
            try
            {
                if (!IsEnabled)
                    return;

                CharacterBody body = GetBody(__instance);
                if (body == null)
                    return;

                // Drops destroyed bodies before adding, so the set does not keep growing with
                // stale entries.
                Prune();
                _shielding.Add(body);
                float before = body.attackSpeed;
                // The body is already in the set, so this recalculation passes through
                // RecalculateStatsPostfix. For example, attack speed 1.0 with a bonus of 0.5 reads
                // 1.5 right after.
                body.RecalculateStats();
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "防火墙举盾 #" + _diagCount + "：攻速 " + before.ToString("0.###")
                        + " -> " + body.attackSpeed.ToString("0.###") + "（+" + (Bonus() * 100f).ToString("0") + "%），body=" + body.name + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "防火墙 OnEnter 后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>收盾时执行。只撤掉本模块自己加的量。</summary>
        private static void OnExitPrefix(object __instance)
        {
            try
            {
                CharacterBody body = GetBody(__instance);
                if (body == null)
                    return;

                // 没加过就不去重算。
                if (!_shielding.Remove(body))
                    return;

                // The body has just been removed from the set, so the recalculation below runs
                // without the postfix bonus, taking 1.5 back to 1.0. There is no IsEnabled check
                // here, so a bonus granted before the setting was turned off is still taken away.
                float before = body.attackSpeed;
                // 重算一次，否则加成会一直留着。
                body.RecalculateStats();
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "防火墙收盾：攻速 " + before.ToString("0.###") + " -> " + body.attackSpeed.ToString("0.###")
                        + "（已撤掉加成），body=" + body.name + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "防火墙 OnExit 前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>每次重算属性之后，举盾状态下重新补一次 +bonus。</summary>
        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                // This runs after every RecalculateStats of every body; for bodies that are not
                // shielding, the set lookup is the only cost.
                if (!IsEnabled || __instance == null)
                    return;
                if (!_shielding.Contains(__instance))
                    return;

                // Bonus is read fresh each time, so a changed config value applies at the next
                // recalculation.
                AddAttackSpeed(__instance, Bonus());
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "防火墙 RecalculateStats 后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void AddAttackSpeed(CharacterBody body, float bonus)
        {
            // 优先走属性 setter，取不到再直接写字段。
            float value = body.attackSpeed + bonus;
            // Reads the just-recalculated value and adds to it once. The result goes through the
            // setter if one was found, else into the field.
            if (AttackSpeedSetter != null)
                AttackSpeedSetter.Invoke(body, new object[] { value });
            else if (AttackSpeedField != null)
                AttackSpeedField.SetValue(body, value);
        }

        /// <summary>
        /// Reads EntityState.characterBody by reflection. It returns null when the state or getter
        /// is missing or the result is not a CharacterBody, and callers then do nothing.
        /// </summary>
        private static CharacterBody GetBody(object state)
        {
            if (state == null || CharacterBodyGetter == null)
                return null;
            return CharacterBodyGetter.Invoke(state, null) as CharacterBody;
        }

        private static void Prune()
        {
            if (_shielding.Count == 0)
                return;
            // The == null test drops entries whose body now reads as null, such as destroyed Unity
            // objects.
            _shielding.RemoveWhere(delegate (CharacterBody body) { return body == null; });
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
