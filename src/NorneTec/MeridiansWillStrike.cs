/*
 * Drops lightning on bodies that carry the energized-core buff, on the server only. A postfix on
 * every body's FixedUpdate handles this. It strikes once on the first frame a body has the buff,
 * then feeds time into SharedStrikeCounter. When that time passes the interval, the counter fires
 * one strike through LaserFatherStrike. All the state is static and shared by every body. That
 * covers the frame marker, the cached buff, the set of bodies already struck and the counter's
 * time total. Bodies whose postfix runs later in the same frame add no time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NorneTec
{
    // SHIFT「子午线意志」给角色挂 DLC2 buff RoR2.DLC2Content.Buffs.EnergizedCore（"充能核心"）。
    // 这里挂一个 CharacterBody.FixedUpdate postfix：buff 生效期间起手劈 1 道，之后经共享计数器每 1.5s 一道，
    // 直到 buff 消失；`HasBuff(EnergizedCore) == false` 时落雷自动停。
    public static class MeridiansWillStrike
    {
        private const string Section = "FalseSon";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _firstEnterLog;
        /// <summary>
        /// The frame number of the last time added to the counter. It is shared, so only one body
        /// adds time per frame.
        /// </summary>
        private static int _lastContributeFrame = -1;
        private static RoR2.BuffDef _coreBuff;
        /// <summary>
        /// Makes the buff lookup run only once. If it returns null or throws, the null is cached
        /// and the lookup is never tried again.
        /// </summary>
        private static bool _coreBuffResolved;
        // 当前处以 EnergizedCore buff 中的身体：首帧起手劈 1 道，期间不再起手。
        private static readonly HashSet<int> _enterStruckBodies = new HashSet<int>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "MeridiansWillStrikeEnabled", true,
                "SHIFT「子午线意志」核心 buff 生效期间是否持续落雷（先劈一道，之后每 1.5s 一道；与父之激光共用计数器，两个技能同时起效时 0.75s 一道）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [子午线意志落雷:关]";
            }
            return " [子午线意志落雷:buff期间起手1道+每1.5s]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static RoR2.BuffDef CoreBuff
        {
            get
            {
                if (!_coreBuffResolved)
                {
                    _coreBuffResolved = true;
                    try
                    {
                        _coreBuff = RoR2.DLC2Content.Buffs.EnergizedCore;
                        if (_coreBuff == null)
                        {
                            Log(LogLevel.Warning, "子午线意志落雷：DLC2Content.Buffs.EnergizedCore 为 null，落雷不可用。");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(LogLevel.Warning, "子午线意志落雷：取 EnergizedCore 失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                    }
                }
                return _coreBuff;
            }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "子午线意志落雷：按配置关闭。");
                return;
            }
            var bodyFixedUpdate = AccessTools.Method(typeof(CharacterBody), "FixedUpdate");
            if (bodyFixedUpdate == null)
            {
                Log(LogLevel.Error, "子午线意志落雷补丁失败：取不到 CharacterBody.FixedUpdate。");
                return;
            }
            harmony.Patch(bodyFixedUpdate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MeridiansWillStrike), nameof(BodyFixedUpdatePostfix))));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.FixedUpdate <- 子午线意志落雷（EnergizedCore buff 存在期间贡献共享计数器，起手 1 道 + 每 1.5s）");
        }

        // 每帧查一次 body 是否带 EnergizedCore buff：带 buff → 是否起手首击 + 贡献共享计数器；
        // buff 消失 → 清哨兵（下次再带 buff 时重新起手）。共享计数器每帧只贡献一次。
        public static void BodyFixedUpdatePostfix(CharacterBody __instance)
        {
            try
            {
                // Does nothing off the server, so strikes are started only where NetworkServer is
                // active.
                if (!IsEnabled || __instance == null || !NetworkServer.active)
                {
                    return;
                }
                var bodyId = __instance.GetInstanceID();
                var coreBuff = CoreBuff;
                // A missing buff, or a count of zero, clears the body's mark. The next time the
                // body gains the buff, it gets a new opening strike.
                if (coreBuff == null || __instance.GetBuffCount(coreBuff) <= 0)
                {
                    // buff 没了 → 清哨兵；角色下次再带 buff 时重新起手。
                    _enterStruckBodies.Remove(bodyId);
                    return;
                }
                // buff 生效 → 首帧起手劈一道 + 经共享计数器每 1.5s 一道。
                if (_enterStruckBodies.Add(bodyId))
                {
                    // Add has already marked the body, so a failed opening strike is not tried
                    // again while the buff lasts.
                    if (LaserFatherStrike.FireStrikeForBody(__instance))
                    {
                        if (!_firstEnterLog)
                        {
                            _firstEnterLog = true;
                            Log(LogLevel.Info, "子午线意志落雷（起手）：核心 buff 生效时劈了第一道。");
                        }
                    }
                }
                // Stops a second body, or a second call in the same frame, from adding the same
                // frame's time twice.
                if (_lastContributeFrame == Time.frameCount)
                {
                    return;
                }
                _lastContributeFrame = Time.frameCount;
                // Inside FixedUpdate, Time.deltaTime gives the fixed step, for example 0.02 s.
                // That makes 75 calls per strike at a 1.5 s interval.
                SharedStrikeCounter.Contribute(__instance, Time.deltaTime);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "子午线意志落雷异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }

    // 落雷节拍的共享计数器：父之激光与子午线意志任一技能生效时都往这里贡献时间；
    // 累计到 interval 就调一次 LaserFatherStrike.FireStrikeForBody（即劈一道）。两个技能同时起效时，节拍缩短为 interval/2。
    // interval 经 LaserFatherStrike.Interval() 读取。
    //
    // 会话重置边界：两次 Contribute 之间相隔 > SessionGap 视为新一次会话（避免上次残留的不足一个间隔的时间在下一次攻击起手时立刻补发）。
    public static class SharedStrikeCounter
    {
        // 落雷间隔（秒）保持回退值，避免 LaserFatherStrike.Interval() 的无效值让节拍停摆。
        private const float DefaultInterval = 1.5f;
        // 两次 Contribute 之间相隔超过这个值 → 视为新一次会话（起手重置计数器）。
        private const float SessionGap = 0.3f;
        /// <summary>
        /// A negative value means nothing has added time yet. The first call always starts a new
        /// session.
        /// </summary>
        private static float _lastContributeTime = -1f;
        /// <summary>
        /// Unspent time carried between calls. It is shared by every body and by both skills that
        /// add to it.
        /// </summary>
        private static float _accum;
        private static ManualLogSource _log;
        private static bool _firstLog;

        public static void Init(ManualLogSource logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Shows the interval from LaserFatherStrike and half of it. For example, 1.5 shows as 1.5
        /// s and 0.75 s.
        /// </summary>
        public static string Summary()
        {
            return " [共享落雷计数:单技能" + LaserFatherStrike.Interval().ToString("0.##")
                + "s/双技能" + (LaserFatherStrike.Interval() / 2f).ToString("0.##") + "s]";
        }

        /// <summary>
        /// Ignores calls off the server, calls with a null body and calls with no positive time.
        /// </summary>
        public static void Contribute(CharacterBody body, float deltaTime)
        {
            if (!NetworkServer.active || body == null || deltaTime <= 0f)
            {
                return;
            }
            try
            {
                var now = Time.time;
                // A gap longer than 0.3 s clears the carried time. For example, a last call at
                // 10.0 and this call at 10.5 gives a gap of 0.5, so the total restarts at zero.
                if (_lastContributeTime < 0f || (now - _lastContributeTime) > SessionGap)
                {
                    _accum = 0f;
                }
                _lastContributeTime = now;

                var interval = LaserFatherStrike.Interval();
                if (interval <= 0f)
                {
                    interval = DefaultInterval;
                }
                // When two sources each add 0.02 per frame, the total grows by 0.04 per frame and
                // reaches 1.5 in about 0.75 s.
                _accum += deltaTime;
                int fires = 0;
                // Can fire more than once in a single call. With an interval of 1.5, a total of
                // 3.2 fires twice and leaves 0.2.
                while (_accum >= interval)
                {
                    _accum -= interval;
                    // The interval is subtracted whether or not the strike happens, so a failed
                    // strike is dropped and not retried. Only successful strikes are counted for
                    // the log.
                    if (LaserFatherStrike.FireStrikeForBody(body))
                    {
                        fires++;
                    }
                }
                if (fires > 0 && !_firstLog)
                {
                    _firstLog = true;
                    Log(LogLevel.Info, "共享落雷计数：已按父之激光配置劈出落雷（两技能同时起效时 "
                        + (interval / 2f).ToString("0.##") + "s 一道）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "共享落雷计数异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
