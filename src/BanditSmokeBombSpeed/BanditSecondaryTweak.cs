/*
 * Reworks when Bandit's secondary-skill hits inflict SuperBleed, and keeps the shiv throw from
 * ending cloak. Init binds the settings. Patch installs three Harmony patches: a postfix that tags
 * blade overlap attacks, a prefix that records per attacker whether a shiv throw happened while
 * cloaked, and a prefix that short-circuits StealthMode's skill handling. SetupHooks wraps
 * OnHitEnemy. Before the original runs, the wrapper strips the crit-bleed flag from uncloaked crit
 * hits. After the original, it inflicts SuperBleed itself on qualifying non-crit hits. The
 * StealthShots dictionary is the only state shared between the throw prefix and the hit hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    // ------------------------------------------------------------
    //  「流血」相关改动：
    //
    //  1) 锯齿匕首（主 M2）无论是否暴击，只要打中就会使目标出血。
    //     锯齿匕首的打击（OverlapAttack）在 SlashBlade.AuthorityModifyOverlapAttack()
    //     里打上一个未被原版占用的 DamageTypeExtended 位作识别标记。
    //     锯齿小刀：扔出时记下是否处于隐身（StealthMode 的 cloak），命中时
    //       · 隐身投掷：非暴击也补上出血，暴击照原版；
    //       · 非隐身投掷：暴击时剥掉原版的「暴击出血」位，不再出血。
    //  2) 扔出锯齿小刀不再打破隐身：拦住 StealthMode.OnSkillActivatedAuthority，
    //     技能是 Bandit2FireShiv 时不往下走；其它技能照旧会打破隐身。
    // ------------------------------------------------------------
    public static class BanditSecondaryTweak
    {
        /// <summary>
        /// These entries stay null until Init binds them, which is why the hooks null-check most of
        /// them before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> BladeAlwaysHemorrhage;
        internal static ConfigEntry<bool> ShivHemorrhageWhileStealthed;
        internal static ConfigEntry<float> StealthShotWindow;
        internal static ConfigEntry<float> HemorrhageDuration;
        internal static ConfigEntry<float> HemorrhageDamageMultiplier;
        internal static ConfigEntry<bool> ScaleByProcCoefficient;
        internal static ConfigEntry<bool> RequireBanditAttacker;

        /// <summary>
        /// Assigned by both Init and SetupHooks; Log silently drops messages while it is still
        /// null.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Each of these four flags makes its info message appear only on the first occurrence per
        /// process, so repeated hits don't flood the log.
        /// </summary>
        private static bool _bladeLogged;
        private static bool _shivLogged;
        private static bool _stealthShotLogged;
        private static bool _stealthKeepLogged;

        // 按发射者记录扔出这一刀时是否处于隐身
        private static readonly Dictionary<GameObject, StealthShot> StealthShots = new Dictionary<GameObject, StealthShot>();

        /// <summary>
        /// One record per attacker: whether the cloak buff was present at throw time, and the
        /// Time.time of that throw.
        /// </summary>
        private struct StealthShot
        {
            public bool Stealthed;
            public float Time;
        }

        /// <summary>
        /// 盗贼的身份：本体的 baseNameToken。显示名会随语言变化，token 不会。
        /// </summary>
        private const string BanditBodyToken = "BANDIT2_BODY_NAME";
        /// <summary>
        /// Set by PatchStealthShot and also read by StealthSkillActivatedPrefix, so the shiv-fire
        /// patch must be resolved before the stealth prefix can match anything.
        /// </summary>
        private static Type _shivStateType;
        private static BuffDef _cloakBuff;

        /// <summary>
        /// Reads the private raw bits of a DamageTypeCombo. If this lookup fails, HasFlag always
        /// returns false, and then neither stripping nor extra bleeding ever happens.
        /// </summary>
        private static readonly FieldInfo ComboRawField = AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");
        /// <summary>
        /// Used to get the CharacterBody from the fire state that Harmony passes to FireShivPrefix.
        /// </summary>
        private static readonly PropertyInfo CharacterBodyProperty = AccessTools.Property(typeof(EntityState), "characterBody");

        // 锯齿匕首的识别位：DamageTypeExtended 中未被原版占用的位（FREE_SLOT = 0x100000）
        private const DamageTypeExtended BladeMarker = (DamageTypeExtended)1048576u;    // = FREE_SLOT

        // ------------------------------------------------------------
        //  初始化：绑定设置
        // ------------------------------------------------------------
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            BladeAlwaysHemorrhage = config.Bind("BanditSecondary", "BladeAlwaysHemorrhage", true,
                "「锯齿匕首」（主 M2，360%）无论是否暴击，命中就使目标<style=cIsHealth>出血</style>。\n原版只有暴击才出血。");
            ShivHemorrhageWhileStealthed = config.Bind("BanditSecondary", "ShivHemorrhageWhileStealthed", true,
                "「锯齿小刀」（替换 M2，240%）只有在<style=cIsUtility>隐身</style>状态下扔出时才使目标<style=cIsHealth>出血</style>。\n非隐身扔出的刀（包括暴击）不再出血 —— 原版的「暴击出血」会被压掉。\n关掉则锯齿小刀完全回到原版（只有暴击才出血）。");
            StealthShotWindow = config.Bind("BanditSecondary", "StealthShotWindow", 3f,
                "隐身投掷的判定窗口（秒）。射弹在这个时间内命中都算「隐身状态下扔出」。\n小刀飞得很直，一般 1 秒内就命中；射程特别远时命中才需要调大。");
            HemorrhageDuration = config.Bind("BanditSecondary", "HemorrhageDuration", 15f,
                "出血的持续时间（秒）。15 = 与原版暴击出血一致。");
            HemorrhageDamageMultiplier = config.Bind("BanditSecondary", "HemorrhageDamageMultiplier", 1f,
                "出血的伤害倍率。1 = 与原版暴击出血一致。");
            ScaleByProcCoefficient = config.Bind("BanditSecondary", "ScaleByProcCoefficient", true,
                "持续时间是否乘以技能的触发系数（原版就是这么算的：15 × procCoefficient）。\n关掉则恒定用 HemorrhageDuration 秒。");
            RequireBanditAttacker = config.Bind("BanditSecondary", "RequireBanditAttacker", true,
                "只处理攻击者是盗贼的命中。关掉则任何带「暴击出血」标记的命中都会被处理。");
        }

        /// <summary>
        /// Each patch is attempted independently and failures are only logged, so a missing game
        /// method disables just its own part of the behaviour.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // 1) 给锯齿匕首打识别标记
            try
            {
                var target = AccessTools.Method(typeof(EntityStates.Bandit2.Weapon.SlashBlade), "AuthorityModifyOverlapAttack");
                if (target == null)
                {
                    Log(LogLevel.Error, "补丁挂载失败：找不到 SlashBlade.AuthorityModifyOverlapAttack —— 锯齿匕首将无法与锯齿小刀区分（会退化成「目标已出血时才出血」）。");
                }
                else
                {
                    var post = AccessTools.Method(typeof(BanditSecondaryTweak), nameof(MarkBladeOverlapAttack));
                    harmony.Patch(target, postfix: new HarmonyMethod(post));
                    Log(LogLevel.Info, "补丁已挂载：SlashBlade.AuthorityModifyOverlapAttack <- MarkBladeOverlapAttack（锯齿匕首识别位）");
                    Log(LogLevel.Info, "锯齿匕首识别位 = FREE_SLOT(0x" + ((uint)BladeMarker).ToString("X") + ")，对照 0x1000 = " + ((DamageTypeExtended)0x1000u).ToString() + "（不能拿它当空位用）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "补丁挂载失败：SlashBlade.AuthorityModifyOverlapAttack —— " + e.Message);
            }

            // 2) 隐身投掷：扔小刀时记下是否处于隐身，等命中时判定
            PatchStealthShot(harmony);

            // 3) 扔小刀不打破隐身（只影响小刀，其它技能照旧会打破隐身）
            PatchStealthPersistence(harmony);
        }

        private static void PatchStealthShot(Harmony harmony)
        {
            _shivStateType = AccessTools.TypeByName("EntityStates.Bandit2.Weapon.Bandit2FireShiv");
            // Type.EmptyTypes restricts the lookup to the parameterless FireShiv overload.
            var target = _shivStateType != null ? AccessTools.Method(_shivStateType, "FireShiv", Type.EmptyTypes) : null;
            if (target == null)
            {
                Log(LogLevel.Error, "锯齿小刀补丁失败：找不到 Bandit2FireShiv.FireShiv —— 隐身投掷无法识别，小刀会退化成「只有暴击才出血」。");
                return;
            }

            try
            {
                var pre = AccessTools.Method(typeof(BanditSecondaryTweak), nameof(FireShivPrefix));
                harmony.Patch(target, prefix: new HarmonyMethod(pre));
                Log(LogLevel.Info, "补丁已挂载：Bandit2FireShiv.FireShiv <- FireShivPrefix()（记录这一刀是不是隐身投掷）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "补丁挂载失败：Bandit2FireShiv.FireShiv —— " + e.Message);
            }
        }

        // 扔小刀不打破隐身，只放过小刀自己 —— 拦在 StealthMode 的技能激活处。
        // 其他技能照样解除隐身。
        private static void PatchStealthPersistence(Harmony harmony)
        {
            var stateType = AccessTools.TypeByName("EntityStates.Bandit2.StealthMode");
            var target = stateType != null ? AccessTools.Method(stateType, "OnSkillActivatedAuthority") : null;
            if (target == null)
            {
                Log(LogLevel.Error, "锯齿小刀补丁失败：找不到 StealthMode.OnSkillActivatedAuthority —— 扔小刀仍会打破隐身。");
                return;
            }

            try
            {
                var pre = AccessTools.Method(typeof(BanditSecondaryTweak), nameof(StealthSkillActivatedPrefix));
                harmony.Patch(target, prefix: new HarmonyMethod(pre));
                Log(LogLevel.Info, "补丁已挂载：StealthMode.OnSkillActivatedAuthority <- StealthSkillActivatedPrefix()（扔小刀不打破隐身）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "补丁挂载失败：StealthMode.OnSkillActivatedAuthority —— " + e.Message);
            }
        }

        // 记录这一刀扔出时是否处于隐身
        public static void FireShivPrefix(EntityState __instance)
        {
            // Runs before each throw and overwrites the attacker's previous record. A hit is
            // therefore judged by the most recent throw, not by the projectile that actually
            // landed.
            if (__instance == null || CharacterBodyProperty == null) return;
            var body = CharacterBodyProperty.GetValue(__instance, null) as CharacterBody;
            if (body == null || body.gameObject == null) return;

            bool stealthed = IsStealthed(body);
            // Example: a throw at Time.time 10.0 while cloaked stores {Stealthed=true, Time=10.0}.
            // A hit at 12.5 then counts as a stealth shot with the default 3-second window.
            StealthShots[body.gameObject] = new StealthShot { Stealthed = stealthed, Time = Time.time };
            if (stealthed && !_stealthShotLogged)
            {
                _stealthShotLogged = true;
                Log(LogLevel.Info, "锯齿小刀：检测到隐身投掷，这一刀命中时必定使目标出血。");
            }
            PruneShots();
        }

        /// <summary>
        /// The dictionary only grows by attacker, so cleanup starts once it holds 64 or more
        /// entries. It then removes only keys whose GameObject Unity now reports as destroyed (==
        /// null); live attackers are kept.
        /// </summary>
        private static void PruneShots()
        {
            if (StealthShots.Count < 64) return;
            List<GameObject> dead = null;
            foreach (var key in StealthShots.Keys)
                if (key == null) { (dead ?? (dead = new List<GameObject>())).Add(key); }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++) StealthShots.Remove(dead[i]);
        }

        // 技能是锯齿小刀时跳过 StealthMode 的处理，隐身不被打破
        public static bool StealthSkillActivatedPrefix(GenericSkill skill)
        {
            // Returning true lets StealthMode run its original handling, so every other skill, and
            // the shiv too when the option is off, still ends stealth.
            if (ShivHemorrhageWhileStealthed == null || !ShivHemorrhageWhileStealthed.Value) return true;
            if (skill == null || _shivStateType == null) return true;

            try
            {
                var skillDef = skill.skillDef;
                // The shiv is recognised by the entity-state type its skill definition activates,
                // compared against the type resolved in PatchStealthShot.
                if (skillDef == null || skillDef.activationState.stateType != _shivStateType) return true;
                if (!_stealthKeepLogged)
                {
                    _stealthKeepLogged = true;
                    Log(LogLevel.Info, "锯齿小刀：扔刀不再打破隐身（其它技能照旧）。");
                }
                // A false return from a Harmony prefix skips the original method, so this shiv
                // activation leaves StealthMode untouched.
                return false;
            }
            catch (Exception)
            {
                // Any lookup failure falls back to the unpatched behaviour instead of blocking the
                // original method.
                return true;
            }
        }

        // ------------------------------------------------------------
        //  给锯齿匕首打标记（后处理：攻击建好后再加识别位）
        // ------------------------------------------------------------
        private static void MarkBladeOverlapAttack(object[] __args)
        {
            // Harmony fills __args with the patched method's arguments; the first one is expected
            // to be the OverlapAttack being configured.
            if (__args == null || __args.Length == 0) return;
            var attack = __args[0] as OverlapAttack;
            if (attack == null) return;
            // ORing in the marker keeps all existing bits, so vanilla crit-bleed behaviour on the
            // blade is unaffected; HasMarker later uses this bit to tell blade hits from shiv
            // hits.
            attack.damageType.damageTypeExtended |= BladeMarker;
        }

        // ------------------------------------------------------------
        //  命中结算：非隐身小刀的暴击剥掉暴击出血位；非暴击的锯齿匕首 / 隐身小刀补上出血。
        // ------------------------------------------------------------
        public static void SetupHooks(ManualLogSource logger)
        {
            _log = logger;
            try
            {
                On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy;
                Log(LogLevel.Info, "钩子已挂载：GlobalEventManager.OnHitEnemy（M2 出血规则）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "钩子挂载失败：GlobalEventManager.OnHitEnemy —— " + e.Message);
            }
        }

        /// <summary>
        /// The flag must be stripped before orig, because the original crit-bleed handling runs
        /// inside orig. Extra bleed is added afterwards, once orig has finished its own handling.
        /// Each half has its own try block so a failure in one does not skip orig or the other
        /// half.
        /// </summary>
        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self,
                                       DamageInfo damageInfo, GameObject victim)
        {
            try
            {
                if (ShouldSuppressBleed(damageInfo))
                {
                    damageInfo.damageType = StripSuperBleed(damageInfo.damageType);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "剥离出血标记时出错（已忽略）：" + e.Message);
            }

            orig(self, damageInfo, victim);

            try
            {
                TryApplyHemorrhage(damageInfo, victim);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "施加出血时出错：" + e.Message);
            }
        }

        // 暴击 + 带原版暴击出血标记 + 不是锯齿匕首 + 攻击者是盗贼 + 不是隐身投掷 = 剥掉暴击出血位，这一刀不出血
        private static bool ShouldSuppressBleed(DamageInfo damageInfo)
        {
            // Only crits can be suppressed, since a non-crit hit with this flag never bled in
            // vanilla.
            if (damageInfo == null || !damageInfo.crit) return false;
            if (!HasFlag(damageInfo.damageType, DamageType.SuperBleedOnCrit)) return false;
            if (HasMarker(damageInfo.damageType)) return false;          // 锯齿匕首：暴击照原版出血
            if (ShivHemorrhageWhileStealthed == null || !ShivHemorrhageWhileStealthed.Value) return false;
            if (damageInfo.attacker == null) return false;
            if (RequireBanditAttacker != null && RequireBanditAttacker.Value && !IsBandit(damageInfo.attacker)) return false;
            // 隐身投掷的小刀：暴击照原版出血
            return !IsStealthShot(damageInfo);
        }

        // 剥掉 SuperBleedOnCrit（1 << 27 = 134217728）；其余位原样保留
        private static DamageTypeCombo StripSuperBleed(DamageTypeCombo combo)
        {
            const DamageType mask = DamageType.SuperBleedOnCrit;
            combo.damageType &= ~mask;
            return combo;
        }

        // 扔出时处于隐身、且命中距扔出不超过判定窗口，才算隐身投掷；窗口 <= 0 则一律不算
        private static bool IsStealthShot(DamageInfo damageInfo)
        {
            var attacker = damageInfo.attacker;
            if (attacker == null) return false;
            StealthShot shot;
            if (!StealthShots.TryGetValue(attacker, out shot) || !shot.Stealthed) return false;
            // If the config was never bound, 3 seconds is used, matching the bound default.
            float window = StealthShotWindow != null ? StealthShotWindow.Value : 3f;
            // Example: a cloaked throw at 10.0 with window 3 counts up to and including a hit at
            // 13.0, and a hit at 13.1 does not.
            return window > 0f && Time.time - shot.Time <= window;
        }

        // ------------------------------------------------------------
        //  「扔出锯齿小刀时还在隐身」的判定：身上有没有隐身 buff
        // ------------------------------------------------------------
        private static bool IsStealthed(CharacterBody body)
        {
            if (body == null) return false;
            var cloak = ResolveCloakBuff();
            // If no cloak buff can be resolved, the body is treated as not stealthed, so every
            // shiv counts as an uncloaked throw.
            return cloak != null && body.HasBuff(cloak);
        }

        /// <summary>
        /// The result is cached after the first non-null lookup. The reflection path is tried first
        /// and the content-pack buff is the fallback.
        /// </summary>
        private static BuffDef ResolveCloakBuff()
        {
            if (_cloakBuff != null) return _cloakBuff;
            try
            {
                var stealthType = AccessTools.TypeByName("EntityStates.Bandit2.StealthMode");
                var cloakField = stealthType != null ? AccessTools.Field(stealthType, "Cloak") : null;   // StealthMode 上的隐身 buff；取不到就用 RoR2Content.Buffs.Cloak
                _cloakBuff = cloakField != null ? cloakField.GetValue(null) as BuffDef : null;
            }
            catch (Exception) { _cloakBuff = null; }
            if (_cloakBuff == null) _cloakBuff = RoR2Content.Buffs.Cloak;
            return _cloakBuff;
        }

        // 命中施加：用原版同款 DotIndex.SuperBleed。
        // 持续时间 = 配置值 × procCoefficient（原版是 15 × 触发系数）。
        private static void TryApplyHemorrhage(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || victim == null) return;
            // Hits whose flag was stripped in OnHitEnemy fail here too, so uncloaked shiv crits
            // get no bleed from either path.
            if (!HasFlag(damageInfo.damageType, DamageType.SuperBleedOnCrit)) return;
            var attacker = damageInfo.attacker;
            if (attacker == null) return;
            if (RequireBanditAttacker != null && RequireBanditAttacker.Value && !IsBandit(attacker)) return;
            // 暴击本来就会被原版按「暴击出血」施加（这里不复制），只补「非暴击也出血」这一缝
            if (damageInfo.crit) return;

            // With RequireBanditAttacker off, any unmarked flagged hit from any attacker falls
            // into the shiv branch and needs a recorded stealth throw.
            bool isBlade = HasMarker(damageInfo.damageType);
            if (isBlade)
            {
                if (BladeAlwaysHemorrhage == null || !BladeAlwaysHemorrhage.Value) return;
            }
            else
            {
                // 不是锯齿匕首 = 锯齿小刀：只有隐身下扔出的才出血
                if (ShivHemorrhageWhileStealthed == null || !ShivHemorrhageWhileStealthed.Value) return;
                if (!IsStealthShot(damageInfo)) return;
            }

            float proc = damageInfo.procCoefficient;
            bool scale = ScaleByProcCoefficient == null || ScaleByProcCoefficient.Value;
            // Example: a duration of 15 with procCoefficient 0.5 and scaling on gives 7.5 seconds;
            // with scaling off it is 15 seconds. A zero coefficient gives 0 and the next check
            // skips the DoT.
            float duration = HemorrhageDuration.Value * (scale ? proc : 1f);
            if (duration <= 0f) return;
            float multiplier = HemorrhageDamageMultiplier == null ? 1f : HemorrhageDamageMultiplier.Value;

            // Uses the same DoT index as vanilla crit bleed, with the configured damage multiplier
            // passed through.
            DotController.InflictDot(victim, attacker, damageInfo.inflictedHurtbox, DotController.DotIndex.SuperBleed, duration, multiplier);
            if (isBlade)
            {
                if (!_bladeLogged) { _bladeLogged = true; Log(LogLevel.Info, string.Format("锯齿匕首未暴击出血已生效：{0:0.##} 秒 ×{1:0.##}（DotIndex.SuperBleed）", duration, multiplier)); }
            }
            else
            {
                if (!_shivLogged) { _shivLogged = true; Log(LogLevel.Info, string.Format("锯齿小刀「隐身投掷」出血已生效：{0:0.##} 秒 ×{1:0.##}（DotIndex.SuperBleed）", duration, multiplier)); }
            }
        }

        // 「盗贼」识别：先看 baseNameToken，再看对象名里是否含 Bandit2
        private static bool IsBandit(GameObject attacker)
        {
            // An attacker without a CharacterBody is never treated as Bandit.
            var body = attacker.GetComponent<CharacterBody>();
            if (body == null) return false;
            // The token is checked first because it does not change with language. The object-name
            // substring check, which ignores case, is the fallback.
            if (!string.IsNullOrEmpty(body.baseNameToken) && string.Equals(body.baseNameToken, BanditBodyToken, StringComparison.Ordinal)) return true;
            var name = attacker.name ?? string.Empty;
            return name.IndexOf("Bandit2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------
        //  位/字段工具
        // ------------------------------------------------------------
        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            if (ComboRawField == null) return false;
            object boxed = combo;   // 先装箱再用反射取值
            var raw = ComboRawField.GetValue(boxed);
            if (raw == null) return false;
            // The raw field is widened to ulong so the comparison works whatever integer width it
            // is stored as.
            return (Convert.ToUInt64(raw) & (ulong)flag) != 0UL;
        }

        // 是否带锯齿匕首的识别位
        private static bool HasMarker(DamageTypeCombo combo)
        {
            // Only the extended bits are checked; the regular DamageType bits play no part in
            // recognising the blade.
            return (combo.damageTypeExtended & BladeMarker) != 0;
        }

        // ------------------------------------------------------------
        //  摘要 / 日志
        // ------------------------------------------------------------
        public static string Summary()
        {
            // Duration falls back to 0 and the multiplier to 1 when the entry is unbound; the
            // other four entries are read directly.
            float duration = HemorrhageDuration == null ? 0f : HemorrhageDuration.Value;
            float multiplier = HemorrhageDamageMultiplier == null ? 1f : HemorrhageDamageMultiplier.Value;
            return "锯齿匕首出血（无论是否暴击）" + (BladeAlwaysHemorrhage.Value ? "开启" : "关闭")
                 + "；锯齿小刀「隐身投掷才出血、扔刀不破隐身」" + (ShivHemorrhageWhileStealthed.Value ? "开启" : "关闭")
                 + string.Format("（{0:0.##} 秒，×{1:0.##}，", duration, multiplier)
                 + (ScaleByProcCoefficient.Value ? "按触发系数缩放" : "固定时长") + "，"
                 + (RequireBanditAttacker.Value ? "仅限盗贼" : "不限角色") + "）。";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
