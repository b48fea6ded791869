/*
 * Adjusts the cleavers thrown by the Chef's Dice primary skill, using BepInEx config and Harmony
 * patches. Init binds the settings, and Patch resolves private fields by reflection and installs
 * hooks on Dice.OnEnter, CleaverProjectile.FixedUpdate and OnDestroy, and
 * ProjectileOverlapAttack.MyFixedUpdate. The Dice.OnEnter hook caches the prefab names, the
 * enhanced cleaver's base speed and the normal cleaver's hit effect. The per-frame hook keeps
 * per-cleaver state in a weak side table. It either turns a boosted cleaver into a visual-only
 * projectile with fixed flight and timed removal, or rewrites the proc coefficient and damage from
 * the owner's damage stat. PlayWaveHitFeedback plays the cached hit effect and a sound that is
 * looked up once, throttled by wave number.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ZenlaLin
{
    // 庖丁 / Dice（主要技能）调整：统一触发系数、固定飞出 / 回收伤害；强化厨刀可改为纯视觉、抵达最远距离后消失。
    public static class ChefDice
    {
        /// <summary>
        /// Config section name shared by every entry bound in Init.
        /// </summary>
        private const string Section = "主要技能.庖丁";
        /// <summary>
        /// Resolved by name at runtime with AccessTools.TypeByName. If it is not found, only the
        /// Dice.OnEnter hook is skipped.
        /// </summary>
        private const string DiceTypeName = "EntityStates.Chef.Dice";

        /// <summary>
        /// Fallback values that the getters below return while the matching config entry is still
        /// null, which is the case before Init runs.
        /// </summary>
        private const float DefaultProcCoefficient = 1f;
        private const float DefaultFlyoutDamage = 3f;
        private const float DefaultRecallDamage = 3f;
        private const float DefaultDisappearDelay = 0.2f;
        private const int DefaultHitFeedbackEvery = 1;

        /// <summary>
        /// Caps how many times each log counter below may write: prefab logs, error logs, reopen
        /// logs and each cleaver's own log count.
        /// </summary>
        private const int MaxLogs = 8;

        /// <summary>
        /// All of these stay null until Init. Every getter checks for null first, so reading them
        /// before Init never throws.
        /// </summary>
        private static ConfigEntry<bool> _procEnabled;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<bool> _flyoutEnabled;
        private static ConfigEntry<float> _flyoutDamage;
        private static ConfigEntry<bool> _recallEnabled;
        private static ConfigEntry<float> _recallDamage;
        private static ConfigEntry<bool> _visualOnly;
        private static ConfigEntry<bool> _hitFeedback;
        private static ConfigEntry<int> _hitFeedbackEvery;
        private static ConfigEntry<float> _disappearDelay;
        private static ConfigEntry<bool> _fixedFlightSpeed;
        private static ManualLogSource _log;

        /// <summary>
        /// Reflection handles filled once in Patch. Any of them can be null if the field is absent,
        /// so every user checks for null before calling GetValue or SetValue.
        /// </summary>
        private static FieldInfo _dicePrefab;
        private static FieldInfo _diceEnhancedPrefab;
        private static FieldInfo _fController;
        private static FieldInfo _fDamage;
        private static FieldInfo _fOverlap;
        private static FieldInfo _fImpact;
        private static FieldInfo _fIdle;
        private static FieldInfo _fRecalled;
        private static FieldInfo _fAuthority;
        private static FieldInfo _fTravelSpeed;
        private static FieldInfo _fStartPos;
        private static FieldInfo _fMaxTravelDistanceSquared;
        private static FieldInfo _fReturnOnHitWorldOrHover;
        private static FieldInfo _fHoldChargeTime;
        /// <summary>
        /// Captured from each Dice.OnEnter. IsBoosted matches cleaver object names against the
        /// enhanced name, and falls back to a substring test while it is still null.
        /// </summary>
        private static string _normalPrefabName;
        private static string _enhancedPrefabName;
        /// <summary>
        /// Global counters. They are not reset, so each log category goes quiet for the rest of the
        /// session once it reaches MaxLogs.
        /// </summary>
        private static int _logCount;
        private static int _errorCount;
        private static int _reopenCount;
        /// <summary>
        /// Two places to look for the vanilla hit effect: the overlap attack's impactEffect first,
        /// then the cleaver's impactSpark.
        /// </summary>
        private static FieldInfo _fImpactEffect;
        private static FieldInfo _fSpark;
        /// <summary>
        /// The "Looked" flags make the effect and sound lookups run at most once, even when they
        /// find nothing.
        /// </summary>
        private static GameObject _hitEffect;
        private static bool _hitEffectLooked;
        private static bool _hitFeedbackLogged;
        private static string _hitSound;
        private static bool _hitSoundLooked;
        private static string _hitSoundFrom;
        // 每把厨刀的状态存在旁挂表里（原版没有的字段不能硬加进类里）。
        private static readonly ConditionalWeakTable<CleaverProjectile, ChefCleaverRuntime> _states =
            new ConditionalWeakTable<CleaverProjectile, ChefCleaverRuntime>();

        // 强化厨刀的基准飞行速度（预制体配置），用来在被厨子攻速放大后还原。
        private static float _baseTravelSpeed = -1f;

        /// <summary>
        /// Stores the logger and binds every setting. Until this runs, the toggles read as enabled
        /// and the numbers use the Default constants.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _procEnabled = cfg.Bind(
                Section,
                "DiceProcCoefficientEnabled",
                true,
                "是否统一「庖丁 / Dice」厨刀的触发系数。false = 保持原版（回收 1.5，强化 2.25）。");
            _procCoefficient = cfg.Bind(
                Section,
                "DiceProcCoefficient",
                DefaultProcCoefficient,
                "「庖丁 / Dice」厨刀的触发系数。1 = 100%。\n" +
                "原版：发射 1，蓄力后回收 1.5，强化厨刀 2.25。这里统一改成 1。");
            _flyoutEnabled = cfg.Bind(
                Section,
                "DiceFlyoutDamageEnabled",
                true,
                "是否固定「庖丁 / Dice」厨刀飞出（发射出去那一下）的伤害。false = 保持原版（普通 200%，强化 400%）。");
            _flyoutDamage = cfg.Bind(
                Section,
                "DiceFlyoutDamageCoefficient",
                DefaultFlyoutDamage,
                "「庖丁 / Dice」厨刀飞出时造成的伤害倍率。3 = 300%。\n" +
                "原版：普通 200%，强化 400%。这里统一改成 300%（长按蓄力不再影响伤害）。");
            _recallEnabled = cfg.Bind(
                Section,
                "DiceRecallDamageEnabled",
                true,
                "是否固定「庖丁 / Dice」厨刀回收（飞回厨师）时的伤害。false = 保持原版（蓄力才 400%）。");
            _recallDamage = cfg.Bind(
                Section,
                "DiceRecallDamageCoefficient",
                DefaultRecallDamage,
                "「庖丁 / Dice」厨刀回收时造成的伤害倍率。3 = 300%。\n" +
                "原版：不蓄力 300%，蓄力后 400%。这里固定 300%，蓄不蓄力都一样。");
            // When true, boosted cleavers take the KeepVisualOnly and ApplyVisualFlight path, and
            // the MyFixedUpdate prefix also blocks their damage loop.
            _visualOnly = cfg.Bind(
                Section,
                "DiceBoostedCleaverVisualOnly",
                false,
                "强化的「庖丁 / Dice」扔出的厨刀是否不再判定敌人（纯视觉效果）。\n" +
                "默认 false：强化庖丁的波动伤害已取消，厨刀恢复原版命中判定。");
            _hitFeedback = cfg.Bind(
                Section,
                "DiceBoostedWaveHitFeedback",
                true,
                "强化「庖丁」波动伤害命中敌人时，是否播放一次<b>原版厨刀命中的音效</b>。\n" +
                "true = 播（默认）：直接播放从原版命中特效 / 表面定义里取到的 Wwise 音效事件；\n" +
                "false = 完全安静，只有伤害数字。");
            // Values below 1 are raised to 1 by HitFeedbackEvery, so 0 or a negative number means
            // every wave.
            _hitFeedbackEvery = cfg.Bind(
                Section,
                "DiceBoostedWaveHitFeedbackEveryWaves",
                DefaultHitFeedbackEvery,
                "命中音效每几波播一次（默认 1 = 每一波只要打中敌人就播）。\n" +
                "调大可抽稀；无论设为几，该波都必须真的打中至少一名敌人才播。");
            // Negative values are raised to 0 by DisappearDelay, which removes the cleaver on the
            // first frame after it reaches maximum distance.
            _disappearDelay = cfg.Bind(
                Section,
                "DiceBoostedCleaverDisappearDelay",
                DefaultDisappearDelay,
                "强化「庖丁」的厨刀抵达最远距离后，停留多少秒再消失（不再回收飞回厨师）。");
            _fixedFlightSpeed = cfg.Bind(
                Section,
                "DiceBoostedCleaverFixedFlightSpeed",
                true,
                "强化「庖丁」的厨刀飞行速度是否固定为预制体原值、<b>不受厨子攻击速度影响</b>。\n" +
                "原版 FireProjectileInfo.speedOverride 里乘了 attackSpeedStat，会把厨刀速度一起放大。");
        }

        // --- 总开关与参数 ---

        public static string Summary()
        {
            // Builds a compact tag string of the active features, for display elsewhere. It
            // returns an empty string when every toggle is off.
            string text = "";
            if (ProcEnabled)
            {
                text += " [庖丁:触发系数" + ProcCoefficient().ToString("0.##") + "]";
            }
            if (FlyoutEnabled || RecallEnabled)
            {
                // Shown when either damage toggle is on, and prints both multipliers regardless.
                // For example, 3 and 3 give "飞出300%/回收300%".
                text += " [庖丁伤害:飞出" + (FlyoutDamage() * 100f).ToString("0") + "%/回收" +
                        (RecallDamage() * 100f).ToString("0") + "%]";
            }
            if (VisualOnly)
            {
                text += " [强化庖丁:厨刀纯视觉/最远距离后" + DisappearDelay().ToString("0.##") + "s消失" +
                        (FixedFlightSpeed() ? "/固定飞行速度" : "") + "]";
            }
            if (HitFeedback)
            {
                int every = HitFeedbackEvery();
                // For example, every = 3 appends " [强化庖丁:命中音效每3波]", while every = 1 gives the
                // per-wave wording.
                text += every <= 1 ? " [强化庖丁:命中音效每波]" : " [强化庖丁:命中音效每" + every + "波]";
            }
            return text;
        }

        /// <summary>
        /// These toggles return true when the entry is unbound. Before Init, every feature counts
        /// as on, including VisualOnly, even though its bound default is false.
        /// </summary>
        private static bool ProcEnabled
        {
            get { return _procEnabled == null || _procEnabled.Value; }
        }

        private static bool FlyoutEnabled
        {
            get { return _flyoutEnabled == null || _flyoutEnabled.Value; }
        }

        private static bool RecallEnabled
        {
            get { return _recallEnabled == null || _recallEnabled.Value; }
        }

        private static bool VisualOnly
        {
            get { return _visualOnly == null || _visualOnly.Value; }
        }

        private static bool HitFeedback
        {
            get { return _hitFeedback == null || _hitFeedback.Value; }
        }

        private static bool FixedFlightSpeed()
        {
            return _fixedFlightSpeed == null || _fixedFlightSpeed.Value;
        }

        private static int HitFeedbackEvery()
        {
            // Clamped so the modulo in PlayWaveHitFeedback never divides by zero. For example, a
            // config value of 0 or -2 yields 1.
            return _hitFeedbackEvery == null ? DefaultHitFeedbackEvery : Mathf.Max(1, _hitFeedbackEvery.Value);
        }

        private static float DisappearDelay()
        {
            // Clamped at zero, so a negative delay behaves like an instant disappearance.
            return _disappearDelay == null ? DefaultDisappearDelay : Mathf.Max(0f, _disappearDelay.Value);
        }

        private static float ProcCoefficient()
        {
            // Not clamped. Whatever is configured is passed to ForceProcCoefficient, which divides
            // it by the controller's coefficient.
            return _procCoefficient == null ? DefaultProcCoefficient : _procCoefficient.Value;
        }

        private static float FlyoutDamage()
        {
            return _flyoutDamage == null ? DefaultFlyoutDamage : _flyoutDamage.Value;
        }

        private static float RecallDamage()
        {
            return _recallDamage == null ? DefaultRecallDamage : _recallDamage.Value;
        }

        /// <summary>
        /// Installs every hook. If the Dice type is missing, the cleaver hooks are still installed.
        /// In that case no prefab name or base speed is ever cached, so IsBoosted uses its
        /// substring fallback and speed fixing is skipped.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // --- 挂打标（缓存厨刀预制体）---
            Type diceType = AccessTools.TypeByName(DiceTypeName);
            if (diceType != null)
            {
                _dicePrefab = AccessTools.Field(diceType, "projectilePrefab");
                _diceEnhancedPrefab = AccessTools.Field(diceType, "projectileEnhancedPrefab");
                harmony.Patch(
                    AccessTools.Method(diceType, "OnEnter"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefDice), "DiceOnEnterPostfix")));
                Log(LogLevel.Info, "补丁已挂载：EntityStates.Chef.Dice.OnEnter <- DiceOnEnterPostfix（缓存普通 / 强化厨刀预制体）");
            }
            else
            {
                Log(LogLevel.Error, "庖丁补丁失败：找不到 EntityStates.Chef.Dice。");
            }

            // --- 厨刀的触发系数与普通 / 回收伤害 ---
            Type cleaverType = typeof(CleaverProjectile);
            // Private CleaverProjectile fields, looked up by name. A null result disables only the
            // steps that use that field.
            _fController = AccessTools.Field(cleaverType, "projectileController");
            _fDamage = AccessTools.Field(cleaverType, "projectileDamage");
            _fOverlap = AccessTools.Field(cleaverType, "projectileOverlapAttack");
            _fImpact = AccessTools.Field(cleaverType, "ImpactOverlapAttack");
            _fIdle = AccessTools.Field(cleaverType, "IdleOverlapAttack");
            _fRecalled = AccessTools.Field(cleaverType, "recalled");
            _fAuthority = AccessTools.Field(cleaverType, "hasEffectiveAuthority");
            _fTravelSpeed = AccessTools.Field(cleaverType, "travelSpeed");
            _fStartPos = AccessTools.Field(cleaverType, "startPos");
            _fMaxTravelDistanceSquared = AccessTools.Field(cleaverType, "maxTravelDistanceSquared");
            _fReturnOnHitWorldOrHover = AccessTools.Field(cleaverType, "returnOnHitWorldOrHover");
            _fHoldChargeTime = AccessTools.Field(cleaverType, "holdChargeTime");
            // impactEffect is declared on ProjectileOverlapAttack and impactSpark on
            // CleaverProjectile. They are only read from the normal prefab in EnsureHitEffect.
            _fImpactEffect = AccessTools.Field(typeof(ProjectileOverlapAttack), "impactEffect");
            _fSpark = AccessTools.Field(cleaverType, "impactSpark");

            harmony.Patch(
                AccessTools.Method(cleaverType, "FixedUpdate"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefDice), "CleaverFixedUpdatePostfix")));

            harmony.Patch(
                AccessTools.Method(cleaverType, "OnDestroy"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ChefDice), "CleaverOnDestroyPostfix")));

            // 真正给波动伤害结算的是父类 ProjectileOverlapAttack.MyFixedUpdate。
            MethodInfo overlapMethod = AccessTools.Method(typeof(ProjectileOverlapAttack), "MyFixedUpdate");
            if (overlapMethod != null)
            {
                harmony.Patch(
                    overlapMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ChefDice), "OverlapAttackMyFixedUpdatePrefix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileOverlapAttack.MyFixedUpdate <- 强化厨刀伤害结算拦截");
            }
            else
            {
                Log(LogLevel.Error, "庖丁补丁失败：找不到 ProjectileOverlapAttack.MyFixedUpdate。");
            }

            Log(LogLevel.Info, "补丁已挂载：" + cleaverType.Name + ".FixedUpdate / OnDestroy <- 庖丁厨刀调整");
            // Logs the effective settings. If Init has not run, these are the Default constants
            // and VisualOnly reports true.
            Log(LogLevel.Info, "庖丁：触发系数 " + ProcCoefficient().ToString("0.##") +
                "（原版回收 1.5 / 强化 2.25），飞出伤害 " + (FlyoutDamage() * 100f).ToString("0") +
                "%（原版普通 200% / 强化 400%），回收伤害 " + (RecallDamage() * 100f).ToString("0") +
                "%，强化厨刀" + (VisualOnly ? "纯视觉（不判定敌人）" : "仍可命中敌人") + "。");
        }

        // --- 打标 ---

        private static void DiceOnEnterPostfix(object __instance)
        {
            try
            {
                if (_dicePrefab == null || _diceEnhancedPrefab == null)
                {
                    return;
                }
                GameObject normal = _dicePrefab.GetValue(__instance) as GameObject;
                GameObject enhanced = _diceEnhancedPrefab.GetValue(__instance) as GameObject;
                if (normal != null)
                {
                    _normalPrefabName = normal.name;
                    EnsureHitEffect(normal);
                }
                if (enhanced != null)
                {
                    _enhancedPrefabName = enhanced.name;
                    // _baseTravelSpeed starts at -1. The first positive speed read from the
                    // enhanced prefab sticks, and this value is later written back to cancel the
                    // attack-speed scaling.
                    if (_baseTravelSpeed <= 0.0f && _fTravelSpeed != null)
                    {
                        CleaverProjectile cp = enhanced.GetComponent<CleaverProjectile>();
                        if (cp != null)
                        {
                            object speed = _fTravelSpeed.GetValue(cp);
                            if (speed is float)
                            {
                                _baseTravelSpeed = (float)speed;
                            }
                        }
                    }
                }
                // Only logs once the enhanced name is known, at most MaxLogs times in total across
                // all entries.
                if (_logCount < MaxLogs && _enhancedPrefabName != null)
                {
                    _logCount++;
                    Log(LogLevel.Info, "庖丁：厨刀预制体 普通=" + _normalPrefabName +
                        "，强化=" + _enhancedPrefabName + "，基准飞行速度=" + _baseTravelSpeed.ToString("0.##") + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "庖丁：读厨刀预制体失败（" + e.Message + "）。");
            }
        }

        /// <summary>
        /// Finds the vanilla hit effect on the normal cleaver prefab. The flag is set before the
        /// try block, so a failed or empty lookup is not retried.
        /// </summary>
        private static void EnsureHitEffect(GameObject normal)
        {
            if (_hitEffectLooked || normal == null)
            {
                return;
            }
            _hitEffectLooked = true;
            try
            {
                if (_fImpactEffect != null)
                {
                    ProjectileOverlapAttack overlap = normal.GetComponent<ProjectileOverlapAttack>();
                    if (overlap != null)
                    {
                        _hitEffect = _fImpactEffect.GetValue(overlap) as GameObject;
                    }
                }
                // Falls back to the cleaver's impactSpark only when the overlap attack has no
                // impactEffect.
                if (_hitEffect == null && _fSpark != null)
                {
                    CleaverProjectile cp = normal.GetComponent<CleaverProjectile>();
                    if (cp != null)
                    {
                        _hitEffect = _fSpark.GetValue(cp) as GameObject;
                    }
                }
                Log(LogLevel.Info, _hitEffect != null
                    ? "庖丁：已取到原版厨刀命中特效「" + _hitEffect.name + "」，强化波动命中时复用它的音效。"
                    : "庖丁：普通厨刀预制体上没找到原版命中特效，强化波动命中音效不会播放。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "庖丁：读取原版命中特效失败（" + e.GetType().Name + " " + e.Message + "）。");
            }
        }

        // --- 每帧重写厨刀上的触发系数与伤害 ---

        private static void CleaverFixedUpdatePostfix(CleaverProjectile __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                if (!ReadBool(__instance, _fAuthority, false))
                {
                    return;
                }
                ChefCleaverRuntime state = GetOrCreate(__instance);
                // Boosted status is decided once per cleaver and cached in its state, so a later
                // change to the enhanced prefab name does not reclassify it.
                if (!state.Initialized)
                {
                    state.Initialized = true;
                    state.Boosted = IsBoosted(__instance);
                }

                // 强化庖丁：厨刀纯视觉 + 抵达最远距离后消失（不再回收）。与“调这把厨刀”的开关无关，只看强化状态。
                if (state.Boosted && VisualOnly)
                {
                    // The visual path returns before the proc and damage rewriting, so the three
                    // damage toggles never touch a visual-only boosted cleaver.
                    KeepVisualOnly(__instance, state);
                    ApplyVisualFlight(__instance, state);
                    return;
                }

                // With all three toggles off, nothing below has any effect, so the reflection work
                // is skipped.
                if (!ProcEnabled && !FlyoutEnabled && !RecallEnabled)
                {
                    return;
                }
                // The owner is resolved lazily and retried every frame while it stays null.
                if (state.OwnerBody == null)
                {
                    ResolveOwner(__instance, state);
                }
                ProjectileDamage damage = _fDamage == null ? null : _fDamage.GetValue(__instance) as ProjectileDamage;
                if (damage == null)
                {
                    return;
                }

                // Changes are collected so that RefreshAttacks runs only on frames where a value
                // was actually written.
                bool changed = false;
                if (ProcEnabled)
                {
                    changed |= ForceProcCoefficient(__instance);
                }

                // The recalled flag picks the multiplier. For example, owner damage 12 with flyout
                // 3 gives 36 while flying out; after recall, with recall 3, it is also 36.
                bool recalled = ReadBool(__instance, _fRecalled, false);
                // Without an owner body the damage is left alone, but the proc coefficient may
                // still have been forced above.
                if (state.OwnerBody != null)
                {
                    float multiplier = recalled ? RecallDamage() : FlyoutDamage();
                    if (recalled ? RecallEnabled : FlyoutEnabled)
                    {
                        float wanted = state.OwnerBody.damage * multiplier;
                        // The 0.01 tolerance stops a rewrite every frame once the value already
                        // matches.
                        if (Mathf.Abs(damage.damage - wanted) > 0.01f)
                        {
                            damage.damage = wanted;
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    // Pushes the new proc and damage into the three overlap attacks through
                    // UpdateAttackValues.
                    RefreshAttacks(__instance);
                }
            }
            catch (Exception e)
            {
                if (_errorCount < MaxLogs)
                {
                    _errorCount++;
                    Log(LogLevel.Warning, "庖丁：厨刀 FixedUpdate 后缀异常（已忽略）：" +
                        e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Drops the cleaver's side-table entry when it is destroyed, including when
        /// ApplyVisualFlight destroys it.
        /// </summary>
        private static void CleaverOnDestroyPostfix(CleaverProjectile __instance)
        {
            if (__instance == null)
            {
                return;
            }
            ChefCleaverRuntime state;
            if (_states.TryGetValue(__instance, out state))
            {
                _states.Remove(__instance);
            }
        }

        // --- 强化厨刀的伤害结算拦截 ---
        // ProjectileOverlapAttack.MyFixedUpdate 是真正产生波动伤害的循环。返回 false 跳过原方法，
        // 这一段循环就完全不会执行。
        // 必须只针对挂在强化厨刀上的实例，普通厨刀的伤害一点不能受影响。
        private static bool OverlapAttackMyFixedUpdatePrefix(ProjectileOverlapAttack __instance)
        {
            if (!VisualOnly || __instance == null)
            {
                return true;
            }
            try
            {
                CleaverProjectile cleaver = __instance.GetComponentInParent<CleaverProjectile>();
                if (cleaver != null && IsBoosted(cleaver))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                if (_errorCount < MaxLogs)
                {
                    _errorCount++;
                    Log(LogLevel.Warning, "庖丁：强化厨刀伤害结算拦截异常（已忽略）：" +
                        e.GetType().Name + " " + e.Message);
                }
            }
            return true;
        }

        // --- 强化厨刀接管飞行：固定速度 + 最远距离后停留再消失 ---
        // 强化厨刀保持直线飞行：速度固定不受厨子攻击速度影响；飞到最远距离就在原地停住
        // （速度归零、不再回收），停留 DisappearDelay 秒后消失。
        private static void ApplyVisualFlight(CleaverProjectile cleaver, ChefCleaverRuntime state)
        {
            // 固定飞行速度：把基准预制体速度写回去，抵消原版 speedOverride 乘上的 attackSpeedStat。
            if (FixedFlightSpeed() && _fTravelSpeed != null && _baseTravelSpeed > 0.0f)
            {
                // Written every frame because speed scaling from attack speed could otherwise
                // reapply. It is skipped until a positive base speed has been cached.
                _fTravelSpeed.SetValue(cleaver, _baseTravelSpeed);
            }
            // 命中世界 / 悬浮不再触发返航。
            if (_fReturnOnHitWorldOrHover != null)
            {
                _fReturnOnHitWorldOrHover.SetValue(cleaver, false);
            }
            // 回收蓄力时间拉到最大值。
            if (_fHoldChargeTime != null)
            {
                // Pushing the hold-charge time to float.MaxValue keeps it from ever being reached
                // in the cleaver's own logic.
                _fHoldChargeTime.SetValue(cleaver, float.MaxValue);
            }

            // 飞行距离：到最远距离就原地停住并开始计时消失（不再回收飞回厨师）。
            if (state.ReachedMaxAt < 0.0f && _fStartPos != null && _fMaxTravelDistanceSquared != null)
            {
                object sp = _fStartPos.GetValue(cleaver);
                object mds = _fMaxTravelDistanceSquared.GetValue(cleaver);
                if (sp is Vector3 && mds is float)
                {
                    Vector3 start = (Vector3)sp;
                    // The squared distances are compared directly, so no square root is needed.
                    // For example, a maxTravelDistanceSquared of 400 is reached at 20 units from
                    // the start.
                    if ((cleaver.transform.position - start).sqrMagnitude >= (float)mds)
                    {
                        state.ReachedMaxAt = Time.time;
                    }
                }
            }

            Rigidbody rb = cleaver.GetComponent<Rigidbody>();
            if (state.ReachedMaxAt >= 0.0f)
            {
                // 到最远距离：原地停住（不再飞回厨师），停留一段后消失。
                if (rb != null)
                {
                    rb.velocity = Vector3.zero;
                }
                // For example, with a delay of 0.2 and a reach time of 10.0, the cleaver is
                // destroyed on the first frame where Time.time is at least 10.2. Until then its
                // velocity is held at zero.
                if (Time.time - state.ReachedMaxAt >= DisappearDelay())
                {
                    UnityEngine.Object.Destroy(cleaver.gameObject);
                }
            }
            else if (FixedFlightSpeed() && rb != null && _baseTravelSpeed > 0.0f)
            {
                // 飞行中：把速度拉回固定值（原版按 attackSpeedStat 算的 speedOverride 会把它放大）。
                rb.velocity = cleaver.transform.forward * _baseTravelSpeed;
            }
        }

        // --- 强化「庖丁」波动命中反馈（按波号节流）---
        // 在命中位置刷原版厨刀命中特效，并播放取到的原版命中音效（没有音效事件名就只刷特效）。
        public static void PlayWaveHitFeedback(Vector3 position, int waveIndex, GameObject soundSource)
        {
            try
            {
                if (!HitFeedback)
                {
                    return;
                }
                int every = HitFeedbackEvery();
                if (every > 1 && waveIndex % every != 0)
                {
                    return;
                }

                // Resolves the sound on first use. While _hitEffect is null it returns without
                // setting its flag, so no sound is found and only an effect could play.
                EnsureHitSound();
                if (_hitEffect != null)
                {
                    EffectData effectData = new EffectData();
                    effectData.origin = position;
                    // The true argument asks EffectManager to transmit the effect over the
                    // network.
                    EffectManager.SpawnEffect(_hitEffect, effectData, true);
                }
                if (!string.IsNullOrEmpty(_hitSound))
                {
                    Util.PlaySound(_hitSound, soundSource);
                }
                // Logs the sources used for the effect and sound only once, on the first feedback
                // that gets this far.
                if (!_hitFeedbackLogged)
                {
                    _hitFeedbackLogged = true;
                    Log(LogLevel.Info, "庖丁（强化）：命中反馈已触发（特效「" +
                        (_hitEffect == null ? "无" : _hitEffect.name) + "」，音效「" +
                        (string.IsNullOrEmpty(_hitSound) ? "无" : _hitSound) + "」来源 " + (_hitSoundFrom ?? "无") +
                        "，每 " + every + " 波一次）。");
                }
            }
            catch (Exception e)
            {
                if (_errorCount < MaxLogs)
                {
                    _errorCount++;
                    Log(LogLevel.Warning, "庖丁：播放命中音效异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs once. The flag is set before the search, and each tier is tried only while
        /// _hitSound is still empty. Each tier has its own try block, so one failing source does
        /// not stop the next.
        /// </summary>
        private static void EnsureHitSound()
        {
            // 第一次命中时按优先级找音效（结果缓存）：
            // 1. EffectDef.spawnSoundEventName。
            // 2. 命中特效上 EffectComponent 的 soundName。
            // 3. 命中特效组件字段里像 Wwise 事件名的字符串。
            // 4. SurfaceDef.impactSoundString。
            if (_hitSoundLooked || _hitEffect == null)
            {
                return;
            }
            _hitSoundLooked = true;
            try
            {
                // EffectDef.spawnSoundEventName：失败就进下一档。
                try
                {
                    // Maps the effect prefab to its catalog entry. EffectIndex.Invalid means the
                    // prefab is not registered, so this tier is skipped.
                    EffectIndex index = EffectCatalog.FindEffectIndexFromPrefab(_hitEffect);
                    if (index != EffectIndex.Invalid)
                    {
                        EffectDef def = EffectCatalog.GetEffectDef(index);
                        if (def != null && !string.IsNullOrEmpty(def.spawnSoundEventName))
                        {
                            _hitSound = def.spawnSoundEventName;
                            _hitSoundFrom = "EffectDef.spawnSoundEventName";
                        }
                    }
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "庖丁：读 EffectDef 音效事件名失败（" + e.GetType().Name + "）。");
                }
                // 命中特效 prefab 上的 EffectComponent.soundName。
                if (string.IsNullOrEmpty(_hitSound) && _hitEffect != null)
                {
                    try
                    {
                        FieldInfo soundField = AccessTools.Field(typeof(EffectComponent), "soundName");
                        // The true argument includes inactive children, so a disabled
                        // EffectComponent on the prefab is still found.
                        EffectComponent ec = _hitEffect.GetComponentInChildren<EffectComponent>(true);
                        if (soundField != null && ec != null)
                        {
                            string ecSound = soundField.GetValue(ec) as string;
                            if (!string.IsNullOrEmpty(ecSound))
                            {
                                _hitSound = ecSound;
                                _hitSoundFrom = "EffectComponent.soundName";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "庖丁：读 EffectComponent.soundName 失败（" + e.GetType().Name + "）。");
                    }
                }
                // 命中特效 prefab 上所有组件里找一个像 Wwise 事件名的字符串字段（Play_ 开头）。
                if (string.IsNullOrEmpty(_hitSound) && _hitEffect != null)
                {
                    // May set _hitSound to null when nothing matches, which the next check treats
                    // the same as empty.
                    _hitSound = FindWwiseEventName(_hitEffect);
                    if (!string.IsNullOrEmpty(_hitSound))
                    {
                        _hitSoundFrom = "命中特效组件字段";
                    }
                }
                // SurfaceDef.impactSoundString：遍历 SurfaceDef 表取第一个带 impactSoundString 的。
                if (string.IsNullOrEmpty(_hitSound))
                {
                    try
                    {
                        // Calls GetSurfaceDef by reflection on the first 32 indices and keeps the
                        // first definition with an impact sound. The argument is built to fit the
                        // method's parameter type, whether it is an enum or a number.
                        MethodInfo getDef = AccessTools.Method(typeof(SurfaceDefCatalog), "GetSurfaceDef");
                        if (getDef != null)
                        {
                            ParameterInfo[] defParams = getDef.GetParameters();
                            for (int defIdx = 0; defIdx < 32; defIdx++)
                            {
                                object defIndex = null;
                                if (defParams.Length == 1)
                                {
                                    Type defType = defParams[0].ParameterType;
                                    defIndex = defType.IsEnum ? Enum.ToObject(defType, defIdx) : Convert.ChangeType(defIdx, defType);
                                }
                                // If the method has zero parameters, it is invoked with null
                                // arguments, so every pass of the loop asks for the same
                                // definition.
                                SurfaceDef def = getDef.Invoke(null, defParams.Length == 1 ? new object[] { defIndex } : null) as SurfaceDef;
                                if (def != null && !string.IsNullOrEmpty(def.impactSoundString))
                                {
                                    _hitSound = def.impactSoundString;
                                    _hitSoundFrom = "SurfaceDef.impactSoundString";
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "庖丁：读 SurfaceDef 音效失败（" + e.GetType().Name + "）。");
                    }
                }
                Log(LogLevel.Info, string.IsNullOrEmpty(_hitSound)
                    ? "庖丁：没找到原版厨刀命中音效事件名，波动命中仍然安静。"
                    : "庖丁：已取到原版厨刀命中音效「" + _hitSound + "」（来源 " + _hitSoundFrom + "）。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "庖丁：解析命中音效异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 遍历对象所有 string / 引用 类型字段，找形如 Play_* 的 Wwise 事件名。
        private static string FindWwiseEventName(GameObject root)
        {
            try
            {
                Component[] comps = root.GetComponentsInChildren<Component>(true);
                foreach (Component comp in comps)
                {
                    if (comp == null)
                    {
                        continue;
                    }
                    FieldInfo[] fields = comp.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (FieldInfo field in fields)
                    {
                        object value;
                        try
                        {
                            value = field.GetValue(comp);
                        }
                        catch
                        {
                            // A field whose read throws is skipped rather than ending the scan.
                            continue;
                        }
                        string asString = value as string;
                        if (IsWwiseEventName(asString))
                        {
                            return asString;
                        }
                        // 非 Unity 对象的容器：再扫它的 string 字段 / 属性。
                        if (value != null && !(value is string) && !(value is UnityEngine.Object))
                        {
                            string inner = FindWwiseNameInObject(value);
                            if (!string.IsNullOrEmpty(inner))
                            {
                                return inner;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "庖丁：扫描命中特效组件失败（已忽略）：" + e.GetType().Name);
            }
            return null;
        }

        // 在任意对象上找 string 字段 / 属性，命中 Play_ 前缀的 Wwise 事件名。
        private static string FindWwiseNameInObject(object target)
        {
            try
            {
                Type t = target.GetType();
                PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (PropertyInfo pi in props)
                {
                    if (pi.PropertyType != typeof(string) || !pi.CanRead || pi.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }
                    string v;
                    try { v = pi.GetValue(target, null) as string; } catch { continue; }
                    if (IsWwiseEventName(v))
                    {
                        return v;
                    }
                }
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (FieldInfo fi in fields)
                {
                    if (fi.FieldType != typeof(string))
                    {
                        continue;
                    }
                    string v;
                    try { v = fi.GetValue(target) as string; } catch { continue; }
                    if (IsWwiseEventName(v))
                    {
                        return v;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive, so "play_X" also matches. Null and empty values never match.
        /// </summary>
        private static bool IsWwiseEventName(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.StartsWith("Play_", StringComparison.OrdinalIgnoreCase);
        }

        // --- 强化厨刀纯视觉：把命中关掉，保证不会伤害敌人 ---
        // 每帧检查而不是只关一次，因为判定可能被游戏重新打开。
        private static void KeepVisualOnly(CleaverProjectile cleaver, ChefCleaverRuntime state)
        {
            bool reopened = false;
            reopened |= DisableAttack(_fOverlap, cleaver);
            reopened |= DisableAttack(_fImpact, cleaver);
            reopened |= DisableAttack(_fIdle, cleaver);

            // 同步把基础伤害也清零。
            if (_fDamage != null)
            {
                ProjectileDamage damage = _fDamage.GetValue(cleaver) as ProjectileDamage;
                if (damage != null && damage.damage != 0.0f)
                {
                    damage.damage = 0.0f;
                }
            }

            // state.VisualOnly makes the per-cleaver message fire only once per cleaver, and
            // state.Logged caps it again.
            if (!state.VisualOnly)
            {
                state.VisualOnly = true;
                if (state.Logged < MaxLogs)
                {
                    state.Logged++;
                    Log(LogLevel.Info, "庖丁（强化）：这把厨刀已改为纯视觉（不判定敌人），每帧保持关闭。");
                }
            }

            if (reopened)
            {
                // The reopen count is shared by all cleavers and keeps rising after its log output
                // stops at MaxLogs.
                _reopenCount++;
                if (_reopenCount <= MaxLogs)
                {
                    Log(LogLevel.Info, "庖丁（强化）：厨刀的命中判定被游戏重新打开了，已再次关闭（第 " +
                        _reopenCount + " 次）。");
                }
            }
        }

        /// <summary>
        /// Returns true only when it actually turned an enabled attack off. A missing field, a
        /// missing attack or an attack that is already disabled counts as no change.
        /// </summary>
        private static bool DisableAttack(FieldInfo field, CleaverProjectile cleaver)
        {
            if (field == null)
            {
                return false;
            }
            ProjectileOverlapAttack attack = field.GetValue(cleaver) as ProjectileOverlapAttack;
            if (attack == null || !attack.enabled)
            {
                return false;
            }
            attack.enabled = false;
            return true;
        }

        // --- 辅助方法 ---

        private static ChefCleaverRuntime GetOrCreate(CleaverProjectile cleaver)
        {
            ChefCleaverRuntime state;
            if (_states.TryGetValue(cleaver, out state))
            {
                return state;
            }
            state = new ChefCleaverRuntime();
            _states.Add(cleaver, state);
            return state;
        }

        /// <summary>
        /// Follows ProjectileController.owner to its CharacterBody. If there is no controller, no
        /// owner or no body, OwnerBody stays null and CleaverFixedUpdatePostfix tries again next
        /// frame.
        /// </summary>
        private static void ResolveOwner(CleaverProjectile cleaver, ChefCleaverRuntime state)
        {
            ProjectileController controller = _fController == null
                ? null : _fController.GetValue(cleaver) as ProjectileController;
            GameObject owner = controller == null ? null : controller.owner;
            if (owner != null)
            {
                state.OwnerBody = owner.GetComponent<CharacterBody>();
            }
        }

        /// <summary>
        /// With a cached enhanced name, it matches by ordinal prefix, which also accepts
        /// instantiated copies whose names have a suffix appended. Without one, it accepts any name
        /// containing "Enhanced" or "Boosted", ignoring case.
        /// </summary>
        private static bool IsBoosted(CleaverProjectile cleaver)
        {
            if (cleaver == null || cleaver.gameObject == null)
            {
                return false;
            }
            string name = cleaver.gameObject.name;
            if (!string.IsNullOrEmpty(_enhancedPrefabName))
            {
                return name.StartsWith(_enhancedPrefabName, StringComparison.Ordinal);
            }
            return name.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Boosted", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Divides the configured value by the controller's coefficient, so that the product of the
        /// two equals the setting. For example, a setting of 1 with a controller value of 1.5 sets
        /// each attack to about 0.667. A controller value of 0.0001 or less is treated as 1 to
        /// avoid dividing by zero.
        /// </summary>
        private static bool ForceProcCoefficient(CleaverProjectile cleaver)
        {
            bool changed = false;
            ProjectileController controller = _fController == null
                ? null : _fController.GetValue(cleaver) as ProjectileController;
            float controllerProc = controller == null ? 1.0f : controller.procCoefficient;
            if (controllerProc <= 0.0001f)
            {
                controllerProc = 1.0f;
            }
            float value = ProcCoefficient() / controllerProc;
            changed |= ForceProcCoefficient(_fOverlap, cleaver, value);
            changed |= ForceProcCoefficient(_fImpact, cleaver, value);
            changed |= ForceProcCoefficient(_fIdle, cleaver, value);
            return changed;
        }

        private static bool ForceProcCoefficient(FieldInfo field, CleaverProjectile cleaver, float value)
        {
            if (field == null)
            {
                return false;
            }
            ProjectileOverlapAttack attack = field.GetValue(cleaver) as ProjectileOverlapAttack;
            if (attack == null)
            {
                return false;
            }
            // The tolerance means an attack that already holds the value is not reported as
            // changed, which keeps RefreshAttacks from running every frame.
            if (Mathf.Abs(attack.overlapProcCoefficient - value) < 0.0001f)
            {
                return false;
            }
            attack.overlapProcCoefficient = value;
            return true;
        }

        /// <summary>
        /// Applies UpdateAttackValues to each of the three overlap attacks that exists.
        /// </summary>
        private static void RefreshAttacks(CleaverProjectile cleaver)
        {
            UpdateAttackValues(_fOverlap, cleaver);
            UpdateAttackValues(_fImpact, cleaver);
            UpdateAttackValues(_fIdle, cleaver);
        }

        private static void UpdateAttackValues(FieldInfo field, CleaverProjectile cleaver)
        {
            if (field == null)
            {
                return;
            }
            ProjectileOverlapAttack attack = field.GetValue(cleaver) as ProjectileOverlapAttack;
            if (attack != null)
            {
                attack.UpdateAttackValues();
            }
        }

        /// <summary>
        /// Returns the fallback when the field or instance is null, or when the stored value is not
        /// a bool.
        /// </summary>
        private static bool ReadBool(object instance, FieldInfo field, bool fallback)
        {
            if (field == null || instance == null)
            {
                return fallback;
            }
            object value = field.GetValue(instance);
            if (!(value is bool))
            {
                return fallback;
            }
            return (bool)value;
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger, so calls from Patch before Init are
        /// silently dropped.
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
