/*
 * Raises and then steps down the movement-speed bonus a body gets while it holds the CloakSpeed
 * buff, and writes a configurable smoke-bomb blast damage coefficient into StealthMode every
 * frame. Init binds the settings, initialises and patches the sibling tweak classes, and
 * subscribes OnGetStatCoefficients to RecalculateStatsAPI. After Init, the parent plugin must call
 * Tick every frame. Tick and the stat hook share the per-body Tracker dictionary: whichever of
 * them first sees a cloaked body creates its tracker, and the tracker's start time anchors the
 * decay. Because the stat hook only runs during a recalculation, Tick forces RecalculateStats
 * whenever elapsed time enters a new tier. When the buff ends, Tick recalculates once more and
 * drops the tracker, so the next cloak starts again from tier 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using BepInEx.Configuration;
using UnityEngine;
using R2API;
using EntityStates.Bandit2;

namespace BanditSmokeBombSpeed
{
    // 盗贼烟雾弹（Smoke Bomb，EntityStates.Bandit2.StealthMode）增强模块：
    // 1) 隐身移速加成每隔一段时间衰减一次，衰减方式与衰减量可配置（持续时间与技能一致）；
    // 2) 烟雾弹爆炸的伤害系数单独可配，
    //    但眩晕不受影响 —— 眩晕来自 RoR2.DamageType.Stun1s，只要有伤害就会带上。
    // 机制：隐身期间角色带有 CloakSpeed buff，原版通过 moveSpeedMultAdd 加成移速。所以我们在
    //      RecalculateStatsAPI.GetStatCoefficients 钩子里按经过时间动态叠加 (bonus - VanillaBonus)，
    //      超过持续时间后加成归零（连原版的 VanillaBonus 也一并抵消）。
    // 加成数值可配：InitialBonus = 起始加成 b → 总移速倍率 = 1 + b。
    //              默认 1.5 = +150%（总移速 2.5×）。
    // 起始加成、衰减步长、衰减方式（Flat/Relative）、衰减间隔、持续时间均可在配置文件中调整。
    internal class BanditModule
    {
        // ---- 插件身份 ---------------------------------------------------
        public const string PluginGUID = "com.obbenor.rallatra.bandit";
        public const string PluginName = "SparkleBanditTweaks";
        public const string PluginVersion = "3.15.0";

        private ConfigFile Config;
        private ManualLogSource Logger;

        // 原版烟雾弹移速加成为 0.4。
        private const float VanillaBonus = 0.4f;

        // 每个角色的追踪状态：进入烟雾弹隐身（CloakSpeed）时的起始时间 + 上一次的衰减档位。
        private readonly Dictionary<CharacterBody, Tracker> _trackers = new Dictionary<CharacterBody, Tracker>();
        /// <summary>
        /// Bodies are collected here during Tick's scan and removed later in CleanupCulled, so
        /// _trackers is never changed while Tick is looking bodies up.
        /// </summary>
        private readonly List<CharacterBody> _toRemove = new List<CharacterBody>();

        // 衰减方式常量（大小写不敏感）。
        private const string ModeFlat = "Flat";
        private const string ModeRelative = "Relative";

        // ---- 配置项 --------------------------------------------
        internal static ConfigEntry<float> InitialBonus;   // 起始加成（相对移速）；总移速倍率 = 1 + InitialBonus
        internal static ConfigEntry<float> DecayInterval;  // 每隔此秒数衰减一档
        internal static ConfigEntry<float> DecayPerTick;   // 每档减少量（Flat=加成点数，Relative=比例）
        internal static ConfigEntry<float> Duration;       // 持续时间（秒），与技能一致
        internal static ConfigEntry<string> DecayMode;     // 衰减方式：Flat / Relative
        internal static ConfigEntry<bool> OnlyAffectBandit; // 只作用于盗贼
        internal static ConfigEntry<float> SmokeBombDamageCoefficient; // 烟雾弹爆炸伤害系数

        // ---- 生命周期 --------------------------------------------------------------------------

        // 由父插件调用：接收父插件传入的配置与日志，并初始化各子 Tweak 的配置。
        public void Init(ConfigFile config, ManualLogSource logger)
        {
            Config = config;
            Logger = logger;

            // ---- 烟雾弹配置 ----
            InitialBonus = Config.Bind(
                "Smoke Bomb",
                "InitialBonus",
                1.5f,
                "隐身刚开始的移动速度加成。1.5 = +150%（最终移速为基础值的 2.5 倍）。");
            DecayInterval = Config.Bind(
                "Smoke Bomb",
                "DecayInterval",
                0.3f,
                "每隔多少秒衰减一档。");
            DecayPerTick = Config.Bind(
                "Smoke Bomb",
                "DecayPerTick",
                0.15f,
                "每档减少多少。Flat 模式下 0.15 = 每档减 15 个百分点（+150% → +135% → +120%...）；\nRelative 模式下 0.15 = 每档降低 15%（+150% → +127.5% → +108%...）。");
            Duration = Config.Bind(
                "Smoke Bomb",
                "Duration",
                3.0f,
                "加成总持续时间（秒），与烟雾弹技能持续时间一致。超过后加成归零。");
            DecayMode = Config.Bind(
                "Smoke Bomb",
                "DecayMode",
                ModeFlat,
                new ConfigDescription(
                    "衰减方式。Flat = 每档固定减掉 DecayPerTick 的加成值（匀速下降）；\nRelative = 每档乘以 (1 - DecayPerTick)（前段掉得快、后段拖尾）。",
                    new AcceptableValueList<string>(ModeFlat, ModeRelative)));
            OnlyAffectBandit = Config.Bind(
                "Smoke Bomb",
                "OnlyAffectBandit",
                true,
                "开启时只对盗贼生效；关闭时任何获得 CloakSpeed 隐身加速状态的角色都会生效。");
            SmokeBombDamageCoefficient = Config.Bind(
                "Damage",
                "SmokeBombDamageCoefficient",
                1.2f,
                "烟雾弹爆炸的伤害系数，按「每段」计。原版是 2.0（每段 200%），改成 1.2 就是每段 120%。\n眩晕不受这个值影响 —— 眩晕来自 damageType 里的 Stun1s，伤害多少都会触发。\n设成 0 则完全不造成伤害。");

            // ---- 各子模块的配置 ----
            DesperadoTweak.Init(Config, Logger);
            LightsOutTweak.Init(Config, Logger);
            LightsOutTweak.SetupHooks(Logger);
            BanditSecondaryTweak.Init(Config, Logger);
            BanditSecondaryTweak.SetupHooks(Logger); // M2 出血规则
            BanditSerratedDaggerDash.Init(Config, Logger);
            PrimaryTweak.Init(Config, Logger);
            RevolverSpeedTweak.Init(Config, Logger);

            // ---- 挂载原版类上的补丁（Harmony）----
            Harmony harmony = new Harmony(PluginGUID);
            DesperadoTweak.Patch(harmony);
            PrimaryTweak.Patch(harmony);
            LightsOutTweak.Patch(harmony);
            RevolverSpeedTweak.Patch(harmony);
            BanditSecondaryTweak.Patch(harmony);
            BanditSerratedDaggerDash.Patch(harmony);

            // ---- 烟雾弹无函数级 Patch：用 RecalculateStats 钩子 ----
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;

            Logger.LogInfo(
                $"{PluginName} v{PluginVersion} 已加载。" +
                $"移速：起始 +{InitialBonus.Value * 100f:0}%，每 {DecayInterval.Value:0.##} 秒减少 " +
                $"{DecayPerTick.Value * 100f:0} 个百分点（模式 {DecayMode.Value}），持续 {Duration.Value:0.##} 秒；" +
                $"烟雾弹伤害系数 {SmokeBombDamageCoefficient.Value * 100f:0}%（原版每段 200%）。");  // StealthMode.blastAttackDamageCoefficient

            // 各子模块的初始化摘要日志。
            Logger.LogInfo(DesperadoTweak.Summary());
            Logger.LogInfo(LightsOutTweak.Summary());
            Logger.LogInfo(BanditSecondaryTweak.Summary());
            Logger.LogInfo(BanditSerratedDaggerDash.Summary());
            Logger.LogInfo(PrimaryTweak.Summary());
            Logger.LogInfo(RevolverSpeedTweak.Summary());
        }

        // 由父插件的 Tick() 调用：每帧执行烟雾弹加成衰减逻辑。
        public void Tick()
        {
            ApplyDamageCoefficient(); // 把设置实时写进烟雾弹爆炸伤害系数字段

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }

                // A body is tracked only while it is cloaked and, when OnlyAffectBandit is on,
                // only if IsBandit matches. Other cloaked bodies keep the plain vanilla bonus.
                if (body.HasBuff(RoR2Content.Buffs.CloakSpeed) && AppliesTo(body))
                {
                    Tracker tracker = EnsureTracker(body);
                    // Example with the default 0.3 s interval: 0.65 s after entry gives tier
                    // floor(0.65/0.3) = 2. That differs from a stored 1, so RecalculateStats is
                    // forced and the stat hook applies the lower bonus.
                    int tier = TierOf(Time.time - tracker.StartTime);
                    if (tier != tracker.LastTier)
                    {
                        tracker.LastTier = tier;
                        body.RecalculateStats();
                    }
                }
                else if (_trackers.ContainsKey(body))
                {
                    // Buff 消失：触发一次重算把应有的加成归零，然后回收 tracker。
                    body.RecalculateStats();
                    // The removal is deferred to CleanupCulled. A later cloak then creates a fresh
                    // tracker with a new start time.
                    _toRemove.Add(body);
                }
            }

            CleanupCulled();
        }

        // 把「爆炸伤害系数」每帧写进 StealthMode.blastAttackDamageCoefficient（原版 2.0）。
        private void ApplyDamageCoefficient()
        {
            // The field is static on StealthMode, so this value applies to every smoke bomb blast,
            // not only to bodies that pass AppliesTo.
            StealthMode.blastAttackDamageCoefficient = SmokeBombDamageCoefficient.Value;
        }

        // 对所有处于烟雾弹隐身的角色补加「当前加成 - VanillaBonus」。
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

            // Worked example, Flat mode with defaults at tier 2: CurrentBonus = 1.5 − 0.15×2 =
            // 1.2, so 0.8 is added here. Together with the vanilla 0.4, the multiplier rises by
            // 1.2 in total.
            args.moveSpeedMultAdd += CurrentBonus(body) - VanillaBonus;
        }

        // 返回该角色当前剩余的加成（相对移速）；已超过持续时间则返回 0。
        // 同时保证 tracker 存在（进入隐身后第一次重算时自然初始化）。
        private float CurrentBonus(CharacterBody body)
        {
            // Creating the tracker here means the first recalculation after the buff appears fixes
            // StartTime, even if Tick has not yet seen the body.
            Tracker tracker = EnsureTracker(body);
            float elapsed = Time.time - tracker.StartTime;
            // Past Duration the result is 0, which the stat hook turns into −VanillaBonus. The
            // change becomes visible at the next recalculation, which Tick forces on the next tier
            // change.
            if (elapsed >= Duration.Value)
            {
                return 0f;
            }

            int tier = TierOf(elapsed);
            tracker.LastTier = tier; // 保持档位记录最新（OnGetStatCoefficients 可能先于 Tick 触发）

            float result;
            if (string.Equals(DecayMode.Value, ModeRelative, StringComparison.OrdinalIgnoreCase))
            {
                // 按比例（几何衰减）：每档乘以 (1 - DecayPerTick)。
                result = InitialBonus.Value * Mathf.Pow(1f - DecayPerTick.Value, tier);
            }
            else
            {
                // 按点数（线性衰减，默认）：每档减去 DecayPerTick。
                result = InitialBonus.Value - DecayPerTick.Value * tier;
            }

            // The clamp means a large DecayPerTick or tier can only remove the bonus; the returned
            // value never goes below zero.
            return result > 0f ? result : 0f;
        }

        // 根据经过时间计算当前所在的衰减档位（第 0 档是刚进入时）。
        private int TierOf(float elapsed)
        {
            float interval = DecayInterval.Value;
            // A zero or negative interval keeps the tier at 0. The bonus then holds at
            // InitialBonus, and Tick never sees a tier change.
            if (interval <= 0f)
            {
                return 0;
            }
            return Mathf.FloorToInt(elapsed / interval);
        }

        private Tracker EnsureTracker(CharacterBody body)
        {
            Tracker tracker;
            // A stored null is treated as missing and replaced.
            if (_trackers.TryGetValue(body, out tracker) && tracker != null)
            {
                return tracker;
            }

            // Time.time at creation is the decay start. It resets only when the tracker is removed
            // and later created again.
            tracker = new Tracker
            {
                StartTime = Time.time,
            };
            _trackers[body] = tracker;
            return tracker;
        }

        // 清理已被销毁的角色。
        private void CleanupCulled()
        {
            // When there is nothing queued and nothing tracked, the key scan is skipped.
            if (_toRemove.Count == 0 && _trackers.Count == 0)
            {
                return;
            }

            foreach (CharacterBody body in _trackers.Keys)
            {
                // Unity's null comparison is true for destroyed bodies. Such keys are swept here,
                // since Tick's buff-gone branch only handles bodies it still iterates.
                if (body == null)
                {
                    _toRemove.Add(body);
                }
            }

            for (int i = 0; i < _toRemove.Count; i++)
            {
                _trackers.Remove(_toRemove[i]);
            }
            _toRemove.Clear();
        }

        private bool AppliesTo(CharacterBody body)
        {
            return !OnlyAffectBandit.Value || IsBandit(body);
        }

        private static bool IsBandit(CharacterBody body)
        {
            // The name-prefix match also covers the "(Clone)" suffix that Unity adds to
            // instantiated objects.
            return body.name != null && body.name.StartsWith("Bandit2Body", StringComparison.Ordinal);
        }

        /// <summary>
        /// LastTier starts at −1, so a tracker created by Tick counts tier 0 as a change and
        /// triggers a recalculation.
        /// </summary>
        private class Tracker
        {
            public float StartTime;
            public int LastTier = -1;
        }
    }

}
