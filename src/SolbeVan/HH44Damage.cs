/*
 * Sets the damage coefficient of every FireSnipeLight bullet state to 3.8 with a Harmony prefix on
 * GenericBulletBaseState.OnEnter, so the value is in place before OnEnter's own code runs. Patch
 * resolves the state type up front and stops with an error log if the type or method is missing.
 * OnEnterPrefix resolves the type again if needed and filters on the exact runtime type. Init only
 * stores the logger; there is no config entry, so once patched the change always applies.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using HarmonyLib;
using RoR2;

namespace SolbeVan
{
    /// <summary>
    /// HH44（代号HH44神射手，M2 主炮）的基础秒伤降低：把射击状态 FireSnipeLight 的基础伤害系数
    /// 从原版 4.0（400%）降到 3.8（380%），相当于基础秒伤降 5%。
    ///
    /// 实现：在 GenericBulletBaseState.OnEnter 的前缀上拦截运行时真实类型为 FireSnipeLight 的实例，
    /// 直接把 damageCoefficient 改掉。
    /// </summary>
    public static class HH44Damage
    {
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        /// <summary>
        /// Used only in the summary and log text; the prefix overwrites whatever coefficient is
        /// present without comparing it to this.
        /// </summary>
        private const float VanillaDamageCoefficient = 4.0f;   // 原版伤害系数
        private const float NewDamageCoefficient = 3.8f;       // 想要的目标系数（固定 -5%）

        private static ManualLogSource _log;
        private static Type _fireSnipeLightType;               // 首次使用时解析，缓存复用
        private static bool _typeResolveFailedLogged;
        private static bool _firstAppliedLogged;

        public static void Init(BepInEx.Logging.ManualLogSource logger)
        {
            _log = logger;
        }

        /// <summary>写进启动日志的摘要。</summary>
        public static string Summary() => $" [HH44伤害:{VanillaDamageCoefficient * 100:0}%→{NewDamageCoefficient * 100:0}%]";

        public static void Patch(Harmony harmony)
        {
            // Resolved before patching, so a missing type skips the patch instead of leaving a
            // prefix that can never match.
            _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
            if (_fireSnipeLightType == null)
            {
                Log(LogLevel.Error, "HH44 伤害补丁失败：找不到状态类型 EntityStates.Railgunner.Weapon.FireSnipeLight。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(typeof(GenericBulletBaseState), "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "HH44 伤害补丁失败：找不到 GenericBulletBaseState.OnEnter。");
                return;
            }

            // Harmony errors while installing are logged rather than thrown to the caller.
            try
            {
                harmony.Patch(
                    original: onEnter,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HH44Damage), nameof(OnEnterPrefix))));
                Log(LogLevel.Info,
                    $"补丁已挂载：GenericBulletBaseState.OnEnter <- HH44Damage.OnEnterPrefix（" +
                    $"仅对 EntityStates.Railgunner.Weapon.FireSnipeLight 生效，伤害倍率 {VanillaDamageCoefficient:0.##} → {NewDamageCoefficient:0.##}）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"HH44 伤害补丁异常：{e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>
        /// GenericBulletBaseState.OnEnter 的 Prefix：当运行时真实类型是 FireSnipeLight 时，
        /// 把 damageCoefficient 改成 3.8。改的是每个 HH44 实例自己的字段，不影响
        /// 以 GenericBulletBaseState 为父类的其他状态。
        /// </summary>
        public static void OnEnterPrefix(GenericBulletBaseState __instance)
        {
            try
            {
                if (__instance == null) return;

                // Normally already cached by Patch; this path only runs if that resolution was
                // lost.
                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                    if (_fireSnipeLightType == null)
                    {
                        if (!_typeResolveFailedLogged)
                        {
                            _typeResolveFailedLogged = true;
                            Log(LogLevel.Warning, "HH44 伤害未生效：解析不出 EntityStates.Railgunner.Weapon.FireSnipeLight。");
                        }
                        return;
                    }
                }

                // Exact match: other GenericBulletBaseState subclasses, and subclasses of
                // FireSnipeLight, keep their own coefficient.
                if (__instance.GetType() != _fireSnipeLightType) return;

                // The previous value is kept only for the first log message.
                float before = __instance.damageCoefficient;
                __instance.damageCoefficient = NewDamageCoefficient;

                if (!_firstAppliedLogged)
                {
                    _firstAppliedLogged = true;
                    Log(LogLevel.Info,
                        $"HH44 伤害倍率改写已生效：{before:0.##} → {NewDamageCoefficient:0.##}。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"HH44 伤害倍率改写异常（已忽略）：{e.GetType().Name} {e.Message}");
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
