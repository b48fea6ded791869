/*
 * Adds a Harmony postfix to the charged club swing's detonation, which queues one simple lightning
 * strike orb for each distinct body the blast hit. Init must run before Patch, because Patch reads
 * the enable flag only once. If the option is off at that point, no postfix is installed and
 * turning it on later does nothing. The postfix rechecks the flag on every call, so turning it off
 * takes effect at once. The config entries, the logger and a one-time log flag are shared static
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace NorneTec
{
    /// <summary>
    /// 伪王：猛击落雷。
    /// 开启时，猛击命中的敌人会像「电能钻机」一样在其头顶召唤一次落雷（简单落雷）：
    ///   伤害倍率默认 700%（乘角色攻击力），触发系数固定 1，每个命中目标各召唤一道。
    ///
    /// 从 1.4.68 起猛击不再产生雷击，默认关闭，选项保留以便开启。
    ///
    /// 实现：后置补丁 FalseSon.ChargedClubSwing.DetonateAuthority。仅联机服务器执行；
    /// 目标取自 BlastAttack.Result.hitPoints，去重、排除施法者本人；简单落雷为服务器发起的 Orb。
    /// </summary>
    public static class ChargedSlamLightning
    {
        private const string Section = "FalseSon";

        private const float DefaultDamageCoefficient = 7f;
        private const float ProcCoefficient = 1f;
        private const DamageTypeExtended StrikeDamageTypeExtended = (DamageTypeExtended)8192;

        /// <summary>
        /// Looked up by name at class load and null when the type is absent; Patch checks for that
        /// before using it.
        /// </summary>
        private static readonly Type ChargedSwingType = AccessTools.TypeByName("EntityStates.FalseSon.ChargedClubSwing");
        /// <summary>
        /// Because the postfix receives the swing instance as a plain object, the body is read
        /// through this reflected getter.
        /// </summary>
        private static readonly MethodInfo BodyGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "characterBody");

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damageCoefficient;
        private static ManualLogSource _log;
        private static bool _firstLog;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "ChargedSlamLightningEnabled", false,
                "1.4.68 起猛击不再产生雷击，默认关闭。\n旧行为：猛击命中敌人后，是否按「电能钻机」在其身上召唤落雷。");
            _damageCoefficient = cfg.Bind(Section, "ChargedSlamLightningDamageCoefficient", DefaultDamageCoefficient,
                "猛击落雷的伤害倍率（乘角色攻击力）。7 = 700%。触发系数固定 1。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return " [猛击落雷:关]";
            // With a coefficient of 7 this prints 700%.
            return $" [猛击落雷:{DamageCoefficient() * 100f:0}%/proc1]";
        }

        /// <summary>
        /// A null entry, as before Init has run, counts as enabled.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float DamageCoefficient()
        {
            float v = _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient;
            // Zero or negative values fall back to the default, so -2 gives 7 while 2.5 gives 2.5.
            return v > 0f ? v : DefaultDamageCoefficient;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "猛击落雷：按配置关闭。");
                return;
            }
            if (ChargedSwingType == null)
            {
                Log(LogLevel.Error, "猛击落雷补丁失败：取不到 ChargedClubSwing 类型。");
                return;
            }

            var target = AccessTools.Method(ChargedSwingType, "DetonateAuthority");
            if (target == null)
            {
                Log(LogLevel.Error, "猛击落雷补丁失败：取不到 ChargedClubSwing.DetonateAuthority。");
                return;
            }

            harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamLightning), nameof(DetonateAuthorityPostfix))));
            Log(LogLevel.Info, $"补丁已挂载：FalseSon.ChargedClubSwing.DetonateAuthority <- DetonateAuthorityPostfix（命中目标按电能钻机召唤落雷 {DamageCoefficient() * 100f:0}%/proc1）");
        }

        public static void DetonateAuthorityPostfix(object __instance, ref BlastAttack.Result __result)
        {
            try
            {
                if (!IsEnabled) return;
                // Strikes are queued only where NetworkServer.active is true, so a client-side
                // call adds nothing.
                if (!NetworkServer.active || __instance == null) return;
                if (OrbManager.instance == null) return;

                // Null when the getter could not be found, and then no strikes are queued.
                var body = BodyGetter?.Invoke(__instance, null) as CharacterBody;
                if (body == null) return;

                var hits = __result.hitPoints;
                if (hits == null || hits.Length == 0) return;

                // One body with several hurt boxes can appear several times in hitPoints, so its
                // instance ID is recorded and only its first hit summons a strike.
                var seen = new HashSet<int>();
                var summoned = 0;
                for (int i = 0; i < hits.Length; i++)
                {
                    var hurt = hits[i].hurtBox;
                    if (hurt == null || hurt.healthComponent == null) continue;
                    var victim = hurt.healthComponent.body;
                    if (victim == null || victim.gameObject == null) continue;
                    if (victim == body) continue;
                    if (!seen.Add(victim.GetInstanceID())) continue;

                    // 像电能钻那样独立召唤一次落雷，proc1 避免链式叠加。
                    var mask = default(ProcChainMask);
                    mask.AddProc(ProcType.LightningStrikeOnHit);
                    var orb = OrbManager.instance;
                    // Damage is the attacker's damage times the coefficient, so 20 damage at 7
                    // gives 140. Crit is rolled separately for each target, and the strike aims at
                    // the first hurt box seen for that body.
                    var strike = new SimpleLightningStrikeOrb
                    {
                        attacker = body.gameObject,
                        damageColorIndex = DamageColorIndex.Item,
                        damageValue = body.damage * DamageCoefficient(),
                        damageType = StrikeDamageTypeExtended,
                        isCrit = body.RollCrit(),
                        procChainMask = mask,
                        procCoefficient = ProcCoefficient,
                        target = hurt
                    };
                    orb.AddOrb(strike);
                    summoned++;
                }

                // Because _firstLog is never reset, only the first call that summons anything is
                // logged.
                if (summoned > 0 && !_firstLog)
                {
                    _firstLog = true;
                    Log(LogLevel.Info, $"猛击落雷：已按电能钻机给 {summoned} 个命中目标召唤落雷（{DamageCoefficient() * 100f:0}% / proc1）。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught and logged as warnings, so they do not propagate out of
                // the patched detonation.
                Log(LogLevel.Warning, $"猛击落雷异常（已忽略）：{ex.GetType().Name} {ex.Message}");
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Does nothing before Init has supplied a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
