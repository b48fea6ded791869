/*
 * Changes the scrap launcher in two ways: its SkillDef stock and recharge are rewritten once the
 * skill catalog has loaded, and every shot is turned into a burst of several rockets. A postfix on
 * SkillCatalog.Init edits up to two matching SkillDefs. A postfix on the shared FireProjectile
 * keeps the original rocket on the aim ray. For each extra rocket it then points aimRayOverride
 * along a tilted direction and calls FireProjectile again. The _bursting flag stops these inner
 * calls from starting their own bursts, and the saved override is put back when the burst ends.
 */
namespace QualaRia;

using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;
using RoR2.Skills;
using UnityEngine;

// 碎片发射器（MUL-T 主技能 Alt2）连发。
// 原版 FireGrenadeLauncher：弹药上限 4、每次只出 1 枚火箭，冷却 2.5 秒。
//
// 改动：
//   1. 弹药上限默认降成 1，冷却默认 0。
//   2. 每次开火打出 N 枚火箭（默认 1），绕瞄准方向散成一圈。
//
// 实现要点：
//   - 弹药上限和冷却在 SkillCatalog.Init 之后直接改碎片发射器的 SkillDef。
//   - 散布走 GenericProjectileBaseState 的 aimRayOverride：每多一枚就改一次瞄准射线、再调一次
//     FireProjectile，最后把 aimRayOverride 还原。
public static class ScrapLauncherBurst
{
    private const string Section = "Toolbot";

    // 原版数值：弹药上限 4。
    private const int VanillaMaxStock = 4;
    // 原版冷却 2.5 秒。
    private const float VanillaRechargeInterval = 2.5f;
    // 诊断日志只打前几次，避免刷屏。
    private const int DiagnosticCount = 3;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _maxStock;
    private static ConfigEntry<float> _rechargeInterval;
    private static ConfigEntry<int> _projectileCount;
    private static ConfigEntry<float> _spread;
    private static ManualLogSource _log;
    private static int _diagCount;
    // 连发里再调 FireProjectile 时不再进补丁。
    private static bool _bursting;

    private static readonly MethodInfo FireProjectileMethod = AccessTools.Method(typeof(GenericProjectileBaseState), "FireProjectile");
    private static readonly MethodInfo GetAimRayMethod = AccessTools.Method(typeof(BaseState), "GetAimRay");
    /// <summary>
    /// All three members are required; if any lookup fails, Patch adds neither hook.
    /// </summary>
    private static readonly FieldInfo AimRayOverrideField = AccessTools.Field(typeof(GenericProjectileBaseState), "aimRayOverride");

    public static bool IsEnabled
    {
        get { return _enabled != null && _enabled.Value; }
    }

    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(Section, "ScrapLauncherBurstEnabled", true, "碎片发射器是否改成「最多 1 发弹仓 + 一次打出多枚火箭」。false = 原版 4 发弹仓、每次 1 枚。");
        _maxStock = cfg.Bind(Section, "ScrapLauncherMaxStock", 1, "碎片发射器的弹药上限。1 = 最多攒 1 发（原版 4）。");
        _rechargeInterval = cfg.Bind(Section, "ScrapLauncherRechargeInterval", 0f, "碎片发射器的冷却时间（秒）。0 = 无冷却，和另外三个主技能一样，节奏只由出手动作决定（原版 2.5）。");
        _projectileCount = cfg.Bind(Section, "ScrapLauncherProjectileCount", 1, "碎片发射器每次开火发射几枚火箭。");
        _spread = cfg.Bind(Section, "ScrapLauncherProjectileSpread", 4f, "多枚火箭之间的散布角（度）。0 = 完全重合，容易挤在一起。");
    }

    public static void Patch(Harmony harmony)
    {
        if (!IsEnabled)
        {
            Log(LogLevel.Info, "碎片发射器连发：按配置保持原版（4 发弹仓、每次 1 枚）。");
            return;
        }
        if (FireProjectileMethod == null || GetAimRayMethod == null || AimRayOverrideField == null)
        {
            Log(LogLevel.Error, "碎片发射器连发补丁失败：取不到 FireProjectile / GetAimRay / aimRayOverride。");
            return;
        }

        MethodInfo catalogInit = AccessTools.Method(typeof(SkillCatalog), "Init");
        if (catalogInit != null)
        {
            // A missing catalog hook only skips the stock and recharge edits; the burst hook below
            // is still added.
            harmony.Patch(catalogInit, postfix: new HarmonyMethod(AccessTools.Method(typeof(ScrapLauncherBurst), nameof(SkillCatalogInitPostfix))));
        }
        else
        {
            Log(LogLevel.Error, "碎片发射器弹药补丁失败：取不到 SkillCatalog.Init。");
        }

        harmony.Patch(FireProjectileMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(ScrapLauncherBurst), nameof(FireProjectilePostfix))));

        Log(LogLevel.Info, "碎片发射器连发补丁已挂载：弹药上限 " + VanillaMaxStock.ToString() + " → " + MaxStock().ToString()
            + "，冷却 " + VanillaRechargeInterval.ToString("0.###") + " → " + RechargeInterval().ToString("0.###")
            + " 秒，每次发射 " + Count().ToString() + " 枚，散布 " + Spread().ToString("0.#") + " 度。");
    }

    public static string Summary()
    {
        if (!IsEnabled)
        {
            return "碎片发射器连发：按配置保持原版。";
        }
        string cooldown = RechargeInterval() <= 0f ? "无冷却" : RechargeInterval().ToString("0.###") + " 秒";
        return "碎片发射器：弹药上限 " + MaxStock().ToString() + "（原版 " + VanillaMaxStock.ToString() + "），冷却 " + cooldown
            + "（原版 " + VanillaRechargeInterval.ToString("0.###") + " 秒），每次发射 " + Count().ToString()
            + " 枚火箭（散布 " + Spread().ToString("0.#") + " 度）。";
    }

    private static void SkillCatalogInitPostfix()
    {
        if (!IsEnabled)
        {
            return;
        }
        try
        {
            int maxStock = MaxStock();
            int found = 0;
            foreach (SkillDef def in SkillCatalog.allSkillDefs)
            {
                // Skips null entries as well as any def that fails both the state-type test and
                // the token test in IsScrapLauncher.
                if (def == null || !IsScrapLauncher(def))
                {
                    continue;
                }
                if (def.baseMaxStock != maxStock)
                {
                    Log(LogLevel.Info, "碎片发射器弹药：SkillDef「" + def.skillName + "」baseMaxStock " + def.baseMaxStock.ToString() + " → " + maxStock.ToString() + "。");
                    def.baseMaxStock = maxStock;
                }
                float interval = RechargeInterval();
                // Uses a small tolerance so that float rounding does not cause a rewrite or an
                // extra log line.
                if (Math.Abs(def.baseRechargeInterval - interval) > 0.0001f)
                {
                    Log(LogLevel.Info, "碎片发射器冷却：SkillDef「" + def.skillName + "」baseRechargeInterval " + def.baseRechargeInterval.ToString("0.###")
                        + " → " + interval.ToString("0.###") + (interval <= 0f ? "（无冷却）" : "") + "。");
                    def.baseRechargeInterval = interval;
                }
                found++;
                // Stops after the second matching def, so any further matches in the catalog keep
                // their vanilla values.
                if (found >= 2)
                {
                    break;
                }
            }
            if (found == 0)
            {
                Log(LogLevel.Warning, "碎片发射器弹药：技能目录里没找到碎片发射器的 SkillDef，弹药上限没改。");
            }
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "碎片发射器弹药补丁出错：" + e.GetType().Name + " " + e.Message);
        }
    }

    private static void FireProjectilePostfix(object __instance)
    {
        if (__instance == null || !IsEnabled || _bursting)
        {
            return;
        }
        // FireProjectile is declared on the shared base state, so the hook fires for other
        // projectile skills as well; only the scrap launcher state is handled.
        if (!(__instance is FireGrenadeLauncher))
        {
            return;
        }
        int count = Count();
        // A count of 1 means the original call has already fired the only rocket.
        if (count <= 1)
        {
            return;
        }

        // Saved before anything else so the finally block can restore exactly what the game had
        // set.
        object savedOverride = AimRayOverrideField.GetValue(__instance);
        // Set before the reflective calls because each Invoke re-enters this postfix; without the
        // flag, every extra rocket would start a burst of its own.
        _bursting = true;
        try
        {
            // An override that is already set is used as the base aim, so the extra rockets follow
            // the same ray as the original one.
            Ray aimRay = savedOverride != null ? (Ray)savedOverride : (Ray)GetAimRayMethod.Invoke(__instance, null);
            Vector3 origin = aimRay.origin;
            Vector3 direction = aimRay.direction;
            if (direction.sqrMagnitude > 0f)
            {
                direction.Normalize();
            }
            else
            {
                direction = Vector3.forward;
            }
            // Gives a tilt axis perpendicular to the aim; when aiming almost straight up or down
            // the cross product is near zero, so world right is used instead.
            Vector3 axis = Vector3.Cross(direction, Vector3.up);
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = Vector3.right;
            }
            axis.Normalize();

            float spread = Spread();
            int fired = 1;
            for (int index = 1; index < count; index++)
            {
                // Each extra rocket is tilted spread degrees off the aim and then turned around it
                // by 360/count × index. Example: count 3 and spread 4 put rockets at 120° and 240°
                // around the aim, each 4° out, while the original rocket goes straight.
                Vector3 rocketDirection = Quaternion.AngleAxis(360f / count * index, direction) * (Quaternion.AngleAxis(spread, axis) * direction);
                AimRayOverrideField.SetValue(__instance, new Ray(origin, rocketDirection));
                FireProjectileMethod.Invoke(__instance, null);
                fired++;
            }

            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "碎片发射器连发 #" + _diagCount.ToString() + "：本次发射 " + fired.ToString() + " 枚（原版 1 枚），散布 " + spread.ToString("0.#") + " 度。");
            }
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, "碎片发射器连发补丁出错：" + e.GetType().Name + " " + e.Message);
        }
        finally
        {
            _bursting = false;
            try
            {
                AimRayOverrideField.SetValue(__instance, savedOverride);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "碎片发射器连发：还原 aimRayOverride 失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    private static bool IsScrapLauncher(SkillDef def)
    {
        // Matches on the activation state type first and falls back to a case-insensitive token
        // match.
        if (def.activationState.stateType == typeof(FireGrenadeLauncher))
        {
            return true;
        }
        return !string.IsNullOrEmpty(def.skillNameToken)
            && def.skillNameToken.IndexOf("TOOLBOT_PRIMARY_ALT2", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static int MaxStock()
    {
        int value = _maxStock != null ? _maxStock.Value : 1;
        // Values below 1 are raised to 1, for both the stock here and the rocket count in Count.
        return value < 1 ? 1 : value;
    }

    private static float RechargeInterval()
    {
        float value = _rechargeInterval != null ? _rechargeInterval.Value : 0f;
        // Negative values are clamped to 0 for both the recharge time and the spread angle; 0
        // recharge means no cooldown.
        return value >= 0f ? value : 0f;
    }

    private static int Count()
    {
        int value = _projectileCount != null ? _projectileCount.Value : 1;
        return value < 1 ? 1 : value;
    }

    private static float Spread()
    {
        float value = _spread != null ? _spread.Value : 4f;
        return value >= 0f ? value : 0f;
    }

    private static void Log(LogLevel level, string message)
    {
        if (_log != null)
        {
            _log.Log(level, message);
        }
    }
}
