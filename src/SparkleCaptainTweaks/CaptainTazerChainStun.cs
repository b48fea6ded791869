using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>
    /// 给「能量电镖」的连锁闪电补眩晕：闪电每命中一个敌人就把它眩晕一段时间。
    /// 挂在 <see cref="LightningOrb.OnArrival"/> 的后处理上，只认由
    /// <see cref="CaptainTazerChainLightning"/> 登记过的闪电链。
    /// </summary>
    internal static class CaptainTazerChainStun
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;
        private static ManualLogSource _log;
        /// <summary>
        /// When the set reaches this size it is emptied entirely. Any chain still in flight at that
        /// moment stuns no further targets.
        /// </summary>
        private const int MaxTrackedChains = 2048;
        /// <summary>
        /// List&lt;T&gt; does not override equality, so membership is by reference: only the exact
        /// list object passed to Register matches.
        /// </summary>
        private static readonly HashSet<List<HealthComponent>> Registered = new HashSet<List<HealthComponent>>();

        private static bool _firedLogged;
        private static int _stunCount;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "Captain.ChainLightning",
                "StunEnabled",
                true,
                "是否让 M2「能量电镖」的连锁闪电在命中敌人时把它眩晕。");
            _duration = config.Bind(
                "Captain.ChainLightning",
                "StunDuration",
                5f,
                "连锁闪电命中造成的眩晕时长（秒）。5 = 眩晕 5 秒；只对可被眩晕的敌人生效。");
        }

        internal static string Summary()
        {
            if (!IsEnabled)
            {
                return " [M2闪电链眩晕:关闭]";
            }

            return " [M2闪电链眩晕:" + Duration().ToString("0.#") + "s]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Duration()
        {
            // Negative durations are clamped to 0.
            return _duration == null ? 5f : Mathf.Max(0f, _duration.Value);
        }

        /// <summary>
        /// 给 <see cref="CaptainTazerChainLightning"/> 用：登记一条闪电链的
        /// <see cref="LightningOrb.bouncedObjects"/> 列表，OnArrival 后处理只处理登记过的链。
        /// 登记数达到上限时先清空。
        /// </summary>
        internal static void Register(List<HealthComponent> bounced)
        {
            if (bounced == null)
            {
                return;
            }

            if (Registered.Count >= MaxTrackedChains)
            {
                Registered.Clear();
            }

            Registered.Add(bounced);
        }

        internal static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "M2 闪电链眩晕：按配置保持原版，不挂补丁。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(LightningOrb), "OnArrival");
            if (target == null)
            {
                Log(LogLevel.Error, "M2 闪电链眩晕补丁失败：取不到 LightningOrb.OnArrival。");
                return;
            }

            try
            {
                harmony.Patch(
                    target,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(CaptainTazerChainStun), "OnArrivalPostfix")));
                Log(LogLevel.Info,
                    "补丁已挂载：RoR2.Orbs.LightningOrb.OnArrival <- CaptainTazerChainStun.OnArrivalPostfix（连锁命中的敌人眩晕 "
                    + Duration().ToString("0.#") + " 秒）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "M2 闪电链眩晕补丁失败（OnArrival 没挂上）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Runs after every hop's arrival for all lightning orbs. Only orbs whose bouncedObjects
        /// list was registered go further.
        /// </summary>
        public static void OnArrivalPostfix(LightningOrb __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null || !NetworkServer.active)
                {
                    return;
                }

                List<HealthComponent> mine = __instance.bouncedObjects;
                if (mine == null || !Registered.Contains(mine))
                {
                    // 别的模组/原版的闪电，照旧。
                    return;
                }

                HurtBox target = __instance.target;
                // Missing or dead targets are skipped.
                if (target == null || target.healthComponent == null || !target.healthComponent.alive)
                {
                    return;
                }

                CharacterBody body = target.healthComponent.body;
                if (body == null)
                {
                    return;
                }

                // Bodies without SetStateOnHurt cannot be stunned and are skipped.
                SetStateOnHurt setState = body.GetComponent<SetStateOnHurt>();
                if (setState == null)
                {
                    return;
                }

                setState.SetStun(Duration());
                // Logs on the first stun, then on every 50th; the counter is never reset.
                _stunCount++;

                if (!_firedLogged)
                {
                    _firedLogged = true;
                    Log(LogLevel.Info, "M2 闪电链眩晕已生效：连锁命中 " + body.name + "，眩晕 "
                        + Duration().ToString("0.#") + " 秒。");
                }
                else if (_stunCount % 50 == 0)
                {
                    Log(LogLevel.Info, "M2 闪电链眩晕已施加 " + _stunCount + " 次，最近目标 " + body.name + "。");
                }

                // 最后一跳时把这条链从名单里释放掉。
                if (__instance.bouncesRemaining <= 0)
                {
                    // This line is only reached when the hop stunned its target. Any earlier
                    // return leaves the list in the set until the size cap clears it.
                    Registered.Remove(mine);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "M2 闪电链眩晕：结算时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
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
}
