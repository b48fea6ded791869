/*
 * Keeps a single ArmorBoost buff on a body while either a punch timer or a slam flag asks for it,
 * so two callers can share one buff without removing each other's. ApplyFist, EnterSlam and
 * ExitSlam update a per-body State keyed by the body's instance ID and call Refresh at once. Tick
 * runs every frame: it expires slam flags past their deadline, reconciles the buff and drops stale
 * records. Refresh adds the buff only when the body has none, and removes it only when this class
 * added it, as tracked in State.Ours. Buff changes happen only while NetworkServer is active, and
 * a change of Run instance releases everything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleLoaderTweaks
{
    /// <summary>
    /// 装卸工护甲 buff（RoR2Content.Buffs.ArmorBoost）的统一协调器。
    ///
    /// 铁手套出拳护甲和雷电冲撞护甲都只把意图登记到这里；本类负责实际挂载/清除：
    /// 每个 body 只在身上没有 ArmorBoost 时挂一层，清除时只清自己挂的这一份。
    /// 只在服务器端生效。
    /// </summary>
    internal static class LoaderArmorCoordinator
    {
        /// <summary>
        /// One record per body, holding both intents plus whether this class currently owns a buff
        /// stack on it.
        /// </summary>
        private sealed class State
        {
            public CharacterBody Body;
            public bool SlamActive;   // 雷电冲撞挂载中
            public float SlamUntil;   // 冲撞护甲的兜底截止（防卡死）
            public float FistUntil;   // 铁手套护甲的截止时间
            public int Ours;          // 本协调器当前挂上的 ArmorBoost 层数（0/1）
        }

        /// <summary>
        /// Keyed by Unity instance ID, so repeated calls for the same body always reach the same
        /// record.
        /// </summary>
        private static readonly Dictionary<int, State> _states = new Dictionary<int, State>();
        /// <summary>
        /// Keys to drop are gathered here and removed after the loop, because removing from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<int> _dead = new List<int>();
        private static ManualLogSource _log;
        /// <summary>
        /// Starts at 0 and no run also maps to 0, so Ticks outside a run release nothing; the first
        /// Tick inside a new run sees a new ID and calls ReleaseAll.
        /// </summary>
        private static int _runId;
        private static bool _appliedLogged;
        private static bool _buffMissingWarned;
        private static bool _failedLogged;

        internal static void Attach(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>铁手套出拳：挂 duration 秒护甲（截止时间往后延）。</summary>
        internal static void ApplyFist(CharacterBody body, float duration)
        {
            if (body == null || duration <= 0f)
            {
                return;
            }
            State s = GetState(body);
            // Max means a new punch only extends the timer. Example: FistUntil 10.5, now 10,
            // duration 0.8 gives 10.8; a later punch at 10 with duration 0.3 keeps 10.5.
            s.FistUntil = Mathf.Max(s.FistUntil, Time.time + duration);
            Refresh(s, Wants(s));
        }

        /// <summary>雷电冲撞开始：开始挂护甲（maxDuration 是兜底截止，防卡死）。</summary>
        internal static void EnterSlam(CharacterBody body, float maxDuration)
        {
            if (body == null)
            {
                return;
            }
            State s = GetState(body);
            s.SlamActive = true;
            // A maxDuration of 0 or below still gives a 0.2 second deadline, so the slam flag
            // always clears by itself.
            s.SlamUntil = Time.time + Mathf.Max(0.2f, maxDuration);
            Refresh(s, true);
        }

        /// <summary>雷电冲撞结束（正常离开/中断）：立刻清除冲撞护甲。</summary>
        internal static void ExitSlam(CharacterBody body)
        {
            if (body == null)
            {
                return;
            }
            State s;
            // No record is created here, so ExitSlam for a body that never entered a slam does
            // nothing.
            if (!_states.TryGetValue(body.GetInstanceID(), out s))
            {
                return;
            }
            s.SlamActive = false;
            // If a punch timer is still running, Wants stays true and the buff is kept until
            // FistUntil passes.
            Refresh(s, Wants(s));
        }

        /// <summary>
        /// 由 LoaderModule.Tick 每帧调用（兜底，防止某个出口漏了解除）：
        /// 换局时先全部释放；再重评估所有记录的 body——按意图补挂/清除 ArmorBoost，并清理已失效的记录。
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // A new Run instance ID (or leaving a run) releases every buff and clears all
                // records before anything is re-evaluated.
                int runId = Run.instance != null ? Run.instance.GetInstanceID() : 0;
                if (runId != _runId)
                {
                    _runId = runId;
                    ReleaseAll();
                }
                float now = Time.time;
                _dead.Clear();
                foreach (KeyValuePair<int, State> kv in _states)
                {
                    State s = kv.Value;
                    // A destroyed body compares equal to null under Unity's object equality, so
                    // its record is dropped without touching the buff.
                    if (s.Body == null)
                    {
                        _dead.Add(kv.Key);
                        continue;
                    }
                    // Fallback for a slam exit that never reached ExitSlam: past SlamUntil the
                    // flag is cleared here.
                    if (s.SlamActive && now >= s.SlamUntil)
                    {
                        s.SlamActive = false;
                    }
                    bool want = Wants(s, now);
                    Refresh(s, want);
                    // A record is kept while it still holds a stack. That happens on clients,
                    // where Refresh returns early and Ours stays as it was.
                    if (!want && s.Ours == 0)
                    {
                        _dead.Add(kv.Key);
                    }
                }
                for (int i = 0; i < _dead.Count; i++)
                {
                    _states.Remove(_dead[i]);
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged, so an error repeating every frame cannot
                // flood the log.
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Log(LogLevel.Warning, "装卸工护甲协调器 Tick 异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static bool Wants(State s)
        {
            return Wants(s, Time.time);
        }

        private static bool Wants(State s, float now)
        {
            // Example: SlamActive false, FistUntil 12.8, now 12.5 gives true; at now 12.8 it gives
            // false.
            return s.SlamActive || now < s.FistUntil;
        }

        private static State GetState(CharacterBody body)
        {
            int key = body.GetInstanceID();
            State s;
            if (!_states.TryGetValue(key, out s))
            {
                s = new State { Body = body };
                _states.Add(key, s);
            }
            return s;
        }

        private static void Refresh(State s, bool want)
        {
            // Clients return here. Buffs are only added or removed on the server, so Ours never
            // changes on a client.
            if (s == null || s.Body == null || !NetworkServer.active)
            {
                return;
            }
            BuffDef armor = RoR2Content.Buffs.ArmorBoost;
            if (armor == null)
            {
                if (!_buffMissingWarned)
                {
                    _buffMissingWarned = true;
                    Log(LogLevel.Warning, "装卸工护甲：找不到 RoR2Content.Buffs.ArmorBoost。");
                }
                return;
            }
            // If the body already carries ArmorBoost from another source, nothing is added and
            // Ours stays 0, so that stack is never removed here later.
            if (want && s.Body.GetBuffCount(armor) == 0)
            {
                s.Body.AddBuff(armor);
                s.Ours = 1;
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "装卸工护甲：协调器已挂上原版 ArmorBoost（+200 护甲）。");
                }
            }
            else if (!want && s.Ours > 0)
            {
                // Removes one stack and resets ownership, leaving any other stacks on the body
                // alone.
                s.Body.RemoveBuff(armor);
                s.Ours = 0;
            }
        }

        /// <summary>
        /// Every owned stack is released before the table is cleared. On a client the buffs are
        /// untouched but the records are still dropped.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (KeyValuePair<int, State> kv in _states)
            {
                Refresh(kv.Value, false);
            }
            _states.Clear();
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
