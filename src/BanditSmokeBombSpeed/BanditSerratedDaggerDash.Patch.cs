/*
 * Adds a forward slide to the Serrated Dagger slash and sizes it from the Blinding Assault dash.
 * Patch installs Harmony postfixes on the slash state. The enter postfix works out a distance and
 * a time from the current move speed and the skill's own duration, then adds a DashMotion
 * component that pushes CharacterMotor.rootMotion each physics tick; the exit postfix clears
 * forceFire and removes that component. The Blinding Assault postfix stores a per-move-speed
 * distance in the shared static _mercDistancePerMoveSpeed, which DistanceFor reads later, so the
 * Merc-matched distance applies only after that dash has run once. Exceptions inside the hooks are
 * caught and logged.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Bandit2.Weapon;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BanditSmokeBombSpeed
{
    internal static partial class BanditSerratedDaggerDash
    {
        // ---------------- Harmony 补丁挂载 ----------------

        internal static void Patch(HarmonyLib.Harmony harmony)
        {
            // Enabled is read once here, at patch time, so with it off no hook is installed and
            // turning it on again takes a restart. Init should run first; an unbound entry reads
            // as enabled.
            if (!Enabled)
            {
                Log(LogLevel.Info, "锯齿匕首突进：按配置关闭。");
                return;
            }

            Type bladeType = typeof(SlashBlade);

            SafePatch(harmony, bladeType, "OnEnter", "BladeOnEnterPostfix", "匕首挥出（挂突进组件）");
            SafePatch(harmony, bladeType, "OnExit", "BladeOnExitPostfix", "匕首收招（摘突进组件）");

            // Without this hook _mercDistancePerMoveSpeed stays at -1, and DistanceFor always
            // takes its fallback branch.
            if (MatchMerc)
            {
                SafePatch(harmony, typeof(FocusedAssaultDash), "OnEnter", "BlindingAssaultOnEnterPostfix",
                    "读盲目突击的突进基准");
            }
        }

        /// <summary>单个补丁挂载 + 一行配置日志（找不到方法就跳过，不抛异常）</summary>
        private static void SafePatch(HarmonyLib.Harmony harmony, Type stateType,
            string methodName, string patchName, string label)
        {
            // A missing target is logged as an error and skipped, so one absent method doesn't
            // stop the other patches.
            MethodInfo target = AccessTools.Method(stateType, methodName);
            if (target == null)
            {
                Log(LogLevel.Error,
                    "锯齿匕首突进补丁失败：取不到 " + stateType.Name + "." + methodName + "。");
                return;
            }

            // These are postfixes, so they run after the original OnEnter or OnExit has returned.
            harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(BanditSerratedDaggerDash), patchName)));

            Log(LogLevel.Info, "补丁已挂载：" + stateType.Name + "." + methodName +
                " <- BanditSerratedDaggerDash." + patchName + "（" + label + "）");
        }

        // ---------------- 挂钩体 ----------------

        /// <summary>
        /// 锯齿匕首开始挥出：挂一个位移组件（和攻击判定箱一起走完整个「突进动画」）。
        ///
        /// <para>只在有权威的一端做 —— <c>CharacterMotor.rootMotion</c> 只动权威端的身体。</para>
        /// </summary>
        private static void BladeOnEnterPostfix(SlashBlade __instance)
        {
            try
            {
                // Enabled is checked again on every swing, because the hook stays installed once
                // it has been patched.
                if (!Enabled || __instance == null)
                {
                    return;
                }

                EntityStateMachine attackerMachine = __instance.outer;
                if (attackerMachine == null)
                {
                    return;
                }

                CharacterBody body = attackerMachine.GetComponent<CharacterBody>();
                CharacterMotor motor = attackerMachine.GetComponent<CharacterMotor>();
                // Only the authoritative side adds the component. Other instances run the slash
                // with no slide added by this hook.
                if (body == null || motor == null || !body.hasAuthority)
                {
                    return;
                }

                // 技能动画时长（用游戏自己的 duration，不硬编码）
                float animationLength = DurationField != null ? (float)DurationField.GetValue(__instance) : 0f;
                // A zero duration (field missing or unreadable) means no slide. The warning prints
                // once through _missingLogged, which is the same flag that gates the forceFire
                // warning further down.
                if (animationLength <= 0f)
                {
                    if (!_missingLogged)
                    {
                        _missingLogged = true;
                        Log(LogLevel.Warning,
                            "锯齿匕首突进：读不到技能时长（BasicMeleeAttack.duration），本次不突进。");
                    }
                    return;
                }

                Vector3 direction = ResolveDirection(attackerMachine);
                // ResolveDirection returns zero when the flattened aim has no horizontal part, for
                // example when aiming straight up or down, and then there is no slide.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    return;
                }

                // 距离吃「这一次实际的移动速度」：盲目突击的基准折合到匕首上（盲目突击距离的一半）
                float moveSpeed = body.moveSpeed;
                if (moveSpeed <= 0f)
                {
                    return;
                }

                float distance = DistanceFor(body, moveSpeed);
                if (distance <= 0f)
                {
                    return;
                }

                // 先摘掉旧的位移组件（连续出刀时不会堆积两份）
                DashMotion old = attackerMachine.GetComponent<DashMotion>();
                // The old component is replaced rather than stacked: each body gets one slide, and
                // the newest swing's direction and speed win.
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }

                // 突进时长 = 动画时长 × DurationRatio（2/3 动画时长）；
                // 速度 = 这段距离 ÷ 突进时长 → 同样的距离被压缩进更短的时间里滑完，后面剩余时间不再位移
                float dashTime = animationLength * DurationRatio;
                // Guards the division two lines down. Example: a 0.3 s animation with ratio 0.66
                // gives dashTime 0.198 s, and 8.75 m over that time is about 44.2 m/s.
                if (dashTime <= 0f)
                {
                    return;
                }

                DashMotion dash = attackerMachine.gameObject.AddComponent<DashMotion>();
                dash.motor = motor;
                dash.direction = direction;
                // speed is in metres per second. DashMotion multiplies it by the fixed timestep
                // each tick, so the total comes out at roughly the distance.
                dash.speed = distance / dashTime;
                dash.remaining = dashTime;

                // 开着判定箱进突进：forceFire 让整段突进都主动把判定箱开着，
                // 而不是只在动画事件帧之间有几下短暂判定（原版常见：滑过去了才命中、还没打到判定就关）
                dash.attack = ExtendHitbox ? __instance : null;
                // With ExtendHitbox off, both values are null and DashMotion.ForceFire does
                // nothing, which leaves the skill's own hit timing unchanged.
                dash.forceFireField = ExtendHitbox ? ForceFireField : null;
                // This uses the same _missingLogged flag as the duration warning, so only the
                // first of the two warnings ever prints.
                if (dash.attack != null && dash.forceFireField == null && !_missingLogged)
                {
                    _missingLogged = true;
                    Log(LogLevel.Warning,
                        "锯齿匕首突进：取不到 BasicMeleeAttack.forceFire，判定箱延长不生效（突进本身不受影响）。");
                }

                // 启动诊断（只前几次，不刷屏）
                _dashCount++;
                // _diagCount limits the detail lines to DiagnosticCount (3), while _dashCount
                // keeps counting every slide.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "锯齿匕首突进 #" + _diagCount + "：动画时长 " + animationLength.ToString("0.##") + "s，" +
                        "其中 " + dashTime.ToString("0.##") + "s（" + (DurationRatio * 100f).ToString("0") + "%）用来位移，" +
                        "移速 " + moveSpeed.ToString("0.##") + " → 冲 " + distance.ToString("0.##") + "m" +
                        (MatchMerc && _mercDistancePerMoveSpeed > 0f
                            ? "（盲目突击基准 " + _mercDistancePerMoveSpeed.ToString("0.##") + " 的一半）"
                            : "（兜底距离 " + FallbackDistance.ToString("0.#") + "m）") + "。");
                }
            }
            catch (Exception ex)
            {
                // LogOnce uses a single _errorLogged flag for every hook in this class, so only
                // the first exception of any kind is printed.
                LogOnce(LogLevel.Warning, "锯齿匕首突进：挂组件异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 匕首收招：把 forceFire 放回 false 并摘掉位移组件。
        /// </summary>
        private static void BladeOnExitPostfix(SlashBlade __instance)
        {
            try
            {
                // Unlike the enter hook, this one has no Enabled check, so a slide that started
                // before the setting changed is still cleaned up.
                if (__instance == null || __instance.outer == null)
                {
                    return;
                }

                DashMotion dash = __instance.outer.GetComponent<DashMotion>();
                if (dash != null)
                {
                    // 状态切走前显式把 forceFire 摘掉 —— 不依赖组件在本帧 Destroy（Destroy 要到帧尾才真的销毁）
                    dash.ForceFire(false);
                    UnityEngine.Object.Destroy(dash);
                }
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "锯齿匕首突进：摘组件异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 读盲目突击的突进数值（突进距离吃它的）。
        ///
        /// <para>盲目突击的「距离 / 移动速度」按 <c>speedCoefficient × duration</c> 折算，
        /// 两个字段都从这一次出招的状态上读，不是拍的数；数值没变时不重复记日志。</para>
        /// </summary>
        private static void BlindingAssaultOnEnterPostfix(FocusedAssaultDash __instance)
        {
            try
            {
                // If either reflected field is missing, the baseline is never set and DistanceFor
                // stays on the fallback.
                if (__instance == null || MercSpeedField == null || DurationField == null)
                {
                    return;
                }

                float speedCoefficient = (float)MercSpeedField.GetValue(__instance);
                float duration = (float)DurationField.GetValue(__instance);
                if (speedCoefficient <= 0f || duration <= 0f)
                {
                    return;
                }

                // Example: a speedCoefficient of 10 and a duration of 0.2 s give 2 m per point of
                // move speed, and the dagger later uses half of that, 1 m per point.
                float distancePerMoveSpeed = speedCoefficient * duration;
                // The same value again (within 0.0001) keeps the stored number and skips the log.
                // A different value overwrites it, so the most recent Blinding Assault seen wins.
                if (_mercDistancePerMoveSpeed > 0f &&
                    Mathf.Abs(distancePerMoveSpeed - _mercDistancePerMoveSpeed) < 0.0001f)
                {
                    return;
                }

                _mercDistancePerMoveSpeed = distancePerMoveSpeed;
                Log(LogLevel.Info,
                    "锯齿匕首突进：读到盲目突击基准 —— 速度系数 " + speedCoefficient.ToString("0.##") +
                    " × 时长 " + duration.ToString("0.##") + "s = 每 1 点移动速度冲 " +
                    distancePerMoveSpeed.ToString("0.##") + "m，匕首取一半（" +
                    (distancePerMoveSpeed * 0.5f).ToString("0.##") + "）。");
            }
            catch (Exception ex)
            {
                LogOnce(LogLevel.Warning, "锯齿匕首突进：读盲目突击基准异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------- 突进距离（线性缩放） ----------------

        /// <summary>
        /// 这一次（盗贼当前的移动速度）的匕首突进距离 —— <b>和移动速度线性缩放，比例相等</b>。
        ///
        /// <para>基准 = 盲目突击每 1 点移速的距离（<see cref="_mercDistancePerMoveSpeed"/>，运行时从游戏里读到的）
        /// 的一半 × 当前移速；读不到就退到 <see cref="FallbackDistance"/>，
        /// 且仍然按当前移速 ÷ 基础移速（<c>baseMoveSpeed</c>）线性缩放。最后再乘 <see cref="DistanceMultiplier"/>。</para>
        /// </summary>
        private static float DistanceFor(CharacterBody body, float moveSpeed)
        {
            float distance;
            // Merc branch example: 2 m per point at move speed 7 gives 7 × 2 × 0.5 = 7 m, and the
            // 1.25 multiplier makes that 8.75 m.
            if (MatchMerc && _mercDistancePerMoveSpeed > 0f)
            {
                // 每 1 点移动速度折合的盲目突击距离 × 当前移速 × 0.5 = 盲目突击这一次距离的一半
                distance = moveSpeed * _mercDistancePerMoveSpeed * 0.5f;
            }
            else
            {
                // A zero baseMoveSpeed falls back to the current speed, which makes the ratio 1
                // and the result exactly FallbackDistance. Example: base 7, current 14 and
                // fallback 6 give 14 × 6 / 7 = 12 m, then × 1.25 = 15 m.
                float baseMoveSpeed = body.baseMoveSpeed > 0f ? body.baseMoveSpeed : moveSpeed;
                distance = moveSpeed * (FallbackDistance / baseMoveSpeed);
            }

            // DistanceMultiplier is clamped to at least 0. A multiplier of 0 returns 0, and the
            // caller then skips the slide.
            return distance * DistanceMultiplier;
        }

        // ---------------- 方向解析 ----------------

        /// <summary>
        /// 出招方向：输入的瞄准方向 → 角色朝向 → 身体前方。
        /// 取水平分量（<c>y = 0</c>）再归一化 —— 纯水平突进，也避免往地面里推。
        /// </summary>
        private static Vector3 ResolveDirection(EntityStateMachine machine)
        {
            Vector3 direction = Vector3.zero;

            InputBankTest inputBank = machine.GetComponent<InputBankTest>();
            if (inputBank != null)
            {
                direction = inputBank.aimDirection;
            }

            // Each fallback is used only when the source before it is missing or has near-zero
            // length.
            if (direction.sqrMagnitude < 0.0001f)
            {
                CharacterDirection facing = machine.GetComponent<CharacterDirection>();
                if (facing != null)
                {
                    direction = facing.forward;
                }
            }

            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = machine.transform.forward;
            }

            // The vector is flattened before it is normalised, so the slide is horizontal and unit
            // length. Aiming 45° down still gives a full-speed horizontal step.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return Vector3.zero;
            }

            return direction.normalized;
        }

        // ---------------- 报错一行（避免每帧刷屏） ----------------

        private static void LogOnce(LogLevel level, string message)
        {
            // Once set, _errorLogged stays set for the rest of the session.
            if (_errorLogged)
            {
                return;
            }

            _errorLogged = true;
            Log(level, message);
        }

        /// <summary>写日志。_log 为 null 时静默跳过。</summary>
        private static void Log(LogLevel level, string message)
        {
            // Stays silent until Init has stored the logger.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
