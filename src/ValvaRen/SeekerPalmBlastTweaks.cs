/*
 * Binds the Seeker palm blast config entries in Init, then in Patch installs Harmony patches on
 * game types resolved by name through reflection. A postfix on ApplyDamageToEnemy registers each
 * hit on a PalmBlastHitPullRunner attached to the projectile and grants one Tranquility per
 * controller. A prefix/postfix pair on IncreaseCharactersHit raises a flag, and while it is up,
 * IncrementChakraGateServer calls are blocked. Two RadialForce prefixes narrow the pull to
 * registered victims whenever a runner is present. Init must run before Patch, because Patch reads
 * _enabled and the hooks read _tranquilityOnAnyHit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ValvaRen
{
  /// <summary>
  /// 探行者「爆裂掌 / Palm Blast」的调整：
  ///   1. 相关数值的配置项；
  ///   2. 掌命中任意敌人即给一层宁静（每发掌最多一层），并屏蔽原版在 IncreaseCharactersHit 里的宁静发放；
  ///   3. 命中后把被命中的敌人持续拉向射弹，射弹消失即停止。
  /// </summary>
  public static class SeekerPalmBlastTweaks
  {
    private const string Section = "Seeker";

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<float> _damagePercent;
    private static ConfigEntry<bool> _eliteKillTranquility;
    private static ConfigEntry<bool> _healOnTrigger;
    private static ConfigEntry<bool> _damageOnlyScaling;
    private static ConfigEntry<float> _speedMultiplier;
    private static ConfigEntry<float> _sizePerStack;
    private static ConfigEntry<float> _chargedSizeMultiplier;
    private static ConfigEntry<float> _speedPerStack;
    private static ConfigEntry<float> _knockback;
    private static ConfigEntry<float> _knockbackPerStack;
    private static ConfigEntry<float> _damagePerStack;
    private static ConfigEntry<bool> _tranquilityOnAnyHit;

    /// <summary>
    /// Stays false until Init has bound the entry, so calling Patch first installs nothing.
    /// </summary>
    public static bool IsEnabled => _enabled != null && _enabled.Value;

    /// <summary>
    /// Resolved once by name during static initialisation. If it is null, Patch logs an error and
    /// installs no patches.
    /// </summary>
    private static readonly Type ControllerType = AccessTools.TypeByName("PalmBlastProjectileController");

    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
      _log = logger;
      _enabled = cfg.Bind(Section, "SeekerPalmBlastEnabled", true,
        "是否加强替换 R「爆裂掌」：每命中一个敌人就在其位置爆炸一次，并改宁静的获取途径。");
      _radius = cfg.Bind(Section, "SeekerPalmBlastExplosionRadius", 8f,
        "爆裂掌每次命中敌人时产生的爆炸半径（米）。默认 8 米。");
      _damagePercent = cfg.Bind(Section, "SeekerPalmBlastExplosionDamagePercent", 0.6f,
        "爆炸伤害占爆裂掌本体伤害的比例。0.6 = 60%。");
      _eliteKillTranquility = cfg.Bind(Section, "SeekerPalmBlastEliteKillTranquility", true,
        "击杀精英敌人是否给一层宁静（原版是「一枚掌击中三名敌人」或「命中 BOSS / 精英」）。");
      _healOnTrigger = cfg.Bind(Section, "SeekerPalmBlastHealOnEliteKillOrBoss", true,
        "是否把「治疗友方单位」也改成只在「击杀精英敌人或击中 BOSS 敌人」时才触发" +
        "（原版是射弹飞行途中按频率持续治疗）。");
      _damageOnlyScaling = cfg.Bind(Section, "SeekerPalmBlastDamageOnlyScaling", true,
        "是否让「宁静层数」和「蓄力与否」只影响爆裂掌的伤害倍率。\n" +
        "开启后：射弹体型、飞行速度、对友方的治疗量一律按未蓄力的基础值，\n" +
        "蓄力与宁静层数的收益全部集中到伤害上（原版还会变大 15%、变快、治疗变多）。");
      _speedMultiplier = cfg.Bind(Section, "SeekerPalmBlastSpeedMultiplier", 0.5f,
        "爆裂掌射弹飞行速度的倍率。0.5 = 原版速度的一半；1 = 原版速度。");
      _sizePerStack = cfg.Bind(Section, "SeekerPalmBlastSizePerTranquilityStack", 0.3f,
        "每层「宁静」让爆裂掌射弹的体型放大多少。0.3 = 每层 +30%。");
      _chargedSizeMultiplier = cfg.Bind(Section, "SeekerPalmBlastChargedSizeMultiplier", 1.5f,
        "完全蓄力的爆裂掌在前者基础上再乘多少倍体型。1.5 = 再 ×150%；1 = 蓄力不影响体型。");
      _speedPerStack = cfg.Bind(Section, "SeekerPalmBlastSpeedPerTranquilityStack", 0.3f,
        "每层「宁静」让爆裂掌射弹的飞行速度提升多少。0.3 = 每层 +30%。");
      _knockback = cfg.Bind(Section, "SeekerPalmBlastKnockbackForce", 3000f,
        "爆裂掌命中目标时给目标的击退力大小，方向与射弹前进方向相同。" +
        "默认 3000。0 = 不给击退。");
      _knockbackPerStack = cfg.Bind(Section, "SeekerPalmBlastKnockbackPerTranquilityStack", 1000f,
        "每层「宁静」额外增加多少击退力。1000 = 每层 +1000。");
      _damagePerStack = cfg.Bind(Section, "SeekerPalmBlastDamagePerTranquilityStack", 0.3f,
        "每层「宁静」让爆裂掌的伤害倍率增加「无宁静时的本体伤害（400%~700%）」的多少倍。\n" +
        "0.3 = 每层 +本体伤害 × 0.3，也就是未蓄力时每层 +120%、完全蓄力时每层 +210%。\n" +
        "原版是固定 +250%，不受蓄力影响。");
      _tranquilityOnAnyHit = cfg.Bind(Section, "SeekerPalmBlastTranquilityOnAnyHit", true,
        "「爆裂掌」是否只要命中任意敌人就获得一层宁静（每发掌最多一层）。\n" +
        "开启后不再要求「击中三名敌人」「击杀精英」或「命中 BOSS」，也不再看被命中的敌人是不是精英 / 首领。\n" +
        "关闭则回到「击杀精英敌人或命中 BOSS 敌人」的条件。");
    }

    public static string Summary()
      => IsEnabled ? " [爆裂掌:数值与效果恢复官方，命中敌人即给一层宁静；命中后持续拖拽该敌人指向射弹（隐秘之手同款拉力，射弹消失即停止）]" : "爆裂掌：按配置不加强。";

    public static void Patch(Harmony harmony)
    {
      if (!IsEnabled) { Log(LogLevel.Message, "爆裂掌：按配置不加强。"); return; }

      if (ControllerType == null)
      {
        Log(LogLevel.Error, "爆裂掌补丁失败：取不到 PalmBlastProjectileController 类型。");
        return;
      }

      // Both reflected members are kept for GrantTranquility. If either is missing, grants return
      // without effect and log nothing.
      _ownerBodyField = AccessTools.Field(ControllerType, "ownerBody");
      if (SeekerControllerType != null)
        _incrementChakraMethod = AccessTools.Method(SeekerControllerType,
          "CallCmdIncrementChakraGate");

      // 命中即给一层宁静：ApplyDamageToEnemy 是掌实际打中一个目标时调用的方法（参数里带目标 GameObject）。
      var applyDamage = AccessTools.Method(ControllerType, "ApplyDamageToEnemy");
      // Without this method, neither victim registration (and so the pull) nor the per-hit
      // Tranquility can happen.
      if (applyDamage != null)
      {
        harmony.Patch(applyDamage, postfix: new HarmonyMethod(
          AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(ApplyDamageToEnemyPostfix))));
        Log(LogLevel.Message, "补丁已挂载：PalmBlastProjectileController.ApplyDamageToEnemy <- 命中即给宁静 + 登记拉力目标。");
      }
      else Log(LogLevel.Error, "爆裂掌：取不到 ApplyDamageToEnemy，宁静与拉力都不会生效。");

      // 原版：射弹飞行途中按命中数决定宁静与护盾。IncreaseCharactersHit 是命中收口处，只保留护盾与停顿。
      var increaseHit = AccessTools.Method(ControllerType, "IncreaseCharactersHit");
      if (increaseHit != null)
      {
        // The prefix sets _suppressVanillaTranquility and the postfix clears it. The flag is
        // therefore only up while IncreaseCharactersHit itself is running.
        harmony.Patch(increaseHit,
          prefix: new HarmonyMethod(
            AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(IncreaseHitBegin))),
          postfix: new HarmonyMethod(
            AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(IncreaseHitEnd))));
        Log(LogLevel.Message, "补丁已挂载：IncreaseCharactersHit <- 屏蔽原版宁静发放（保留屏障与停顿）。");
      }
      else Log(LogLevel.Warning, "爆裂掌：取不到 IncreaseCharactersHit，原版仍会按三连击发宁静。");

      // IncreaseCharactersHit 执行期间拦下 IncrementChakraGateServer；其他来源的 +1 照常发。
      if (SeekerControllerType != null)
      {
        // This is patched even if IncreaseCharactersHit was not found. In that case the flag never
        // rises and the prefix always lets the call through.
        var increment = AccessTools.Method(SeekerControllerType, "IncrementChakraGateServer");
        if (increment != null)
        {
          harmony.Patch(increment, prefix: new HarmonyMethod(
            AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(IncrementChakraGateServerPrefix))));
          Log(LogLevel.Message, "补丁已挂载：SeekerController.IncrementChakraGateServer <- 原版爆裂掌路径不发宁静。");
        }
        else Log(LogLevel.Warning, "爆裂掌：取不到 IncrementChakraGateServer，三连击仍可能多给一层。");
      }

      // 命中拉力：射弹上挂了 PalmBlastHitPullRunner 时，RadialForce 只拉登记过的敌人；
      // 射弹被毁，登记表随之销毁，拉力结束。
      if (RadialForceType != null)
      {
        // A hurt box on an unregistered enemy is rejected here. Projectiles with no runner pass
        // through unchanged.
        var filterTargetCandidate = AccessTools.Method(RadialForceType, "ApplyPullToHurtBox");
        if (filterTargetCandidate != null)
        {
          harmony.Patch(filterTargetCandidate, prefix: new HarmonyMethod(
            AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(PullTargetFilter))));
          Log(LogLevel.Message, "补丁已挂载：RadialForce.ApplyPullToHurtBox <- 爆裂掌射弹只拉已命中的敌人。");
        }
        else Log(LogLevel.Warning, "爆裂掌：取不到 RadialForce.ApplyPullToHurtBox，命中拉力会拉到全部敌人。");

        // RadialForce 按半径搜索目标；这里把搜索结果换成「登记过的那些敌人」（没登记过就交回原版）。
        var searchCandidate = AccessTools.Method(RadialForceType, "SearchForTargets");
        // Replacing the search result is what keeps a victim pulled after the projectile has moved
        // beyond the force's own search radius.
        if (searchCandidate != null)
        {
          harmony.Patch(searchCandidate, prefix: new HarmonyMethod(
            AccessTools.Method(typeof(SeekerPalmBlastTweaks), nameof(PullSearchPrefix))));
          Log(LogLevel.Message, "补丁已挂载：RadialForce.SearchForTargets <- 爆裂掌只圈已命中的敌人（无视 15 米半径，持续到射弹消失）。");
        }
        else Log(LogLevel.Warning, "爆裂掌：取不到 RadialForce.SearchForTargets，射弹飞远后拉力会中断。");
      }
      else Log(LogLevel.Warning, "爆裂掌：取不到 RoR2.RadialForce，命中拉力不会生效。");
    }

    /// <summary>IncreaseCharactersHit 的 Prefix：在它执行期间拦下原版的宁静发放。</summary>
    private static void IncreaseHitBegin() => _suppressVanillaTranquility = true;

    /// <summary>
    /// Clearing the flag after the original returns lets increments from any other caller through.
    /// The IncrementChakraGateServer prefix blocks only when the flag is up and TranquilityOnAnyHit
    /// is on. With the option off, the vanilla grant is kept.
    /// </summary>
    private static void IncreaseHitEnd() => _suppressVanillaTranquility = false;

    /// <summary>IncrementChakraGateServer 的 Prefix：true = 放行；原版爆裂掌路径发放的那一层触发时拦掉。</summary>
    private static bool IncrementChakraGateServerPrefix() => !_suppressVanillaTranquility || !_tranquilityOnAnyHit.Value;

    /// <summary>ApplyDamageToEnemy 的 Postfix：掌打中了目标后登记拉力目标并发一层宁静。</summary>
    private static void ApplyDamageToEnemyPostfix(object __instance, object[] __args)
    {
      if (!IsEnabled || __instance == null) return;
      // The victim is the first non-null GameObject among the original's arguments. If none is
      // found, nothing is registered and GrantTranquility returns early.
      GameObject victim = null;
      if (__args != null)
        for (int i = 0; i < __args.Length; i++)
          if (__args[i] is GameObject go && go != null) { victim = go; break; }

      // The patched controller is cast to MonoBehaviour so that its GameObject, the projectile,
      // can host the runner.
      var component = __instance as MonoBehaviour;
      if (component == null) return;

      if (victim != null)
      {
        // There is one runner per projectile, created on the first hit. Later hits reuse it, so
        // all victims of one palm share a single registration set.
        var runner = component.GetComponent<PalmBlastHitPullRunner>();
        if (runner == null)
        {
          runner = component.gameObject.AddComponent<PalmBlastHitPullRunner>();
          Log(LogLevel.Message, "爆裂掌命中拉力已挂到射弹「" + component.gameObject.name + "」（隐秘之手同款 RadialForce）。");
        }
        runner.Add(victim);
      }

      if (_tranquilityOnAnyHit.Value) GrantTranquility(__instance, victim);
    }

    /// <summary>服务器端发一层宁静，每发掌只发一次。</summary>
    private static void GrantTranquility(object controller, GameObject victim)
    {
      // Grants only happen on the server and only for a real victim. Clients running the postfix
      // still register pull targets.
      if (!NetworkServer.active || controller == null || victim == null) return;
      object previous;
      // The table is keyed by controller instance and holds its key weakly, so entries vanish with
      // the controller and need no cleanup. For example, one palm that hits three enemies grants
      // on the first call and returns here on the next two.
      if (_tranquilityGranted.TryGetValue(controller, out previous)) return;

      try
      {
        var owner = _ownerBodyField != null ? _ownerBodyField.GetValue(controller) as CharacterBody : null;
        if (owner == null || SeekerControllerType == null || _incrementChakraMethod == null) return;
        var seeker = owner.GetComponent(SeekerControllerType);
        if (seeker == null) return;
        _incrementChakraMethod.Invoke(seeker, null);
        // The controller is recorded only after a successful invoke. An early return or an
        // exception leaves it unrecorded, so a later hit by the same palm can try again.
        _tranquilityGranted.Add(controller, null);
        // This is a static counter that is never reset, so only the first five grants of the
        // session are logged.
        if (_tranquilityDiagCount < 5)
        {
          _tranquilityDiagCount++;
          Log(LogLevel.Message, "爆裂掌命中 " + victim.name + "，给一层宁静（第 " + _tranquilityDiagCount + " 次）。");
        }
      }
      catch (Exception ex)
      {
        // Exceptions are logged and swallowed, so a failed reflective call does not interrupt the
        // damage path.
        Log(LogLevel.Warning, "爆裂掌发放宁静时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
      }
    }

    /// <summary>RadialForce.SearchForTargets 的 Prefix：射弹挂了登记表就只圈已命中的敌人，并替掉原版的搜索结果。</summary>
    private static bool PullSearchPrefix(object __instance, object[] __args)
    {
      var forceComponent = __instance as Component;
      // Returning true runs the original search. That happens for any force that is not a palm
      // blast projectile's, or when the argument list does not match.
      if (forceComponent == null || __args == null || __args.Length < 1) return true;
      var runner = forceComponent.GetComponent<PalmBlastHitPullRunner>();
      if (runner == null) return true;
      var hitList = __args[0] as List<HurtBox>;
      if (hitList == null) return true;
      // The list is cleared before filling so results from the original's earlier searches do not
      // linger. Returning false then skips the original search entirely.
      hitList.Clear();
      runner.CollectHurtBoxes(hitList);
      return false;
    }

    /// <summary>RadialForce.ApplyPullToHurtBox 的 Prefix：登记过的敌人照常拉，其余的全拦掉。</summary>
    private static bool PullTargetFilter(object __instance, HurtBox hurtBox)
    {
      var forceComponent = __instance as Component;
      if (forceComponent == null) return true;
      var runner = forceComponent.GetComponent<PalmBlastHitPullRunner>();
      if (runner == null) return true; // 不是爆裂掌挂的拉力组件，照旧
      // Hurt boxes without a health component or body are rejected, since there is no GameObject
      // to compare against the set.
      if (hurtBox == null || hurtBox.healthComponent == null || hurtBox.healthComponent.body == null)
        return false;
      // Returning false skips the original pull for this hurt box. Only hurt boxes whose body
      // GameObject was registered by ApplyDamageToEnemyPostfix are pulled.
      bool pull = runner.Contains(hurtBox.healthComponent.body.gameObject);
      // A static counter caps this log at the first three pulls per session.
      if (pull && _pullDiagCount < 3)
      {
        _pullDiagCount++;
        Log(LogLevel.Message, "回响拉力命中 " + hurtBox.healthComponent.body.name + "（第 " + _pullDiagCount + " 次）。");
      }
      return pull;
    }

    /// <summary>
    /// The null check makes logging a no-op before Init stores the logger.
    /// </summary>
    private static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, message); }
    private static ManualLogSource _log;
    private static MethodInfo _incrementChakraMethod;
    private static FieldInfo _ownerBodyField;
    /// <summary>
    /// This is static state shared by all controllers. It is set and cleared around each
    /// IncreaseCharactersHit call.
    /// </summary>
    private static bool _suppressVanillaTranquility;
    private static int _tranquilityDiagCount;
    private static int _pullDiagCount;
    /// <summary>
    /// Resolved by name during static initialisation and null if the type is absent. Patch and
    /// GrantTranquility check for that.
    /// </summary>
    private static readonly Type SeekerControllerType = AccessTools.TypeByName("RoR2.SeekerController");
    private static readonly Type RadialForceType = AccessTools.TypeByName("RoR2.RadialForce");
    /// <summary>每发掌只发一层宁静。</summary>
    private static readonly ConditionalWeakTable<object, object> _tranquilityGranted = new ConditionalWeakTable<object, object>();
  }
}
