/*
 * Holds the configuration, the shared state and the per-body slide component for the Serrated
 * Dagger dash, whose hooks live in the other part of this partial class. Init binds six config
 * entries and stores the logger. The properties read those entries, fall back to defaults when
 * they are unbound, and clamp the numeric ones. Reflection handles for forceFire, duration and
 * speedCoefficient are resolved once, when the class initialises. DashMotion carries one slide: it
 * pushes rootMotion on each physics tick until its time runs out, keeps the hitbox forced on
 * meanwhile, and turns forceFire back off when it stops or is destroyed.
 */
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 盗贼「锯齿匕首」（<c>SlashBlade</c>，近战横斩）出刀时向前水平突进一段 ——
    /// 默认是雇佣兵「盲目突击」的一半，再乘 <see cref="DistanceMultiplier"/>。
    ///
    /// 匕首<b>开始出刀</b>的那一刻挂一个位移组件，往 <c>CharacterMotor.rootMotion</c> 里逐帧补一段
    /// 纯水平的直线位移，跟当前的速度叠加。
    ///
    /// 距离：盲目突击（<c>FocusedAssaultDash</c>）的「距离 / 移动速度」= <c>speedCoefficient</c> × <c>duration</c>，
    /// 在它出招时从游戏里读；这里取一半，再乘盗贼当前移速 —— 移速翻倍，突进距离也翻倍。
    /// 读不到时用 <see cref="FallbackDistance"/>（基础移速下的距离），同样按当前移速 ÷ 基础移速缩放。
    ///
    /// 时长：突进时长 = 动画时长 × <see cref="DurationRatio"/>（默认 0.66）；速度 = 距离 ÷ 突进时长，
    /// 剩下的动画时间不再位移。
    ///
    /// 「攻击判定箱延长」：突进期间把 <see cref="BasicMeleeAttack"/> 的 <c>forceFire</c> 顶成 true，
    /// 整段突进里判定箱都开着；同一名敌人只会被命中一次（原版 OverlapAttack 自己会记已命中的目标）。
    /// </summary>
    internal static partial class BanditSerratedDaggerDash
    {
        /// <summary>
        /// 没有盲目突击基准时，按<b>基础移动速度</b>算的兜底突进距离（米）。实际距离再乘当前移速 ÷ 基础移速。
        /// </summary>
        private const float DefaultFallbackDistance = 6f;

        /// <summary>突进时长占技能动画时长的比例（0.66 = 2/3，"只用了动画时长的 2/3"）。</summary>
        private const float DefaultDurationRatio = 0.66f;

        /// <summary>
        /// 突进距离的全局倍率。<c>1</c> = 就是「盲目突击的一半」；<c>1.25</c> = 再远 25%。
        /// </summary>
        private const float DefaultDistanceMultiplier = 1.25f;

        /// <summary>启动诊断行的次数（只在挂组件那一刻打印，不刷屏）。</summary>
        private const int DiagnosticCount = 3;

        /// <summary>
        /// Null until Init runs; Log checks for this.
        /// </summary>
        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _matchMerc;
        private static ConfigEntry<float> _fallbackDistance;
        private static ConfigEntry<float> _durationRatio;
        private static ConfigEntry<float> _distanceMultiplier;
        private static ConfigEntry<bool> _extendHitbox;

        /// <summary>判定箱启停的开关字段（BasicMeleeAttack 里的 PrivateInstance）。取不到就做不了「箱子延长」，会打一行日志。</summary>
        private static readonly FieldInfo ForceFireField =
            AccessTools.Field(typeof(BasicMeleeAttack), "forceFire");

        /// <summary>技能动画时长字段（BasicMeleeAttack.duration）。</summary>
        private static readonly FieldInfo DurationField =
            AccessTools.Field(typeof(BasicMeleeAttack), "duration");

        /// <summary>出刀突进的累计次数。</summary>
        private static int _dashCount;
        /// <summary>
        /// _diagCount counts only the detail lines printed, up to DiagnosticCount.
        /// </summary>
        private static int _diagCount;
        /// <summary>
        /// _missingLogged is shared by the duration and forceFire warnings, and _errorLogged gates
        /// LogOnce. Nothing here resets these flags or counters.
        /// </summary>
        private static bool _missingLogged;
        private static bool _errorLogged;

        // ---- 盲目突击基准（运行时从游戏里读，不硬编码） ----

        private static readonly FieldInfo MercSpeedField =
            AccessTools.Field(typeof(FocusedAssaultDash), "speedCoefficient");

        /// <summary>盲目突击在「这一次出现时」每 1 点移动速度折合成的突进距离（米）；-1 = 还没读到</summary>
        private static float _mercDistancePerMoveSpeed = -1f;

        // ---------------- 绑定 / 启停 ----------------

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            // Init must run before Patch. Patch reads Enabled and MatchMerc, which otherwise fall
            // back to their null defaults, and both of those are true.
            _log = log;

            _enabled = config.Bind(
                "副武器.锯齿匕首.突进", "Enabled", true,
                "盗贼默认 M2「锯齿匕首」（近战）在使用动画期间是否向前水平突进一段距离。");
            _matchMerc = config.Bind(
                "副武器.锯齿匕首.突进", "MatchBlindingAssault", true,
                "突进距离是否自动对齐雇佣兵「盲目突击」的一半。" +
                "会以游戏运行时读到的盲目突击实际数值为准；读不到（这局没人用过）时用 FallbackDistance。");
            _fallbackDistance = config.Bind(
                "副武器.锯齿匕首.突进", "FallbackDistance", DefaultFallbackDistance,
                "还没读到盲目突击基准时，在<b>基础移动速度</b>下的突进距离（米）。" +
                "实际距离按当前移动速度线性缩放 —— 移速翻倍，突进距离也翻倍。");
            _durationRatio = config.Bind(
                "副武器.锯齿匕首.突进", "DurationRatio", DefaultDurationRatio,
                "这段距离在多长时间内走完：1 = 铺满整个技能动画，0.66 = 只用动画时长的 66%" +
                "（同样的距离用更短的时间滑完，看起来更干脆利落）。");
            _distanceMultiplier = config.Bind(
                "副武器.锯齿匕首.突进", "DistanceMultiplier", DefaultDistanceMultiplier,
                "突进距离的整体倍率：1 = 就是「盲目突击的一半」，1.25 = 在那基础上再远 25%。");
            _extendHitbox = config.Bind(
                "副武器.锯齿匕首.突进", "ExtendHitbox", true,
                "是否让攻击判定箱跟着整个突进一起开着：" +
                "原版只在挥刀那一小段动画里判定，加了突进之后容易滑过去了才判定、或者还没到位判定就关了。" +
                "开着的做法是突进期间把 BasicMeleeAttack.forceFire 顶成 true。" +
                "同一名敌人只会被命中一次（原版 OverlapAttack 自己会记已命中的目标），不会变成多段伤害。");

            // Only speedCoefficient is reported here. A missing duration field shows up later, as
            // a warning on the first slash.
            if (MercSpeedField == null)
            {
                Log(LogLevel.Warning,
                    "锯齿匕首突进：取不到 FocusedAssaultDash.speedCoefficient，无法对齐盲目突击，将一直用 FallbackDistance。");
            }
        }

        /// <summary>总开关（配置文件改了重进即生效）。</summary>
        private static bool Enabled
        {
            // The properties are null-safe, so the hooks still work if Init was skipped, and the
            // boolean switches then default to on.
            get { return _enabled == null || _enabled.Value; }
        }

        private static bool MatchMerc
        {
            get { return _matchMerc == null || _matchMerc.Value; }
        }

        private static float FallbackDistance
        {
            // A negative fallback is clamped to 0, which makes every fallback slide zero length,
            // so it is skipped.
            get { return _fallbackDistance == null ? DefaultFallbackDistance : Mathf.Max(0f, _fallbackDistance.Value); }
        }

        private static float DurationRatio
        {
            // Clamped to the range 0.01 to 1: a slide never runs longer than the animation and
            // never divides by zero time. A config value of 2 reads as 1, and 0 reads as 0.01.
            get { return _durationRatio == null ? DefaultDurationRatio : Mathf.Clamp(_durationRatio.Value, 0.01f, 1f); }
        }

        private static float DistanceMultiplier
        {
            get { return _distanceMultiplier == null ? DefaultDistanceMultiplier : Mathf.Max(0f, _distanceMultiplier.Value); }
        }

        private static bool ExtendHitbox
        {
            get { return _extendHitbox == null || _extendHitbox.Value; }
        }

        /// <summary>这个功能的一行摘要（关闭时为空串）。</summary>
        internal static string Summary()
        {
            // When disabled, returns an empty string. Otherwise the leading space lets callers
            // append the text directly.
            if (!Enabled)
            {
                return string.Empty;
            }
            string basis;
            // Reflects whatever baseline is stored when it is called, so the text switches from
            // fallback to Merc once Blinding Assault has run.
            if (MatchMerc && _mercDistancePerMoveSpeed > 0f)
            {
                basis = "盲目突击的一半(" + (_mercDistancePerMoveSpeed * 0.5f).ToString("0.##") + "m/每点移速)";
            }
            else
            {
                basis = FallbackDistance.ToString("0.#") + "m(基础移速下)";
            }
            return " [锯齿匕首突进" + ":" + basis + "]";
        }

        /// <summary>
        /// 挂在盗贼身上的持续位移组件：每个物理帧往 <c>rootMotion</c> 补一段位移，并把判定箱开着；
        /// 时间到、马达没了或组件被摘掉时把 <c>forceFire</c> 放回 false。
        /// </summary>
        private class DashMotion : MonoBehaviour
        {
            /// <summary>
            /// BladeOnEnterPostfix sets all of these right after AddComponent, before the first
            /// FixedUpdate.
            /// </summary>
            internal CharacterMotor motor;
            internal Vector3 direction;
            internal float speed;
            internal float remaining;
            internal BasicMeleeAttack attack;
            internal FieldInfo forceFireField;

            private void FixedUpdate()
            {
                float deltaTime = Time.fixedDeltaTime;
                // Time is subtracted before the check, so the tick that uses up the last of
                // remaining moves nothing. Example: 0.2 s at a 0.02 s step moves on about nine
                // ticks.
                remaining -= deltaTime;
                if (motor == null || remaining <= 0f)
                {
                    ForceFire(false);
                    Destroy(this);
                    return;
                }

                // rootMotion is added to rather than set, so the slide stacks with the body's own
                // movement during this tick.
                motor.rootMotion += direction * (speed * deltaTime);
                // Written on every tick rather than once, which keeps the field true for the whole
                // slide.
                ForceFire(true);
            }

            private void OnDestroy()
            {
                // Covers removal by the exit hook, by a swing that replaces this slide, or by the
                // body being destroyed, so forceFire is set back to false in each of those cases.
                ForceFire(false);
            }

            /// <summary>写 forceFire；写失败一次就不再尝试。</summary>
            internal void ForceFire(bool value)
            {
                if (attack == null || forceFireField == null)
                {
                    return;
                }

                try
                {
                    forceFireField.SetValue(attack, value);
                }
                catch
                {
                    // This clears only this component's copy. The static ForceFireField is
                    // untouched, so the next slide tries again.
                    forceFireField = null;
                }
            }
        }
    }
}
