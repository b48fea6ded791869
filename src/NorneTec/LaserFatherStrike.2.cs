/*
 * Adds periodic lightning strikes to the False Son laser charge state through Harmony patches. The
 * OnEnter postfix resets a shared next-strike time and may strike at once, and the FixedUpdate
 * postfix strikes whenever the state's fixedAge reaches that time. Each strike takes the nearest
 * enemy inside the radius and fires a child projectile prefab at its feet; the prefab is read by
 * reflection from a LunarStakesLightningController and is temporarily renamed and edited only for
 * the fire call. A ProcessHitEnemy postfix recognises the strike by that temporary name and adds a
 * LunarRuin DoT, or a timed buff. Before Init binds the config, every getter uses the built-in
 * defaults, except AddBuffFallback, which reads false.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.FalseSon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 「父之激光」FalseSon.LaserFatherCharged 期间，每隔一段时间在最近的敌人脚下劈一道落雷，
    /// 效果和「月之尖桩」命中目标后降下的落雷一致：
    ///   - 补丁挂在 LaserFatherCharged 自己的 OnEnter / FixedUpdate 上；
    ///   - 落雷预制体读的是射弹预制体上 LunarStakesLightningController 的
    ///     childProjectilePrefab，先翻 ProjectileCatalog，取不到时再读月之刺状态的 projectilePrefab；
    ///   - 伤害系数：配了正值就用配置值；配 0（自动）时用
    ///     LunarSpikes.damageCoefficient × 落雷自身的 childDamageCoefficient。
    /// 只在服务端的那一份上动作（落雷用服务端的预制体生成），多机环境下不会重复开火。
    /// </summary>
    public static class LaserFatherStrike
    {
        /// <summary>
        /// Config section shared by every entry bound in Init.
        /// </summary>
        private const string Section = "FalseSon";
        /// <summary>
        /// These defaults serve as Bind defaults and as fallbacks when an entry is unbound. For
        /// interval, radius and ruin duration they also apply when the configured value is zero or
        /// negative.
        /// </summary>
        private const float DefaultInterval = 1.5f;
        private const float DefaultDamageCoefficient = 1f;
        private const float DefaultProcCoefficient = 0f;
        private const float DefaultLunarRuinDuration = 5f;
        // 发射时临时给落雷预制体改成这个名字，ProcessHitEnemy 的后置补丁按 inflictor 的名字
        // 认出这道落雷，再补挂「毁灭之月」。
        private const string OurStrikeProjectileName = "SST_LaserStrikeLightning";
        /// <summary>
        /// Search radius in metres for FindNearest. It is also the fallback when the configured
        /// radius is zero or negative.
        /// </summary>
        private const float DefaultRadius = 60f;

        /// <summary>
        /// Patch checks this once, and patches nothing when it is off. The strike and hit postfixes
        /// also check it on every call. Turning it off later stops strikes, but turning it on after
        /// Patch has run adds no patches.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<float> _interval;
        private static BepInEx.Configuration.ConfigEntry<float> _radius;
        /// <summary>
        /// A positive value is used as is. Zero or a negative value selects the automatic formula
        /// in DamageCoefficient.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> _damageCoefficient;
        /// <summary>
        /// Written onto the prefab's ProjectileController only for the span of the fire call, with
        /// no range check.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> _procCoefficient;
        /// <summary>
        /// Chooses between FireWithLunarRuin and a plain FireWithProc in TryStrike.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _applyLunarRuin;
        // 毁灭之月 buff 的资源名（名字对不上时退而求其次用名字里带 ruin 的 buff）。
        private static BepInEx.Configuration.ConfigEntry<string> _lunarRuinBuffName;
        // 落雷命中某个敌人时，是否给目标补挂一层「毁灭之月」。
        private static BepInEx.Configuration.ConfigEntry<bool> _addBuffFallback;
        private static BepInEx.Configuration.ConfigEntry<float> _lunarRuinDuration;
        // 每挂一层毁灭之月，把目标身上已有那几层的计时一起刷满。
        // 只在退回到 AddTimedBuff 那条路的时候生效；DoT 路径不需要这一步。
        private static BepInEx.Configuration.ConfigEntry<bool> _refreshLunarRuin;
        // 是否在「父之激光」起手那一刻（LaserFatherCharged.OnEnter）立刻先劈一道落雷，
        // 然后再按 _interval 每隔一段时间劈一次。关掉时，要等喷满第一个 _interval 才会出现落雷。
        private static BepInEx.Configuration.ConfigEntry<bool> _strikeOnEnter;

        /// <summary>
        /// Set before the scan starts, so the BuffCatalog lookup runs only once, even when it fails
        /// or throws. A miss then stays cached as -1.
        /// </summary>
        private static bool _buffLookedUp;
        private static ManualLogSource _log;
        /// <summary>
        /// Filled by CacheFromPrefab from the catalog scan, the component scan or the LunarStake
        /// OnEnter prefix. Once set it is never cleared. Every strike fires from this one shared
        /// prefab and briefly modifies it.
        /// </summary>
        private static GameObject _childProjectilePrefab;
        /// <summary>
        /// Limits the component scan in TryCache to a single attempt. The catalog scan, by
        /// contrast, repeats on every strike until a prefab is found.
        /// </summary>
        private static bool _cacheTried;
        /// <summary>
        /// Shared by both branches of ProcessHitEnemyPostfix, so only the first recognised hit is
        /// logged, whichever path it took.
        /// </summary>
        private static bool _fallbackLogged;
        /// <summary>
        /// Static, so one value serves every LaserFatherCharged instance. Each OnEnter resets it,
        /// and it is compared with the fixedAge of whichever instance is updating.
        /// </summary>
        private static float _nextStrikeAge = DefaultInterval;
        // 从射弹预制体这条路读到的 LunarStakesLightningController.childDamageCoefficient，
        // 保留默认值 1，读到了再覆盖。
        private static float _childDamageCoefficient = 1f;

        /// <summary>
        /// These reflection handles resolve to null when the named type or member is absent. Each
        /// use checks for null and skips that step.
        /// </summary>
        private static readonly Type LunarStakeType = AccessTools.TypeByName("EntityStates.FalseSon.LunarStake");
        private static readonly FieldInfo ProjectilePrefabField = AccessTools.Field(typeof(LunarSpikes), "projectilePrefab");
        private static readonly FieldInfo ChildPrefabField = AccessTools.Field(typeof(LunarStakesLightningController), "childProjectilePrefab");
        private static readonly FieldInfo ChildDamageField = AccessTools.Field(typeof(LunarStakesLightningController), "childDamageCoefficient");
        private static readonly FieldInfo SpikesDamageField = AccessTools.Field(typeof(LunarSpikes), "damageCoefficient");
        private static readonly FieldInfo ProjectilePrefabsGetter = AccessTools.Field(typeof(ProjectileCatalog), "projectilePrefabs");
        // 毁灭之月 buff 的定位走 BuffCatalog.buffDefs（静态数组）。
        private static RoR2.BuffIndex _lunarRuinBuff = unchecked((RoR2.BuffIndex)(-1));
        private static readonly FieldInfo BuffDefsField = AccessTools.Field(typeof(RoR2.BuffCatalog), "buffDefs");
        // 用来刷新目标身上毁灭之月那几条计时（timer / totalDuration）。
        private static readonly FieldInfo TimedBuffsField = AccessTools.Field(typeof(RoR2.CharacterBody), "timedBuffs");
        private static readonly MethodInfo CharacterBodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        private static readonly MethodInfo IsAuthorityGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "isAuthority");
        /// <summary>
        /// Drives the strike timer. If it cannot be resolved, FixedAge returns 0, and only the
        /// on-enter strike can ever fire.
        /// </summary>
        private static readonly MethodInfo FixedAgeGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "fixedAge");

        /// <summary>
        /// Stores the logger and binds every entry. Call it before Patch so Patch sees the
        /// configured enabled flag rather than the unbound default.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg, ManualLogSource logger)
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
                "每挂一层毁灭之月时，把目标身上已有那几层的剩余时间一起刷满（只在退回 AddTimedBuff 那条路时生效；DoT 路径由原版 resetTimerOnAdd 负责刷新）。");
            _strikeOnEnter = cfg.Bind(Section, "LaserFatherStrikeOnEnter", true,
                "「父之激光」喷吐开始的那一瞬间，是否立刻先劈一道落雷。");
        }

        /// <summary>
        /// Builds the tag from the interval, with up to two decimals, and the radius rounded to
        /// whole metres. For example, 1.5 and 60 give "1.5s/60m", and an interval of 2 prints as
        /// "2s".
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [父之激光落雷:关]";
            return " [父之激光落雷:每 " + Interval().ToString("0.##") + "s/" + Radius().ToString("0") + "m]";
        }

        /// <summary>
        /// An unbound entry counts as enabled.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Example: an interval of 0 or -2 becomes 1.5, while 0.5 stays 0.5. Radius follows the
        /// same rule with 60.
        /// </summary>
        private static float Interval() { float v = _interval != null ? _interval.Value : DefaultInterval; return v > 0f ? v : DefaultInterval; }
        private static float Radius() { float v = _radius != null ? _radius.Value : DefaultRadius; return v > 0f ? v : DefaultRadius; }

        /// <summary>
        /// Adds postfixes to LaserFatherCharged OnEnter and FixedUpdate, a postfix to
        /// ProcessHitEnemy, and a prefix to LunarStake OnEnter.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "父之激光落雷：按配置关闭。");
                return;
            }

            MethodInfo chargeEnter = AccessTools.Method(typeof(LaserFatherCharged), "OnEnter");
            MethodInfo fixedUpdate = AccessTools.Method(typeof(LaserFatherCharged), "FixedUpdate");
            // Returning here skips every later patch as well, including the hit postfix and the
            // stake prefix.
            if (chargeEnter == null || fixedUpdate == null)
            {
                Log(LogLevel.Error, "父之激光落雷补丁失败：取不到 LaserFatherCharged.OnEnter / FixedUpdate。");
                return;
            }

            harmony.Patch(chargeEnter, null, new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), "ChargeOnEnterPostfix")));
            harmony.Patch(fixedUpdate, null, new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), "ChargeFixedUpdatePostfix")));

            // 落雷命中时补挂「毁灭之月」。
            MethodInfo processHit = AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy");
            // Without this patch, strikes still fire and can still carry the LunarRuin damage
            // type. Only the extra DoT or buff on hit is lost.
            if (processHit != null)
            {
                harmony.Patch(processHit, null, new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), "ProcessHitEnemyPostfix")));
                Log(LogLevel.Info, "补丁已挂载：GlobalEventManager.ProcessHitEnemy <- ProcessHitEnemyPostfix（落雷命中补挂毁灭之月）");
            }
            else
            {
                Log(LogLevel.Warning, "父之激光落雷：取不到 GlobalEventManager.ProcessHitEnemy，补挂毁灭之月不可用。");
            }

            // 月之刺起手时顺手缓存落雷预制体。
            if (LunarStakeType != null)
            {
                // This prefix is optional. When the type or method is missing, the prefab still
                // comes from the catalog or component scan in TryCache.
                MethodInfo stakeEnter = AccessTools.Method(LunarStakeType, "OnEnter");
                if (stakeEnter != null)
                {
                    harmony.Patch(stakeEnter, new HarmonyMethod(AccessTools.Method(typeof(LaserFatherStrike), "StakeOnEnterPrefix")));
                }
            }

            Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherCharged.OnEnter / FixedUpdate（每 " + Interval().ToString("0.##") + "s 在 " + Radius().ToString("0") + "m 内最近敌人脚下劈落雷）");
        }

        /// <summary>
        /// Resets the shared timer before the on-enter check, so the first periodic strike comes
        /// one interval after entry even when the on-enter strike is off. Example with a 1.5 s
        /// interval: strikes at 0 (if enabled), 1.5, 3.0 and so on. TryStrike's own checks keep
        /// this strike server-only.
        /// </summary>
        private static void ChargeOnEnterPostfix(object __instance)
        {
            // 重置下一次落雷的时刻：从起手开始每隔 _interval 劈一次。
            _nextStrikeAge = Interval();

            // Unbound counts as on.
            if (!StrikeOnEnter()) return;
            try
            {
                if (TryStrike(__instance))
                {
                    Log(LogLevel.Info, "父之激光落雷（起手）：喷吐一开始就劈了第一道。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "父之激光落雷（起手）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool StrikeOnEnter()
        {
            return _strikeOnEnter == null || _strikeOnEnter.Value;
        }

        /// <summary>
        /// Fires at most one strike per FixedUpdate call. If fixedAge jumps from 1.4 to 4.6, this
        /// tick strikes and moves the next time to 3.0, which has already passed. The next two
        /// ticks therefore strike again, moving it to 4.5 and then 6.0.
        /// </summary>
        private static void ChargeFixedUpdatePostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || !UnityEngine.Networking.NetworkServer.active) return;
                // A strike is due once fixedAge is equal to or greater than the scheduled time.
                if (FixedAge(__instance) < _nextStrikeAge) return;

                // Advancing from the scheduled time, not from the current age, keeps strikes on
                // multiples of the interval even when a tick lands late.
                _nextStrikeAge = _nextStrikeAge + Interval();
                TryStrike(__instance);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "父之激光落雷异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true once the fire call has been made. It returns false when not on the server,
        /// when disabled, or when there is no body, no prefab or no enemy within the radius. Any
        /// exception is logged and also returns false.
        /// </summary>
        private static bool TryStrike(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || !UnityEngine.Networking.NetworkServer.active) return false;

                CharacterBody body = (CharacterBodyGetter != null ? CharacterBodyGetter.Invoke(__instance, null) : null) as CharacterBody;
                if (body == null) return false;

                // The prefab cache is filled lazily here, at the first strike that needs it.
                TryCache(body);
                if (_childProjectilePrefab == null) return false;

                HurtBox target = FindNearest(body);
                if (target == null || target.healthComponent == null || target.healthComponent.body == null) return false;
                CharacterBody victim = target.healthComponent.body;

                // Example: body.damage 12 times a coefficient of 1 gives 12.
                float damage = body.damage * DamageCoefficient();
                // Spawns at the victim's foot position with no rotation and no force. Crit is
                // rolled separately for each strike.
                FireProjectileInfo info = new FireProjectileInfo
                {
                    projectilePrefab = _childProjectilePrefab,
                    position = victim.footPosition,
                    rotation = Quaternion.identity,
                    owner = body.gameObject,
                    damage = damage,
                    crit = body.RollCrit(),
                    force = 0f,
                    damageColorIndex = RoR2.DamageColorIndex.Default,
                    target = victim.gameObject,
                };

                if (ApplyLunarRuin()) FireWithLunarRuin(info);
                else FireWithProc(info);
                return true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "父之激光落雷异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        private static bool ApplyLunarRuin() { return _applyLunarRuin == null || _applyLunarRuin.Value; }
        private static bool AddBuffFallback() { return _addBuffFallback != null && _addBuffFallback.Value; }

        // 发射前给射弹预制体上的 ProjectileDamage.damageType 临时加上 LunarRuin 位，
        // 发射后立刻还原，不把预制体持久改掉。
        private static void FireWithLunarRuin(RoR2.Projectile.FireProjectileInfo info)
        {
            // Without a ProjectileDamage component, the shot fires with the prefab's own damage
            // type.
            RoR2.Projectile.ProjectileDamage pd = _childProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileDamage>();
            DamageTypeCombo oldType = (DamageTypeCombo)DamageType.Generic;
            bool patched = false;
            if (pd != null)
            {
                oldType = pd.damageType;
                // The bitwise OR keeps every flag already on the prefab and only adds LunarRuin.
                pd.damageType = oldType | (DamageTypeCombo)DamageType.LunarRuin;
                patched = true;
            }
            // FireWithProc restores the name and proc coefficient in its own finally block before
            // this one restores the damage type. The finally blocks keep an exception from leaving
            // the shared prefab modified for every later use.
            try
            {
                FireWithProc(info);
            }
            finally
            {
                // The restore writes back the whole saved DamageTypeCombo, so every part of the
                // combo is carried back.
                if (patched) pd.damageType = oldType;
            }
        }

        // 命中后补挂「毁灭之月」：只挂在本次命中的 victim 身上，不改任何预制体。
        // inflictor 是落雷的克隆体，名字是 "<预制体名>(Clone)"，按包含本模块的标记名来识别。
        private static void ProcessHitEnemyPostfix(DamageInfo damageInfo, GameObject victim)
        {
            // Runs for every hit processed in the game, so the cheap checks come first.
            // AddBuffFallback reads false when unbound, so nothing happens before Init.
            try
            {
                if (!IsEnabled || !AddBuffFallback() || damageInfo == null || victim == null) return;
                GameObject inflictor = damageInfo.inflictor;
                // Uses a case-insensitive substring match on the inflictor's name. Any object
                // whose name contains the marker passes.
                if (inflictor == null || inflictor.name.IndexOf(OurStrikeProjectileName, StringComparison.OrdinalIgnoreCase) < 0) return;

                CharacterBody body = victim.GetComponent<CharacterBody>();
                if (body == null) return;

                RoR2.BuffIndex buff = LunarRuinBuff();
                if (buff == unchecked((RoR2.BuffIndex)(-1))) return;  // 找不到毁灭之月就不挂，别硬补一个别的 buff 冒充

                float duration = LunarRuinDuration();
                // This count is used only in the log message.
                int before = body.GetBuffCount(buff);

                // 走原版 DotController 的 LunarRuin DoT。
                if (InflictLunarRuin(damageInfo, victim, duration))
                {
                    if (!_fallbackLogged)
                    {
                        _fallbackLogged = true;
                        Log(LogLevel.Info, "父之激光落雷：毁灭之月已按原版 DoT 路径挂上（inflictor=" + inflictor.name + "，挂前 " + before + " 层 → 挂后 " + body.GetBuffCount(buff) + " 层）。");
                    }
                }
                else
                {
                    // 兜底：退回 AddTimedBuff，挂 lunarRuinDuration 秒。
                    if (!_fallbackLogged)
                    {
                        _fallbackLogged = true;
                        Log(LogLevel.Warning, "父之激光落雷：DoT 路径不可用，退回 AddTimedBuff 补挂毁灭之月。");
                    }
                    // AddTimedBuff adds the new stack first, then RefreshBuff resets every stack
                    // of that buff, the new one included, to the duration. Example: stacks with 1
                    // s and 3 s left, plus a new 5 s stack, all end up at 5 s.
                    body.AddTimedBuff(buff, duration);
                    RefreshBuff(body, buff, duration);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "毁灭之月补挂异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 挂上一层 LunarRuin DoT。返回 false 表示参数不全（调用方退回 AddTimedBuff 兜底）。
        private static bool InflictLunarRuin(DamageInfo damageInfo, GameObject victim, float duration)
        {
            // Passes the attacker and inflictedHurtbox from damageInfo, with the LunarRuin dot
            // index and the configured duration. It reports false only for null inputs.
            if (damageInfo == null || victim == null) return false;
            RoR2.DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, RoR2.DotController.DotIndex.LunarRuin, duration);
            return true;
        }

        private static float LunarRuinDuration()
        {
            // Zero or a negative value falls back to 5 seconds.
            float v = _lunarRuinDuration != null ? _lunarRuinDuration.Value : DefaultLunarRuinDuration;
            return v > 0f ? v : DefaultLunarRuinDuration;
        }

        private static bool RefreshLunarRuin() { return _refreshLunarRuin == null || _refreshLunarRuin.Value; }

        // 把目标身上这个 buff 的所有计时条目的剩余时间一起刷成 duration（timer 与 totalDuration 都刷）。
        private static int RefreshBuff(CharacterBody body, RoR2.BuffIndex buff, float duration)
        {
            // Returns how many slots were refreshed. It returns 0 when refreshing is off, a handle
            // is missing or the buff sentinel is -1.
            if (!RefreshLunarRuin() || body == null || TimedBuffsField == null || buff == unchecked((RoR2.BuffIndex)(-1))) return 0;
            int refreshed = 0;
            try
            {
                IList slots = TimedBuffsField.GetValue(body) as IList;
                if (slots == null) return 0;
                for (int i = 0; i < slots.Count; i++)
                {
                    object slot = slots[i];
                    if (slot == null) continue;
                    // Fields are looked up by name on each entry's runtime type, public or
                    // non-public.
                    FieldInfo bf = slot.GetType().GetField("buffIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo tf = slot.GetType().GetField("timer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Stops the whole loop if an entry type lacks either field, since the other
                    // entries share the list's element type.
                    if (bf == null || tf == null) break;
                    object bv = bf.GetValue(slot);
                    if (bv is RoR2.BuffIndex && (RoR2.BuffIndex)bv == buff)
                    {
                        tf.SetValue(slot, duration);
                        FieldInfo df = slot.GetType().GetField("totalDuration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (df != null) df.SetValue(slot, duration);
                        // Writing the entry back is needed if the entries are structs. Otherwise
                        // the changes would stay on a boxed copy and the list would be left
                        // unchanged.
                        slots[i] = slot;
                        refreshed++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "毁灭之月计时刷新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            return refreshed;
        }

        private static RoR2.BuffIndex LunarRuinBuff()
        {
            // Later calls return the cached index without scanning again.
            if (_buffLookedUp) return _lunarRuinBuff;
            _buffLookedUp = true;

            try
            {
                string wanted = _lunarRuinBuffName != null ? _lunarRuinBuffName.Value : "LunarRuin";
                RoR2.BuffIndex fallback = unchecked((RoR2.BuffIndex)(-1));
                string candidates = "";
                RoR2.BuffDef[] defs = BuffDefsField != null ? BuffDefsField.GetValue(null) as RoR2.BuffDef[] : null;
                // Returning here still leaves _buffLookedUp set, so every later call also returns
                // -1.
                if (defs == null) return unchecked((RoR2.BuffIndex)(-1));
                foreach (RoR2.BuffDef def in defs)
                {
                    if (def == null || string.IsNullOrEmpty(def.name)) continue;
                    string low = def.name.ToLowerInvariant();
                    // Only names containing "ruin" or "lunar" are considered, and only those names
                    // are listed in the candidate log.
                    if (low.IndexOf("ruin", StringComparison.Ordinal) < 0 && low.IndexOf("lunar", StringComparison.Ordinal) < 0) continue;
                    candidates = candidates + def.name + "(#" + (int)def.buffIndex + ") ";
                    // The first definition whose name contains the configured name, ignoring case,
                    // wins and ends the scan. An empty configured name skips this test, so the
                    // fallback decides.
                    if (wanted != null && wanted.Length > 0 && def.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _lunarRuinBuff = def.buffIndex;
                        break;
                    }
                    // Keeps the first "ruin" name as the fallback, used only when no name matches
                    // the configured one.
                    if ((int)fallback == -1 && low.IndexOf("ruin", StringComparison.Ordinal) >= 0)
                    {
                        fallback = def.buffIndex;
                    }
                }
                if ((int)_lunarRuinBuff == -1) _lunarRuinBuff = fallback;
                Log(LogLevel.Info, "父之激光落雷：毁灭之月 buff 查到「" + ((int)_lunarRuinBuff != -1 ? ((int)_lunarRuinBuff).ToString() : "没找到") + "」，候选：" + (candidates.Length > 0 ? candidates : "（无）") + "。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "毁灭之月 buff 查找异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            return _lunarRuinBuff;
        }

        private static void FireWithProc(RoR2.Projectile.FireProjectileInfo info)
        {
            // With no ProjectileController, the proc coefficient is left as on the prefab, and
            // only the rename applies.
            ProjectileController projCtrl = _childProjectilePrefab.GetComponent<ProjectileController>();
            float oldProc = 1f;
            bool patched = false;
            if (projCtrl != null)
            {
                oldProc = projCtrl.procCoefficient;
                projCtrl.procCoefficient = ProcCoefficient();
                patched = true;
            }
            // 临时改名，ProcessHitEnemyPostfix 靠 inflictor 的名字认出这道落雷。
            string oldChildName = _childProjectilePrefab.name;
            // The rename and proc override last only for the span of FireProjectile, because the
            // finally block restores both right after it.
            _childProjectilePrefab.name = OurStrikeProjectileName;
            try
            {
                ProjectileManager.instance.FireProjectile(info);
            }
            finally
            {
                // 发射后立刻改回原名。
                _childProjectilePrefab.name = oldChildName;
                if (patched) projCtrl.procCoefficient = oldProc;
            }
        }

        // 月之刺 OnEnter 之前，从它的 projectilePrefab 上缓存落雷预制体。
        private static void StakeOnEnterPrefix(object __instance)
        {
            try
            {
                // Runs before the stake's own OnEnter. It does nothing once a prefab is already
                // cached.
                if (_childProjectilePrefab != null || __instance == null || ProjectilePrefabField == null) return;
                CacheFromPrefab(ProjectilePrefabField.GetValue(__instance) as GameObject);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "落雷预制体缓存异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 先翻 ProjectileCatalog 里所有射弹预制体，找带 LunarStakesLightningController 的那一个；
        // 取不到时（只试一次）再去角色身上的月之刺状态组件里读 projectilePrefab。
        private static void TryCache(CharacterBody body)
        {
            // After the first success this returns at once, so the cost is paid only until a
            // prefab is found.
            if (_childProjectilePrefab != null) return;

            try
            {
                // Reads the catalog's static prefab array. The first prefab that yields a child
                // prefab through CacheFromPrefab wins.
                GameObject[] prefabs = ProjectilePrefabsGetter != null ? ProjectilePrefabsGetter.GetValue(null) as GameObject[] : null;
                if (prefabs != null)
                {
                    foreach (GameObject prefab in prefabs)
                    {
                        if (CacheFromPrefab(prefab)) return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "落雷预制体（射弹目录）查找异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }

            // Falls through to here only when the catalog yields nothing. The component scan of
            // the body and its children is attempted once.
            if (_cacheTried || body == null || LunarStakeType == null) return;
            _cacheTried = true;

            try
            {
                Component[] comps = body.GetComponentsInChildren(LunarStakeType, true);
                foreach (Component comp in comps)
                {
                    if (comp == null) continue;
                    if (ProjectilePrefabField == null) break;
                    GameObject prefab = ProjectilePrefabField.GetValue(comp) as GameObject;
                    if (CacheFromPrefab(prefab)) return;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "落雷预制体查找异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Succeeds only when the prefab carries a LunarStakesLightningController whose
        /// childProjectilePrefab is set. It also records that controller's child damage coefficient
        /// for the automatic damage formula.
        /// </summary>
        private static bool CacheFromPrefab(GameObject prefab)
        {
            if (prefab == null || ChildPrefabField == null) return false;
            LunarStakesLightningController ctrl = prefab.GetComponent<LunarStakesLightningController>();
            if (ctrl == null) return false;
            GameObject v = ChildPrefabField.GetValue(ctrl) as GameObject;
            if (v == null) return false;
            _childProjectilePrefab = v;
            // Overwrites the default of 1. If this handle is missing, the automatic formula keeps
            // using 1.
            if (ChildDamageField != null) _childDamageCoefficient = (float)ChildDamageField.GetValue(ctrl);
            Log(LogLevel.Info, "父之激光落雷：已取得落雷预制体「" + _childProjectilePrefab.name + "」（来源射弹「" + prefab.name + "」上的 LunarStakesLightningController，childDamageCoefficient=" + _childDamageCoefficient.ToString("0.###") + "，本次伤害倍率=" + DamageCoefficient().ToString("0.###") + "，触发系数=" + ProcCoefficient().ToString("0.###") + "）。");
            return true;
        }

        /// <summary>
        /// Used as is, with no range check. Zero keeps the strike from triggering item effects.
        /// </summary>
        private static float ProcCoefficient() { return _procCoefficient == null ? DefaultProcCoefficient : _procCoefficient.Value; }

        /// <summary>
        /// Example in automatic mode: a configured 0, a spikes coefficient of 2 and a child
        /// coefficient of 0.5 give 2 × 0.5 = 1.
        /// </summary>
        private static float DamageCoefficient()
        {
            float v = _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient;
            if (v > 0f) return v;

            // 0 自动：LunarSpikes.damageCoefficient × 落雷自身的 childDamageCoefficient。
            float spikes = DefaultDamageCoefficient;
            if (SpikesDamageField != null)
            {
                // Reads a static field. If the read fails, the spikes factor falls back to 1.
                try { spikes = (float)SpikesDamageField.GetValue(null); }
                catch (Exception) { spikes = DefaultDamageCoefficient; }
            }
            return spikes * _childDamageCoefficient;
        }

        // 找最近的敌人：敌方、不看视线、按距离排序，搜索原点用 body.corePosition。
        private static HurtBox FindNearest(CharacterBody body)
        {
            // Targets enemy teams of the caster's team within the radius, measured from
            // corePosition, and sorts candidates by distance.
            RoR2.BullseyeSearch search = new RoR2.BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                // 视线关掉：无论面朝哪个方向都能在附近找到敌人。
                filterByLoS = false,
                searchOrigin = body.corePosition,
                maxDistanceFilter = Radius(),
                sortMode = BullseyeSearch.SortMode.Distance,
            };
            // Candidates must be gathered before GetResults can return anything.
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                // Results are sorted by distance, so the first non-null hurt box is the nearest.
                if (hurtBox != null) return hurtBox;
            }
            return null;
        }

        private static bool IsAuthority(object instance)
        {
            if (IsAuthorityGetter == null) return true;
            object v = IsAuthorityGetter.Invoke(instance, null);
            return !(v is bool) || (bool)v;
        }

        private static float FixedAge(object instance)
        {
            // If the getter is missing or returns a non-float, this reports 0, and the periodic
            // strike never comes due.
            if (FixedAgeGetter == null) return 0f;
            object v = FixedAgeGetter.Invoke(instance, null);
            return v is float ? (float)v : 0f;
        }

        private static void Log(LogLevel level, string message)
        {
            // Before Init stores a logger, messages are dropped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
