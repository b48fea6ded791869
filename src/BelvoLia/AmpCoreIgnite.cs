/*
 * Two Harmony patches that change Operator drone behaviour and are configured through BepInEx. The
 * first adds IgniteOnHit to a DroneBallShootableController's ProjectileDamage once damageStored
 * reaches a set fraction of maxDamageStored. That check runs again after every OnTakeDamageServer
 * and SetDamageStored call. The second raises CharacterBody.moveSpeed while a DroneCarry state
 * keeps a per-body expiry mark fresh, and it scales the static Vault.exitVerticalVelocity only for
 * the duration of Vault.OnEnter. For each class, Init binds config and the logger before Patch
 * decides which hooks to install; Summary reports the active settings. Reflection targets are
 * resolved at type initialization; a missing one makes Patch log and return, and runtime postfixes
 * catch and log their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace BelvoLia
{
    /// <summary>
    /// 增幅核心「满蓄力才点燃」：增幅核心的爆炸伤害默认不带点燃。
    /// 这里把伤害的点燃标记加上——但**只在接近满蓄力（≥ 阈值，默认 85% = 1700%）时才加**；
    /// 低于阈值的爆炸不加点燃。
    /// 反射取值 + try/catch，取不到就安静关掉。
    /// 逻辑：若 damageStored / maxDamageStored ≥ 阈值 且 damage.damageType 没带 Ignite → 补上。
    /// 挂在 OnTakeDamageServer（末尾）+ SetDamageStored（末尾）上，蓄力一变就重新判一次。
    /// </summary>
    internal static class AmpCoreIgnite
    {
        /// <summary>
        /// Config section name, shared with AscentProtocolTweak.
        /// </summary>
        private const string Section = "Operator";
        /// <summary>
        /// Normalized ratio compared against damageStored / maxDamageStored; with a max of 2000,
        /// ignite needs at least 1700 stored.
        /// </summary>
        private const float DefaultChargeThreshold = 0.85f; // 0.85 × 2000% = 1700%
        /// <summary>
        /// Null until Init runs, and Enabled then treats the feature as on.
        /// </summary>
        private static ConfigEntry<bool>? _enabled;
        /// <summary>
        /// Null until Init runs, and Threshold() then falls back to the default; the bound value is
        /// not clamped, so above 1 no ratio reaches it and at or below 0 any non-negative ratio
        /// passes.
        /// </summary>
        private static ConfigEntry<float>? _threshold;

        /// <summary>
        /// Must run before Patch: it binds both entries and stores the logger that Patch and
        /// ApplyIgnite write to.
        /// </summary>
        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "AmpCoreFullChargeIgnite", true,
                "增幅核心接近满蓄力（≥1700%）时，其爆炸伤害是否附带点燃。");
            _threshold = cfg.Bind(Section, "AmpCoreIgniteChargeThreshold", DefaultChargeThreshold,
                "点燃所需的归一化充能比（0~1）。0.85 × 2000% = 1700%。\n" +
                "1 = 只有真正满蓄力（2000%）才点燃。默认 0.85。");
        }

        internal static string Summary()
        {
            // A threshold of 0.85 prints as ≥85%.
            if (!Enabled) return " [增幅核心满蓄力点燃:关]";
            return " [增幅核心满蓄力点燃:≥" + (Threshold() * 100f).ToString("0") + "%]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Read once at patch time; when off, no hooks are installed, and ApplyIgnite also
            // re-checks Enabled on every call.
            if (!Enabled)
            {
                _log.LogInfo("增幅核心满蓄力点燃：按配置关闭。");
                return;
            }

            // Any one missing reflection target skips both hooks.
            if (ControllerType == null || StoredField == null || MaxStoredField == null || DamageField == null || DamageTypeField == null)
            {
                _log.LogError("增幅核心满蓄力点燃补丁失败：取不到 DroneBallShootableController 的相关字段。");
                return;
            }

            MethodInfo? takeDamage = AccessTools.Method(ControllerType, "OnTakeDamageServer");
            MethodInfo? setter = AccessTools.Method(ControllerType, "SetDamageStored");
            if (takeDamage == null || setter == null)
            {
                _log.LogError("增幅核心满蓄力点燃补丁失败：取不到 OnTakeDamageServer / SetDamageStored。");
                return;
            }

            // The same postfix goes on both methods and runs after the original, so it sees
            // damageStored already updated, whether the charge grew from a hit or was set
            // directly.
            harmony.Patch(takeDamage,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AmpCoreIgnite), nameof(ApplyIgnite))));
            harmony.Patch(setter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AmpCoreIgnite), nameof(ApplyIgnite))));
            _log.LogInfo("补丁已挂载：" + ControllerType.Name + ".OnTakeDamageServer / SetDamageStored <- ApplyIgnite（充能比≥" + Threshold().ToString("0.##") + " 时给 ProjectileDamage 加 IgniteOnHit）");
        }

        /// <summary>
        /// Harmony passes the patched controller through the __instance name; it is typed object
        /// because the controller type is known only by reflection. The flag is only ever added
        /// here, so a ratio that later drops below the threshold leaves an already added
        /// IgniteOnHit in place.
        /// </summary>
        private static void ApplyIgnite(object __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;

                float stored = (float)StoredField.GetValue(__instance);
                float max = (float)MaxStoredField.GetValue(__instance);
                // Avoids dividing by zero; a zero or negative max skips the check.
                if (max <= 0f) return;
                // Example: 1800 / 2000 = 0.9 ≥ 0.85, so ignite is added; 1600 / 2000 = 0.8 returns
                // at the next line.
                float ratio = stored / max;
                if (ratio < Threshold()) return; // 低倍率/中倍率不加

                object damage = DamageField.GetValue(__instance);
                if (damage == null) return;

                // The combo is cast out of the boxed field value, so the change reaches the
                // ProjectileDamage only through the SetValue below.
                DamageTypeCombo combo = (DamageTypeCombo)DamageTypeField.GetValue(damage);
                // Returning here makes repeated calls a no-op, so an already ignited projectile is
                // not logged again.
                if ((combo.damageType & DamageType.IgniteOnHit) != 0) return; // 已经带点燃

                combo.damageType |= DamageType.IgniteOnHit;
                DamageTypeField.SetValue(damage, combo);
                // Success logging is capped at the first 12 applications across all controllers.
                if (_appliedCount < 12)
                {
                    _appliedCount++;
                    _log.LogInfo("增幅核心满蓄力点燃已触发 #" + _appliedCount.ToString() + "：充能 " + stored.ToString("0.##") + "/" + max.ToString("0.##") + " = " + (ratio * 100f).ToString("0") + "%（≥" + (Threshold() * 100f).ToString("0") + "%），爆炸伤害已加 IgniteOnHit。");
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed silently.
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    _log.LogWarning("增幅核心满蓄力点燃后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// A missing config entry counts as enabled, matching the bound default of true.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;
        private static float Threshold() => _threshold != null ? _threshold.Value : DefaultChargeThreshold;

        /// <summary>
        /// Null when the type is not found, and the three dependent field handles then stay null
        /// too.
        /// </summary>
        private static readonly Type? ControllerType = AccessTools.TypeByName("RoR2.Projectile.DroneBallShootableController");
        private static readonly FieldInfo? StoredField = ControllerType != null ? AccessTools.Field(ControllerType, "damageStored") : null;
        private static readonly FieldInfo? MaxStoredField = ControllerType != null ? AccessTools.Field(ControllerType, "maxDamageStored") : null;
        private static readonly FieldInfo? DamageField = ControllerType != null ? AccessTools.Field(ControllerType, "damage") : null;
        /// <summary>
        /// Looked up on ProjectileDamage directly, so it does not depend on ControllerType
        /// resolving.
        /// </summary>
        private static readonly FieldInfo? DamageTypeField = AccessTools.Field(typeof(ProjectileDamage), "damageType");

        private static ManualLogSource? _log;
        /// <summary>
        /// Shared by all controllers, and only ever incremented up to the cap.
        /// </summary>
        private static int _appliedCount;
        private static bool _missingLogged;
    }

    /// <summary>
    /// SHIFT「上升协议」——搭乘无人机的状态 <c>DroneTech.DroneCarry</c> 时
    /// 给玩家**移速**和**跳离时向上速度**的一点助力。
    ///
    /// - 移速：直接改角色属性 CharacterBody.moveSpeed（不是 CharacterMotor.walkSpeed）。
    ///   搭乘状态在跑时，moveSpeed 属性 × MoveSpeedMultiplier（配置，默认 1.25，即 +25%），
    ///   这样属性显示一看就知道这值是不是在生效。
    ///   离开搭乘时恢复原值（CharacterBody.RecalculateStats 重算）。
    ///   「持续搭乘」判定：
    ///     进入时打标 RidingUntil[id] = now + 5s，
    ///     FixedUpdateAuthority 持续延续、OnExit 时清除，
    ///     RecalculateStats 的后缀读这个表（见 RecalculateStatsPostfix）。
    ///
    /// - 跳跃：Vault.OnEnter 前缀里把静态 exitVerticalVelocity ×JumpVelocityMultiplier（配置，默认 1.5，即 150%），
    ///   后缀复原原值。
    ///
    /// 两个开关可单独关：
    ///   AscentProtocolMoveSpeedMultiplier — 1.25，0 或负数表示不改；
    ///   AscentProtocolJumpVelocityMultiplier — 1.5，0 或负数表示不改。
    /// 全部反射取值 + try/catch，任何一条取不到就安静跳过，绝不让游戏挂掉。
    /// </summary>
    public static class AscentProtocolTweak
    {
        private const string Section = "Operator";
        private const float DefaultMoveSpeedMultiplier = 1.25f;
        private const float DefaultJumpVelocityMultiplier = 1.5f;
        /// <summary>
        /// Lifetime of a riding mark; each refresh moves the expiry to now + 5, so a body stays
        /// boosted until OnExit or until the mark is found expired.
        /// </summary>
        private const float RideGraceSeconds = 5f;

        /// <summary>
        /// Binds both multipliers and the logger; hooks read the values on every call, but Patch
        /// checks them only once to decide what to install.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _moveSpeedMultiplier = cfg.Bind(Section, "AscentProtocolMoveSpeedMultiplier", DefaultMoveSpeedMultiplier,
                "SHIFT「上升协议」搭乘无人机过程中的移动速度倍率。1.25 = ×125%。\n" +
                "直接乘在角色属性 CharacterBody.moveSpeed 上（不是 CharacterMotor.walkSpeed 那种临时乘区），\n" +
                "所以用属性显示 mod 可以一眼看到这个值变了。\n" +
                "设成 0 或负数表示不改（保持原版）。");
            _jumpVelocityMultiplier = cfg.Bind(Section, "AscentProtocolJumpVelocityMultiplier", DefaultJumpVelocityMultiplier,
                "SHIFT「上升协议」搭乘无人机时按跳跃给出的向上速度的倍率。1.5 = 原本的 150%。\n" +
                "设成 0 或负数表示不改（保持原版）。");
        }

        /// <summary>加进 Status 行，让用户知道当前配置（便于排查）。</summary>
        public static string Summary()
        {
            // Each part appears only when its multiplier is positive; 1.25 prints as ×125%.
            string s = "";
            if (MoveSpeedMultiplier() > 0f)
                s += " [搭乘无人机:移速属性×" + (MoveSpeedMultiplier() * 100f).ToString("0") + "%]";
            if (JumpVelocityMultiplier() > 0f)
                s += " [搭乘时跳跃:向上速度×" + (JumpVelocityMultiplier() * 100f).ToString("0") + "%]";
            return s;
        }

        private static float MoveSpeedMultiplier()
        {
            if (_moveSpeedMultiplier != null) return _moveSpeedMultiplier.Value;
            return DefaultMoveSpeedMultiplier;
        }

        private static float JumpVelocityMultiplier()
        {
            if (_jumpVelocityMultiplier != null) return _jumpVelocityMultiplier.Value;
            return DefaultJumpVelocityMultiplier;
        }

        public static void Patch(Harmony harmony)
        {
            // The two parts are independent, and either can skip itself without affecting the
            // other.
            PatchMoveSpeed(harmony);
            PatchJump(harmony);
        }

        // ==================== 搭乘 DroneCarry ====================
        // 直接改角色属性 CharacterBody.moveSpeed：
        //   进入（OnEnter）打标，搭乘状态在跑时 moveSpeed 属性 ×MoveSpeedMultiplier（配置），
        //   属性重算需要角色属性变了才触发，所以标记后手动 RecalculateStats 一次；
        //   离开（OnExit）清标 + 重算还原。
        private static void PatchMoveSpeed(Harmony harmony)
        {
            // A multiplier of 0 or below installs none of the four hooks.
            if (MoveSpeedMultiplier() <= 0f)
            {
                Log(LogLevel.Info, "上升协议（搭乘移速）：按配置保持原版。");
                return;
            }

            if (DroneCarryType == null || MoveSpeedSetter == null)
            {
                Log(LogLevel.Warning, "上升协议（搭乘移速）补丁跳过：取不到 EntityStates.DroneTech.DroneCarry 或 CharacterBody.moveSpeed 的 setter。");
                return;
            }

            var onEnter = AccessTools.Method(DroneCarryType, "OnEnter");
            var onExit = AccessTools.Method(DroneCarryType, "OnExit");
            var fixedUpdate = AccessTools.Method(DroneCarryType, "FixedUpdateAuthority");
            // RecalculateStats is patched for every CharacterBody; its postfix only changes bodies
            // that hold a live mark in RidingUntil.
            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (onEnter == null || onExit == null || fixedUpdate == null || recalc == null)
            {
                Log(LogLevel.Warning, "上升协议（搭乘移速）补丁跳过：取不到 DroneCarry.OnEnter/OnExit/FixedUpdateAuthority 或 CharacterBody.RecalculateStats。");
                return;
            }

            var markPost = new HarmonyMethod(AccessTools.Method(typeof(AscentProtocolTweak), nameof(MarkRidingPostfix)));
            // OnEnter / FixedUpdateAuthority 都挂标记：OnEnter 打基线，
            // FixedUpdateAuthority 每帧还在跑就延长（离开搭乘时 DroneCarry 的 OnExit 会把标记清掉）。
            harmony.Patch(onEnter, postfix: markPost);
            harmony.Patch(fixedUpdate, postfix: markPost);
            harmony.Patch(onExit, postfix: new HarmonyMethod(AccessTools.Method(typeof(AscentProtocolTweak), nameof(ClearRidingPostfix))));
            harmony.Patch(recalc, postfix: new HarmonyMethod(AccessTools.Method(typeof(AscentProtocolTweak), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Info, "补丁已挂载：DroneTech.DroneCarry.OnEnter/FixedUpdateAuthority/OnExit <- 搭乘标记；CharacterBody.RecalculateStats <- RecalculateStatsPostfix（搭乘时 moveSpeed 属性 ×" + (MoveSpeedMultiplier() * 100f).ToString("0") + "%）");
        }

        // ==================== SHIFT+跳·上升协议的向上速度 ====================
        // 静态 Vault.exitVerticalVelocity 在 OnEnter 期间 ×JumpVelocityMultiplier（配置），OnEnter 结束后复原，
        // 复原能避免影响别处读到的默认值。
        private static void PatchJump(Harmony harmony)
        {
            if (JumpVelocityMultiplier() <= 0f)
            {
                Log(LogLevel.Info, "上升协议（搭乘时跳跃）：按配置保持原版。");
                return;
            }

            if (VaultType == null || VaultVerticalField == null)
            {
                Log(LogLevel.Warning, "上升协议（搭乘时跳跃）补丁跳过：取不到 Vault.exitVerticalVelocity。");
                return;
            }

            var onEnter = AccessTools.Method(VaultType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "上升协议（搭乘时跳跃）补丁跳过：取不到 Vault.OnEnter。");
                return;
            }

            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AscentProtocolTweak), nameof(VaultOnEnterPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AscentProtocolTweak), nameof(VaultOnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：DroneTech.Vault.OnEnter <- VaultOnEnterPrefix/Postfix（跳跃向上速度 → ×" + (JumpVelocityMultiplier() * 100f).ToString("0") + "%）");
        }

        // ==================== 实现 ====================

        /// 搭乘标记：DroneCarry.OnEnter/FixedUpdateAuthority 每帧打一次基线（当前时间 + RideGraceSeconds）。
        public static void MarkRidingPostfix(object __instance)
        {
            try
            {
                // 这个开关只管移速，跳跃走 Vault 那套；两个开关可以单独开关
                if (MoveSpeedMultiplier() <= 0f) return;
                CharacterBody body = GetBody(__instance);
                if (body == null)
                {
                    // Warns only once per session.
                    if (!_loggedNoBody)
                    {
                        _loggedNoBody = true;
                        Log(LogLevel.Warning, "上升协议（搭乘移速）：从 DroneCarry 上取不到 CharacterBody，无法打搭乘标记（不影响其它功能）。");
                    }
                    return;
                }

                // Marks are keyed by the body's Unity instance ID.
                int id = body.GetInstanceID();
                // Must be read before the assignment below, which always creates the key.
                bool started = !RidingUntil.ContainsKey(id);
                RidingUntil[id] = Time.time + RideGraceSeconds;
                if (started)
                {
                    // 开始搭乘：让 moveSpeed 属性赶紧重算出 ×倍率，RecalculateStatsPostfix 会写属性。
                    body.RecalculateStats();
                    LogRide(body);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "上升协议（搭乘移速·标记）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Runs after DroneCarry.OnExit; it is not gated on the multiplier, so a mark is still
        /// cleared if the config changes mid-ride, and it recalculates only when a mark was
        /// actually removed.
        /// </summary>
        public static void ClearRidingPostfix(object __instance)
        {
            try
            {
                CharacterBody body = GetBody(__instance);
                if (body == null) return;
                if (RidingUntil.Remove(body.GetInstanceID()))
                {
                    // 结束搭乘：还原 moveSpeed 属性。
                    body.RecalculateStats();
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "上升协议（搭乘移速·清除）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// RecalculateStats 的后缀：搭乘状态在跑时角色速度 ×MoveSpeedMultiplier。
        /// 「持续搭乘」判定：若 RidingUntil[id] 存在且未到期（OnEnter 打基线/每帧 FixedUpdateAuthority 续期）
        ///   → moveSpeed *= 倍率；过期 → 清掉不动；没有 → 不动。
        /// 容错：reflection 拿不到 setter 就安静跳过。
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                float mul = MoveSpeedMultiplier();
                // A multiplier of 1 would change nothing, so the reflective setter call is
                // skipped.
                if (mul <= 0f || Math.Abs(mul - 1f) < 0.0001f) return;
                if (__instance == null || MoveSpeedSetter == null) return;
                // Quick exit for the common case where nobody is riding, since this runs on every
                // recalculation of every body.
                if (RidingUntil.Count == 0) return;
                int id = __instance.GetInstanceID();
                if (!RidingUntil.TryGetValue(id, out float until)) return;
                // An expired mark is noticed only on the next recalculation, so the raised value
                // stays until something triggers RecalculateStats.
                if (Time.time > until)
                {
                    // 过期：顺手清掉，避免之后的 RecalculateStats 还被放大
                    RidingUntil.Remove(id);
                    return;
                }
                float original = __instance.moveSpeed;
                // Writes the scaled value through the reflected moveSpeed setter.
                MoveSpeedSetter.Invoke(__instance, new object[] { original * mul });
                if (!_loggedMoveSpeed)
                {
                    _loggedMoveSpeed = true;
                    Log(LogLevel.Info, "上升协议（搭乘无人机）：moveSpeed 属性 ×" + mul.ToString("0.###") + "（" + original.ToString("0.##") + " → " + (original * mul).ToString("0.##") + "）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "上升协议（搭乘移速）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Walks state → characterMotor property → the CharacterBody component on the same
        /// GameObject; any missing link returns null, which callers treat as a reason to skip.
        /// </summary>
        private static CharacterBody? GetBody(object? state)
        {
            if (state == null || MotorProperty == null) return null;
            CharacterMotor? motor = MotorProperty.GetValue(state, null) as CharacterMotor;
            if (motor == null) return null;
            return motor.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Called on every ride start, unlike the once-only logs elsewhere.
        /// </summary>
        private static void LogRide(CharacterBody body)
        {
            Log(LogLevel.Info, "上升协议（搭乘无人机）：已开始搭乘，moveSpeed 属性重算为 " + body.moveSpeed.ToString("0.##") + "（基础移速 " + body.baseMoveSpeed.ToString("0.##") + "）。");
        }

        // ==================== 上升协议 · 向上速度（Vault.OnEnter 包装）====================
        //
        // exitVerticalVelocity 是 DroneTech.Vault 的静态字段。
        // 包装方式：Prefix 里把 Vault.exitVerticalVelocity 临时乘 JumpVelocityMultiplier，
        // Postfix 如有打标则还原，保证放大只在 OnEnter 期间生效。
        // 取不到或异常就安静跳过。

        public static void VaultOnEnterPrefix()
        {
            try
            {
                float mul = JumpVelocityMultiplier();
                if (mul <= 0f || VaultVerticalField == null) return;   // 配置约定 0/负 = 不改
                if (Math.Abs(mul - 1f) < 0.0001f) return;   // ×1 没变化，不必动原版
                // Without this guard a second prefix would save the already scaled value as the
                // original, and the restore would then leave it scaled.
                if (_vaultScaled) return;   // 防止重入
                // Convert.ToSingle accepts the boxed field value whatever numeric type it holds.
                float orig = Convert.ToSingle(VaultVerticalField.GetValue(null));
                _savedVerticalVelocity = orig;
                _vaultScaled = true;
                VaultVerticalField.SetValue(null, orig * mul);
                if (!_loggedJump)
                {
                    _loggedJump = true;
                    Log(LogLevel.Info, "上升协议（搭乘时跳跃）：向上速度 原版 ×" + orig.ToString("0.###") + " → ×" + (orig * mul).ToString("0.###") + "（" + (mul * 100f).ToString("0") + "%）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "上升协议（搭乘时跳跃）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Restores only when the prefix actually scaled, then clears the flag so the next OnEnter
        /// can scale again.
        /// </summary>
        public static void VaultOnEnterPostfix()
        {
            try
            {
                if (!_vaultScaled || VaultVerticalField == null) return;
                VaultVerticalField.SetValue(null, _savedVerticalVelocity);
                _vaultScaled = false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "上升协议（搭乘时跳跃·还原）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Skips logging when no logger is set, so hooks that run before Init do not throw.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Resolved once at type initialization; a null handle makes the matching Patch step log
        /// and skip.
        /// </summary>
        private static readonly Type? DroneCarryType = AccessTools.TypeByName("EntityStates.DroneTech.DroneCarry");
        private static readonly Type? VaultType = AccessTools.TypeByName("EntityStates.DroneTech.Vault");
        private static readonly PropertyInfo? MotorProperty = AccessTools.Property(typeof(EntityStates.EntityState), "characterMotor");
        /// <summary>
        /// Setter of the moveSpeed property, invoked by reflection with the scaled value.
        /// </summary>
        private static readonly MethodInfo? MoveSpeedSetter = AccessTools.PropertySetter(typeof(CharacterBody), "moveSpeed");
        private static readonly FieldInfo? VaultVerticalField = VaultType != null ? AccessTools.Field(VaultType, "exitVerticalVelocity") : null;

        // 仍在搭乘无人机的角色体 → 搭乘标记过期时间。OnEnter/FixedUpdateAuthority 每帧打基线，OnExit 时清除。
        private static readonly Dictionary<int, float> RidingUntil = new Dictionary<int, float>();

        /// <summary>
        /// Holds the unscaled exitVerticalVelocity; it is meaningful only while _vaultScaled is
        /// true.
        /// </summary>
        private static float _savedVerticalVelocity;
        /// <summary>
        /// Set by the prefix and cleared by the postfix; it is the handshake between them and the
        /// guard against re-entry.
        /// </summary>
        private static bool _vaultScaled;
        private static ConfigEntry<float>? _moveSpeedMultiplier;
        private static ConfigEntry<float>? _jumpVelocityMultiplier;
        /// <summary>
        /// Once-per-session log flags.
        /// </summary>
        private static bool _loggedMoveSpeed;
        private static bool _loggedJump;
        private static bool _loggedNoBody;
        private static ManualLogSource? _log;
    }
}
