/*
 * Scales the Drifter's three-hit blunt-force combo by how much junk the character holds, using
 * Harmony hooks on the attack states' OnEnter. DrifterBluntForceSlamDamage raises the third hit's
 * damage coefficient and owns ReadJunk and ReadJunkCount, the reflective reader the other two
 * classes share. DrifterBluntForceSwingDamage raises the first two hits, and
 * DrifterBluntForceAttackSpeed adds an attack-speed bonus that shrinks as junk grows. Each class
 * needs Init for logging and Patch to install its hook. Each filters by exact state type, swallows
 * exceptions and logs only its first success.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Drifter;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace EvveTor
{
    internal static class DrifterBluntForceSlamDamage
    {
        private const float VanillaThirdCoefficient = 3.5f;
        /// <summary>
        /// 砸击专用：比挥击的 0.09 大一倍多。
        /// </summary>
        private const float DamagePerJunk = 0.2f;
        /// <summary>
        /// Junk above 24 adds nothing, regardless of the capacity configured in
        /// DrifterJunkCapacity, so a capacity of 30 still tops out at 830%.
        /// </summary>
        private const int JunkCap = 24;

        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityState), "characterBody");
        /// <summary>
        /// Non-public getters are accepted; a null here only makes ReadJunk fall through to the
        /// backing field.
        /// </summary>
        private static readonly MethodInfo CurrentJunkGetter =
            (AccessTools.Property(typeof(JunkController), "CurrentJunk")) != null
                ? AccessTools.Property(typeof(JunkController), "CurrentJunk").GetGetMethod(true)
                : null;
        private static readonly FieldInfo CurrentJunkField =
            AccessTools.Field(typeof(JunkController), "_currentJunk");

        private static ManualLogSource _log;
        private static bool _logged;

        internal static void Init(ManualLogSource logger) { _log = logger; }

        internal static string Summary()
        {
            return " [钝击砸击:350%+20%×垃圾]";
        }

        internal static void Patch(Harmony harmony)
        {
            Type thirdType = typeof(BluntForceHit3);
            // 只认第三击（砸击）自身的 OnEnter；父类 BluntForceBase.OnEnter
            // 由 DrifterBluntForceSwingDamage 处理，这里不重复乘。
            MethodInfo onEnter = AccessTools.Method(thirdType, nameof(EntityState.OnEnter));

            if (onEnter == null)
            {
                Log(LogLevel.Error, "钝击砸击加伤补丁失败：取不到 BluntForceHit3.OnEnter。");
                return;
            }

            harmony.Patch(
                original: onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterBluntForceSlamDamage), nameof(ThirdOnEnterPrefix)))
            );

            Log(LogLevel.Info, "补丁已挂载：" + thirdType.Name + ".OnEnter <- ThirdOnEnterPrefix（砸击 350% + 20%×垃圾，上限 24 = 830%，动作/时长/小跳全原版）");
        }

        /// <summary>
        /// 砸击 BluntForceHit3 进入前，把 <c>damageCoefficient</c> 设为 350% + 20%×垃圾（上限 24 垃圾 = 830%）。
        /// 原版第三击系数固定 3.5（basemeleeattackswing_damageCoefficient2）。
        /// 基类 <c>BluntForceBase.OnEnter</c> 走到 FireMeleeOverlap 时拿到的是这里改后的值。
        /// 动作参数（位移/无敌/速度/duration/RefreshFlight）全部不动 —— 只改伤害。
        /// </summary>
        private static void ThirdOnEnterPrefix(BluntForceHit3 __instance)
        {
            try
            {
                // An exact type match, so a subclass of BluntForceHit3 reaching this method keeps
                // its own coefficient.
                if (__instance == null || __instance.GetType() != typeof(BluntForceHit3)) return;
                if (CharacterBodyProperty == null) return;

                CharacterBody body = CharacterBodyProperty.GetValue(__instance, null) as CharacterBody;
                if (body == null) return;

                // 直接读 JunkController 上的值（CurrentJunk / _currentJunk）。
                JunkController junk = body.GetComponent<JunkController>();
                if (junk == null) return;
                int count = ReadJunk(junk);
                // Zero junk exits without writing, so the state keeps whatever coefficient it
                // started with instead of being reset to 3.5.
                if (count <= 0) return;
                if (count > JunkCap) count = JunkCap;

                // For example, 10 junk gives 3.5 + 0.2×10 = 5.5 (550%), and the cap gives 3.5 +
                // 4.8 = 8.3. The value is built from the constant, not from the current
                // coefficient, so repeated entries never compound.
                float newCoefficient = VanillaThirdCoefficient + DamagePerJunk * count;
                __instance.damageCoefficient = newCoefficient;

                // Only the first successful change in the session is logged; later ones are
                // silent.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "钝击砸击加伤已生效：第三击伤害倍率 " + (VanillaThirdCoefficient * 100f).ToString("0") + "% → " + (newCoefficient * 100f).ToString("0") + "%（垃圾 " + count + " 个，每个 +20%，上限 24 = 830%）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "钝击砸击加伤异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Shared entry point for the swing and attack-speed hooks; returns 0 for a null body or
        /// for one without a JunkController.
        /// </summary>
        internal static int ReadJunkCount(CharacterBody body)
        {
            if (body == null) return 0;
            JunkController junk = body.GetComponent<JunkController>();
            if (junk == null) return 0;
            return ReadJunk(junk);
        }

        /// <summary>
        /// Prefers the CurrentJunk getter and falls back to the _currentJunk field when the getter
        /// is absent, throws or returns null. Every failure ends at 0, which all callers treat as
        /// no bonus. Convert.ToInt32 rounds a non-integer value to the nearest integer.
        /// </summary>
        private static int ReadJunk(JunkController controller)
        {
            if (CurrentJunkGetter != null)
            {
                try
                {
                    object value = CurrentJunkGetter.Invoke(controller, null);
                    if (value != null) return Convert.ToInt32(value);
                }
                catch (Exception) { }
            }
            if (CurrentJunkField != null)
            {
                try
                {
                    object value = CurrentJunkField.GetValue(controller);
                    if (value != null) return Convert.ToInt32(value);
                }
                catch (Exception) { }
            }
            return 0;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    internal static class DrifterBluntForceSwingDamage
    {
        /// <summary>
        /// 原版挥击伤害倍率 1.7（basemeleeattackswing_damageCoefficient）。
        /// </summary>
        private const float VanillaSwingCoefficient = 1.7f;
        /// <summary>
        /// Per-junk swing bonus; with the cap of 24 it gives 1.7 + 0.09×24 = 3.86 (386%).
        /// </summary>
        private const float DamagePerJunk = 0.09f;
        private const int JunkCap = 24;

        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityState), "characterBody");

        private static ManualLogSource _log;
        private static bool _logged;

        internal static void Init(ManualLogSource logger) { _log = logger; }

        internal static string Summary()
        {
            return " [钝击挥击:170%+9%×垃圾]";
        }

        internal static void Patch(Harmony harmony)
        {
            Type baseType = typeof(BluntForceBase);
            // Hooks the base-class OnEnter, so the prefix fires for every BluntForceBase
            // derivative and has to filter by type itself.
            MethodInfo onEnter = AccessTools.Method(baseType, nameof(EntityState.OnEnter));

            if (onEnter == null)
            {
                Log(LogLevel.Error, "钝击挥击加伤补丁失败：取不到 BluntForceBase.OnEnter。");
                return;
            }

            harmony.Patch(
                original: onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterBluntForceSwingDamage), nameof(BaseOnEnterPrefix)))
            );

            Log(LogLevel.Info, "补丁已挂载：" + baseType.Name + ".OnEnter <- BaseOnEnterPrefix（仅 Hit1/Hit2 挥击 170% + 9%×垃圾，上限 24 = 386%；砸击/SuffocateSlam/BluntForceTornado 不碰）");
        }

        /// <summary>
        /// 只改 BluntForceHit1/BluntForceHit2 的伤害倍率，OnEnter 早于基类 FireMeleeOverlap。
        /// 其他 BluntForceBase 派生类（砸击/BluntForceTornado/SuffocateSlam）保持原版系数，不在这里乘。
        /// </summary>
        private static void BaseOnEnterPrefix(BluntForceBase __instance)
        {
            try
            {
                if (__instance == null || CharacterBodyProperty == null) return;

                Type instanceType = __instance.GetType();
                // The exact type checks exclude BluntForceHit3 and every other derivative, so the
                // slam is never scaled by both this prefix and ThirdOnEnterPrefix.
                if (instanceType != typeof(BluntForceHit1)
                    && instanceType != typeof(BluntForceHit2)) return;

                CharacterBody body = CharacterBodyProperty.GetValue(__instance, null) as CharacterBody;
                if (body == null) return;

                // Reuses the slam class's reader, so all three hooks count junk the same way.
                int count = DrifterBluntForceSlamDamage.ReadJunkCount(body);
                if (count <= 0) return;
                if (count > JunkCap) count = JunkCap;

                // For example, 10 junk gives 1.7 + 0.9 = 2.6 (260%).
                float newCoefficient = VanillaSwingCoefficient + DamagePerJunk * count;
                __instance.damageCoefficient = newCoefficient;

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "钝击挥击加伤已生效：" + instanceType.Name + " 伤害倍率 " + (VanillaSwingCoefficient * 100f).ToString("0") + "% → " + (newCoefficient * 100f).ToString("0") + "%（垃圾 " + count + " 个，每个 +9%，上限 24 = 386%）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "钝击挥击加伤异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    internal static class DrifterBluntForceAttackSpeed
    {
        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityState), "characterBody");
        /// <summary>
        /// attackSpeedStat is declared on BaseState, so it is read and written on the state
        /// instance, not on the body.
        /// </summary>
        private static readonly FieldInfo AttackSpeedField =
            AccessTools.Field(typeof(BaseState), "attackSpeedStat");

        /// <summary>
        /// The bonus starts at +120% with no junk and loses 5 points per junk, reaching zero at 24.
        /// </summary>
        private const float BaseBonus = 1.2f;
        private const float BonusPerJunk = 0.05f;
        private const int JunkCap = 24;

        private static ManualLogSource _log;
        private static bool _logged;

        internal static void Init(ManualLogSource logger) { _log = logger; }

        internal static string Summary()
        {
            return " [钝击攻速:+120%-5%×垃圾(24归零)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Patching BaseState.OnEnter touches the entry of every state; the postfix filters
            // this down to the three blunt-force hits.
            MethodInfo onEnter = AccessTools.Method(typeof(BaseState), nameof(EntityState.OnEnter));
            // All three handles are checked together here because the postfix dereferences them
            // without further null checks.
            if (onEnter == null || CharacterBodyProperty == null || AttackSpeedField == null)
            {
                Log(LogLevel.Error, "钝击攻速补丁失败：取不到 BaseState.OnEnter / characterBody / attackSpeedStat（OnEnter=" + (onEnter == null ? "缺失" : "OK") + "，characterBody=" + (CharacterBodyProperty == null ? "缺失" : "OK") + "，attackSpeedStat=" + (AttackSpeedField == null ? "缺失" : "OK") + "）。");
                return;
            }

            harmony.Patch(
                original: onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(DrifterBluntForceAttackSpeed), nameof(BaseOnEnterPostfix)))
            );

            Log(LogLevel.Info, "补丁已挂载：EntityStates.BaseState.OnEnter <- BaseOnEnterPostfix（仅 Hit1/Hit2/Hit3：攻击速度 +120% - 5%×垃圾，24 个归零）");
        }

        /// <summary>
        /// BluntForce Hit1/Hit2/Hit3 进入后，把本实例的 attackSpeedStat 乘成 (1 + 1.2 − 0.05×垃圾) 倍。
        /// 只在三段钝击上设：其他状态（SuffocateSlam / BluntForceTornado 等）都跳过。
        /// 垃圾 &gt;= 24 时加成 ≤ 0，直接不加。
        /// </summary>
        private static void BaseOnEnterPostfix(BaseState __instance)
        {
            try
            {
                if (__instance == null) return;

                Type instanceType = __instance.GetType();
                if (instanceType != typeof(BluntForceHit1)
                    && instanceType != typeof(BluntForceHit2)
                    && instanceType != typeof(BluntForceHit3)) return;

                CharacterBody body = CharacterBodyProperty.GetValue(__instance, null) as CharacterBody;
                if (body == null) return;

                // The postfix runs after the original BaseState.OnEnter body, so it scales
                // whatever attackSpeedStat that body left; a non-float or non-positive value is
                // left alone.
                object raw = AttackSpeedField.GetValue(__instance);
                if (!(raw is float)) return;
                float baseSpeed = (float)raw;
                if (baseSpeed <= 0f) return;

                int count = DrifterBluntForceSlamDamage.ReadJunkCount(body);
                // Unlike in the damage hooks, zero junk is valid here and gives the largest bonus.
                if (count < 0) count = 0;
                if (count > JunkCap) count = JunkCap;

                // For example, 0 junk gives 1.2 (speed ×2.2) and 10 junk gives 0.7 (×1.7); 24 junk
                // gives 0 and returns without writing.
                float multiplier = BaseBonus - BonusPerJunk * count;
                if (multiplier <= 0f) return;

                // Multiplies the existing value rather than a constant, so a stat of 1.5 with 10
                // junk becomes 1.5×1.7 = 2.55.
                float newSpeed = baseSpeed * (1f + multiplier);
                AttackSpeedField.SetValue(__instance, newSpeed);

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "钝击攻速已生效：" + instanceType.Name + " 基础攻速 " + baseSpeed.ToString("0.##") + " → " + newSpeed.ToString("0.##") + "（垃圾 " + count + " 个，额外 +" + (multiplier * 100f).ToString("0") + "%；24 个时不加成）。");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and ignored, so the state goes on with the speed it had before
                // the write.
                Log(LogLevel.Warning, "钝击攻速异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
