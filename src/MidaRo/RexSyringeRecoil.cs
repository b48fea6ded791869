/*
 * Adds a backward push to each syringe shot without touching the firing logic. Patch resolves the
 * syringe state's fired-count field and wraps FixedUpdate with a prefix and postfix that pass the
 * pre-call count through Harmony's __state. The push size is worked out lazily on the first shot
 * and then cached for the rest of the session. Init must run before Patch. A __state of −1 means
 * the count could not be read, and the postfix then does nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MidaRo
{
    // 「命令：注射」每发射一枚注射器，就给角色一个与当前视角朝向相反的推力。
    //
    // 判断「射出了一枚」：FixedUpdate 前后读 projectilesFired，数值涨了就算一发。
    // 方向 = inputBank.aimDirection 取反；取不到瞄准方向时改用 outer.transform.forward 作为基准（同样取反）。
    // 只在拥有权威的一端施力（characterMotor.ApplyForce）。
    //
    // 量值取磁轨炮手 M1（EntityStates.Railgunner.Weapon.FirePistol）的 selfKnockbackForce，
    // 通过 EntityStateCatalog.InstantiateState + InitializeStateFields 读取；
    // 配置里可手动指定，-1 = 自动读取，读不到时用兜底值（默认 100）。
    internal static class RexSyringeRecoil
    {
        /// <summary>
        /// All four names are resolved by reflection at run time; if a lookup fails, the feature
        /// logs and stays off.
        /// </summary>
        const string SyringeStateName = "EntityStates.Treebot.Weapon.FireSyringe";
        const string PistolStateName = "EntityStates.Railgunner.Weapon.FirePistol";
        const string FiredFieldName = "projectilesFired";
        const string KnockbackFieldName = "selfKnockbackForce";

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _force;
        static ConfigEntry<float> _fallbackForce;
        static ManualLogSource _log;
        /// <summary>
        /// Set only by Patch; the prefix and postfix treat null as "do nothing".
        /// </summary>
        static FieldInfo _firedField;
        static bool _applied;
        /// <summary>
        /// NaN means "not resolved yet". Once set, even to 0, later edits to the force settings are
        /// not picked up until restart.
        /// </summary>
        static float _resolvedForce = float.NaN;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "主武器.注射器",
                "产生推力",
                true,
                "发射「命令：注射」的每一枚注射器时，是否给角色一个与当前视角朝向完全相反的作用力。\n" +
                "false = 保持原版（开火不会推动自己）。");
            _force = config.Bind(
                "主武器.注射器",
                "推力大小",
                -1f,
                "作用力的大小。\n" +
                "-1 = 自动取磁轨炮手 M1 的 selfKnockbackForce（与她的 M1 完全一致）。\n" +
                "0 = 没有推力。正数 = 直接用这个值（不再去读磁轨炮手）。");
            _fallbackForce = config.Bind(
                "主武器.注射器",
                "推力大小.自动读取失败时的兜底值",
                100f,
                "只有「自动读取磁轨炮手 M1 的数值」失败时才会用到这个值。");
        }

        internal static string Summary()
        {
            // Gives an empty string when disabled, so it adds nothing to a joined summary.
            return IsEnabled ? " [命令：注射:开火产生反向推力]" : "";
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "命令：注射：按配置保持原版（开火不产生推力）。");
                return;
            }

            Type state = AccessTools.TypeByName(SyringeStateName);
            if (state == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：找不到状态类型 " + SyringeStateName + "。");
                return;
            }

            _firedField = AccessTools.Field(state, FiredFieldName);
            if (_firedField == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：取不到字段 " + FiredFieldName + "。");
                return;
            }

            MethodInfo fixedUpdate = AccessTools.Method(state, "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "命令：注射推力补丁失败：取不到 FixedUpdate。");
                return;
            }

            // 前缀记下开火前的「已发射数」，后缀看它有没有涨；原版的开火逻辑不动。
            harmony.Patch(fixedUpdate,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RexSyringeRecoil), "FixedUpdatePrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RexSyringeRecoil), "FixedUpdatePostfix")));
            Log(LogLevel.Info, "补丁已挂载：" + state.Name + ".FixedUpdate <- FixedUpdatePrefix / FixedUpdatePostfix" +
                "（每发射一枚注射器就反向推自己一下）");
        }

        // 记下这一帧开火前的「已发射数」。
        static void FixedUpdatePrefix(EntityState __instance, ref int __state)
        {
            try
            {
                // Convert.ToInt32 turns the boxed field value into an int; −1 tells the postfix to
                // skip.
                __state = _firedField == null ? -1 : Convert.ToInt32(_firedField.GetValue(__instance));
            }
            catch (Exception ex)
            {
                __state = -1;
                Log(LogLevel.Warning, "命令：注射推力：读 projectilesFired 异常（已跳过）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 已发射数比开火前多 = 这一帧射出了一枚注射器。
        static void FixedUpdatePostfix(EntityState __instance, int __state)
        {
            try
            {
                // IsEnabled is checked again here, so turning the setting off stops the push
                // without removing the patch.
                if (!IsEnabled || _firedField == null || __state < 0 || __instance == null)
                {
                    return;
                }

                int fired = Convert.ToInt32(_firedField.GetValue(__instance));
                // Worked example: a count of 1 before and 2 after gives one push. If the count
                // rose by 2 in one frame, there would still be only one push.
                if (fired <= __state)
                {
                    return;
                }

                ApplyKnockback(__instance);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "命令：注射推力异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        static void ApplyKnockback(EntityState state)
        {
            float force = ResolveForce();
            // Zero or negative means no push, whether set in config or from a fallback of 0.
            if (force <= 0f)
            {
                return;
            }

            if (state.outer == null)
            {
                return;
            }

            CharacterBody body = state.outer.GetComponent<CharacterBody>();
            // The push is applied only where the body has authority and a motor exists; otherwise
            // the shot is left as is.
            if (body == null || !body.hasAuthority || body.characterMotor == null)
            {
                return;
            }

            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : Vector3.zero;
            // With no input bank or a zero aim, the state object's forward direction is used
            // instead.
            if (aim == Vector3.zero)
            {
                aim = state.outer.transform.forward;
            }

            // Normalizing makes the push size equal force whatever the aim vector's length; the
            // minus sign points it opposite the aim.
            body.characterMotor.ApplyForce(-aim.normalized * force, false, false);
            if (!_applied)
            {
                _applied = true;
                Log(LogLevel.Info, "命令：注射推力已生效 —— 每枚注射器反向推 " + force.ToString("0.##") +
                    "（与磁轨炮手 M1 的 selfKnockbackForce 一致）。");
            }
        }

        /// <summary>
        /// Order of choice: a config value ≥ 0 is used as is (0 means no push). Otherwise the
        /// Railgunner value is read, and if that gives ≤ 0 the fallback is used. Example: config −1
        /// and a read of 0 give the fallback, 100 by default.
        /// </summary>
        static float ResolveForce()
        {
            if (!float.IsNaN(_resolvedForce))
            {
                return _resolvedForce;
            }

            float configured = _force == null ? -1f : _force.Value;
            if (configured >= 0f)
            {
                _resolvedForce = configured;
                Log(LogLevel.Info, "命令：注射推力：按配置使用 " + configured.ToString("0.##") + "（不读取磁轨炮手的数值）。");
                return _resolvedForce;
            }

            _resolvedForce = ReadRailgunnerKnockback();
            // A read of zero or less counts as failure, the same as a missing type or field.
            if (_resolvedForce <= 0f)
            {
                _resolvedForce = _fallbackForce == null ? 0f : _fallbackForce.Value;
                Log(LogLevel.Warning, "命令：注射推力：没能读到磁轨炮手 M1 的 selfKnockbackForce，改用兜底值 " +
                    _resolvedForce.ToString("0.##") + "。");
            }
            else
            {
                Log(LogLevel.Info, "命令：注射推力：读到磁轨炮手 M1 的 selfKnockbackForce = " + _resolvedForce.ToString("0.##") + "。");
            }

            return _resolvedForce;
        }

        static float ReadRailgunnerKnockback()
        {
            Type pistol = AccessTools.TypeByName(PistolStateName);
            if (pistol == null)
            {
                Log(LogLevel.Warning, "命令：注射推力：找不到状态类型 " + PistolStateName + "。");
                return 0f;
            }

            FieldInfo knockbackField = AccessTools.Field(pistol, KnockbackFieldName);
            if (knockbackField == null)
            {
                Log(LogLevel.Warning, "命令：注射推力：取不到字段 " + PistolStateName + "." + KnockbackFieldName + "。");
                return 0f;
            }

            try
            {
                // Builds a throwaway instance and has the catalog fill its fields, so the value
                // read is the one the catalog assigns, not just the class default.
                EntityState instance = EntityStateCatalog.InstantiateState(pistol);
                if (instance == null)
                {
                    return 0f;
                }

                EntityStateCatalog.InitializeStateFields(instance);
                // Any read or conversion error falls to the catch, which returns 0 so ResolveForce
                // uses the fallback.
                return Convert.ToSingle(knockbackField.GetValue(instance));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "命令：注射推力：读取 selfKnockbackForce 异常：" + ex.GetType().Name + " " + ex.Message);
                return 0f;
            }
        }

        static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
