/*
 * Adds a lightning chain when the Artificer's plasma bolt or charged nano bomb detonates on the
 * server, and can also strip ignite and electrical flags from the projectile's damage before the
 * blast. Init binds the config. Patch hooks two firing methods, whose postfixes record the
 * projectile prefab through Learn, and hooks ProjectileExplosion.DetonateServer with a prefix and
 * a postfix. The prefix masks flags on the projectile's ProjectileDamage. The postfix computes a
 * per-hop damage and passes it to FireChain, which builds a LightningOrb and hands it to
 * OrbManager. The hooks share the learned prefabs, the reflected fields and the log-once flags,
 * and Init must run before Patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace CalveVel
{
    // 「等离子弹 / 纳米炸弹引爆后，弹出一道尤克里里式的连锁闪电」
    //
    // 做法：挂 ProjectileExplosion.DetonateServer 的前缀 + 后缀（服务端）。
    //   前缀（爆炸结算伤害之前）：
    //     按配置清掉射弹伤害类型里的点燃（IgniteOnHit / PercentIgniteOnHit）和电击（Electrical）标记，
    //     这样爆炸不会点燃敌人，也不会触发电击扩散。
    //   后缀（爆炸结算之后）：
    //     引爆的是等离子弹 / 纳米炸弹时，OrbManager.AddOrb 一个 LightningOrb：
    //     每跳伤害 = 爆炸伤害 × 配置比例（默认 0.8，至少 1 点），暴击跟随射弹，
    //     目标数 / 半径 / 触发系数取配置，纳米炸弹另有半径与目标数加成。
    //     爆炸本身不改。
    // 识别射弹：开火时由 FireLightningBolt.ModifyProjectileInfo / ThrowNovabomb.ModifyProjectile 的后缀
    // 记下射弹 prefab，兜底按配置里的射弹名字匹配（不区分大小写、部分匹配）。
    //
    // 配置项都在运行期读取（改了就是下一发生效）。
    public static class ArtificerChainLightning
    {
        // label 用的名字
        private const string PlasmaLabel = "等离子弹";
        private const string NanoLabel = "充能完毕的纳米炸弹";

        /// <summary>
        /// DetonateServerPrefix masks IgniteOnHitBit and PercentIgniteOnHitBit out of damageType
        /// and ElectricalBit out of damageTypeExtended, each with AND-NOT.
        /// </summary>
        private const int IgniteOnHitBit = 128;
        private const int PercentIgniteOnHitBit = 8192;
        private const int ElectricalBit = 8192;

        /// <summary>
        /// Entries stay null until Init runs, and each accessor below then returns the same default
        /// Init binds, so calling Summary or Patch first behaves like a fresh config.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _plasmaEnabled;
        private static ConfigEntry<bool> _nanoEnabled;
        private static ConfigEntry<float> _damageRatio;       // 闪电伤害 = 原伤害 × 该值（尤克里里 0.8）
        private static ConfigEntry<float> _procCoefficient;   // 闪电触发系数（尤克里里 0.2）
        private static ConfigEntry<int> _chainTargets;        // 闪电总共打几个敌人（不含被射中那个）
        private static ConfigEntry<float> _range;             // 每跳搜索半径
        private static ConfigEntry<bool> _inheritCrit;        // 射弹暴击时闪电也暴击
        private static ConfigEntry<bool> _excludePrimaryTarget; // 跳过射弹直接命中的那个敌人（尤克里里 = 是）
        private static ConfigEntry<bool> _singleTargetFallback; // 附近没有别的敌人时，闪电是否回头打被射中的那个
        private static ConfigEntry<bool> _plasmaElectrical;   // 等离子弹的闪电要不要带 Electrical（电）
        private static ConfigEntry<bool> _plasmaNoIgnite;     // 等离子弹引爆时强制不点燃
        private static ConfigEntry<bool> _nanoNoIgnite;       // 纳米炸弹引爆时强制不点燃
        private static ConfigEntry<float> _nanoRangeBonus;    // 纳米炸弹闪电半径再加这么多米
        private static ConfigEntry<int> _nanoTargetsBonus;    // 纳米炸弹闪电最多打几个敌人再加这么多
        private static ConfigEntry<string> _plasmaProjectileName;
        private static ConfigEntry<string> _nanoProjectileName;

        private static ManualLogSource _log;

        // 等离子弹 / 纳米炸弹的射弹 prefab —— 开火时由 Learn() 记下
        private static GameObject _plasmaPrefab;
        private static GameObject _nanoPrefab;

        // 私有字段反射
        private static FieldInfo _controllerField;
        private static FieldInfo _damageField;
        private static bool _fieldsTried;

        // 只在第一次时打一行 Info 日志（生效确认），不每发刷屏。
        private static bool _plasmaFiredLogged;
        private static bool _nanoFiredLogged;
        private static bool _firedLogged;

        /// <summary>
        /// Patch reads only Enabled, at install time, and every other entry is read through its
        /// accessor on each detonation, so edits to those take effect on the next shot.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                "Artificer.ChainLightning", "Enabled", true,
                "是否启用「等离子弹 / 纳米炸弹命中后甩出一道尤克里里式连锁闪电」。");
            _plasmaEnabled = cfg.Bind(
                "Artificer.ChainLightning", "PlasmaBolt", true,
                "等离子弹（主要技能·电）也吃这个效果。");
            _nanoEnabled = cfg.Bind(
                "Artificer.ChainLightning", "ChargedNanoBomb", true,
                "充能完毕的纳米炸弹（辅助技能·电）也吃这个效果。");
            _damageRatio = cfg.Bind(
                "Artificer.ChainLightning", "DamageRatio", 0.8f,
                "闪电每一跳的伤害 = 原本爆炸伤害 × 这个值。\n尤克里里是 0.8（原版还会保底 1 点伤害）。运行期读取。");
            _procCoefficient = cfg.Bind(
                "Artificer.ChainLightning", "ProcCoefficient", 0.2f,
                "闪电的触发系数。尤克里里是 0.2（填 0 就等于完全不触发道具）。运行期读取。");
            _chainTargets = cfg.Bind(
                "Artificer.ChainLightning", "ChainTargets", 3,
                "这道闪电一共能打到几个敌人（不含被射弹直接命中的那个）。\n尤克里里 1 层是 3 个，每多一层 +2。运行期读取。");
            _range = cfg.Bind(
                "Artificer.ChainLightning", "Range", 20f,
                "每次弹跳的搜索半径（米）。尤克里里基础 20，每层 +2。运行期读取。");
            _inheritCrit = cfg.Bind(
                "Artificer.ChainLightning", "InheritCrit", true,
                "true = 射弹那一下暴击的话，闪电也跟着暴击（尤克里里就是这么干的）。");
            _excludePrimaryTarget = cfg.Bind(
                "Artificer.ChainLightning", "ExcludePrimaryTarget", true,
                "true = 被射弹直接命中的那个敌人不会再被闪电打一次（跟尤克里里一样）；\nfalse = 闪电也可能回头打他。");
            _singleTargetFallback = cfg.Bind(
                "Artificer.ChainLightning", "SingleTargetFallback", false,
                "附近没有别的敌人时，要不要让闪电回头打被直接命中的那个？\nfalse（默认）= 跟尤克里里完全一致：只有 1 个敌人时不会有任何闪电；\ntrue = 至少能看到一道闪电（打在被命中的那个身上）。运行期读取。");
            _plasmaElectrical = cfg.Bind(
                "Artificer.ChainLightning", "PlasmaBoltElectrical", false,
                "等离子弹的闪电要不要带 <b>Electrical</b>（电）伤害标记。\nfalse（默认）= 不带。原因：原版 FireLightningBolt.ModifyProjectileInfo 会在运行时把\n等离子弹的伤害类型覆盖成 DamageTypeCombo.GenericPrimary（Generic + Primary，没有 Electrical），\n而这个标记一旦带上，HealthComponent.CheckElectrocutionSpread 就会以 50% 概率在 15 米内\n再放一次范围伤害并挂上持续伤害 —— 等于让等离子弹「点燃」了敌人，这是原版没有的。\ntrue = 跟尤克里里完全一致（带 Electrical 标记，会有电击扩散）。");
            _nanoRangeBonus = cfg.Bind(
                "Artificer.ChainLightning", "NanoBombRangeBonus", 10f,
                "充能完毕的纳米炸弹的闪电，搜索半径在这个基础上再加多少米（基础值见 Range）。\n默认 +10 → 纳米炸弹是 30 米，等离子弹仍是 20 米。运行期读取。");
            _nanoTargetsBonus = cfg.Bind(
                "Artificer.ChainLightning", "NanoBombChainTargetsBonus", 2,
                "充能完毕的纳米炸弹的闪电，最多能打的敌人数在这个基础上再加几个（基础值见 ChainTargets）。\n默认 +2 → 纳米炸弹是 5 个，等离子弹仍是 3 个。运行期读取。");
            _plasmaNoIgnite = cfg.Bind(
                "Artificer.ChainLightning", "PlasmaBoltNoIgnite", true,
                "等离子弹「直接命中」的那一下，强制不点燃敌人。\n" +
                "true（默认）= 结算爆炸伤害之前，把伤害类型里的点燃标记\n（IgniteOnHit / PercentIgniteOnHit）和电击标记（Electrical）全部清掉。\n" +
                "为什么需要：射弹 prefab 上写死的是 {damageType=0, damageTypeExtended=8192(Electrical)}，\n" +
                "而 Electrical 会让 HealthComponent.CheckElectrocutionSpread 以 50% 概率在 15 米内\n再放一次范围伤害并挂上持续伤害 —— 看起来就跟「点燃」一样。\n" +
                "开火时 FireLightningBolt 本来会把它覆盖成 GenericPrimary，但只要这条覆盖没走到\n（prefab 默认值生效的路径），等离子弹就会烧起来。false = 完全不动原版伤害类型。");
            _nanoNoIgnite = cfg.Bind(
                "Artificer.ChainLightning", "NanoBombNoIgnite", false,
                "充能完毕的纳米炸弹要不要也做上面那个「禁止点燃/电击」清理。\n" +
                "false（默认）= 保持原版（纳米炸弹本来就该带电击，会电击扩散）；true = 也把它的 Electrical 标记清掉。");
            _plasmaProjectileName = cfg.Bind(
                "Artificer.ChainLightning", "PlasmaBoltProjectileName", "MageLightningboltBasic",
                "等离子弹的射弹对象名（兜底用，不区分大小写）。游戏更新后改名了可以在这里改。");
            _nanoProjectileName = cfg.Bind(
                "Artificer.ChainLightning", "NanoBombProjectileName", "MageLightningBombProjectile",
                "纳米炸弹的射弹对象名（兜底用，不区分大小写）。");
        }

        /// <summary>
        /// Builds a status string from current values; with defaults it reports plasma 3 targets /
        /// 20 m, nano 3+2=5 targets / 20+10=30 m, ratio 0.8 and proc 0.2, and it returns early when
        /// the feature or both skills are off.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [连锁闪电:原版未改动]";
            }
            string which = "";
            if (PlasmaEnabled()) which += PlasmaLabel;
            if (NanoEnabled()) which += (which.Length > 0 ? "/" : "") + "纳米炸弹";
            if (which.Length == 0)
            {
                return " [连锁闪电:两个技能都关了]";
            }
            // 纳米炸弹的闪电半径 / 目标数与等离子弹不一样（NanoBombRangeBonus / NanoBombChainTargetsBonus）
            string bounds = "等离子弹 打 " + ChainTargets() + " 个 / 半径 " + Range().ToString("0.#") +
                            (PlasmaElectrical() ? "（带电击标记）" : "（不带电击标记）");
            if (NanoEnabled())
            {
                bounds += "，纳米炸弹 打 " + (ChainTargets() + NanoTargetsBonus()) + " 个 / 半径 " +
                          (Range() + NanoRangeBonus()).ToString("0.#");
            }
            return " [连锁闪电:" + which + " 命中后弹雷 —— " + bounds +
                   "，" + DamageRatio().ToString("0.##") + " 倍伤害，触发系数 " + ProcCoefficient().ToString("0.##") + "]";
        }

        /// <summary>
        /// Entries defaulting to true use "== null ||" and those defaulting to false use "!= null
        /// &amp;&amp;", so a missing entry falls back exactly as Init would.
        /// </summary>
        public static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        private static bool PlasmaEnabled() { return _plasmaEnabled == null || _plasmaEnabled.Value; }
        private static bool NanoEnabled() { return _nanoEnabled == null || _nanoEnabled.Value; }
        private static float DamageRatio() { return _damageRatio == null ? 0.8f : _damageRatio.Value; }
        private static float ProcCoefficient() { return _procCoefficient == null ? 0.2f : _procCoefficient.Value; }
        /// <summary>
        /// Clamped to at least 1, so a config of 0 or -2 becomes 1 and FireChain never gets a
        /// negative bounce count from this value alone.
        /// </summary>
        private static int ChainTargets()
        {
            int n = _chainTargets == null ? 3 : _chainTargets.Value;
            return n < 1 ? 1 : n;
        }
        private static float Range() { return _range == null ? 20f : _range.Value; }
        private static bool InheritCrit() { return _inheritCrit == null || _inheritCrit.Value; }
        private static bool ExcludePrimaryTarget() { return _excludePrimaryTarget == null || _excludePrimaryTarget.Value; }
        private static bool SingleTargetFallback() { return _singleTargetFallback != null && _singleTargetFallback.Value; }
        private static bool PlasmaElectrical() { return _plasmaElectrical != null && _plasmaElectrical.Value; }
        private static bool PlasmaNoIgnite() { return _plasmaNoIgnite == null || _plasmaNoIgnite.Value; }
        private static bool NanoNoIgnite() { return _nanoNoIgnite != null && _nanoNoIgnite.Value; }
        private static float NanoRangeBonus() { return _nanoRangeBonus == null ? 10f : _nanoRangeBonus.Value; }
        private static int NanoTargetsBonus() { return _nanoTargetsBonus == null ? 2 : _nanoTargetsBonus.Value; }

        /// <summary>
        /// Nothing is installed if Enabled is false here, so turning it on later has no hooks to
        /// act on, while turning it off later makes every hook return early on its own IsEnabled
        /// check.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "连锁闪电：按配置保持原版，不挂任何补丁。");
                return;
            }

            // 开火时记下等离子弹 / 纳米炸弹的射弹 prefab（后缀从 __args[0] 取 FireProjectileInfo）。兜底名字见 cfg。
            PatchLearn(harmony, typeof(EntityStates.Mage.Weapon.FireLightningBolt), "ModifyProjectileInfo", "PlasmaBoltPostfix", PlasmaLabel);
            PatchLearn(harmony, typeof(EntityStates.Mage.Weapon.ThrowNovabomb), "ModifyProjectile", "NanoBombPostfix", NanoLabel);

            // The two firing hooks are optional, but this one is required: without DetonateServer
            // neither the flag clearing nor the lightning can run.
            MethodInfo detonate = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            if (detonate == null)
            {
                Log(LogLevel.Error, "连锁闪电补丁失败：取不到 ProjectileExplosion.DetonateServer。");
                return;
            }
            try
            {
                harmony.Patch(
                    detonate,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerChainLightning), "DetonateServerPrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerChainLightning), "DetonateServerPostfix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileExplosion.DetonateServer <- DetonateServerPrefix（清掉点燃/电击标记） + DetonateServerPostfix（命中后甩一道尤克里里式连锁闪电）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "连锁闪电补丁失败（ProjectileExplosion.DetonateServer 没挂上，功能将完全失效）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 挂开火方法的后缀，把本次开火的射弹 prefab 记到对应槽里。
        // 后缀从 __args[0] 取 FireProjectileInfo；取不到时只能靠 cfg 名字兜底。
        private static void PatchLearn(Harmony harmony, Type stateType, string methodName, string postfixName, string label)
        {
            MethodInfo method = AccessTools.Method(stateType, methodName);
            if (method == null)
            {
                Log(LogLevel.Warning, "连锁闪电：取不到 " + stateType.Name + "." + methodName + "（" + label + "的射弹认不出来，不影响功能，还有 cfg 里的名字兜底）。");
                return;
            }
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerChainLightning), postfixName)));
                Log(LogLevel.Info, "补丁已挂载：" + stateType.Name + "." + methodName + " <- " + postfixName + "（记住" + label + "的射弹）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "连锁闪电：认" + label + "射弹的补丁没挂上（不影响功能，还有 cfg 里的名字兜底）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // FireLightningBolt.ModifyProjectileInfo 的后缀：记下「这次放的等离子弹是哪个射弹对象」
        public static void PlasmaBoltPostfix(object[] __args)
        {
            Learn(ref _plasmaPrefab, ref _plasmaFiredLogged, __args, PlasmaLabel);
        }

        // ThrowNovabomb.ModifyProjectile 的后缀
        public static void NanoBombPostfix(object[] __args)
        {
            Learn(ref _nanoPrefab, ref _nanoFiredLogged, __args, NanoLabel);
        }

        // 从后缀的参数里抠出 projectilePrefab
        private static void Learn(ref GameObject slot, ref bool logged, object[] args, string label)
        {
            try
            {
                // When the feature is off nothing is recorded, leaving IsPlasma/IsNano to rely on
                // names.
                if (!IsEnabled || args == null || args.Length == 0) return;
                object info = args[0];
                if (!(info is FireProjectileInfo)) return;
                FireProjectileInfo fpi = (FireProjectileInfo)info;
                if (fpi.projectilePrefab == null) return;
                // Same prefab as last time: a single reference compare, no update and no log.
                if (slot == fpi.projectilePrefab) return;
                slot = fpi.projectilePrefab;
                if (!logged)
                {
                    logged = true;
                    Log(LogLevel.Info, "连锁闪电：已记住" + label + "的射弹 —— " + fpi.projectilePrefab.name);
                }
            }
            catch (Exception e)
            {
                // 每发一次，忽略就行
                Log(LogLevel.Warning, "连锁闪电：记录" + label + "射弹时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // DetonateServer 的前缀（服务端）—— 清掉等离子弹 / 纳米炸弹伤害类型里的
        // 「点燃」(IgniteOnHit / PercentIgniteOnHit) 和「电击」(Electrical) 标记。
        // 要在 DetonateServer 结算伤害之前拿到控制权，所以放 prefix。
        public static void DetonateServerPrefix(ProjectileExplosion __instance)
        {
            try
            {
                // Both DetonateServer hooks repeat the same gate: server only, both components
                // found by reflection, prefab resolved from the controller's catalog index and
                // matched against an enabled skill.
                if (!IsEnabled || __instance == null || !NetworkServer.active) return;
                ProjectileController ctrl = GetProjectileController(__instance);
                ProjectileDamage pd = GetProjectileDamage(__instance);
                if (ctrl == null || pd == null) return;
                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(ctrl.catalogIndex);
                if (prefab == null) return;
                bool isPlasma = PlasmaEnabled() && IsPlasma(prefab);
                bool isNano = NanoEnabled() && IsNano(prefab);
                if (!isPlasma && !isNano) return;
                // 视该技能的 cfg 决定要不要放过（Plasma/Nano 各自独立）
                if (isPlasma ? !PlasmaNoIgnite() : !NanoNoIgnite()) return;

                // A prefab matching both skills counts as plasma, here and in the postfix, so
                // PlasmaNoIgnite decides for it; the edit lands on the projectile's own
                // ProjectileDamage, so DetonateServer sees the cleaned value when it deals the
                // blast.
                DamageTypeCombo dt = pd.damageType;
                int t = (int)dt.damageType;
                int te = (int)dt.damageTypeExtended;
                // 清掉「点燃」(IgniteOnHit 128 / PercentIgniteOnHit 8192) 和「电击」(Electrical 8192)
                int cleanT = t & ~IgniteOnHitBit & ~PercentIgniteOnHitBit;
                // Example: t = 129 (bits 1 and 128) and te = 8192 give cleanT = 1 and cleanTe = 0;
                // if neither value changes, the write-back is skipped.
                int cleanTe = te & ~ElectricalBit;
                if (cleanT == t && cleanTe == te) return; // 已经没有，跳过
                dt.damageType = (DamageType)cleanT;
                dt.damageTypeExtended = (DamageTypeExtended)cleanTe;
                pd.damageType = dt; // struct 写回
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "禁止点燃：清理伤害类型时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // DetonateServer 的后缀（服务端）
        public static void DetonateServerPostfix(ProjectileExplosion __instance)
        {
            try
            {
                // Runs after the blast has been dealt; it reads the projectile's damage and crit,
                // but the lightning builds its own damage type, so the prefix's cleaning does not
                // affect it.
                if (!IsEnabled || __instance == null || !NetworkServer.active) return;
                ProjectileController ctrl = GetProjectileController(__instance);
                ProjectileDamage pd = GetProjectileDamage(__instance);
                if (ctrl == null || pd == null) return;
                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(ctrl.catalogIndex);
                if (prefab == null) return;
                bool isPlasma = PlasmaEnabled() && IsPlasma(prefab);
                bool isNano = NanoEnabled() && IsNano(prefab);
                if (!isPlasma && !isNano) return;

                // 爆炸伤害 = 射弹伤害 × 爆炸伤害系数
                float blastDamage = pd.damage * __instance.blastDamageCoefficient;
                // 每跳 ≥1 点；比例默认 0.8 = 尤克里里
                float lightningDamage = Mathf.Max(1f, blastDamage * DamageRatio());
                // Team comes from the team filter, else the owner's team, else Neutral; FireChain
                // uses it to keep the caster's own team out of the search.
                TeamIndex team = TeamOf(ctrl);
                // blastRadius only bounds the search for the directly hit enemy; the hop range is
                // the separate value below.
                float radius = __instance.blastRadius;
                Vector3 pos = __instance.gameObject.transform.position;
                // 纳米炸弹的闪电搜索半径 / 最大目标数可以比等离子弹大
                float range = Range() + (isNano ? NanoRangeBonus() : 0f);
                // With defaults, plasma gets range 20 and 3 targets, and nano gets 30 and 5.
                int targets = ChainTargets() + (isNano ? NanoTargetsBonus() : 0);
                // 等离子弹的闪电带不带 Electrical（电击标记）看 PlasmaBoltElectrical；纳米炸弹的闪电总是带
                bool electrical = isPlasma ? PlasmaElectrical() : true;

                // The projectile's crit carries over only when InheritCrit is on; otherwise the
                // lightning never crits.
                FireChain(
                    pos, team, ctrl.owner,
                    InheritCrit() ? pd.crit : false,
                    lightningDamage, radius,
                    isPlasma ? PlasmaLabel : NanoLabel,
                    blastDamage,
                    range, targets, electrical);
            }
            catch (Exception e)
            {
                // 出问题就跳过这一发，不能让它的后缀崩掉
                Log(LogLevel.Warning, "连锁闪电：引雷时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 给别的模块用（特工「蓄意破坏」）：按等离子弹那一支的参数甩一道连锁闪电。
        // damage = 爆炸伤害；伤害比例 / 暴击 / 半径 / 目标数 / 电击标记都跟 DetonateServerPostfix 的等离子弹一样。
        public static void FirePlasmaStyleChain(Vector3 position, TeamIndex team, GameObject attacker, bool crit,
                                                float damage, float blastRadius, string label)
        {
            // Uses the same ratio and 1-damage floor as the postfix, plasma's range, target count
            // and electrical setting with no nano bonus, and the caller's radius to find the
            // primary target.
            if (!IsEnabled) return;
            FireChain(
                position, team, attacker,
                InheritCrit() ? crit : false,
                Mathf.Max(1f, damage * DamageRatio()), blastRadius,
                label,
                damage,
                Range(), ChainTargets(), PlasmaElectrical());
        }

        // targets = 总共要打到几个敌人（不含被射弹直接命中的那个）
        // range = 每跳的搜索半径；electrical = true 才把 Electrical（电击）伤害标记挂上去（尤克里里的闪电就带）
        private static void FireChain(Vector3 position, TeamIndex teamIndex, GameObject attacker, bool crit,
                                      float lightningDamage, float blastRadius, string label, float originalDamage,
                                      float range, int targets, bool electrical)
        {
            // 闪电从爆炸范围内最近的敌人（视为被射弹直接命中的那个）身上起步，并把它从弹跳候选里排掉；
            // 找不到就以射弹爆炸中心为起点。
            HurtBox firstTarget = ExcludePrimaryTarget() ? FindNearestEnemy(position, teamIndex, blastRadius) : null;
            // With ExcludePrimaryTarget off, firstTarget is always null: the chain starts at the
            // blast point, nothing is pre-excluded, and the SingleTargetFallback branch below
            // cannot run.
            Vector3 origin = firstTarget != null ? firstTarget.transform.position : position;

            LightningOrb orb = new LightningOrb();
            orb.origin = origin;
            orb.damageValue = lightningDamage;
            orb.isCrit = crit;
            orb.teamIndex = teamIndex;
            orb.attacker = attacker;
            orb.bouncesRemaining = targets - 1; // 打到 N 个敌人共计 N-1 次弹跳
            // A fresh list per orb, so exclusions from one detonation never carry into another.
            orb.bouncedObjects = new List<HealthComponent>();
            if (firstTarget != null && firstTarget.healthComponent != null)
            {
                orb.bouncedObjects.Add(firstTarget.healthComponent); // 已被射弹命中的，弹跳时跳过
            }
            orb.procChainMask = default(ProcChainMask);
            orb.procChainMask.AddProc(ProcType.ChainLightning); // 防止连锁闪电自循环
            orb.procCoefficient = ProcCoefficient();
            // Starts from an empty combo, so the lightning never inherits the projectile's flags;
            // Electrical is the only flag that may be added.
            orb.damageType = default(DamageTypeCombo);
            if (electrical)
            {
                orb.damageType.damageTypeExtended = DamageTypeExtended.Electrical; // 加 Electrical 标记 = 尤克里里闪电
            }
            orb.lightningType = LightningOrb.LightningType.Ukulele;
            orb.damageColorIndex = DamageColorIndex.Item;
            orb.range = range;

            // The first hop is picked from origin only after range, team and exclusions are set on
            // the orb.
            HurtBox target = orb.PickNextTarget(origin);
            // The fallback swaps in an empty bouncedObjects, so the primary target is no longer
            // excluded from later bounces either, then aims the first hop at it.
            if (target == null && SingleTargetFallback() && firstTarget != null)
            {
                // 附近没有别的敌人：退回打被命中的那个
                orb.bouncedObjects = new List<HealthComponent>();
                target = firstTarget;
            }
            // With no target, no orb is created and only a Debug line is logged.
            if (target == null)
            {
                Log(LogLevel.Debug, "连锁闪电：半径 " + range.ToString("0.#") + " 米内没有第二个敌人可弹，这一发没有闪电（想要单挑时也出闪电就把 cfg 里的 SingleTargetFallback 改成 true）。");
                return;
            }

            orb.target = target;
            // The orb goes to OrbManager only once it has a target, and this method keeps no
            // reference to it afterwards.
            OrbManager.instance.AddOrb(orb);

            Log(LogLevel.Debug, "连锁闪电已放出：" + label + " 命中，原伤害 " + originalDamage.ToString("0.#") +
                " → 每跳 " + lightningDamage.ToString("0.#") + "，目标 " + target.name);

            if (!_firedLogged)
            {
                _firedLogged = true;
                Log(LogLevel.Info, "连锁闪电已生效：" + label + " 命中，原伤害 " + originalDamage.ToString("0.#") +
                    " → 闪电每跳 " + lightningDamage.ToString("0.#") + "（最多打 " + targets + " 个目标，半径 " + range.ToString("0.#") +
                    (electrical ? "，带电击标记" : "，不带电击标记") + "，触发系数 " + ProcCoefficient().ToString("0.##") + "）");
            }
        }

        // 找射弹爆炸范围内最近的非己方敌人（忽略是否有墙）。没有就返回 null。
        private static HurtBox FindNearestEnemy(Vector3 position, TeamIndex teamIndex, float radius)
        {
            // Searches every non-neutral team except the caller's, sorted by distance and ignoring
            // line of sight; a radius of 0 or less becomes 1 metre, and only the first result is
            // used.
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = position;
            search.searchDirection = Vector3.zero;
            search.teamMaskFilter = TeamMask.allButNeutral;
            // Removing Neutral is a no-op because the mask already lacks it, so a projectile
            // resolved to Neutral searches every non-neutral team.
            search.teamMaskFilter.RemoveTeam(teamIndex);
            search.filterByLoS = false;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = radius > 0f ? radius : 1f;
            search.RefreshCandidates();
            HurtBox first = null;
            foreach (HurtBox hurtBox in search.GetResults())
            {
                first = hurtBox;
                break; // maxDistanceFilter 已经把半径外的全滤掉了，第一个就是半径内最近的
            }
            return first;
        }

        // ---------- 反射 ----------
        private static void EnsureFields()
        {
            // _fieldsTried is set before the lookups, so a failed lookup is logged once and never
            // retried.
            if (_fieldsTried) return;
            _fieldsTried = true;
            _controllerField = AccessTools.Field(typeof(ProjectileExplosion), "projectileController");
            _damageField = AccessTools.Field(typeof(ProjectileExplosion), "projectileDamage");
            if (_controllerField == null || _damageField == null)
            {
                Log(LogLevel.Error, "连锁闪电：取不到 ProjectileExplosion 的 projectileController / projectileDamage 字段，认不出射弹也算不出伤害。");
            }
        }

        private static ProjectileController GetProjectileController(ProjectileExplosion explosion)
        {
            EnsureFields();
            if (_controllerField == null) return null;
            // "as" yields null when the stored value is not a ProjectileController, which the
            // callers treat as an unrecognised explosion.
            return _controllerField.GetValue(explosion) as ProjectileController;
        }

        private static ProjectileDamage GetProjectileDamage(ProjectileExplosion explosion)
        {
            EnsureFields();
            if (_damageField == null) return null;
            return _damageField.GetValue(explosion) as ProjectileDamage;
        }

        // ---------- 判断射弹 ----------
        // 开火时直接记下的 prefab（Learn）—— 最稳；兜底用 cfg 里的名字匹配（不区分大小写、部分匹配）
        private static bool IsPlasma(GameObject prefab)
        {
            // A still-null learned slot never equals a real prefab, so before the first shot only
            // the name check can match.
            return prefab == _plasmaPrefab || NameMatches(prefab, _plasmaProjectileName, "MageLightningboltBasic");
        }

        private static bool IsNano(GameObject prefab)
        {
            return prefab == _nanoPrefab || NameMatches(prefab, _nanoProjectileName, "MageLightningBombProjectile");
        }

        private static bool NameMatches(GameObject prefab, ConfigEntry<string> entry, string fallback)
        {
            // Once Init has run, the config value is used even when blank, and a blank keyword
            // turns the name check off instead of falling back; matching is case-insensitive
            // substring, so "lightningbolt" matches "MageLightningboltBasic".
            string keyword = entry != null ? entry.Value : fallback;
            if (string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(prefab.name)) return false;
            return prefab.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static TeamIndex TeamOf(ProjectileController controller)
        {
            if (controller != null)
            {
                // The team filter wins over the owner's team when both exist.
                if (controller.teamFilter != null) return controller.teamFilter.teamIndex;
                if (controller.owner != null) return TeamComponent.GetObjectTeam(controller.owner);
            }
            return TeamIndex.Neutral;
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently until Init supplies a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
