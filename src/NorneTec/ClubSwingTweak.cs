/*
 * Reworks the light club swing by running a prefix before each ClubSwing.OnEnter, so the vanilla
 * OnEnter reads the changed fields. For bodies that ChargedSlamRework.IsFalseSon accepts, the
 * prefix overwrites damageCoefficient and baseDuration on the swing state. Then, unless
 * ChargedSlamRework reports the slam window open, it changes the character motor's velocity on the
 * server. It can add a flat forward push and optionally cancel a downward fall. Every setting is
 * read through an accessor that falls back to a default when Init has not bound the config. Patch
 * installs nothing when all features are off.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using EntityStates;
using EntityStates.FalseSon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NorneTec
{
    /// 库尔加「被遗弃者之槌」轻击改造（全部可在配置里调整）：
    ///
    ///   ① 轻击伤害倍率 450% → 380%（设 0/负数即保持原版）。
    ///   ② 轻击基础攻击间隔 0.9 秒 → 0.6 秒（设 0/负数即保持原版）。
    ///   ③ 挥舞时给自己叠加一段水平向前的速度；可选：正在下落时把纵向速度归零。
    ///        · 只在服务端改速度；
    ///        · 正在下砸窗口里不叠速度。
    ///
    /// 挂载点只有一个：FalseSon.ClubSwing.OnEnter() 的【前缀】，在原版 OnEnter 读这些字段之前改好。
    public static class ClubSwingTweak
    {
        static readonly Type ClubSwingType = typeof(ClubSwing);
        /// <summary>
        /// Both fields are declared on BasicMeleeAttack and written on the ClubSwing instance
        /// passed to the prefix.
        /// </summary>
        static readonly FieldInfo DamageField = AccessTools.Field(typeof(BasicMeleeAttack), "damageCoefficient");
        static readonly FieldInfo DurationField = AccessTools.Field(typeof(BasicMeleeAttack), "baseDuration");
        /// <summary>
        /// The characterBody getter is resolved on EntityState and invoked on the swing state to
        /// find whose swing it is.
        /// </summary>
        static readonly MethodInfo BodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");

        private const string Section = "FalseSon";

        /// 原版挥舞伤害 450%。
        private const float VanillaDamageCoefficient = 4.5f;
        private const float DefaultDamageCoefficient = 3.8f;     // 挥舞 380%
        private const float DefaultBaseDuration = 0.6f;
        private const float DefaultForwardVelocity = 10f;

        private static ConfigEntry<float> _damageCoefficient;
        private static ConfigEntry<float> _baseDuration;
        private static ConfigEntry<bool> _forwardEnabled;
        private static ConfigEntry<float> _forwardVelocity;
        private static ConfigEntry<bool> _resetFallSpeed;
        private static ManualLogSource _log;

        static bool _loggedDamage;
        static bool _loggedDuration;
        /// <summary>
        /// -999 lets the first movement log through; afterwards it is limited to one every 3
        /// seconds.
        /// </summary>
        static float _lastMoveLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _damageCoefficient = cfg.Bind(
                Section, "ClubSwingDamageCoefficient", DefaultDamageCoefficient,
                "M1「被遗弃者之槌」轻击（挥舞）的伤害倍率。3.8 = 380%（原版 4.5 = 450%）。\n" +
                "只影响轻击，猛击的倍率在 ChargedSlamDamageCoefficient 里单独设置。\n" +
                "设成 0 或负数表示不改（保持原版 450%）。");
            _baseDuration = cfg.Bind(
                Section, "ClubSwingBaseDuration", DefaultBaseDuration,
                "M1 轻击（挥舞）的基础攻击间隔（秒）。0.6 = 0.6 秒（原版 0.9）。\n" +
                "实际时长还会除以攻击速度，所以数值越小挥得越快。\n" +
                "设成 0 或负数表示不改（保持原版）。");
            _forwardEnabled = cfg.Bind(
                Section, "ClubSwingForwardVelocityEnabled", true,
                "M1 挥舞时是否给自己一次向前的速度（水平正前方）。");
            _forwardVelocity = cfg.Bind(
                Section, "ClubSwingForwardVelocity", DefaultForwardVelocity,
                "M1 挥舞时叠加的前冲速度（米/秒），方向为水平正前方。\n" +
                "是在当前速度上叠加，随后会按加速度被磨回正常移速。");
            _resetFallSpeed = cfg.Bind(
                Section, "ClubSwingResetFallSpeedEnabled", false,
                "M1 挥舞时，若当前纵向速度为向下（正在下落），是否把纵向速度归零。\n" +
                "默认 false：挥舞不再影响下落速度。");
        }

        public static string Summary()
        {
            string s = "";
            // Example: a coefficient of 3.8 adds " [轻击倍率380%]"; zero or negative adds nothing,
            // matching the "keep vanilla" meaning.
            if (DamageCoefficient() > 0f) s += " [轻击倍率" + (DamageCoefficient() * 100f).ToString("0") + "%]";
            if (BaseDuration() > 0f)
                s += " [攻击间隔" + BaseDuration().ToString("0.##") + "s]";
            if (ForwardEnabled())
                s += " [挥舞前冲+" + ForwardVelocity().ToString("0.##") + "m/s" +
                     (ResetFallSpeed() ? "且下落速度归零" : "") + "]";
            else if (ResetFallSpeed())
                s += " [挥舞下落速度归零]";
            return s;
        }

        // ---- 读配置（容错：Config 未就绪时回落到默认值，避免回调里崩掉）--------------------------
        static float DamageCoefficient()
        {
            return _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient;
        }
        static float BaseDuration()
        {
            return _baseDuration != null ? _baseDuration.Value : DefaultBaseDuration;
        }
        static bool ForwardEnabled()
        {
            // Unbound, the forward push counts as enabled.
            return _forwardEnabled == null ? true : _forwardEnabled.Value;
        }
        static float ForwardVelocity()
        {
            return _forwardVelocity != null ? _forwardVelocity.Value : DefaultForwardVelocity;
        }
        static bool ResetFallSpeed()
        {
            // Unbound, this reports true, while the bound config default is false.
            return _resetFallSpeed == null ? true : _resetFallSpeed.Value;
        }

        // ---------------------------------------------- 补丁挂载 ----------------------------------
        public static void Patch(Harmony harmony)
        {
            // Movement counts as active if either the push or the fall reset is on, matching the
            // early return in ApplyForwardVelocity.
            bool move = ForwardEnabled() || ResetFallSpeed();
            bool anyDamage = DamageCoefficient() > 0f;
            bool anyTiming = BaseDuration() > 0f;
            if (!move && !anyDamage && !anyTiming)
            {
                Log(LogLevel.Info, "轻击改造：按配置全部保持原版，不挂补丁。");
                return;
            }

            var onEnter = AccessTools.Method(ClubSwingType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "轻击改造补丁失败：取不到 ClubSwing.OnEnter。");
                return;
            }
            // 必须卡在 OnEnter 之前：原版 OnEnter 用的是这些字段当时的值。
            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ClubSwingTweak), "ClubSwingOnEnterPrefix")));

            string parts = "轻击 " + (DamageCoefficient() * 100f).ToString("0") + "%";
            if (anyTiming) parts += "，间隔" + BaseDuration().ToString("0.##") + "s";
            if (ForwardEnabled()) parts += "，前冲+" + ForwardVelocity().ToString("0.##") + "m/s";
            if (ResetFallSpeed()) parts += "，下落速度归零";
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.ClubSwing.OnEnter <- ClubSwingOnEnterPrefix（" + parts + "）");
        }

        // ---------------------------------------------- OnEnter 前缀 ------------------------------
        //   ① 伤害倍率   ② 攻击间隔   ③ 水平前冲（下砸窗口内跳过）。
        //
        public static void ClubSwingOnEnterPrefix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                var body = GetBody(__instance);
                // Other bodies using ClubSwing keep vanilla values.
                if (body == null || !ChargedSlamRework.IsFalseSon(body)) return;

                // Damage and duration are applied even inside the slam window; only the velocity
                // change is skipped there.
                ApplyDamage(__instance);
                ApplyDuration(__instance);

                // 正在下砸窗口：别再叠水平速度。
                if (ChargedSlamRework.IsSlamWindowOpen(body)) return;
                ApplyForwardVelocity(body);
            }
            catch (Exception ex)
            {
                // 挥击是高频入口，绝不能因为这里抛异常把库尔加的基础攻击整个掐掉。
                Log(LogLevel.Warning, "轻击改造异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 挥舞轻击的伤害倍率。
        private static void ApplyDamage(object instance)
        {
            float want = DamageCoefficient();
            // Zero or negative means keep whatever the state already has.
            if (want <= 0f || DamageField == null) return;

            float now = Convert.ToSingle(DamageField.GetValue(instance));
            // Skip the write and the log when the field is already within 0.0001 of the target.
            if (Math.Abs(now - want) < 0.0001f) return;

            DamageField.SetValue(instance, want);
            if (!_loggedDamage)
            {
                _loggedDamage = true;
                // Prints the constant 450% next to the value actually read, so a different game
                // value shows up in the log.
                Log(LogLevel.Info,
                    "轻击伤害倍率：原版 " + (VanillaDamageCoefficient * 100f).ToString("0") +
                    "%（读到 " + (now * 100f).ToString("0") + "%） → " + (want * 100f).ToString("0") + "%。");
            }
        }

        // 挥舞轻击的基础攻击间隔（BasicMeleeAttack.baseDuration）。
        private static void ApplyDuration(object instance)
        {
            float want = BaseDuration();
            if (want <= 0f || DurationField == null) return;

            float now = Convert.ToSingle(DurationField.GetValue(instance));
            if (Math.Abs(now - want) < 0.0001f) return;   // 已是目标值：不写、不刷日志

            // Written before vanilla OnEnter runs, so that method uses 0.6 rather than the field's
            // earlier value.
            DurationField.SetValue(instance, want);
            if (!_loggedDuration)
            {
                _loggedDuration = true;
                Log(LogLevel.Info,
                    "轻击攻击间隔：原版 0.9 秒" +
                    "（读到 " + now.ToString("0.###") + "s） → " + want.ToString("0.###") + "s。");
            }
        }

        private static void ApplyForwardVelocity(CharacterBody body)
        {
            if (!ForwardEnabled() && !ResetFallSpeed()) return;
            // The prefix also runs on clients, where damage and duration are still set, but
            // velocity is changed only on the server.
            if (!NetworkServer.active) return;              // 只在服务端改速度
            var motor = body.characterMotor;
            if (motor == null) return;

            // Work on a local copy and write it back once, so both adjustments land together.
            Vector3 vel = motor.velocity;

            // 先把纵向速度处理掉（若开启），再叠水平前冲——垂直归零不会把刚叠的水平速度带走。
            if (ResetFallSpeed() && vel.y < 0f) vel.y = 0f;

            if (ForwardEnabled())
            {
                Vector3 forward = GetFlatForward(body);
                // A zero forward vector from GetFlatForward adds nothing, but the fall reset above
                // still applies.
                if (forward.sqrMagnitude >= 0.0001f)
                    vel += forward * ForwardVelocity();    // 叠加，随后被磨回正常移速
            }

            // Example: velocity (3, -5, 0), forward (0, 0, 1), push 10, reset on; the result is
            // (3, 0, 10).
            motor.velocity = vel;

            if (Time.time - _lastMoveLogAt >= 3f)
            {
                _lastMoveLogAt = Time.time;
                Log(LogLevel.Info,
                    "轻击前冲：速度 → " + vel.magnitude.ToString("0.##") + " m/s（纵向 " +
                    vel.y.ToString("0.##") + "）。");
            }
        }

        /// 优先用瞄准方向；为零向量时回落到身体朝向。
        /// 只清掉垂直分量得到水平前向。
        private static Vector3 GetFlatForward(CharacterBody body)
        {
            // Example: aim (0.6, 0.8, 0) flattens to (0.6, 0, 0) and normalizes to (1, 0, 0).
            // Aiming straight up flattens to zero, so no push is applied.
            Vector3 aim = Vector3.zero;
            if (body.inputBank != null) aim = body.inputBank.aimDirection;
            if (aim.sqrMagnitude < 0.0001f && body.characterDirection != null)
                aim = body.characterDirection.forward;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.0001f) return Vector3.zero;
            return aim.normalized;
        }

        // ---------------------------------------------- 辅助 --------------------------------------
        private static CharacterBody GetBody(object instance)
        {
            if (instance == null || BodyGetter == null) return null;
            // The as-cast returns null for anything that is not a CharacterBody, and the prefix
            // then returns early.
            return BodyGetter.Invoke(instance, null) as CharacterBody;
        }

        private static void Log(LogLevel level, string message)
        {
            // With no logger from Init, all logging is skipped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
