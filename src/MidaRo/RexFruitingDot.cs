/*
 * Turns Rex's Fruiting debuff into a permanent mark that deals periodic damage and heals Rex, all
 * on the server. Patch resolves the buff defs and CharacterBody methods by reflection and hooks
 * AddTimedBuffInternal, whose prefix swaps a timed Fruiting application for permanent Fruiting and
 * Weak buffs. Tick is the periodic entry point: it accumulates frame time and, once the configured
 * interval passes, finds one living player-team Rex and damages every living non-allied body
 * carrying Fruiting, healing Rex once per hit. The cached body index, buff defs, method handles
 * and accumulator are static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    /// <summary>
    /// Rex "收割" (Fruiting) module.
    ///
    ///  (A) Permanent marks: a prefix on CharacterBody.AddTimedBuffInternal(BuffDef, float,
    ///      float) catches Fruiting being applied on the server and instead adds Fruiting
    ///      and Weak through AddBuff (permanent, no timer), skipping the original.
    ///  (B) Periodic damage and healing (server only):
    ///      - Tick interval: TickInterval seconds (default 0.5 s).
    ///      - Damage: DamagePercent (default 50) percent of Rex's damage per tick to each
    ///        living enemy carrying Fruiting.
    ///      - Healing: HealRatio (default 0.5) times the damage dealt, healed back to Rex.
    /// </summary>
    public static class RexFruitingDot
    {
        private const string Section = "Fruiting";
        private const string TreebotBodyName = "TreebotBody";
        /// <summary>
        /// Cached once FindRex resolves it; while it stays None, every tick retries the catalog
        /// lookup.
        /// </summary>
        private static BodyIndex _treebotBodyIndex = BodyIndex.None;

        private const float DefaultInterval = 0.5f;
        private const float DefaultDamagePercent = 50f;
        private const float DefaultHealRatio = 0.5f;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _damagePercent;
        private static ConfigEntry<float> _healRatio;
        private static ManualLogSource _log;

        /// <summary>
        /// Reflection handles filled by ResolveMethods and reused afterwards; the two object fields
        /// hold the buff defs read lazily by EnsureBuffs.
        /// </summary>
        private static FieldInfo _fFruiting;
        private static FieldInfo _fWeak;
        private static MethodInfo _mAddTimedBuff;
        private static MethodInfo _mInternal;
        private static MethodInfo _mHasBuff;
        private static object _fruitingDef;
        private static object _weakDef;

        /// <summary>
        /// Time since the last damage pass, built from Time.deltaTime across Tick calls and shared
        /// by every caller.
        /// </summary>
        private static float _accumulator;
        private static bool _firstTickLogged, _firstPermanentLogged;
        private static bool _missingLogged;

        private static bool IsEnabled
        {
            // True when Init has not bound the entry, so the hook and the ticks act by default.
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>
        /// The defaults given here match the constants that the value getters fall back to when an
        /// entry is null.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "Enabled", true, "是否启用「收割」Fruiting 状态改造：命中附加同等时长弱化 + 周期伤害与治疗。\nfalse = 完全保持原版。");
            _interval = cfg.Bind(Section, "TickInterval", DefaultInterval, "Fruiting 敌人每隔多少秒受到一次伤害（秒）。默认 0.5（1.3.101 起频率减半，单次伤害不变）。");
            _damagePercent = cfg.Bind(Section, "DamagePercent", DefaultDamagePercent, "每次伤害为雷克斯攻击力的百分之多少。50 = 50%。");
            _healRatio = cfg.Bind(Section, "HealRatio", DefaultHealRatio, "每次造成 Fruiting 伤害时，治疗雷克斯该伤害量的百分之多少。0.5 = 一半。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
                return " [收割果实:原版未改动]";
            return " [收割果实:永久，命中附加永久弱化，每 " + IntervalValue().ToString("0.##") + "s 打 " + DamagePercentValue().ToString("0.##") + "% 攻击力 并回血 " + (HealRatioValue() * 100f).ToString("0.##") + "%]";
        }

        /// <summary>
        /// If reflection fails, the method logs an error and returns without patching, so Fruiting
        /// keeps its vanilla timed behaviour.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!ResolveMethods())
            { Log(LogLevel.Error, "收割果实：取不到 RoR2Content.Buffs.Fruiting / CharacterBody.AddTimedBuffInternal(BuffDef, float, float)，永久化补丁未挂载。"); return; }
            try
            { harmony.Patch(_mInternal, prefix: new HarmonyMethod(AccessTools.Method(typeof(RexFruitingDot), nameof(AddTimedBuffPrefix)))); Log(LogLevel.Info, "补丁已挂载：CharacterBody.AddTimedBuffInternal(BuffDef, float, float) <- AddTimedBuffPrefix()（Fruiting/Weak 改走 AddBuff 永久 buff，跳过原版 10s 计时）"); }
            catch (Exception ex) { Log(LogLevel.Error, "收割果实 永久化补丁异常：" + ex.Message); }
        }

        /// <summary>Prefix on AddTimedBuffInternal: on the server, a Fruiting application becomes AddBuff(Fruiting) + AddBuff(Weak) and the original (timed) call is skipped.</summary>
        public static bool AddTimedBuffPrefix(CharacterBody __instance, object[] __args)
        {
            // Clients, disabled config, and malformed argument arrays all fall through to the
            // original timed call.
            if (!IsEnabled || !NetworkServer.active || __instance == null || __args == null || __args.Length < 2) return true;
            // Defs are compared by reference, so every buff other than Fruiting takes the vanilla
            // path.
            if (!EnsureBuffs() || __args[0] != _fruitingDef) return true;
            BuffDef fruiting = _fruitingDef as BuffDef;
            BuffDef weak = _weakDef as BuffDef;
            if (fruiting == null || weak == null) return true;
            try
            {
                // Both buffs go through AddBuff with no duration, so they persist until something
                // removes them. Each intercepted application calls AddBuff again for both.
                __instance.AddBuff(fruiting);
                __instance.AddBuff(weak);
                if (!_firstPermanentLogged)
                {
                    _firstPermanentLogged = true;
                    Log(LogLevel.Info, "收割果实：Fruiting 与 Weak 已改走 AddBuff（永久 buff，无倒计时）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "收割果实 永久附加失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            // Returning false skips the original, so the timed duration passed in is never applied
            // for Fruiting.
            return false;
        }

        /// <summary>Periodic timer: every living enemy body currently carrying Fruiting takes damage and Rex heals.</summary>
        public static void Tick()
        {
            // Wrapping the core keeps one failed tick from propagating to the caller.
            try { TickCore(); }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "收割果实 Tick 异常（已忽略，不影响其它模块）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void TickCore()
        {
            if (!IsEnabled || !NetworkServer.active) return;
            if (!EnsureBuffs()) return;
            float intervalSeconds = IntervalValue();
            _accumulator += Time.deltaTime;
            // Leftover time past the interval is discarded, not carried over: with a 0.5 s
            // interval, an accumulator of 0.52 resets to 0 and the extra 0.02 s is lost.
            if (_accumulator < intervalSeconds) return;
            _accumulator = 0f;
            CharacterBody rex = FindRex();
            // With no living Rex, the accumulator has already reset, so the next pass waits a full
            // interval.
            if (rex == null || rex.healthComponent == null || !rex.healthComponent.alive) return;
            float pct = DamagePercentValue();
            if (pct <= 0f) return;

            // Damage scales with Rex's current damage stat, e.g. damage 20 at 50 % gives 10 per
            // tick, and heal ratio 0.5 then gives 5 healing per hit.
            float perTickDamage = rex.damage * pct / 100f;
            if (perTickDamage <= 0f) return;
            float healAmount = perTickDamage * HealRatioValue();
            // Rex without a team component counts as Player team for the ally filter.
            TeamIndex rexTeam = rex.teamComponent != null ? rex.teamComponent.teamIndex : TeamIndex.Player;

            // Snapshot the instances list first: TakeDamage may change it during iteration.
            List<CharacterBody> candidates = new List<CharacterBody>(CharacterBody.readOnlyInstancesList);
            int hits = 0;
            foreach (CharacterBody enemy in candidates)
            {
                // Rex and dead or health-less bodies are skipped before the buff check.
                if (enemy == null || enemy == rex || enemy.healthComponent == null || !enemy.healthComponent.alive) continue;
                // Bodies lacking a team component are not filtered here and can still be hit if
                // they carry Fruiting.
                if (enemy.teamComponent != null && enemy.teamComponent.teamIndex == rexTeam) continue;
                bool hasFruiting;
                try
                {
                    // HasBuff is invoked by reflection. If the call throws, that body is skipped
                    // for this pass instead of ending the loop.
                    hasFruiting = Convert.ToBoolean(_mHasBuff.Invoke(enemy, new object[] { _fruitingDef }));
                }
                catch (Exception)
                {
                    continue;
                }
                if (!hasFruiting) continue;
                try
                {
                    // Each marked enemy triggers its own heal, so three marked enemies at 5
                    // healing each return 15 per pass.
                    DealOne(enemy, rex, perTickDamage, healAmount);
                    hits++;
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "收割果实 周期伤害异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            // Logged only on the first pass that actually hits someone; passes with zero hits
            // leave the flag unset.
            if (hits > 0 && !_firstTickLogged)
            {
                _firstTickLogged = true;
                Log(LogLevel.Info, "收割果实 周期伤害已生效：每 " + intervalSeconds.ToString("0.##") + "s 对每个 Fruiting 敌人打 " + perTickDamage.ToString("0.##") + "（攻击力 × " + pct.ToString("0.##") + "%），并按伤害的 " + (HealRatioValue() * 100f).ToString("0.##") + "% 治疗雷克斯；本次命中 " + hits + " 名。");
            }
        }

        private static void DealOne(CharacterBody victim, CharacterBody rex, float damage, float heal)
        {
            DamageInfo damageInfo = new DamageInfo();
            damageInfo.attacker = rex.gameObject;
            damageInfo.inflictor = rex.gameObject;
            damageInfo.damage = damage;
            damageInfo.position = victim.corePosition;
            // A proc coefficient of 0 keeps these ticks from rolling on-hit item effects. The
            // damage is never a crit and uses the generic type.
            damageInfo.procCoefficient = 0f;
            damageInfo.damageType = DamageType.Generic;
            damageInfo.crit = false;
            damageInfo.damageColorIndex = DamageColorIndex.Default;
            damageInfo.procChainMask = default(ProcChainMask);
            victim.healthComponent.TakeDamage(damageInfo);
            // A zero heal ratio makes heal 0, so no Heal call is made.
            if (heal > 0f)
                rex.healthComponent.Heal(heal, default(ProcChainMask), true);
        }

        private static CharacterBody FindRex()
        {
            // A failed or None lookup returns null without caching, so the next tick tries again.
            // The warning is logged only once.
            if (_treebotBodyIndex == BodyIndex.None)
            {
                try
                {
                    _treebotBodyIndex = BodyCatalog.FindBodyIndex(TreebotBodyName);
                }
                catch (Exception)
                {
                    return null;
                }
                if (_treebotBodyIndex == BodyIndex.None)
                {
                    if (!_missingLogged)
                    {
                        _missingLogged = true;
                        Log(LogLevel.Warning, "收割果实：暂时找不到 TreebotBody 的 bodyIndex，会继续重试。");
                    }
                    return null;
                }
            }
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (candidate == null || candidate.bodyIndex != _treebotBodyIndex) continue;
                // Only a living Player-team Treebot counts; the first one in list order wins.
                if (candidate.teamComponent == null || candidate.teamComponent.teamIndex != TeamIndex.Player) continue;
                if (candidate.healthComponent == null || !candidate.healthComponent.alive) continue;
                return candidate;
            }
            return null;
        }

        // CharacterBody.AddTimedBuff(BuffDef,float) / AddTimedBuffInternal(BuffDef,float,float)
        // take the Fruiting/Weak def; HasBuff(def) is checked each tick.
        private static bool ResolveMethods()
        {
            // Succeeds only when all three method handles resolve; a partial result causes a retry
            // on the next call.
            if (_mAddTimedBuff != null && _mInternal != null && _mHasBuff != null) return true;
            try
            {
                // The nested Buffs type is looked up in CharacterBody's assembly first, with a
                // name search across loaded assemblies as the fallback.
                Type buffsType = typeof(CharacterBody).Assembly.GetType("RoR2.RoR2Content+Buffs") ?? AccessTools.TypeByName("RoR2.RoR2Content+Buffs");
                if (buffsType == null) return false;
                _fFruiting = AccessTools.Field(buffsType, "Fruiting");
                _fWeak = AccessTools.Field(buffsType, "Weak");
                if (_fFruiting == null || _fWeak == null) return false;
                // The parameter type of each method is taken from the Fruiting field, so the
                // overloads are matched against the def's actual type.
                Type defType = _fFruiting.FieldType;
                _mAddTimedBuff = AccessTools.Method(typeof(CharacterBody), "AddTimedBuff", new[] { defType, typeof(float) });
                _mInternal = AccessTools.Method(typeof(CharacterBody), "AddTimedBuffInternal", new[] { defType, typeof(float), typeof(float) });
                _mHasBuff = AccessTools.Method(typeof(CharacterBody), "HasBuff", new[] { defType });
                return _mAddTimedBuff != null && _mInternal != null && _mHasBuff != null;
            }
            catch (Exception ex) { Log(LogLevel.Warning, "收割果实 反射解析失败（已忽略）：" + ex.Message); return false; }
        }

        private static bool EnsureBuffs()
        {
            // The defs are cached only when both are non-null; a null read, such as before the
            // content is loaded, leaves the cache empty and retries later.
            if (_fruitingDef != null && _weakDef != null) return true;
            if (!ResolveMethods()) return false;
            try
            {
                object fruiting = _fFruiting.GetValue(null);
                object weak = _fWeak.GetValue(null);
                if (fruiting == null || weak == null) return false;
                _fruitingDef = fruiting;
                _weakDef = weak;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static float IntervalValue()
        {
            float value = _interval == null ? DefaultInterval : _interval.Value;
            // Raised to at least 0.01 s, so a zero or negative setting cannot make every frame
            // deal damage.
            return value > 0.01f ? value : 0.01f;
        }

        private static float DamagePercentValue()
        {
            if (_damagePercent == null) return DefaultDamagePercent;
            // Not clamped here; TickCore skips the pass when the value is 0 or negative.
            return _damagePercent.Value;
        }

        private static float HealRatioValue()
        {
            float value = _healRatio == null ? DefaultHealRatio : _healRatio.Value;
            // Negative ratios become 0, which disables healing but not damage.
            return value < 0f ? 0f : value;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
