/*
 * Grants an existing armor buff to living characters that stand inside deployed Engineer bubble
 * shields. A Harmony postfix on the Deployed state's OnEnter records each shield's GameObject in a
 * shared list. Tick is called from outside and runs only on the server, at most once per Interval.
 * It prunes destroyed shields, resolves the buff once, and then refreshes a short timed buff on
 * every matching body inside each shield's shrunk radius. Each shield's center and radius are
 * worked out the first time they are needed and then cached on the Shield entry. Until Init runs,
 * the properties return their defaults and Enabled reads as true.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraRen
{
    /// <summary>
    /// 工程师泡泡护盾：里面的角色持续续上本体自带的护甲 buff（RoR2Content.Buffs.ArmorBoost），
    /// 走出护盾后 buff 在 Duration 秒内自然失效。
    ///
    /// 做法：挂 EntityStates.Engi.EngiBubbleShield.Deployed.OnEnter 的后置补丁登记每一面护盾；
    /// 服务端每隔 CheckInterval 秒检查一次，护盾半径内、队伍匹配且存活的角色用
    /// AddTimedBuffAuthority 续上 buff。
    ///
    /// 判定中心和半径优先取护盾模型的子物体 “Bubble”，取不到再用 “Collision”，
    /// 半径取其碰撞体包围盒（世界空间，已含缩放）的最大半轴，再往里缩 Shrink 米；
    /// 都取不到时用兜底半径。配置 Radius 大于 0 时直接用配置值。
    /// </summary>
    internal static class EngineerBubbleShieldArmor
    {
        /// <summary>
        /// Set by Init. Log silently does nothing while it is null.
        /// </summary>
        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _shrink;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<float> _interval;

        private const string BubbleChildName = "Bubble";        // 优先用作判定中心的子物体。
        private const string CollisionChildName = "Collision";  // 兜底子物体。
        private const float FallbackRadius = 10f;               // 找不到子物体时的兜底判定半径（米）。

        /// <summary>
        /// Assigned only after Patch resolves OnEnter. The postfix compares exact types against it,
        /// so states derived from Deployed are not registered.
        /// </summary>
        private static Type _deployedType;
        /// <summary>
        /// Patch tries these in order. The second uses the '+' separator that reflection uses for
        /// nested types.
        /// </summary>
        private static readonly string[] DeployedTypeNames =
        {
            "EntityStates.Engi.EngiBubbleShield.Deployed",
            "EntityStates.Engi.EngiBubbleShield+Deployed",
        };

        // 已部署的护盾登记表：每面护盾判定的中心、半径和队伍。
        private static readonly List<Shield> _shields = new List<Shield>();

        // 游戏自带的护甲 buff：先按 RoR2Content.Buffs 的字段名取，取不到再按 "bd" + 名字在 BuffCatalog 里找。
        private static BuffDef _armorBuff;
        /// <summary>
        /// The order sets priority. Both lookups in EnsureBuff keep the first name that resolves.
        /// </summary>
        private static readonly string[] ArmorBuffNames =
        {
            "ArmorBoost", "ElephantArmorBoost", "SmallArmorBoost",
        };
        /// <summary>
        /// Limits the missing-buff warning to one per session. The flag is never reset.
        /// </summary>
        private static bool _buffMissingLogged;

        /// <summary>
        /// Time.time at which Tick next does work. It starts at 0, so the first call always runs.
        /// </summary>
        private static float _nextTick;
        private static bool _radiusLogged;
        private static bool _buffLogged;
        /// <summary>
        /// Becomes true at the first registered shield. It only gates the startup log and the early
        /// EnsureBuff call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Shared by the postfix and Tick, so at most one warning is written from either of them.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// Only binds the five config entries. The properties below read them later and clamp their
        /// values.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("位移技能.泡泡护盾", "BubbleShieldArmor", true,
                "是否给处在泡泡护盾里的友军（含工程师自己）持续续上本体自带的 +200 护甲 buff（RoR2Content.Buffs.ArmorBoost）。");
            _radius = config.Bind("位移技能.泡泡护盾", "Radius", 0f,
                "护盾判定半径（米）：0 = 自动按护盾模型算（推荐）。");
            _shrink = config.Bind("位移技能.泡泡护盾", "RadiusShrink", 1.5f,
                "发 buff 的判定半径再往里缩多少米：只影响谁能拿到护甲 buff，不会改变泡泡护盾本身挡弹的范围。");
            _duration = config.Bind("位移技能.泡泡护盾", "BuffDuration", 0.5f,
                "每次续上的护甲 buff 时长（秒）：走出护盾后大约这么多秒失效。");
            _interval = config.Bind("位移技能.泡泡护盾", "CheckInterval", 0.2f,
                "多久检查一次谁在护盾里、并续一次 buff（秒）。");
        }

        /// <summary>
        /// Resolves the buff and caches it. It tries the static fields of RoR2Content.Buffs by
        /// reflection first, then scans BuffCatalog by name. Once cached, later calls return
        /// immediately.
        /// </summary>
        private static bool EnsureBuff()
        {
            if (_armorBuff != null)
            {
                return true;
            }

            // Tries the namespaced nested-type name first, then the same name without the
            // namespace.
            var buffsType = AccessTools.TypeByName("RoR2.RoR2Content+Buffs") ?? AccessTools.TypeByName("RoR2Content+Buffs");
            if (buffsType != null)
            {
                for (var i = 0; i < ArmorBuffNames.Length; i++)
                {
                    var fieldInfo = AccessTools.Field(buffsType, ArmorBuffNames[i]);
                    if (fieldInfo == null)
                    {
                        continue;
                    }

                    // The fields are static, so the target is null. A field that is still null,
                    // because content has not loaded yet, is skipped and the next name is tried.
                    var def = fieldInfo.GetValue(null) as BuffDef;
                    if (def != null)
                    {
                        _armorBuff = def;
                        Log(LogLevel.Info, "泡泡护盾护甲：已取到本体护甲 buff " + def.name + "（BuffIndex " + (int)def.buffIndex + "）。");
                        return true;
                    }
                }
            }

            // The outer loop runs over the names, so priority is kept: "ArmorBoost" matches a def
            // named "bdArmorBoost" in any letter case before the other names are tried.
            for (var i = 0; i < ArmorBuffNames.Length; i++)
            {
                for (var searchIndex = 0; searchIndex < BuffCatalog.buffCount; searchIndex++)
                {
                    var def = BuffCatalog.GetBuffDef((BuffIndex)searchIndex);
                    if (def == null || def.name == null)
                    {
                        continue;
                    }
                    if (string.Equals(def.name, "bd" + ArmorBuffNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        _armorBuff = def;
                        Log(LogLevel.Info, "泡泡护盾护甲：已取到本体护甲 buff " + def.name + "（BuffIndex " + searchIndex + "）。");
                        return true;
                    }
                }
            }

            // Nothing is cached on failure, so Tick repeats both lookups on its next pass.
            return false;
        }

        internal static string Summary()
        {
            return Enabled ? " [泡泡护盾:+200护甲buff]" : "";
        }

        private static bool Enabled
        {
            // A missing config entry counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        // 判定半径：0 = 按护盾模型自动算（子物体实测 * 缩放）。
        private static float Radius
        {
            // RadiusOf only uses values above 0, so negative settings also mean automatic.
            get { return _radius == null ? 0f : _radius.Value; }
        }

        private static float Shrink
        {
            // Negative settings are clamped to 0, so the radius can shrink but never grow.
            get { return _shrink == null ? 1.5f : Mathf.Max(0f, _shrink.Value); }
        }

        private static float Duration
        {
            // Floor of 0.05 seconds, so every refresh grants a buff with a positive duration.
            get { return _duration == null ? 0.5f : Mathf.Max(0.05f, _duration.Value); }
        }

        private static float Interval
        {
            // For example, 0 becomes 0.05 and 10 becomes 2.
            get { return _interval == null ? 0.2f : Mathf.Clamp(_interval.Value, 0.05f, 2f); }
        }

        /// <summary>
        /// 挂 Deployed.OnEnter 的后置补丁，用来登记护盾。Deployed 是内嵌状态类，
        /// 两种类型名写法都试一遍。
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            // If the feature is disabled at patch time, no postfix is ever installed, so no
            // shields are registered even if the setting is turned on later.
            if (!Enabled)
            {
                // 关了就不挂补丁，保持原版护盾
                Log(LogLevel.Info, "泡泡护盾护甲：按配置保持原版，不挂补丁。");
                return;
            }

            Type deployedType = null;
            // Stops at the first name that resolves.
            for (var i = 0; i < DeployedTypeNames.Length && deployedType == null; i++)
            {
                deployedType = AccessTools.TypeByName(DeployedTypeNames[i]);
            }
            if (deployedType == null)
            {
                Log(LogLevel.Error, "泡泡护盾护甲补丁失败：找不到 " + string.Join(" / ", DeployedTypeNames) + "。");
                return;
            }

            var onEnter = AccessTools.Method(deployedType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "泡泡护盾护甲补丁失败：取不到 " + deployedType.FullName + ".OnEnter。");
                return;
            }

            _deployedType = deployedType;
            harmony.Patch(
                onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EngineerBubbleShieldArmor), nameof(DeployedOnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：" + deployedType.FullName + ".OnEnter <- EngineerBubbleShieldArmor.DeployedOnEnterPostfix（登记护盾）");
        }

        // -------------------------------------------------------------
        // OnEnter postfix：只登记，不改护盾身上任何东西
        // -------------------------------------------------------------

        private static void DeployedOnEnterPostfix(EntityState __instance)
        {
            try
            {
                // Harmony passes the running state as __instance. Its outer state machine provides
                // the shield's GameObject.
                if (__instance == null || __instance.outer == null)
                {
                    return;
                }
                if (_deployedType != null && __instance.GetType() != _deployedType)
                {
                    return; // 只登记 Deployed 状态本身
                }

                var go = __instance.outer.gameObject;
                if (go == null)
                {
                    return;
                }

                // Linear scan, so entering Deployed again on the same object adds no duplicate
                // entry.
                for (var i = 0; i < _shields.Count; i++)
                {
                    if (_shields[i].gameObject == go)
                    {
                        return; // 同一面护盾不重复登记
                    }
                }

                // Only the GameObject is stored. The center and radius are filled in by RadiusOf
                // on the first Tick.
                _shields.Add(new Shield { gameObject = go });
                if (!_registered)
                {
                    _registered = true;
                    // The result is ignored. If the buff is still missing, Tick retries EnsureBuff
                    // on every pass.
                    EnsureBuff(); // 顺手把本体 buff 取到，取不到就下一轮再试
                    Log(LogLevel.Info, "泡泡护盾护甲：已登记一面护盾（" + go.name + "），开始给范围内的同队角色续 +200 护甲 buff（" + (_armorBuff != null ? _armorBuff.name : "尚未取到，稍后再试") + "）。");
                }
            }
            catch (Exception e)
            {
                // 后置补丁里不往外抛，避免影响护盾本身。
                LogOnce(ref _errorLogged, LogLevel.Warning, "泡泡护盾护甲：登记护盾时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // -------------------------------------------------------------
        // 判定 + 续 buff
        // -------------------------------------------------------------

        internal static void Tick()
        {
            // Clients return here, so buffs are only ever applied from the server.
            if (!Enabled || !NetworkServer.active)
            {
                return;
            }

            var now = Time.time;
            if (now < _nextTick)
            {
                return;
            }
            // Scheduled before the try block, so a pass that throws still waits a full interval.
            _nextTick = now + Interval;

            try
            {
                // 先把已经被销毁的护盾清掉
                for (var i = _shields.Count - 1; i >= 0; i--)
                {
                    // Unity's overloaded == treats destroyed objects as null. Iterating backwards
                    // keeps the indices valid after RemoveAt.
                    if (_shields[i].gameObject == null)
                    {
                        _shields.RemoveAt(i);
                    }
                }
                if (_shields.Count == 0)
                {
                    return;
                }
                // Buff lookup is attempted only while at least one shield exists.
                if (!EnsureBuff())
                {
                    LogOnce(ref _buffMissingLogged, LogLevel.Warning, "泡泡护盾护甲：还没拿到游戏本体的护甲 buff（内容目录可能还没注册完），下一轮再试。");
                    return;
                }

                var bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null)
                {
                    return;
                }

                for (var s = 0; s < _shields.Count; s++)
                {
                    var shield = _shields[s];
                    // RadiusOf must run before CenterOf because it caches the center child.
                    // Example: a largest half-extent of 9 minus a shrink of 1.5 gives 7.5. A
                    // radius of 1 gives -0.5, which is floored to 0.5.
                    var effectiveRadius = Mathf.Max(0.5f, RadiusOf(shield) - Shrink);
                    var center = CenterOf(shield);
                    var team = TeamOf(shield);
                    // Squared distances avoid a square root. With 7.5, the limit is 56.25.
                    var sqr = effectiveRadius * effectiveRadius;

                    for (var i = 0; i < bodies.Count; i++)
                    {
                        var body = bodies[i];
                        if (body == null || body.teamComponent == null || !TeamMatches(team, body.teamComponent.teamIndex))
                        {
                            continue;
                        }
                        if (body.healthComponent == null || !body.healthComponent.alive)
                        {
                            continue;
                        }
                        // Skips a body that sits on the shield object itself.
                        if (body.gameObject == shield.gameObject)
                        {
                            continue; // 护盾自身不算
                        }
                        // Distance is measured from the body's transform position, not from its
                        // collider.
                        if ((body.transform.position - center).sqrMagnitude > sqr)
                        {
                            continue;
                        }

                        // 每次续 Duration 秒；走出护盾后不再续，自然消失。
                        body.AddTimedBuffAuthority(_armorBuff.buffIndex, Duration);
                        // Only the first grant in the session is logged.
                        if (!_buffLogged)
                        {
                            _buffLogged = true;
                            Log(LogLevel.Info, "泡泡护盾护甲：护盾内的 " + body.name + " 已续上 " + Duration.ToString("0.##") + " 秒的 " + _armorBuff.name + "（本体 +200 护甲，当前护甲 " + body.armor.ToString("0.##") + "）。");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The rest of this pass is dropped, including the shields not yet processed. Only
                // the first exception from either path is logged.
                LogOnce(ref _errorLogged, LogLevel.Warning, "泡泡护盾护甲：异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 玩家队伍的角色一律算在内；护盾为中立时只给中立角色，否则只给同队角色。
        private static bool TeamMatches(TeamIndex shieldTeam, TeamIndex bodyTeam)
        {
            // Player-team bodies always match, whatever the shield's team. Otherwise a Neutral
            // shield matches only Neutral bodies, and any other team matches only itself.
            if (bodyTeam == TeamIndex.Player)
            {
                return true;
            }
            if (shieldTeam == TeamIndex.Neutral)
            {
                return bodyTeam == TeamIndex.Neutral;
            }
            return bodyTeam == shieldTeam;
        }

        /// <summary>
        /// Reads the team from TeamComponent, then from TeamFilter, and defaults to Player if
        /// neither exists or the object is gone.
        /// </summary>
        private static TeamIndex TeamOf(Shield shield)
        {
            var go = shield.gameObject;
            if (go == null)
            {
                return TeamIndex.Player;
            }
            var tc = go.GetComponent<TeamComponent>();
            if (tc != null)
            {
                return tc.teamIndex;
            }
            var tf = go.GetComponent<TeamFilter>();
            return tf != null ? tf.teamIndex : TeamIndex.Player;
        }

        // 判定中心：取到的子物体位置，否则用护盾自身位置。
        private static Vector3 CenterOf(Shield shield)
        {
            // Set by RadiusOf once a child is found. Before that, or if neither child exists, the
            // shield object's own position is used.
            if (shield.center != null)
            {
                return shield.center.position;
            }
            return shield.gameObject != null ? shield.gameObject.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Order: the cached value, then the configured Radius, then measuring the model's
        /// collider, then FallbackRadius.
        /// </summary>
        private static float RadiusOf(Shield shield)
        {
            if (shield.radius > 0f)
            {
                return shield.radius;
            }

            var configured = Radius;
            if (configured > 0f)
            {
                // Cached on the shield, so later config edits do not affect shields that are
                // already registered.
                shield.radius = configured;
                return configured;
            }

            // 自动按护盾模型的碰撞体实测：优先 Bubble 子物体，取不到再用 Collision。
            float found = 0f;
            if (shield.gameObject != null)
            {
                // Uses the first ChildLocator found on the shield object or any of its
                // descendants.
                var locator = shield.gameObject.GetComponentInChildren<ChildLocator>();
                if (locator != null)
                {
                    var center = locator.FindChild(BubbleChildName);
                    if (center == null)
                    {
                        center = locator.FindChild(CollisionChildName);
                    }
                    if (center != null)
                    {
                        // The center is cached even when the child has no Collider, so CenterOf
                        // still uses it.
                        shield.center = center;
                        var collider = center.GetComponent<Collider>();
                        if (collider != null)
                        {
                            // bounds is a world-space axis-aligned box, so scaling is already
                            // applied. Extents of (8, 9, 8.5) give 9.
                            var b = collider.bounds; // world space，已含模型缩放
                            found = Mathf.Max(b.extents.x, b.extents.y, b.extents.z);
                        }
                    }
                }
            }

            if (found > 0f)
            {
                shield.radius = found;
                if (!_radiusLogged)
                {
                    _radiusLogged = true;
                    Log(LogLevel.Info, "泡泡护盾护甲：判定半径 " + found.ToString("0.##") + " 米（自动按护盾模型算，可用配置 Radius 覆盖）。");
                }
                return found;
            }

            // The fallback is not cached, so automatic detection is retried on every Tick.
            return FallbackRadius;
        }

        /// <summary>
        /// The flag is passed by ref, so each caller keeps its own one-shot state.
        /// </summary>
        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag)
            {
                return;
            }
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>登记中的一面护盾（判定中心和半径在第一次用到时算出并缓存）。</summary>
        private sealed class Shield
        {
            public GameObject gameObject;
            public Transform center;
            /// <summary>
            /// -1 marks the radius as not yet worked out. RadiusOf stores the first positive result
            /// here.
            /// </summary>
            public float radius = -1f;
        }
    }
}
