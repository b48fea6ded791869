/*
 * Grants a temporary barrier proportional to current maximum health when damage delivered by a
 * SoulSpiralProjectile reaches an enemy and the attacker's name token is SEEKER_BODY_NAME. The
 * barrier is granted from a Harmony postfix on GlobalEventManager.OnHitEnemy. Init binds the
 * enable flag and percentage, and Patch installs the postfix only if enabled and the projectile
 * type resolved. The postfix filters the hit by inflictor component and attacker identity and
 * computes the amount. It then suppresses repeats of the same inflictor-victim pair within 0.05
 * seconds through a shared dictionary before calling AddBarrierAuthority.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ValvaRen
{
    /// <summary>
    /// 灵魂螺旋打中敌人时，按「那一刻的最大生命值」给使用者一次临时屏障。
    ///
    /// 挂在 GlobalEventManager.OnHitEnemy 的 <b>Postfix</b> 上：
    /// 原版的伤害结算一律先跑完，伤害不会改变。
    /// </summary>
    public static class SoulSpiralBarrier
    {
        /// <summary>
        /// Resolved by name during static initialization; null stops both patching and the postfix.
        /// </summary>
        private static readonly Type SoulSpiralProjectileType = AccessTools.TypeByName("RoR2.SoulSpiralProjectile");

        private const string Section = "Seeker";
        private const float DefaultPercent = 3f;
        private const int DiagnosticCount = 10;
        private const string SeekerNameToken = "SEEKER_BODY_NAME";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _percent;
        private static ManualLogSource _log;
        /// <summary>
        /// _diagCount caps detailed logging at DiagnosticCount, while _grantCount counts every
        /// grant and numbers the log lines.
        /// </summary>
        private static int _diagCount;
        private static int _grantCount;

        // 去重：同一颗球体对同一目标在很短时间内只给一次屏障。
        private const float DuplicateWindow = 0.05f;
        /// <summary>
        /// Maps a combined inflictor/victim key to the fixedTime of its last grant.
        /// </summary>
        private static readonly Dictionary<int, float> _recent = new Dictionary<int, float>();

        public static bool IsEnabled
        {
            // A config entry not yet bound reads as disabled, so nothing runs before Init.
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SoulSpiralBarrierEnabled", true,
                "是否让灵魂螺旋的球体命中敌人时给自身临时屏障。");
            _percent = cfg.Bind(Section, "SoulSpiralBarrierPercent", DefaultPercent,
                "灵魂螺旋每次命中敌人时给的临时屏障 = 命中那一刻的最大生命值 × 这个值%。3 = 3%。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "灵魂螺旋屏障：按配置不开启。");
                return;
            }
            if (SoulSpiralProjectileType == null)
            {
                Log(LogLevel.Error, "灵魂螺旋屏障补丁失败：取不到 RoR2.SoulSpiralProjectile 类型。");
                return;
            }
            MethodInfo hitEnemy = AccessTools.Method(typeof(GlobalEventManager), "OnHitEnemy");
            if (hitEnemy == null)
            {
                Log(LogLevel.Error, "灵魂螺旋屏障补丁失败：取不到 GlobalEventManager.OnHitEnemy。");
                return;
            }
            harmony.Patch(
                hitEnemy,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SoulSpiralBarrier), "OnHitEnemyPostfix"))
            );
            Log(LogLevel.Info,
                "灵魂螺旋屏障补丁已挂载：球体每次命中敌人 → 自身获得命中那一刻最大生命值的 "
                + Percent().ToString("0.##") + "%（系数 " + Fraction().ToString("0.####") + "）。");
        }

        public static string Summary()
        {
            return IsEnabled
                ? "灵魂螺旋命中屏障：命中那一刻最大生命值 × " + Percent().ToString("0.##") + "%。"
                : "灵魂螺旋屏障：按配置不开启。";
        }

        // ------------------------------------------------------------------
        // GlobalEventManager.OnHitEnemy(DamageInfo, GameObject) 后：
        // 只在「球体自己打中了敌人」时动作；其它一切伤害路径原封不动。
        private static void OnHitEnemyPostfix(DamageInfo damageInfo, GameObject victim)
        {
            if (!IsEnabled || damageInfo == null || SoulSpiralProjectileType == null)
            {
                return;
            }
            try
            {
                // ① 伤害来源必须是灵魂螺旋的球体
                GameObject inflictor = damageInfo.inflictor;
                if (inflictor == null)
                {
                    return;
                }
                // The projectile component may sit on the inflictor, an ancestor or a descendant;
                // any of the three qualifies.
                if (inflictor.GetComponent(SoulSpiralProjectileType) == null
                    && inflictor.GetComponentInParent(SoulSpiralProjectileType) == null
                    && inflictor.GetComponentInChildren(SoulSpiralProjectileType) == null)
                {
                    return;
                }

                // ② 攻击者必须是灵魂螺旋的使用者
                CharacterBody seeker = SeekerBody(damageInfo, inflictor);
                if (seeker == null)
                {
                    return;
                }

                // ③ 按「那一刻」的最大生命值折算临时屏障
                HealthComponent selfHealth = seeker.healthComponent;
                if (selfHealth == null)
                {
                    return;
                }
                // Uses maxHealth at the moment of the hit: 300 max health at 3 percent gives 9
                // barrier, while a percent of 0 yields 0 and returns below.
                float amount = seeker.maxHealth * Fraction();
                if (amount <= 0f)
                {
                    return;
                }

                // ④ 去重（同一球体、同一目标、同一瞬间）
                int key = inflictor.GetInstanceID() * 1000003 ^ (victim != null ? victim.GetInstanceID() : 0);
                float now = Time.fixedTime;
                float last;
                // A repeat inside the window returns before the timestamp is updated, so the
                // window runs from the first grant, not from the latest repeat.
                if (_recent.TryGetValue(key, out last) && now - last < DuplicateWindow)
                {
                    return;
                }
                _recent[key] = now;
                // Past 128 keys the whole map is emptied rather than pruned, so the next hit of
                // any pair is granted whatever its last time was.
                if (_recent.Count > 128)
                {
                    _recent.Clear();
                }

                // ⑤ 给屏障
                selfHealth.AddBarrierAuthority(amount);
                _grantCount++;

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "灵魂螺旋屏障 #" + _grantCount + "：等级 " + Mathf.RoundToInt(seeker.level)
                        + "，最大生命 " + seeker.maxHealth.ToString("0.#")
                        + "，本次给 " + amount.ToString("0.##")
                        + "（= 最大生命的 " + (amount / seeker.maxHealth * 100f).ToString("0.###") + "%），"
                        + "当前屏障 " + selfHealth.barrier.ToString("0.##")
                        + "，衰减 " + seeker.barrierDecayRate.ToString("0.##") + "/秒，"
                        + "伤害来源 " + inflictor.name + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "灵魂螺旋屏障补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 攻击者（取不到时用 projectileController.owner 兜底）
        private static CharacterBody SeekerBody(DamageInfo damageInfo, GameObject inflictor)
        {
            GameObject attacker = damageInfo.attacker;
            CharacterBody body = null;
            if (attacker != null)
            {
                body = attacker.GetComponent<CharacterBody>();
            }
            if (body == null)
            {
                RoR2.Projectile.ProjectileController pc = inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
                if (pc != null && pc.owner != null)
                {
                    body = pc.owner.GetComponent<CharacterBody>();
                }
            }
            // The projectile owner is consulted only when the attacker has no CharacterBody;
            // either way, the body must carry the SEEKER_BODY_NAME token.
            return body != null && body.baseNameToken == SeekerNameToken ? body : null;
        }

        private static float Percent()
        {
            float v = _percent != null ? _percent.Value : DefaultPercent;
            // The negated comparison also catches NaN: -1 or NaN fall back to 3, while 0 is kept
            // and stops grants.
            return !(v >= 0f) ? DefaultPercent : v;
        }

        private static float Fraction()
        {
            // Turns the percent into a multiplier, so 3 becomes 0.03.
            return Percent() / 100f;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
