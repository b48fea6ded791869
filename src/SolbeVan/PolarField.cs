/*
 * Turns the alternate Railgunner utility skill into an instant time stop run by TimeStop, instead
 * of a thrown device. Init binds the settings, gives TimeStop two callbacks (a skill filter and an
 * on-expire extension), loads the gray icon and migrates old saved defaults. Patch attaches
 * Harmony hooks that cancel the device's spawn and start the stop, shorten the mine state, rewrite
 * recharge and stock, swap the icon, and turn a second press into "end now". TryPatchCooldown
 * edits the shared SkillDef once the body catalog is ready, and Tick, when called repeatedly,
 * advances TimeStop and releases per-cast state. All state sits in static fields shared by these
 * entry points.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    public static class PolarField
    {
        private const string RailgunnerBodyName = "RailgunnerBody";
        private const string BlindingSkillNameToken = "RAILGUNNER_UTILITY_ALT_NAME";
        private const string BlindingStateTypeName = "EntityStates.Railgunner.Weapon.FireMineBlinding";
        private const string BaseFireMineTypeName = "EntityStates.Railgunner.Weapon.BaseFireMine";
        private const string DefaultUtilityStateMachine = "WeaponMine";
        private const string FallbackStateMachine = "Body";
        private const string ThrownPrefabName = "RailgunnerMineAlt";
        /// <summary>
        /// Real seconds after Trigger during which FireMineOnEnterPostfix may still shorten a mine
        /// state; it is compared against Time.unscaledTime, so slowed game time does not stretch
        /// it.
        /// </summary>
        private const float CastMemoryWindow = 2f;
        /// <summary>
        /// These defaults are also the new values MigrateLegacyValue writes over old saved
        /// defaults, and the fallbacks used when a config entry is null.
        /// </summary>
        private const float DefaultTimeStopDuration = 1f;
        private const float DefaultCooldown = 2f;
        /// <summary>
        /// Seconds, not a fraction: the most that cooldown reduction can remove when
        /// SpecialCooldownScaling is on.
        /// </summary>
        private const float DefaultCooldownReductionCap = 7f;
        /// <summary>
        /// A MaxStock setting of 0 or less normally leaves the stock untouched, but Summary shows
        /// this default in that case.
        /// </summary>
        private const int DefaultMaxStock = 5;
        private const string IconFileName = "polarFieldGrayscaleIcon.png";
        private const string BlindingStateShortName = "FireMineBlinding";

        /// <summary>
        /// Every entry stays null until Init runs, and each reader picks its own fallback.
        /// IsEnabled, for example, treats null as enabled, while the Harmony hooks treat null as
        /// disabled and pass through.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _timeStopDuration;
        private static ConfigEntry<string> _timeStopMode;
        private static ConfigEntry<float> _timeScale;
        private static ConfigEntry<bool> _compensateJump;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<bool> _freezeProjectiles;
        private static ConfigEntry<bool> _freezeAllies;
        private static ConfigEntry<bool> _ignoreCooldownReduction;
        private static ConfigEntry<bool> _specialCooldown;
        private static ConfigEntry<float> _cooldownReductionCap;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<bool> _usableDuringOtherSkills;
        private static ConfigEntry<string> _utilityStateMachine;
        private static ConfigEntry<bool> _cooldownOnSkillEnd;
        private static ConfigEntry<bool> _blockOwnCooldown;
        private static ConfigEntry<bool> _releaseSkillState;
        private static ConfigEntry<float> _releaseDelay;
        private static ConfigEntry<bool> _ignoreFallDamage;
        private static ConfigEntry<bool> _forceCompensate;
        private static ConfigEntry<float> _refreshInterval;
        private static ConfigEntry<bool> _autoExtend;
        private static ManualLogSource _log;
        private static Sprite _activeIcon;
        /// <summary>
        /// Makes sure RefreshLiveBodies tops up live stock at most once per process. It is set
        /// after its first pass, even when no body matched.
        /// </summary>
        private static bool _stockFilled;
        /// <summary>
        /// Set when a stop ends, whether by a second press or by expiry. While it is set,
        /// ExecuteIfReadyPrefix refuses to run the skill until Tick sees the utility key released.
        /// This keeps a held key from starting a new stop right away.
        /// </summary>
        private static bool _holdBlocked;
        /// <summary>
        /// Previous frame's TimeStop.IsActive, so Tick can spot the active-to-inactive edge.
        /// </summary>
        private static bool _wasActive;
        /// <summary>
        /// Body whose utility key Tick polls to clear _holdBlocked. It is only overwritten by a
        /// non-null caster.
        /// </summary>
        private static CharacterBody _lastCaster;
        private static bool _cooldownPatched;
        /// <summary>
        /// Skill currently cooldown-blocked by BlockOwnSkill. It is non-null only if SetBlocked
        /// succeeded, and UnblockOwnSkill clears it.
        /// </summary>
        private static GenericSkill _blockedSkill;
        /// <summary>
        /// Each reflection result is cached with a matching "Looked" flag, so a lookup that failed
        /// (null) is remembered and not repeated.
        /// </summary>
        private static FieldInfo _bonusStockField;
        private static bool _bonusStockLooked;
        private static Type _blindingType;
        private static bool _blindingTypeLooked;
        private static PropertyInfo _skillDefProperty;
        private static bool _skillDefPropertyLooked;
        private static FieldInfo _stateMachineField;
        private static bool _stateMachineFieldLooked;
        /// <summary>
        /// One-shot flags that keep the per-call hooks from logging on every call.
        /// </summary>
        private static bool _scalingLogged;
        private static bool _stockLogged;
        private static bool _ignoreCdLogged;
        private static bool _startLogged;
        /// <summary>
        /// The start value makes unscaledTime minus _lastCastAt exceed CastMemoryWindow at first.
        /// So no mine state is shortened before the first Trigger.
        /// </summary>
        private static float _lastCastAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // TimeStop gets the logger before anything else, because the delegates assigned below
            // hand it work.
            TimeStop.Init(logger);
            _enabled = cfg.Bind("PolarField", "Enabled", true, "是否重做「极性力场装置」。true = 去掉原版的减速领域 / 减速射弹，改成按下技能立刻让游戏内时间停止一段时间（施法者本人不受影响）；\nfalse = 完全保持原版。");
            _timeStopDuration = cfg.Bind("PolarField", "TimeStopDuration", DefaultTimeStopDuration, "每消耗一层充能，时间停止持续多少秒。默认 1 秒。\n持续时间结束时若还有充能层数，会自动再消耗一层、再续这么久（见 AutoExtend）。\n停止期间：敌人、队友、敌方射弹全部静止（不动、不攻击、不引爆），你可以自由行动与开火。");
            _autoExtend = cfg.Bind("PolarField", "AutoExtend", true, "时间停止到期时，若还有充能层数，是否自动消耗一层、再续「TimeStopDuration」秒。\ntrue = 一直续到层数用光（5 层 = 连续停滞 5 秒）；\nfalse = 每次只停一段，剩下的层数留着下次按。\n无论开关，持续时间当中再按一次 Shift 都会直接结束，并保留没用掉的层数。");
            _timeStopMode = cfg.Bind("PolarField", "TimeStopMode", "Scale", "让世界停下来的做法：\nScale  = 全局时间缩放（推荐）。改 Time.timeScale，移动 / AI / 射弹 / 粒子 / buff 倒计时 / \n        DoT / 关卡计时一起变慢，与 debugtoolkit 的 time_scale 0.01 观感一致；你自己会被补偿回正常速度。\nFreeze = 逐对象冻结。把敌人身上的组件全关掉，你自己天然正常，但 CharacterBody 的计时、\n        粒子、DoT、关卡计时不在冻结范围内（这就是和 time_scale 有差别的地方）。\nBoth   = 两种一起上，最保险但改动也最多。");
            _timeScale = cfg.Bind("PolarField", "TimeScale", 0.01f, "TimeStopMode 为 Scale / Both 时，时间流速被压到多少倍。0.01 = 百分之一速度（默认）。\n0.05 = 二十分之一；0.001 = 千分之一，几乎完全静止。填 1 = 等于不减速（只有 Freeze 生效）。\n注意：Time.fixedDeltaTime 会同步乘上这个值，好让物理步频保持在 50 次/秒、画面不卡顿。");
            _compensateJump = cfg.Bind("PolarField", "CompensateJump", true, "时间停止期间是否补偿跳跃（跳跃力 ×(1/倍率)、重力 ×(1/倍率)²，滞空时间与跳跃高度都与平时一致）。\ntrue = 补偿（默认，推荐）：跳跃手感和平时一样，不会在空中飘；\nfalse = 不补偿：跳跃变成慢动作，而且因为下落速度没被吃掉，技能一结束人会猛地飞出去。");
            _cooldown = cfg.Bind("PolarField", "Cooldown", DefaultCooldown, "「极性力场装置」每一层充能的回充时间（秒），改的是 SkillDef.baseRechargeInterval。\n默认 2 秒 —— 5 层全部回满需要 10 秒。冷却类道具会在新基准上继续结算。");
            _freezeProjectiles = cfg.Bind("PolarField", "FreezeProjectiles", true, "时间停止期间是否把飞行中的射弹也冻住（停在半空）。false = 射弹继续飞。\n注意：你自己打出去的射弹永远不受影响（按 owner 判定）。");
            _freezeAllies = cfg.Bind("PolarField", "FreezeAllies", true, "时间停止期间是否连队友（以及玩家方召唤物、无人机）也一起停住。\ntrue = 除你以外的一切都停（最贴近 time_scale 0）；false = 队友还能行动。");
            _ignoreCooldownReduction = cfg.Bind("PolarField", "IgnoreCooldownReduction", true, "「极性力场装置」是否<b>完全不受任何冷却缩减影响</b>（外星脑袋、光通量肩甲、\n「降低冷却」类道具、以及一切改 cooldownScale / flatCooldownReduction 的效果一律无效）。\ntrue = 冷却永远是 Cooldown 里填的那个数（默认）：\n      在 GenericSkill.CalculateFinalRechargeInterval 结算完之后，直接把结果改写回基准值，\n      所以不管游戏算出多少，最终冷却恒等于 SkillDef.baseRechargeInterval；\nfalse = 按原版 / 按下面 SpecialCooldownScaling 的规则结算。");
            _specialCooldown = cfg.Bind("PolarField", "SpecialCooldownScaling", false, "【已默认关闭】这个技能从<b>冷却缩减</b>上获得的收益是否按特殊方式结算。\ntrue = 先问游戏「按原版规则，冷却被缩减了百分之多少」，再把这个比例乘上一个<b>固定的秒数</b>\n      （CooldownReductionCap），得到的才是真正缩减掉的秒数：\n      例：基准 12 秒 + 外星脑袋 25% + 光通量肩甲 50%\n          原版 12 × 0.75 × 0.5 = 4.5s → 被缩减了 7.5s = 62.5%\n          实际缩减 62.5% × 7 = 4.375s → 最终 12 − 4.375 = 7.625s。\n      效果：冷却缩减的收益被压到固定上限，拿再多也不会低于「基准 − 7」秒。\nfalse = 完全按原版结算（默认，与 v1.21.0 一致）。");
            _cooldownReductionCap = cfg.Bind("PolarField", "CooldownReductionCap", DefaultCooldownReductionCap, "上面那项开启时，冷却缩减最多能缩掉多少秒（固定值，默认 7）。\n12 秒基准下：完全不拿缩减 = 12s；缩减 100% = 12 − 7 = 5s（这就是最低冷却）。");
            _maxStock = cfg.Bind("PolarField", "MaxStock", DefaultMaxStock, "这个技能最多能有几层充能（= 一次连续停滞最多续多少层）。默认 5。\n0 或负数 = 不限制，保持原版；\n层数上限是硬锁的：强光补燃剂之类的「额外充能」道具不会再往上加。");
            _usableDuringOtherSkills = cfg.Bind("PolarField", "UsableDuringOtherSkills", true, "是否让「极性力场装置」可以<b>在使用别的技能时照常施放</b>（像「异端跨越」那样）。\n原版这个技能被硬塞在 Weapon 状态机上（和主武器 / 特殊技能共用），你一开枪它就被挡住按不出来；\n真正的判定在 SkillDef.CanExecute 里：拿 SkillDef.interruptPriority 去问状态机\n「当前状态的 GetMinimumInterruptPriority() 是不是 <= 我」，不是就返回 false、技能按不动。\ntrue = 把它挪到独立的地雷状态机（WeaponMine，原版默认地雷就是走它）并提到 PrioritySkill，\n      于是开枪 / 开镜 / 蓄力期间都能随时按出来，而且<b>不会打断你正在做的事</b>（默认）；\nfalse = 保持原版，开枪时按不出来。");
            _utilityStateMachine = cfg.Bind("PolarField", "UtilityStateMachine", DefaultUtilityStateMachine, "上面那项开启时，把「极性力场装置」放到哪个状态机上（按 EntityStateMachine.customName 匹配）。\nWeaponMine = 磁轨炮手投掷地雷的专属状态机（默认，与原版默认辅助技能一致，最稳）；\nBody = 通用身体状态机（异端跨越等 Lunar 辅助技能都走它）；\nWeapon = 原版值，等于不做改动。\n填的名字在角色身上找不到时会自动退回 Body，再找不到就放弃并打警告。");
            _cooldownOnSkillEnd = cfg.Bind("PolarField", "CooldownStartsOnSkillEnd", false, "【已默认关闭】「极性力场装置」的冷却是否等技能结束之后才开始转\n（游戏自带的机制，异端跨越就是这么做的：改 SkillDef.beginSkillCooldownOnSkillEnd，\n  只要技能状态还没结束，游戏自己的 GenericSkill.RunRecharge 就直接 return）。\ntrue = 技能期间不走 CD —— 但它的前提是「技能状态一直没结束」，而那正是把玩家锁住的原因，\n      实测会造成技能期间卡住，所以默认 false。\nfalse = 按原版，一按下去就开始转冷却（默认，绝对不会卡）。");
            _blockOwnCooldown = cfg.Bind("PolarField", "BlockOwnCooldown", false, "时间停止期间，把「极性力场装置」自己<b>封禁</b>（游戏自带的机制，虚假子嗣 BOSS 就是这么封玩家技能的）。\ntrue = 按下技能立刻封禁，时间停止结束时解禁（默认）：\n      被封禁期间 GenericSkill.RunRecharge 直接 return，<b>冷却一格都不走</b>；\n      解禁后从被封禁时的进度继续走 —— 也就是这 5 秒里 CD 一动不动，之后才开始转满 12 秒。\nfalse = 不封禁，冷却照常走（默认，与 v1.21.0 一致）。");
            _releaseSkillState = cfg.Bind("PolarField", "ReleaseSkillState", true, "按下技能后，是否主动把这次的技能动作收尾、立刻回到可自由行动的状态。\ntrue = 装置已经不投了，投掷动作没有意义；短暂延迟后强制回主状态（默认，保证绝对不会卡住）；\nfalse = 交给游戏自己等到动作播完（时间被放慢后可能要等很久，表现为「卡住」）。");
            _releaseDelay = cfg.Bind("PolarField", "ReleaseSkillStateDelay", 0.1f, "上面那项开启时，按下技能多久之后收尾（秒，真实时间）。默认 0.1 —— 特效和音效都来得及播，\n人却几乎立刻就能动。填 0 或负数 = 不主动收尾（同 ReleaseSkillState=false）。");
            _ignoreFallDamage = cfg.Bind("PolarField", "IgnoreFallDamage", true, "时间停止期间，施法者是否无视摔落伤害。\ntrue = 这 5 秒里从高处落地不会掉血（默认）；false = 与平时一样。");
            _forceCompensate = cfg.Bind("PolarField", "ForceCompensate", true, "排查用开关：进入时间停止的瞬间是否当场强制重算一次属性，让「你自己保持正常速度」的补偿立刻落地。\ntrue = 补偿立刻生效（默认，必须开着，否则你自己也会一起被慢放 100 倍）；\nfalse = 不复现修复，用来 A/B 对照「按下技能整个人卡住五秒」的成因。");
            // TimeStop gets this predicate over GenericSkill. Note that IsPolarFieldSkill answers
            // false for every skill unless CooldownStartsOnSkillEnd, BlockOwnCooldown or
            // AutoExtend is on.
            TimeStop.FreezeCooldownFilter = IsPolarFieldSkill;
            _refreshInterval = cfg.Bind("PolarField", "RefreshInterval", 0.25f, "时间停止期间，每隔多少秒补扫一次新出现的对象（秒）。\n0.25 = 每 0.25 秒扫一遍；填 0 或负数 = 只在开始那一刻冻结一遍。");
            // TimeStop calls this when a stop runs out. The returned seconds extend the stop, and
            // 0 lets it end.
            TimeStop.ExtendOnExpire = TryConsumeChargeForExtension;
            // Loaded once here. IconPostfix leaves the icon alone if loading failed and
            // _activeIcon stays null.
            LoadIcon();
            // Only a value exactly equal to the old default is rewritten. A saved cooldown of 12
            // or 2.5 becomes 2, a duration of 5 becomes 1, and a MaxStock of 0 read at startup
            // becomes 5.
            MigrateLegacyValue(_timeStopDuration, 5f, DefaultTimeStopDuration);
            MigrateLegacyValue(_cooldown, 12f, DefaultCooldown);
            MigrateLegacyValue(_cooldown, 2.5f, DefaultCooldown);
            MigrateLegacyValue(_maxStock, 0, DefaultMaxStock);
        }

        /// <summary>
        /// Rewrites a saved value that still equals a retired default, then saves the file. Nothing
        /// changes if the two defaults are equal or the user holds any other value. If the save
        /// throws, the new value stays in memory for this session and the error is only logged.
        /// </summary>
        private static void MigrateLegacyValue<T>(ConfigEntry<T> entry, T legacyDefault, T newDefault)
        {
            if (entry == null || entry.ConfigFile == null)
            {
                return;
            }
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            // EqualityComparer<T>.Default means floats must match exactly: a saved 12.0 migrates,
            // while 12.01 is kept.
            if (comparer.Equals(legacyDefault, newDefault) || !comparer.Equals(entry.Value, legacyDefault))
            {
                return;
            }
            entry.Value = newDefault;
            try
            {
                entry.ConfigFile.Save();
                Log(LogLevel.Info, "极性力场：配置项 " + entry.Definition.Key + " 还是旧默认值 " + legacyDefault?.ToString() + "，已按新机制改成 " + newDefault?.ToString() + "。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "极性力场：保存配置异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Unlike the hooks, this answers true before Init has bound the entry.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Builds a one-line status string. Stock falls back to DefaultMaxStock when MaxStock is 0
        /// or negative, and the cooldown falls back to 12 when the entry is unbound. The mode text
        /// is a fixed literal, whatever TimeStopMode holds.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [极性力场:原版未改动]";
            }
            float duration = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            float cooldown = _cooldown == null ? 12f : _cooldown.Value;
            string mode = "逐对象停止×0(全图/非Player阵营)";
            bool ignoreReduction = _ignoreCooldownReduction == null || _ignoreCooldownReduction.Value;
            int stock = _maxStock == null || _maxStock.Value <= 0 ? DefaultMaxStock : _maxStock.Value;
            return " [极性力场:释放即生效/" + stock.ToString() + "层充能×" + duration.ToString("0.##") + "秒/" + mode + "/自身不受影响/每层冷却" + cooldown.ToString("0.##") + "秒" + (ignoreReduction ? "(不受冷却缩减影响)" : "") + "]";
        }

        /// <summary>
        /// Each hook is found and attached on its own. A target that is missing is logged and
        /// skipped without affecting the others. ExecuteIfReady comes last because its failure path
        /// returns early.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            MethodInfo fireProjectile = AccessTools.Method(typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) });
            if (fireProjectile == null)
            {
                Log(LogLevel.Error, "「极性力场」补丁失败：找不到 ProjectileManager.FireProjectile(FireProjectileInfo)。");
            }
            else
            {
                harmony.Patch(fireProjectile, prefix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(SuppressThrownDevicePrefix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileManager.FireProjectile <- SuppressThrownDevicePrefix（拦下极性力场装置的投掷，改为按下技能立刻生效）");
            }

            Type baseFireMineType = AccessTools.TypeByName(BaseFireMineTypeName);
            MethodInfo fireMineOnEnter = baseFireMineType == null ? null : AccessTools.Method(baseFireMineType, "OnEnter");
            if (fireMineOnEnter == null)
            {
                Log(LogLevel.Warning, "找不到 EntityStates.Railgunner.Weapon.BaseFireMine.OnEnter，时间停止期间技能状态可能拖很久（功能不受影响）。");
            }
            else
            {
                harmony.Patch(fireMineOnEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(FireMineOnEnterPostfix))));
                Log(LogLevel.Info, "补丁已挂载：BaseFireMine.OnEnter <- FireMineOnEnterPostfix（时间停止期间压缩技能状态时长）");
            }

            MethodInfo rechargeInterval = AccessTools.Method(typeof(GenericSkill), "CalculateFinalRechargeInterval");
            if (rechargeInterval == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.CalculateFinalRechargeInterval，极性力场的特殊冷却结算不会生效。");
            }
            else
            {
                harmony.Patch(rechargeInterval, postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(CalculateFinalRechargeIntervalPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.CalculateFinalRechargeInterval <- CalculateFinalRechargeIntervalPostfix（极性力场的冷却缩减按特殊方式结算）");
            }

            MethodInfo recalculateMaxStock = AccessTools.Method(typeof(GenericSkill), "RecalculateMaxStock");
            if (recalculateMaxStock == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.RecalculateMaxStock，极性力场的充能层数上限不会生效。");
            }
            else
            {
                harmony.Patch(recalculateMaxStock, postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(RecalculateMaxStockPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.RecalculateMaxStock <- RecalculateMaxStockPostfix（极性力场的充能层数上限遵循 MaxStock 配置）");
            }

            MethodInfo iconGetter = AccessTools.PropertyGetter(typeof(GenericSkill), "icon");
            if (iconGetter == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.icon，时间停止期间技能图标不会变灰。");
            }
            else
            {
                harmony.Patch(iconGetter, postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(IconPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.icon <- IconPostfix（时间停止期间 Shift 图标换成灰度版，结束换回原图标）");
            }

            MethodInfo executeIfReady = AccessTools.Method(typeof(GenericSkill), "ExecuteIfReady");
            if (executeIfReady == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.ExecuteIfReady，时间停止期间再按 Shift 会退回「靠投掷事件取消」的路径（会多消耗一层充能）。");
                return;
            }
            harmony.Patch(executeIfReady, prefix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(ExecuteIfReadyPrefix))));
            Log(LogLevel.Info, "补丁已挂载：GenericSkill.ExecuteIfReady <- ExecuteIfReadyPrefix（时间停止期间再按 Shift 直接结束，不消耗充能、不播放技能动作）");
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original ExecuteIfReady. Setting __result to
        /// false then reports that the skill did not run, so no stock is used and no state is
        /// entered. It only steps in for the polar field skill, and in two cases: during a stop, to
        /// end it, or while _holdBlocked is set, to swallow repeats from a held key.
        /// </summary>
        public static bool ExecuteIfReadyPrefix(GenericSkill __instance, ref bool __result)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }
                // No stop is running: block the skill only during the hold-release lockout that
                // follows a stop.
                if (!TimeStop.IsActive)
                {
                    if (!_holdBlocked || !IsPolarFieldSkillFast(__instance))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                if (!IsPolarFieldSkillFast(__instance))
                {
                    return true;
                }
                // Keeps _lastCaster on the body that started the stop, so Tick polls that player's
                // key to lift the lockout.
                CharacterBody caster = TimeStop.Caster;
                if (caster != null)
                {
                    _lastCaster = caster;
                }
                // End first, then set _holdBlocked. The key is still down this frame, and the flag
                // keeps the next ExecuteIfReady call from starting a new stop.
                TimeStop.End();
                _holdBlocked = true;
                __result = false;
                Log(LogLevel.Info, "极性力场：时间停止期间再次按下，直接结束（剩余 " + __instance.stock.ToString() + " 层充能）。");
                return false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "取消时间停止异常（已放行本次技能）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Harmony postfix on the game's final recharge interval, for the polar field skill only.
        /// IgnoreCooldownReduction wins and puts back the base value. Otherwise
        /// SpecialCooldownScaling turns the game's reduction fraction into a capped number of
        /// seconds. With both off, the game's value stands.
        /// </summary>
        public static void CalculateFinalRechargeIntervalPostfix(GenericSkill __instance, ref float __result)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return;
                }
                if (!MatchesBlinding(__instance))
                {
                    return;
                }
                SkillDef def = __instance.skillDef;
                if (def == null)
                {
                    return;
                }
                float baseInterval = def.baseRechargeInterval;
                // A zero or negative base is left alone. This also keeps the ratio below from
                // dividing by zero.
                if (baseInterval <= 0f)
                {
                    return;
                }
                if (_ignoreCooldownReduction == null || _ignoreCooldownReduction.Value)
                {
                    if (!_ignoreCdLogged)
                    {
                        _ignoreCdLogged = true;
                        Log(LogLevel.Info, "极性力场冷却：原版这次会算成 " + __result.ToString("0.###") + "s（受冷却缩减影响），已改写回基准 " + baseInterval.ToString("0.##") + "s —— 这个技能不受任何冷却缩减影响。");
                    }
                    __result = baseInterval;
                    return;
                }
                if (_specialCooldown == null || !_specialCooldown.Value)
                {
                    return;
                }
                float cap = _cooldownReductionCap == null ? DefaultCooldownReductionCap : _cooldownReductionCap.Value;
                // Worked example: base 12 and game result 4.5 give a ratio of 1 − 4.5/12 = 0.625.
                // With cap 7 that is 4.375 s removed, so the final value is 12 − 4.375 = 7.625.
                // Clamp01 keeps a result above base (ratio < 0) at zero reduction.
                float reductionRatio = 1f - __result / baseInterval;
                reductionRatio = Mathf.Clamp01(reductionRatio);
                float reducedSeconds = reductionRatio * Mathf.Max(0f, cap);
                // The 0.1 s floor only applies when the cap is at least as large as the base
                // interval.
                float finalInterval = Mathf.Max(0.1f, baseInterval - reducedSeconds);
                if (!_scalingLogged)
                {
                    _scalingLogged = true;
                    Log(LogLevel.Info, "极性力场冷却：原版会缩到 " + __result.ToString("0.###") + "s（缩减 " + (reductionRatio * 100f).ToString("0.#") + "%），按特殊方式实际只缩减 " + reducedSeconds.ToString("0.###") + "s → 最终 " + finalInterval.ToString("0.###") + "s（上限 " + cap.ToString("0.##") + "s，基准 " + baseInterval.ToString("0.##") + "s）。");
                }
                __result = finalInterval;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」特殊冷却结算异常（已按原版放行）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Harmony postfix that runs after the game rebuilds max stock, and pins the polar field
        /// skill to MaxStock. Example: MaxStock 5 while an item gives +2 bonus. The bonus field is
        /// zeroed, maxStock is forced from 7 back to 5, and a stock of 7 is clipped to 5. With
        /// MaxStock 0 or less, the game's result stands.
        /// </summary>
        public static void RecalculateMaxStockPostfix(GenericSkill __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return;
                }
                int maxStock = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
                if (maxStock <= 0)
                {
                    return;
                }
                if (!MatchesBlinding(__instance))
                {
                    return;
                }
                // Zeroing the body bonus also feeds the game's next recalculation. maxStock is
                // written directly as well, because that is the value for this pass.
                FieldInfo bonusStock = BonusStockField();
                if (bonusStock != null)
                {
                    bonusStock.SetValue(__instance, 0);
                }
                if (__instance.maxStock != maxStock)
                {
                    SetSkillInt(__instance, "maxStock", maxStock);
                }
                if (__instance.stock > maxStock)
                {
                    SetSkillInt(__instance, "stock", maxStock);
                }
                if (!_stockLogged)
                {
                    _stockLogged = true;
                    Log(LogLevel.Info, "极性力场充能：层数已锁死为 " + maxStock.ToString() + " 层（额外充能道具不再对它生效）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」限制充能层数异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Identifies the polar field skill from the live skillDef, with the reflected accessor as
        /// a fallback. Any exception counts as "not a match" so hooks pass through.
        /// </summary>
        private static bool MatchesBlinding(GenericSkill skill)
        {
            if (skill == null)
            {
                return false;
            }
            try
            {
                SkillDef def = skill.skillDef;
                if (def == null)
                {
                    def = SkillDefOf(skill);
                }
                return def != null && IsBlindingSkillDef(def);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// GenericSkill exposes maxStock and stock with no public setter, so this writes the
        /// auto-property's backing field by its reflected name. If there is no such field it calls
        /// the setter instead. If neither exists, nothing happens and no error is raised. Lookups
        /// are not cached.
        /// </summary>
        private static void SetSkillInt(GenericSkill skill, string name, int value)
        {
            FieldInfo backingField = AccessTools.Field(typeof(GenericSkill), "<" + name + ">k__BackingField");
            if (backingField != null)
            {
                backingField.SetValue(skill, value);
                return;
            }
            MethodInfo setter = AccessTools.Method(typeof(GenericSkill), "set_" + name, new[] { typeof(int) });
            if (setter != null)
            {
                setter.Invoke(skill, new object[] { value });
            }
        }

        /// <summary>
        /// Lazily resolves the body-bonus stock field once. A null result is cached too, and
        /// RecalculateMaxStockPostfix then skips the zeroing.
        /// </summary>
        private static FieldInfo BonusStockField()
        {
            if (_bonusStockLooked)
            {
                return _bonusStockField;
            }
            _bonusStockLooked = true;
            _bonusStockField = AccessTools.Field(typeof(GenericSkill), "bonusStockFromBody");
            return _bonusStockField;
        }

        /// <summary>
        /// Runs for every projectile fired, so the cheap checks come first. Returning false cancels
        /// the spawn whenever the prefab name matches, on the server. Trigger itself only acts on
        /// the server, so a client's throw goes ahead as before.
        /// </summary>
        public static bool SuppressThrownDevicePrefix(FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return true;
                }
                // A prefab name comparison needs a prefab, so a projectile without one passes
                // through.
                if (fireProjectileInfo.projectilePrefab == null)
                {
                    return true;
                }
                // The name is compared ignoring case. Any projectile whose prefab is named
                // RailgunnerMineAlt counts as the device, whatever fired it.
                if (!string.Equals(fireProjectileInfo.projectilePrefab.name, ThrownPrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (!NetworkServer.active)
                {
                    return true;
                }
                // OwnerBody gives null when the projectile has no owner or the owner has no
                // CharacterBody. Trigger still runs then, but records no caster.
                Trigger(OwnerBody(fireProjectileInfo.owner));
                return false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」拦截投掷异常（已放行本次投掷）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Harmony postfix on the mine-throw state's OnEnter. During a boosted stop it divides the
        /// state's duration by TimeStop.Boost, so the state ends on time in real seconds and does
        /// not drag on in slowed game time. Example: a 0.5 s duration with Boost 100 becomes 0.005
        /// s.
        /// </summary>
        public static void FireMineOnEnterPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }
                // The patch sits on the shared base class, so only the blinding subclass, matched
                // by short type name, is changed here.
                if (__instance.GetType().Name != BlindingStateShortName)
                {
                    return;
                }
                if (!NetworkServer.active)
                {
                    return;
                }
                // Only a state entered within CastMemoryWindow real seconds of a cast is
                // shortened. States from unrelated throws are left alone.
                if (Time.unscaledTime - _lastCastAt > CastMemoryWindow)
                {
                    return;
                }
                // A Boost of 1.0001 or less would barely change the duration, so the state is left
                // as it is.
                if (!TimeStop.IsBoosting || TimeStop.Boost <= 1.0001f)
                {
                    return;
                }
                float boost = TimeStop.Boost;
                // The type and field are resolved again on every call. A null at either step
                // leaves the duration as it is.
                Type baseFireMineType = AccessTools.TypeByName(BaseFireMineTypeName);
                FieldInfo durationField = baseFireMineType == null ? null : AccessTools.Field(baseFireMineType, "duration");
                if (durationField == null)
                {
                    return;
                }
                float duration = (float)durationField.GetValue(__instance);
                durationField.SetValue(__instance, duration / boost);
                Log(LogLevel.Info, "极性力场：技能状态时长 " + duration.ToString("0.###") + "s -> " + (duration / boost).ToString("0.####") + "s（时间放慢 " + (1f / boost).ToString("0.####") + " 倍，让技能在真实时间里按时结束）。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」压缩技能状态时长异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Server-side toggle run from the suppressed throw. During a stop it ends the stop and
        /// starts the hold lockout. Otherwise it stores the cast time, sets up TimeStop's per-cast
        /// settings and starts a new stop, then plays the sounds.
        /// </summary>
        private static void Trigger(CharacterBody caster)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (caster != null)
            {
                _lastCaster = caster;
            }
            // This path does the same work as ExecuteIfReadyPrefix's. It is reached when that
            // prefix is not attached. The cast itself goes ahead there, so stock has already been
            // used.
            if (TimeStop.IsActive)
            {
                _holdBlocked = true;
                GenericSkill utility = caster == null || caster.skillLocator == null ? null : caster.skillLocator.utility;
                TimeStop.End();
                Log(LogLevel.Info, "极性力场：时间停止期间再次按下，直接结束（剩余 " + (utility == null ? "?" : utility.stock.ToString()) + " 层充能）。");
                return;
            }
            float duration = TimeStopDuration;
            string mode = _timeStopMode == null ? "Scale" : _timeStopMode.Value;
            float scale = _timeScale == null ? 0.01f : _timeScale.Value;
            bool compensateJump = _compensateJump != null && _compensateJump.Value;
            // Stored before Start so FireMineOnEnterPostfix can match the mine state that follows
            // this cast.
            _lastCastAt = Time.unscaledTime;
            AttackRecoveryReset.OnTimeStopBegun(caster);
            // ForceCompensate, the release delay and CastSkill are set before Start, which may
            // read them when it begins.
            TimeStop.ForceCompensate = _forceCompensate == null || _forceCompensate.Value;
            // Runs before Start. BlockOwnSkill first unblocks any skill left blocked by an earlier
            // cast.
            BlockOwnSkill(caster);
            // When ReleaseSkillState is on (or unbound), the delay comes from
            // ReleaseSkillStateDelay (0.1 if unbound). When it is off, 0 is passed, and per the
            // setting text 0 or less means no early release.
            TimeStop.ReleaseSkillStateAfter = _releaseSkillState == null || _releaseSkillState.Value ? (_releaseDelay == null ? 0.1f : _releaseDelay.Value) : 0f;
            TimeStop.CastSkill = caster == null || caster.skillLocator == null ? null : caster.skillLocator.utility;
            TimeStop.Start(caster, duration, mode, scale, compensateJump,
                _freezeProjectiles == null || _freezeProjectiles.Value,
                _freezeAllies == null || _freezeAllies.Value,
                _ignoreFallDamage == null || _ignoreFallDamage.Value);
            TimeStopSound.Play();
            TimeStopSound.PlayLayer();
            if (!_startLogged)
            {
                _startLogged = true;
                Log(LogLevel.Info, "极性力场装置：装置不再投出，按下技能立刻让时间停止 " + duration.ToString("0.##") + " 秒（方式 " + mode + "，施法者 " + (caster == null ? "未知" : caster.GetDisplayName()) + " 不受影响）。");
            }
        }

        /// <summary>
        /// Run it repeatedly. Order matters: TimeStop advances first, so the IsActive reads below
        /// see this frame's result. Then the filter, the edge detection, the hold lockout and the
        /// sound update follow, and a skill blocked by BlockOwnSkill is released once the stop is
        /// over. Exceptions are logged so one bad frame does not break later ones.
        /// </summary>
        public static void Tick()
        {
            try
            {
                TimeStop.GuardTick();
                TimeStop.Tick(_refreshInterval == null ? 0.25f : _refreshInterval.Value);
                GrayscaleFilter.Update(TimeStop.IsActive);
                // The falling edge also covers a natural expiry, not only a second press: a key
                // still held when the stop runs out will not restart it.
                if (_wasActive && !TimeStop.IsActive)
                {
                    _holdBlocked = true;
                }
                _wasActive = TimeStop.IsActive;
                // The lockout also clears when there is no known caster, because IsHoldingUtility
                // then returns false.
                if (_holdBlocked && !IsHoldingUtility(_lastCaster))
                {
                    _holdBlocked = false;
                }
                TimeStopSound.Update();
                if (_blockedSkill != null && !TimeStop.IsActive)
                {
                    UnblockOwnSkill();
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」刷新异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Optionally blocks the caster's own skill while the stop runs, so its cooldown does not
        /// advance. The flag is set on the shared SkillDef asset, so it applies to every
        /// GenericSkill using that def. The skill is remembered only if SetBlocked worked.
        /// </summary>
        private static void BlockOwnSkill(CharacterBody caster)
        {
            // Always runs first, so a block from an earlier cast is released even when blocking is
            // now off.
            UnblockOwnSkill();
            if (_blockOwnCooldown == null || !_blockOwnCooldown.Value)
            {
                return;
            }
            if (caster == null || caster.skillLocator == null)
            {
                return;
            }
            GenericSkill utility = caster.skillLocator.utility;
            // IsPolarFieldSkill also requires at least one of its three options. With
            // BlockOwnCooldown on here that condition always holds.
            if (utility == null || !IsPolarFieldSkill(utility))
            {
                return;
            }
            SkillDef def = SkillDefOf(utility);
            if (def != null && !def.isCooldownBlockedUntilManuallyReset)
            {
                def.isCooldownBlockedUntilManuallyReset = true;
            }
            if (!SetBlocked(utility, true))
            {
                return;
            }
            float duration = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            _blockedSkill = utility;
            Log(LogLevel.Info, "极性力场：自己已封禁，冷却在这 " + duration.ToString("0.##") + " 秒里一格都不走，时间停止结束时解禁后才开始转。");
        }

        /// <summary>
        /// The field is cleared before any checks, so a skill whose object is gone is dropped
        /// rather than retried every Tick.
        /// </summary>
        private static void UnblockOwnSkill()
        {
            GenericSkill skill = _blockedSkill;
            _blockedSkill = null;
            if (skill == null)
            {
                return;
            }
            try
            {
                // A destroyed GenericSkill compares equal to null under Unity's overloaded
                // equality. A throw while reaching it is treated the same way.
                if (skill.gameObject == null)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            if (SetBlocked(skill, false))
            {
                Log(LogLevel.Info, "极性力场：自己已解禁，冷却从现在开始转（" + skill.cooldownRemaining.ToString("0.##") + "s）。");
            }
        }

        /// <summary>
        /// Tries the game's SetBlockedCooldownSkillState(bool) first, then an isCooldownBlocked
        /// property. Both are looked up on every call. It returns true only when one of them was
        /// invoked without throwing.
        /// </summary>
        private static bool SetBlocked(GenericSkill skill, bool blocked)
        {
            try
            {
                MethodInfo setBlockedMethod = AccessTools.Method(typeof(GenericSkill), "SetBlockedCooldownSkillState", new[] { typeof(bool) });
                if (setBlockedMethod != null)
                {
                    setBlockedMethod.Invoke(skill, new object[] { blocked });
                    return true;
                }
                PropertyInfo blockedProperty = AccessTools.Property(typeof(GenericSkill), "isCooldownBlocked");
                if (blockedProperty != null)
                {
                    blockedProperty.SetValue(skill, blocked, null);
                    return true;
                }
                Log(LogLevel.Warning, "封禁技能失败：找不到 SetBlockedCooldownSkillState / isCooldownBlocked。");
                return false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "封禁/解禁技能异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Like IsPolarFieldSkillFast, but gated: when CooldownStartsOnSkillEnd, BlockOwnCooldown
        /// and AutoExtend are all off, it answers false even for the right skill. Exceptions also
        /// give false.
        /// </summary>
        private static bool IsPolarFieldSkill(GenericSkill skill)
        {
            if (skill == null)
            {
                return false;
            }
            bool cooldownOnSkillEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
            bool blockOwnCooldown = _blockOwnCooldown != null && _blockOwnCooldown.Value;
            bool autoExtend = _autoExtend != null && _autoExtend.Value;
            if (!cooldownOnSkillEnd && !blockOwnCooldown && !autoExtend)
            {
                return false;
            }
            try
            {
                SkillDef def = SkillDefOf(skill);
                if (def != null && IsBlindingSkillDef(def))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads skillDef through a reflected property that is cached after the first lookup. If
        /// there is no such property it falls back to a field of that name, looked up on every
        /// call. It returns null when neither exists.
        /// </summary>
        private static SkillDef SkillDefOf(GenericSkill skill)
        {
            if (!_skillDefPropertyLooked)
            {
                _skillDefPropertyLooked = true;
                _skillDefProperty = AccessTools.Property(typeof(GenericSkill), "skillDef");
            }
            if (_skillDefProperty != null)
            {
                return _skillDefProperty.GetValue(skill, null) as SkillDef;
            }
            FieldInfo field = AccessTools.Field(typeof(GenericSkill), "skillDef");
            if (field != null)
            {
                return field.GetValue(skill) as SkillDef;
            }
            return null;
        }

        /// <summary>
        /// One-shot edit of the shared SkillDef assets. It returns without setting _cooldownPatched
        /// while BodyCatalog is not yet available, so a later call retries. Every other path sets
        /// the flag, failures included, so it never runs twice.
        /// </summary>
        public static void TryPatchCooldown()
        {
            if (_cooldownPatched || _enabled == null || !_enabled.Value)
            {
                return;
            }
            try
            {
                if (!BodyCatalog.availability.available)
                {
                    return;
                }
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(RailgunnerBodyName);
                if (bodyPrefab == null)
                {
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 RailgunnerBody，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }
                SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
                if (locator == null || locator.utility == null)
                {
                    Log(LogLevel.Error, "RailgunnerBody 上取不到 utility 技能槽，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }
                SkillFamily family = locator.utility.skillFamily;
                if (family == null || family.variants == null)
                {
                    Log(LogLevel.Error, "磁轨炮手 utility 技能族为空，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }
                float cooldown = _cooldown == null ? DefaultCooldown : _cooldown.Value;
                int maxStock = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
                bool matched = false;
                foreach (SkillFamily.Variant variant in family.variants)
                {
                    SkillDef def = variant.skillDef;
                    if (def == null || !IsBlindingSkillDef(def))
                    {
                        continue;
                    }
                    float oldInterval = def.baseRechargeInterval;
                    // A MaxStock of 0 or less leaves baseMaxStock as the game set it. The cooldown
                    // is written every time.
                    def.baseRechargeInterval = cooldown;
                    int oldMaxStock = def.baseMaxStock;
                    if (maxStock > 0)
                    {
                        def.baseMaxStock = maxStock;
                    }
                    def.beginSkillCooldownOnSkillEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
                    // Here an unbound entry counts as on. BlockOwnSkill treats an unbound entry as
                    // off.
                    if (_blockOwnCooldown == null || _blockOwnCooldown.Value)
                    {
                        def.isCooldownBlockedUntilManuallyReset = true;
                    }
                    ApplyUsableDuringOtherSkills(def, bodyPrefab);
                    matched = true;
                    Log(LogLevel.Info, "极性力场：每层冷却 " + oldInterval.ToString("0.##") + "s -> " + cooldown.ToString("0.##") + "s，充能层数 " + oldMaxStock.ToString() + " -> " + def.baseMaxStock.ToString() + "，冷却起始方式 beginSkillCooldownOnSkillEnd=" + def.beginSkillCooldownOnSkillEnd.ToString() + "（SkillDef " + def.skillNameToken + "）");
                }
                if (!matched)
                {
                    Log(LogLevel.Warning, "磁轨炮手 utility 技能族里没匹配到「极性力场装置」，冷却未修改。");
                }
                else
                {
                    // The defs now differ from the values that existing bodies' GenericSkills were
                    // built from, so those skills are brought up to date.
                    RefreshLiveBodies();
                }
                _cooldownPatched = true;
            }
            catch (Exception e)
            {
                _cooldownPatched = true;
                Log(LogLevel.Error, "修改极性力场冷却异常（已放弃重试）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Moves the skill onto another state machine and raises it to PrioritySkill, so it can run
        /// while another skill holds the weapon machine. An empty or whitespace setting falls back
        /// to WeaponMine. If neither that name nor Body is on the prefab, the def is left
        /// unchanged.
        /// </summary>
        private static void ApplyUsableDuringOtherSkills(SkillDef def, GameObject prefab)
        {
            if (_usableDuringOtherSkills == null || !_usableDuringOtherSkills.Value)
            {
                return;
            }
            string wanted = _utilityStateMachine == null ? DefaultUtilityStateMachine : (_utilityStateMachine.Value ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(wanted))
            {
                wanted = DefaultUtilityStateMachine;
            }
            string resolved = ResolveStateMachineName(prefab, wanted);
            if (resolved == null)
            {
                Log(LogLevel.Warning, "在 RailgunnerBody 上找不到状态机「" + wanted + "」（也找不到 Body），极性力场仍留在原状态机上，开枪时可能按不出来。");
                return;
            }
            string previous = def.activationStateMachineName;
            if (!string.Equals(previous, resolved, StringComparison.Ordinal))
            {
                def.activationStateMachineName = resolved;
            }
            def.interruptPriority = InterruptPriority.PrioritySkill;
            Log(LogLevel.Info, "极性力场：状态机 " + (string.IsNullOrEmpty(previous) ? "空" : previous) + " -> " + resolved + "，打断优先级 -> PrioritySkill（现在开枪 / 开镜 / 蓄力期间也能随时按出来，且不会打断当前动作）。");
        }

        /// <summary>
        /// Two passes, so an exact match for the wanted name wins even if a Body machine comes
        /// earlier in the list. Example: "WeaponMine" on a prefab that has both returns WeaponMine.
        /// A prefab without it returns Body, and one with neither returns null.
        /// </summary>
        private static string ResolveStateMachineName(GameObject prefab, string wanted)
        {
            EntityStateMachine[] machines = prefab.GetComponents<EntityStateMachine>();
            if (machines == null || machines.Length == 0)
            {
                return null;
            }
            foreach (EntityStateMachine machine in machines)
            {
                if (machine != null && string.Equals(machine.customName, wanted, StringComparison.Ordinal))
                {
                    return wanted;
                }
            }
            foreach (EntityStateMachine machine in machines)
            {
                if (machine != null && string.Equals(machine.customName, FallbackStateMachine, StringComparison.Ordinal))
                {
                    return FallbackStateMachine;
                }
            }
            return null;
        }

        /// <summary>
        /// Three checks in order: the resolved state type, the serialized state type name, then the
        /// skill name token. An exception in the first two (for example a null activationState)
        /// falls through to the token check.
        /// </summary>
        private static bool IsBlindingSkillDef(SkillDef def)
        {
            try
            {
                Type blindingType = BlindingStateType();
                if (blindingType != null && def.activationState.stateType == blindingType)
                {
                    return true;
                }
                string typeName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(typeName) && typeName == BlindingStateTypeName)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(def.skillNameToken))
            {
                return def.skillNameToken == BlindingSkillNameToken;
            }
            return false;
        }

        /// <summary>
        /// The state type is resolved only once. A null result is cached too, and the name-based
        /// checks in IsBlindingSkillDef then carry the match.
        /// </summary>
        private static Type BlindingStateType()
        {
            if (_blindingTypeLooked)
            {
                return _blindingType;
            }
            _blindingTypeLooked = true;
            _blindingType = AccessTools.TypeByName(BlindingStateTypeName);
            return _blindingType;
        }

        /// <summary>
        /// Applies the edited defs to bodies that already exist. For the polar field skill it first
        /// points the GenericSkill at the new state machine, then recalculates values. On the first
        /// run only, it tops stock up to MaxStock, so a fresh setup starts full.
        /// </summary>
        private static void RefreshLiveBodies()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null)
                {
                    continue;
                }
                SkillLocator locator = body.skillLocator;
                if (locator == null || locator.utility == null)
                {
                    continue;
                }
                GenericSkill utility = locator.utility;
                bool isPolarField = IsPolarFieldSkillFast(utility);
                if (_usableDuringOtherSkills != null && _usableDuringOtherSkills.Value && isPolarField)
                {
                    ForceResolveStateMachine(utility, body.gameObject);
                }
                // Runs for every utility skill, not just this one. RecalculateMaxStockPostfix then
                // pins the polar field skill's stock.
                utility.RecalculateValues();
                if (isPolarField && !_stockFilled)
                {
                    int maxStock = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
                    if (maxStock > 0 && utility.stock < maxStock)
                    {
                        SetSkillInt(utility, "stock", maxStock);
                    }
                }
            }
            // Set after the loop whatever the bodies were, so later calls never refill stock.
            _stockFilled = true;
        }

        /// <summary>
        /// A GenericSkill keeps the state machine it resolved earlier, so changing
        /// activationStateMachineName on the def does not move it by itself. This writes the first
        /// machine whose customName matches into the stateMachine backing field. With no match, the
        /// skill keeps its machine.
        /// </summary>
        private static void ForceResolveStateMachine(GenericSkill skill, GameObject bodyObject)
        {
            SkillDef def = SkillDefOf(skill);
            string machineName = def == null ? null : def.activationStateMachineName;
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            EntityStateMachine[] machines = bodyObject.GetComponents<EntityStateMachine>();
            if (machines == null)
            {
                return;
            }
            foreach (EntityStateMachine machine in machines)
            {
                if (machine == null || !string.Equals(machine.customName, machineName, StringComparison.Ordinal))
                {
                    continue;
                }
                FieldInfo field = StateMachineField();
                if (field == null)
                {
                    return;
                }
                try
                {
                    field.SetValue(skill, machine);
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "重指向技能状态机异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
                return;
            }
        }

        private static FieldInfo StateMachineField()
        {
            if (_stateMachineFieldLooked)
            {
                return _stateMachineField;
            }
            _stateMachineFieldLooked = true;
            _stateMachineField = AccessTools.Field(typeof(GenericSkill), "<stateMachine>k__BackingField");
            return _stateMachineField;
        }

        /// <summary>
        /// No config gating, unlike IsPolarFieldSkill. The hooks use it to find the skill whatever
        /// the optional features are.
        /// </summary>
        private static bool IsPolarFieldSkillFast(GenericSkill skill)
        {
            if (skill == null)
            {
                return false;
            }
            SkillDef def = SkillDefOf(skill);
            return def != null && IsBlindingSkillDef(def);
        }

        /// <summary>
        /// Reads the PNG beside the plugin assembly. The 2×2 texture is a start size that LoadImage
        /// replaces with the decoded image's size. If the assembly has no directory, the path is
        /// relative to the working directory.
        /// </summary>
        private static void LoadIcon()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(PolarField).Assembly.Location) ?? string.Empty, IconFileName);
                if (!File.Exists(path))
                {
                    Log(LogLevel.Warning, "极性力场：找不到图标文件 " + path + "，时间停止期间技能图标保持原样。");
                    return;
                }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                byte[] bytes = File.ReadAllBytes(path);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    Log(LogLevel.Warning, "极性力场：图标解码失败 " + path + "，时间停止期间技能图标保持原样。");
                    return;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per unit.
                _activeIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                _activeIcon.name = "texSparklePolarFieldGrayscaleIcon";
                Log(LogLevel.Info, "极性力场：时间停止图标已加载 " + path + "（" + texture.width.ToString() + "x" + texture.height.ToString() + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "极性力场：加载图标异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Harmony postfix on GenericSkill.icon. While a stop is active it returns the gray sprite
        /// for the caster's utility slot only, so other players' icons and other slots are left
        /// alone. All exceptions are swallowed, since the getter may be read often.
        /// </summary>
        public static void IconPostfix(GenericSkill __instance, ref Sprite __result)
        {
            try
            {
                if (_activeIcon == null || !TimeStop.IsActive || __instance == null)
                {
                    return;
                }
                CharacterBody caster = TimeStop.Caster;
                if (caster == null || caster.skillLocator == null)
                {
                    return;
                }
                if (!ReferenceEquals(__instance, caster.skillLocator.utility))
                {
                    return;
                }
                __result = _activeIcon;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Answers TimeStop's on-expire callback. If AutoExtend is on and the caster's polar field
        /// skill has stock, it takes one charge and returns one more TimeStopDuration. Example: 3
        /// charges left means 2 after the call, and 1 s is returned. Any other case returns 0 so
        /// the stop ends.
        /// </summary>
        private static float TryConsumeChargeForExtension()
        {
            if (_autoExtend == null || !_autoExtend.Value)
            {
                return 0f;
            }
            CharacterBody caster = TimeStop.Caster;
            if (caster == null || caster.skillLocator == null)
            {
                return 0f;
            }
            GenericSkill utility = caster.skillLocator.utility;
            if (!IsPolarFieldSkillFast(utility) || utility.stock <= 0)
            {
                return 0f;
            }
            utility.DeductStock(1);
            float duration = TimeStopDuration;
            TimeStopSound.PlayLayer();
            Log(LogLevel.Info, "极性力场：消耗 1 层充能续期 " + duration.ToString("0.##") + " 秒（剩余 " + utility.stock.ToString() + " 层）。");
            return duration;
        }

        /// <summary>
        /// skill3 is the utility slot's input. A missing body or input bank, or an exception, reads
        /// as not held, which lifts the hold lockout.
        /// </summary>
        private static bool IsHoldingUtility(CharacterBody body)
        {
            try
            {
                if (body == null || body.inputBank == null)
                {
                    return false;
                }
                return body.inputBank.skill3.down;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Floored at 0.05 s, so a TimeStopDuration of 0 or less still gives a 0.05 s stop.
        /// </summary>
        private static float TimeStopDuration
        {
            get
            {
                if (_timeStopDuration != null)
                {
                    return Mathf.Max(0.05f, _timeStopDuration.Value);
                }
                return DefaultTimeStopDuration;
            }
        }

        /// <summary>
        /// Returns the owner's CharacterBody, or null if the owner is missing or has none.
        /// </summary>
        private static CharacterBody OwnerBody(GameObject owner)
        {
            if (owner != null)
            {
                return owner.GetComponent<CharacterBody>();
            }
            return null;
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger, so helpers are safe to call earlier.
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
