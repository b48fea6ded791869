/*
 * Lets the Engineer laser cutter's bullets pass through teammates while keeping the game's own hit
 * handling. A prefix and postfix on the laser state's FireLaser raise and lower a static _firing
 * flag. While that flag is set, a prefix on the parameterless BulletAttack.Fire swaps the attack's
 * hitCallback for OnHit. OnHit runs the game's defaultHitCallback, which is read once by
 * reflection. It then returns true for a hurt box on the shooter's own non-neutral team, and the
 * default result otherwise. The flag is shared, so any BulletAttack fired during FireLaser gets
 * the swapped callback.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace ObraRen;

/// <summary>
/// 让工程师 M1「激光切割机」的攻击能穿过友方单位（原版会被队友挡住、后面的敌人打不到）。
/// 怎么改的：FireLaser 前缀为本次开火打标记、后缀清除；标记期间 BulletAttack.Fire 前缀把
/// bulletAttack.hitCallback 换成自定义回调——命中时先调原版 defaultHitCallback 结算，
/// 再用 BulletAttack.owner 的队伍判定是否友方：友方则返回 true 让子弹穿过去，否则把原版返回值原样交回。
/// 非激光开火没有标记，不受影响。
/// </summary>
internal static class EngiLaserCutterPierce
{
    private const string Section = "主要技能.激光切割机";
    private const string StateTypeName = "EntityStates.Engi.EngiWeapon.EngiLaserCutter";

    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _log;

    /// <summary>
    /// Cached, so every swap reuses one delegate instance instead of creating a new one for each
    /// shot.
    /// </summary>
    private static BulletAttack.HitCallback _ourCallback;   // 我们替换的回调
    private static BulletAttack.HitCallback _defaultCallback; // 原版默认回调（静态字段反射读）
    /// <summary>
    /// Set before the lookup is tried, so a failed or null lookup is never retried and the callback
    /// stays null from then on.
    /// </summary>
    private static bool _defaultResolved;
    private static bool _firing;
    private static bool _logged;
    private static bool _healLogged;
    private static bool _otherLogged;
    /// <summary>
    /// Shared by every LogOnce call, so only the first warning of any kind is logged.
    /// </summary>
    private static bool _errorLogged;

    internal static void Init(ConfigFile cfg, ManualLogSource logger)
    {
        _log = logger;
        _enabled = cfg.Bind(
            Section, "PierceAllies", true,
            "工程师 M1「激光切割机」：攻击可以穿过友方单位（原版会被友方挡住，后面的敌人就打不到了）。\n穿透时原版效果全部保留：友方不受伤、该有的治疗（机械体）照常给；\n敌人仍按原版被挡下，不会被穿透。");
    }

    internal static string Summary()
    {
        return Enabled ? " [激光切割机:穿透友方]" : " [激光切割机:不穿透友方]";
    }

    /// <summary>
    /// A null entry, before Init has run, counts as enabled.
    /// </summary>
    private static bool Enabled => _enabled == null || _enabled.Value;

    internal static void Patch(Harmony harmony)
    {
        if (!Enabled)
        {
            Log(LogLevel.Info, "激光穿透友方：按配置保持原版，不挂补丁。");
            return;
        }
        Type stateType = AccessTools.TypeByName(StateTypeName);
        if (stateType == null)
        {
            Log(LogLevel.Error, $"激光穿透友方补丁失败：找不到 {StateTypeName}。");
            return;
        }
        MethodInfo fireLaser = AccessTools.Method(stateType, "FireLaser");
        if (fireLaser == null)
        {
            Log(LogLevel.Error, $"激光穿透友方补丁失败：取不到 {StateTypeName}.FireLaser。");
            return;
        }
        // Type.EmptyTypes selects the overload of Fire that takes no parameters.
        MethodInfo bulletFire = AccessTools.Method(typeof(BulletAttack), nameof(BulletAttack.Fire), Type.EmptyTypes);
        if (bulletFire == null)
        {
            Log(LogLevel.Error, "激光穿透友方补丁失败：取不到 BulletAttack.Fire()。");
            return;
        }
        harmony.Patch(
            fireLaser,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(FireLaserPrefix))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(FireLaserPostfix))));
        harmony.Patch(
            bulletFire,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(BulletFirePrefix))));
        Log(LogLevel.Info, $"补丁已挂载：{StateTypeName}.FireLaser <- EngiLaserCutterPierce（标记本次开火），BulletAttack.Fire <- EngiLaserCutterPierce.BulletFirePrefix（先跑原版结算再决定：友方 → 跳过这次命中穿过去，敌人 → 照原版挡下）");
    }

    /// <summary>FireLaser Prefix：标记「原版代码即将开火」。</summary>
    private static void FireLaserPrefix(EntityStates.EntityState __instance)
    {
        _firing = true;
    }

    /// <summary>FireLaser Postfix：清除标记，后续无关 BulletAttack.Fire 调用不受影响。</summary>
    private static void FireLaserPostfix()
    {
        _firing = false;
    }

    /// <summary>BulletAttack.Fire Prefix：仅在激光开火期间把命中回调替换成自定义回调。</summary>
    private static void BulletFirePrefix(BulletAttack __instance)
    {
        try
        {
            // Bullets fired outside FireLaser keep their own callback.
            if (!_firing || __instance == null)
            {
                return;
            }
            if (_ourCallback == null)
            {
                _ourCallback = OnHit;
            }
            // The attack's previous callback is discarded, and OnHit calls defaultHitCallback
            // rather than whatever was there before.
            __instance.hitCallback = _ourCallback;
            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, "激光切割机：已接管命中判定，打到友方时先结算原版效果再跳过去（友方不受伤、该治疗的照治疗，激光继续打后面的敌人；敌人仍会被挡下）。");
            }
        }
        catch (Exception e)
        {
            LogOnce(LogLevel.Warning, $"激光穿透友方异常（已忽略）：{e.GetType().Name} {e.Message}");
        }
    }

    /// <summary>自定义命中回调：先走原版 defaultHitCallback 结算效果，打到友方 → 跳过（穿透），其他按原版返回值处理。</summary>
    private static bool OnHit(BulletAttack attack, ref BulletAttack.BulletHit hitInfo)
    {
        try
        {
            // The team check happens before the default callback runs, so that callback cannot
            // change which branch is taken.
            bool ally = IsAlly(attack, hitInfo.hitHurtBox);
            BulletAttack.HitCallback defaultCb = DefaultCallback;
            // If no default callback was found, its effects do not run at all and originalResult
            // is false.
            bool originalResult = defaultCb != null && defaultCb(attack, ref hitInfo);
            if (!ally)
            {
                if (!_otherLogged)
                {
                    _otherLogged = true;
                    Log(LogLevel.Info, $"激光穿透友方：非友方命中按原版结果处理（原版回调返回 {originalResult}，false = 命中成立、子弹到此为止，不会被穿透）。");
                }
                return originalResult;
            }
            if (!_healLogged)
            {
                _healLogged = true;
                Log(LogLevel.Info, $"激光穿透友方：打到友方时先按原版结算（原版回调返回 {originalResult}），含对机械体的治疗，再跳过去继续打后面的敌人。");
            }
            // For allies, true is returned whatever the default callback returned.
            return true;
        }
        catch (Exception e)
        {
            LogOnce(LogLevel.Warning, $"激光穿透友方：判定命中时异常（已忽略）—— {e.GetType().Name} {e.Message}");
            // An exception also returns true, the same result as an ally hit.
            return true;
        }
    }

    /// <summary>判定被击中的 HurtBox 是否与射击者同队。射击方不存在或属中立队时不判定穿透。</summary>
    private static bool IsAlly(BulletAttack attack, HurtBox hurtBox)
    {
        if (attack == null || hurtBox == null)
        {
            return false;
        }
        // The shooter's team comes from a TeamComponent on the owner GameObject; with no owner or
        // no such component, nothing counts as an ally.
        TeamComponent shooter = attack.owner != null ? attack.owner.GetComponent<TeamComponent>() : null;
        if (shooter == null)
        {
            return false;
        }
        TeamIndex teamIndex = shooter.teamIndex;
        // A neutral shooter never counts its target as an ally, even another neutral hurt box.
        if (teamIndex == TeamIndex.Neutral)
        {
            return false;
        }
        return hurtBox.teamIndex == teamIndex;
    }

    /// <summary>原版默认命中回调 BulletAttack.defaultHitCallback（反射读静态字段，只取一次）。</summary>
    private static BulletAttack.HitCallback DefaultCallback
    {
        get
        {
            if (_defaultResolved)
            {
                return _defaultCallback;
            }
            _defaultResolved = true;
            try
            {
                // The field is static, so GetValue is called with a null instance.
                FieldInfo @field = AccessTools.Field(typeof(BulletAttack), "defaultHitCallback");
                if (@field != null)
                {
                    _defaultCallback = @field.GetValue(null) as BulletAttack.HitCallback;
                }
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, $"激光穿透友方：取默认命中回调失败（{e.Message}），命中会按原版处理但友方不再被穿透。");
            }
            return _defaultCallback;
        }
    }

    private static void LogOnce(LogLevel level, string message)
    {
        if (_errorLogged)
        {
            return;
        }
        _errorLogged = true;
        Log(level, message);
    }

    private static void Log(LogLevel level, string message)
    {
        _log?.Log(level, message);
    }
}
