/*
 * While an Acolyte body is in Echo form, this code doubles its maximum health through the R2API
 * stat hook, moves any health above 25% of full health into barrier, and on entry grants
 * regainable health equal to the missing health. Tick polls each body's form flag through
 * reflection and compares it with a remembered per-body value, so entering and leaving Echo are
 * seen as edges. On entry it converts first, then grants, and records the granted amount; the
 * BackpackActivate.OnEnter postfix reads that record to either restore the grant or zero the
 * regainable health the vanilla state set. All per-body state sits in ConditionalWeakTables keyed
 * by CharacterBody.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WelreVex
{
    /// <summary>
    /// 魂灵回响：形态=Echo 时——
    /// ① 生命上限额外 ×2（R2API 的 GetStatCoefficients，在 healthTotalMult 上 ×2，不改 baseMaxHealth）；
    ///    形态进入/退出时立即重算并保留生命比例。
    /// ② 把超过生命上限 25% 的生命转为屏障（入场时立即一次，之后每 0.25 秒检查一次）。
    /// ③ 入场时按最新缺失生命发放可恢复生命值。
    /// 原版 BackpackActivate.OnEnter 发放的可恢复生命值：若本次入场已由本模块发放，则恢复为发放的量；否则撤销。
    /// </summary>
    internal static class AcolyteEchoBarrier
    {
        /// <summary>
        /// Seconds of Time.fixedTime between barrier conversions after the entry conversion.
        /// </summary>
        private const float CheckInterval = 0.25f;
        /// <summary>
        /// Fraction of full health kept as health; for example, 1000 full health gives a 250 floor,
        /// and anything above it becomes barrier.
        /// </summary>
        private const float HealthFloorFraction = 0.25f;
        private const float EchoHealthMultiplier = 2.0f;

        /// <summary>
        /// Reads the characterBody property of EntityState from a patched state's __instance, which
        /// arrives only as object.
        /// </summary>
        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");

        private static readonly Type BackpackActivateType = AccessTools.TypeByName("EntityStates.Acolyte.Backpack.BackpackActivate");

        /// <summary>
        /// Earliest Time.fixedTime at which Convert may run again for a body.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> _nextCheck =
            new ConditionalWeakTable<CharacterBody, StrongBox<float>>();
        /// <summary>
        /// Last observed Echo flag per body. A new entry defaults to false, so a body first seen
        /// already in Echo is treated as entering.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<bool>> _wasEcho =
            new ConditionalWeakTable<CharacterBody, StrongBox<bool>>();
        // 本次入场（形态切换到 Echo）实际发放的恢复量；入场补丁据此把被原版改写的 regainableHealth 恢复回来。
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> _entryGranted =
            new ConditionalWeakTable<CharacterBody, StrongBox<float>>();

        /// <summary>
        /// The flags and counters below limit logging: the entry diagnostics log at most 3 or 5
        /// times, and the warnings log once.
        /// </summary>
        private static ManualLogSource _log;
        private static bool _logged;
        private static bool _warned;
        private static bool _healthLogged;
        private static int _healthDiag;
        private static int _recoverDiag;
        private static int _restoreDiag;

        /// <summary>
        /// Resolved by name when the class is initialized; if it is null, Patch logs an error and
        /// Tick returns at once.
        /// </summary>
        private static readonly Type FormControllerType = AccessTools.TypeByName("RoR2.AcolyteFormController");
        private static readonly PropertyInfo IsEchoProperty =
            FormControllerType != null ? AccessTools.Property(FormControllerType, "isEchoForm") : null;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // 回响形态生命上限 ×2（R2API 钩子，仅作用于回响形态的身体）
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            Log(LogLevel.Info, "魂灵回响生命上限钩子已注册（回响形态 ×2）。");
        }

        /// <summary>回响形态（Echo）生命上限额外 ×2（通过 R2API 写入 healthTotalMult，不改 baseMaxHealth）。</summary>
        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // The stat hook is checked in this order: null arguments, then non-Acolyte bodies,
            // then the form flag. IsEcho returns false when the form type or property could not be
            // resolved.
            if (body == null || args == null) return;
            if (!AcolyteGracePassive.IsAcolyte(body)) return;
            if (!IsEcho(body)) return;
            // This multiplies rather than adds, so it scales whatever earlier handlers put into
            // healthTotalMult; a body with 500 full health and no other multiplier gets 1000.
            args.healthTotalMult *= EchoHealthMultiplier;
            if (!_healthLogged)
            {
                _healthLogged = true;
                Log(LogLevel.Info, "魂灵回响：生命上限 ×" + EchoHealthMultiplier.ToString("0.#")
                    + "（通过 R2API healthTotalMult，不改 baseMaxHealth）。");
            }
        }

        internal static string Summary()
        {
            return " [魂灵回响:生命上限x2,超25%生命转屏障,最后按最新缺失生命发可恢复生命,屏障正常衰减]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Without the form property the stat hook and Tick cannot detect Echo, so the entry
            // postfix is not installed either.
            if (FormControllerType == null || IsEchoProperty == null)
            {
                Log(LogLevel.Error, "魂灵回响屏障补丁失败：取不到 AcolyteFormController / isEchoForm。");
                return;
            }

            // A missing type or method only costs the entry postfix: the vanilla regainable-health
            // grant then stays in place.
            if (BackpackActivateType != null)
            {
                MethodInfo backpackOnEnter = AccessTools.Method(BackpackActivateType, "OnEnter");
                if (backpackOnEnter != null)
                {
                    harmony.Patch(backpackOnEnter,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteEchoBarrier), nameof(BackpackEnterPostfix))));
                    Log(LogLevel.Info, "补丁已挂载：" + BackpackActivateType.FullName + ".OnEnter <- BackpackEnterPostfix（撤销原版入场先发可恢复生命）");
                    return;
                }
                Log(LogLevel.Warning, "魂灵回响入场补丁：取不到 BackpackActivate.OnEnter，原版仍会提前发放可恢复生命值。");
            }
            else
            {
                Log(LogLevel.Warning, "魂灵回响入场补丁：取不到 EntityStates.Acolyte.Backpack.BackpackActivate，原版仍会提前发放可恢复生命值。");
            }
        }

        /// <summary>
        /// 原版入场 OnEnter 之后：若本次入场已由本模块发放可恢复生命值，则把它恢复为已发放的量；
        /// 否则撤销原版提前发放的可恢复生命值（改由转化屏障后发放）。
        /// </summary>
        private static void BackpackEnterPostfix(object __instance)
        {
            try
            {
                // Only the server changes regainable health, matching GrantRecoverableHealth,
                // which also runs only on the server.
                if (!NetworkServer.active || CharacterBodyProperty == null) return;
                CharacterBody body = CharacterBodyProperty.GetValue(__instance) as CharacterBody;
                if (body == null || !AcolyteGracePassive.IsAcolyte(body)) return;
                HealthComponent hc = body.healthComponent;
                if (hc == null) return;
                // 本次入场已由我们自己发放（GrantRecoverableHealth 设过），这里把已发放的量恢复回来（防止瞬间被清零）。
                if (_entryGranted.TryGetValue(body, out StrongBox<float> granted) && granted.Value > 0f)
                {
                    // If OnEnter runs after Tick has already granted for this entry, the vanilla
                    // value is overwritten with the recorded grant. The write is skipped when the
                    // two already match.
                    if (!Mathf.Approximately(hc.regainableHealth, granted.Value))
                    {
                        hc.NetworkregainableHealth = granted.Value;
                        if (_restoreDiag < 5)
                        {
                            _restoreDiag++;
                            Log(LogLevel.Info, "魂灵回响入场：原版 OnEnter 后到，恢复已发放的可恢复生命值 "
                                + granted.Value.ToString("0.#") + "（防止瞬间清零）。");
                        }
                    }
                    // Returning here keeps the branch below from zeroing a grant this module made.
                    return;
                }
                // No record for this entry means Tick has not yet seen the form change. Any
                // regainable health set here is cleared, and Tick grants after converting to
                // barrier.
                if (hc.regainableHealth <= 0f) return;
                hc.NetworkregainableHealth = 0f;
                if (_recoverDiag < 3)
                {
                    _recoverDiag++;
                    Log(LogLevel.Info, "魂灵回响入场：撤销原版提前发放的可恢复生命值，改由转化屏障后发放。");
                }
            }
            catch (Exception e)
            {
                // Exceptions from every entry are reported through WarnOnce, so only the first
                // reaches the log.
                WarnOnce("魂灵回响入场撤销补丁异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        internal static void Tick()
        {
            if (FormControllerType == null) return;
            // An empty body list skips the loop entirely.
            if (CharacterBody.readOnlyInstancesList.Count == 0) return;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                try
                {
                    if (!AcolyteGracePassive.IsAcolyte(body)) continue;
                    if (body.healthComponent == null) continue;
                    Component form = body.GetComponent(FormControllerType);
                    if (form == null) continue;
                    bool echo = IsEcho(form);
                    // The per-body previous flag is read before it is updated, so entering is true
                    // only on the first tick that sees Echo.
                    StrongBox<bool> prev = _wasEcho.GetOrCreateValue(body);
                    bool entering = echo && !prev.Value;
                    if (echo != prev.Value)
                    {
                        // Max health changes by the Echo multiplier at this point, so stats are
                        // recalculated now while the health fraction is kept.
                        HandleMaxHealthTransition(body, echo, prev.Value);
                        // On leaving, the grant record is dropped so that the next entry's postfix
                        // does not restore an old amount.
                        if (!echo) _entryGranted.Remove(body);
                        prev.Value = echo;
                    }
                    if (!echo) continue;

                    // Converting first means the grant measures missing health after the move. For
                    // example, 800 of 1000 health: 550 becomes barrier, health falls to 250, and
                    // 750 regainable health is granted.
                    if (entering)
                    {
                        // 进入 Echo：先转化屏障 → 再按当前缺失发放可恢复生命值
                        Convert(body);
                        GrantRecoverableHealth(body);
                        // The entry tick already converted, so the periodic check waits one full
                        // interval before running again.
                        _nextCheck.GetOrCreateValue(body).Value = Time.fixedTime + CheckInterval;
                        continue;
                    }

                    StrongBox<float> next = _nextCheck.GetOrCreateValue(body);
                    // The periodic conversion is throttled to once per CheckInterval for each
                    // body.
                    if (Time.fixedTime < next.Value) continue;
                    next.Value = Time.fixedTime + CheckInterval;
                    Convert(body);
                }
                catch (Exception e)
                {
                    // Each body has its own try, so a failure on one body does not stop the
                    // others. Only the first failure is logged.
                    if (!_logged)
                    {
                        _logged = true;
                        Log(LogLevel.Warning, "魂灵回响形态/屏障异常：" + e.GetType().Name + " " + e.Message);
                    }
                }
            }
        }

        private static bool IsEcho(Component form)
        {
            // A null property value or a non-bool value counts as not Echo.
            if (form == null || IsEchoProperty == null) return false;
            object value = IsEchoProperty.GetValue(form, null);
            return value is bool && (bool)value;
        }

        private static bool IsEcho(CharacterBody body)
        {
            // Overload for the stat hook, which receives a body rather than a form component.
            return body != null && FormControllerType != null && IsEcho(body.GetComponent(FormControllerType));
        }

        /// <summary>
        /// 形态进入/退出回响（上限 ×2 变化）时立即重算生命上限并保留 healthFraction。
        /// </summary>
        private static void HandleMaxHealthTransition(CharacterBody body, bool isEcho, bool wasEcho)
        {
            if (isEcho == wasEcho) return;
            HealthComponent hc = body.healthComponent;
            // Dead bodies, or bodies with no full health, keep their current health.
            if (hc == null || !hc.alive || hc.fullHealth <= 0f) return;
            // The fraction is captured before RecalculateStats changes full health. For example,
            // 300 of 500 is 0.6; with the new maximum of 1000 after doubling, health is set to
            // 600.
            float fraction = hc.healthFraction;
            body.RecalculateStats();
            // Tick is not limited to the server, so clients also recalculate here, but only the
            // server writes health.
            if (NetworkServer.active)
            {
                hc.Networkhealth = hc.fullHealth * fraction;
            }
            if (_healthDiag < 3)
            {
                _healthDiag++;
                Log(LogLevel.Info, "魂灵回响" + (isEcho ? "进入" : "退出")
                    + "：生命上限重算，比例 " + fraction.ToString("0.##") + " 保留；当前上限 " + body.maxHealth.ToString("0.#") + "。");
            }
        }

        /// <summary>
        /// 把超过 25%（回响加成后的上限）的生命转为屏障：扣 health，加 barrier。
        /// </summary>
        private static void Convert(CharacterBody body)
        {
            HealthComponent hc = body.healthComponent;
            // Only the server converts health into barrier.
            if (!NetworkServer.active || hc == null || !hc.alive) return;
            float fullHealth = hc.fullHealth;
            if (fullHealth <= 0f) return;
            float floorHealth = fullHealth * HealthFloorFraction;
            // Excess is current health minus the floor; at or below the floor nothing changes.
            float excess = hc.health - floorHealth;
            if (excess <= 0f) return;
            hc.Networkhealth = hc.health - excess;
            // The amount removed from health is added back as barrier.
            hc.AddBarrierAuthority(excess);
        }

        /// <summary>
        /// 发放可恢复生命值（= 最新缺失生命值），并记下本次入场发放的量。
        /// </summary>
        private static void GrantRecoverableHealth(CharacterBody body)
        {
            if (!NetworkServer.active) return;
            HealthComponent hc = body.healthComponent;
            if (hc == null || !hc.alive) return;
            float missing = hc.missingHealth;
            // At full health nothing is granted and nothing is recorded, so the postfix falls back
            // to clearing vanilla regainable health.
            if (missing <= 0f) return;
            hc.NetworkregainableHealth = missing;
            // This record is what BackpackEnterPostfix restores.
            _entryGranted.GetOrCreateValue(body).Value = missing;
            if (_recoverDiag < 5)
            {
                _recoverDiag++;
                Log(LogLevel.Info, "魂灵回响入场：上限×2→超25%转屏障→发放可恢复生命值 " + missing.ToString("0.#")
                    + "（最新缺失生命，当前上限 " + body.maxHealth.ToString("0.#") + "）。");
            }
        }

        private static void WarnOnce(string message)
        {
            if (_warned) return;
            _warned = true;
            Log(LogLevel.Warning, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
