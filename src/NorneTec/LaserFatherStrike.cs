/*
 * Adds periodic lightning strikes to the False Son's charged laser by patching the game with
 * Harmony and reusing the lightning child projectile from the lunar spikes. Init binds the config
 * entries, and Patch then attaches postfixes to LaserFatherCharged.OnEnter and FixedUpdate, a
 * postfix to GlobalEventManager.ProcessHitEnemy, and a prefix on LunarStake.OnEnter that captures
 * the lightning prefab. Strikes go through FireStrikeForBody or FireStrikeAtPosition, which lazily
 * find and cache that shared prefab. For the single FireProjectile call they temporarily rename
 * it, set its proc coefficient and optionally its LunarRuin damage bit, then restore it. When a
 * hit's inflictor carries the marker name, the hit postfix adds a LunarRuin damage-over-time stack
 * and resets remaining timers. All state is static and process-wide, and each patch method catches
 * and logs its own exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates.FalseSon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 「父之激光」（R 蓄力激光，LaserFatherCharged）期间，在最近的敌人脚下劈落雷。
    /// 落雷用的是月之尖桩（LunarSpikes）上 <see cref="RoR2.Projectile.LunarStakesLightningController"/>
    /// 的子射弹（childProjectilePrefab），表现与原版一致。
    ///
    /// 落雷可带上「毁灭之月」：发射时临时给射弹打开 DamageType.LunarRuin 位；命中时再按原版
    /// DotController 的 DotIndex.LunarRuin 补挂一层（InflictDot），并可把已有层的剩余时间刷满；
    /// 失败时退回 AddTimedBuff。
    /// </summary>
    public static class LaserFatherStrike
    {
        /// <summary>
        /// Config section shared by every entry bound in Init.
        /// </summary>
        private const string Section = "FalseSon";

        /// <summary>默认每隔几秒劈一道落雷。</summary>
        private const float DefaultInterval = 1.5f;

        /// <summary>默认落雷伤害倍率：角色攻击力 × 1。0 = 自动（原版月之尖桩的倍率）。</summary>
        private const float DefaultDamageCoefficient = 1f;

        /// <summary>
        /// 落雷的触发系数（procCoefficient）；0 = 不触发任何道具效果。
        /// </summary>
        private const float DefaultProcCoefficient = 0f;

        /// <summary>
        /// 毁灭之月默认挂多少秒（原版是 5 秒）。
        /// </summary>
        private const float DefaultLunarRuinDuration = 5f;

        /// <summary>我们克隆出的落雷射弹的名字前缀：用于识别「这一伤是我们的落雷」。</summary>
        private const string OurStrikeProjectileName = "SST_LaserStrikeLightning";

        /// <summary>
        /// ORed into the lightning prefab's damage type for the duration of one fire call; bits the
        /// prefab already has are kept.
        /// </summary>
        private const DamageType LunarRuinDamageType = DamageType.LunarRuin;

        /// <summary>落雷搜索半径（米），与原版月之尖桩 SpikeRadius 一致。</summary>
        private const float DefaultRadius = 60f;

        // ---------- 配置 ----------

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Each entry stays null until Init runs; the accessor methods below then fall back to
        /// defaults, except AddBuffFallback, which treats a null entry as off.
        /// </summary>
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _damageCoefficient;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<bool> _applyLunarRuin;
        private static ConfigEntry<string> _lunarRuinBuffName;
        private static ConfigEntry<bool> _addBuffFallback;
        private static ConfigEntry<float> _lunarRuinDuration;
        private static ConfigEntry<bool> _refreshLunarRuin;
        private static ConfigEntry<bool> _strikeOnEnter;

        /// <summary>
        /// -1 marks "no buff found" and is compared as an int wherever it is checked.
        /// </summary>
        private static BuffIndex _lunarRuinBuff = (BuffIndex)(-1);
        /// <summary>
        /// Set before the search runs, so LunarRuinBuff searches only once; a failed search leaves
        /// -1 cached for the rest of the process.
        /// </summary>
        private static bool _buffLookedUp;

        // ---------- 原版类型 / 成员 ----------

        private static readonly Type LunarStakeType =
            AccessTools.TypeByName("EntityStates.FalseSon.LunarStake");
        /// <summary>
        /// Each reflected member below is null if the game lacks it, and every method that uses one
        /// checks for null first.
        /// </summary>
        private static readonly FieldInfo ProjectilePrefabField =
            AccessTools.Field(typeof(LunarSpikes), "projectilePrefab");
        private static readonly FieldInfo ChildPrefabField =
            AccessTools.Field(typeof(LunarStakesLightningController), "childProjectilePrefab");
        private static readonly FieldInfo ChildDamageField =
            AccessTools.Field(typeof(LunarStakesLightningController), "childDamageCoefficient");
        private static readonly FieldInfo SpikesDamageField =
            AccessTools.Field(typeof(LunarSpikes), "damageCoefficient");
        private static readonly FieldInfo ProjectilePrefabsGetter =
            AccessTools.Field(typeof(ProjectileCatalog), "projectilePrefabs");
        private static readonly FieldInfo BuffDefsField =
            AccessTools.Field(typeof(BuffCatalog), "buffDefs");
        private static readonly FieldInfo TimedBuffsField =
            AccessTools.Field(typeof(CharacterBody), "timedBuffs");
        /// <summary>
        /// DotStack is nested and looked up including non-public types; when it is absent, the
        /// three stack field lookups below stay null instead of throwing.
        /// </summary>
        private static readonly Type DotStackType =
            typeof(DotController).GetNestedType("DotStack", BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo DotStackListField =
            AccessTools.Field(typeof(DotController), "dotStackList");
        private static readonly FieldInfo StackDotIndexField =
            DotStackType != null ? AccessTools.Field(DotStackType, "dotIndex") : null;
        private static readonly FieldInfo StackTimerField =
            DotStackType != null ? AccessTools.Field(DotStackType, "timer") : null;
        private static readonly FieldInfo StackTotalDurationField =
            DotStackType != null ? AccessTools.Field(DotStackType, "totalDuration") : null;
        /// <summary>EntityState.characterBody / isAuthority / fixedAge（走反射取）。</summary>
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        private static readonly MethodInfo IsAuthorityGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "isAuthority");
        private static readonly MethodInfo FixedAgeGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "fixedAge");

        /// <summary>
        /// Set by Init; Log drops messages while it is still null.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource _log;

        /// <summary>从月之尖桩预制体上抄来的「落雷预制体」（LunarStakesLightningController.childProjectilePrefab）。</summary>
        private static GameObject _childProjectilePrefab;
        /// <summary>
        /// Multiplier copied from the lightning controller and used only by the automatic damage
        /// mode. It stays 1 until a prefab has been cached.
        /// </summary>
        private static float _childDamageCoefficient = 1f;
        /// <summary>
        /// Limits the per-body stake scan in TryCache to one attempt; the projectile catalog scan
        /// is not limited and repeats on every call until it succeeds.
        /// </summary>
        private static bool _cacheTried;
        /// <summary>
        /// Shared by the success and fallback branches of the hit postfix, so only the first marked
        /// hit of the process logs, whichever branch it took.
        /// </summary>
        private static bool _fallbackLogged;

        /// <summary>
        /// Patch reads _enabled, so Init should run first for a disabled setting to prevent
        /// patching.
        /// </summary>
        public static void Init(ConfigFile cfg, BepInEx.Logging.ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherStrikeEnabled", true,
                "R「父之激光」持续期间是否每隔一段时间在最近敌人脚下劈一道落雷（和月之尖桩命中后一致）。");
            _interval = cfg.Bind(Section, "LaserFatherStrikeInterval", DefaultInterval,
                "每隔几秒劈一道落雷。");
            _radius = cfg.Bind(Section, "LaserFatherStrikeRadius", DefaultRadius,
                "在多远（米）范围内找最近的敌人劈落雷。");
            _damageCoefficient = cfg.Bind(Section, "LaserFatherStrikeDamageCoefficient", DefaultDamageCoefficient,
                "落雷伤害倍率（乘角色攻击力）。1 = 100%。0 = 自动，按「月之尖桩技能倍率 × 落雷自身的 childDamageCoefficient」算。");
            _procCoefficient = cfg.Bind(Section, "LaserFatherStrikeProcCoefficient", DefaultProcCoefficient,
                "落雷的触发系数（procCoefficient）。0 = 不触发任何道具效果。");
            _applyLunarRuin = cfg.Bind(Section, "LaserFatherStrikeApplyLunarRuin", true,
                "落雷是否带上「毁灭之月」伤害类型（DamageType.LunarRuin），也就是月之刺命中时挂的那个 debuff。");
            _lunarRuinBuffName = cfg.Bind(Section, "LaserFatherStrikeLunarRuinBuffName", "LunarRuin",
                "兜底方案用的 buff 资源名（用于匹配）。找不到就退而求其次用名字里带 ruin 的那个。");
            _addBuffFallback = cfg.Bind(Section, "LaserFatherStrikeAddBuffFallback", true,
                "落雷命中时给目标补一层毁灭之月（走原版 DotController 的 DotIndex.LunarRuin，和月之尖桩 / 月之刺同一套层数）。");
            _lunarRuinDuration = cfg.Bind(Section, "LaserFatherStrikeLunarRuinDuration", DefaultLunarRuinDuration,
                "毁灭之月挂多少秒（原版是 5 秒）。");
            _refreshLunarRuin = cfg.Bind(Section, "LaserFatherStrikeRefreshLunarRuin", true,
                "每挂一层毁灭之月时，直接把目标身上已有毁灭之月 DoT 层的剩余时间刷满（1.4.12 起同时刷新 DotController.dotStackList，不再依赖原版 resetTimerOnAdd）。");
            _strikeOnEnter = cfg.Bind(Section, "LaserFatherStrikeOnEnter", true,
                "「父之激光」喷吐开始的那一瞬间，是否立刻先劈一道落雷。");
        }

        public static string Summary()
        {
            // Builds a short status tag. For example, interval 1.5 and radius 60 print as
            // 1.5s/60m, and the "0.##" format drops trailing zeros, so 2.0 prints as 2.
            return IsEnabled
                ? " [父之激光落雷:每 " + Interval().ToString("0.##") + "s/" + Radius().ToString("0") + "m]"
                : " [父之激光落雷:关]";
        }

        // ---------- 补丁 ----------

        private static bool IsEnabled
        {
            // An unbound entry counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        public static float Interval()
        {
            var value = _interval != null ? _interval.Value : DefaultInterval;
            // Non-positive values fall back, so a configured 0 or -2 both yield 1.5 s.
            return value > 0f ? value : DefaultInterval;
        }

        /// <summary>搜索半径。</summary>
        private static float Radius()
        {
            var value = _radius != null ? _radius.Value : DefaultRadius;
            // Same guard as Interval: 0 or below becomes 60 m.
            return value > 0f ? value : DefaultRadius;
        }

        public static void Patch(Harmony harmony)
        {
            // Checked only at patch time, so enabling the setting later has no effect until
            // patches are applied again. Disabling it later still stops the laser strikes, because
            // each postfix re-reads IsEnabled.
            if (!IsEnabled)
            {
                Log(BepInEx.Logging.LogLevel.Info, "父之激光落雷：按配置关闭。");
                return;
            }

            var onEnter = AccessTools.Method(typeof(LaserFatherCharged), "OnEnter");
            var fixedUpdate = AccessTools.Method(typeof(LaserFatherCharged), "FixedUpdate");
            // Both methods are required; if either is missing, neither postfix is attached.
            if (onEnter == null || fixedUpdate == null)
            {
                Log(BepInEx.Logging.LogLevel.Error, "父之激光落雷补丁失败：取不到 LaserFatherCharged.OnEnter / FixedUpdate。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), nameof(ChargeOnEnterPostfix))));
            harmony.Patch(fixedUpdate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), nameof(ChargeFixedUpdatePostfix))));

            // 落雷命中补「毁灭之月」：按 inflictor 名字识别是不是我们的落雷。
            var processHit = AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy");
            // Optional: without this postfix, strikes still fire and still carry the damage-type
            // bit, but hits get no extra LunarRuin stack or timer refresh.
            if (processHit != null)
            {
                harmony.Patch(processHit,
                    postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(LaserFatherStrike), nameof(ProcessHitEnemyPostfix))));
                Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：GlobalEventManager.ProcessHitEnemy <- ProcessHitEnemyPostfix（落雷命中补挂毁灭之月）");
            }
            else
            {
                Log(BepInEx.Logging.LogLevel.Warning, "父之激光落雷：取不到 GlobalEventManager.ProcessHitEnemy，补挂毁灭之月不可用。");
            }

            // 顺手从月之尖桩取落雷预制体（拿不到就退回射弹目录扫描）。
            if (LunarStakeType != null)
            {
                // This prefix can capture the lightning prefab as soon as any stake state starts,
                // before the first laser strike needs it.
                var stakeOnEnter = AccessTools.Method(LunarStakeType, "OnEnter");
                if (stakeOnEnter != null)
                {
                    harmony.Patch(stakeOnEnter,
                        prefix: new HarmonyMethod(
                            AccessTools.Method(typeof(LaserFatherStrike), nameof(StakeOnEnterPrefix))));
                }
            }

            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherCharged.OnEnter / FixedUpdate（每 " + Interval().ToString("0.##") + "s 在 " + Radius().ToString("0") + "m 内最近敌人脚下劈落雷）");
        }

        /// <summary>起手那一瞬间先劈一道。</summary>
        private static void ChargeOnEnterPostfix(object __instance)
        {
            // Read outside the try block; this setting controls only the immediate opening strike,
            // not the periodic ones.
            if (!StrikeOnEnter())
            {
                return;
            }

            try
            {
                // TryStrike repeats the enabled and server checks, so a client's OnEnter fires
                // nothing.
                if (TryStrike(__instance))
                {
                    Log(BepInEx.Logging.LogLevel.Info, "父之激光落雷（起手）：喷吐一开始就劈了第一道。");
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "父之激光落雷（起手）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>_strikeOnEnter</summary>
        private static bool StrikeOnEnter()
        {
            // An unbound entry counts as on.
            return _strikeOnEnter == null || _strikeOnEnter.Value;
        }

        // LaserFatherCharged.FixedUpdate 后挂这里：把本帧的 Time.deltaTime 交给共享落雷计数器。
        private static void ChargeFixedUpdatePostfix(object __instance)
        {
            try
            {
                // Only the server's copy of the state adds time, since a strike fired on a client
                // would be spawned from the server's unchanged prefab.
                if (!IsEnabled || __instance == null || !UnityEngine.Networking.NetworkServer.active)
                {
                    return;
                }

                // Inside FixedUpdate, Unity's Time.deltaTime returns the fixed step, so each call
                // contributes one physics tick of time. A missing getter passes a null body.
                SharedStrikeCounter.Contribute(CharacterBodyGetter != null
                    ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody
                    : null, Time.deltaTime);
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "父之激光落雷异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>若当前是服务端的父之激光喷吐 → 劈。返回是否发了一发雷。</summary>
        private static bool TryStrike(object __instance)
        {
            // Same gate as the fixed-update postfix: only the server fires projectiles.
            if (!IsEnabled || __instance == null || !UnityEngine.Networking.NetworkServer.active)
            {
                return false;
            }

            // A missing getter, or a state without a body, passes null, which FireStrikeForBody
            // turns into false.
            return FireStrikeForBody(CharacterBodyGetter != null
                ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody
                : null);
        }

        /// <summary>
        /// 对某个角色发射一发父之激光落雷（预制体缺省 → 先从射弹目录 / 月之尖桩里找），落点是最近敌人的脚下。
        /// </summary>
        public static bool FireStrikeForBody(CharacterBody body)
        {
            try
            {
                if (body == null)
                {
                    return false;
                }

                // Lazily caches the prefab. If none can be found, the strike is skipped and false
                // is returned, and the next call tries the lookup again.
                TryCache(body);
                if (_childProjectilePrefab == null)
                {
                    return false;
                }

                // Nearest hurt box within Radius(); with no enemy in range there is no strike.
                var target = FindNearest(body);
                if (target == null || target.healthComponent == null || target.healthComponent.body == null)
                {
                    return false;
                }

                // Aims at the victim's body rather than the hurt box, so the strike lands at its
                // feet.
                var victimBody = target.healthComponent.body;

                // For example, body damage 20 with coefficient 1 gives 20; in automatic mode, a
                // spike coefficient of 2 times a child coefficient of 0.5 also gives 20.
                var damage = body.damage * DamageCoefficient();
                // Force 0 means the strike adds no knockback, and crit is rolled separately for
                // each strike.
                var info = new FireProjectileInfo
                {
                    projectilePrefab = _childProjectilePrefab,
                    position = victimBody.footPosition,
                    rotation = Quaternion.identity,
                    owner = body.gameObject,
                    damage = damage,
                    crit = body.RollCrit(),
                    force = 0f,
                    damageColorIndex = DamageColorIndex.Default,
                    target = victimBody.gameObject
                };
                // Both branches end in FireWithProc; the LunarRuin branch only wraps it with the
                // temporary damage-type change.
                if (ApplyLunarRuin())
                {
                    FireWithLunarRuin(info);
                }
                else
                {
                    FireWithProc(info);
                }

                // True means a projectile was requested, not that it hit anything.
                return true;
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "父之激光落雷异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// 定点落雷：在指定世界坐标劈一道落雷。
        /// 与 <see cref="FireStrikeForBody"/> 的区别：落点由外部指定，不指定目标。
        /// </summary>
        public static bool FireStrikeAtPosition(CharacterBody body, Vector3 position)
        {
            try
            {
                if (body == null)
                {
                    return false;
                }

                TryCache(body);
                if (_childProjectilePrefab == null)
                {
                    return false;
                }
                // Same damage formula as FireStrikeForBody, but there is no target search, so it
                // fires even when no enemies are nearby.
                float damage = body.damage * DamageCoefficient();
                var info = new FireProjectileInfo
                {
                    projectilePrefab = _childProjectilePrefab,
                    position = position,
                    rotation = Quaternion.identity,
                    owner = body.gameObject,
                    damage = damage,
                    crit = body.RollCrit(),
                    force = 0f,
                    damageColorIndex = DamageColorIndex.Default,
                    target = null
                };
                if (ApplyLunarRuin())
                {
                    FireWithLunarRuin(info);
                }
                else
                {
                    FireWithProc(info);
                }

                return true;
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "定点落雷异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            return false;
        }

        // ---------- 开火 ----------

        /// <summary>_applyLunarRuin</summary>
        private static bool ApplyLunarRuin()
        {
            return _applyLunarRuin == null || _applyLunarRuin.Value;
        }

        /// <summary>_addBuffFallback</summary>
        private static bool AddBuffFallback()
        {
            // Unlike the other toggles, an unbound entry counts as off, so the hit postfix does
            // nothing before Init.
            return _addBuffFallback != null && _addBuffFallback.Value;
        }

        /// <summary>临时打开落雷预制体 ProjectileDamage.damageType 的 LunarRuin 位，再开火。</summary>
        private static void FireWithLunarRuin(FireProjectileInfo info)
        {
            // The prefab is shared with the stakes' own lightning, so this change must be undone
            // right after the single fire call.
            var damage = _childProjectilePrefab.GetComponent<ProjectileDamage>();
            var originalType = default(DamageTypeCombo);
            var tampered = false;
            if (damage != null)
            {
                // originalType holds the value written back in the finally block.
                originalType = damage.damageType;
                var combo = originalType;
                // ORs in the bit, so any damage type the prefab already has is kept.
                combo.damageType |= LunarRuinDamageType;
                damage.damageType = combo;
                tampered = true;
            }

            try
            {
                FireWithProc(info);
            }
            finally
            {
                // Restores only when a change was made; a prefab without ProjectileDamage fires
                // unchanged.
                if (tampered)
                {
                    damage.damageType = originalType; // 还原，别影响月之尖桩
                }
            }
        }

        /// <summary>GlobalEventManager.ProcessHitEnemy 后挂这里：inflictor 是我们的落雷就补「毁灭之月」。</summary>
        private static void ProcessHitEnemyPostfix(DamageInfo damageInfo, GameObject victim)
        {
            try
            {
                // Cheapest checks come first: the setting, the fallback toggle, then null inputs.
                if (!IsEnabled || !AddBuffFallback() || damageInfo == null || victim == null)
                {
                    return;
                }
                var inflictor = damageInfo.inflictor;
                // FireWithProc gives the prefab the marker name only for its fire call, so only
                // strikes fired here carry it. A case-insensitive substring test also matches
                // names that have extra suffixes.
                if (inflictor == null || inflictor.name.IndexOf(OurStrikeProjectileName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                var body = victim.GetComponent<CharacterBody>();
                if (body == null)
                {
                    return;
                }
                // -1 means no matching buff was found, and then nothing is added on either path.
                var buff = LunarRuinBuff();
                if ((int)buff == -1)
                {
                    return;
                }

                var duration = LunarRuinDuration();
                // Captured only for the first log message.
                var stacksBefore = body.GetBuffCount(buff);

                // 主路径：直接走原版 DotController 的 DotIndex.LunarRuin，再刷满已有层的剩余时间。
                // 兜底：InflictDot 走不通再退回 body.AddTimedBuff（+ 补刷计时）。
                if (InflictLunarRuin(damageInfo, victim, duration))
                {
                    // The refresh runs after InflictDot, so older stacks are reset to the same
                    // full duration as the new one.
                    var refreshed = RefreshDotStacks(victim, duration);
                    RefreshBuff(body, buff, duration); // 顺手把 timedBuffs 里的也对齐（LunarRuin 一般不走这里，但无害）
                    if (!_fallbackLogged)
                    {
                        _fallbackLogged = true;
                        Log(BepInEx.Logging.LogLevel.Info,
                            "落雷：毁灭之月已按原版 DoT 路径挂上（inflictor=" + inflictor.name + "，挂前 " + stacksBefore +
                            " 层 → 挂后 " + body.GetBuffCount(buff) + " 层，刷新 " + refreshed + " 层剩余时间为 " +
                            duration.ToString("0.#") + "s）。");
                    }
                }
                else
                {
                    if (!_fallbackLogged)
                    {
                        _fallbackLogged = true;
                        Log(BepInEx.Logging.LogLevel.Warning,
                            "父之激光落雷：DoT 路径不可用，退回 AddTimedBuff 补挂毁灭之月。");
                    }
                    // Adds a timed buff directly, then resets matching timed-buff entries to the
                    // full duration.
                    body.AddTimedBuff(buff, duration);
                    RefreshBuff(body, buff, duration);
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "毁灭之月补挂异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 走原版 DoT 路径挂一层「毁灭之月」（DotController.InflictDot，DotIndex.LunarRuin，伤害倍率 1）。
        /// </summary>
        private static bool InflictLunarRuin(DamageInfo damageInfo, GameObject victim, float duration)
        {
            if (damageInfo == null || victim == null)
            {
                return false;
            }

            // Uses the hit's attacker as the DoT owner and the configured duration, with a damage
            // multiplier of 1.
            DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox,
                DotController.DotIndex.LunarRuin, duration, 1f);
            // Returns true whenever the call is made; an exception from InflictDot propagates to
            // the hit postfix's catch block.
            return true;
        }

        /// <summary>_lunarRuinDuration</summary>
        private static float LunarRuinDuration()
        {
            var value = _lunarRuinDuration != null ? _lunarRuinDuration.Value : DefaultLunarRuinDuration;
            // Non-positive values become the 5 s default.
            return value > 0f ? value : DefaultLunarRuinDuration;
        }

        /// <summary>_refreshLunarRuin</summary>
        private static bool RefreshLunarRuin()
        {
            // An unbound entry counts as on.
            return _refreshLunarRuin == null || _refreshLunarRuin.Value;
        }

        /// <summary>
        /// 把目标身上所有「毁灭之月」DoT 层的剩余时间刷满（<c>DotStack.timer</c> / <c>totalDuration</c> 设回 <paramref name="duration"/>）。
        /// 列表项改完再写回 <c>dotStackList</c>。用反射（DotController.DotStack 是嵌套类型）。
        /// 返回被刷新的层数。
        /// </summary>
        private static int RefreshDotStacks(GameObject victim, float duration)
        {
            // These fields are required; totalDuration is optional and is set only when it exists.
            if (!RefreshLunarRuin() || victim == null || DotStackListField == null || StackDotIndexField == null ||
                StackTimerField == null)
            {
                return 0;
            }

            try
            {
                // With no DotController on the victim, there are no stacks to refresh.
                var controller = DotController.FindDotController(victim);
                if (controller == null)
                {
                    return 0;
                }

                // Cast to the non-generic IList because the element type is the nested DotStack.
                var list = DotStackListField.GetValue(controller) as IList;
                if (list == null)
                {
                    return 0;
                }

                var refreshed = 0;
                for (var i = 0; i < list.Count; i++)
                {
                    var stack = list[i];
                    if (stack == null)
                    {
                        continue;
                    }
                    var index = StackDotIndexField.GetValue(stack);
                    // Only LunarRuin stacks are reset; other DoTs on the victim keep their timers.
                    if (!(index is DotController.DotIndex) || (DotController.DotIndex)index != DotController.DotIndex.LunarRuin)
                    {
                        continue;
                    }
                    // For example, a stack with 1.2 s left gets its timer set back to 5 when
                    // duration is 5.
                    StackTimerField.SetValue(stack, duration);
                    if (StackTotalDurationField != null)
                    {
                        StackTotalDurationField.SetValue(stack, duration);
                    }
                    // Writing the element back matters if DotStack is a value type, since list[i]
                    // returns a boxed copy; for a class it changes nothing.
                    list[i] = stack;
                    refreshed++;
                }

                return refreshed;
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "毁灭之月 DoT 计时刷新异常（已忽略）：" + e.GetType().Name + " " +
                                      e.Message);
            }

            return 0;
        }

        /// <summary>
        /// 把目标身上 <c>timedBuffs</c> 列表里的「毁灭之月」条目的剩余时间刷满（<c>timer</c> / <c>totalDuration</c> 设回 <paramref name="duration"/>）。
        /// DoT 路径下 timedBuffs 里未必有对应条目 —— 所以这里多半刷不到，但无害。返回被刷新的层数。结构体条目也得写回。
        /// </summary>
        private static int RefreshBuff(CharacterBody body, BuffIndex buff, float duration)
        {
            if (!RefreshLunarRuin() || body == null || TimedBuffsField == null || (int)buff == -1)
            {
                return 0;
            }

            var refreshed = 0;
            try
            {
                var list = TimedBuffsField.GetValue(body) as IList; // 内部类型：按 IList 走
                if (list == null)
                {
                    return 0;
                }
                for (var i = 0; i < list.Count; i++)
                {
                    var entry = list[i];
                    if (entry == null)
                    {
                        continue;
                    }
                    var type = entry.GetType();
                    // Fields are looked up from each entry's runtime type, because the element
                    // type is not referenced directly.
                    var buffField = type.GetField("buffIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var timerField = type.GetField("timer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (buffField == null || timerField == null)
                    {
                        // If an entry lacks the expected fields, the whole scan stops instead of
                        // skipping that entry.
                        break;
                    }
                    var id = buffField.GetValue(entry);
                    // Only entries for the given buff are changed.
                    if (id is BuffIndex && (BuffIndex)id == buff)
                    {
                        timerField.SetValue(entry, duration);
                        var totalField = type.GetField("totalDuration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (totalField != null)
                        {
                            totalField.SetValue(entry, duration);
                        }
                        // Puts the modified boxed entry back into the list.
                        list[i] = entry;
                        refreshed++;
                    }
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "毁灭之月计时刷新异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            return refreshed;
        }

        /// <summary>
        /// 找原版「毁灭之月」（LunarRuin）buff：配置了 buff 名就按名匹配；没配置 / 没匹配到就退而求其次
        /// 用名字里带 ruin 的；最后实在没有就放弃补挂。
        /// </summary>
        private static BuffIndex LunarRuinBuff()
        {
            if (_buffLookedUp)
            {
                return _lunarRuinBuff;
            }
            _buffLookedUp = true;
            try
            {
                // An unbound entry uses the default name.
                var preferred = _lunarRuinBuffName != null ? _lunarRuinBuffName.Value : "LunarRuin";
                var fallback = (BuffIndex)(-1);
                var candidates = "";
                // Read as a static field of BuffCatalog. A null array returns -1, and because
                // _buffLookedUp is already set, no later call retries.
                var defs = BuffDefsField != null ? BuffDefsField.GetValue(null) as BuffDef[] : null;
                if (defs == null)
                {
                    return _lunarRuinBuff;
                }
                foreach (var def in defs)
                {
                    if (def == null || string.IsNullOrEmpty(def.name))
                    {
                        continue;
                    }
                    var lower = def.name.ToLowerInvariant();
                    // Only names containing "ruin" or "lunar" are considered; these are also
                    // collected in candidates for the log line.
                    if (lower.IndexOf("ruin", StringComparison.Ordinal) < 0 && lower.IndexOf("lunar", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    candidates += def.name + "(#" + (int)def.buffIndex + ") ";
                    // A case-insensitive substring match on the preferred name wins at once and
                    // ends the loop.
                    if (!string.IsNullOrEmpty(preferred) && def.name.IndexOf(preferred, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _lunarRuinBuff = def.buffIndex;
                        break;
                    }
                    // Otherwise the first candidate containing "ruin" is kept as the fallback. A
                    // name containing only "lunar" is listed but never chosen.
                    if ((int)fallback == -1 && lower.IndexOf("ruin", StringComparison.Ordinal) >= 0)
                    {
                        fallback = def.buffIndex;
                    }
                }
                // The fallback applies only when no preferred match was found.
                if ((int)_lunarRuinBuff == -1)
                {
                    _lunarRuinBuff = fallback;
                }
                Log(BepInEx.Logging.LogLevel.Info, "父之激光落雷：毁灭之月 buff 查到「" + ((int)_lunarRuinBuff != -1 ? ((int)_lunarRuinBuff).ToString() : "没找到") + "」，候选：" + (candidates.Length > 0 ? candidates : "（无）") + "。");
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "毁灭之月 buff 查找异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            return _lunarRuinBuff;
        }

        private static void FireWithProc(FireProjectileInfo info)
        {
            // procCoefficient lives on the shared prefab, so it is overwritten just for this call
            // and restored in the finally block.
            var projectile = _childProjectilePrefab.GetComponent<ProjectileController>();
            var originalProc = 1f;
            var hasProc = false;
            if (projectile != null)
            {
                originalProc = projectile.procCoefficient;
                projectile.procCoefficient = ProcCoefficient();
                hasProc = true;
            }

            var originalName = _childProjectilePrefab.name;
            // The marker name is what ProcessHitEnemyPostfix looks for in the hit's inflictor.
            _childProjectilePrefab.name = OurStrikeProjectileName;
            try
            {
                // A null ProjectileManager.instance throws here, and the public callers catch and
                // log the exception.
                ProjectileManager.instance.FireProjectile(info);
            }
            finally
            {
                // The restore runs even if firing throws, so the stakes' own lightning keeps its
                // name and proc coefficient.
                _childProjectilePrefab.name = originalName;
                if (hasProc)
                {
                    projectile.procCoefficient = originalProc;
                }
            }
        }

        /// <summary>任何一个 LunarStake 进入时也抄一次预制体。</summary>
        private static void StakeOnEnterPrefix(object __instance)
        {
            try
            {
                // Does nothing once a prefab is cached, so the first successful source wins.
                if (_childProjectilePrefab != null || __instance == null || ProjectilePrefabField == null)
                {
                    return;
                }
                CacheFromPrefab(ProjectilePrefabField.GetValue(__instance) as GameObject);
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "落雷预制体缓存异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>缓存落雷预制体（缺省时依次：射弹目录里找 LunarStakesLightningController.childProjectilePrefab → 角色身上的 LunarStake 现扫）。</summary>
        private static void TryCache(CharacterBody body)
        {
            // Once cached, the prefab is never looked up again.
            if (_childProjectilePrefab != null)
            {
                return;
            }

            // 1) 射弹目录。
            try
            {
                // Scans every registered projectile; the first one whose lightning controller
                // yields a child prefab is used.
                var prefabs = ProjectilePrefabsGetter != null
                    ? ProjectilePrefabsGetter.GetValue(null) as GameObject[]
                    : null;
                if (prefabs != null)
                {
                    foreach (var prefab in prefabs)
                    {
                        if (CacheFromPrefab(prefab))
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "落雷预制体（射弹目录）查找异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }

            // 2) 角色身上的月之尖桩（只试一次）。
            if (_cacheTried || body == null || LunarStakeType == null)
            {
                return;
            }
            // Marked before the scan, so a failed scan is not repeated for later bodies.
            _cacheTried = true;
            try
            {
                foreach (var component in body.GetComponentsInChildren(LunarStakeType, true))
                {
                    if (component == null || ProjectilePrefabField == null)
                    {
                        continue;
                    }
                    if (CacheFromPrefab(ProjectilePrefabField.GetValue(component) as GameObject))
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "落雷预制体查找异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 从某个预制体（月之尖桩的 LunarSpikes 那一颗）的 LunarStakesLightningController 上抄出
        /// childProjectilePrefab（落雷）和 childDamageCoefficient。
        /// </summary>
        private static bool CacheFromPrefab(GameObject prefab)
        {
            // Returns false without touching the cache whenever a step finds nothing, so callers
            // can move on to the next prefab.
            if (prefab == null || ChildPrefabField == null)
            {
                return false;
            }
            var controller = prefab.GetComponent<LunarStakesLightningController>();
            if (controller == null)
            {
                return false;
            }
            var child = ChildPrefabField.GetValue(controller) as GameObject;
            if (child == null)
            {
                return false;
            }
            _childProjectilePrefab = child;
            if (ChildDamageField != null)
            {
                // Unboxes the field value as a float.
                _childDamageCoefficient = (float)ChildDamageField.GetValue(controller);
            }

            Log(BepInEx.Logging.LogLevel.Info, "父之激光落雷：已取得落雷预制体「" + child.name + "」（来源射弹「" + prefab.name + "」上的 LunarStakesLightningController，childDamageCoefficient=" + _childDamageCoefficient.ToString("0.###") + "，本次伤害倍率=" + DamageCoefficient().ToString("0.###") + "，触发系数=" + ProcCoefficient().ToString("0.###") + "）。");
            return true;
        }

        /// <summary>落雷的触发系数（procCoefficient）。</summary>
        private static float ProcCoefficient()
        {
            // An unbound entry uses 0, meaning strikes trigger no item effects.
            return _procCoefficient != null ? _procCoefficient.Value : DefaultProcCoefficient;
        }

        /// <summary>落雷伤害倍率。</summary>
        private static float DamageCoefficient()
        {
            var coefficient = _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient;
            // Any positive value is used as is; 0 or below switches to automatic mode.
            if (coefficient > 0f)
            {
                return coefficient;
            }

            // 自动：月之尖桩的技能倍率 × 落雷自身的 childDamageCoefficient（原版比例）。
            var spikes = 1f;
            if (SpikesDamageField != null)
            {
                try
                {
                    // Read as a static field; if the read fails, the spike coefficient falls back
                    // to 1.
                    spikes = (float)SpikesDamageField.GetValue(null);
                }
                catch (Exception)
                {
                    spikes = DefaultDamageCoefficient;
                }
            }

            // Before any prefab is cached, _childDamageCoefficient is 1, so the result equals the
            // spike coefficient alone.
            return spikes * _childDamageCoefficient;
        }

        // ---------- 找目标 ----------

        /// <summary>在身边半径内找一个最近的敌人（只取 HurtBox 用于定位，伤害走射弹）。</summary>
        private static HurtBox FindNearest(CharacterBody body)
        {
            // Searches the caster's enemy teams from the body's core, within Radius(), with no
            // line-of-sight requirement.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = false,
                searchOrigin = body.corePosition,
                maxDistanceFilter = Radius(),
                sortMode = BullseyeSearch.SortMode.Distance
            };
            // Results are sorted nearest first, so the first non-null hurt box is the nearest one.
            search.RefreshCandidates();
            foreach (var hurtBox in search.GetResults())
            {
                if (hurtBox != null)
                {
                    return hurtBox;
                }
            }

            return null;
        }

        // ---------- 反射小工具 ----------

        /// <summary>EntityState.isAuthority（权威端才跑状态机）。</summary>
        private static bool IsAuthority(object instance)
        {
            if (IsAuthorityGetter == null)
            {
                return true;
            }
            var value = IsAuthorityGetter.Invoke(instance, null);
            return !(value is bool) || (bool)value;
        }

        /// <summary>EntityState.fixedAge（本状态已过多久）。</summary>
        private static float FixedAge(object instance)
        {
            if (FixedAgeGetter == null)
            {
                return 0f;
            }
            var value = FixedAgeGetter.Invoke(instance, null);
            return value is float ? (float)value : 0f;
        }

        /// <summary>
        /// Drops messages silently until Init has set _log.
        /// </summary>
        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
