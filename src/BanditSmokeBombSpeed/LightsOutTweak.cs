/*
 * Adjusts the Lights Out special. A hook or prefix on BulletAttack.Fire picks out its bullets by
 * the ResetCooldownsOnKill flag. It can strip that flag, ORs in a marker bit, and records the
 * shooter and fire time in static fields. An OnHitEnemy hook then treats a hit as Lights Out when
 * it comes from that shooter within FireWindow seconds (and, under StrictSourceCheck, carries the
 * marker or flag). On such a hit it counts the victim's SuperBleed and, optionally, Bleed stacks,
 * deals one extra damage instance scaled by those counts, and can remove the stacks. Init must run
 * before the hooks, patch or Summary, because Detonate and Summary read config values without null
 * checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 熄灯（R 技能）的可调项：
    ///
    ///   熄灯「击败敌人重置冷却」（RestoreKillResetCooldown）
    ///     打开 = 保留原版效果；关闭 = 清掉子弹 DamageType 里的 ResetCooldownsOnKill 标记。
    ///
    ///   引爆结算也算击杀（DetonateKillResetsCooldown）
    ///     打开后，给引爆结算的伤害打上 ResetCooldownsOnKill 标记，
    ///     游戏在 OnCharacterDeath 里检测到这个标记就会对攻击者调用 ResetSkills()。
    ///
    ///   引爆出血 / 流血
    ///     熄灯命中敌人后，结算目标身上的两种流血效果：
    ///       ① 出血（SuperBleed）
    ///       ② 流血（Bleed，仅当 DetonateRegularBleed 打开时才算）
    ///     参数：
    ///       - DetonateBleedStacks       是否启用这个效果（总开关）
    ///       - DetonateRegularBleed      清算时是否连「流血」也算进去（默认关 = 只清算「出血」）
    ///       - HemorrhageDamagePercent   每移除 1 层「出血」造成的伤害百分比（2000 = 2000%）
    ///       - BleedDamagePercent        每移除 1 层「流血」造成的伤害百分比（240 = 240%）
    ///       - RemoveStacksAfterDetonate 结算后是否真的把这些层数清掉（默认开 = 清掉）
    /// </summary>
    public static class LightsOutTweak
    {
        // ------------------------------------------------------------------
        // 命中算进「熄灯开火后的这一次命中」的时间窗（秒）
        // ------------------------------------------------------------------
        private const float FireWindow = 0.25f;

        // ------------------------------------------------------------------
        // BepInEx 配置
        // ------------------------------------------------------------------
        internal static ConfigEntry<bool> RestoreKillReset;
        /// <summary>
        /// Bound by Init. Most readers guard against null, but Detonate's damage formula and
        /// Summary read HemorrhageDamagePercent, BleedDamagePercent and the others directly.
        /// </summary>
        internal static ConfigEntry<bool> DetonateKillReset;
        internal static ConfigEntry<bool> DetonateBleed;
        internal static ConfigEntry<bool> DetonateRegularBleed;
        internal static ConfigEntry<float> HemorrhageDamagePercent;
        internal static ConfigEntry<float> BleedDamagePercent;
        internal static ConfigEntry<bool> RemoveStacksAfterDetonate;
        internal static ConfigEntry<bool> StrictSourceCheck;

        /// <summary>
        /// Set by both Init and SetupHooks. Log drops messages while this is null.
        /// </summary>
        private static ManualLogSource _log;

        // 记下熄灯那一发的开火时间与来源角色（命中来源判定需要）
        private static float _lastFireTime = float.NegativeInfinity;
        /// <summary>
        /// Only the latest Lights Out shot is kept. A later shot from any owner overwrites both
        /// fields, so IsLightsOutHit can only match the most recent shooter.
        /// </summary>
        private static GameObject _lastOwner;

        // 给熄灯子弹打上的识别标记位
        private static ulong MarkerBit;

        // 防止结算伤害回过头来又触发自己
        private static bool _resolving;

        // 每个效果只打印一次状态日志，避免刷屏
        private static bool _resetRemovedLogged;
        private static bool _resetRestoredLogged;
        private static bool _detonateLogged;

        // ------------------------------------------------------------------
        // 反射定位（全部安全可选）
        // ------------------------------------------------------------------
        // DamageTypeCombo 的底层整型，用来安全地增删标志位
        private static readonly FieldInfo ComboRawField = AccessTools.Field(typeof(DamageTypeCombo), "damageTypeCombined");

        // DotController 的内部列表，用来查出血 / 流血层数并按索引移除
        private static readonly FieldInfo DotStackListField = AccessTools.Field(typeof(DotController), "dotStackList");
        /// <summary>
        /// Searches both public and non-public nested types. If it is not found, DotIndexField
        /// stays null and Detonate returns before reading any stacks.
        /// </summary>
        private static readonly Type DotStackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo DotIndexField = DotStackType == null ? null : AccessTools.Field(DotStackType, "dotIndex");
        // RemoveDotStackAtServer 是 DotController 的一个服务端方法
        private static readonly MethodInfo RemoveDotStackMethod = AccessTools.Method(typeof(DotController), "RemoveDotStackAtServer");

        // ==================================================================
        // 1) 读取配置
        // ==================================================================
        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            // Stored here so config problems can be logged before SetupHooks supplies the logger
            // again.
            _log = logger;

            // Every entry uses the LightsOut section. Bind keeps a value already present in the
            // config file and uses the default given here only when the key is absent.
            RestoreKillReset = config.Bind(
                "LightsOut",
                "RestoreKillResetCooldown",
                true,
                "恢复熄灯「击败敌人重置所有能力冷却」的效果（默认开启，即原版行为）。\n" +
                "关掉它会改成清掉子弹 DamageType 里的 ResetCooldownsOnKill 标记，\n" +
                "届时「熄灯直接击杀」不再重置冷却（引爆结算的击杀仍可单独控制）。");

            DetonateKillReset = config.Bind(
                "LightsOut",
                "DetonateKillResetsCooldown",
                true,
                "是否让「引爆结算造成的击杀」也触发重置所有技能冷却。\n" +
                "原理是给结算伤害的 damageType 打上 ResetCooldownsOnKill 标记，\n" +
                "游戏在 OnCharacterDeath 里检测到这个标记就会对攻击者调用 ResetSkills()。");

            DetonateBleed = config.Bind(
                "LightsOut",
                "DetonateBleedStacks",
                true,
                "开启新的命中效果：清除目标身上的出血（以及在下面开关打开时的流血），\n并按移除的层数结算一次伤害。");

            DetonateRegularBleed = config.Bind(
                "LightsOut",
                "DetonateRegularBleed",
                false,
                "清算时是否连「流血」（三尖匕首造成的 Bleed）也算进去。\n默认关闭 —— 熄灯只清算「出血」（SuperBleed）。");

            // Detonate divides this by 100, so the default 2000 adds 20 × the attacker's damage
            // for each SuperBleed stack found.
            HemorrhageDamagePercent = config.Bind(
                "LightsOut",
                "HemorrhageDamagePercent",
                2000f,
                "每移除 1 层「出血」（盗贼 M2 / 锯齿匕首造成的 SuperBleed）造成的伤害百分比。\n2000 = 每层 2000% 基础伤害。");

            BleedDamagePercent = config.Bind(
                "LightsOut",
                "BleedDamagePercent",
                240f,
                "每移除 1 层「流血」（三尖匕首造成的 Bleed）造成的伤害百分比。\n240 = 每层 240% 基础伤害。只有 DetonateRegularBleed 打开时才生效。");

            RemoveStacksAfterDetonate = config.Bind(
                "LightsOut",
                "RemoveStacksAfterDetonate",
                true,
                "结算后是否真的把这些层数移除。关掉的话层数保留，等于白嫖一份伤害。");

            StrictSourceCheck = config.Bind(
                "LightsOut",
                "StrictSourceCheck",
                true,
                "是否额外要求「伤害来源为 Special」才判定为熄灯命中。\n" +
                "默认开启以避免误伤其他伤害事件；如果发现新效果没触发，可以关掉试试。");
        }

        // ==================================================================
        // 2) 挂载 On.* 钩子
        // ==================================================================
        public static void SetupHooks(ManualLogSource logger)
        {
            _log = logger;

            // Runs before either hook is installed, so MarkerBit is settled before the first
            // bullet is marked.
            PrepareMarker();

            // 透传，保留原版 Fire() 的全部逻辑，只在调用前处理标记
            Hook("BulletAttack.Fire",
                    () => On.RoR2.BulletAttack.Fire += OnBulletFire);

            // Each subscription goes through Hook, so if one fails it is logged and the other is
            // still attempted.
            Hook("GlobalEventManager.OnHitEnemy",
                () => On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy);
        }

        private static void PrepareMarker()
        {
            // Without the raw field MarkerBit stays 0. RawOf then returns 0 for every combo, so
            // HasFlag is false and MarkLightsOut leaves every bullet alone.
            if (ComboRawField == null)
            {
                Log(LogLevel.Warning, "熄灯：找不到 DamageTypeCombo.damageTypeCombined，改用时间窗判定命中来源");
                return;
            }

            Type rawType = ComboRawField.FieldType;
            // Only a 64-bit backing field gets a marker. The marker is the single bit 1UL << 62,
            // ORed in by MarkLightsOut and tested by IsLightsOutHit.
            if (rawType == typeof(ulong))
            {
                MarkerBit = (1UL << 62);
                Log(LogLevel.Info, "熄灯：damageTypeCombined 是 ulong，标记位可用");
                return;
            }

            // Any other backing type leaves MarkerBit at 0, which switches off both the marking
            // and the marker test.
            MarkerBit = 0UL;
            Log(LogLevel.Warning, "熄灯：damageTypeCombined 是 " + rawType.Name + "，没有空位放标记，改用时间窗判定命中来源");
        }

        private static void Hook(string label, Action action)
        {
            // Exceptions from the subscription are caught and logged, so a failed hook does not
            // abort SetupHooks.
            try
            {
                action();
                Log(LogLevel.Info, "钩子已挂载：" + label);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "钩子挂载失败：" + label + " —— " + ex.Message);
            }
        }

        /// <summary>
        /// MarkLightsOut runs before orig, so the changed damageType is already in place when the
        /// original Fire sends the bullet.
        /// </summary>
        private static void OnBulletFire(On.RoR2.BulletAttack.orig_Fire orig, RoR2.BulletAttack self)
        {
            MarkLightsOut(self);
            orig(self);
        }

        // Harmony 前缀，由 Patch() 挂到 BulletAttack.Fire() 上
        public static void FirePrefix(RoR2.BulletAttack __instance)
        {
            // Same work as OnBulletFire, but installed through Patch as a Harmony prefix instead
            // of an On hook.
            MarkLightsOut(__instance);
        }

        private static void MarkLightsOut(RoR2.BulletAttack self)
        {
            if (self == null) return;

            // 只处理带 ResetCooldownsOnKill 标记的子弹（熄灯）
            if (!HasFlag(self.damageType, DamageType.ResetCooldownsOnKill))
            {
                // Bullets without ResetCooldownsOnKill are left untouched and do not update the
                // fire time or owner.
                return;
            }

            // RestoreKillReset：
            //   打开（默认）→ 完全保留原版效果
            //   关掉          → 清掉 ResetCooldownsOnKill 标记，让击杀不再重置冷却
            if (RestoreKillReset == null || !RestoreKillReset.Value)
            {
                // DamageTypeCombo is a struct, so it is copied out, changed and then assigned back
                // to self.damageType.
                DamageTypeCombo combo = self.damageType;
                ClearFlag(ref combo, DamageType.ResetCooldownsOnKill);
                if (MarkerBit != 0UL)
                {
                    // FieldInfo.SetValue on a struct only works through a box. The field is
                    // written into the boxed copy, which is then unboxed again.
                    object boxed = combo;
                    // Convert.ChangeType turns the combined ulong back into the field's own type
                    // before it is stored.
                    ulong raw = Convert.ToUInt64(ComboRawField.GetValue(boxed)) | MarkerBit;
                    ComboRawField.SetValue(boxed, Convert.ChangeType(raw, ComboRawField.FieldType));
                    combo = (DamageTypeCombo)boxed;
                }
                self.damageType = combo;

                // Each of the two state messages is logged at most once per session.
                if (!_resetRemovedLogged)
                {
                    _resetRemovedLogged = true;
                    Log(LogLevel.Info, "熄灯：已移除「击败敌人重置冷却」（清掉 ResetCooldownsOnKill 标记）");
                }
            }
            else if (!_resetRestoredLogged)
            {
                _resetRestoredLogged = true;
                Log(LogLevel.Info, "熄灯：保留原版「击败敌人重置冷却」（ResetCooldownsOnKill 标记原样保留）");
            }

            // 打上识别标记，后面在 OnHitEnemy 里核对
            if (MarkerBit != 0UL)
            {
                // Same boxing round trip as above, this time only to OR the marker into the
                // bullet's combo.
                DamageTypeCombo marked = self.damageType;
                object boxedMarked = marked;
                ulong markedRaw = Convert.ToUInt64(ComboRawField.GetValue(boxedMarked)) | MarkerBit;
                ComboRawField.SetValue(boxedMarked, Convert.ChangeType(markedRaw, ComboRawField.FieldType));
                marked = (DamageTypeCombo)boxedMarked;
                self.damageType = marked;
            }

            // 记下开火时间与来源角色，后面在 OnHitEnemy 里核对
            _lastFireTime = Time.time;
            // Overwritten on every Lights Out shot. Hits are later checked against only these
            // latest values.
            _lastOwner = self.owner;
        }

        // ==================================================================
        // Harmony 补丁挂载：BulletAttack.Fire() 前缀
        // ==================================================================
        public static void Patch(Harmony harmony)
        {
            try
            {
                // The empty Type array selects the Fire overload that takes no parameters.
                MethodInfo original = AccessTools.Method(typeof(RoR2.BulletAttack), "Fire", new Type[0]);
                MethodInfo prefix = AccessTools.Method(typeof(LightsOutTweak), nameof(FirePrefix));

                if (original == null)
                {
                    Log(LogLevel.Error, "补丁失败：找不到目标方法 BulletAttack.Fire()");
                    return;
                }

                // Installs FirePrefix as a prefix, so it runs before the original Fire body each
                // time.
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                Log(LogLevel.Info, "补丁已挂载：BulletAttack.Fire() ← FirePrefix()");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "补丁异常：BulletAttack.Fire() —— " + ex.Message);
            }
        }

        // ==================================================================
        // 3) 命中时触发引爆结算
        // ==================================================================
        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
                                       RoR2.GlobalEventManager self,
                                       RoR2.DamageInfo damageInfo,
                                       GameObject victim)
        {
            // orig runs first, so the game's normal on-hit handling finishes before any
            // detonation.
            orig(self, damageInfo, victim);

            // _resolving is true only while Detonate's own TakeDamage runs. Any OnHitEnemy reached
            // during it returns here instead of detonating again.
            if (_resolving || victim == null || damageInfo == null) return;
            // 引爆总开关关着就什么都不做（连判定都省了）
            if (DetonateBleed == null || !DetonateBleed.Value) return;
            if (!IsLightsOutHit(damageInfo)) return;

            Detonate(damageInfo, victim);
        }

        /// <summary>
        /// A hit counts only if it lands within FireWindow of the last recorded shot and comes from
        /// the same attacker. For example, a shot at t = 10.00 matches a hit at 10.20 but not one
        /// at 10.30.
        /// </summary>
        private static bool IsLightsOutHit(RoR2.DamageInfo damageInfo)
        {
            // 1) 命中的来源角色 = 熄灯的使用者
            if (Time.time - _lastFireTime > FireWindow) return false;
            if (_lastOwner == null || damageInfo.attacker != _lastOwner) return false;

            // 2) 双保险：伤害本身带着熄灯的标记（或 ResetCooldownsOnKill 标志）
            if (StrictSourceCheck != null && StrictSourceCheck.Value)
            {
                // When MarkerBit is 0, only the ResetCooldownsOnKill flag can pass. When
                // RestoreKillReset has cleared that flag, only the marker can pass.
                bool marked = MarkerBit != 0UL && (RawOf(damageInfo.damageType) & MarkerBit) != 0UL;
                bool special = HasFlag(damageInfo.damageType, DamageType.ResetCooldownsOnKill);
                if (!marked && !special) return false;
            }

            return true;
        }

        private static void Detonate(RoR2.DamageInfo sourceInfo, GameObject victim)
        {
            // With no controller, or without the reflected list and index fields, there is nothing
            // to count and the hit is ignored.
            DotController controller = DotController.FindDotController(victim);
            if (controller == null || DotStackListField == null || DotIndexField == null) return;

            // Read as a non-generic IList, so the nested DotStack type never has to be named.
            IList stacks = DotStackListField.GetValue(controller) as IList;
            if (stacks == null || stacks.Count == 0) return;

            int hemorrhage = 0;   // SuperBleed 层数
            int bleed = 0;        // 普通 Bleed 层数
            List<int> removable = new List<int>();

            bool includeBleed = DetonateRegularBleed != null && DetonateRegularBleed.Value;

            // Indices are collected in ascending list order, which RemoveStacks depends on when it
            // walks them backwards.
            for (int i = 0; i < stacks.Count; i++)
            {
                object stack = stacks[i];
                if (stack == null) continue;

                object raw = DotIndexField.GetValue(stack);
                if (raw == null) continue;
                // The stored dotIndex is converted through int so it can be compared as the game's
                // DotIndex enum.
                DotController.DotIndex dotIndex = (DotController.DotIndex)Convert.ToInt32(raw);

                if (dotIndex == DotController.DotIndex.SuperBleed)
                {
                    hemorrhage++;
                    removable.Add(i);
                }
                else if (includeBleed && dotIndex == DotController.DotIndex.Bleed)
                {
                    bleed++;
                    removable.Add(i);
                }
            }

            // Regular Bleed stacks are counted only when includeBleed is on, so with it off only
            // SuperBleed can trigger a detonation.
            if (hemorrhage == 0 && bleed == 0) return;

            // 伤害参考攻击者的基础伤害，出血与流血按各自倍率相加
            GameObject attacker = sourceInfo.attacker;
            CharacterBody body = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            HealthComponent victimHealth = victim.GetComponent<HealthComponent>();
            if (body == null || victimHealth == null) return;

            // Example: attacker damage 12, 3 SuperBleed stacks at 2000% and 2 Bleed stacks at 240%
            // give 12 × (20 × 3 + 2.4 × 2) = 12 × 64.8 = 777.6.
            float baseDamage = body.damage * ((HemorrhageDamagePercent.Value / 100f) * hemorrhage
                                            + (BleedDamagePercent.Value / 100f) * bleed);

            // The stacks are removed before the damage is dealt. With this option off they stay on
            // the target.
            if (RemoveStacksAfterDetonate != null && RemoveStacksAfterDetonate.Value)
            {
                RemoveStacks(controller, removable);
            }

            if (!_detonateLogged)
            {
                _detonateLogged = true;
                // The Bleed part of the message is added only when at least one Bleed stack was
                // counted.
                Log(LogLevel.Info, string.Format(
                    "熄灯引爆已生效：出血 {0} 层 × {1:0}%"
                    + (bleed > 0 ? string.Format(" + 流血 {0} 层 × {1:0}%", bleed, BleedDamagePercent.Value) : string.Empty)
                    + " = {2:0.##} 伤害",
                    hemorrhage, HemorrhageDamagePercent.Value, baseDamage));
            }

            // Set before TakeDamage and cleared in finally, so the guard in OnHitEnemy is released
            // even if TakeDamage throws.
            _resolving = true;
            try
            {
                // ResetCooldownsOnKill 是否打上，交给 DetonateKillReset 决定。
                // 打上后，游戏在 OnCharacterDeath 里检测到该标记，就会对攻击者调用 ResetSkills()。
                RoR2.DamageInfo detonation = new RoR2.DamageInfo
                {
                    damage = baseDamage,
                    attacker = attacker,
                    inflictor = attacker,
                    position = victim.transform.position,
                    force = Vector3.zero,
                    crit = false,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Item,
                };

                bool resetKills = DetonateKillReset != null && DetonateKillReset.Value;
                // The flag on this damage decides whether a kill by the detonation resets the
                // attacker's skills, independently of RestoreKillReset.
                detonation.damageType = resetKills ? DamageType.ResetCooldownsOnKill : DamageType.Generic;
                // A fresh, empty proc chain. Together with procCoefficient 0 and crit false above,
                // the detonation itself triggers no item procs.
                detonation.procChainMask = default(ProcChainMask);

                // The extra damage goes straight to the victim's HealthComponent as a separate
                // instance from the bullet hit.
                victimHealth.TakeDamage(detonation);
            }
            finally
            {
                _resolving = false;
            }
        }

        private static void RemoveStacks(DotController controller, List<int> indices)
        {
            if (RemoveDotStackMethod == null) return;
            // Walking from the highest index down means removing one entry never moves an index
            // still waiting to be removed. For example, [1, 3] removes 3 first, then 1.
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                try
                {
                    // Each index is invoked separately. A failure is logged and the loop goes on
                    // with the next one.
                    RemoveDotStackMethod.Invoke(controller, new object[] { indices[i] });
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "移除流血层数时出错：" + ex.Message);
                }
            }
        }

        // ==================================================================
        // 工具方法
        // ==================================================================
        private static bool HasFlag(DamageTypeCombo combo, DamageType flag)
        {
            // The DamageType value is widened through uint and tested against the raw 64-bit
            // value. With no raw field, RawOf gives 0 and this returns false.
            return (RawOf(combo) & (uint)flag) != 0UL;
        }

        private static void ClearFlag(ref DamageTypeCombo combo, DamageType flag)
        {
            // The bit is cleared in a local first. With no raw field the method returns and the
            // combo is left unchanged.
            ulong raw = RawOf(combo) & ~(ulong)(uint)flag;
            if (ComboRawField == null) return;
            object boxed = combo;
            ComboRawField.SetValue(boxed, Convert.ChangeType(raw, ComboRawField.FieldType));
            combo = (RoR2.DamageTypeCombo)boxed;
        }

        private static ulong RawOf(DamageTypeCombo combo)
        {
            // Missing field or null value both read as 0, which HasFlag and the marker test treat
            // as "no flags".
            if (ComboRawField == null) return 0UL;
            object boxed = combo;
            object raw = ComboRawField.GetValue(boxed);
            return raw != null ? Convert.ToUInt64(raw) : 0UL;
        }

        // ==================================================================
        // 对外摘要
        // ==================================================================
        public static string Summary()
        {
            // Builds one line from every entry's current Value. The Bleed percentage appears only
            // when DetonateRegularBleed is on.
            return "熄灯：击败重置冷却" + (RestoreKillReset.Value ? "保留原版" : "已移除")
                + "；引爆结算的击杀也重置冷却" + (DetonateKillReset.Value ? "开启" : "关闭")
                + "；引爆" + (DetonateBleed.Value ? "开启" : "关闭")
                + "（" + (DetonateRegularBleed.Value
                    ? string.Format("出血每层 {0:0}%，流血每层 {1:0}%", HemorrhageDamagePercent.Value, BleedDamagePercent.Value)
                    : string.Format("仅出血，每层 {0:0}%", HemorrhageDamagePercent.Value))
                + "，层数" + (RemoveStacksAfterDetonate.Value ? "结算后移除" : "保留") + "）。";
        }

        private static void Log(LogLevel level, string message)
        {
            // A silent no-op until Init or SetupHooks has stored a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
