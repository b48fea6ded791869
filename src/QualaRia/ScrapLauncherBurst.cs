/*
 * Adjusts the Scrap Launcher in two places. A postfix on SkillCatalog.Init rewrites the matching
 * SkillDefs' stock cap and recharge interval, and a postfix on FireProjectile turns one shot into
 * a volley. Init binds the config and must run before Patch, because Patch reads IsEnabled once
 * and installs nothing when it is off. For a volley, the postfix reads the shot's aim ray and
 * overwrites aimRayInfoOverride with a tilted ray for each extra rocket. It re-invokes
 * FireProjectile under the shared _bursting flag, then puts the original override back.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.Skills;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// MUL-T 主技能「碎片发射器」的发射规则调整：
    ///   1. 弹药上限：原版 baseMaxStock = 4 → 1；
    ///   2. 冷却时间：原版 baseRechargeInterval = 2.5 秒 → 0（也可改小），
    ///      攒一发打光之后不必再每 2.5 秒凭空回一发，节奏只由出手动作决定；
    ///   3. 多枚齐射：EntityStates.Toolbot.FireGrenadeLauncher
    ///      每次开火只走一次 FireProjectile() 发射 1 枚火箭弹，这里把它做成「一次发射 N 枚」，
    ///      默认 1 枚，多枚时互相有一点散布角，沿用本次出手方向的瞄准射线。
    ///
    /// 冷却时间和开火动画互不干涉（动画只看自己的 duration / delayBeforeFiringProjectile），见 ScrapLauncherFireRate。
    /// 「火箭弹怎么追」交给 ScrapLauncherHoming（prefab 级补丁：ProjectileTargetComponent + DirectionalTargetFinder + SteerTowardTarget）。
    /// </summary>
    public static class ScrapLauncherBurst
    {
        private const string Section = "Toolbot";

        /// <summary>碎片发射器的原版弹药上限与原版冷却时间，写在日志里做对照用。</summary>
        private const int VanillaMaxStock = 4;
        private const float VanillaRechargeInterval = 2.5f;

        /// <summary>这几条诊断日志只打到第 3 次开火为止。</summary>
        private const int DiagnosticCount = 3;

        // 碎片发射器的发射方法是 GenericProjectileBaseState.FireProjectile()。
        private static readonly MethodInfo FireProjectileMethod =
            AccessTools.Method(typeof(EntityStates.GenericProjectileBaseState), "FireProjectile");

        /// <summary>
        /// Used when the override field holds null, so the state's own aim ray is used instead.
        /// </summary>
        private static readonly MethodInfo GetAimRayMethod =
            AccessTools.Method(typeof(EntityStates.BaseState), "GetAimRay");

        // 发射方向覆盖：EntityStates.GenericProjectileBaseState.aimRayInfoOverride，类型是 AimRayInfo。
        private static readonly FieldInfo AimRayOverrideField =
            AccessTools.Field(typeof(EntityStates.GenericProjectileBaseState), "aimRayInfoOverride");

        /// <summary>
        /// Looked up by bare type name; if this resolves to null, the two members below are null
        /// too and Patch refuses to install.
        /// </summary>
        private static readonly Type AimRayInfoType = AccessTools.TypeByName("AimRayInfo");

        private static readonly FieldInfo AimRayInfoRayField =
            AimRayInfoType != null ? AccessTools.Field(AimRayInfoType, "ray") : null;

        /// <summary>
        /// May be null without stopping Patch, since MakeAimRayInfo can build the value through the
        /// parameterless path.
        /// </summary>
        private static readonly ConstructorInfo AimRayInfoCtor =
            AimRayInfoType != null ? AccessTools.Constructor(AimRayInfoType, new[] { typeof(Ray) }) : null;

        /// <summary>
        /// Bound in Init; until then each is null and the clamping getters at the bottom return
        /// their built-in defaults.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<float> _rechargeInterval;
        private static ConfigEntry<int> _projectileCount;
        private static ConfigEntry<float> _spread;

        private static ManualLogSource _log;

        /// <summary>
        /// Shared by every firing state, so only the first DiagnosticCount volleys since load are
        /// logged.
        /// </summary>
        private static int _diagCount;

        // 多枚齐射里正在补发的那几枚不能再触发一次齐射（否则指数膨胀）
        private static bool _bursting;

        /// <summary>
        /// False until Init has bound the entry, so calling Patch before Init installs nothing.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Only binds entries; the postfixes reread these values on every call, so edits after this
        /// point still take effect once hooked.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "ScrapLauncherBurstEnabled", true,
                "碎片发射器是否改成「最多 1 发弹仓 + 一次打出多枚火箭」。" +
                "false = 原版 " + VanillaMaxStock + " 发弹仓、每次 1 枚。");
            _maxStock = cfg.Bind(Section, "ScrapLauncherMaxStock", 1,
                "碎片发射器的弹药上限。1 = 最多攒 1 发（原版 4）。");
            _rechargeInterval = cfg.Bind(Section, "ScrapLauncherRechargeInterval", 0f,
                "碎片发射器的冷却时间（秒）。0 = 无冷却，和另外三个主技能一样，节奏只由出手动作决定（原版 2.5）。");
            _projectileCount = cfg.Bind(Section, "ScrapLauncherProjectileCount", 1,
                "碎片发射器每次开火发射几枚火箭。");
            _spread = cfg.Bind(Section, "ScrapLauncherProjectileSpread", 4f,
                "多枚火箭之间的散布角（度）。0 = 完全重合，容易挤在一起。");
        }

        public static void Patch(Harmony harmony)
        {
            // Checked only at patch time: if the feature is off now, enabling it later has no
            // effect until Patch runs again.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "碎片发射器连发：按配置保持原版（" + VanillaMaxStock + " 发弹仓、每次 1 枚）。");
                return;
            }

            // AimRayInfoCtor is not required here because MakeAimRayInfo can build the value
            // without it.
            if (FireProjectileMethod == null || GetAimRayMethod == null ||
                AimRayOverrideField == null || AimRayInfoType == null || AimRayInfoRayField == null)
            {
                Log(LogLevel.Error,
                    "碎片发射器连发补丁失败：取不到 FireProjectile / GetAimRay / aimRayInfoOverride / AimRayInfo.ray。");
                return;
            }

            // 弹药上限：挂技能目录 Init 的后置钩子改 SkillDef
            MethodInfo skillCatalogInit = AccessTools.Method(typeof(RoR2.Skills.SkillCatalog), "Init");
            // A missing Init only skips the stock and recharge change; the volley hook below is
            // still installed.
            if (skillCatalogInit != null)
            {
                harmony.Patch(skillCatalogInit, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(ScrapLauncherBurst), "SkillCatalogInitPostfix")));
            }
            else
            {
                Log(LogLevel.Error, "碎片发射器弹药补丁失败：取不到 SkillCatalog.Init。");
            }

            // 连发：挂发射方法的后置钩子
            harmony.Patch(FireProjectileMethod, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(ScrapLauncherBurst), "FireProjectilePostfix")));

            // The helpers return clamped values, so the log shows what is actually applied, e.g. a
            // config of -2 projectiles prints 1.
            Log(LogLevel.Info, "碎片发射器连发补丁已挂载：弹药上限 " + VanillaMaxStock + " → " + MaxStock() +
                "，冷却 " + VanillaRechargeInterval.ToString("0.###") + " → " + RechargeInterval().ToString("0.###") + " 秒" +
                "，每次发射 " + Count() + " 枚，散布 " + Spread().ToString("0.#") + " 度。");
        }

        /// <summary>写进配置总览的一行说明。</summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "碎片发射器连发：按配置保持原版。";
            }
            // Zero, including a negative value clamped to zero, is reported as no cooldown.
            string recharge = RechargeInterval() <= 0f
                ? "无冷却"
                : RechargeInterval().ToString("0.###") + " 秒";
            return "碎片发射器：弹药上限 " + MaxStock() + "（原版 " + VanillaMaxStock +
                "），冷却 " + recharge + "（原版 " + VanillaRechargeInterval.ToString("0.###") + " 秒）" +
                "，每次发射 " + Count() + " 枚火箭（散布 " + Spread().ToString("0.#") + " 度）。";
        }

        // ------------------------------------------------------------------
        // 弹药上限
        // ------------------------------------------------------------------

        private static void SkillCatalogInitPostfix()
        {
            if (!IsEnabled)
            {
                return;
            }
            try
            {
                // The target is clamped to at least 1; a config of 0 still gives 1.
                int target = MaxStock();
                int touched = 0;

                foreach (SkillDef def in RoR2.Skills.SkillCatalog.allSkillDefs)
                {
                    // Null entries are skipped before IsScrapLauncher dereferences
                    // activationState.
                    if (def == null || !IsScrapLauncher(def))
                    {
                        continue;
                    }
                    // Only differing values are written and logged, so running the postfix again
                    // produces no repeat log lines.
                    if (def.baseMaxStock != target)
                    {
                        Log(LogLevel.Info, "碎片发射器弹药：SkillDef「" + def.skillName + "」baseMaxStock " +
                            def.baseMaxStock + " → " + target + "。");
                        def.baseMaxStock = target;
                    }

                    // 冷却时间：同一个 SkillDef 的 baseRechargeInterval 一起改。
                    float reload = RechargeInterval();
                    // Compared with a small tolerance, so e.g. 2.5 against 2.50001 is treated as
                    // equal and left alone.
                    if (Math.Abs(def.baseRechargeInterval - reload) > 0.0001f)
                    {
                        Log(LogLevel.Info, "碎片发射器冷却：SkillDef「" + def.skillName + "」baseRechargeInterval " +
                            def.baseRechargeInterval.ToString("0.###") + " → " + reload.ToString("0.###") +
                            (reload <= 0f ? "（无冷却）" : "") + "。");
                        def.baseRechargeInterval = reload;
                    }

                    // touched counts every matched def whether or not anything changed, so the
                    // loop stops at the second match even if both were already correct.
                    touched++;
                    // 基础技能 + Alt 两条就够了，不必把整个目录扫完
                    if (touched >= 2)
                    {
                        break;
                    }
                }

                if (touched == 0)
                {
                    Log(LogLevel.Warning, "碎片发射器弹药：技能目录里没找到碎片发射器的 SkillDef，弹药上限没改。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "碎片发射器弹药补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // 多枚齐射
        // ------------------------------------------------------------------

        private static void FireProjectilePostfix(object __instance)
        {
            // Each Invoke below goes through the patched FireProjectile and lands here again;
            // _bursting makes those calls return at once, so an extra rocket never spawns its own
            // volley.
            if (__instance == null || !IsEnabled || _bursting)
            {
                return;
            }

            // 只动碎片发射器；同一个基类派生出来的别的开火状态都自带自己的发射节奏。
            if (!(__instance is EntityStates.Toolbot.FireGrenadeLauncher))
            {
                return;
            }

            // With the default count of 1 the vanilla single shot is left alone and nothing below
            // runs.
            int count = Count();
            if (count <= 1)
            {
                return;
            }

            // 取这次开火的瞄准射线：优先读 aimRayInfoOverride，没有再退回 GetAimRay()。
            object overrideValue = AimRayOverrideField.GetValue(__instance);

            // Set before the try so the finally always clears it, even when a re-invoke throws.
            _bursting = true;
            try
            {
                // The ray the vanilla shot just used: the override's ray if one is set, otherwise
                // GetAimRay().
                Ray aim = ReadRay(overrideValue, __instance);
                Vector3 origin = aim.origin;
                Vector3 forward = aim.direction;
                // A zero-length direction cannot be normalized, so world forward is used instead.
                if (forward.sqrMagnitude > 0f)
                {
                    forward.Normalize();
                }
                else
                {
                    forward = Vector3.forward;
                }

                // 散布：绕侧向轴偏 spread 度，再绕射线本身转一周拿到各枚火箭的方向。
                Vector3 side = Vector3.Cross(forward, Vector3.up);
                // When forward is nearly vertical its cross product with up is close to zero, so
                // world right is used as the tilt axis.
                if (side.sqrMagnitude < 0.0001f)
                {
                    side = Vector3.right;
                }
                side.Normalize();

                float spread = Spread();
                // Starts at 1 because the postfix runs after vanilla has already fired one rocket
                // along the unmodified aim.
                int fired = 1; // 正在发射的这一枚已经被原版发出去了

                // Slot 0 belongs to the vanilla rocket, which stays on the centre line rather than
                // on the cone.
                for (int i = 1; i < count; i++)
                {
                    // Each direction is forward tilted by spread degrees about side, then spun
                    // about forward by 360/count*i. With count 3 and spread 4, two rockets sit 4°
                    // off centre at 120° and 240° around the aim, beside the centred vanilla one.
                    Vector3 offset = Quaternion.AngleAxis(360f / count * i, forward) *
                                     (Quaternion.AngleAxis(spread, side) * forward);

                    // The origin is shared, so every rocket leaves from the point the vanilla shot
                    // used.
                    AimRayOverrideField.SetValue(__instance, MakeAimRayInfo(new Ray(origin, offset)));
                    // This call re-enters the postfix, which returns immediately while _bursting
                    // is set.
                    FireProjectileMethod.Invoke(__instance, BaseStateArgs);
                    fired++;
                }

                // This line is reached only when every Invoke succeeded, so fired equals count
                // here.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "碎片发射器连发 #" + _diagCount + "：本次发射 " + fired +
                        " 枚（原版 1 枚），散布 " + spread.ToString("0.#") + " 度。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "碎片发射器连发补丁出错：" + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                // Cleared before the restore so a failure while restoring cannot block later
                // volleys.
                _bursting = false;

                try
                {
                    // Restores the value captured before the loop, so the state no longer holds
                    // the last tilted ray.
                    AimRayOverrideField.SetValue(__instance, overrideValue);
                }
                catch (Exception e)
                {
                    Log(LogLevel.Error, "碎片发射器连发：还原 aimRayInfoOverride 失败 —— " +
                        e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static Ray ReadRay(object overrideValue, object state)
        {
            // A non-null override wins, and its ray field is unboxed to Ray.
            if (overrideValue != null && AimRayInfoRayField != null)
            {
                return (Ray)AimRayInfoRayField.GetValue(overrideValue);
            }
            return (Ray)GetAimRayMethod.Invoke(state, BaseStateArgs);
        }

        /// <summary>构造 aimRayInfoOverride：优先用一参构造器 new AimRayInfo(ray)，
        /// 失败则 new AimRayInfo() 后把 ray 字段填进去。</summary>
        private static object MakeAimRayInfo(Ray ray)
        {
            // Any exception from the one-argument constructor falls through to the field-setting
            // path below.
            if (AimRayInfoCtor != null)
            {
                try
                {
                    return AimRayInfoCtor.Invoke(new object[] { ray });
                }
                catch (Exception)
                {
                    // 下面走回退
                }
            }

            // This path relies on AimRayInfoRayField, which Patch has already verified is
            // non-null.
            object info = Activator.CreateInstance(AimRayInfoType);
            AimRayInfoRayField.SetValue(info, ray);
            return info;
        }

        // ------------------------------------------------------------------
        // 工具
        // ------------------------------------------------------------------

        private static bool IsScrapLauncher(SkillDef def)
        {
            // 最可靠的认法：技能状态就是 EntityStates.Toolbot.FireGrenadeLauncher …
            if (def.activationState.stateType == typeof(EntityStates.Toolbot.FireGrenadeLauncher))
            {
                return true;
            }
            // …退一步按技能名 token 认，防止其它模组给它套了别的状态类型之后认不出来。
            return !string.IsNullOrEmpty(def.skillNameToken) &&
                   def.skillNameToken.IndexOf("TOOLBOT_PRIMARY_ALT2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Values below 1 and an unbound entry both give 1.
        /// </summary>
        private static int MaxStock()
        {
            int value = _maxStock != null ? _maxStock.Value : 1;
            return value < 1 ? 1 : value;
        }

        /// <summary>
        /// Negative values become 0, meaning no cooldown; an unbound entry also gives 0.
        /// </summary>
        private static float RechargeInterval()
        {
            float value = _rechargeInterval != null ? _rechargeInterval.Value : 0f;
            return value >= 0f ? value : 0f;
        }

        /// <summary>
        /// Values below 1 become 1, so the vanilla rocket alone is fired.
        /// </summary>
        private static int Count()
        {
            int value = _projectileCount != null ? _projectileCount.Value : 1;
            return value < 1 ? 1 : value;
        }

        /// <summary>
        /// Negative spread becomes 0; an unbound entry uses 4 degrees.
        /// </summary>
        private static float Spread()
        {
            float value = _spread != null ? _spread.Value : 4f;
            return value >= 0f ? value : 0f;
        }

        // 反射调用的方法都没有参数，这里共用一个空实参数组。
        private static readonly object[] BaseStateArgs = new object[0];

        /// <summary>
        /// Messages sent before Init supplies a logger are dropped.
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
