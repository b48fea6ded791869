/*
 * Lengthens how long an ice pillar projectile and its visual ghost last, using Harmony postfixes
 * on the Awake methods of the impact-explosion and ghost-controller components. Init binds the
 * config and must run before Patch; otherwise the flag and multiplier fall back to on and 6. Each
 * postfix filters by object name. It then scales either the explosion lifetime field or long-lived
 * particle lifetimes by the multiplier read at that moment, and logs only the first success.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Mage;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CalveVel
{
    public static class ArtificerIcePillarLifetime
    {
        private const string Section = "Artificer";

        /// <summary>
        /// Both names are matched as case-insensitive substrings of the object name, so
        /// instantiated copies with a name suffix still match.
        /// </summary>
        private const string PillarName = "MageIcewallPillarProjectile";
        private const string GhostName = "MageIcePillarGhost";
        private const float DefaultMultiplier = 6f; // 8 秒 → 48 秒

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;

        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first logged change so later spawns stay quiet.
        /// </summary>
        private static bool _loggedLife;
        private static bool _loggedVisual;

        /// <summary>
        /// Resolved by name once, at class load. If the type is absent, both this and LifetimeField
        /// stay null and Patch skips the lifetime hook.
        /// </summary>
        private static readonly Type ImpactExplosionType =
            AccessTools.TypeByName("RoR2.Projectile.ProjectileImpactExplosion");

        private static readonly FieldInfo LifetimeField =
            ImpactExplosionType != null ? AccessTools.Field(ImpactExplosionType, "lifetime") : null;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "IcePillarLifetimeEnabled", true,
                "是否延长工匠「快速冻结」造出的冰柱的存在时间（伤害判定 + 可视模型）。");
            _multiplier = cfg.Bind(Section, "IcePillarLifetimeMultiplier", DefaultMultiplier,
                "冰柱持续时间变为原来的几倍。6 = 原版 8 秒变成 48 秒。运行期读取。");
        }

        /// <summary>
        /// An unbound entry counts as enabled, so calls made before Init act as if the feature were
        /// on.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        internal static float Multiplier()
        {
            float m = _multiplier != null ? _multiplier.Value : DefaultMultiplier;
            // Zero or negative settings fall back to the default, e.g. 0 or -2 both give 6, so a
            // lifetime is never zeroed or made negative.
            return m > 0f ? m : DefaultMultiplier;
        }

        /// <summary>
        /// Formats with at most one decimal, e.g. 6 gives "×6" and 2.5 gives "×2.5".
        /// </summary>
        public static string Summary()
            => IsEnabled ? " [快速冻结冰柱时长: ×" + Multiplier().ToString("0.#") + "]"
                         : " [快速冻结冰柱时长:原版]";

        public static void Patch(Harmony harmony)
        {
            // Checked once when patching. Turning the option on later needs a restart, while
            // turning it off later is still honoured by the postfixes.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "快速冻结冰柱时长：按配置保持原版，不挂补丁。");
                return;
            }

            if (ImpactExplosionType != null && LifetimeField != null)
            {
                MethodInfo awake = AccessTools.Method(ImpactExplosionType, "Awake");
                if (awake != null)
                    SafePatch(harmony, awake, nameof(AwakePostfix), "ProjectileImpactExplosion.Awake",
                        "冰柱伤害时长 ×" + Multiplier().ToString("0.#"));
                else
                    Log(LogLevel.Error, "快速冻结冰柱时长补丁失败：取不到 ProjectileImpactExplosion.Awake。");
            }
            else
            {
                Log(LogLevel.Error, "快速冻结冰柱时长补丁失败：取不到 ProjectileImpactExplosion.lifetime。");
            }

            MethodInfo ghostAwake = AccessTools.Method(
                typeof(RoR2.Projectile.ProjectileGhostController), "Awake");
            if (ghostAwake != null)
                SafePatch(harmony, ghostAwake, nameof(GhostAwakePostfix), "ProjectileGhostController.Awake",
                    "冰柱模型粒子寿命 ×" + Multiplier().ToString("0.#"));
            else
                Log(LogLevel.Error, "冰柱模型保活补丁失败：取不到 ProjectileGhostController.Awake。");
        }

        /// <summary>
        /// The postfix is looked up by name on this class, so patchName must match a public static
        /// method here. Harmony failures are logged and swallowed so one bad hook does not stop the
        /// other.
        /// </summary>
        private static void SafePatch(Harmony harmony, MethodInfo target, string patchName,
            string targetLabel, string description)
        {
            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(ArtificerIcePillarLifetime), patchName)));
                Log(LogLevel.Info, "补丁已挂载：" + targetLabel + " <- " + patchName + "（" + description + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, description + " 补丁失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Runs after every ProjectileImpactExplosion Awake, so it must ignore every object whose
        /// name lacks the pillar name.
        /// </summary>
        public static void AwakePostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || LifetimeField == null)
                    return;

                Component comp = __instance as Component;
                GameObject go = comp != null ? comp.gameObject : null;
                if (go == null || string.IsNullOrEmpty(go.name)
                    || go.name.IndexOf(PillarName, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                object cur = LifetimeField.GetValue(__instance);
                // A value that is not a float falls back to 8, giving 8 × 6 = 48 with the default
                // multiplier.
                float before = cur is float ? (float)cur : 8f;
                float after = before * Multiplier();
                // The multiplier is read per spawn, so a changed config value applies only to
                // pillars created afterwards.
                LifetimeField.SetValue(__instance, after);

                if (!_loggedLife)
                {
                    _loggedLife = true;
                    Log(LogLevel.Info, "快速冻结冰柱时长已生效：「" + go.name + "」的原 lifetime " +
                        before.ToString("0.###") + " → " + after.ToString("0.###") + " 秒（×" +
                        Multiplier().ToString("0.#") + "）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "快速冻结冰柱时长：改 lifetime 时异常（已忽略）—— " +
                    e.GetType().Name + " " + e.Message);
            }
        }

        public static void GhostAwakePostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                    return;

                Component comp = __instance as Component;
                GameObject go = comp != null ? comp.gameObject : null;

                if (go == null || string.IsNullOrEmpty(go.name)
                    || go.name.IndexOf(GhostName, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                // Passing true includes inactive children, so systems enabled later are also
                // extended.
                ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
                int changed = 0;
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem ps = systems[i];
                    if (ps == null) continue;

                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.MinMaxCurve lt = main.startLifetime;
                    // Only non-looping systems with a constant start lifetime of at least 5 are
                    // scaled. For example, a constant 10 becomes 60 with multiplier 6, while 3 or
                    // a curve-based lifetime is left alone.
                    if (main.loop || lt.mode != ParticleSystemCurveMode.Constant || lt.constant < 5f)
                        continue;

                    float extended = lt.constant * Multiplier();
                    // MainModule is a view onto the particle system, so assigning through this
                    // local copy still updates it.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(extended);
                    changed++;
                }

                // Set on the first matching ghost even if no system qualified, so the message can
                // report 0.
                if (!_loggedVisual)
                {
                    _loggedVisual = true;
                    Log(LogLevel.Info, "冰柱模型保活已生效：「" + go.name + "」的 " + changed +
                        " 个长寿命粒子 ×" + Multiplier().ToString("0.#") + "（8 秒 → " +
                        (8f * Multiplier()).ToString("0.#") + " 秒）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "冰柱模型保活：改粒子寿命时异常（已忽略）—— " +
                    e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Drops messages until Init supplies a logger.
        /// </summary>
        internal static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
