/*
 * Reworks the Railgunner's polar field device skill using BepInEx and Harmony. A prefix on
 * ProjectileManager.FireProjectile catches the server-side launch of the device's projectile,
 * skips it, and starts a shared TimeStop session for the caster instead. Init binds the config and
 * should run before Patch and the other entry points, because most members read the ConfigEntry
 * fields and pick fallbacks while those are null. TryPatchCooldown edits the skill's SkillDef once
 * the body catalog is ready and refreshes live bodies, while postfixes on GenericSkill rewrite the
 * final recharge interval and clamp charges. Tick, called every frame, drives TimeStop and its
 * effects and releases the cooldown block once the stop ends.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    /// <summary>
    /// 磁轨炮手「极性力场装置」(FireMineBlinding) 的重做：
    ///   拦下本技能投出的装置（ProjectileManager.FireProjectile 的 Prefix），改为按下技能立刻进入时间停止，施法者本人不受影响；
    ///   冷却、冷却缩减、充能层数与所在状态机均可配置。
    /// </summary>
    public static class PolarField
    {
        /// <summary>
        /// Body name looked up with BodyCatalog.FindBodyPrefab in TryPatchCooldown; that prefab
        /// supplies both the utility skill family and the state machines searched by
        /// ResolveStateMachineName.
        /// </summary>
        private const string RailgunnerBodyName = "RailgunnerBody";

        /// <summary>极性力场 SkillDef 的 skillNameToken，用于兜底识别。</summary>
        private const string BlindingSkillNameToken = "RAILGUNNER_UTILITY_ALT_NAME";

        /// <summary>
        /// Full type name of the skill's activation state, used both to resolve the Type by
        /// reflection and as a plain string match against activationState.typeName.
        /// </summary>
        private const string BlindingStateTypeName = "EntityStates.Railgunner.Weapon.FireMineBlinding";

        /// <summary>投掷动作的状态基类；时间停止期间在它的 OnEnter 之后压缩 duration。</summary>
        private const string BaseFireMineTypeName = "EntityStates.Railgunner.Weapon.BaseFireMine";

        /// <summary>「在使用别的技能时照常施放」开启时默认挪到的状态机（按 EntityStateMachine.customName 匹配）。</summary>
        private const string DefaultUtilityStateMachine = "WeaponMine";

        /// <summary>兜底：想要的状态机在这具角色的 prefab 上不存在时退回「通用身体状态机」。</summary>
        private const string FallbackStateMachine = "Body";

        /// <summary>拦截 FireProjectile 时用来辨认「极性力场投出的装置」的 prefab 名。</summary>
        private const string ThrownPrefabName = "RailgunnerMineAlt";

        /// <summary>施法后这段真实时间内，FireMineBlinding 的状态时长才会被压缩。</summary>
        private const float CastMemoryWindow = 2f;

        // ---------------------------------------------------------------- 配置

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Each entry stays null until Init binds it; readers check for null and pick a fallback,
        /// so the module can run with fallback values if it is called before Init.
        /// </summary>
        private static ConfigEntry<float> _timeStopDuration;
        private static ConfigEntry<string> _timeStopMode;
        private static ConfigEntry<float> _timeScale;
        private static ConfigEntry<bool> _compensateJump;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<bool> _freezeProjectiles;
        private static ConfigEntry<bool> _freezeAllies;

        private const float DefaultTimeStopDuration = 5f;

        /// <summary>CooldownReductionCap 的默认值（秒）。</summary>
        private const float DefaultCooldownReductionCap = 7f;

        /// <summary>MaxStock 的默认值（0=不限制，保持原版）。</summary>
        private const int DefaultMaxStock = 0;

        /// <summary>
        /// These options are applied partly once, to the SkillDef in TryPatchCooldown, and partly
        /// on every recalculation in the GenericSkill postfixes.
        /// </summary>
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

        /// <summary>
        /// Set in Init; Log drops messages while it is null.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>最近一次用极性力场触发时间停止的真实时间。</summary>
        private static float _lastCastAt = -999f;

        /// <summary>
        /// Set true after every final outcome of TryPatchCooldown, including failures and
        /// exceptions, so the SkillDef is edited at most once; it stays false only while the module
        /// is disabled or the body catalog is not yet available.
        /// </summary>
        private static bool _cooldownPatched;

        /// <summary>冷却期间被封禁的那个技能。停止 / 卸载时用它解禁，免得把技能永久留成封禁态。</summary>
        private static GenericSkill _blockedSkill;

        /// <summary>
        /// Null-safe wrapper, so methods called before Init do not throw just by logging.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>绑定配置。由 Plugin.Awake 调用。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // The logger is stored first so messages from the later patches have somewhere to go.
            _log = logger;

            // 时间停止这部分是共享模块，必须先初始化它，再绑定本模块的开关。
            TimeStop.Init(logger);

            // Every entry lives in the "PolarField" section; Bind returns the value already in the
            // config file when the key exists, so these defaults only apply to a fresh key.
            _enabled = cfg.Bind("PolarField", "Enabled", true,
                "是否重做「极性力场装置」。true = 去掉原版的减速领域 / 减速射弹，改成按下技能立刻让游戏内时间停止一段时间（施法者本人不受影响）；\nfalse = 完全保持原版。");
            _timeStopDuration = cfg.Bind("PolarField", "TimeStopDuration", DefaultTimeStopDuration,
                "按下技能后时间停止的持续时间（秒）。默认 5 秒。\n停止期间：敌人、队友、敌方射弹全部静止（不动、不攻击、不引爆），你可以自由行动与开火。");
            _timeStopMode = cfg.Bind("PolarField", "TimeStopMode", "Scale",
                "让世界停下来的做法：\nScale  = 全局时间缩放（推荐）。改 Time.timeScale，移动 / AI / 射弹 / 粒子 / buff 倒计时 / \n        DoT / 关卡计时一起变慢，与 debugtoolkit 的 time_scale 0.01 观感一致；你自己会被补偿回正常速度。\nFreeze = 逐对象冻结。把敌人身上的组件全关掉，你自己天然正常，但 CharacterBody 的计时、\n        粒子、DoT、关卡计时不在冻结范围内（这就是和 time_scale 有差别的地方）。\nBoth   = 两种一起上，最保险但改动也最多。");
            _timeScale = cfg.Bind("PolarField", "TimeScale", 0.01f,
                "TimeStopMode 为 Scale / Both 时，时间流速被压到多少倍。0.01 = 百分之一速度（默认）。\n0.05 = 二十分之一；0.001 = 千分之一，几乎完全静止。填 1 = 等于不减速（只有 Freeze 生效）。\n注意：Time.fixedDeltaTime 会同步乘上这个值，好让物理步频保持在 50 次/秒、画面不卡顿。");
            _compensateJump = cfg.Bind("PolarField", "CompensateJump", true,
                "时间停止期间是否补偿跳跃（跳跃力 ×(1/倍率)、重力 ×(1/倍率)²，滞空时间与跳跃高度都与平时一致）。\ntrue = 补偿（默认，推荐）：跳跃手感和平时一样，不会在空中飘；\nfalse = 不补偿：跳跃变成慢动作，而且因为下落速度没被吃掉，技能一结束人会猛地飞出去。");
            _cooldown = cfg.Bind("PolarField", "Cooldown", 12f,
                "「极性力场装置」的基础冷却（秒），改的是 SkillDef.baseRechargeInterval。\n12 = 与原版一致；40 = 明显更长。冷却类道具会在新基准上继续结算。");
            _freezeProjectiles = cfg.Bind("PolarField", "FreezeProjectiles", true,
                "时间停止期间是否把飞行中的射弹也冻住（停在半空）。false = 射弹继续飞。\n注意：你自己打出去的射弹永远不受影响（按 owner 判定）。");
            _freezeAllies = cfg.Bind("PolarField", "FreezeAllies", true,
                "时间停止期间是否连队友（以及玩家方召唤物、无人机）也一起停住。\ntrue = 除你以外的一切都停（最贴近 time_scale 0）；false = 队友还能行动。");
            _ignoreCooldownReduction = cfg.Bind("PolarField", "IgnoreCooldownReduction", true,
                "「极性力场装置」是否<b>完全不受任何冷却缩减影响</b>（外星脑袋、光通量肩甲、\n「降低冷却」类道具、以及一切改 cooldownScale / flatCooldownReduction 的效果一律无效）。\ntrue = 冷却永远是 Cooldown 里填的那个数（默认）：\n      在 GenericSkill.CalculateFinalRechargeInterval 结算完之后，直接把结果改写回基准值，\n      所以不管游戏算出多少，最终冷却恒等于 SkillDef.baseRechargeInterval；\nfalse = 按原版 / 按下面 SpecialCooldownScaling 的规则结算。");
            _specialCooldown = cfg.Bind("PolarField", "SpecialCooldownScaling", false,
                "【已默认关闭】这个技能从<b>冷却缩减</b>上获得的收益是否按特殊方式结算。\ntrue = 先问游戏「按原版规则，冷却被缩减了百分之多少」，再把这个比例乘上一个<b>固定的秒数</b>\n      （CooldownReductionCap），得到的才是真正缩减掉的秒数：\n      例：基准 12 秒 + 外星脑袋 25% + 光通量肩甲 50%\n          原版 12 × 0.75 × 0.5 = 4.5s → 被缩减了 7.5s = 62.5%\n          实际缩减 62.5% × 7 = 4.375s → 最终 12 − 4.375 = 7.625s。\n      效果：冷却缩减的收益被压到固定上限，拿再多也不会低于「基准 − 7」秒。\nfalse = 完全按原版结算（默认，与 v1.21.0 一致）。");
            _cooldownReductionCap = cfg.Bind("PolarField", "CooldownReductionCap", DefaultCooldownReductionCap,
                "上面那项开启时，冷却缩减最多能缩掉多少秒（固定值，默认 7）。\n12 秒基准下：完全不拿缩减 = 12s；缩减 100% = 12 − 7 = 5s（这就是最低冷却）。");
            _maxStock = cfg.Bind("PolarField", "MaxStock", DefaultMaxStock,
                "这个技能最多能有几层充能。\n0 = 不限制，保持原版（默认，与 v1.21.0 一致）；\n1 = 强光补燃剂之类的「额外充能」道具对它一律无效，层数会被强制压回 1。");
            _usableDuringOtherSkills = cfg.Bind("PolarField", "UsableDuringOtherSkills", true,
                "是否让「极性力场装置」可以<b>在使用别的技能时照常施放</b>（像「异端跨越」那样）。\n原版这个技能被硬塞在 Weapon 状态机上（和主武器 / 特殊技能共用），你一开枪它就被挡住按不出来；\n真正的判定在 SkillDef.CanExecute 里：拿 SkillDef.interruptPriority 去问状态机\n「当前状态的 GetMinimumInterruptPriority() 是不是 <= 我」，不是就返回 false、技能按不动。\ntrue = 把它挪到独立的地雷状态机（WeaponMine，原版默认地雷就是走它）并提到 PrioritySkill，\n      于是开枪 / 开镜 / 蓄力期间都能随时按出来，而且<b>不会打断你正在做的事</b>（默认）；\nfalse = 保持原版，开枪时按不出来。");
            _utilityStateMachine = cfg.Bind("PolarField", "UtilityStateMachine", DefaultUtilityStateMachine,
                "上面那项开启时，把「极性力场装置」放到哪个状态机上（按 EntityStateMachine.customName 匹配）。\nWeaponMine = 磁轨炮手投掷地雷的专属状态机（默认，与原版默认辅助技能一致，最稳）；\nBody = 通用身体状态机（异端跨越等 Lunar 辅助技能都走它）；\nWeapon = 原版值，等于不做改动。\n填的名字在角色身上找不到时会自动退回 Body，再找不到就放弃并打警告。");

            _cooldownOnSkillEnd = cfg.Bind("PolarField", "CooldownStartsOnSkillEnd", false,
                "【已默认关闭】「极性力场装置」的冷却是否等技能结束之后才开始转\n（游戏自带的机制，异端跨越就是这么做的：改 SkillDef.beginSkillCooldownOnSkillEnd，\n  只要技能状态还没结束，游戏自己的 GenericSkill.RunRecharge 就直接 return）。\ntrue = 技能期间不走 CD —— 但它的前提是「技能状态一直没结束」，而那正是把玩家锁住的原因，\n      实测会造成技能期间卡住，所以默认 false。\nfalse = 按原版，一按下去就开始转冷却（默认，绝对不会卡）。");
            _blockOwnCooldown = cfg.Bind("PolarField", "BlockOwnCooldown", false,
                "时间停止期间，把「极性力场装置」自己<b>封禁</b>（游戏自带的机制，虚假子嗣 BOSS 就是这么封玩家技能的）。\ntrue = 按下技能立刻封禁，时间停止结束时解禁（默认）：\n      被封禁期间 GenericSkill.RunRecharge 直接 return，<b>冷却一格都不走</b>；\n      解禁后从被封禁时的进度继续走 —— 也就是这 5 秒里 CD 一动不动，之后才开始转满 12 秒。\nfalse = 不封禁，冷却照常走（默认，与 v1.21.0 一致）。");
            _releaseSkillState = cfg.Bind("PolarField", "ReleaseSkillState", true,
                "按下技能后，是否主动把这次的技能动作收尾、立刻回到可自由行动的状态。\ntrue = 装置已经不投了，投掷动作没有意义；短暂延迟后强制回主状态（默认，保证绝对不会卡住）；\nfalse = 交给游戏自己等到动作播完（时间被放慢后可能要等很久，表现为「卡住」）。");
            _releaseDelay = cfg.Bind("PolarField", "ReleaseSkillStateDelay", 0.1f,
                "上面那项开启时，按下技能多久之后收尾（秒，真实时间）。默认 0.1 —— 特效和音效都来得及播，\n人却几乎立刻就能动。填 0 或负数 = 不主动收尾（同 ReleaseSkillState=false）。");
            _ignoreFallDamage = cfg.Bind("PolarField", "IgnoreFallDamage", true,
                "时间停止期间，施法者是否无视摔落伤害。\ntrue = 这 5 秒里从高处落地不会掉血（默认）；false = 与平时一样。");
            _forceCompensate = cfg.Bind("PolarField", "ForceCompensate", true,
                "排查用开关：进入时间停止的瞬间是否当场强制重算一次属性，让「你自己保持正常速度」的补偿立刻落地。\ntrue = 补偿立刻生效（默认，必须开着，否则你自己也会一起被慢放 100 倍）；\nfalse = 不复现修复，用来 A/B 对照「按下技能整个人卡住五秒」的成因。");

            // 时间停止只对极性力场自己的技能做冷却封禁 / 解禁。
            TimeStop.FreezeCooldownFilter = IsPolarFieldSkill;

            // Read in Tick on every frame rather than cached, so a changed value takes effect on
            // the next frame.
            _refreshInterval = cfg.Bind("PolarField", "RefreshInterval", 0.25f,
                "时间停止期间，每隔多少秒补扫一次新出现的对象（秒）。\n0.25 = 每 0.25 秒扫一遍；填 0 或负数 = 只在开始那一刻冻结一遍。");
        }

        /// <summary>
        /// Reports enabled before Init has bound the entry, because a null entry counts as true.
        /// </summary>
        public static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        /// <summary>写进启动日志的模块状态摘要。</summary>
        public static string Summary()
        {
            // The unchanged-skill tag is returned when disabled and also when unbound, which here
            // reads as disabled, unlike IsEnabled.
            if (_enabled == null || !_enabled.Value) return " [极性力场:原版未改动]";

            // Fallbacks for unbound entries; with no config the summary reads 5 seconds of stop,
            // 12 seconds of cooldown and a 0.01 scale.
            float duration = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            float cooldown = _cooldown == null ? 12f : _cooldown.Value;
            string mode = _timeStopMode == null ? "Scale" : _timeStopMode.Value;
            float timeScale = _timeScale == null ? 0.01f : _timeScale.Value;
            // Only "Freeze", in any letter case, is described as per-object freezing; "Scale",
            // "Both" and any unrecognised text are all reported as time scaling, with the factor
            // printed to at most four decimals.
            string effect = string.Equals(mode, "Freeze", StringComparison.OrdinalIgnoreCase)
                ? "逐对象冻结"
                : "时间缩放" + timeScale.ToString("0.####") + "倍";
            // The note about ignoring cooldown reduction is appended when the option is on or not
            // yet bound.
            bool ignoreReduction = _ignoreCooldownReduction == null || _ignoreCooldownReduction.Value;
            return " [极性力场:释放即生效/时间停止" + duration.ToString("0.##") + "秒/"
                + effect + "/自身不受影响/冷却" + cooldown.ToString("0.##") + "秒"
                + (ignoreReduction ? "(不受冷却缩减影响)" : "") + "]";
        }

        // ---------------------------------------------------------------- 补丁挂载

        /// <summary>在 Plugin.Awake 里调用一次：挂载本模块的全部补丁。</summary>
        public static void Patch(Harmony harmony)
        {
            // 发射拦截：拦下极性力场投出的装置，改为按下技能立刻生效。
            MethodInfo fire = AccessTools.Method(typeof(ProjectileManager), "FireProjectile",
                new Type[] { typeof(FireProjectileInfo) });
            // A missing method only logs; the remaining patches are still attempted, so the module
            // can end up partly patched.
            if (fire == null)
            {
                Log(LogLevel.Error, "「极性力场」补丁失败：找不到 ProjectileManager.FireProjectile(FireProjectileInfo)。");
            }
            else
            {
                // Harmony finds the prefix by name, so SuppressThrownDevicePrefix must stay
                // public, static and named exactly so; Harmony also passes arguments to a prefix
                // by matching parameter names, so fireProjectileInfo has to keep the original
                // method's parameter name.
                harmony.Patch(fire,
                    prefix: new HarmonyMethod(typeof(PolarField), "SuppressThrownDevicePrefix"));
                Log(LogLevel.Info, "补丁已挂载：ProjectileManager.FireProjectile <- SuppressThrownDevicePrefix（拦下极性力场装置的投掷，改为按下技能立刻生效）");
            }

            // 时间停止期间压缩技能状态（见 FireMineOnEnterPostfix）。
            Type baseFireMine = AccessTools.TypeByName(BaseFireMineTypeName);
            // The base state class is found by name at runtime; if it or its OnEnter is absent,
            // the state keeps its normal duration and only a warning is logged.
            MethodInfo onEnter = baseFireMine == null ? null : AccessTools.Method(baseFireMine, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "找不到 " + BaseFireMineTypeName + ".OnEnter，时间停止期间技能状态可能拖很久（功能不受影响）。");
            }
            else
            {
                // The postfix sits on the base-class OnEnter, so it can fire for other mine states
                // too; FireMineOnEnterPostfix filters them by short type name.
                harmony.Patch(onEnter,
                    postfix: new HarmonyMethod(typeof(PolarField), "FireMineOnEnterPostfix"));
                Log(LogLevel.Info, "补丁已挂载：BaseFireMine.OnEnter <- FireMineOnEnterPostfix（时间停止期间压缩技能状态时长）");
            }

            // 冷却：在结算点改写极性力场的最终冷却。
            MethodInfo recharge = AccessTools.Method(typeof(GenericSkill), "CalculateFinalRechargeInterval");
            // Without this postfix both IgnoreCooldownReduction and SpecialCooldownScaling have no
            // effect, while the Cooldown value written into the SkillDef still applies.
            if (recharge == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.CalculateFinalRechargeInterval，极性力场的特殊冷却结算不会生效。");
            }
            else
            {
                harmony.Patch(recharge,
                    postfix: new HarmonyMethod(typeof(PolarField), "CalculateFinalRechargeIntervalPostfix"));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.CalculateFinalRechargeInterval <- CalculateFinalRechargeIntervalPostfix（极性力场的冷却缩减按特殊方式结算）");
            }

            // 充能：按 MaxStock 限制极性力场的充能层数。
            MethodInfo recalcStock = AccessTools.Method(typeof(GenericSkill), "RecalculateMaxStock");
            // Without this postfix MaxStock has no effect.
            if (recalcStock == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.RecalculateMaxStock，极性力场的充能层数上限不会生效。");
            }
            else
            {
                harmony.Patch(recalcStock,
                    postfix: new HarmonyMethod(typeof(PolarField), "RecalculateMaxStockPostfix"));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.RecalculateMaxStock <- RecalculateMaxStockPostfix（极性力场的充能层数上限遵循 MaxStock 配置）");
            }
        }

        // ---------------------------------------------------------------- 冷却特殊结算

        /// <summary>只记一次的提示。</summary>
        private static bool _ignoreCdLogged;

        /// <summary>
        /// Like _ignoreCdLogged, these flags let each informational message appear once per
        /// process.
        /// </summary>
        private static bool _scalingLogged;

        private static bool _stockLogged;

        /// <summary>
        /// Each Looked flag records that the reflection lookup was tried, so a lookup that found
        /// nothing is cached as null and not repeated on every call.
        /// </summary>
        private static FieldInfo _bonusStockField;
        private static bool _bonusStockLooked;

        private static Type _blindingType;
        private static bool _blindingTypeLooked;

        private static PropertyInfo _skillDefProperty;
        private static bool _skillDefPropertyLooked;

        private static FieldInfo _stateMachineField;
        private static bool _stateMachineFieldLooked;

        /// <summary>极性力场状态类的短名。</summary>
        private const string BlindingStateShortName = "FireMineBlinding";

        /// <summary>GenericSkill.CalculateFinalRechargeInterval 的后缀：按配置改写极性力场的最终冷却。</summary>
        public static void CalculateFinalRechargeIntervalPostfix(GenericSkill __instance, ref float __result)
        {
            // Any exception is logged and swallowed; since __result is only assigned as the last
            // step of each branch, a throw leaves the game's own value in place.
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                // The enabled check comes before MatchesBlinding because this postfix runs for
                // every skill's recalculation.
                if (!MatchesBlinding(__instance)) return;

                SkillDef def = __instance.skillDef;
                if (def == null) return;

                float baseInterval = def.baseRechargeInterval;
                // A zero or negative base interval is left alone; this also guards the division in
                // the fraction step below.
                if (baseInterval <= 0f) return;

                // An unbound entry counts as on, so by default the game's computed value, whatever
                // reductions or increases it includes, is replaced by baseRechargeInterval, which
                // TryPatchCooldown set from the Cooldown option.
                if (_ignoreCooldownReduction == null || _ignoreCooldownReduction.Value)
                {
                    if (!_ignoreCdLogged)
                    {
                        _ignoreCdLogged = true;
                        Log(LogLevel.Info, "极性力场冷却：原版这次会算成 " + __result.ToString("0.###") + "s（受冷却缩减影响），已改写回基准 "
                            + baseInterval.ToString("0.##") + "s —— 这个技能不受任何冷却缩减影响。");
                    }
                    __result = baseInterval;
                    return;
                }

                // With the ignore option off, the scaling below applies only when its own option
                // is on; otherwise the game's value passes through unchanged.
                if (_specialCooldown == null || !_specialCooldown.Value) return;

                float cap = _cooldownReductionCap == null ? DefaultCooldownReductionCap : _cooldownReductionCap.Value;
                // Worked example: base 12 s and a game result of 6 s give 1 − 6/12 = 0.5; with cap
                // 7 that removes 3.5 s, so the final interval is 8.5 s. A game result above the
                // base, such as 15 s, gives −0.25, which clamps to 0 and keeps the full 12 s.
                float reducedFraction = 1f - __result / baseInterval;
                reducedFraction = Mathf.Clamp01(reducedFraction);
                // A negative cap counts as 0, so the skill then never drops below its base
                // interval.
                float reducedSeconds = reducedFraction * Mathf.Max(0f, cap);
                // The 0.1 s floor matters when the cap exceeds the base: base 5 s, cap 7 s and a
                // full reduction give 5 − 7 = −2, which is raised to 0.1 s.
                float finalInterval = Mathf.Max(0.1f, baseInterval - reducedSeconds);

                if (!_scalingLogged)
                {
                    _scalingLogged = true;
                    Log(LogLevel.Info, "极性力场冷却：原版会缩到 " + __result.ToString("0.###") + "s（缩减 " + (reducedFraction * 100f).ToString("0.#")
                        + "%），按特殊方式实际只缩减 " + reducedSeconds.ToString("0.###") + "s → 最终 " + finalInterval.ToString("0.###")
                        + "s（上限 " + cap.ToString("0.##") + "s，基准 " + baseInterval.ToString("0.##") + "s）。");
                }
                __result = finalInterval;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」特殊冷却结算异常（已按原版放行）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>GenericSkill.RecalculateMaxStock 的后缀：按 MaxStock 压住极性力场的充能层数。</summary>
        public static void RecalculateMaxStockPostfix(GenericSkill __instance)
        {
            // Runs after the game has recomputed the charges; a cap of 0 or less means no limit
            // and returns before the skill is even matched.
            try
            {
                if (_enabled == null || !_enabled.Value) return;

                int cap = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
                if (cap <= 0) return;
                if (!MatchesBlinding(__instance)) return;

                // bonusStockFromBody is zeroed by reflection only when that field exists; the
                // clamps below run either way.
                FieldInfo bonusField = BonusStockField();
                if (bonusField != null) bonusField.SetValue(__instance, 0);

                // maxStock is clamped before stock, so with cap 1 a skill holding 3 of 4 charges
                // ends at 1 of 1; values already at or below the cap are untouched.
                if (__instance.maxStock > cap) SetSkillInt(__instance, "maxStock", cap);
                if (__instance.stock > cap) SetSkillInt(__instance, "stock", cap);

                if (!_stockLogged)
                {
                    _stockLogged = true;
                    Log(LogLevel.Info, "极性力场充能：层数已锁死为 " + cap.ToString() + " 层（额外充能道具不再对它生效）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」限制充能层数异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to the reflected SkillDefOf when the property returns null; any exception
        /// counts as no match, so a failure here cannot alter another skill.
        /// </summary>
        private static bool MatchesBlinding(GenericSkill skill)
        {
            if (skill == null) return false;
            try
            {
                SkillDef def = skill.skillDef;
                if (def == null) def = SkillDefOf(skill);
                return def != null && IsBlindingSkillDef(def);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>写 GenericSkill 上的整数属性：优先写自动属性的存储字段，找不到再调 setter。</summary>
        private static void SetSkillInt(GenericSkill skill, string name, int value)
        {
            // Tries the storage field behind an auto-property, named in the <name>k__BackingField
            // pattern, then a set_ method taking one int; if neither exists the call does nothing
            // and reports nothing.
            FieldInfo backing = AccessTools.Field(typeof(GenericSkill), "<" + name + ">k__BackingField");
            if (backing != null)
            {
                backing.SetValue(skill, value);
                return;
            }

            MethodInfo setter = AccessTools.Method(typeof(GenericSkill), "set_" + name, new Type[] { typeof(int) });
            if (setter != null) setter.Invoke(skill, new object[] { value });
        }

        /// <summary>
        /// With the flag, a missing field is returned as null on every call without repeating the
        /// lookup.
        /// </summary>
        private static FieldInfo BonusStockField()
        {
            if (_bonusStockLooked) return _bonusStockField;
            _bonusStockLooked = true;
            _bonusStockField = AccessTools.Field(typeof(GenericSkill), "bonusStockFromBody");
            return _bonusStockField;
        }

        /// <summary>改冷却。BodyCatalog 可用后只改一次磁轨炮手极性力场的 SkillDef，
        /// 改完再刷新已经存在的角色，让它们也吃到新值。</summary>
        public static void TryPatchCooldown()
        {
            // The disabled check leaves _cooldownPatched false, so the edit can still happen on a
            // later call once the module is enabled.
            if (_cooldownPatched) return;
            if (_enabled == null || !_enabled.Value) return;

            try
            {
                // Returns without setting the flag, so callers can keep calling until BodyCatalog
                // is ready.
                if (!BodyCatalog.availability.available) return;

                GameObject prefab = BodyCatalog.FindBodyPrefab(RailgunnerBodyName);
                if (prefab == null)
                {
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 " + RailgunnerBodyName + "，极性力场冷却未修改。");
                    // A missing prefab, skill slot or family is treated as final: the flag is set
                    // so the same warning is not repeated on every call.
                    _cooldownPatched = true;
                    return;
                }

                SkillLocator locator = prefab.GetComponent<SkillLocator>();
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

                // Falls back to 12 s when the entry is unbound.
                float cooldown = _cooldown == null ? 12f : _cooldown.Value;
                bool changed = false;

                // Every matching variant in the family is modified, not just the first, and the
                // edit is made on the SkillDef instance the variant references.
                foreach (SkillFamily.Variant variant in family.variants)
                {
                    SkillDef def = variant.skillDef;
                    if (def == null) continue;
                    if (!IsBlindingSkillDef(def)) continue;

                    float oldCooldown = def.baseRechargeInterval;
                    def.baseRechargeInterval = cooldown;
                    // Written every time, so beginSkillCooldownOnSkillEnd becomes false when the
                    // option is off or unbound.
                    def.beginSkillCooldownOnSkillEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
                    // Unlike the line above, this flag is only ever set to true here; an unbound
                    // BlockOwnCooldown entry counts as on.
                    if (_blockOwnCooldown == null || _blockOwnCooldown.Value)
                        def.isCooldownBlockedUntilManuallyReset = true;
                    // Only acts when UsableDuringOtherSkills is on; it needs the prefab to check
                    // which state machine names actually exist.
                    ApplyUsableDuringOtherSkills(def, prefab);
                    changed = true;

                    Log(LogLevel.Info, "极性力场冷却：" + oldCooldown.ToString("0.##") + "s -> " + cooldown.ToString("0.##")
                        + "s，冷却起始方式=技能结束后（beginSkillCooldownOnSkillEnd=" + def.beginSkillCooldownOnSkillEnd
                        + "，SkillDef " + def.skillNameToken + "）");
                }

                if (!changed)
                {
                    Log(LogLevel.Warning, "磁轨炮手 utility 技能族里没匹配到「极性力场装置」，冷却未修改。");
                }
                else
                {
                    // Live bodies are refreshed only when at least one SkillDef changed.
                    RefreshLiveBodies();
                }

                _cooldownPatched = true;
            }
            catch (Exception e)
            {
                // An exception also marks the work as done, so a partial edit is not retried.
                _cooldownPatched = true;
                Log(LogLevel.Error, "修改极性力场冷却异常（已放弃重试）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>把极性力场挪到独立状态机并提到 PrioritySkill，使它能在开枪 / 开镜 / 蓄力期间照常施放。</summary>
        private static void ApplyUsableDuringOtherSkills(SkillDef def, GameObject prefab)
        {
            if (_usableDuringOtherSkills == null || !_usableDuringOtherSkills.Value) return;

            // A null, empty or whitespace-only value falls back to WeaponMine; otherwise the
            // trimmed text is used and later matched case-sensitively.
            string wanted = _utilityStateMachine == null ? DefaultUtilityStateMachine : ((_utilityStateMachine.Value ?? string.Empty).Trim());
            if (string.IsNullOrEmpty(wanted)) wanted = DefaultUtilityStateMachine;

            // The result is either the wanted name or the Body fallback; null means neither exists
            // on the prefab.
            string resolved = ResolveStateMachineName(prefab, wanted);
            if (resolved == null)
            {
                Log(LogLevel.Warning, "在 " + RailgunnerBodyName + " 上找不到状态机「" + wanted + "」（也找不到 " + FallbackStateMachine
                    + "），极性力场仍留在原状态机上，开枪时可能按不出来。");
                return;
            }

            string oldName = def.activationStateMachineName;
            // The name is rewritten only when it differs, but interruptPriority is raised to
            // PrioritySkill in either case, so choosing "Weapon" still changes the priority.
            if (!string.Equals(oldName, resolved, StringComparison.Ordinal))
            {
                def.activationStateMachineName = resolved;
            }
            def.interruptPriority = InterruptPriority.PrioritySkill;

            Log(LogLevel.Info, "极性力场：状态机 " + (string.IsNullOrEmpty(oldName) ? "空" : oldName) + " -> " + resolved
                + "，打断优先级 -> PrioritySkill（现在开枪 / 开镜 / 蓄力期间也能随时按出来，且不会打断当前动作）。");
        }

        /// <summary>在 prefab 的 EntityStateMachine 组件里按 customName 找，优先 wanted，其次兜底 Body；都没有返回 null。</summary>
        private static string ResolveStateMachineName(GameObject prefab, string wanted)
        {
            // Two passes make an exact match for the wanted name win even when a Body machine
            // appears earlier in the component list; the Ordinal comparison means "weaponmine"
            // does not match WeaponMine.
            EntityStateMachine[] machines = prefab.GetComponents<EntityStateMachine>();
            if (machines == null || machines.Length == 0) return null;

            foreach (EntityStateMachine m in machines)
            {
                if (m == null) continue;
                if (string.Equals(m.customName, wanted, StringComparison.Ordinal)) return wanted;
            }
            foreach (EntityStateMachine m in machines)
            {
                if (m == null) continue;
                if (string.Equals(m.customName, FallbackStateMachine, StringComparison.Ordinal)) return FallbackStateMachine;
            }
            return null;
        }

        /// <summary>
        /// Three checks run in order: the resolved state Type, the state's stored type name, then
        /// the skill name token. An exception from the first two is swallowed and the token check
        /// still decides.
        /// </summary>
        private static bool IsBlindingSkillDef(SkillDef def)
        {
            try
            {
                Type blindingType = BlindingStateType();
                if (blindingType != null && def.activationState.stateType == blindingType) return true;

                string typeName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(typeName) && typeName == BlindingStateTypeName) return true;
            }
            catch (Exception) { }

            // An empty or null token never matches.
            if (!string.IsNullOrEmpty(def.skillNameToken)) return def.skillNameToken == BlindingSkillNameToken;
            return false;
        }

        /// <summary>
        /// Resolved once; a null result is cached, leaving only the string and token checks to
        /// identify the skill.
        /// </summary>
        private static Type BlindingStateType()
        {
            if (_blindingTypeLooked) return _blindingType;
            _blindingTypeLooked = true;
            _blindingType = AccessTools.TypeByName(BlindingStateTypeName);
            return _blindingType;
        }

        /// <summary>让已经建好的角色也吃到新值（RecalculateValues 会重取更新后的 SkillDef）。</summary>
        private static void RefreshLiveBodies()
        {
            // Visits every live body, not just Railgunners, and calls RecalculateValues on each
            // utility skill; only skills recognised as the polar field are also re-pointed to the
            // new state machine.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null) continue;
                SkillLocator locator = body.skillLocator;
                if (locator == null || locator.utility == null) continue;

                GenericSkill skill = locator.utility;
                // The skill keeps the state machine it resolved earlier, so the new one is written
                // into it directly before the recalculation.
                if (_usableDuringOtherSkills != null && _usableDuringOtherSkills.Value && IsPolarFieldSkillFast(skill))
                {
                    ForceResolveStateMachine(skill, body.gameObject);
                }
                skill.RecalculateValues();
            }
        }

        /// <summary>把已经解析好的技能重指向到 SkillDef 里新填的状态机。</summary>
        private static void ForceResolveStateMachine(GenericSkill skill, GameObject bodyObject)
        {
            // Reads the name ApplyUsableDuringOtherSkills wrote into the SkillDef; with no name,
            // nothing is changed.
            SkillDef def = SkillDefOf(skill);
            string newName = def == null ? null : def.activationStateMachineName;
            if (string.IsNullOrEmpty(newName)) return;

            EntityStateMachine[] machines = bodyObject.GetComponents<EntityStateMachine>();
            if (machines == null) return;

            // The first machine on the body whose customName equals that name is written into the
            // skill's stateMachine storage field; if none matches, the skill keeps its current
            // machine.
            foreach (EntityStateMachine m in machines)
            {
                if (m == null) continue;
                if (!string.Equals(m.customName, newName, StringComparison.Ordinal)) continue;

                FieldInfo smField = StateMachineField();
                if (smField == null) return;
                try { smField.SetValue(skill, m); }
                catch (Exception e) { Log(LogLevel.Warning, "重指向技能状态机异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
                return;
            }
        }

        private static FieldInfo StateMachineField()
        {
            if (_stateMachineFieldLooked) return _stateMachineField;
            _stateMachineFieldLooked = true;
            _stateMachineField = AccessTools.Field(typeof(GenericSkill), "<stateMachine>k__BackingField");
            return _stateMachineField;
        }

        /// <summary>
        /// Unlike MatchesBlinding, it always goes through the reflected accessor and does not catch
        /// exceptions itself.
        /// </summary>
        private static bool IsPolarFieldSkillFast(GenericSkill skill)
        {
            if (skill == null) return false;
            SkillDef def = SkillDefOf(skill);
            return def != null && IsBlindingSkillDef(def);
        }

        /// <summary>
        /// The property lookup is cached; when the property is missing, the field fallback is
        /// looked up again on every call.
        /// </summary>
        private static RoR2.Skills.SkillDef SkillDefOf(GenericSkill skill)
        {
            if (!_skillDefPropertyLooked)
            {
                _skillDefPropertyLooked = true;
                _skillDefProperty = AccessTools.Property(typeof(GenericSkill), "skillDef");
            }
            if (_skillDefProperty != null) return _skillDefProperty.GetValue(skill, null) as RoR2.Skills.SkillDef;

            FieldInfo f = AccessTools.Field(typeof(GenericSkill), "skillDef");
            return f == null ? null : f.GetValue(skill) as RoR2.Skills.SkillDef;
        }

        // ---------------------------------------------------------------- 自身状态管理

        /// <summary>施法时把自己的冷却封禁掉（GenericSkill.SetBlockedCooldownSkillState +
        /// SkillDef.isCooldownBlockedUntilManuallyReset），时间停止结束时解禁。</summary>
        private static void BlockOwnSkill(CharacterBody caster)
        {
            // 上一次如果还没解禁也一律先解禁，避免状态对冲。
            UnblockOwnSkill();

            // The release above runs even when blocking is off, so turning the option off still
            // frees a block left from an earlier cast.
            if (_blockOwnCooldown == null || !_blockOwnCooldown.Value) return;
            if (caster == null || caster.skillLocator == null) return;
            GenericSkill skill = caster.skillLocator.utility;
            // IsPolarFieldSkill also requires one of the two cooldown options, which holds here
            // because blocking is on.
            if (skill == null || !IsPolarFieldSkill(skill)) return;

            SkillDef def = SkillDefOf(skill);
            // Covers the case where blocking was off when TryPatchCooldown edited the SkillDef.
            if (def != null && !def.isCooldownBlockedUntilManuallyReset) def.isCooldownBlockedUntilManuallyReset = true;
            // If blocking fails, _blockedSkill stays null, so Tick has nothing to release.
            if (!SetBlocked(skill, true)) return;

            _blockedSkill = skill;
            float duration = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            Log(LogLevel.Info, "极性力场：自己已封禁，冷却在这 " + duration.ToString("0.##")
                + " 秒里一格都不走，时间停止结束时解禁后才开始转。");
        }

        /// <summary>解禁之前封禁的技能。</summary>
        private static void UnblockOwnSkill()
        {
            // The field is cleared before anything else, so a second call, or a call after a
            // failed release, does nothing.
            GenericSkill skill = _blockedSkill;
            _blockedSkill = null;
            if (skill == null) return;
            // A destroyed skill either reports a null gameObject through Unity's null check or
            // throws; both end the call without unblocking.
            try { if (skill.gameObject == null) return; }   // 角色已被摧毁
            catch (Exception) { return; }

            // The log shows the cooldown remaining at the moment of release.
            if (SetBlocked(skill, false))
                Log(LogLevel.Info, "极性力场：自己已解禁，冷却从现在开始转（" + skill.cooldownRemaining.ToString("0.##") + "s）。");
        }

        private static bool SetBlocked(GenericSkill skill, bool blocked)
        {
            try
            {
                // SetBlockedCooldownSkillState is tried first and the isCooldownBlocked property
                // only when the method cannot be found; both lookups repeat on every call. True
                // means one of them was written.
                MethodInfo set = AccessTools.Method(typeof(GenericSkill), "SetBlockedCooldownSkillState",
                    new Type[] { typeof(bool) });
                if (set != null) { set.Invoke(skill, new object[] { blocked }); return true; }

                // 兜底：方法不存在时直接写属性。
                PropertyInfo prop = AccessTools.Property(typeof(GenericSkill), "isCooldownBlocked");
                if (prop != null) { prop.SetValue(skill, blocked, null); return true; }

                Log(LogLevel.Warning, "封禁技能失败：找不到 SetBlockedCooldownSkillState / isCooldownBlocked。");
                return false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "封禁/解禁技能异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        /// <summary>时间停止要封禁 / 解禁的对象判定：只有开了 CooldownStartsOnSkillEnd 或 BlockOwnCooldown 时，
        /// 才匹配极性力场自己的 SkillDef，不碰玩家身上别的技能。</summary>
        private static bool IsPolarFieldSkill(GenericSkill skill)
        {
            // Installed as TimeStop.FreezeCooldownFilter in Init and also used by BlockOwnSkill,
            // so it decides which skill the time stop treats as this one.
            if (skill == null) return false;
            bool cdStartsAtEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
            bool blockOwnCd = _blockOwnCooldown != null && _blockOwnCooldown.Value;
            if (!cdStartsAtEnd && !blockOwnCd) return false;

            try
            {
                SkillDef def = SkillDefOf(skill);
                if (def != null && IsBlindingSkillDef(def)) return true;
            }
            catch (Exception) { }
            return false;
        }

        // ---------------------------------------------------------------- 发射拦截

        /// <summary>FireProjectile 的前缀：拦下极性力场投出的装置，改为立刻触发时间停止。</summary>
        public static bool SuppressThrownDevicePrefix(FireProjectileInfo fireProjectileInfo)
        {
            // Runs for every projectile fired in the game; each check returns true, letting the
            // launch proceed, until the device is positively identified on the server.
            try
            {
                if (_enabled == null || !_enabled.Value) return true;          // 未启用：走原逻辑
                if (fireProjectileInfo.projectilePrefab == null) return true;

                // The prefab name is compared case-insensitively to RailgunnerMineAlt; every other
                // projectile is left alone.
                if (!string.Equals(fireProjectileInfo.projectilePrefab.name, ThrownPrefabName,
                        StringComparison.OrdinalIgnoreCase))
                    return true;

                // Only the server can stop time, so a client's throw goes ahead as before.
                if (!NetworkServer.active) return true;

                // Null when the owner is missing or has no CharacterBody; Trigger still starts the
                // time stop in that case.
                CharacterBody caster = OwnerBody(fireProjectileInfo.owner);

                Trigger(caster);
                // A false return from a Harmony prefix skips the original method, so the device is
                // never spawned on the server.
                return false;    // 装置不再真的生成
            }
            catch (Exception e)
            {
                // On an exception the throw proceeds normally, so a failure falls back to the
                // unmodified skill.
                Log(LogLevel.Warning, "「极性力场」拦截投掷异常（已放行本次投掷）：" + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>BaseFireMine.OnEnter 的后缀：时间停止期间按倍率压缩 FireMineBlinding 的状态时长。</summary>
        public static void FireMineOnEnterPostfix(object __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (__instance == null) return;
                // Compares the runtime type's short name, so other BaseFireMine states pass
                // through unchanged.
                if (__instance.GetType().Name != BlindingStateShortName) return;           // 只动极性力场这一种状态
                if (!NetworkServer.active) return;
                // Measured in unscaled time so the slowed clock cannot stretch the 2-second
                // window; _lastCastAt starts at −999, so nothing is compressed before the first
                // cast.
                if (Time.unscaledTime - _lastCastAt > CastMemoryWindow) return;             // 不是刚施放的 → 原样
                // Boosts of 1.0001 or less are ignored, since dividing by them would barely change
                // the duration.
                if (!TimeStop.IsBoosting || TimeStop.Boost <= 1.0001f) return;              // 没开时间停止 / 倍率无效

                float boost = TimeStop.Boost;
                Type baseFireMine = AccessTools.TypeByName(BaseFireMineTypeName);
                FieldInfo durationField = baseFireMine == null ? null : AccessTools.Field(baseFireMine, "duration");
                if (durationField == null) return;

                // Worked example: a 0.5 s duration with Boost 100 becomes 0.005 s. The base type
                // and field are looked up again on each call.
                float original = (float)durationField.GetValue(__instance);
                durationField.SetValue(__instance, original / boost);
                Log(LogLevel.Info, "极性力场：技能状态时长 " + original.ToString("0.###") + "s -> " + (original / boost).ToString("0.####")
                    + "s（时间放慢 " + (1f / boost).ToString("0.####") + " 倍，让技能在真实时间里按时结束）。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」压缩技能状态时长异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>施放入口：读取配置，真正的停止 / 恢复交给 TimeStop 处理。</summary>
        private static void Trigger(CharacterBody caster)
        {
            // Only the server starts a time stop; on clients the prefix lets the throw through.
            if (!NetworkServer.active) return;

            // A negative configured duration becomes 0; an unbound entry uses 5 s.
            float duration = _timeStopDuration == null ? DefaultTimeStopDuration : UnityEngine.Mathf.Max(0f, _timeStopDuration.Value);
            string mode = _timeStopMode == null ? "Scale" : _timeStopMode.Value;
            float timeScale = _timeScale == null ? 0.01f : _timeScale.Value;
            bool compensateJump = _compensateJump != null && _compensateJump.Value;

            // Recorded before TimeStop.Start, so a FireMineBlinding state entering during this
            // cast finds itself inside the 2-second window.
            _lastCastAt = Time.unscaledTime;
            // The own-skill block and the TimeStop settings below are all put in place before
            // Start is called.
            AttackRecoveryReset.OnTimeStopBegun(caster);
            TimeStop.ForceCompensate = _forceCompensate == null || _forceCompensate.Value;
            BlockOwnSkill(caster);
            // Parsed as (unbound or enabled) ? delay : 0, so an enabled release uses the
            // configured delay, 0.1 s when unbound, and a disabled release passes 0.
            TimeStop.ReleaseSkillStateAfter = _releaseSkillState == null || _releaseSkillState.Value
                ? (_releaseDelay == null ? 0.1f : _releaseDelay.Value)
                : 0f;
            // The caster's utility skill, or null when there is no caster or skill locator.
            TimeStop.CastSkill = caster == null || caster.skillLocator == null ? null : caster.skillLocator.utility;
            TimeStop.Start(caster, duration, mode, timeScale, compensateJump,
                _freezeProjectiles == null || _freezeProjectiles.Value,
                _freezeAllies == null || _freezeAllies.Value,
                _ignoreFallDamage == null || _ignoreFallDamage.Value);
            TimeStopSound.Play();

            // The start message is logged only for the first cast.
            if (!_startLogged)
            {
                _startLogged = true;
                Log(LogLevel.Info, "极性力场装置：装置不再投出，按下技能立刻让时间停止 " + duration.ToString("0.##")
                    + " 秒（方式 " + mode + "，施法者 " + (caster == null ? "未知" : caster.GetDisplayName()) + " 不受影响）。");
            }
        }

        /// <summary>
        /// Backs the one-time start message in Trigger.
        /// </summary>
        private static bool _startLogged;

        // ---------------------------------------------------------------- 周期性刷新

        /// <summary>每帧调用：推进时间停止、灰度滤镜与音效，并在时间停止结束后解禁自己的技能。</summary>
        public static void Tick()
        {
            try
            {
                // Runs first, so TimeStop.IsActive as read below reflects this frame's tick.
                TimeStop.Tick(_refreshInterval == null ? 0.25f : _refreshInterval.Value);

                GrayscaleFilter.Update(TimeStop.IsActive);

                TimeStopSound.Update();

                // 只要时间停止已经结束，就一定解禁。
                if (_blockedSkill != null && !TimeStop.IsActive) UnblockOwnSkill();
            }
            catch (Exception e)
            {
                // One catch covers every step, so an exception in an earlier step skips the later
                // ones for that frame, including the release.
                Log(LogLevel.Warning, "「极性力场」刷新异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------------------------------------------------------- 工具

        /// <summary>取发射者身上的 CharacterBody；取不到返回 null。</summary>
        private static CharacterBody OwnerBody(GameObject owner)
        {
            // A null owner, or one without a CharacterBody, yields null.
            if (owner == null) return null;
            return owner.GetComponent<CharacterBody>();
        }
    }
}
