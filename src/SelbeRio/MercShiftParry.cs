/*
 * Turns enemy damage taken by a body during its invulnerable dash skills into bonus damage for
 * those skills, on the server only. A Harmony prefix on HealthComponent.TakeDamageProcess adds
 * qualifying damage into a per-body Charge kept in _charges. Postfixes on each dash state's
 * AuthorityModifyOverlapAttack zero the overlap attack's own damage and proc coefficient,
 * OnMeleeHitAuthority postfixes collect the HealthComponents that were hit, and OnExit postfixes
 * deal one combined hit to each collected target, fire the on-hit events and clear the charge.
 * Init should run before Patch, because every reader falls back to defaults while the config
 * entries are still null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelbeRio
{
    // 剑豪的「凝神一击」与「盲目突击」：
    //   技能无敌期间（FocusedAssaultPrep / FocusedAssaultDash / PrepAssaulter2 / Assaulter2，且带 HiddenInvincibility）
    //   受到的敌方伤害累计为蓄伤（ChargeStored）。技能自身 OverlapAttack 的伤害与命中系数被清零，改为在结束时
    //   对记下的命中目标补打一发：
    //     凝神一击：攻击力 × FocusedDamageCoefficient + 蓄伤 × ChargeMultiplier（Stun1s + ApplyMercExpose）
    //     盲目突击：每段原本伤害 + 蓄伤 × ChargeMultiplier，逐段结算
    //   结算后补发命中事件（OnHitEnemy / OnHitAll），并在 _settling 守卫内进行，避免结算伤害被再次计入蓄伤。
    //   全部只在服务器侧生效。
    public static class MercShiftParry
    {
        /// <summary>
        /// Config section shared by the three live keys and the legacy key bound in Init.
        /// </summary>
        private const string Section = "MercShiftParry";

        /// <summary>
        /// Null until Init runs. Summary treats null as enabled, but every patch body treats null
        /// as disabled and returns early.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _chargeMultiplier;
        private static ConfigEntry<float> _focusedDamageCoefficient;
        /// <summary>
        /// Null until Init; Log silently drops messages while it is null.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>
        /// One-shot log flags. Each is set the first time its message prints and is never reset, so
        /// each diagnostic appears once per process.
        /// </summary>
        private static bool _loggedFirstCharge;
        private static bool _loggedFirstSettle;
        /// <summary>
        /// True only while a settlement loop is dealing damage. ChargePrefix returns early while it
        /// is set, and both loops clear it in a finally block so an exception cannot leave it
        /// stuck.
        /// </summary>
        private static bool _settling;
        private static bool _loggedFirstFocused;
        private static bool _loggedFirstFocusedOrb;
        private static bool _loggedFirstFocusedExit;
        private static bool _loggedFirstProc;

        // 蓄伤无敌窗口里会被计入蓄伤的技能状态名（攻击者须为敌方才计入，见 ChargePrefix）。
        private static readonly string[] ShiftStateNames =
        {
            "FocusedAssaultPrep", "FocusedAssaultDash", "PrepAssaulter2", "Assaulter2"
        };

        // 最近一次检测到本体处于 Shift 技能状态的时间。
        private static float _lastShiftStateTime = -999f;

        // 每个本体当前一次 Shift 技能的蓄伤状态；技能结算后清零。
        private static readonly Dictionary<CharacterBody, Charge> _charges = new Dictionary<CharacterBody, Charge>();

        /// <summary>
        /// One per body, holding the state for both skills. Assault and focused targets are kept in
        /// separate sets, but both skills read and zero the single stored total.
        /// </summary>
        private sealed class Charge
        {
            public float stored;            // 无敌期间受到的伤害累计，结算时 ×ChargeMultiplier，结算后清零
            public float assaultBase;       // 盲目突击当前段的原版伤害
            /// <summary>
            /// Stays at 1 until AssaultModifyPostfix reads a positive proc coefficient.
            /// </summary>
            public float assaultProc = 1f;  // 盲目突击的原版命中系数（OverlapAttack.procCoefficient）
            public object assaultSegment;   // 当前段的状态对象，换段时重置目标集合
            public int segmentIndex;        // 当前段号，仅用于日志
            /// <summary>
            /// Sets, so a target reported by several OnMeleeHitAuthority calls in one segment or
            /// dash still gets exactly one settlement hit.
            /// </summary>
            public readonly HashSet<HealthComponent> assaultTargets = new HashSet<HealthComponent>();
            public readonly HashSet<HealthComponent> focusedTargets = new HashSet<HealthComponent>();
            /// <summary>
            /// Stays at 1 until FocusedModifyPostfix reads a positive proc coefficient.
            /// </summary>
            public float focusedProc = 1f;  // 凝神一击原版命中系数
        }

        /// <summary>
        /// Binds the config entries and stores the logger. Until this runs, the patches do nothing
        /// and the multiplier and coefficient fall back to their defaults.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "Enabled", true,
                "是否启用「凝神一击 / 盲目突击」无敌期蓄伤加成。true = 启用，false = 关闭（技能恢复原版手感）。");
            _chargeMultiplier = cfg.Bind(Section, "ChargeMultiplier", 3.0f,
                "蓄伤加成倍率：附加伤害 = 技能期间受到的原伤害之和 × 本值。默认 3 = 3 倍。\n" +
                "填 0 或负数 = 不附加伤害（技能伤害行为保持原版）。");
            _focusedDamageCoefficient = cfg.Bind(Section, "FocusedDamageCoefficient", 8.0f,
                "凝神一击收尾合并那一发的原本伤害系数：伤害 = 攻击力 × 本值 + 蓄伤 × ChargeMultiplier。\n" +
                "默认 8 = 800% 攻击力。仅影响凝神一击；盲目突击的原本伤害仍取原版突进系数。");
            // 已废弃的旧键，仍绑定以保留配置文件中的条目。
            cfg.Bind(Section, "DamageMultiplier", 6.0f,
                "【已废弃】早期即时弹反倍率；机制已改为「蓄伤加成」，请改用 ChargeMultiplier。此键不再生效。");
        }

        /// <summary>
        /// Status fragment for a summary line. The multiplier uses format 0.##, so 3 prints as "×3"
        /// and 2.5 as "×2.5".
        /// </summary>
        public static string Summary()
        {
            return (_enabled == null || _enabled.Value) ? $" [Shift蓄伤:×{Multiplier:0.##}]" : " [Shift蓄伤:关]";
        }

        /// <summary>
        /// The fallback matches the default bound in Init and is used only before Init has run.
        /// </summary>
        private static float Multiplier => _chargeMultiplier != null ? _chargeMultiplier.Value : 3.0f;

        private static float FocusedCoefficient => _focusedDamageCoefficient != null ? _focusedDamageCoefficient.Value : 8.0f;

        /// <summary>
        /// Looks up the skill state types by name. If one is missing, an error is logged and only
        /// that skill's hooks are skipped; the damage prefix is installed either way.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // 蓄伤记录：挂在服务器权威的 TakeDamageProcess 上。
            PatchOne(harmony, typeof(HealthComponent), "TakeDamageProcess", "ChargePrefix", asPostfix: false);

            // 盲目突击 (Assaulter2)：逐段突进，每段结束时按当时累计的 stored 结算。
            Type assault = AccessTools.TypeByName("EntityStates.Merc.Assaulter2");
            if (assault != null)
            {
                // Four hooks per skill cooperate in order: zero the attack, record the hits, then
                // settle on exit.
                PatchOne(harmony, assault, "AuthorityModifyOverlapAttack", "AssaultModifyPostfix", asPostfix: true);
                PatchOne(harmony, assault, "OnMeleeHitAuthority", "AssaultHitPostfix", asPostfix: true);
                PatchOne(harmony, assault, "OnExit", "AssaultExitPostfix", asPostfix: true);
            }
            else Log(LogLevel.Error, "找不到 EntityStates.Merc.Assaulter2，盲目突击蓄伤未挂载。");

            // 凝神一击 (FocusedAssaultDash)：收尾一发。
            Type focus = AccessTools.TypeByName("EntityStates.Merc.FocusedAssaultDash");
            if (focus != null)
            {
                PatchOne(harmony, focus, "AuthorityModifyOverlapAttack", "FocusedModifyPostfix", asPostfix: true);
                // A prefix rather than a postfix, because FocusedSuppressHandleHit returns bool to
                // decide whether the original HandleHit runs.
                PatchOne(harmony, focus, "HandleHit", "FocusedSuppressHandleHit", asPostfix: false);
                PatchOne(harmony, focus, "OnMeleeHitAuthority", "FocusedHitPostfix", asPostfix: true);
                PatchOne(harmony, focus, "OnExit", "FocusedExitPostfix", asPostfix: true);
            }
            else Log(LogLevel.Error, "找不到 EntityStates.Merc.FocusedAssaultDash，凝神一击蓄伤未挂载。");
        }

        /// <summary>
        /// Resolves both the target method and the patch method by string name, so renaming either
        /// needs the string updated too. A failure is logged and the remaining patches still
        /// install.
        /// </summary>
        private static void PatchOne(Harmony h, Type type, string method, string patch, bool asPostfix)
        {
            MethodInfo mi = AccessTools.Method(type, method);
            // A missing target method is logged and skipped, not thrown.
            if (mi == null) { Log(LogLevel.Error, $"补丁失败：找不到 {type.Name}.{method}"); return; }
            try
            {
                HarmonyMethod hm = new HarmonyMethod(AccessTools.Method(typeof(MercShiftParry), patch));
                if (asPostfix) h.Patch(mi, postfix: hm);
                else h.Patch(mi, prefix: hm);
                Log(LogLevel.Info, $"补丁已挂载：{type.Name}.{method} <- {patch}()");
            }
            catch (Exception ex) { Log(LogLevel.Error, $"补丁挂载失败 {type.Name}.{method}：{ex.GetType().Name} {ex.Message}"); }
        }

        #region 蓄伤记录 (TakeDamageProcess Prefix)
        /// <summary>本体处于 Shift 无敌窗口且攻击者为敌方时，把这次伤害原额累计进蓄伤。</summary>
        public static void ChargePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // The whole prefix is wrapped so any exception is only logged. It returns void, so the
            // original TakeDamageProcess always runs and the incoming damage is never reduced.
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (_settling) return;                     // 自家结算的伤害放行
                // Charge exists only in the server's dictionary; clients accumulate nothing.
                if (!NetworkServer.active) return;
                if (__instance == null || damageInfo == null) return;

                CharacterBody body = __instance.body;
                if (body == null) return;
                // Requires HiddenInvincibility plus a current Shift state, or the 0.25s grace
                // period (see IsInShiftInvulnWindow).
                if (!IsInShiftInvulnWindow(body)) return;

                GameObject attacker = damageInfo.attacker;
                if (attacker == null || attacker == body.gameObject) return;   // 只计敌人
                // 攻击者须是活着的、与本体不同阵营的角色。
                HealthComponent attackerHealth = attacker.GetComponent<HealthComponent>();
                if (attackerHealth == null || !attackerHealth.alive) return;
                CharacterBody attackerBody = attackerHealth.body;
                if (attackerBody == null) return;
                // The team comparison applies only when both sides have a TeamComponent; if either
                // lacks one, the attacker counts as an enemy.
                if (attackerBody.teamComponent != null && body.teamComponent != null && attackerBody.teamComponent.teamIndex == body.teamComponent.teamIndex) return;

                // Read before the original method processes the hit, so this is the incoming
                // amount.
                float dmg = damageInfo.damage;
                if (dmg <= 0f) return;

                Charge charge = GetCharge(body);
                // stored is zeroed after each settlement, so only the first positive hit of a new
                // use triggers the notification below.
                bool firstAbsorb = charge.stored <= 0f;   // 本次窗口第一次蓄力
                charge.stored += dmg;
                if (firstAbsorb)
                {
                    // 首次吸收时通知提示，第二参数表示当前处于准备阶段。
                    string stateName = CurrentShiftStateName(body);
                    // Outside the listed states (the 0.25s grace case) the name is null, so
                    // isPrepState is false.
                    bool isPrepState = stateName == "FocusedAssaultPrep" || stateName == "PrepAssaulter2";
                    MercParrySound.NotifyAbsorbed(body, isPrepState);
                }

                if (!_loggedFirstCharge)
                {
                    _loggedFirstCharge = true;
                    Log(LogLevel.Info, $"Shift 蓄伤已生效：无敌期受到 {dmg:0.#} 点攻击，当前累计 {charge.stored:0.#}（×{Multiplier:0.##} 将于技能命中结算）");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, $"Shift 蓄伤异常（已忽略）：{ex.GetType().Name} {ex.Message}");
            }
        }
        #endregion

        #region 盲目突击增伤 (Assaulter2)
        // 每段突进抛出前：记下这段的原本伤害与命中系数，再把 OverlapAttack 自身的 damage / procCoefficient 清零，
        // 伤害改由该段结束时的结算（AssaultExitPostfix）打出：单发 = 原本伤害 + 蓄伤 × 倍率。
        public static void AssaultModifyPostfix(object __instance, object[] __args)
        {
            // Exceptions are logged and swallowed, so a failure here leaves the overlap attack's
            // damage untouched.
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                // __args[0] is the overlap attack handed to AuthorityModifyOverlapAttack; its
                // fields are accessed only by reflection.
                if (__args == null || __args.Length < 1 || __args[0] == null) return;
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);

                object od = __args[0];
                // A state instance different from the last recorded one is treated as a new
                // segment.
                if (charge.assaultSegment != __instance)
                {
                    // 换段：重置目标集合与原本伤害。
                    charge.assaultSegment = __instance;
                    charge.assaultTargets.Clear();
                    charge.assaultBase = 0f;
                    charge.segmentIndex++;
                }
                float baseDmg = ReadFloat(od, "damage", 0f);
                // Keeps the largest value seen in the segment. If the hook runs again on an attack
                // already zeroed below, reading 0 cannot lower the base (5 then 0 keeps 5).
                if (baseDmg > charge.assaultBase) charge.assaultBase = baseDmg;
                float proc = ReadFloat(od, "procCoefficient", 0f);
                // Only positive values are kept, for the same reason: a re-read of the zeroed
                // field must not overwrite the stored proc with 0.
                if (proc > 0f) charge.assaultProc = proc;
                // If the field is missing, WriteFloat does nothing and the attack keeps its own
                // damage.
                WriteFloat(od, "damage", 0f);          // 原伤害被命中结算接管，快照里清零防双算
                WriteFloat(od, "procCoefficient", 0f);
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"盲目突击伤害拦截异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }

        /// <summary>
        /// After each melee hit, reads the state's hitResults field by reflection and records every
        /// live target that is not the body itself.
        /// </summary>
        public static void AssaultHitPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);
                // The field is looked up by name on every call; if it is absent, nothing is
                // recorded and the segment settles on no targets.
                FieldInfo hrField = AccessTools.Field(__instance.GetType(), "hitResults");
                if (hrField == null) return;
                IEnumerable hits = hrField.GetValue(__instance) as IEnumerable;
                if (hits == null) return;
                foreach (object item in hits)
                {
                    HealthComponent hc = ExtractHealthComponent(item);
                    if (hc != null && hc.alive && hc.gameObject != body.gameObject)
                        charge.assaultTargets.Add(hc);
                }
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"盲目突击命中记录异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }

        /// <summary>
        /// Settles one dash segment: every recorded target takes base plus charge once, then the
        /// segment state is cleared.
        /// </summary>
        public static void AssaultExitPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);
                // Example: stored 100 and multiplier 3 give add 300; with assaultBase 40, each
                // target takes 340.
                float add = charge.stored * Multiplier;
                float hitDamage = charge.assaultBase + add;
                int hits = 0;
                // With no charge and no base damage, nothing is dealt, but the reset below still
                // runs.
                if (hitDamage > 0f)
                {
                    _settling = true;
                    try
                    {
                        foreach (HealthComponent hc in charge.assaultTargets)
                        {
                            if (hc == null) continue;
                            // A target may have died since it was recorded, so liveness is checked
                            // again here.
                            if (!hc.alive || hc.gameObject == body.gameObject) continue;
                            DamageInfo di = new DamageInfo
                            {
                                damage = hitDamage,
                                attacker = body.gameObject,
                                inflictor = body.gameObject,
                                position = hc.transform.position,
                                force = Vector3.zero,
                                crit = false,
                                procCoefficient = charge.assaultProc
                            };
                            hc.TakeDamage(di);
                            FireHitEvents(di, hc);   // 补挂命中物品事件（结算走自定义伤害，见 FireHitEvents）
                            hits++;
                        }
                    }
                    finally { _settling = false; }
                }
                if (!_loggedFirstSettle)
                {
                    _loggedFirstSettle = true;
                    Log(LogLevel.Info, $"盲目突击段结算：第 {charge.segmentIndex} 段，命中 {hits} 个目标，原本 {charge.assaultBase:0.#} + 蓄伤 {charge.stored:0.#}×{Multiplier:0.##} = 单发 {hitDamage:0.#}");
                }
                // 结算后清空本段蓄伤与目标；没有下一段时重置提示状态。
                charge.stored = 0f;
                // stored is zeroed per segment, so damage absorbed before segment 1 ends is not
                // added again in segment 2.
                charge.assaultBase = 0f;
                charge.assaultTargets.Clear();
                charge.assaultSegment = null;
                // The notification state is reset only when the exiting segment reports no further
                // dash.
                if (!HasAnotherAssaultDash(__instance)) MercParrySound.ResetSkill(body);
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"盲目突击段结算异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }
        #endregion

        #region 凝神一击增伤 (FocusedAssaultDash)
        // 短路原版延迟斩击 HandleHit：伤害改由技能收尾结算（见 FocusedExitPostfix）。
        public static bool FocusedSuppressHandleHit(object[] __args)
        {
            try
            {
                // Returning false from a Harmony prefix skips the original method. When disabled,
                // when not running as server, or on any exception, true is returned so the original runs.
                if (_enabled == null || !_enabled.Value) return true;
                if (!NetworkServer.active) return true;
                if (!_loggedFirstFocused) { _loggedFirstFocused = true; Log(LogLevel.Info, "凝神一击：已短路原版延迟斩击 HandleHit，伤害改为技能收尾结算"); }
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, $"凝神一击延迟斩击短路异常（已忽略，放行原版）：{ex.GetType().Name} {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Unlike the assault hook, this does not read the base damage, because FocusedExitPostfix
        /// derives it from body damage times FocusedCoefficient.
        /// </summary>
        public static void FocusedModifyPostfix(object __instance, object[] __args)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                if (__args == null || __args.Length < 1 || __args[0] == null) return;
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);

                object od = __args[0];       // 收尾合并那一发
                float proc = ReadFloat(od, "procCoefficient", 0f);
                // Only positive values replace the default of 1.
                if (proc > 0f) charge.focusedProc = proc;
                WriteFloat(od, "damage", 0f);          // 原伤害被命中结算接管，快照里清零防双算
                WriteFloat(od, "procCoefficient", 0f);
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"凝神一击伤害拦截异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }

        // 先记下被砍中的目标，收尾结算时再逐个补伤。
        public static void FocusedHitPostfix(object __instance)
        {
            // Targets accumulate over the whole dash and are cleared only in FocusedExitPostfix.
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);
                FieldInfo hrField = AccessTools.Field(__instance.GetType(), "hitResults");
                if (hrField == null) return;
                IEnumerable hits = hrField.GetValue(__instance) as IEnumerable;
                if (hits == null) return;
                foreach (object item in hits)
                {
                    // Targets are deduplicated by the set, and the body itself and dead targets
                    // are excluded.
                    HealthComponent hc = ExtractHealthComponent(item);
                    if (hc != null && hc.alive && hc.gameObject != body.gameObject)
                        charge.focusedTargets.Add(hc);
                }
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"凝神一击命中记录异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }

        // 对带 attacker / damageValue 字段的对象：攻击者有蓄伤时，把蓄伤 ×倍率 加进 damageValue。蓄伤为 0 时原样放过。
        public static void DelayedOrbBeginPostfix(object __instance)
        {
            // Finds the attacker and damageValue fields up the inheritance chain, including
            // non-public ones.
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                if (__instance == null) return;
                FieldInfo af = FindField(__instance.GetType(), "attacker");
                GameObject atk = af != null ? af.GetValue(__instance) as GameObject : null;
                if (atk == null) return;
                CharacterBody body = atk.GetComponent<CharacterBody>();
                if (body == null) return;
                Charge charge;
                // TryGetValue rather than GetCharge, so objects from attackers without a charge do
                // not create dictionary entries.
                if (!_charges.TryGetValue(body, out charge) || charge.stored <= 0f) return;
                float add = charge.stored * Multiplier;
                FieldInfo df = FindField(__instance.GetType(), "damageValue");
                // Only a float damageValue is changed; any other type leaves the object as it is.
                if (df == null || df.FieldType != typeof(float)) return;
                float baseDmg = (float)df.GetValue(__instance);
                // Example: damageValue 50, stored 20 and multiplier 3 become 110. stored is not
                // cleared here; the exit settlement clears it.
                df.SetValue(__instance, baseDmg + add);
                if (!_loggedFirstFocusedOrb)
                {
                    _loggedFirstFocusedOrb = true;
                    Log(LogLevel.Info, $"凝神一击延迟斩击注入：原伤害 {baseDmg:0.#} + 蓄伤 {charge.stored:0.#}×{Multiplier:0.##} = {(baseDmg + add):0.#}（将随延迟 Orb 落下）");
                }
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"延迟斩击注入异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }

        /// <summary>沿继承链找实例字段。</summary>
        private static FieldInfo FindField(Type type, string name)
        {
            // Walks from the most derived type upward, so a field declared lower in the chain wins
            // over a same-named field in a base type.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) return fi;
            }
            return null;
        }

        // 凝神技能结束：对记下的目标打出收尾合并那一发，再清空蓄伤，准备下一次 Shift。
        public static void FocusedExitPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!NetworkServer.active) return;
                // Settles the whole skill in one pass, so stored covers everything absorbed since
                // the last settlement.
                CharacterBody body = GetBodyFromState(__instance);
                if (body == null) return;
                Charge charge = GetCharge(body);

                float add = charge.stored * Multiplier;

                // Example: body.damage 12 × coefficient 8 = 96; stored 30 × multiplier 3 = 90;
                // each target takes 186.
                float baseDamage = body.damage * FocusedCoefficient;
                float hitDamage = baseDamage + add;

                int hits = 0;
                if (hitDamage > 0f)
                {
                    _settling = true;
                    // A single crit roll applies to every target in this settlement.
                    bool doCrit = body.RollCrit();
                    try
                    {
                        foreach (HealthComponent hc in charge.focusedTargets)
                        {
                            if (hc == null) continue;
                            if (!hc.alive || hc.gameObject == body.gameObject) continue;
                            DamageInfo di = new DamageInfo
                            {
                                damage = hitDamage,
                                attacker = body.gameObject,
                                inflictor = body.gameObject,
                                position = hc.transform.position,
                                force = Vector3.zero,
                                crit = doCrit,
                                procCoefficient = charge.focusedProc,
                                // 眩晕 1 秒并施加 Merc 暴露
                                damageType = DamageType.Stun1s | DamageType.ApplyMercExpose
                            };
                            hc.TakeDamage(di);
                            // Runs after TakeDamage even if that hit killed the target.
                            FireHitEvents(di, hc);   // 补挂命中物品事件（此分支结算走自定义伤害，见 FireHitEvents）
                            hits++;
                        }
                    }
                    finally { _settling = false; }
                }
                if (!_loggedFirstFocusedExit)
                {
                    _loggedFirstFocusedExit = true;
                    Log(LogLevel.Info, $"凝神一击收尾结算：命中 {hits} 个目标，攻击力 ×{FocusedCoefficient:0.##} = {baseDamage:0.#} + 蓄伤 {charge.stored:0.#}×{Multiplier:0.##} = 单发 {hitDamage:0.#}（Stun1s + ApplyMercExpose）");
                }
                // Clears the charge and targets, then resets the notification, so the next use of
                // the skill starts from zero.
                charge.stored = 0f;
                charge.focusedTargets.Clear();
                MercParrySound.ResetSkill(body);
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"凝神一击收尾结算异常（已忽略）：{ex.GetType().Name} {ex.Message}"); }
        }
        #endregion

        #region 两个技能共用的辅助工具
        /// <summary>本体带 HiddenInvincibility，且处于 Shift 技能状态（或刚离开不超过 0.25s）时，视为蓄伤窗口。</summary>
        private static bool IsInShiftInvulnWindow(CharacterBody body)
        {
            // The buff is checked first; without it, the state and grace checks are never reached.
            if (!body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return false;
            if (CurrentShiftStateName(body) != null)
            {
                // Refreshed on every positive check while in a Shift state, so the grace period
                // counts from the last time the state was seen.
                _lastShiftStateTime = Time.time;
                return true;
            }
            // Example: state last seen at t=10.0; damage at 10.2 counts, damage at 10.3 does not.
            // This timestamp is a single value for all bodies.
            return Time.time - _lastShiftStateTime <= 0.25f;       // 状态过渡间隙：刚离开技能状态仍计入
        }
        #endregion

        #region 通用反射工具
        /// <summary>
        /// Creates the entry on first use; settlements zero its fields instead of removing it.
        /// </summary>
        private static Charge GetCharge(CharacterBody body)
        {
            Charge c;
            if (!_charges.TryGetValue(body, out c)) { c = new Charge(); _charges[body] = c; }
            return c;
        }

        /// <summary>凝神/盲突的 EntityState 子类，经 PropertyInfo→FieldInfo 沿继承链取 characterBody。</summary>
        private static CharacterBody GetBodyFromState(object state)
        {
            // Each level of the type chain is checked for a property first, then a field, and the
            // search continues upward when the value is null. Any exception yields null, so the
            // calling hook simply returns.
            if (state == null) return null;
            try
            {
                for (Type t = state.GetType(); t != null; t = t.BaseType)
                {
                    PropertyInfo pi = t.GetProperty("characterBody", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi != null) { CharacterBody body = pi.GetValue(state, null) as CharacterBody; if (body != null) return body; }
                    FieldInfo fi = t.GetField("characterBody", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi != null) { CharacterBody body = fi.GetValue(state) as CharacterBody; if (body != null) return body; }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 从命中结果元素取 HealthComponent：HurtBox 直接取，否则反射 healthComponent 字段或属性。
        /// </summary>
        private static HealthComponent ExtractHealthComponent(object item)
        {
            // HurtBox is tried directly; other result types fall back to a healthComponent field,
            // then a property. Failures return null and the item is skipped.
            if (item == null) return null;
            HurtBox hbx = item as HurtBox;
            if (hbx != null) return hbx.healthComponent;
            try
            {
                Type t = item.GetType();
                FieldInfo fi = t.GetField("healthComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(item) as HealthComponent;
                PropertyInfo pi = t.GetProperty("healthComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null) return pi.GetValue(item, null) as HealthComponent;
            }
            catch { }
            return null;
        }

        /// <summary>凝神/盲突的段结算直接调用 hc.TakeDamage，绕过了 OverlapAttack，所以结算后手动补发命中事件，让命中物品照常触发。procCoefficient 随 di.procCoefficient 走。</summary>
        private static void FireHitEvents(DamageInfo di, HealthComponent hc)
        {
            // Without a GlobalEventManager instance, no on-hit events fire, but the damage has
            // already been dealt.
            GlobalEventManager gem = GlobalEventManager.instance;
            if (gem == null || hc == null) return;
            GameObject victim = hc.gameObject;
            // Both events receive the settlement DamageInfo, so items see the combined damage, the
            // crit flag and the recorded proc coefficient.
            gem.OnHitEnemy(di, victim);
            gem.OnHitAll(di, victim);
            if (!_loggedFirstProc) { _loggedFirstProc = true; Log(LogLevel.Info, $"Shift 段结算已补挂命中事件（OnHitEnemy / OnHitAll），procCoefficient={di.procCoefficient:0.##}，物品按合并后的伤害正常触发"); }
        }

        /// <summary>
        /// Only public instance fields of type float are read; properties, other types or
        /// exceptions return the fallback.
        /// </summary>
        private static float ReadFloat(object od, string field, float fallback)
        {
            try
            {
                FieldInfo fi = od.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(float)) return (float)fi.GetValue(od);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Silently does nothing when the field is missing or not a float.
        /// </summary>
        private static void WriteFloat(object od, string field, float value)
        {
            try
            {
                FieldInfo fi = od.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(float)) fi.SetValue(od, value);
            }
            catch { }
        }

        // 当前处于凝神/盲突技能状态的名字，否则 null。
        private static string CurrentShiftStateName(CharacterBody body)
        {
            // Scans every EntityStateMachine on the body and returns the first match in component
            // order. States are matched by short type name only.
            EntityStateMachine[] sms = body.GetComponents<EntityStateMachine>();
            if (sms == null) return null;
            for (int i = 0; i < sms.Length; i++)
            {
                EntityStateMachine esm = sms[i];
                if (esm == null) continue;
                EntityState st = esm.state;
                if (st == null) continue;
                string n = st.GetType().Name;
                for (int j = 0; j < ShiftStateNames.Length; j++) if (n == ShiftStateNames[j]) return n;
            }
            return null;
        }

        // 读取 Assaulter2 的 grantAnotherDash：为真表示还有下一段突进，此时不重置提示状态。
        private static bool HasAnotherAssaultDash(object state)
        {
            // A missing or non-bool field, or an exception, counts as no further dash, so the
            // notification state gets reset.
            if (state == null) return false;
            try
            {
                FieldInfo fi = AccessTools.Field(state.GetType(), "grantAnotherDash");
                if (fi != null && fi.FieldType == typeof(bool)) return (bool)fi.GetValue(state);
            }
            catch (Exception ex) { Log(LogLevel.Warning, $"读取盲目突击连段标志失败（按技能结束处理）：{ex.GetType().Name} {ex.Message}"); }
            return false;
        }

        private static void Log(LogLevel level, string message)
        {
            // Every message gets the "[SelbeRio] " prefix.
            if (_log != null) _log.Log(level, "[SelbeRio] " + message);
        }
        #endregion
    }
}
