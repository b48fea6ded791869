/*
 * Reworks False Son's charged slam through Harmony hooks, whose config must be bound by Init
 * before Patch runs, because each Patch step reads its switch once to decide whether to hook at
 * all. One path opens a per-body time window when a utility skill fires, or when Meridian's Will
 * actually teleports, and stores it in PendingUntil. The next ClubSwing entry inside that window
 * is swapped for ClubSwing3 and uses the window up. Other hooks rewrite ClubSwing3's
 * chargeDuration every tick, force the release once charge is full, and set the static blast
 * damage coefficient from the caster's growth level. Game types and members are reached through
 * reflection cached in static fields, and every hook catches and logs its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 伪饲蓄力重击（ClubSwing3）改造。几个相互独立的开关：
    ///   1) ChargedSlamFromM1M2Disabled：补丁 ClubSwing.CheckReadyForSecondaryAlt，恒返回 false ——「长按 M1 + 再按 M2」进不了蓄力重击。
    ///   2) ChargedSlamAfterUtilityEnabled：用过 SHIFT 技能后开一小段时间窗口，窗口内一按 M1 就直接进入蓄力重击（只用一次）。
    ///   3) ChargedSlamChargeDurationSeconds：补丁 ClubSwing3.FixedUpdate，每帧把 chargeDuration 锁回配置值。
    ///   4) ChargedSlamAutoReleaseEnabled：补丁 ClubSwing3.AuthorityFixedUpdate，蓄满时直接砸下去。
    ///   5) ChargedSlamDamageCoefficient：补丁 ChargedClubSwing.OnEnter，改写 blastDamageCoefficient。
    /// </summary>
    public static class ChargedSlamRework
    {
        /// <summary>
        /// IsFalseSon also uses this as the substring it searches for in the body's object name, so
        /// renaming the section changes that check too.
        /// </summary>
        private const string Section = "FalseSon";

        // 吉他暗杀 / 子午线意志（FALSESON_UTILITY_ALT1_NAME）用过之后，开一个 3 秒窗口：窗口内一按 M1（Fire）
        // 就临时把主攻击换成蓄力重击（ClubSwing3）。
        private const float DefaultWindowSeconds = 3f;

        // 蓄力重击的准备时间（chargeDuration）：每帧写回配置值。0.25 秒 = 四分之一秒蓄满；设成 0 或负数表示不改。
        private const float DefaultChargeDuration = 0.25f;

        // 蓄力重击的基础伤害倍率（ChargedClubSwing.blastDamageCoefficient）；再乘 (1 + 伪饲成长 × 12.5%)。设成 0 或负数表示不改。
        private const float DefaultDamageCoefficient = 15f;
        /// <summary>
        /// Example: growth level 4 gives 1 + 4 × 0.125 = 1.5, so the default base of 15 becomes
        /// 22.5, that is 2250%.
        /// </summary>
        private const float GrowthScalePerPoint = 0.125f;      // 每点伪饲成长 +12.5%

        /// <summary>
        /// These stay null until Init runs. The bool accessors below treat a null entry as enabled,
        /// and the float accessors fall back to the default constants.
        /// </summary>
        private static ConfigEntry<bool> _disableM1M2;
        private static ConfigEntry<bool> _afterUtility;
        private static ConfigEntry<float> _windowSeconds;
        private static ConfigEntry<float> _chargeDuration;
        private static ConfigEntry<bool> _autoRelease;
        private static ConfigEntry<float> _damageCoefficient;
        /// <summary>
        /// Log does nothing while this is null, so messages raised before Init are dropped.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// IsMeridiansWill matches this as a case-insensitive substring of the skill's name token.
        /// </summary>
        private const string MeridiansWillNameToken = "FALSESON_UTILITY_ALT1_NAME";     // 子午线意志（传送）

        /// <summary>
        /// The flag lasts the whole session, so only the first coefficient change is reported, even
        /// though later entries can write other values for other growth levels.
        /// </summary>
        private static bool _loggedDamage;                                             // 「已改伤害倍率」日志只刷一次

        /// <summary>
        /// Binds the six config entries. Patch must run after this; otherwise the accessors see
        /// null entries and every bool switch reads as on.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _disableM1M2 = cfg.Bind(Section, "ChargedSlamFromM1M2Disabled", false,
                "是否禁止「长按 M1 期间再按 M2」进入蓄力重击。\nfalse = 保持原版 M1 + M2 蓄力（默认）；true = M1 + M2 不再蓄力。");
            _afterUtility = cfg.Bind(Section, "ChargedSlamAfterUtilityEnabled", false,
                "使用任意 SHIFT（utility）技能后的一小段时间内，是否把 M1 临时换成蓄力重击。\nfalse = 不用 SHIFT 触发，恢复原版 M1 + M2 设计（默认）。");
            _windowSeconds = cfg.Bind(Section, "ChargedSlamAfterUtilityWindowSeconds", DefaultWindowSeconds,
                "用过 SHIFT 技能后，M1 保持为蓄力重击的时长（秒）。");
            _chargeDuration = cfg.Bind(Section, "ChargedSlamChargeDurationSeconds", DefaultChargeDuration,
                "蓄力重击的准备时间（秒）：从进入蓄力到蓄满需要多久。\n0.25 = 四分之一秒蓄满；设成 0 或负数表示不改（用原版 / 另一条蓄力时间倍率的值）。");
            _autoRelease = cfg.Bind(Section, "ChargedSlamAutoReleaseEnabled", true,
                "蓄满之后是否自动砸下去，不用松手。\ntrue = 一旦蓄满立刻出手（蓄满前松手也不会被取消）；false = 保持原版，要自己松手。");
            _damageCoefficient = cfg.Bind(Section, "ChargedSlamDamageCoefficient", DefaultDamageCoefficient,
                "蓄力重击的基础伤害倍率（满蓄力时）。15 = 1500%；实际倍率 = 基础 ×（1 + 成长 × 12.5%）。");
        }

        /// <summary>
        /// Builds a one-line status string of bracketed tags from the current config. The charge
        /// and damage tags appear only when their values are positive, which matches the rule that
        /// zero or negative means unchanged.
        /// </summary>
        public static string Summary()
        {
            string s = "";
            s += DisableM1M2() ? " [蓄力重击:M1+M2已禁用]" : " [蓄力重击:M1+M2保持原版]";
            if (AfterUtility()) s += " [SHIFT后" + WindowSeconds().ToString("0.##") + "s内M1=蓄力重击×1]";
            if (ChargeDuration() > 0f) s += " [准备时间" + ChargeDuration().ToString("0.##") + "s]";
            if (AutoRelease()) s += " [蓄满自动砸下]";
            if (DamageCoefficient() > 0f) s += " [基础倍率" + (DamageCoefficient() * 100f).ToString("0") + "%×成长1.125/点]";
            return s;
        }

        /// <summary>
        /// A null entry, before Init, counts as enabled for the bool switches, while the float
        /// accessors below return their default constants instead.
        /// </summary>
        private static bool DisableM1M2() { return _disableM1M2 == null || _disableM1M2.Value; }
        private static bool AfterUtility() { return _afterUtility == null || _afterUtility.Value; }
        private static float WindowSeconds() { return _windowSeconds != null ? _windowSeconds.Value : DefaultWindowSeconds; }
        private static float ChargeDuration() { return _chargeDuration != null ? _chargeDuration.Value : DefaultChargeDuration; }
        private static bool AutoRelease() { return _autoRelease == null || _autoRelease.Value; }
        private static float DamageCoefficient() { return _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient; }

        /// <summary>
        /// Each step checks its own config value and reflected members and returns early on its
        /// own, so one missing game member disables only that feature. Config changes after this
        /// call can turn behaviour off inside the hooks, but they cannot add a hook that was
        /// skipped here.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            PatchDisableM1M2(harmony);
            PatchUtilityWindow(harmony);
            PatchChargeDuration(harmony);
            PatchAutoRelease(harmony);
            PatchDamage(harmony);
        }

        private static void PatchDisableM1M2(Harmony harmony)
        {
            // This is decided once at patch time. The postfix also rechecks the value, so turning
            // the switch off later stops the override without removing the patch.
            if (!DisableM1M2()) { Log(BepInEx.Logging.LogLevel.Info, "蓄力重击改造：按配置保留「长按 M1 + M2」的蓄力方式。"); return; }
            if (CheckReadyMethod == null) { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 ClubSwing.CheckReadyForSecondaryAlt。"); return; }
            // A postfix lets the original method run, and its result is then overwritten.
            harmony.Patch(CheckReadyMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "CheckReadyForSecondaryAltPostfix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing.CheckReadyForSecondaryAlt <- CheckReadyForSecondaryAltPostfix（长按 M1 + M2 不再蓄力）");
        }

        /// <summary>
        /// The later steps depend on the earlier ones. If ExecuteIfReady or ClubSwing.OnEnter
        /// cannot be found, the method returns before the remaining hooks are installed, including
        /// the Meridian's Will one.
        /// </summary>
        private static void PatchUtilityWindow(Harmony harmony)
        {
            if (!AfterUtility()) { Log(BepInEx.Logging.LogLevel.Info, "蓄力重击改造：按配置不做「SHIFT 后 M1 变蓄力重击」。"); return; }

            // This is checked first because the ClubSwing entry hook would otherwise have no state
            // type to switch to.
            if (ClubSwing3Type == null) { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 EntityStates.FalseSon.ClubSwing3 类型。"); return; }

            // 1) SHIFT 技能成功激活时（GenericSkill.ExecuteIfReady 返回 true）开窗口。
            MethodInfo executeIfReady = AccessTools.Method(typeof(GenericSkill), "ExecuteIfReady");
            if (executeIfReady == null) { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 GenericSkill.ExecuteIfReady。"); return; }
            harmony.Patch(executeIfReady, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ExecuteIfReadyPostfix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：GenericSkill.ExecuteIfReady <- ExecuteIfReadyPostfix（认出 SHIFT 技能，开 " + WindowSeconds().ToString("0.##") + " 秒窗口）");

            // 2) 真正触发：在 ClubSwing.OnEnter 里读窗口，命中就直接 SetNextState 成 ClubSwing3。
            MethodInfo clubSwingOnEnter = AccessTools.Method(ClubSwingType, "OnEnter");
            if (clubSwingOnEnter == null) { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 ClubSwing.OnEnter。"); return; }
            harmony.Patch(clubSwingOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ClubSwingOnEnterPostfix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing.OnEnter <- ClubSwingOnEnterPostfix（窗口内按 M1 直接进入蓄力重击）");

            // 3) 子午线意志（FALSESON_UTILITY_ALT1_NAME）：在 MeridiansWillTeleport.OnEnter（真正传送出去那一刻）才开窗口。
            PatchMeridiansWillWindow(harmony);
        }

        /// <summary>子午线意志（FALSESON_UTILITY_ALT1_NAME）：在真正传送（MeridiansWillTeleport.OnEnter）后开 SHIFT 窗口，而不是在起手时。</summary>
        private static void PatchMeridiansWillWindow(Harmony harmony)
        {
            // This only logs a warning. Without this hook the other utility skills still open the
            // window, but Meridian's Will opens none, because ExecuteIfReadyPostfix skips it.
            if (MeridiansWillTeleportType == null)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（子午线意志窗口）补丁跳过：取不到 EntityStates.FalseSon.MeridiansWillTeleport 类型。");
                return;
            }
            MethodInfo teleportOnEnter = AccessTools.Method(MeridiansWillTeleportType, "OnEnter");
            if (teleportOnEnter == null)
            {
                Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（子午线意志窗口）补丁跳过：取不到 MeridiansWillTeleport.OnEnter。");
                return;
            }
            harmony.Patch(teleportOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "MeridiansWillTeleportOnEnterPostfix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.MeridiansWillTeleport.OnEnter <- MeridiansWillTeleportOnEnterPostfix（真正传送出去才开 " + WindowSeconds().ToString("0.##") + " 秒窗口）");
        }

        /// <summary>把蓄力重击（ClubSwing3）的蓄力时间（chargeDuration）锁成配置值。</summary>
        private static void PatchChargeDuration(Harmony harmony)
        {
            // Read at patch time. A positive value set later does not install the hook, but a
            // non-positive value set later makes the prefix do nothing.
            if (ChargeDuration() <= 0f) return;                           // 配置 0 / 负数 = 不改
            // Both the getter and the setter are required, because the prefix reads the current
            // value before it writes.
            if (ClubSwing3Type == null || ChargeDurationGetter == null || ChargeDurationSetter == null)
            { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（蓄力时间）补丁跳过：取不到 ClubSwing3.chargeDuration。"); return; }
            MethodInfo fixedUpdate = AccessTools.Method(ClubSwing3Type, "FixedUpdate");
            if (fixedUpdate == null) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（蓄力时间）补丁跳过：取不到 ClubSwing3.FixedUpdate。"); return; }
            // A prefix corrects the value before the original FixedUpdate reads it on the same
            // tick.
            harmony.Patch(fixedUpdate, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ClubSwing3FixedUpdatePrefix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.FixedUpdate <- ClubSwing3FixedUpdatePrefix（蓄力时间固定 " + ChargeDuration().ToString("0.##") + " 秒）");
        }

        /// <summary>蓄满后自动砸下去：补丁 ClubSwing3.AuthorityFixedUpdate + OnExit。</summary>
        private static void PatchAutoRelease(Harmony harmony)
        {
            if (!AutoRelease()) { Log(BepInEx.Logging.LogLevel.Info, "蓄力重击改造：按配置保留原版「松手才出手」。"); return; }
            // The prefix needs charge to know when to fire and GetNextStateAuthority to choose the
            // follow-up state.
            if (ClubSwing3Type == null || ChargeGetter == null || GetNextStateMethod == null)
            { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 ClubSwing3.charge / GetNextStateAuthority。"); return; }

            MethodInfo authorityFixedUpdate = AccessTools.Method(ClubSwing3Type, "AuthorityFixedUpdate");
            if (authorityFixedUpdate == null) { Log(BepInEx.Logging.LogLevel.Error, "蓄力重击改造补丁失败：取不到 ClubSwing3.AuthorityFixedUpdate。"); return; }
            // This prefix applies to every ClubSwing3 on the authority side, not only to slams
            // started from the utility window.
            harmony.Patch(authorityFixedUpdate, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ClubSwing3AuthorityFixedUpdatePrefix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.AuthorityFixedUpdate <- ClubSwing3AuthorityFixedUpdatePrefix（蓄满自动砸下）");

            // 退出时（中途被打断也算）把「自动蓄力」标记清掉，免得 HashSet 越攒越大。
            MethodInfo onExit = AccessTools.Method(ClubSwing3Type, "OnExit");
            // This is the last step, so returning here skips nothing else.
            if (onExit == null) return;                                   // 拿不到也不影响功能，只是漏了清理
            harmony.Patch(onExit, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ClubSwing3OnExitPostfix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ClubSwing3.OnExit <- ClubSwing3OnExitPostfix（退出蓄力时清掉自动标记）");
        }

        /// <summary>蓄力重击的伤害倍率：补丁 ChargedClubSwing.OnEnter，把 blastDamageCoefficient 改成 基础 × (1 + 伪饲成长 × 12.5%)。</summary>
        private static void PatchDamage(Harmony harmony)
        {
            // Same patch-time rule as the charge duration: only a positive value installs the
            // prefix.
            if (DamageCoefficient() <= 0f) return;                        // 配置 0 / 负数 = 不改
            if (ChargedSwingType == null || DamageField == null)
            { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（伤害倍率）补丁跳过：取不到 ChargedClubSwing.blastDamageCoefficient。"); return; }
            MethodInfo onEnter = AccessTools.Method(ChargedSwingType, "OnEnter");
            if (onEnter == null) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（伤害倍率）补丁跳过：取不到 ChargedClubSwing.OnEnter。"); return; }
            // A prefix writes the coefficient before the original OnEnter runs.
            harmony.Patch(onEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamRework), "ChargedClubSwingOnEnterPrefix")));
            Log(BepInEx.Logging.LogLevel.Info, "补丁已挂载：FalseSon.ChargedClubSwing.OnEnter <- ChargedClubSwingOnEnterPrefix（伤害倍率 " + (DamageCoefficient() * 100f).ToString("0") + "%）");
        }

        // ---------------- 行为 ----------------

        // M1+M2 蓄力禁用（CheckReadyForSecondaryAlt 补丁）
        public static void CheckReadyForSecondaryAltPostfix(ref bool __result)
        {
            // The config is rechecked on every call, so the original result passes through when
            // the switch is off.
            if (DisableM1M2()) __result = false;
        }

        /// <summary>
        /// SHIFT 技能激活成功的那一刻开窗口。
        /// 子午线意志（FALSESON_UTILITY_ALT1_NAME）在这里跳过，改在 MeridiansWillTeleport.OnEnter 开窗口（见 MeridiansWillTeleportOnEnterPostfix）。
        /// </summary>
        public static void ExecuteIfReadyPostfix(GenericSkill __instance, bool __result)
        {
            try
            {
                // A false result means the skill did not fire, so no window opens.
                if (!AfterUtility() || !__result || __instance == null) return;
                CharacterBody body = __instance.characterBody;
                // Only the body's own utility slot counts, so activations of the other skill slots
                // are ignored. Requiring effective authority keeps the window on the same side
                // that runs the ClubSwing hook.
                if (body == null || !body.hasEffectiveAuthority || body.skillLocator == null || body.skillLocator.utility != __instance) return;   // 只在有权限的一端做
                // Meridian's Will returns here and gets its window from
                // MeridiansWillTeleportOnEnterPostfix instead.
                if (IsMeridiansWill(__instance)) return;                                // 子午线意志在 MeridiansWillTeleport.OnEnter 里开窗口（传送才算激活）
                bool falseSon = IsFalseSon(body);
                // The window opens for any body whose utility fired, not only for False Son; the
                // character check gates only the log line.
                OpenWindow(body);
                // This shares its three-second throttle timer with the Meridian's Will postfix, so
                // two windows opened in quick succession produce a single message.
                if (falseSon && Time.time - _lastWindowLogAt >= 3f) { _lastWindowLogAt = Time.time; Log(BepInEx.Logging.LogLevel.Info, "SHIFT 技能已用：接下来 " + WindowSeconds().ToString("0.##") + " 秒内 M1 = 蓄力重击（只能用一次）。"); }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（SHIFT 窗口）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// 子午线意志（EntityStates.FalseSon.MeridiansWillTeleport）真正传送出去的那一刻才开窗口。
        /// </summary>
        public static void MeridiansWillTeleportOnEnterPostfix(object __instance)
        {
            try
            {
                // The state instance arrives untyped, and its body is read through the reflected
                // characterBody getter.
                if (!AfterUtility() || __instance == null) return;
                CharacterBody body = GetBody(__instance);
                // Same authority rule as ExecuteIfReadyPostfix. No utility-slot check is needed,
                // because only entering the teleport state reaches this point.
                if (body == null || !body.hasEffectiveAuthority) return;
                OpenWindow(body);
                if (IsFalseSon(body) && Time.time - _lastWindowLogAt >= 3f) { _lastWindowLogAt = Time.time; Log(BepInEx.Logging.LogLevel.Info, "子午线意志已释放（传送）：接下来 " + WindowSeconds().ToString("0.##") + " 秒内 M1 = 蓄力重击（只能用一次）。"); }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（子午线意志窗口）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>给一个角色开窗口。两套 SHIFT 技能（ExecuteIfReady / 子午线意志）共用这个入口。</summary>
        public static void OpenWindow(CharacterBody body)
        {
            if (body == null) return;
            // Any earlier deadline is overwritten, so a second utility use restarts the window
            // from now. Example: Time.time 10 with a 3 s window gives a deadline of 13.
            PendingUntil[body.GetInstanceID()] = Time.time + WindowSeconds();
        }

        /// <summary>激活的是「子午线意志」而不是吉他暗杀。按 skillNameToken 判（如 "FALSESON_UTILITY_ALT1_NAME"），
        /// 拿不到名字token就退回看 activationState 的类型名是否含 MeridiansWill。</summary>
        private static bool IsMeridiansWill(GenericSkill skill)
        {
            // Without a skill definition there is no token or activation state to inspect, so the
            // skill counts as not Meridian's Will.
            if (skill == null || skill.skillDef == null) return false;
            string token = null;
            try { token = skill.skillDef.skillNameToken; } catch (Exception) { token = null; }
            // This is a substring match, so any token that merely contains the constant also
            // counts.
            if (!string.IsNullOrEmpty(token) && token.IndexOf(MeridiansWillNameToken, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // This is the fallback when the token is empty or does not match. Any exception
                // while reading the activation state leaves the answer false.
                Type t = skill.skillDef.activationState.stateType;
                if (t != null && t.Name.IndexOf("MeridiansWill", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>窗口内一按 M1 就直接进入蓄力重击：在原版 ClubSwing.OnEnter 返回之后 SetNextState 成 ClubSwing3。</summary>
        public static void ClubSwingOnEnterPostfix(object __instance)
        {
            try
            {
                // The ClubSwing3 type is needed to build the replacement state.
                if (!AfterUtility() || __instance == null || ClubSwing3Type == null) return;
                CharacterBody body = GetBody(__instance);
                if (body == null || !body.hasEffectiveAuthority) return;
                int id = body.GetInstanceID();
                float until;
                // The deadline itself still counts, so an entry at exactly the deadline time still
                // triggers the swap. Expired entries are left in the dictionary here; only
                // IsSlamWindowOpen removes them.
                if (!PendingUntil.TryGetValue(id, out until) || Time.time > until) return;

                // The entry is removed before the state machine and the new state are obtained, so
                // if either is missing, the window is used up without a slam.
                PendingUntil.Remove(id);                                 // 整个窗口只用一次：剩余窗口直接作废
                // The machine comes from the state's outer field, read through reflection.
                EntityStateMachine mach = OuterField.GetValue(__instance) as EntityStateMachine;
                if (mach == null) return;
                // The parameterless constructor builds the state, so ClubSwing3 starts with its
                // own defaults.
                EntityState slam = Activator.CreateInstance(ClubSwing3Type) as EntityState;
                if (slam == null) return;

                // The key is the body's instance ID, the same key the window uses, so each body
                // holds at most one entry.
                AutoCharge.Add(id);                                       // 标记这次蓄力重击是 SHIFT 窗口替换出来的
                // This runs after the original OnEnter has already completed, and the machine then
                // moves to the slam as its next state.
                mach.SetNextState(slam);
                if (Time.time - _lastSlamLogAt >= 3f) { _lastSlamLogAt = Time.time; Log(BepInEx.Logging.LogLevel.Info, "M1 已进入蓄力重击（SHIFT 窗口内的一次性替换，用完即恢复）。"); }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（M1 替换）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>把蓄力重击的 chargeDuration 写回配置值。</summary>
        public static void ClubSwing3FixedUpdatePrefix(object __instance)
        {
            try
            {
                // The value is read on every tick, so once the hook exists a new config value
                // takes effect on the next FixedUpdate.
                float want = ChargeDuration();
                if (want <= 0f || __instance == null || ChargeDurationGetter == null || ChargeDurationSetter == null) return;
                float cur = Convert.ToSingle(ChargeDurationGetter.Invoke(__instance, null));
                // The setter is called only when the value differs by more than 0.0001, which
                // avoids a reflected call on every tick once the values match.
                if (Math.Abs(cur - want) > 0.0001f) ChargeDurationSetter.Invoke(__instance, new object[] { want });
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（蓄力时间）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>退出蓄力时清掉「自动蓄力」标记（中途松手 / 被打断 / 动画结束都会走 OnExit）。</summary>
        public static void ClubSwing3OnExitPostfix(object __instance)
        {
            // Removing an ID that is not present does nothing, so this is harmless for slams
            // started the normal way.
            try { CharacterBody body = GetBody(__instance); if (body != null) AutoCharge.Remove(body.GetInstanceID()); }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（清理标记）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>蓄满后自动砸下去。返回 false = 跳过原来的 AuthorityFixedUpdate 内容（蓄满后不再等 M2）。
        /// 还没蓄满时也跳过原版内容，所以蓄满前松手不会取消。
        /// 用 EntityStateMachine.SetNextState 切到 GetNextStateAuthority() 给出的下一个状态。</summary>
        public static bool ClubSwing3AuthorityFixedUpdatePrefix(object __instance)
        {
            // On an exception the catch returns true, so the original update runs as a fallback.
            try
            {
                // Returning true lets the original AuthorityFixedUpdate run unchanged.
                if (!AutoRelease() || __instance == null) return true;
                if (ChargeGetter == null) return true;
                // Full charge means 0.999 or more, which allows for a charge value just short of
                // 1. Below that, the original is skipped, so whatever it would do with input on
                // this tick does not happen.
                if (Convert.ToSingle(ChargeGetter.Invoke(__instance, null)) < 0.999f) return false;   // 还没蓄满：继续蓄（松手也不会取消）
                EntityStateMachine mach = OuterField.GetValue(__instance) as EntityStateMachine;
                if (mach == null || GetNextStateMethod == null) return false;
                // The follow-up state comes from ClubSwing3's own GetNextStateAuthority, so the
                // release enters the same state the original would choose.
                EntityState nextState = GetNextStateMethod.Invoke(__instance, null) as EntityState;
                if (nextState == null) return false;
                mach.SetNextState(nextState);
                if (Time.time - _lastSlamLogAt >= 3f) { _lastSlamLogAt = Time.time; Log(BepInEx.Logging.LogLevel.Info, "蓄力重击已蓄满，自动砸下（" + nextState.GetType().Name + "）。"); }
                // This returns false after queuing the next state, so the original cannot queue
                // another one on the same tick.
                return false;
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（自动砸下）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); return true; }
        }

        /// <summary>把蓄力重击的基础伤害倍率写成 基础 × (1 + 伪饲成长 × 12.5%)；没有控制器时成长按 0 算。</summary>
        public static void ChargedClubSwingOnEnterPrefix(object __instance)
        {
            try
            {
                // Example: a base of 15 and growth 2 give 15 × (1 + 2 × 0.125) = 18.75, that is
                // 1875%.
                float want = DamageCoefficient() * (1f + GrowthOf(__instance) * GrowthScalePerPoint);
                if (want <= 0f || DamageField == null) return;
                // The field is read with a null target, so it is static and shared by all casters.
                // It is rewritten on each entry from the entering caster's growth.
                float cur = Convert.ToSingle(DamageField.GetValue(null));
                // The write is skipped when the values are within 0.0001. The one-time log shows
                // the value that was in place before the first change.
                if (Math.Abs(cur - want) > 0.0001f) { DamageField.SetValue(null, want); if (!_loggedDamage) { _loggedDamage = true; Log(BepInEx.Logging.LogLevel.Info, "蓄力重击伤害倍率：原版 " + (cur * 100f).ToString("0") + "% → 基础 " + (DamageCoefficient() * 100f).ToString("0") + "% ×（1 + 成长 × 12.5%）。"); } }
            }
            catch (Exception ex) { Log(BepInEx.Logging.LogLevel.Warning, "蓄力重击改造（伤害倍率）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>伪饲成长层数：从施放者 CharacterBody 上的 RoR2.FalseSonController.growthLevel 读（没有控制器 / 读不到就当 0）。</summary>
        private static int GrowthOf(object state)
        {
            // A null state or any missing reflected member gives growth 0, which leaves the base
            // coefficient unscaled.
            if (state == null || BodyGetter == null || ControllerType == null || GrowthLevelProperty == null) return 0;
            CharacterBody body = BodyGetter.Invoke(state, null) as CharacterBody;
            if (body == null) return 0;
            Component controller = body.GetComponent(ControllerType);
            if (controller == null) return 0;
            object g = GrowthLevelProperty.GetValue(controller, null);
            // Only a boxed int is accepted; any other value counts as 0.
            return g is int ? (int)g : 0;
        }

        /// <summary>当前 body 是否还在 SHIFT 窗口里。</summary>
        public static bool IsSlamWindowOpen(CharacterBody body)
        {
            // Turning the utility switch off hides every window, even if deadlines are still
            // stored.
            if (body == null || !AfterUtility()) return false;
            int id = body.GetInstanceID();
            float until;
            if (!PendingUntil.TryGetValue(id, out until)) return false;
            // Unlike ClubSwingOnEnterPostfix, this removes an expired entry when it finds one.
            if (Time.time > until) { PendingUntil.Remove(id); return false; }
            return true;
        }

        /// <summary>判断是不是伪饲：按 baseNameToken，或者 body 名字里含 "FalseSon"。</summary>
        public static bool IsFalseSon(CharacterBody body)
        {
            if (body == null) return false;
            // The exact token match is tried first; the name check below covers bodies that lack
            // this token.
            if (body.baseNameToken == "FALSESON_BODY_NAME") return true;
            // The case-insensitive substring searched for here is Section, "FalseSon".
            return !string.IsNullOrEmpty(body.name) && body.name.IndexOf(Section, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null when the reflected getter is missing or when the call yields something
        /// other than a CharacterBody.
        /// </summary>
        private static CharacterBody GetBody(object instance)
        {
            if (instance == null || BodyGetter == null) return null;
            return BodyGetter.Invoke(instance, null) as CharacterBody;
        }

        /// <summary>
        /// Silent until Init supplies the logger.
        /// </summary>
        private static void Log(BepInEx.Logging.LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        // 「这次 ClubSwing3 是 SHIFT 窗口触发的」标记。键 = CharacterBody 的 instanceID；退出（OnExit）时由 ClubSwing3OnExitPostfix 清掉。
        private static readonly HashSet<int> AutoCharge = new HashSet<int>();

        // 节流日志用的两个计时器（只控制 Log）。
        private static float _lastWindowLogAt = -999f;
        /// <summary>
        /// Both timers start far in the past, so the first message of each kind always passes the
        /// three-second check.
        /// </summary>
        private static float _lastSlamLogAt = -999f;

        // ---------------- 反射缓存 ----------------
        private static readonly Type ClubSwingType = typeof(EntityStates.FalseSon.ClubSwing);
        /// <summary>
        /// Static initializers run in textual order, so the fields below that use this one must
        /// stay after it. If this is null, they are all null and the features that need them are
        /// skipped.
        /// </summary>
        private static readonly Type ClubSwing3Type = AccessTools.TypeByName("EntityStates.FalseSon.ClubSwing3");
        private static readonly Type MeridiansWillTeleportType = AccessTools.TypeByName("EntityStates.FalseSon.MeridiansWillTeleport");
        private static readonly Type ChargedSwingType = AccessTools.TypeByName("EntityStates.FalseSon.ChargedClubSwing");
        private static readonly MethodInfo CheckReadyMethod = AccessTools.Method(ClubSwingType, "CheckReadyForSecondaryAlt");
        /// <summary>
        /// These members are looked up as properties. If any is not found, its entry is null and
        /// the feature that needs it is skipped with a logged warning or error.
        /// </summary>
        private static readonly MethodInfo ChargeGetter = ClubSwing3Type != null ? AccessTools.PropertyGetter(ClubSwing3Type, "charge") : null;
        private static readonly MethodInfo ChargeDurationGetter = ClubSwing3Type != null ? AccessTools.PropertyGetter(ClubSwing3Type, "chargeDuration") : null;
        private static readonly MethodInfo ChargeDurationSetter = ClubSwing3Type != null ? AccessTools.PropertySetter(ClubSwing3Type, "chargeDuration") : null;
        private static readonly MethodInfo GetNextStateMethod = ClubSwing3Type != null ? AccessTools.Method(ClubSwing3Type, "GetNextStateAuthority") : null;
        /// <summary>
        /// Read and written as a static field by ChargedClubSwingOnEnterPrefix. If it is null,
        /// PatchDamage installs nothing.
        /// </summary>
        private static readonly FieldInfo DamageField = ChargedSwingType != null ? AccessTools.Field(ChargedSwingType, "blastDamageCoefficient") : null;
        /// <summary>
        /// Both the ClubSwing and ClubSwing3 hooks use this to reach the owning EntityStateMachine
        /// from a state instance.
        /// </summary>
        private static readonly FieldInfo OuterField = AccessTools.Field(typeof(EntityStates.EntityState), "outer");                                        // public EntityStateMachine outer
        private static readonly MethodInfo BodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");                      // public CharacterBody characterBody { get; }
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        /// <summary>
        /// The controller type is looked up by name, so if it is not found, growth always reads 0.
        /// </summary>
        private static readonly PropertyInfo GrowthLevelProperty = ControllerType == null ? null : AccessTools.Property(ControllerType, "growthLevel");      // public int growthLevel

        /// <summary>CharacterBody 实例ID → 窗口截止时间（Time.time）。</summary>
        private static readonly Dictionary<int, float> PendingUntil = new Dictionary<int, float>();
    }
}
