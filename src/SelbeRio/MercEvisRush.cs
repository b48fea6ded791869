/*
 * Adds a follow-up to the mercenary special whose base skill carries SpecialToken. On the server,
 * when that special's blade or wind projectile damages a living enemy, a hidden timed buff opens a
 * short window, and while the buff is present the special slot is swapped for a zero-cost rush
 * skill. DamagePrefix records hits, landing points and a one-time destination check in
 * per-attacker dictionaries keyed by body instance ID. Tick, run for the locally viewed body,
 * installs and removes the override according to the buff, and OnRushEnter handles activation:
 * teleport, invincibility and a secondary cast through CastSecondaryWithoutStock. CreateContent
 * must succeed before Tick does anything, Patch installs the damage and stock-deduction prefixes,
 * and the special's stock and recharge progress are saved when the window opens and restored, plus
 * elapsed time, when the override is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.CameraModes;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618
namespace SelbeRio
{
    public static class MercEvisRush
    {
        /// <summary>
        /// Config section name shared by every entry bound in Init.
        /// </summary>
        const string Section = "SlicingWindsRush";

        // 裂片之风实际生成的弹幕名：近战段是 EvisProjectile，远程释放段是 EvisOverlapProjectile。
        const string BladeName = "EvisProjectile";
        const string WindName = "EvisOverlapProjectile";
        /// <summary>
        /// Name token that identifies the handled special: IsSlicingWinds compares the slot's base
        /// skill against it, and the rush skill reuses it so the slot keeps showing the same name.
        /// </summary>
        const string SpecialToken = "MERC_SPECIAL_ALT1_NAME";

        // 落点探测：从候选点上方 GroundProbeUp 处向下打 GroundProbeUp + GroundProbeDown 长的射线找地面，
        // 再用略缩小的胶囊体检查该处是否与地形重叠：
        //   - ToLandingPoint=true：以记录的裂片之风落点为锚点，先试锚点本身，不行再按 EscapeSides 的距离绕圈找；
        //   - ToLandingPoint=false：在目标身边按 arriveOffset 的几种距离、多个角度找候选点。
        const float GroundProbeUp = 3f;
        /// <summary>
        /// Worked example: for a candidate at y = 10 the ray starts at y = 13 and travels 15 m down
        /// to y = -2, so ground up to 3 m above or 12 m below the candidate is found.
        /// </summary>
        const float GroundProbeDown = 12f;
        const float ProbeShrink = 0.9f;                // 候选点检查的胶囊体半径 = 碰撞半径 * 0.9
        const float ProbeSkin = 0.05f;                 // 候选点检查的胶囊体离地面留出的冗余
        /// <summary>
        /// Used only by IsFreeStrict, which runs on the body's real position after a teleport.
        /// </summary>
        const float StrictSkin = 0.02f;                // 严格重叠判定的地面冗余（极小，只挡落点真的重叠/嵌缝的情况）

        // =====================================================================
        //  配置项
        // =====================================================================
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<bool> _safeTeleport;
        static ConfigEntry<bool> _toLandingPoint;
        static ConfigEntry<bool> _forceSecondary;
        static ConfigEntry<float> _windowSeconds;
        static ConfigEntry<float> _castGapSeconds;
        static ConfigEntry<float> _invulnSeconds;
        static ConfigEntry<float> _arriveOffset;
        static ConfigEntry<float> _arriveLift;
        static ConfigEntry<float> _searchRadius;
        /// <summary>
        /// Stays null until Init runs; Log drops messages while it is null.
        /// </summary>
        static ManualLogSource _log;

        /// <summary>
        /// TryEscape tries every side distance for one lift before moving to the next lift, so a
        /// small vertical nudge is always preferred over a larger lift.
        /// </summary>
        static readonly float[] EscapeLifts = { 0.35f, 0.75f, 1.25f, 2f, 3.5f, 5f }; // 校验失败后的垂直逃逸
        /// <summary>
        /// Shared by two searches: TryEscape uses every entry, with 0 meaning a single straight-up
        /// candidate, while TryFindDestinationAt starts at index 1 because the anchor itself was
        /// already tested.
        /// </summary>
        static readonly float[] EscapeSides = { 0f, 0.5f, 1f, 1.75f, 3f, 4.5f };     // 校验失败后的水平逃逸
        /// <summary>
        /// Degrees around the up axis, alternating left and right so directions nearest the base
        /// direction come first; ten directions in total, with 0 and 180 appearing once each.
        /// </summary>
        static readonly float[] CandidateAngles = { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 140f, -140f, 180f };

        // 先按 arriveOffset 原距离试一圈角度，再试更近、更远的距离。
        static readonly float[] CandidateDistanceScales = { 1f, 0.6f, 1.35f };

        /// <summary>
        /// The same object is passed to both SetSkillOverride and UnsetSkillOverride, so the
        /// override added here is the one removed later.
        /// </summary>
        static readonly object OverrideSource = new object(); // 技能覆盖的来源 token

        /// <summary>
        /// Starts far in the past so the first rush always passes the one-second log throttle in
        /// TeleportAndStrike.
        /// </summary>
        static float _lastRushLogTime = -999f;

        // 服务端：每个攻击者最近一次裂片之风命中的敌人
        sealed class HitRecord
        {
            /// <summary>
            /// Last enemy hit by this attacker's blade or wind; ServerTarget returns it while it is
            /// still alive.
            /// </summary>
            public CharacterBody Victim;
            /// <summary>
            /// Time.time of that hit.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Keyed by attacker instance ID; written on every matching hit, read by ServerTarget, and
        /// removed by Tick once the cast gap has passed without the buff.
        /// </summary>
        static readonly Dictionary<int, HitRecord> LastHit = new Dictionary<int, HitRecord>();

        // 服务端：本次施法窗口状态（见 WindowState）
        sealed class WindowState
        {
            /// <summary>
            /// Set by OnRushEnter; stops further window buffs for the same cast until a gap longer
            /// than CastGapSeconds resets it in DamagePrefix.
            /// </summary>
            public bool Used;
            /// <summary>
            /// Ensures TryFindDestination runs once per cast instead of on every hit; its outcome
            /// is cached in DestSafe and Destination.
            /// </summary>
            public bool DestChecked;
            public bool DestSafe;
            /// <summary>
            /// Cached result of the first check; TeleportAndStrike computes its own destination
            /// again at press time.
            /// </summary>
            public Vector3 Destination;
            /// <summary>
            /// Guards SaveCooldown so only the first save of a window is kept; RestoreCooldown
            /// clears it after writing the values back.
            /// </summary>
            public bool HasSave;
            /// <summary>
            /// Special's stock at save time, written back by RestoreCooldown.
            /// </summary>
            public int SavedStock;
            /// <summary>
            /// Special's recharge stopwatch at save time.
            /// </summary>
            public float SavedStopwatch;
            /// <summary>
            /// Time.time of the save, used to add the time spent under the override back to the
            /// stopwatch.
            /// </summary>
            public float SavedTime;
            public float WindowStart = -999f;   // 本次施法首次命中的 Time.time（窗口 = WindowStart 起 WindowSeconds）
            public float LastHitTime = -999f;   // 本次施法最近一次命中的 Time.time（间隔 > castGapSeconds 则断开）
        }

        // 服务端：每攻击者一份施法窗口状态（跨施法延续，靠 CastGapSeconds 断开）
        static readonly Dictionary<int, WindowState> Windows = new Dictionary<int, WindowState>();

        // 本次施法已消耗追击的攻击者
        static readonly HashSet<int> Consumed = new HashSet<int>();

        // 服务端：本次施法里记录的「裂片之风自己的位置」。
        // ToLandingPoint 开启时，追击就传送到这个位置（裂片之风的落点）；风场命中总会覆盖它，刀刃命中只在还没有记录时写入；
        // 开新施法 / 追击执行后清除。
        static readonly Dictionary<int, Vector3> LandingPoints = new Dictionary<int, Vector3>();

        // 客户端图标（优先用自制的裂片之风追击图标，缺失时为 null）
        static Sprite _icon;

        // R2API 内容
        internal static BuffDef WindowBuff;
        /// <summary>
        /// Shared rush skill definition installed as a Replacement override on the special slot.
        /// </summary>
        static SkillDef _rushSkillDef;
        /// <summary>
        /// Either flag stops CreateContent from running again, so a failed creation is never
        /// retried.
        /// </summary>
        static bool _contentCreated;
        static bool _contentFailed;
        /// <summary>
        /// One-time log guards; none of them is reset, so each message appears at most once per
        /// session.
        /// </summary>
        static bool _patchedLogged;
        static bool _noSafeSpotLogged;
        static bool _forcedSecondaryLogged;
        static bool _lastUsedLandingPoint;   // 最近一次落点计算是否用了「裂片之风落点」（仅用于日志）
        static bool _skipStockDeduct;         // 强制打 M2 时要求本次 DeductStock 不扣层（见 DeductStockPrefix）

        /// <summary>
        /// Binds every entry under Section; the getters below substitute defaults when an entry is
        /// null or out of range, so Init is needed only for user settings to take effect.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "MercEvisRushEnabled", true,
                "是否启用「裂片之风」的命中追击窗口：命中敌人后 0.5 秒内可再按一次 R，\n传送到「裂片之风的落点」、获得 0.5 秒无敌并自动打出一发当前 M2。");
            _windowSeconds = cfg.Bind(Section, "MercEvisRushWindowSeconds", 0.5f,
                "命中后「可再次按下」的窗口时长（秒）。窗口结束时技能恢复原图标并继续原冷却。");
            _castGapSeconds = cfg.Bind(Section, "MercEvisRushCastGapSeconds", 1.5f,
                "一次「裂片之风」只给一次追击机会：距上一次刀刃 / 风场命中超过这个时长（秒），\n才算新的一次施法。窗口时长从本次施法的「首次命中」起算，之后的连续命中不会再延长。");
            _invulnSeconds = cfg.Bind(Section, "MercEvisRushInvulnSeconds", 0.5f,
                "传送落地后的无敌时长（秒）。");
            _toLandingPoint = cfg.Bind(Section, "MercEvisRushTeleportToLandingPoint", true,
                "追击传送到哪儿：true = 传送到「裂片之风的落点」（刀刃 / 风场所在的位置，\n也就是你扔出裂片之风后刀刃落下的那个点）；false = 传送到被命中敌人的身边（旧行为）。\n落点站不住（比如正好卡在地形里）时，两种模式都会在附近小范围找一个安全点。");
            _arriveOffset = cfg.Bind(Section, "MercEvisRushArriveOffset", 1.5f,
                "传送落点与目标之间的距离（米）。\n仅当 MercEvisRushTeleportToLandingPoint = false（传送到敌人身边）时生效。");
            _arriveLift = cfg.Bind(Section, "MercEvisRushArriveLift", 0.5f,
                "传送落点在地面基础上额外抬高的距离（米）：抬高一点点再落地，\n避免脚底陷进地面 / 斜坡 / 台阶里被卡住。0 = 紧贴地面落点（旧行为）。");
            _searchRadius = cfg.Bind(Section, "MercEvisRushViewSearchRadius", 40f,
                "客户端对准视角时，搜索「附近的敌人」的半径（米）。");
            _safeTeleport = cfg.Bind(Section, "MercEvisRushSafeTeleport", true,
                "传送前是否做落点安全检查：对落点 / 其周围采样多个候选点并做胶囊体碰撞检测，\n找不到「不会卡进地形」的落点时，本次追击窗口不开启（R 保持原样、按不下去）。\ntrue = 绝不卡进地形；false = 沿用旧版（只算一个落点，可能卡进地形）。");
            _forceSecondary = cfg.Bind(Section, "MercEvisRushForceSecondaryOnCooldown", true,
                "M2 还在冷却（层数没回满）时，追击是否仍然强制打出一发 M2。\ntrue = 临时补够层数让 M2 打出来，打完把层数 / 冷却进度原样还回去（等于白送一发）；\nfalse = 沿用旧版（M2 冷却没好就只传送、不打 M2）。");
        }

        /// <summary>
        /// Returns an empty string when disabled or before Init, otherwise a bracketed one-line
        /// description with a leading space, built from the same clamped getters the feature itself
        /// reads.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return "";
            return " [裂片之风追击:窗口 " + WindowSeconds().ToString("0.##") + " 秒"
                   + " / 无敌 " + InvulnSeconds().ToString("0.##") + " 秒"
                   + " / 落点" + (SafeTeleportEnabled() ? "安全校验" : "原版")
                   + " / 传送至" + (ToLandingPoint() ? "裂片之风落点" : "敌人身边")
                   + " / M2" + (ForceSecondaryOnCooldown() ? "冷却也可发动" : "需就绪") + "]";
        }

        // =====================================================================
        //  R2API 内容
        // =====================================================================

        public static void CreateContent()
        {
            // Makes creation idempotent and stops any retry after a failure.
            if (_contentCreated || _contentFailed) return;
            try
            {
                // Loaded first so the buff and the skill can both reference the sprite; it may
                // remain null.
                LoadIcon();

                // The buff is used only as a server-driven timer: Tick shows the rush skill while
                // the body has it, and isHidden keeps it out of the buff bar.
                WindowBuff = ScriptableObject.CreateInstance<BuffDef>();
                WindowBuff.name = "SparkleMercEvisRushWindow";
                WindowBuff.canStack = false;
                WindowBuff.isDebuff = false;
                WindowBuff.isCooldown = true;
                WindowBuff.isHidden = true;     // 不在 buff 栏显示
                WindowBuff.buffColor = new Color(1f, 0.45f, 0.55f);
                WindowBuff.iconSprite = _icon;
                ContentAddition.AddBuffDef(WindowBuff);

                bool rushStateAdded;
                // Registers the rush state type so the skill's activationState can point at it; a
                // false rushStateAdded is reported as already registered.
                SerializableEntityStateType rushStateType = ContentAddition.AddEntityState(typeof(MercEvisRushState), out rushStateAdded);

                _rushSkillDef = ScriptableObject.CreateInstance<SkillDef>();
                _rushSkillDef.skillName = "SparkleMercEvisRush";
                _rushSkillDef.skillNameToken = SpecialToken;
                _rushSkillDef.skillDescriptionToken = "MERC_SPECIAL_ALT1_DESCRIPTION";
                _rushSkillDef.icon = _icon;
                _rushSkillDef.activationStateMachineName = "Special"; // 默认与 baseSkill 一致，Tick 里再用 baseSkill 覆盖
                _rushSkillDef.activationState = rushStateType;
                _rushSkillDef.interruptPriority = InterruptPriority.PrioritySkill;
                // Zero recharge, zero required stock and zero consumed stock let the rush fire
                // whenever the override is in place; Tick also raises the slot's stock to at least
                // 1.
                _rushSkillDef.baseRechargeInterval = 0f;
                _rushSkillDef.baseMaxStock = 1;
                _rushSkillDef.rechargeStock = 1;
                _rushSkillDef.requiredStock = 0;            // 为 0，避免层数检查挡住追击
                _rushSkillDef.stockToConsume = 0;
                _rushSkillDef.beginSkillCooldownOnSkillEnd = false;
                _rushSkillDef.cancelSprintingOnActivation = false;
                _rushSkillDef.isCombatSkill = true;
                _rushSkillDef.mustKeyPress = true;          // 不自动施放
                _rushSkillDef.hideStockCount = true;        // 追击技能不显示剩余层数
                _rushSkillDef.hideCooldown = true;          // 追击技能不显示冷却读秒

                // Set only after every step succeeds; an exception sets _contentFailed instead,
                // and Tick stays inert because it checks _contentCreated.
                _contentCreated = true;
                Log(LogLevel.Message, "裂片之风追击内容已创建：窗口 buff「" + WindowBuff.name
                    + "」，追击技能「" + _rushSkillDef.skillName + "」（EntityState 注册 "
                    + (rushStateAdded ? "成功" : "已存在") + "）。");
            }
            catch (Exception ex)
            {
                _contentFailed = true;
                Log(LogLevel.Error, "裂片之风追击内容创建失败（功能不会生效）：" + ex);
            }
        }

        /// <summary>
        /// Looks up both targets by name through AccessTools, so a missing method only logs an
        /// error and leaves that part of the feature off.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // 命中记录 + 窗口开启：挂在 HealthComponent.TakeDamageProcess 上。
            MethodInfo takeDamageProcess = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (takeDamageProcess != null)
            {
                // DamagePrefix returns void, so Harmony always runs the original damage processing
                // after it.
                harmony.Patch(takeDamageProcess,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MercEvisRush), "DamagePrefix")));
                Log(LogLevel.Message, "补丁已挂载：HealthComponent.TakeDamageProcess <- MercEvisRush.DamagePrefix()（裂片之风命中记录 + 开启追击窗口）");
            }
            else
            {
                Log(LogLevel.Error, "裂片之风追击：找不到 HealthComponent.TakeDamageProcess，追击窗口不会开启。");
            }

            MethodInfo deductStock = AccessTools.Method(typeof(GenericSkill), "DeductStock");
            if (deductStock != null)
            {
                // DeductStockPrefix returns false only while _skipStockDeduct is set, which makes
                // Harmony skip the original DeductStock for that call.
                harmony.Patch(deductStock,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MercEvisRush), "DeductStockPrefix")));
                Log(LogLevel.Message, "补丁已挂载：GenericSkill.DeductStock <- MercEvisRush.DeductStockPrefix()（追击自动打出的 M2 不消耗层数）");
            }
            else
            {
                Log(LogLevel.Error, "裂片之风追击：找不到 GenericSkill.DeductStock，自动 M2 会扣层数。");
            }
        }

        // ---------------- 服务端：命中记录 + 开启窗口 -----------------

        public static void DamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            try
            {
                if (!NetworkServer.active) return;   // 窗口机制只在服务器跑
                if (!IsEnabled()) return;
                if (WindowBuff == null || __instance == null) return;

                GameObject inflictor = damageInfo.inflictor;
                if (inflictor == null) return;
                // Names are matched by ordinal prefix, so instantiated copies whose names carry a
                // suffix such as "(Clone)" still match.
                string inflictorName = inflictor.name;
                if (!inflictorName.StartsWith(BladeName, StringComparison.Ordinal)
                    && !inflictorName.StartsWith(WindName, StringComparison.Ordinal))
                {
                    return;      // 不是裂片之风的刀刃 / 风场
                }

                GameObject attackerGo = damageInfo.attacker;
                if (attackerGo == null) return;
                CharacterBody attacker = attackerGo.GetComponent<CharacterBody>();
                CharacterBody victim = __instance.body;
                // Hits from non-character attackers or on victims that are already dead are
                // ignored.
                if (attacker == null || !IsAlive(victim)) return;

                // Every dictionary in this class uses this same instance ID as its key.
                int aid = attacker.GetInstanceID();
                float now = Time.time;
                // Cast grouping example with defaults: hits at t = 10.0 and t = 11.2 are one cast
                // (gap 1.2 ≤ 1.5), while a hit at t = 13.0 (gap 1.8) starts a new one; LastHitTime
                // starts at -999, so the first hit always starts a cast.
                WindowState s = GetWindow(aid);

                // 「属于本次施法」：与这次施法的上一次裂片之风 / 风场命中间隔不超过 CastGapSeconds 秒。
                // 否则（首次施法、或距上一次已经超过 CastGapSeconds）就开一次全新追击窗口。
                if (now - s.LastHitTime > CastGapSeconds())
                {
                    // 窗口从「这次裂片之风施法的首次命中」开始算。
                    s.WindowStart = now;
                    // A new cast clears the used flag, the cooldown save guard and the cached
                    // destination check, and drops the old landing point, so everything below is
                    // recomputed for this cast.
                    s.Used = false;
                    s.HasSave = false;
                    s.DestChecked = false;
                    s.DestSafe = false;
                    LandingPoints.Remove(aid);
                }

                bool isWind = inflictorName.StartsWith(WindName, StringComparison.Ordinal);
                // 风场命中总是更新落点；刀刃命中只在还没有记录落点时写入。
                if (isWind || !LandingPoints.ContainsKey(aid))
                {
                    // The projectile's position at hit time becomes the anchor that
                    // TryFindDestinationAt searches around.
                    LandingPoints[aid] = inflictor.transform.position;
                }

                // Updated even after the rush was used, so ongoing hits keep extending the cast
                // gap and keep the recorded victim current.
                s.LastHitTime = now;
                LastHit[aid] = new HitRecord { Victim = victim, Time = now };   // 供 ServerTarget 选目标

                if (s.Used) return;      // 本次施法已使用过追击

                // 窗口从首次命中起算，之后的连续命中不延长
                float remaining = WindowSeconds() - (now - s.WindowStart);
                // Example: WindowSeconds 0.5 and WindowStart 10.0; a hit at 10.3 leaves 0.2 s, a
                // hit at 10.6 gives -0.1 and adds no buff.
                if (remaining <= 0f) return;

                // Safety is evaluated once per cast, at the first hit that still has window time
                // left; later hits reuse DestSafe.
                if (!s.DestChecked)
                {
                    s.DestSafe = TryFindDestination(attacker, victim, out s.Destination);
                    s.DestChecked = true;
                    if (!s.DestSafe && !_noSafeSpotLogged)
                    {
                        _noSafeSpotLogged = true;
                        // Used only for the message; TryGetLandingPoint overwrites it when a
                        // landing point is recorded.
                        Vector3 landingIfAny = Vector3.zero;
                        Log(LogLevel.Message, "裂片之风追击：" + ((ToLandingPoint() && TryGetLandingPoint(attacker, out landingIfAny))
                            ? "裂片之风落点「" + Fmt(landingIfAny) + "」" : "目标「" + victim.name + "」")
                            + "周围找不到安全落点（会被地形卡住），本次不开追击窗口（R 保持原样、按不下去）。");
                    }
                }

                // With no safe spot the buff is never added, so Tick never swaps in the rush skill
                // for this cast.
                if (!s.DestSafe) return;
                // Saved before the buff appears so the pre-override stock and stopwatch are
                // captured; SaveCooldown does nothing if a save is already held or the override is
                // already installed.
                SaveCooldown(attacker, s);
                // Each hit requests a duration ending at WindowStart + WindowSeconds, so later
                // hits in the same cast aim at the same end time rather than a fresh full window.
                attacker.AddTimedBuff(WindowBuff, remaining);

                if (!_patchedLogged)
                {
                    _patchedLogged = true;
                    Log(LogLevel.Message, "裂片之风追击窗口已开启（首次）：命中「" + victim.name + "」，窗口 "
                        + WindowSeconds().ToString("0.##") + " 秒。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so a failure here cannot interrupt the damage being
                // processed.
                Log(LogLevel.Warning, "裂片之风命中记录异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------- 客户端：技能排布 -----------------

        public static void Tick()
        {
            // Does nothing until content exists; the body handled is the one the first local
            // user's camera follows, so with no local user LocalBody returns null and Tick stops
            // there.
            if (!_contentCreated || !IsEnabled() || WindowBuff == null || _rushSkillDef == null) return;
            try
            {
                CharacterBody body = LocalBody();
                if (body == null || body.skillLocator == null) return;
                GenericSkill special = body.skillLocator.special;
                // Only a special whose base skill carries SpecialToken is ever overridden.
                if (special == null || !IsSlicingWinds(special)) return;   // 只处理「裂片之风」

                bool buffActive = body.HasBuff(WindowBuff);
                int id = body.GetInstanceID();
                // Outside the window: clear the consumed mark so a later window can show the rush
                // again, and once the cast gap has passed, drop this body's window state and hit
                // record.
                if (!buffActive)
                {
                    Consumed.Remove(id);
                    WindowState st;
                    if (Windows.TryGetValue(id, out st) && Time.time - st.LastHitTime > CastGapSeconds())
                    {
                        Windows.Remove(id);
                        LastHit.Remove(id);
                    }
                }

                // True only while the rush skill is what the slot currently runs.
                bool replaced = special.skillDef == _rushSkillDef;
                // 窗口 buff 在、本次还没用过追击时才换上追击技能
                bool showRush = buffActive && !Consumed.Contains(id);

                if (showRush && !replaced)
                {
                    // Copies the base skill's state machine name into the shared rush definition
                    // so the rush state runs on the same machine; the last handled body decides
                    // the value.
                    if (special.baseSkill != null && !string.IsNullOrEmpty(special.baseSkill.activationStateMachineName))
                        _rushSkillDef.activationStateMachineName = special.baseSkill.activationStateMachineName;
                    // Backs up stock and stopwatch here as well, because DamagePrefix returns
                    // early where NetworkServer.active is false.
                    SaveCooldown(body, GetWindow(id));
                    special.SetSkillOverride(OverrideSource, _rushSkillDef, GenericSkill.SkillOverridePriority.Replacement);
                    // Applied after the override so the rush slot has a stock to press;
                    // RestoreCooldown later writes back the saved value.
                    if (special.stock < 1) special.stock = 1;
                }
                else if (!showRush && replaced)
                {
                    // Buff gone or rush already consumed: remove the override and restore the
                    // cooldown.
                    ReleaseOverride(body);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "裂片之风追击窗口刷新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------- 追击技能进入（EntityState.OnEnter）-----------------

        internal static void OnRushEnter(CharacterBody body)
        {
            try
            {
                if (body == null) return;

                // Marking the body consumed first keeps Tick from reinstalling the override on the
                // next frame while the buff may still be present.
                int id = body.GetInstanceID();
                Consumed.Add(id);
                WindowState st = GetWindow(id);
                st.Used = true;   // 防止按住 R 反复触发（Tick 与 DamagePrefix 都会检查）
                // Only the server removes the buff.
                if (NetworkServer.active && WindowBuff != null)
                    body.RemoveBuff(WindowBuff);
                // Released before teleporting so the special's stock and recharge progress are
                // restored right away.
                ReleaseOverride(body);

                // 服务端用命中记录选目标，客户端找附近最近的敌人
                CharacterBody target = NetworkServer.active ? ServerTarget(body) : LocalNearestEnemy(body);

                // 服务端：传送 + 无敌 + 自动 M2
                if (NetworkServer.active)
                {
                    // Teleport, invincibility and the forced secondary run only where
                    // NetworkServer.active is true.
                    TeleportAndStrike(body, target);
                }

                LandingPoints.Remove(id);  // 本次施法已消耗，清掉记录的裂片之风落点

                // 有控制权的一端：把视角拉向目标
                if (body.hasAuthority)
                {
                    // Runs where the body has authority; AimAt additionally requires the local
                    // camera to be following this body.
                    AimAt(body, target);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "裂片之风追击执行异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------- 服务端：移动 + 强制 M2 ----------------

        static void TeleportAndStrike(CharacterBody body, CharacterBody target)
        {
            // A dead or missing target cancels the whole rush: no teleport, no invincibility, no
            // secondary.
            if (!IsAlive(target))
            {
                return;
            }

            Vector3 destination;
            // Computed again at press time instead of reusing WindowState.Destination, since the
            // target and the recorded landing point may have changed since the first hit.
            if (!TryFindDestination(body, target, out destination))
            {
                // 按下时重算落点失败，按「没找到就不传」处理
                if (!_noSafeSpotLogged)
                {
                    _noSafeSpotLogged = true;
                    Log(LogLevel.Message, "裂片之风追击：按下时目标「" + target.name + "」周围已无安全落点，本次追击取消（不传送、不发动 M2）。");
                }
                return;
            }

            Vector3 from = body.transform.position;      // 传送前位置

            // 无论开关如何都走官方传送入口；SafeTeleport 开启时再做一次严格重叠校验。
            TeleportHelper.TeleportBody(body, destination);
            // The strict check uses the full radius and the body's actual position after the
            // teleport, catching overlaps that the shrunken IsFree probe allowed.
            if (SafeTeleportEnabled() && !IsFreeStrict(body, body.transform.position))
            {
                // 最终落点仍与地形重叠：就地就近挪一小段到空处；
                // 还是没找到空处就整个追击取消，退回传送前的位置
                Vector3 escaped;
                // Success moves the body a second time; failure moves it back to the start and
                // returns before invincibility and the secondary.
                if (TryEscape(body, out escaped))
                {
                    TeleportHelper.TeleportBody(body, escaped);
                    Log(LogLevel.Message, "裂片之风追击：落点与地形重叠，已就地挪到安全点（"
                        + Fmt(destination) + " → " + Fmt(escaped) + "）。");
                }
                else
                {
                    TeleportHelper.TeleportBody(body, from);
                    Log(LogLevel.Message, "裂片之风追击：落点「" + Fmt(destination) + "」周围都被地形挡住，已回退到传送前的位置并取消本次追击（不发动 M2）。");
                    return;
                }
            }

            // 记录追击传送到了哪（节流：每秒最多 1 条）
            if (Time.time - _lastRushLogTime > 1f)
            {
                _lastRushLogTime = Time.time;
                Vector3 landingPoint = Vector3.zero;
                // _lastUsedLandingPoint reflects the TryFindDestination call above, so the message
                // states whether the landing point or the target served as the anchor.
                bool hasLanding = ToLandingPoint() && TryGetLandingPoint(body, out landingPoint);
                string origin;
                if (_lastUsedLandingPoint) origin = "裂片之风落点 " + Fmt(landingPoint);
                else if (hasLanding) origin = "落点 " + Fmt(landingPoint)
                    + " 站不住，已退回目标「" + target.name + "」脚下 " + Fmt(target.footPosition);
                else origin = "目标「" + target.name + "」脚下 " + Fmt(target.footPosition) + "（本次没记录到裂片之风落点）";
                Log(LogLevel.Message, "裂片之风追击：" + origin + " → 落点 " + Fmt(destination) + "（追击前位置 " + Fmt(from) + "）。");
            }

            // 无敌
            float invuln = InvulnSeconds();
            // A setting of 0 skips invincibility; negative values were already replaced by the 0.5
            // default in InvulnSeconds.
            if (invuln > 0f)
            {
                // Timed buff, so the immunity ends by itself after invuln seconds.
                body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, invuln);
            }

            // 自动打出一发不消耗层数的 M2
            CastSecondaryWithoutStock(body);
        }

        // ---------------- 服务端：强制施放不消耗层数的一发 M2 ----------------
        //
        // 以原版 ExecuteIfReady 为唯一入口，只在外面包一层 `_skipStockDeduct`（DeductStockPrefix 挂在
        // GenericSkill.DeductStock 上）挡掉层数扣减。M2 仍在冷却且 ForceSecondaryOnCooldown 开启时，
        // 临时补够层数再施放，施放后把层数与冷却进度原样还原。
        internal static void CastSecondaryWithoutStock(CharacterBody body)
        {
            // Does nothing for bodies without a skill locator or without a secondary skill
            // definition.
            if (body == null || body.skillLocator == null) return;
            GenericSkill sk = body.skillLocator.secondary;
            if (sk == null || sk.skillDef == null) return;

            int need = sk.skillDef.requiredStock;
            // A requiredStock of 0 is still treated as 1, so need is never below 1.
            if (need < 1) need = 1;
            // Example: stock 0 and requiredStock 1 with forcing on give notReady true and a
            // temporary stock of 1; with forcing off, ExecuteIfReady sees the real stock and the
            // secondary may not fire.
            bool notReady = sk.stock < need && ForceSecondaryOnCooldown();

            int savedStock = sk.stock;
            float savedStopwatch = sk.rechargeStopwatch;
            // The previous flag is restored instead of writing false, so a nested call cannot
            // clear a flag that an outer call set.
            bool savedSkip = _skipStockDeduct;
            _skipStockDeduct = true;            // DeductStockPrefix 用：本次施放期间的 DeductStock 调用全部跳过
            try
            {
                if (notReady)
                {
                    // 临时补够层数让 M2 通过就绪检查；之后立刻还原
                    sk.stock = need;
                }
                // Every DeductStock reached during this call is skipped by the prefix, so even a
                // ready secondary keeps its stock.
                sk.ExecuteIfReady();
                if (notReady && !_forcedSecondaryLogged)
                {
                    _forcedSecondaryLogged = true;
                    Log(LogLevel.Message, "裂片之风追击：M2 冷却中（层数 " + savedStock + " / 需要 " + need + "），已临时补层数强制发动，发动后层数与冷却进度原样还原。");
                }
            }
            finally
            {
                // The finally block restores stock and stopwatch even if execution throws, leaving
                // the cooldown exactly as it was before the forced shot.
                if (notReady)
                {
                    sk.stock = savedStock;
                    sk.rechargeStopwatch = savedStopwatch;
                }
                _skipStockDeduct = savedSkip;
            }
        }

        // ---------------- 客户端：对准目标 ----------------

        // 把本地玩家的摄像机扭向目标的身体中心，等价于手动转头：
        // 通过反射调用相机实例数据的 SetPitchYawFromLookVector。
        static void AimAt(CharacterBody body, CharacterBody target)
        {
            if (target == null) return;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Only the first local user's camera is turned, and only when it is following this
            // body.
            if (user == null || user.cameraRigController == null || user.cameraRigController.targetBody != body) return;

            Vector3 lookDir = target.corePosition - body.corePosition;
            // When the two core positions nearly coincide there is no usable direction, so the
            // camera is left alone.
            if (lookDir.sqrMagnitude < 0.0001f) return;

            object instanceData = CameraModePlayerBasic.playerBasic.DebugGetInstanceData(user.cameraRigController);
            if (instanceData == null) return;

            // Looked up by name on the runtime type on every call; if it is missing, nothing
            // happens.
            MethodInfo setter = AccessTools.Method(instanceData.GetType(), "SetPitchYawFromLookVector");
            if (setter != null) setter.Invoke(instanceData, new object[] { lookDir });
        }

        // =====================================================================
        //  落点计算
        // =====================================================================

        // ToLandingPoint 开启且记录了裂片之风落点时优先用它；否则在目标身边找候选点。
        static bool TryFindDestination(CharacterBody body, CharacterBody target, out Vector3 destination)
        {
            // Outputs are reset first so every early false leaves destination at zero and the log
            // flag off.
            destination = Vector3.zero;
            _lastUsedLandingPoint = false;
            if (body == null) return false;

            Vector3 landing;
            // Falls through to the target search when the option is off, when nothing is recorded,
            // or when no free spot exists around the landing point.
            if (ToLandingPoint() && TryGetLandingPoint(body, out landing) && TryFindDestinationAt(body, landing, out destination))
            {
                _lastUsedLandingPoint = true;
                return true;
            }

            // The target search needs a living target.
            if (!IsAlive(target)) return false;

            Vector3 victimFoot = target.footPosition;
            // The base direction points horizontally from the victim toward the attacker, so the
            // first candidate lies on the attacker's side.
            Vector3 dir = body.footPosition - victimFoot;
            dir.y = 0f;
            // If both feet coincide horizontally, use the attacker's backward direction, and if
            // that is also vertical, world forward.
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = -body.transform.forward;
                dir.y = 0f;
            }
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();

            float offset = ArriveOffset();
            // Without safe teleport, a single legacy point is returned as success with no overlap
            // check.
            if (!SafeTeleportEnabled())
            {
                destination = LegacyDestination(victimFoot, dir, offset);
                return true;
            }

            float lift = ArriveLift();
            // 第一轮只接受探到地面的候选点，第二轮也接受悬空的候选点
            for (int pass = 0; pass < 2; pass++)
            {
                // Order is pass, then distance scale, then angle. With offset 1.5, pass 0 tries
                // ten angles at 1.5 m, then at 0.9 m, then at 2.025 m, accepting only grounded
                // points; pass 1 repeats all thirty and also accepts points where no ground was
                // found.
                for (int d = 0; d < CandidateDistanceScales.Length; d++)
                {
                    float distance = offset * CandidateDistanceScales[d];
                    for (int a = 0; a < CandidateAngles.Length; a++)
                    {
                        Vector3 rotated = Quaternion.AngleAxis(CandidateAngles[a], Vector3.up) * dir;
                        Vector3 candidate = victimFoot + rotated * distance;
                        Vector3 ground;
                        bool grounded = ProbeGround(candidate, out ground);
                        if (pass == 0 && !grounded) continue;
                        // A candidate without ground keeps the victim's foot height.
                        Vector3 foot = grounded ? ground : candidate;
                        if (IsFree(body, foot))
                        {
                            // Lift is added after the overlap test, so the returned point sits
                            // lift metres above the foot position that was checked.
                            destination = foot + Vector3.up * lift;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false and a zero vector when nothing is recorded; records stay in LandingPoints
        /// until a new cast starts or the rush clears them.
        /// </summary>
        static bool TryGetLandingPoint(CharacterBody body, out Vector3 landing)
        {
            landing = Vector3.zero;
            return body != null && LandingPoints.TryGetValue(body.GetInstanceID(), out landing);
        }

        // 以裂片之风落点为锚点找落点：先试锚点下方地面、再试锚点本身，最后按 EscapeSides 的距离绕圈找。
        static bool TryFindDestinationAt(CharacterBody body, Vector3 anchor, out Vector3 destination)
        {
            destination = Vector3.zero;
            if (body == null) return false;

            // Legacy mode snaps the anchor to the ground when found, otherwise keeps it, always
            // succeeds and adds no lift.
            if (!SafeTeleportEnabled())
            {
                Vector3 legacyGround;
                destination = ProbeGround(anchor, out legacyGround) ? legacyGround : anchor;
                return true;
            }

            float lift = ArriveLift();
            Vector3 ground;
            // Tries the ground below the anchor first, then the anchor at its own height.
            if (ProbeGround(anchor, out ground) && IsFree(body, ground))
            {
                destination = ground + Vector3.up * lift;
                return true;
            }
            if (IsFree(body, anchor))
            {
                destination = anchor + Vector3.up * lift;
                return true;
            }

            // Index 1 skips the zero distance already tried above; five rings of ten angles give
            // up to fifty candidates, nearest ring first.
            for (int side = 1; side < EscapeSides.Length; side++)
            {
                for (int a = 0; a < CandidateAngles.Length; a++)
                {
                    // Directions are fixed world angles measured from Vector3.forward, unlike the
                    // target search, which rotates from the attacker direction.
                    Vector3 dir = Quaternion.AngleAxis(CandidateAngles[a], Vector3.up) * Vector3.forward;
                    Vector3 candidate = anchor + dir * EscapeSides[side];
                    Vector3 candidateGround;
                    Vector3 foot = ProbeGround(candidate, out candidateGround) ? candidateGround : candidate;
                    if (IsFree(body, foot))
                    {
                        destination = foot + Vector3.up * lift;
                        return true;
                    }
                }
            }
            return false;
        }

        // 旧版落点：目标脚下沿方向偏移 offset，再向下探一次地面
        static Vector3 LegacyDestination(Vector3 victimFoot, Vector3 dir, float offset)
        {
            // Same ray as ProbeGround; if nothing is hit, the unsnapped point is returned.
            Vector3 point = victimFoot + dir * offset;
            RaycastHit hit;
            if (Physics.Raycast(point + Vector3.up * GroundProbeUp, Vector3.down, out hit, GroundProbeUp + GroundProbeDown, LayerIndex.world.mask))
            {
                point = hit.point;
            }
            return point;
        }

        /// <summary>
        /// On a world-layer hit along the 15 m downward ray, returns true with the hit point;
        /// otherwise ground stays equal to from and false is returned, and callers use that value
        /// as their fallback.
        /// </summary>
        static bool ProbeGround(Vector3 from, out Vector3 ground)
        {
            ground = from;
            RaycastHit hit;
            if (Physics.Raycast(from + Vector3.up * GroundProbeUp, Vector3.down, out hit, GroundProbeUp + GroundProbeDown, LayerIndex.world.mask))
            {
                ground = hit.point;
                return true;
            }
            return false;
        }

        // 候选点检查：略缩小的胶囊体不与地形重叠
        static bool IsFree(CharacterBody body, Vector3 footPosition)
        {
            // Missing or degenerate body dimensions fall back to radius 0.5 and height 2.
            float radius = body != null ? body.radius : 0.5f;
            float height = body != null ? body.height : 2f;
            if (radius <= ProbeSkin) radius = 0.5f;
            if (height <= 0.2f) height = 2f;

            // Example with radius 0.5 and height 2: probeRadius 0.45, bottom centre at foot + 0.5,
            // top centre at foot + max(0.6, 1.5) = 1.5, so the capsule spans 0.05 to 1.95 above
            // the foot.
            float probeRadius = radius * ProbeShrink;
            Vector3 bottom = footPosition + Vector3.up * (probeRadius + ProbeSkin);
            Vector3 top = footPosition + Vector3.up * Mathf.Max(probeRadius + ProbeSkin + 0.1f, height - probeRadius - ProbeSkin);
            // Only the world layer counts and triggers are ignored, so characters and trigger
            // volumes never block a candidate.
            return !Physics.CheckCapsule(bottom, top, probeRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // 传送后的严格检查：胶囊体不缩小
        static bool IsFreeStrict(CharacterBody body, Vector3 footPosition)
        {
            float radius = body != null ? body.radius : 0.5f;
            float height = body != null ? body.height : 2f;
            if (radius <= ProbeSkin) radius = 0.5f;
            if (height <= 0.2f) height = 2f;

            // Example with radius 0.5 and height 2: bottom centre at foot + 0.52, top centre at
            // foot + max(0.62, 1.48) = 1.48, so the full-radius capsule spans 0.02 to 1.98 above
            // the foot.
            Vector3 bottom = footPosition + Vector3.up * (radius + StrictSkin);
            Vector3 top = footPosition + Vector3.up * Mathf.Max(radius + StrictSkin + 0.1f, height - radius - StrictSkin);
            return !Physics.CheckCapsule(bottom, top, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // 从当前位置向上、向四周（每 45°）逐步试探，找第一个不与地形重叠的点
        static bool TryEscape(CharacterBody body, out Vector3 escaped)
        {
            // Searches from the body's current position, which TeleportAndStrike calls right after
            // the first teleport.
            Vector3 origin = body != null ? body.transform.position : Vector3.zero;
            escaped = origin;
            if (body == null) return false;

            foreach (float up in EscapeLifts)
            {
                foreach (float side in EscapeSides)
                {
                    // Side 0 needs one straight-up candidate, other distances try eight directions
                    // 45° apart: 6 lifts × (1 + 5 × 8) = 246 candidates, lowest lift first, and
                    // the unlifted position itself is never tried.
                    int steps = side <= 0f ? 1 : 8;
                    for (int step = 0; step < steps; step++)
                    {
                        Vector3 sideOffset = side <= 0f
                            ? Vector3.zero
                            : Quaternion.AngleAxis(step * 45f, Vector3.up) * Vector3.forward * side;
                        Vector3 candidate = origin + Vector3.up * up + sideOffset;
                        if (IsFreeStrict(body, candidate))
                        {
                            escaped = candidate;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // ---------------- 附近最近的敌人 ----------------

        // 以玩家身体中心为原点、SearchRadius 为半径（不限角度、不要求视线），取距离最近的活着的敌人。
        static CharacterBody LocalNearestEnemy(CharacterBody body)
        {
            if (body == null) return null;
            // The 360° angle filter and the disabled line-of-sight check make this a distance
            // query around the core position; the search direction does not narrow the results.
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = body.corePosition;
            search.searchDirection = body.transform.forward;
            search.maxDistanceFilter = SearchRadius();
            search.maxAngleFilter = 360f;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.filterByLoS = false;
            // Enemy teams are derived from the body's own team, so allies are excluded.
            search.teamMaskFilter = TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(body.gameObject));
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                // Results are sorted by distance, so the first live body found is the closest.
                if (hurtBox == null || !IsAlive(hurtBox.healthComponent.body)) continue;
                return hurtBox.healthComponent.body;     // 范围内最近
            }
            return null;                                 // 范围内没有，由调用方处理
        }

        // =====================================================================
        //  追击窗口管理
        // =====================================================================

        // 服务端目标查询：裂片之风命中记录里的敌人；没有命中记录才退回最近敌人
        static CharacterBody ServerTarget(CharacterBody body)
        {
            // Prefers the last victim DamagePrefix recorded for this attacker, even if a closer
            // enemy exists; a dead or absent record falls back to the nearest enemy within
            // SearchRadius.
            HitRecord rec;
            if (LastHit.TryGetValue(body.GetInstanceID(), out rec) && IsAlive(rec.Victim))
                return rec.Victim;
            return LocalNearestEnemy(body);
        }

        // 撤掉技能覆盖（若仍是自己这一份）并恢复冷却状态
        static void ReleaseOverride(CharacterBody body)
        {
            if (body == null || body.skillLocator == null || body.skillLocator.special == null || _rushSkillDef == null)
            {
                return;
            }

            GenericSkill sk = body.skillLocator.special;
            // If a different skill is active, nothing is removed or restored and the saved values
            // stay in place.
            if (sk.skillDef != _rushSkillDef)
            {
                return;
            }

            // Removes the override using the same source and priority that Tick used to add it.
            sk.UnsetSkillOverride(OverrideSource, _rushSkillDef, GenericSkill.SkillOverridePriority.Replacement);
            RestoreCooldown(body, sk);
        }

        /// <summary>
        /// Creates and stores a fresh state on first access so callers never get null; its -999
        /// times make the first hit start a cast.
        /// </summary>
        static WindowState GetWindow(int id)
        {
            WindowState s;
            if (!Windows.TryGetValue(id, out s))
            {
                s = new WindowState();
                Windows[id] = s;
            }
            return s;
        }

        // 进入施法窗口时保存当前冷却数值。追击技能本身不消耗层数、不累计 CD，
        // 因此返回旧 R 时只需还原 stock 并补上期间经过的时间。
        static void SaveCooldown(CharacterBody body, WindowState state)
        {
            if (state.HasSave) return;
            if (body == null || body.skillLocator == null) return;
            GenericSkill special = body.skillLocator.special;
            // Skipped while the rush override is active, because stock and stopwatch then belong
            // to the rush skill rather than the real special.
            if (special == null || special.skillDef == _rushSkillDef) return;
            state.SavedStock = special.stock;
            state.SavedStopwatch = special.rechargeStopwatch;
            state.SavedTime = Time.time;
            state.HasSave = true;
        }

        // 返回覆盖前的 R 后，还原层数并把冷却计时器加上覆盖期间经过的时间。
        static void RestoreCooldown(CharacterBody body, GenericSkill special)
        {
            WindowState state;
            // Without a held save there is nothing to write back.
            if (!Windows.TryGetValue(body.GetInstanceID(), out state) || !state.HasSave) return;
            // Example: stopwatch 2.0 saved at t = 10 and restored at t = 10.4 gives 2.4, as if
            // recharge had continued; a negative elapsed is clamped to 0.
            float elapsed = Time.time - state.SavedTime;
            if (elapsed < 0f) elapsed = 0f;
            special.stock = state.SavedStock;
            special.rechargeStopwatch = state.SavedStopwatch + elapsed;
            state.HasSave = false;
        }

        // GenericSkill.DeductStock 前缀：强制 M2 期间跳过扣层
        public static bool DeductStockPrefix()
        {
            // True lets DeductStock run; false, while a forced secondary is executing, skips it.
            return !_skipStockDeduct;
        }

        // R 的基础技能是否为「裂片之风」
        static bool IsSlicingWinds(GenericSkill skill)
        {
            // Checks the base skill rather than the active one, so the special is still recognised
            // while the rush override is installed.
            SkillDef baseSkill = skill != null ? skill.baseSkill : null;
            return baseSkill != null && baseSkill.skillNameToken == SpecialToken;
        }

        // =====================================================================
        //  通用工具
        // =====================================================================

        static CharacterBody LocalBody()
        {
            // Returns whatever body the first local user's camera follows, or null without a local
            // user or camera.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null && user.cameraRigController != null ? user.cameraRigController.targetBody : null;
        }

        /// <summary>
        /// Each toggle counts as on while its entry is null, that is, before Init.
        /// </summary>
        static bool IsEnabled() { return _enabled == null || _enabled.Value; }
        internal static bool SafeTeleportEnabled() { return _safeTeleport == null || _safeTeleport.Value; }
        static bool ToLandingPoint() { return _toLandingPoint == null || _toLandingPoint.Value; }
        static bool ForceSecondaryOnCooldown() { return _forceSecondary == null || _forceSecondary.Value; }
        static bool IsAlive(CharacterBody body) { return body != null && body.healthComponent != null && body.healthComponent.alive; }

        /// <summary>
        /// Non-positive values fall back to the defaults; InvulnSeconds accepts 0, and ArriveLift
        /// clamps negatives to 0 instead of reverting.
        /// </summary>
        static float WindowSeconds() { float v = _windowSeconds != null ? _windowSeconds.Value : 0.5f; return v > 0f ? v : 0.5f; }
        static float CastGapSeconds() { float v = _castGapSeconds != null ? _castGapSeconds.Value : 1.5f; return v > 0f ? v : 1.5f; }
        static float InvulnSeconds() { float v = _invulnSeconds != null ? _invulnSeconds.Value : 0.5f; return v >= 0f ? v : 0.5f; }
        static float ArriveOffset()  { float v = _arriveOffset  != null ? _arriveOffset.Value  : 1.5f; return v > 0f ? v : 1.5f; }
        static float ArriveLift()    { return _arriveLift == null ? 0.5f : Mathf.Max(_arriveLift.Value, 0f); }
        static float SearchRadius()  { float v = _searchRadius  != null ? _searchRadius.Value  : 40f; return v > 0f ? v : 40f; }

        // 读插件目录里的「裂片之风追击图标」；没有就保持 null
        static void LoadIcon()
        {
            try
            {
                // The icon is read from mercEvisRushIcon.png next to the plugin assembly.
                string dir = Path.GetDirectoryName(typeof(MercEvisRush).Assembly.Location);
                string path = Path.Combine(dir, "mercEvisRushIcon.png");
                if (!File.Exists(path))
                {
                    Log(LogLevel.Warning, "找不到裂片之风追击图标：" + path);
                    return;
                }
                byte[] data = File.ReadAllBytes(path);
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(data))
                {
                    Log(LogLevel.Warning, "裂片之风追击图标解码失败：" + path);
                    return;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                // Sprite covers the whole texture with a centred pivot at 100 pixels per unit.
                _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                _icon.name = "texSparkleMercEvisRushIcon";
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "加载裂片之风追击图标异常：" + ex.Message);
            }
        }

        /// <summary>
        /// One decimal per axis, used only in log messages.
        /// </summary>
        static string Fmt(Vector3 v) { return "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0.0") + ")"; }

        /// <summary>
        /// Adds the prefix; messages are dropped silently until Init sets _log.
        /// </summary>
        static void Log(LogLevel level, string message) { if (_log != null) _log.Log(level, "[SelbeRio] " + message); }
    }
}
#pragma warning restore CS0618
