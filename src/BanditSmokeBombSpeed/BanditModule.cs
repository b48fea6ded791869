/*
 * Reworks the Bandit smoke-bomb cloak so that its speed bonus starts high and steps down over
 * time, its blast damage comes from config, and the body holds SmallArmorBoost while cloaked. Init
 * binds the settings, initializes and Harmony-patches the other Bandit tweaks, attaches postfixes
 * to StealthMode.OnEnter/OnExit that add and remove the armor buff on the server, and subscribes
 * OnGetStatCoefficients to RecalculateStatsAPI. Tick scans every body in CharacterBody's instance
 * list, records when each body's CloakSpeed began, and forces a stat recomputation whenever the
 * decay tier changes. The stat hook then turns the elapsed time into the current bonus. Both paths
 * share one per-body tracker dictionary, so Init has to run before either of them.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using EntityStates.Bandit2;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    internal class BanditModule
    {
        /// <summary>
        /// Besides naming the plugin in the load log, the GUID is the Harmony id under which every
        /// patch below is registered.
        /// </summary>
        public const string PluginGUID = "com.obbenor.rallatra.bandit";
        public const string PluginName = "SolraVio";
        public const string PluginVersion = "3.17.3";
        private ConfigFile Config;
        private ManualLogSource Logger;

        // 原版隐身自带的移速加成
        private const float VanillaBonus = 0.4f;

        // 衰减方式
        private const string ModeFlat = "Flat";
        /// <summary>
        /// CurrentBonus matches the mode name case-insensitively, and any value other than Relative
        /// falls back to flat decay.
        /// </summary>
        private const string ModeRelative = "Relative";

        // 配置项
        internal static ConfigEntry<float> InitialBonus;
        internal static ConfigEntry<float> DecayInterval;
        internal static ConfigEntry<float> DecayPerTick;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<string> DecayMode;
        internal static ConfigEntry<bool> OnlyAffectBandit;

        // 伤害系数（按「每段」计），每帧写入 StealthMode.blastAttackDamageCoefficient。
        // 眩晕来自 damageType 里的 Stun1s，不受这个值影响，所以可以设成 0（不造成伤害、但保留眩晕）。
        internal static ConfigEntry<float> SmokeBombDamageCoefficient;

        /// <summary>
        /// Must run before Tick or the stat hook, because the static config entries stay null until
        /// they are bound here. Each other tweak gets its Init call before its Patch call, and all
        /// patches share the single Harmony instance created below.
        /// </summary>
        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            InitialBonus = Config.Bind("Smoke Bomb", "InitialBonus", 1.5f,
                "隐身刚开始的移动速度加成。1.5 = +150%（最终移速为基础值的 2.5 倍）。");

            DecayInterval = Config.Bind("Smoke Bomb", "DecayInterval", 0.3f,
                "每隔多少秒衰减一档。");

            DecayPerTick = Config.Bind("Smoke Bomb", "DecayPerTick", 0.15f,
                "每档减少多少。Flat 模式下 0.15 = 每档减 15 个百分点（+150% → +135% → +120%...）；\n" +
                "Relative 模式下 0.15 = 每档降低 15%（+150% → +127.5% → +108%...）。");

            Duration = Config.Bind("Smoke Bomb", "Duration", 3f,
                "加成总持续时间（秒），与烟雾弹技能持续时间一致。超过后加成归零。");

            DecayMode = Config.Bind("Smoke Bomb", "DecayMode", ModeFlat,
                new ConfigDescription(
                    "衰减方式。Flat = 每档固定减掉 DecayPerTick 的加成值（匀速下降）；\n" +
                    "Relative = 每档乘以 (1 - DecayPerTick)（前段掉得快、后段拖尾）。",
                    new AcceptableValueList<string>(ModeFlat, ModeRelative)));

            OnlyAffectBandit = Config.Bind("Smoke Bomb", "OnlyAffectBandit", true,
                "开启时只对盗贼生效；关闭时任何获得 CloakSpeed 隐身加速状态的角色都会生效。");

            SmokeBombDamageCoefficient = Config.Bind("Damage", "SmokeBombDamageCoefficient", 0f,
                "烟雾弹爆炸的伤害系数，按「每段」计。原版是 2.0（每段 200%），默认 0 = 完全不造成伤害。\n" +
                "眩晕不受这个值影响 —— 眩晕来自 damageType 里的 Stun1s，伤害多少都会触发。");

            DesperadoTweak.Init(Config, Logger);
            LightsOutCrit.Init(Config, Logger);
            LightsOutNoSelfReset.Init(Config, Logger);
            BanditKillCredit.Init(Config, Logger);
            BanditLightsOutRepeat.Init(Config, Logger);
            BanditSecondaryTweak.Init(Config, Logger);
            BanditSecondaryTweak.SetupHooks(Logger);
            BanditSerratedDaggerDash.Init(Config, Logger);
            PrimaryTweak.Init(Config, Logger);

            var harmony = new Harmony(PluginGUID);
            DesperadoTweak.Patch(harmony);
            PrimaryTweak.Patch(harmony);
            LightsOutCrit.Patch(harmony);
            LightsOutNoSelfReset.Patch(harmony);
            BanditKillCredit.Patch(harmony);
            BanditLightsOutRepeat.Patch(harmony);
            BanditSecondaryTweak.Patch(harmony);
            BanditSerratedDaggerDash.Patch(harmony);
            PatchStealthArmor(harmony);
            // The hook is subscribed after all patches, and from then on every RecalculateStats
            // call passes through OnGetStatCoefficients.
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;

            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载。" +
                $"移速：起始 +{InitialBonus.Value * 100f:0}%，每 {DecayInterval.Value:0.##} 秒减少 " +
                $"{DecayPerTick.Value * 100f:0} 个百分点（模式 {DecayMode.Value}），持续 {Duration.Value:0.##} 秒；" +
                $"烟雾弹伤害系数 {SmokeBombDamageCoefficient.Value * 100f:0}%（原版每段 200%，0 = 无伤害但保留眩晕）；" +
                "隐身期间 +100 护甲（原版 SmallArmorBoost buff）。");
            Logger.LogInfo(DesperadoTweak.Summary());
            Logger.LogInfo(LightsOutCrit.Summary());
            Logger.LogInfo(LightsOutNoSelfReset.Summary());
            Logger.LogInfo(BanditKillCredit.Summary());
            Logger.LogInfo(BanditLightsOutRepeat.Summary());
            Logger.LogInfo(BanditSecondaryTweak.Summary());
            Logger.LogInfo(BanditSerratedDaggerDash.Summary());
            Logger.LogInfo(PrimaryTweak.Summary());
        }

        // ---------- 每帧 ----------
        public void Tick()
        {
            // Written again each Tick, so a config value changed at runtime reaches the static
            // field without a restart.
            ApplyDamageCoefficient();
            BanditLightsOutRepeat.Tick();

            IReadOnlyList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                if (body.HasBuff(RoR2Content.Buffs.CloakSpeed) && AppliesTo(body))
                {
                    // StartTime is stamped the first time a cloaked body is seen, either by this
                    // loop or by the stat hook, whichever gets there first.
                    Tracker tracker = EnsureTracker(body);
                    int tier = TierOf(Time.time - tracker.StartTime);
                    // Stats are recomputed only on a tier boundary, not every frame. LastTier
                    // starts at -1, so the first sighting at tier 0 forces one recomputation. The
                    // tier keeps rising after Duration, so the zero bonus takes effect at the
                    // first boundary at or past it.
                    if (tier != tracker.LastTier)
                    {
                        tracker.LastTier = tier;
                        body.RecalculateStats();    // HandleStatsEvent 里再调用 CurrentBonus
                    }
                }
                else if (_trackers.ContainsKey(body))
                {
                    // The buff is gone or the body no longer qualifies, but it is still tracked.
                    // Recompute once so the stat hook stops adding anything, then queue the
                    // tracker for removal so the next cloak starts from a fresh StartTime.
                    body.RecalculateStats();        // 还原 0.4
                    _toRemove.Add(body);
                }
            }

            CleanupCulled();
        }

        // ---------- SmallArmorBoost（隐身 +100 护甲） ----------
        // 挂在 StealthMode.OnEnter/OnExit 的后缀上，与原版隐身 buff 的添加/移除对称。
        private void PatchStealthArmor(Harmony harmony)
        {
            var type = typeof(StealthMode);
            var onEnter = AccessTools.Method(type, "OnEnter");
            var onExit = AccessTools.Method(type, "OnExit");
            // If either method fails to resolve, neither postfix is attached, so the armor can
            // never be added without its matching removal.
            if (onEnter == null || onExit == null)
            {
                Logger.LogError("补丁挂载失败：找不到 StealthMode.OnEnter/OnExit —— 隐身 +100 护甲不生效。");
                return;
            }
            var enterPost = new HarmonyMethod(AccessTools.Method(typeof(BanditModule), nameof(StealthArmorOnEnter)));
            var exitPost = new HarmonyMethod(AccessTools.Method(typeof(BanditModule), nameof(StealthArmorOnExit)));
            harmony.Patch(onEnter, postfix: enterPost);
            harmony.Patch(onExit, postfix: exitPost);
            Logger.LogInfo("补丁已挂载：StealthMode.OnEnter/OnExit <- StealthArmorOnEnter/OnExit()（护甲与原版隐身 buff 同生同灭，服务端条件一致）");
        }

        // 缓存 EntityState 的 protected characterBody。
        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityState), "characterBody");

        // StealthMode.OnEnter 的后缀：隐身加速 buff 存在时同步加 SmallArmorBoost。
        private static void StealthArmorOnEnter(StealthMode __instance)
        {
            CharacterBody body;
            // Runs after the original OnEnter, so any CloakSpeed applied there is already visible.
            // The SmallArmorBoost check keeps a second copy from being added.
            if (!TryGetAuthorityBody(__instance, out body))
            {
                return;
            }
            if (body.HasBuff(RoR2Content.Buffs.CloakSpeed) &&
                !body.HasBuff(RoR2Content.Buffs.SmallArmorBoost))
            {
                body.AddBuff(RoR2Content.Buffs.SmallArmorBoost);
                body.RecalculateStats();        // 让护甲 +100 立即生效
            }
        }

        // StealthMode.OnExit 的后缀：CloakSpeed 已不在时把 SmallArmorBoost 也移除。
        private static void StealthArmorOnExit(StealthMode __instance)
        {
            CharacterBody body;
            if (!TryGetAuthorityBody(__instance, out body))
            {
                return;
            }
            if (body.HasBuff(RoR2Content.Buffs.CloakSpeed))
            {
                // CloakSpeed 仍在 → 不动 SmallArmorBoost。
                return;
            }
            // Removal is skipped when the buff is absent, so an exit without a matching enter
            // changes nothing.
            if (body.HasBuff(RoR2Content.Buffs.SmallArmorBoost))
            {
                body.RemoveBuff(RoR2Content.Buffs.SmallArmorBoost);
                body.RecalculateStats();
            }
        }

        private static bool TryGetAuthorityBody(StealthMode state, out CharacterBody body)
        {
            body = null;
            // A null cached property also makes both postfixes return without doing anything.
            if (state == null || CharacterBodyProperty == null || !UnityEngine.Networking.NetworkServer.active)
            {
                // 只在服务器/主机上处理。
                return false;
            }
            // Reads the protected characterBody through reflection. A missing body, or a value
            // that is not a CharacterBody, yields false.
            body = CharacterBodyProperty.GetValue(state, null) as CharacterBody;
            return body != null;
        }

        // ---------- 伤害系数实际生效 ----------
        // 直接改静态字段 StealthMode.blastAttackDamageCoefficient。
        private void ApplyDamageCoefficient()
        {
            // The field is static, so this one value applies to every StealthMode instance at
            // once.
            StealthMode.blastAttackDamageCoefficient = SmokeBombDamageCoefficient.Value;
        }

        // ---------- 移速结算 ----------
        // 注意：原版 moveSpeedMultAdd 里本来就含 +0.4，所以最终增量 = 当前加成 - 0.4
        private void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (body == null)
            {
                return;
            }
            if (!body.HasBuff(RoR2Content.Buffs.CloakSpeed))
            {
                return;
            }
            if (!AppliesTo(body))
            {
                return;
            }
            // Example with defaults in Flat mode, 1.0 s into the cloak: tier 3 gives a bonus of
            // 1.5 - 0.45 = 1.05, so 0.65 is added on top of vanilla's 0.4. After Duration,
            // CurrentBonus returns 0 and this line adds -0.4, cancelling the vanilla bonus
            // entirely.
            args.moveSpeedMultAdd += CurrentBonus(body) - VanillaBonus;
        }

        private float CurrentBonus(CharacterBody body)
        {
            // May create the tracker itself when the buff's own recalculation reaches here before
            // Tick does. Writing LastTier back then stops Tick from recomputing again for the same
            // tier.
            Tracker tracker = EnsureTracker(body);
            float elapsed = Time.time - tracker.StartTime;
            if (elapsed >= Duration.Value)
            {
                return 0f;
            }

            int tier = TierOf(elapsed);
            tracker.LastTier = tier;

            float bonus;
            // Relative example at the same 1.0 s: 1.5 × 0.85^3 ≈ 0.921, compared with 1.05 in Flat
            // mode.
            if (string.Equals(DecayMode.Value, ModeRelative, System.StringComparison.OrdinalIgnoreCase))
            {
                // 相对衰减：B × (1 - x)^n
                bonus = InitialBonus.Value * Mathf.Pow(1f - DecayPerTick.Value, tier);
            }
            else
            {
                // 固定衰减：B - x × n
                bonus = InitialBonus.Value - DecayPerTick.Value * tier;
            }
            // Clamping stops a large DecayPerTick from producing a negative bonus. Flat mode with
            // defaults is down to 0.15 at tier 9.
            return bonus > 0f ? bonus : 0f;
        }

        private int TierOf(float elapsed)
        {
            float interval = DecayInterval.Value;
            // A non-positive interval means no decay at all: the tier stays at 0 and the bonus
            // holds at InitialBonus until Duration. Example: elapsed 0.95 s with a 0.3 s interval
            // gives floor(3.17) = 3.
            return interval <= 0f ? 0 : Mathf.FloorToInt(elapsed / interval);
        }

        private Tracker EnsureTracker(CharacterBody body)
        {
            // A stored null tracker is treated as missing and replaced.
            if (_trackers.TryGetValue(body, out Tracker tracker) && tracker != null)
            {
                return tracker;
            }
            tracker = new Tracker { StartTime = Time.time };
            _trackers[body] = tracker;
            return tracker;
        }

        private void CleanupCulled()
        {
            // Returns early only when there is nothing tracked and nothing queued.
            if (_toRemove.Count == 0 && _trackers.Count == 0)
            {
                return;
            }
            foreach (CharacterBody key in _trackers.Keys)
            {
                // Unity's overloaded equality makes destroyed bodies compare equal to null. A body
                // that leaves the instance list while cloaked never reaches Tick's else branch, so
                // its tracker is swept here instead.
                if (key == null)
                {
                    _toRemove.Add(key);
                }
            }
            // Removal happens after the key loop because changing a Dictionary while enumerating
            // it throws.
            for (int i = 0; i < _toRemove.Count; i++)
            {
                _trackers.Remove(_toRemove[i]);
            }
            _toRemove.Clear();
        }

        /// <summary>
        /// With OnlyAffectBandit off, any body carrying CloakSpeed gets the decaying bonus and is
        /// tracked.
        /// </summary>
        private bool AppliesTo(CharacterBody body) => !OnlyAffectBandit.Value || IsBandit(body);

        /// <summary>
        /// Uses a prefix match, so instance names that carry a suffix after the body name still
        /// count.
        /// </summary>
        private static bool IsBandit(CharacterBody body) =>
            body.name != null && body.name.StartsWith("Bandit2Body", System.StringComparison.Ordinal);

        /// <summary>
        /// Per-body cloak state: when the bonus started, and the tier that last triggered a
        /// recompute.
        /// </summary>
        private class Tracker
        {
            public float StartTime;
            public int LastTier = -1;
        }

        /// <summary>
        /// Shared by Tick and the stat hook. Keyed by body, so several cloaked characters decay
        /// independently.
        /// </summary>
        private readonly Dictionary<CharacterBody, Tracker> _trackers = new Dictionary<CharacterBody, Tracker>();
        /// <summary>
        /// Filled by Tick and by the null-key sweep, and emptied at the end of CleanupCulled, which
        /// never skips it while it holds entries.
        /// </summary>
        private readonly List<CharacterBody> _toRemove = new List<CharacterBody>();
    }
}
