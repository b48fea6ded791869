/*
 * Retunes the corrupted primary beam and turns its bullet damage into void-marked damage. When
 * enabled, Patch installs several Harmony hooks. The OnEnter prefix and each FireBullet prefix
 * rewrite the state's rate and per-second fields from config. The FireBullet prefix also records
 * the firing object in _armedOwner, the BulletAttack.Fire prefix consumes that record to wrap one
 * bullet's damage callback, and the FireBullet postfix clears it. Because the arming is plain
 * static state, it relies on FireBullet and the BulletAttack.Fire it triggers running in sequence
 * on one thread. An optional SpawnDamageNumber prefix draws Void-colored numbers itself, using a
 * cycling pink gradient.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.VoidSurvivor.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// LorviTo：腐化形态下，鼠标左键「溺亡」（FireCorruptHandBeam）的调整。
    ///
    /// 本模块做三件事：
    ///   1. 攻击间隔：把 tickRate 覆盖成配置值（默认 8 = 原版左键频率不变），
    ///      每秒伤害与每秒触发系数按「单次值 × tickRate」写回。
    ///   2. 单次伤害 / 单次触发系数：OnEnter 与每次 FireBullet 前都重新写入上述字段。
    ///   3. 虚无伤害：只对这只开火者在 FireBullet 期间发出的子弹，包住 modifyOutgoingDamageCallback，
    ///      把命中的伤害交给 VoidDamage.Mark 标记为「虚无」伤害。
    ///
    /// 另外可选把「虚无」伤害数字（DamageColorIndex.Void）改成透镜处决数字的粉色渐变，并可一律使用暴击样式。
    /// </summary>
    public static class CorruptPrimaryTweaks
    {
        private const string Section = "VoidFiend";
        /// <summary>
        /// Caps the diagnostic lines written by OnEnterPrefix; SpawnDamageNumberPrefix uses the
        /// same cap with its own counter, _numberDiagCount.
        /// </summary>
        private const int DiagnosticCount = 5;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _tickRate;               // Hz
        private static ConfigEntry<float> _damagePerTick;          // 单次伤害倍率（2.5 = 250%）
        private static ConfigEntry<float> _procPerTick;            // 单次触发系数
        private static ConfigEntry<bool> _gradientColor;           // 虚无伤害数字是否走透镜处决同款渐变
        private static ConfigEntry<bool> _critNumberStyle;         // 虚无伤害数字是否一律暴击样式

        private static ManualLogSource _log;
        private static int _diagCount;

        // 不可变的反射句柄（类型与成员名属于游戏，不属于任何一局）。
        private static readonly FieldInfo TickRateField =
            AccessTools.Field(typeof(FireCorruptHandBeam), "tickRate");
        /// <summary>
        /// These handles are resolved once, when the class initializes, and stay null if the member
        /// is not found. Patch refuses to hook when any of the three beam fields is null, while
        /// AttackSpeedStatField is optional and OnEnterPrefix falls back to 1 without it.
        /// </summary>
        private static readonly FieldInfo DamagePerSecondField =
            AccessTools.Field(typeof(FireCorruptHandBeam), "damageCoefficientPerSecond");
        private static readonly FieldInfo ProcPerSecondField =
            AccessTools.Field(typeof(FireCorruptHandBeam), "procCoefficientPerSecond");
        private static readonly FieldInfo AttackSpeedStatField =
            AccessTools.Field(typeof(EntityStates.BaseState), "attackSpeedStat");

        // 「虚无」伤害的数字配色：亮粉 → 洋红四档，来回连续流动。关掉就沿用原版虚空紫。
        private static readonly Color32 DamageNumberBright = new Color32(255, 121, 197, 255); // #ff79c5
        private static readonly Color32 DamageNumberRose = new Color32(255, 96, 190, 255);    // #ff60be
        private static readonly Color32 DamageNumberHot = new Color32(224, 80, 160, 255);     // #e050a0
        private static readonly Color32 DamageNumberMagenta = new Color32(208, 80, 192, 255); // #d040c0
        /// <summary>
        /// The manager's particle system and its custom-data buffer. If either handle is null,
        /// Patch skips the color hook, and the prefix also lets the original method run when either
        /// value cannot be read.
        /// </summary>
        private static readonly FieldInfo DamageNumberPsField =
            AccessTools.Field(typeof(DamageNumberManager), "ps");
        private static readonly FieldInfo DamageNumberCustomDataField =
            AccessTools.Field(typeof(DamageNumberManager), "customData");
        /// <summary>
        /// Number of gradient positions from bright to magenta inclusive; one full back-and-forth
        /// cycle is DamageNumberSteps * 2 - 2 = 10 numbers.
        /// </summary>
        private const int DamageNumberSteps = 6;
        private static int _numberDiagCount;
        /// <summary>
        /// Advances once per Void number drawn and is shared by every damage number manager; only
        /// its value modulo the cycle length affects the color.
        /// </summary>
        private static int _numberColorStep;

        /// <summary>
        /// 配置开关（LorviTo.cfg → [VoidFiend]）：Init 之前为 false。
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        /// <summary>绑定配置（[VoidFiend]，本地化标题与说明）。Init 里先调用。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            // The enable and gradient switches are only consulted when Patch installs hooks (the
            // gradient one also at runtime), while tick rate, damage and proc are read again on
            // every ApplyTuning call.
            _enabled = cfg.Bind(Section, "CorruptPrimaryEnabled", true,
                "是否调整腐化形态 M1「溺亡」的攻击间隔与单次伤害。");
            _tickRate = cfg.Bind(Section, "CorruptPrimaryTickRate", 8f,
                "腐化 M1 每秒攻击次数。原版 8（间隔 0.125 秒），本模组默认也保持 8。\n"
                + "实际间隔还会除以攻击速度。");
            _damagePerTick = cfg.Bind(Section, "CorruptPrimaryDamagePerTick", 2.5f,
                "腐化 M1 单次命中的伤害倍率，这一整发都是「虚无」伤害。\n"
                + "原版 2.5（250%），默认 2.5；每秒 8 次即 2000%/秒。");
            _procPerTick = cfg.Bind(Section, "CorruptPrimaryProcCoefficientPerTick", 0.75f,
                "腐化 M1 单次命中的触发系数（proc coefficient）。\n"
                + "原版 0.625；默认 0.75。虚无伤害不会绕过 proc 结算。");
            _critNumberStyle = cfg.Bind(Section, "CorruptPrimaryVoidDamageNumberCritStyle", true,
                "「虚无」伤害的伤害数字是否一律使用暴击样式（字号更大、带暴击描边）。\n"
                + "关掉后非暴击的虚无伤害就是普通字号。");
            _gradientColor = cfg.Bind(Section, "CorruptPrimaryVoidDamageGradientColor", true,
                "「虚无」伤害的伤害数字是否改用「失落先知的透镜」处决数字的配色（亮粉 → 粉紫的渐变流动）。"
                + "关闭则沿用原版虚空紫。");
        }

        /// <summary>启动日志摘要。</summary>
        public static string Summary()
        {
            if (!IsEnabled) return "腐化 M1：保持原版。";
            // With the defaults this prints an interval of 1/8 = "0.125" seconds, 2.5 × 100 =
            // "250"% and proc "0.75".
            return "腐化 M1：间隔 " + (1f / TickRateValue()).ToString("0.###") + " 秒、单次 "
                   + (DamagePerTickValue() * 100f).ToString("0.#") + "% 虚无伤害、触发系数 "
                   + ProcPerTickValue().ToString("0.###") + "。";
        }

        /// <summary>挂载补丁：FireCorruptHandBeam.OnEnter / FireBullet、BulletAttack.Fire，以及可选的伤害数字配色。</summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化 M1：按配置保持原版，不挂补丁。");
                return;
            }
            // All three per-second fields are needed by ApplyTuning, which writes them without
            // null checks, so nothing is hooked if any one is missing.
            if (TickRateField == null || DamagePerSecondField == null || ProcPerSecondField == null)
            {
                Log(LogLevel.Error,
                    "腐化 M1 补丁失败：取不到 FireCorruptHandBeam 的 tickRate / damageCoefficientPerSecond / procCoefficientPerSecond 字段。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(typeof(FireCorruptHandBeam), "OnEnter");
            // FireBullet 前缀重写数值并记下开火者，后缀解除；BulletAttack.Fire 前缀只改这只开火者的子弹。
            MethodInfo fireBeam = AccessTools.Method(typeof(FireCorruptHandBeam), "FireBullet");
            // new Type[0] selects the parameterless Fire overload.
            MethodInfo bulletFire = AccessTools.Method(typeof(BulletAttack), "Fire", new Type[0]);
            if (onEnter == null || fireBeam == null || bulletFire == null)
            {
                Log(LogLevel.Error,
                    "腐化 M1 补丁失败：取不到 OnEnter / FireBullet / BulletAttack.Fire。");
                return;
            }
            // Hooks are only installed after all three method lookups succeed, so the beam hooks
            // go in together or not at all.
            harmony.Patch(onEnter, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(CorruptPrimaryTweaks), nameof(OnEnterPrefix))));
            harmony.Patch(fireBeam,
                prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(CorruptPrimaryTweaks), nameof(FireBulletPrefix))),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(CorruptPrimaryTweaks), nameof(FireBulletPostfix))));
            harmony.Patch(bulletFire, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(CorruptPrimaryTweaks), nameof(BulletFirePrefix))));
            Log(LogLevel.Info, "补丁已挂载：BulletAttack.Fire <- CorruptPrimaryTweaks.BulletFirePrefix（腐化 M1 转虚无伤害）");
            // The gradient hook is installed only if the option is on at this moment; turning it
            // off later just makes the prefix return true, and turning it on later has no effect
            // until Patch runs again.
            if (_gradientColor != null && _gradientColor.Value
                && DamageNumberPsField != null && DamageNumberCustomDataField != null)
            {
                MethodInfo spawnDamageNumber = AccessTools.Method(
                    typeof(DamageNumberManager), nameof(DamageNumberManager.SpawnDamageNumber));
                if (spawnDamageNumber != null)
                {
                    harmony.Patch(spawnDamageNumber, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(CorruptPrimaryTweaks), nameof(SpawnDamageNumberPrefix))));
                    Log(LogLevel.Info, "补丁已挂载：DamageNumberManager.SpawnDamageNumber（虚无伤害数字改为透镜处决配色）");
                }
            }
            Log(LogLevel.Info, "补丁已挂载：FireCorruptHandBeam.OnEnter / FireBullet（腐化 M1 攻击间隔与伤害）");
        }

        /// <summary>
        /// OnEnter 前缀：写入配置，并输出前几次的诊断（含攻击速度与实际间隔）。
        /// </summary>
        private static void OnEnterPrefix(FireCorruptHandBeam __instance)
        {
            // Running before the original OnEnter means the original already sees the configured
            // rate and per-second values.
            if (__instance == null || !IsEnabled) return;
            ApplyTuning(__instance);

            if (_diagCount >= DiagnosticCount) return;
            _diagCount++;
            float attackSpeed = AttackSpeedStatField != null
                ? (float)AttackSpeedStatField.GetValue(__instance) : 1f;
            // Prevents a division by zero in the interval below; an unreadable or near-zero attack
            // speed is logged as 1.
            if (attackSpeed < 0.0001f) attackSpeed = 1f;
            // Example: tickRate 8 with attack speed 2 logs an interval of 1 / 8 / 2 = 0.0625
            // seconds.
            Log(LogLevel.Info,
                "腐化 M1 诊断 #" + _diagCount + "：tickRate " + TickRateValue().ToString("0.###")
                + "，单次倍率 " + (DamagePerTickValue() * 100f).ToString("0.#")
                + "%，单次触发系数 " + ProcPerTickValue().ToString("0.###")
                + "，攻击速度 " + attackSpeed.ToString("0.###")
                + "，实际间隔 " + (1f / TickRateValue() / attackSpeed).ToString("0.###") + " 秒。");
        }

        /// <summary>
        /// 把配置写进腐化形态的开火状态。OnEnter 前缀与每一次 FireBullet 前缀都会调用。
        /// </summary>
        private static void ApplyTuning(FireCorruptHandBeam state)
        {
            // The state only holds per-second values, so the per-tick configuration is multiplied
            // back out. Example: tickRate 8, per-tick damage 2.5 and proc 0.75 write 20 and 6.
            float tickRate = TickRateValue();
            // 每秒伤害 / 每秒触发系数 = 单次值 × tickRate，使单次值与配置一致。
            TickRateField.SetValue(state, tickRate);
            DamagePerSecondField.SetValue(state, DamagePerTickValue() * tickRate);
            ProcPerSecondField.SetValue(state, ProcPerTickValue() * tickRate);
        }

        // FireBullet 期间记下的腐化 M1 开火者（null = 不在腐化 M1 开火中）。
        private static GameObject _armedOwner;

        /// <summary>
        /// Runs before each beam shot: it reapplies the tuning and arms BulletFirePrefix with this
        /// state's owning object. A missing outer arms null, which makes BulletFirePrefix do
        /// nothing.
        /// </summary>
        private static void FireBulletPrefix(FireCorruptHandBeam __instance)
        {
            if (__instance == null || !IsEnabled) return;
            ApplyTuning(__instance);
            _armedOwner = __instance.outer != null
                ? __instance.outer.gameObject
                : null;
        }

        /// <summary>
        /// Disarms even when no matching bullet was fired, so a later BulletAttack from the same
        /// owner outside FireBullet is left untouched.
        /// </summary>
        private static void FireBulletPostfix()
        {
            _armedOwner = null;
        }

        /// <summary>
        /// BulletAttack.Fire 前缀：只对记下的开火者自己发出的子弹生效（一次即解除），
        /// 包住原有的 modifyOutgoingDamageCallback，再把伤害标记为虚无。
        /// </summary>
        private static void BulletFirePrefix(BulletAttack __instance)
        {
            // Only a bullet whose owner is the very object recorded by FireBulletPrefix is
            // affected; the comparison is by reference, not by name.
            if (__instance == null || _armedOwner == null) return;
            if (!ReferenceEquals(__instance.owner, _armedOwner)) return;
            // Disarming before wrapping means at most one bullet per FireBullet call gets the void
            // marking.
            _armedOwner = null;

            // The existing callback is captured and still called, so other code that set a
            // callback keeps working.
            BulletAttack.ModifyOutgoingDamageCallback previous =
                __instance.modifyOutgoingDamageCallback;
            __instance.modifyOutgoingDamageCallback =
                (BulletAttack attack, ref BulletAttack.BulletHit hit, DamageInfo damageInfo) =>
            {
                // The previous callback runs first, so VoidDamage.Mark receives the damageInfo
                // after any earlier changes.
                if (previous != null) previous(attack, ref hit, damageInfo);
                VoidDamage.Mark(damageInfo, attack != null ? attack.owner : null);
            };
        }

        /// <summary>
        /// SpawnDamageNumber 前缀：「虚无」伤害数字改用渐变配色自行发射粒子，并跳过原方法。
        /// 其它颜色或配置关闭时放行原方法。
        /// </summary>
        private static bool SpawnDamageNumberPrefix(
            DamageNumberManager __instance,
            float amount, Vector3 position, bool crit, TeamIndex teamIndex,
            DamageColorIndex __4)
        {
            // Returning true lets the original SpawnDamageNumber run unchanged.
            if (_gradientColor == null || !_gradientColor.Value) return true;
            // In Harmony, __4 binds to the original method's argument at index 4, here its
            // DamageColorIndex; only Void numbers are redrawn.
            if (__4 != DamageColorIndex.Void) return true;

            ParticleSystem ps = DamageNumberPsField != null
                ? DamageNumberPsField.GetValue(__instance) as ParticleSystem : null;
            List<Vector4> customData = DamageNumberCustomDataField != null
                ? DamageNumberCustomDataField.GetValue(__instance) as List<Vector4> : null;
            if (ps == null || customData == null) return true;

            Color32 color = CurrentGradientColor();
            // The color is read before the step advances, so the first Void number uses step 0
            // (Bright).
            _numberColorStep++;

            ParticleSystem.EmitParams emit = default(ParticleSystem.EmitParams);
            emit.position = position;
            emit.startColor = color;
            emit.applyShapeToPosition = true;
            // One particle is emitted with the gradient color. The custom data of live particles
            // is then read back, and the last entry is treated as the particle just emitted.
            ps.Emit(emit, 1);
            ps.GetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
            // With an empty list there is nothing to overwrite, and the particle keeps whatever
            // custom data it had.
            if (customData.Count > 0)
            {
                // .z = 数值、.w = 1 使用暴击样式。
                customData[customData.Count - 1] = new Vector4(
                    1f, 0f, amount,
                    (_critNumberStyle != null && _critNumberStyle.Value) || crit ? 1f : 0f);
                // Writing the list back applies the amount and style. With crit style on, every
                // Void number gets w = 1, even for non-crit hits.
                ps.SetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
            }

            if (_numberDiagCount < DiagnosticCount)
            {
                _numberDiagCount++;
                Log(LogLevel.Info,
                    "虚无伤害数字 #" + _numberDiagCount + "：写入 (" + color.r + "," + color.g + ","
                    + color.b + ")，数值 " + amount.ToString("0.##"));
            }
            // Returning false skips the original method, so the number is not drawn a second time
            // in the default color.
            return false;
        }

        /// <summary>
        /// 亮粉 → 洋红的往返渐变：每个数字前进一档，10 档一个来回。
        /// </summary>
        private static Color32 CurrentGradientColor()
        {
            // Example: step 7 gives 7 % 10 = 7, which is past lastStep 5, so value = 10 - 7 = 3.
            // Abs keeps the index non-negative if the counter ever becomes negative.
            int wrapped = Mathf.Abs(_numberColorStep % (DamageNumberSteps * 2 - 2));
            int lastStep = DamageNumberSteps - 1;
            float value = wrapped <= lastStep ? wrapped : (DamageNumberSteps * 2 - 2) - wrapped;
            // Maps value 0..5 onto 0..3 across three blend segments. Example: value 3 gives 1.8,
            // which is 80% of the way from Rose to Hot; value 5 gives 3, pure Magenta.
            float position = value / lastStep * 3f;
            if (position < 1f)
                return Color.Lerp(DamageNumberBright, DamageNumberRose, position);
            if (position < 2f)
                return Color.Lerp(DamageNumberRose, DamageNumberHot, position - 1f);
            return Color.Lerp(DamageNumberHot, DamageNumberMagenta, position - 2f);
        }

        private static float TickRateValue()
        {
            float value = _tickRate != null ? _tickRate.Value : 8f;
            return value > 0.01f ? value : 8f; // 防护：0 / 负数会让读条 tick 停摆
        }

        private static float DamagePerTickValue()
        {
            float value = _damagePerTick != null ? _damagePerTick.Value : 2.5f;
            return value > 0f ? value : 2.5f; // 0 = 单发没伤害，不是调整，按默认处理
        }

        private static float ProcPerTickValue()
        {
            float value = _procPerTick != null ? _procPerTick.Value : 0.75f;
            // Zero is accepted here, unlike damage, so hits can carry no proc; only negative
            // values fall back to 0.75.
            return value >= 0f ? value : 0.75f;
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently before Init supplies a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
