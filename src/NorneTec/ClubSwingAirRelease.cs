/*
 * Changes what ClubSwing3 does when released in the air. A postfix on GetNextStateAuthority
 * replaces a returned PreClubGroundSlam with the state used on the ground. Above
 * minChargeToChargeAttack it builds a ChargedClubSwing, with the charge copied in and
 * chargeMetMinimumHold forced true; otherwise it builds an OverheadClubSwing. All reflection
 * handles are resolved once at class load. Patch refuses to hook if the handles the postfix uses
 * without null checks are missing. The others degrade inside the postfix instead.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorneTec
{
    // 让蓄力重击在**空中**释放时，和站在地面上释放一样，直接在原地打出伤害。
    //
    // 改动只动决策点：
    //   GetNextStateAuthority Postfix：ClubSwing3 的返回值若是 PreClubGroundSlam（空中的
    //   预备下砸状态），就改成和地面一样：蓄力够 => ChargedClubSwing，
    //   蓄力不够 => OverheadClubSwing（都是原版已经存在的「打出去」状态）。
    //
    // 「判定蓄力够不够」复用原版自己的字段：
    //   charge 超过 minChargeToChargeAttack 就是「蓄力重击」分支，
    //   否则是「普通重击」分支。
    public static class ClubSwingAirRelease
    {
        private const string Section = "FalseSon";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        /// <summary>
        /// A null type here does not block patching. A missing PreSlamType makes the postfix do
        /// nothing, and a missing ChargedSwingType sends even full charges to the overhead branch.
        /// </summary>
        static readonly Type ClubSwing3Type = AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");
        static readonly Type PreSlamType = AccessTools.TypeByName("EntityStates.FalseSon.PreClubGroundSlam");
        static readonly Type ChargedSwingType = AccessTools.TypeByName("EntityStates.FalseSon.ChargedClubSwing");
        static readonly Type OverheadSwingType = AccessTools.TypeByName("EntityStates.FalseSon.OverheadClubSwing");
        /// <summary>
        /// On ClubSwing3, charge is read through a property getter; on ChargedClubSwing it is
        /// written as a field.
        /// </summary>
        static readonly MethodInfo ChargeGetter =
            ClubSwing3Type == null ? null : AccessTools.PropertyGetter(ClubSwing3Type, "charge");
        static readonly FieldInfo MinChargeField =
            ClubSwing3Type == null ? null : AccessTools.Field(ClubSwing3Type, "minChargeToChargeAttack");
        static readonly FieldInfo ChargedChargeField =
            ChargedSwingType == null ? null : AccessTools.Field(ChargedSwingType, "charge");
        static readonly FieldInfo ChargedMinHoldField =
            ChargedSwingType == null ? null : AccessTools.Field(ChargedSwingType, "chargeMetMinimumHold");

        // 日志限流：空中多按几下不能反复刷屏——3 秒内只记一次。
        static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "ClubSwingAirReleaseEnabled", true,
                "「蓄力重击」在空中释放时，是否改成和站在地面上释放一样：直接在原地打出伤害。\n" +
                "true = 蓄力够就打蓄力重击、不够就打普通挥击（不再往下落、落地才炸）；\n" +
                "false = 保持原版（先下落，落地才造成伤害）。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [蓄力重击:空中直接打出]" : " [蓄力重击:空中保持原版下砸]";
        }

        /// <summary>
        /// Unbound config counts as enabled, in both Patch and the postfix.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "蓄力重击（空中释放）：按配置保持原版，仍会下落、落地才炸。");
                return;
            }
            if (ClubSwing3Type == null)
            {
                Log(LogLevel.Error, "蓄力重击（空中释放）补丁失败：取不到 EntityStates.FalseSon.ClubSwing3 类型。");
                return;
            }
            var getNext = AccessTools.Method(ClubSwing3Type, "GetNextStateAuthority");
            if (getNext == null)
            {
                Log(LogLevel.Error, "蓄力重击（空中释放）补丁失败：取不到 ClubSwing3.GetNextStateAuthority。");
                return;
            }
            // Both handles are used in the postfix without a null check, so their absence stops
            // the patch here.
            if (ChargeGetter == null || MinChargeField == null)
            {
                Log(LogLevel.Error, "蓄力重击（空中释放）补丁失败：取不到 ClubSwing3.charge / minChargeToChargeAttack。");
                return;
            }

            harmony.Patch(getNext,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ClubSwingAirRelease), "GetNextStateAuthorityPostfix")));

            Log(LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.GetNextStateAuthority <- GetNextStateAuthorityPostfix" +
                               "（空中释放改成和地面一样直接打出）");
        }

        // ---------- GetNextStateAuthority 后缀：把空中的「预备下砸」换成地面同款的打出状态 ----------
        public static void GetNextStateAuthorityPostfix(object __instance, ref EntityStates.EntityState __result)
        {
            try
            {
                if (!IsEnabled || __result == null || PreSlamType == null) return;
                // Exact type comparison: a subclass of PreClubGroundSlam would not match and is
                // left alone.
                if (__result.GetType() != PreSlamType) return;   // 只改「空中预备下砸」，地面的不动

                // The values are boxed via reflection and converted to float, whatever numeric
                // type they come back as.
                float charge = Convert.ToSingle(ChargeGetter.Invoke(__instance, null));
                float minCharge = Convert.ToSingle(MinChargeField.GetValue(__instance));

                // 与原版地面分支同一个判定（`>` minChargeToChargeAttack）——不自创新的蓄力门槛。
                EntityStates.EntityState next = null;
                string what;
                // Example: charge 0.8 with minimum 0.5 takes the charged branch; charge exactly
                // 0.5 fails the strict > and falls to the overhead swing.
                if (charge > minCharge && ChargedSwingType != null && ChargedChargeField != null)
                {
                    // A fresh state object from the parameterless constructor; only the fields set
                    // next differ from its defaults.
                    var cs = Activator.CreateInstance(ChargedSwingType);
                    ChargedChargeField.SetValue(cs, charge);
                    // Forcing this true makes ChargedSlamStun's DetonatePrefix treat the aerial
                    // swing as fully charged, so it gets the stun as well.
                    if (ChargedMinHoldField != null) ChargedMinHoldField.SetValue(cs, true);
                    next = cs as EntityStates.EntityState;
                    // For the log only: charge 0.8 prints as "80%".
                    what = "蓄力重击（蓄力 " + (charge * 100f).ToString("0") + "%）";
                }
                else if (OverheadSwingType != null)
                {
                    next = Activator.CreateInstance(OverheadSwingType) as EntityStates.EntityState;
                    what = "普通挥击（蓄力 " + (charge * 100f).ToString("0") + "%，没到门槛）";
                }
                else
                {
                    // Neither replacement type resolved, so the original aerial slam is kept.
                    return;
                }

                // The as-cast yields null if the created object is not an EntityState; the
                // original result then stays.
                if (next == null) return;
                // __result is a ref parameter, so this assignment is what the game receives as the
                // next state.
                __result = next;
                LogThrottled("蓄力重击（空中释放）：已改成和地面一样，直接打出" + what + "。");
            }
            catch (Exception ex)
            {
                // Unlike the success message, failures are not throttled and log every time.
                Log(LogLevel.Warning, "蓄力重击（空中释放）后缀异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }
        /// <summary>
        /// Example: logged at time 10, a call at 12 is dropped, and one at 13 logs again. The -999
        /// start lets the first message through.
        /// </summary>
        private static void LogThrottled(string message)
        {
            if (Time.time - _lastLogAt < 3f) return;
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
