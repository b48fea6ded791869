/*
 * Gives same-team bodies standing inside an Engineer bubble shield a repeatedly renewed armor
 * buff. Patch runs after Init and hooks a postfix on the Deployed state's OnEnter, which records
 * each shield GameObject in a static list. An external caller must call Tick repeatedly. On the
 * server, at most once per Interval, Tick drops destroyed shields, resolves the buff by reflection
 * or a catalog scan, and adds a timed buff to each live, team-matching body in range. Each
 * shield's centre and radius are computed the first time it is scanned and cached on its Shield
 * record.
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
using UnityEngine.Networking;

namespace ObraRen
{
    /// <summary>
    /// 泡泡护盾护甲（本体原版没有这个效果）：工程师的泡泡护盾（EntityStates.Engi.EngiBubbleShield.Deployed）
    /// 里的同队角色持续续上本体自带的护甲 buff（RoR2Content.Buffs.ArmorBoost，护甲 +200）。
    ///
    /// 技术上：Deployed.OnEnter（Postfix）把护盾 GameObject 记进列表；
    /// Tick 在服务端按 CheckInterval 间隔遍历所有存活角色，与护盾队伍匹配且在判定半径内的就
    /// AddTimedBuffAuthority(ArmorBoost, BuffDuration)：续发即刷新计时，护盾消失/角色离开后 buff 自动失效。
    /// 判定中心取护盾的 "Bubble"（取不到就 "Collision"）子物体，半径取它碰撞体包围盒的最大半边长；
    /// 可用配置 Radius 覆盖，RadiusShrink 往里收一点；都取不到时用保底半径。
    ///
    /// 配置项（[位移技能.泡泡护盾]）：
    ///   BubbleShieldArmor（是否启用续发 +200 护甲 buff）/ Radius（判定半径，0=按护盾自动算）/
    ///   RadiusShrink（发 buff 的半径再收多少米）/ BuffDuration（每次续多久，秒）/ CheckInterval（扫描间隔，秒）。
    /// </summary>
    internal static class EngineerBubbleShieldArmor
    {
        /// <summary>
        /// The two child names are tried in this order by RadiusOf.
        /// </summary>
        private const string BubbleChildName = "Bubble";
        private const string CollisionChildName = "Collision";
        /// <summary>
        /// Used when neither the config nor a collider gives a radius; it is not cached, so the
        /// lookup is retried next scan.
        /// </summary>
        private const float FallbackRadius = 10f;

        private static ManualLogSource _log;

        // ================= 判定/配置 =================
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;       // 护盾判定半径（米）：0=自动
        private static ConfigEntry<float> _shrink;       // 发 buff 的半径再往里缩，保底不压边
        private static ConfigEntry<float> _duration;     // 每次续发的 buff 时长（秒）
        private static ConfigEntry<float> _interval;     // 扫描发 buff 的间隔（秒）

        // Deployed 状态的候选类型名（按顺序解析，第一个解析到者生效）。
        private static readonly string[] DeployedTypeNames =
        {
            "EntityStates.Engi.EngiBubbleShield.Deployed",
            "EntityStates.Engi.EngiBubbleShield+Deployed",
        };

        // 本体护甲 buff 的候选名。
        private static readonly string[] ArmorBuffNames =
        {
            "ArmorBoost", "ElephantArmorBoost", "SmallArmorBoost",
        };

        // 实际挂上补丁的 Deployed 类型。
        private static Type _deployedType;

        // 已登记的护盾列表；消失的在 Tick 里剔除。
        private static readonly List<Shield> _shields = new List<Shield>();

        // 本体的护甲 buff（第一次用到时解析）。
        private static BuffDef _armorBuff;

        private static bool _buffMissingLogged;
        /// <summary>
        /// Starts at 0, so the first Tick after load scans straight away.
        /// </summary>
        private static float _nextTick;
        private static bool _radiusLogged;
        private static bool _buffLogged;
        /// <summary>
        /// Makes only the first registration try to resolve the buff early and log.
        /// </summary>
        private static bool _registered;
        private static bool _errorLogged;

        /// <summary>
        /// A radius of −1 means not yet computed, and center stays null until a "Bubble" or
        /// "Collision" child is found.
        /// </summary>
        private sealed class Shield
        {
            public GameObject gameObject;
            public Transform center;
            public float radius = -1f;
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("位移技能.泡泡护盾", "BubbleShieldArmor", true, "是否给处在泡泡护盾里的友军（含工程师自己）持续续上本体自带的 +200 护甲 buff（RoR2Content.Buffs.ArmorBoost）。");
            _radius = config.Bind("位移技能.泡泡护盾", "Radius", 0f, "护盾判定半径（米）：0 = 自动按护盾模型算（推荐）。");
            _shrink = config.Bind("位移技能.泡泡护盾", "RadiusShrink", 1.5f, "发 buff 的判定半径再往里缩多少米：只影响谁能拿到护甲 buff，不会改变泡泡护盾本身挡弹的范围。");
            _duration = config.Bind("位移技能.泡泡护盾", "BuffDuration", 0.5f, "每次续上的护甲 buff 时长（秒）：走出护盾后大约这么多秒失效。");
            _interval = config.Bind("位移技能.泡泡护盾", "CheckInterval", 0.2f, "多久检查一次谁在护盾里、并续一次 buff（秒）。");
        }

        /// <summary>
        /// 取游戏本体自带的护甲 buff：先按类型名 RoR2.RoR2Content+Buffs 取静态字段；
        /// 取不到就在 BuffCatalog 里按 "bd" + 候选名找一次。
        /// </summary>
        private static bool EnsureBuff()
        {
            if (_armorBuff != null) return true;
            // Falls back to a second spelling of the type name if the first does not resolve.
            System.Type buffsType = AccessTools.TypeByName("RoR2.RoR2Content+Buffs");
            if (buffsType == null)
            {
                buffsType = AccessTools.TypeByName("RoR2Content+Buffs");
            }
            if (buffsType != null)
            {
                for (int i = 0; i < ArmorBuffNames.Length; i++)
                {
                    System.Reflection.FieldInfo field = AccessTools.Field(buffsType, ArmorBuffNames[i]);
                    if (field == null) continue;
                    // Static field, so it is read with a null target.
                    BuffDef def = field.GetValue(null) as BuffDef;
                    if (def != null) { _armorBuff = def; Log(LogLevel.Info, "泡泡护盾护甲：已取到本体护甲 buff " + def.name + "（BuffIndex " + (int)def.buffIndex + "）。"); return true; }
                }
            }
            // Catalog fallback matches "bd" plus each candidate, case-insensitive; for example
            // "bdArmorBoost" matches "ArmorBoost". Candidates form the outer loop, so candidate
            // priority beats catalog order.
            for (int i = 0; i < ArmorBuffNames.Length; i++)
            {
                for (int j = 0; j < BuffCatalog.buffCount; j++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)j);
                    if (def == null) continue;
                    if (def.name != null && string.Equals(def.name, "bd" + ArmorBuffNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        _armorBuff = def; Log(LogLevel.Info, "泡泡护盾护甲：已取到本体护甲 buff " + def.name + "（BuffIndex " + j + "）。"); return true;
                    }
                }
            }
            // Leaves the cache null so the next call searches again.
            return false;
        }

        internal static string Summary()
        {
            if (!Enabled) return "";
            return " [泡泡护盾:+200护甲buff]";
        }

        private static bool Enabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Any value of 0 or less falls through to the automatic radius, since RadiusOf only uses a
        /// value above 0.
        /// </summary>
        private static float Radius => _radius == null ? 0f : _radius.Value;
        private static float Shrink => _shrink == null ? 1.5f : Mathf.Max(0f, _shrink.Value);
        /// <summary>
        /// Floors at 0.05 s, so a 0 in config still gives a short buff.
        /// </summary>
        private static float Duration => _duration == null ? 0.5f : Mathf.Max(0.05f, _duration.Value);
        /// <summary>
        /// Clamped, for example 5 becomes 2 and 0 becomes 0.05.
        /// </summary>
        private static float Interval => _interval == null ? 0.2f : Mathf.Clamp(_interval.Value, 0.05f, 2f);

        internal static void Patch(Harmony harmony)
        {
            if (!Enabled) { Log(LogLevel.Info, "泡泡护盾护甲：按配置保持原版，不挂补丁。"); return; }

            Type deployedType = null;
            for (int i = 0; i < DeployedTypeNames.Length && deployedType == null; i++)
            {
                deployedType = AccessTools.TypeByName(DeployedTypeNames[i]);
            }
            if (deployedType == null)
            {
                Log(LogLevel.Error, "泡泡护盾护甲补丁失败：找不到 " + string.Join(" / ", DeployedTypeNames) + "。");
                return;
            }

            System.Reflection.MethodInfo onEnter = AccessTools.Method(deployedType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "泡泡护盾护甲补丁失败：取不到 " + deployedType.FullName + ".OnEnter。");
                return;
            }

            // Set only once OnEnter has been found, so the type filter in the postfix matches what
            // was patched.
            _deployedType = deployedType;
            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EngineerBubbleShieldArmor), nameof(DeployedOnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：" + deployedType.FullName + ".OnEnter <- " + nameof(EngineerBubbleShieldArmor) +
                "." + nameof(DeployedOnEnterPostfix) + "（登记护盾）");
        }

        // Deployed.OnEnter（Postfix）：把护盾所属的 GameObject 登记进列表。
        private static void DeployedOnEnterPostfix(EntityState __instance)
        {
            try
            {
                if (__instance == null || __instance.outer == null) return;
                // Exact type match: a subclass instance running the inherited OnEnter is skipped.
                if (_deployedType != null && __instance.GetType() != _deployedType) return;
                GameObject go = __instance.outer.gameObject;
                if (go == null) return;
                // Linear search by reference, so a re-entered state does not add a second record
                // for the same object.
                for (int i = 0; i < _shields.Count; i++)
                {
                    if ((object)_shields[i].gameObject == go) return; // 同一面护盾重复登记
                }
                _shields.Add(new Shield { gameObject = go });
                if (!_registered)
                {
                    _registered = true;
                    // Early attempt only; if the catalog is not ready yet, Tick retries each scan.
                    EnsureBuff();
                    Log(LogLevel.Info, "泡泡护盾护甲：已登记一面护盾（" + go.name + "），开始给范围内的同队角色续 +200 护甲 buff（" + (_armorBuff != null ? _armorBuff.name : "尚未取到，稍后再试") + "）。");
                }
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning, "泡泡护盾护甲：登记护盾时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 服务端按 Interval 间隔跑一次全护盾扫描。
        internal static void Tick()
        {
            // Buffs are added only on the server; clients return immediately.
            if (!Enabled || !NetworkServer.active) return;
            float now = Time.time;
            if (now < _nextTick) return;
            // With Interval 0.2, a scan at time 1.00 blocks further scans until time 1.20.
            _nextTick = now + Interval;
            try
            {
                // 剔除已消失的护盾（游戏里销毁了的那一面）。
                for (int i = _shields.Count - 1; i >= 0; i--)
                {
                    // The Unity null check is true for destroyed objects, so shields destroyed by
                    // the game are removed here.
                    if (_shields[i].gameObject == null) _shields.RemoveAt(i);
                }
                // With no shields left, the buff lookup and body scan are skipped.
                if (_shields.Count == 0) return;
                if (!EnsureBuff())
                {
                    LogOnce(ref _buffMissingLogged, LogLevel.Warning, "泡泡护盾护甲：还没拿到游戏本体的护甲 buff（内容目录可能还没注册完），下一轮再试。");
                    return;
                }
                IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null) return;
                for (int i = 0; i < _shields.Count; i++)
                {
                    Shield shield = _shields[i];
                    // For example, an auto radius of 12 with shrink 1.5 gives 10.5; a radius of 1
                    // would give −0.5, which is raised to the 0.5 floor.
                    float radius = Mathf.Max(0.5f, RadiusOf(shield) - Shrink);
                    // RadiusOf runs first because it caches shield.center, so CenterOf can use the
                    // child's position on the same scan.
                    Vector3 center = CenterOf(shield);
                    TeamIndex shieldTeam = TeamOf(shield);
                    // Squared distances are compared, so no square root is taken per body.
                    float radiusSqr = radius * radius;
                    for (int j = 0; j < bodies.Count; j++)
                    {
                        CharacterBody body = bodies[j];
                        if (body == null) continue;
                        TeamComponent team = body.teamComponent;
                        if (team == null || !TeamMatches(shieldTeam, team.teamIndex)) continue;
                        HealthComponent health = body.healthComponent;
                        if (health == null || !health.alive) continue;
                        // 护盾自己的 GameObject 不续。
                        if ((object)body.gameObject == shield.gameObject) continue;
                        if ((body.transform.position - center).sqrMagnitude > radiusSqr) continue;
                        // With the defaults, the 0.5 s duration outlasts the 0.2 s scan gap, so a
                        // body inside is reapplied before the previous buff runs out.
                        body.AddTimedBuffAuthority(_armorBuff.buffIndex, Duration);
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
                // An exception ends the rest of this scan; the next scan starts fresh.
                LogOnce(ref _errorLogged, LogLevel.Warning, "泡泡护盾护甲：异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 玩家队伍的角色总是续发；护盾队伍是 Neutral 时只续给 Neutral 的角色；其余按队伍相等判定。
        private static bool TeamMatches(TeamIndex shieldTeam, TeamIndex bodyTeam)
        {
            if (bodyTeam == TeamIndex.Player) return true;
            if (shieldTeam == TeamIndex.Neutral) return bodyTeam == TeamIndex.Neutral;
            // For example, with a Monster shield, a Monster body matches and a Neutral body does
            // not.
            return bodyTeam == shieldTeam;
        }

        // 护盾自己的队伍：先看 TeamComponent，再看 TeamFilter，都读不到就按玩家队伍处理。
        private static TeamIndex TeamOf(Shield shield)
        {
            GameObject go = shield.gameObject;
            // A missing or destroyed shield object defaults to the Player team.
            if (go == null) return TeamIndex.Player;
            TeamComponent component = go.GetComponent<TeamComponent>();
            if (component != null) return component.teamIndex;
            TeamFilter filter = go.GetComponent<TeamFilter>();
            if (filter != null) return filter.teamIndex;
            return TeamIndex.Player;
        }

        // 护盾判定中心：缓存的 "Bubble"/"Collision" 子物体；没有就回落到护盾 GameObject 自己的位置。
        private static Vector3 CenterOf(Shield shield)
        {
            if (shield.center != null) return shield.center.position;
            return shield.gameObject != null ? shield.gameObject.transform.position : Vector3.zero;
        }

        // 判定半径：配置 Radius>0 直接用；0 = 自动（子物体碰撞体包围盒的最大半边长，取不到就用保底半径）。
        private static float RadiusOf(Shield shield)
        {
            // Once cached, the radius is not recomputed, even if the config changes.
            if (shield.radius > 0f) return shield.radius;
            float configured = Radius;
            // The configured value is cached too, so changing Radius later affects only shields
            // that have not been scanned yet.
            if (configured > 0f) { shield.radius = configured; return configured; }
            float half = 0f;
            if (shield.gameObject != null)
            {
                ChildLocator locator = shield.gameObject.GetComponentInChildren<ChildLocator>();
                if (locator != null)
                {
                    Transform bubble = locator.FindChild(BubbleChildName);
                    if (bubble == null) bubble = locator.FindChild(CollisionChildName);
                    if (bubble != null)
                    {
                        shield.center = bubble;
                        Collider collider = bubble.GetComponent<Collider>();
                        if (collider != null)
                        {
                            Bounds b = collider.bounds;
                            // The largest half-extent of the collider's world bounds is used; for
                            // example, extents (9, 7, 9) give 9.
                            half = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
                        }
                    }
                }
            }
            if (half > 0f)
            {
                shield.radius = half; // 缓存成护盾实际尺寸：这一面护盾存活期间用它判定
                if (!_radiusLogged)
                {
                    _radiusLogged = true;
                    Log(LogLevel.Info, "泡泡护盾护甲：判定半径 " + half.ToString("0.##") + " 米（自动按护盾模型算，可用配置 Radius 覆盖）。");
                }
                return half;
            }
            return FallbackRadius; // 保底：模型取不到时用的半径
        }

        /// <summary>
        /// Takes the flag by ref so each caller can keep its own once-only switch.
        /// </summary>
        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
