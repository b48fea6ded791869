/*
 * Stops barrier decay on the listed turret bodies while they stand inside a
 * SupportBeaconController owned by the Enforcer body, and tops their barrier up to a share of max
 * health. Tick, throttled by CheckInterval, rescans on the server every beacon and every turret
 * body. It raises low barriers and rebuilds ProtectedTurrets. The Harmony prefix on
 * HealthComponent.GetBarrierDecayRate returns zero decay for any body in that set. The set is the
 * only state the two share, so protection lasts until the next scan after a turret leaves range or
 * the beacon disappears. Patch installs nothing when the feature is off in config at load time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace RenroVia
{
    /// <summary>
    /// 执行者集结据点：据点范围内的炮台屏障不衰减，
    /// 并按配置间隔把屏障补足到「生命上限 × 百分比」。
    /// 衰减通过 HealthComponent.GetBarrierDecayRate 的前置补丁清零。
    /// </summary>
    internal static class EnforcerRallyTurretBarrier
    {
        private const string EnforcerBodyName = "Enforcer2Body";
        private const string Section = "执行者.集结据点";
        private const int    LogLimit = 8;

        // 仅炮台族，避免长期屏障影响玩家和召唤物。
        private static readonly string[] TurretBodyNames =
        {
            "EngiTurretBody",
            "EngiWalkerTurretBody",
            "Turret1Body"
        };

        /// <summary>
        /// Resolved once at type load. A missing ownerBody field makes FindEnforcerBeacons return
        /// no beacons. The two radius members are alternatives that IsInAnyBeacon tries in order.
        /// </summary>
        private static readonly FieldInfo OwnerBodyField = AccessTools.Field(
            typeof(SupportBeaconController),
            "ownerBody");

        private static readonly MethodInfo IsBodyInRadiusMethod = AccessTools.Method(
            typeof(SupportBeaconController),
            "IsBodyInRadius");

        private static readonly PropertyInfo CurrentRadiusProperty = AccessTools.Property(
            typeof(SupportBeaconController),
            "currentRadius");

        /// <summary>
        /// Read by BarrierDecayPrefix and replaced only at the end of a completed scan.
        /// </summary>
        private static readonly HashSet<CharacterBody> ProtectedTurrets = new HashSet<CharacterBody>();
        /// <summary>
        /// Scratch set filled during a scan and copied into ProtectedTurrets afterwards, so a scan
        /// that throws part way leaves the previous protected set unchanged.
        /// </summary>
        private static readonly HashSet<CharacterBody> NextProtected = new HashSet<CharacterBody>();

        private static ManualLogSource _log;
        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<float> _percent;
        private static ConfigEntry<float> _interval;
        /// <summary>
        /// Starts at 0, so the first Tick on the server scans at once.
        /// </summary>
        private static float _nextCheckTime;
        /// <summary>
        /// Counts logged top-up rounds, capped by LogLimit.
        /// </summary>
        private static int   _topUpCount;
        /// <summary>
        /// Shared by the decay-prefix and scan exception warnings, at most DiagnosticCount lines in
        /// total.
        /// </summary>
        private static int   _diagCount;
        private static BodyIndex _enforcerIndex = BodyIndex.None;
        private const  int   DiagnosticCount = 3;

        private static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// These fallbacks match the Bind defaults and apply if a property is read before Init.
        /// </summary>
        private static float Percent
        {
            get { return _percent == null ? 10f : _percent.Value; }
        }

        private static float Interval
        {
            get { return _interval == null ? 0.2f : _interval.Value; }
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                Section,
                "Enabled",
                true,
                "执行者集结据点存在时，范围内的炮台是否享有与工程师被动「设防专家」相同的屏障效果。");
            _percent = config.Bind(
                Section,
                "BarrierPercent",
                10f,
                "据点范围内炮台的临时屏障低于「生命上限 × 这个百分比」时自动补齐。10 = 10%。");
            _interval = config.Bind(
                Section,
                "CheckInterval",
                0.20f,
                "检查据点范围内炮台并补齐屏障的间隔（秒）。默认 0.2。");
        }

        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [集结据点:炮台屏障已禁用]";
            }
            return " [集结据点:范围炮台屏障不衰减/最低"
                + Percent.ToString("0.#") + "%]";
        }

        /// <summary>
        /// Enabled is checked here only once, at patch time. Turning the option on later does not
        /// install the prefix. Turning it off later makes both the prefix and Tick stand aside,
        /// because each checks Enabled again.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Enabled)
            {
                Log(LogLevel.Info, "集结据点炮台屏障：按配置关闭。");
                return;
            }

            // Type.EmptyTypes selects the parameterless overload.
            MethodInfo target = AccessTools.Method(typeof(HealthComponent), "GetBarrierDecayRate", Type.EmptyTypes);
            if (target == null)
            {
                Log(LogLevel.Error, "集结据点炮台屏障补丁失败：取不到 HealthComponent.GetBarrierDecayRate。");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(EnforcerRallyTurretBarrier), "BarrierDecayPrefix");
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            Log(LogLevel.Info,
                "补丁已挂载：HealthComponent.GetBarrierDecayRate <- BarrierDecayPrefix"
                + "（据点范围内炮台屏障不衰减）。");
        }

        /// <summary>
        /// 按配置间隔找出所有集结据点及其范围内的炮台，并补足屏障。
        /// </summary>
        internal static void Tick()
        {
            // Only the server scans, and only once the interval has passed. Example: with interval
            // 0.2 and a scan at time 10.0, the next scan happens on the first call at or after
            // 10.2.
            if (!Enabled || !NetworkServer.active || Time.time < _nextCheckTime)
            {
                return;
            }
            _nextCheckTime = Time.time + Interval;
            RefreshProtectedTurrets();
        }

        /// <summary>
        /// Sets __result to 0 and skips the original for bodies in ProtectedTurrets. Any other
        /// body, or an exception, falls through to vanilla decay.
        /// </summary>
        private static bool BarrierDecayPrefix(HealthComponent __instance, ref float __result)
        {
            try
            {
                if (!Enabled || __instance == null)
                {
                    return true;
                }
                CharacterBody body = __instance.body;
                if (body == null || !ProtectedTurrets.Contains(body))
                {
                    return true;
                }
                // 只抑制范围内的衰减计算；点外、据点消失、据点被摧毁后的下一遍
                // 扫描都会让炮台回到原版衰减流程。
                __result = 0f;
                return false;
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "集结据点炮台屏障衰减补丁异常（已放行原版）—— "
                        + e.GetType().Name + " " + e.Message);
                }
                return true;
            }
        }

        private static void RefreshProtectedTurrets()
        {
            try
            {
                // Cleared first so bodies from an earlier scan are not carried over.
                NextProtected.Clear();
                if (_enforcerIndex == BodyIndex.None)
                {
                    _enforcerIndex = BodyCatalog.FindBodyIndex(EnforcerBodyName);
                }

                // Beacons are gathered once per scan and reused for every body.
                List<SupportBeaconController> beacons = FindEnforcerBeacons();
                IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                // If the body list is missing, the scan ends before the swap and the previous
                // ProtectedTurrets stays in effect.
                if (bodies == null)
                {
                    return;
                }

                // The configured percent becomes a fraction: 10 gives 0.1.
                float percent = Percent * 0.01f;
                int topped = 0;
                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody body = bodies[i];
                    if (body == null || !IsTurret(body) || !IsInAnyBeacon(body, beacons))
                    {
                        continue;
                    }

                    // A turret in range is protected from decay even when it is dead or has no
                    // health component; only the top-up needs a live one.
                    NextProtected.Add(body);
                    HealthComponent hc = body.healthComponent;
                    if (hc == null || !hc.alive)
                    {
                        continue;
                    }

                    // Example: maxHealth 500 at 10% gives a target of 50. With barrier 20 the
                    // turret receives 30; with barrier 60 it is left alone. A zero or negative
                    // percent means no top-ups.
                    float target = body.maxHealth * percent;
                    if (target <= 0f || hc.barrier >= target)
                    {
                        continue;
                    }

                    hc.AddBarrier(target - hc.barrier);
                    topped++;
                }

                // Copying the finished scan into ProtectedTurrets drops turrets that left every
                // beacon or no longer exist.
                ProtectedTurrets.Clear();
                foreach (CharacterBody body in NextProtected)
                {
                    ProtectedTurrets.Add(body);
                }

                // Only rounds that raised at least one barrier are logged, for the first LogLimit
                // such rounds.
                if (topped > 0 && _topUpCount < LogLimit)
                {
                    _topUpCount++;
                    Log(LogLevel.Info,
                        "集结据点补足炮台屏障 #" + _topUpCount
                        + "：本次 " + topped + " 座炮台低于 "
                        + Percent.ToString("0.#") + "% 生命上限，已补到阈值（间隔 "
                        + Interval.ToString("0.##") + " 秒）。");
                }
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "集结据点炮台屏障扫描异常 —— "
                        + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns every SupportBeaconController in the scene whose owner body has the Enforcer
        /// index. While that index is unresolved, the owner check is skipped and any beacon with an
        /// owner body is accepted.
        /// </summary>
        private static List<SupportBeaconController> FindEnforcerBeacons()
        {
            List<SupportBeaconController> raw = new List<SupportBeaconController>();
            SupportBeaconController[] found = UnityEngine.Object.FindObjectsOfType<SupportBeaconController>();
            for (int i = 0; i < found.Length; i++)
            {
                SupportBeaconController beacon = found[i];
                if (beacon == null || OwnerBodyField == null)
                {
                    continue;
                }
                CharacterBody owner = OwnerBodyField.GetValue(beacon) as CharacterBody;
                if (owner == null)
                {
                    continue;
                }
                if (_enforcerIndex != BodyIndex.None && owner.bodyIndex != _enforcerIndex)
                {
                    continue;
                }
                raw.Add(beacon);
            }
            return raw;
        }

        /// <summary>
        /// Returns true on the first beacon that contains the body; an empty beacon list gives
        /// false.
        /// </summary>
        private static bool IsInAnyBeacon(
            CharacterBody body,
            List<SupportBeaconController> beacons)
        {
            for (int i = 0; i < beacons.Count; i++)
            {
                SupportBeaconController beacon = beacons[i];
                bool inside = false;
                // The beacon's own IsBodyInRadius comes first. Failing that, the body core is
                // compared with currentRadius using squared distances, so radius 10 accepts any
                // core within distance 10. If neither member exists, no beacon contains anything.
                if (IsBodyInRadiusMethod != null)
                {
                    object result = IsBodyInRadiusMethod.Invoke(beacon, new object[] { body });
                    inside = result is bool && (bool)result;
                }
                else if (CurrentRadiusProperty != null)
                {
                    float radius = Convert.ToSingle(CurrentRadiusProperty.GetValue(beacon, null));
                    inside = (body.corePosition - beacon.transform.position).sqrMagnitude
                        <= radius * radius;
                }

                if (inside)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches by ordinal prefix, so names with a suffix such as Unity's "(Clone)" still count.
        /// Null or empty names never match.
        /// </summary>
        private static bool IsTurret(CharacterBody body)
        {
            string name = body.name;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            for (int i = 0; i < TurretBodyNames.Length; i++)
            {
                if (name.StartsWith(TurretBodyNames[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops messages until Init supplies a logger.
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
