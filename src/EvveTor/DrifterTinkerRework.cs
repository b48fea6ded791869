/*
 * Rebuilds how the Tinker cast and its projectile deal damage, affect targets and drop items,
 * using three Harmony patches. Init must run before Patch: it binds the multiplier and resolves
 * the reflected fields that the hit prefix reads. Patch resolves the drop-related members used by
 * the transpiler and the two scrap helpers. It then attaches a prefix that zeroes the cast's
 * damage coefficient, a prefix that takes over per-target hit handling, and a transpiler that
 * rewrites the drop method's IL. Any reflection member that can't be found is logged, and only the
 * step that needs it is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Drifter;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor
{
    /// <summary>
    /// 漂泊者「改造」技能重做。
    ///
    /// <see cref="TinkerProjectile.ManageMonster"/> 命中时原本会施加：
    ///   ① 被改造抖动（Buffs.TinkerJitter）
    ///   ② 眩晕（SetStateOnHurt.SetStun，canBeStunned 为真时）
    ///   ③ 随机减益
    /// 重做：放弃 ③，保留 ① 和 ②；伤害改为漂泊者攻击力 × 倍率（proc 1），并补发命中事件触发物品。
    /// 掉落改为 1 碎片 + 1 临时碎片。
    /// </summary>
    internal static class DrifterTinkerRework
    {
        private const string Section = "Drifter";
        /// <summary>
        /// Used both as the config default and as the fallback in AttackMultiplier whenever the
        /// bound value is not positive.
        /// </summary>
        private const float DefaultAttackMultiplier = 10f;   // 1000%

        private static ConfigEntry<float> _attackMultiplier;
        private static ManualLogSource _log;

        // CastTinker 承载伤害系数的字段。
        // 反射按名字取，允许按继承链上溯。
        private static FieldInfo _damageCoefficientField;   // CastTinker 的伤害系数字段
        /// <summary>
        /// Null when the field can't be found; ManageMonsterPrefix then stops deduplicating hits.
        /// </summary>
        private static FieldInfo _affectedBodiesField;      // TinkerProjectile.affectedBodies（HashSet&lt;CharacterBody&gt;）
        /// <summary>
        /// Static field, read with a null target. Its value may be a BuffIndex or a BuffDef, and
        /// both are handled when applying it.
        /// </summary>
        private static FieldInfo _tinkerJitterField;    // Buffs.TinkerJitter（被改造抖动 BuffDef/BuffIndex）
        private static FieldInfo _ownerBodyField;       // TinkerProjectile.ownerBody —— 算漂泊者攻击力、找出手者
        private static MethodInfo _rollTempMethod;      // RoR2.Util.RollTemporaryItemFromItemIndex(ItemIndex)
        /// <summary>
        /// These reflected members are filled in Patch, not Init. The transpiler checks each one
        /// before using it.
        /// </summary>
        private static MethodInfo _tempScrapMethod;     // 我们自己的 RollTempScrapIndex（临时物品改为碎片）
        private static MethodInfo _scrapPickupMethod;   // 我们自己的 GetScrapPickupIndex（永久碎片 PickupIndex 取法）
        private static MethodInfo _getPickupDefMethod;  // RoR2.PickupCatalog.GetPickupDef(PickupIndex)
        private static FieldInfo _pickupIndexField;     // RoR2.UniquePickup.pickupIndex
        private static FieldInfo _decayField;           // RoR2.UniquePickup.decayValue
        private static FieldInfo _itemIndexField;       // RoR2.PickupDef.itemIndex

        // 日志节流：系数行 + proc 补挂日志只打一次；逐次摘要前 5 次。都不会每帧刷屏。
        private static bool _coeffLogged;
        /// <summary>
        /// Static flags shared by every patched instance, so each of these messages is written once
        /// per process, not once per cast.
        /// </summary>
        private static bool _procLogged;
        private static int _diagCount;
        private const int DiagnosticCount = 5;

        // ---------------------------------------------------------------
        // 初始化：读配置并取补丁要用的反射；取不到只打日志继续往下走。
        // ---------------------------------------------------------------
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // The bound value is read through AttackMultiplier on every use, so a changed config
            // value applies to the next hit.
            _attackMultiplier = config.Bind(
                Section, "TinkerDamageAttackMultiplier", DefaultAttackMultiplier,
                "改造冲击波造成的伤害 = 漂泊者攻击力 × 该倍率（10 = 1000%），触发系数 1。");

            // 伤害系数字段在 CastTinker 本身或它的父类上：沿继承链找，避免硬编码类型布局。
            _damageCoefficientField = FindFieldInChain(
                typeof(CastTinker), "damageCoefficient",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // affectedBodies / ownerBody 按名反射取（含非公有）。
            _affectedBodiesField = typeof(TinkerProjectile).GetField(
                "affectedBodies", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // Unlike the coefficient field, this lookup checks only TinkerProjectile itself, not
            // its base types.
            _ownerBodyField = typeof(TinkerProjectile).GetField(
                "ownerBody", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // TinkerJitter：在已加载的程序集里找名为 Buffs 的类型上的同名静态字段。
            // 不写死命名空间前缀。
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] all;
                // When some types fail to load, the exception still carries the types that did
                // load. Entries that failed are null, which is why the loop below checks for null.
                try { all = asm.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { all = rtle.Types; }
                catch { continue; }
                if (all == null) continue;
                foreach (Type t in all)
                {
                    // Matching on the simple type name lets any namespace match. The first Buffs
                    // type that declares TinkerJitter wins.
                    if (t == null || t.Name != "Buffs") continue;
                    FieldInfo f = t.GetField("TinkerJitter",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (f != null) { _tinkerJitterField = f; break; }
                }
                // Stops scanning further assemblies as soon as the inner loop has found the field.
                if (_tinkerJitterField != null) break;
            }

            if (_damageCoefficientField == null)
            {
                Log(LogLevel.Warning, "改造重做：取不到 CastTinker.damageCoefficient（继承链），原 100% 伤害可能仍在。");
            }
            if (_affectedBodiesField == null)
            {
                Log(LogLevel.Warning, "改造重做：取不到 TinkerProjectile.affectedBodies，去重可能失效。");
            }
            if (_tinkerJitterField == null)
            {
                Log(LogLevel.Warning, "改造重做：取不到 Buffs.TinkerJitter，抖动效果可能不再施加。");
            }
        }

        private static float AttackMultiplier
        {
            // A configured value of 0 or below falls back to 10. For example, 0 gives 10 (1000%),
            // while 2.5 stays 2.5 (250%).
            get { return (_attackMultiplier != null && _attackMultiplier.Value > 0f) ? _attackMultiplier.Value : DefaultAttackMultiplier; }
        }

        // ---------------------------------------------------------------
        // 绑补丁：三个点。
        // ① CastTinker.OnEnter 前缀：把伤害系数拉到 0，原生命中不再造成伤害。
        // ② TinkerProjectile.ManageMonster 前缀：自行结算伤害、抖动与眩晕，跳过原方法。
        // ③ TinkerProjectile.TransmuteTargetObject Transpiler：永久掉落改为碎片，
        //    Util.RollTemporaryItemFromItemIndex(...) 换成 RollTempScrapIndex（临时碎片）。
        // ---------------------------------------------------------------
        internal static void Patch(Harmony harmony)
        {
            MethodInfo onEnter = AccessTools.Method(typeof(CastTinker), "OnEnter");
            MethodInfo manageMonster = AccessTools.Method(typeof(TinkerProjectile), "ManageMonster");
            MethodInfo transmute = AccessTools.Method(typeof(TinkerProjectile), "TransmuteTargetObject");

            // These lookups run before the target check below. A missing drop member only produces
            // a warning, and the transpiler then skips the step that needs it.
            _rollTempMethod = AccessTools.Method(typeof(RoR2.Util), "RollTemporaryItemFromItemIndex");   // RoR2.Util.RollTemporaryItemFromItemIndex(ItemIndex)
            _tempScrapMethod = AccessTools.Method(typeof(DrifterTinkerRework), "RollTempScrapIndex");    // 我们自己的临时碎片版
            _scrapPickupMethod = AccessTools.Method(typeof(DrifterTinkerRework), "GetScrapPickupIndex"); // 我们自己的碎片取法
            _decayField = AccessTools.Field(typeof(UniquePickup), "decayValue");          // RoR2.UniquePickup.decayValue
            _pickupIndexField = AccessTools.Field(typeof(UniquePickup), "pickupIndex");   // RoR2.UniquePickup.pickupIndex
            _itemIndexField = AccessTools.Field(typeof(PickupDef), "itemIndex");          // RoR2.PickupDef.itemIndex
            _getPickupDefMethod = AccessTools.Method(typeof(PickupCatalog), "GetPickupDef");   // RoR2.PickupCatalog.GetPickupDef(PickupIndex)

            if (_rollTempMethod == null || _tempScrapMethod == null || _scrapPickupMethod == null
                || _decayField == null || _pickupIndexField == null || _itemIndexField == null
                || _getPickupDefMethod == null)
            {
                Log(LogLevel.Warning, "改造掉落补丁：反射取字段/方法失败，临时碎片可能未生效。");
            }

            // If any of the three targets is missing, none of them is patched, because this return
            // comes before every harmony.Patch call.
            if (onEnter == null || manageMonster == null || transmute == null)
            {
                Log(LogLevel.Error, "改造重做补丁失败：取不到 CastTinker.OnEnter / TinkerProjectile.ManageMonster / TransmuteTargetObject。");
                return;
            }

            // Patch names the prefixes and the transpiler by string, so renaming those private
            // methods breaks them silently. AccessTools would then return null here.
            harmony.Patch(onEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterTinkerRework), "OnEnterPrefix")));
            harmony.Patch(manageMonster, prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterTinkerRework), "ManageMonsterPrefix")));
            harmony.Patch(transmute, transpiler: new HarmonyMethod(AccessTools.Method(typeof(DrifterTinkerRework), "TransmuteTranspiler")));
            Log(LogLevel.Info,
                "补丁已挂载：CastTinker.OnEnter / TinkerProjectile.ManageMonster / TransmuteTargetObject <- DrifterTinkerRework（伤害=漂泊者攻击力×"
                + (AttackMultiplier * 100f).ToString("0.#") + "% proc=1，命中后补 OnHitEnemy/OnHitAll 触发物品，去随机减益，保留抖动+眩晕，掉落=1碎片+1临时碎片）。");
        }

        // ---------------------------------------------------------------
        // OnEnter 前缀：把 CastTinker 的伤害系数拉到 0。
        // ---------------------------------------------------------------
        private static void OnEnterPrefix(CastTinker __instance)
        {
            try
            {
                // Without the field there is nothing to zero, and the cast runs with its own
                // coefficient.
                if (_damageCoefficientField == null || __instance == null) return;

                // 先读原值再拉零，原值只用于日志。
                object current = _damageCoefficientField.GetValue(__instance);
                // A field holding neither a float nor a double yields -1. That value is never
                // written back; it only shows up in the log.
                float before = current is float f ? f : (current is double d ? (float)d : -1f);
                // Only a positive coefficient is overwritten, so a value that is already 0 or
                // negative is left as it is. For example, 1.0 becomes 0, and the log shows "1 →
                // 0".
                if (before > 0f) _damageCoefficientField.SetValue(__instance, 0f);

                if (!_coeffLogged)
                {
                    _coeffLogged = true;
                    Log(LogLevel.Info,
                        "改造：原伤害系数 " + before.ToString("0.##") + " → 0，改由命中回调结算 漂泊者攻击力×"
                        + (AttackMultiplier * 100f).ToString("0.#") + "%（proc=1）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "改造归零伤害系数异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------------------------------------------------------
        // ManageMonster 前缀：自行处理命中，始终跳过原方法。
        // ---------------------------------------------------------------
        private static bool ManageMonsterPrefix(TinkerProjectile __instance, HurtBox hurtBox)
        {
            // 判活：HealthComponent/CharacterBody/master 一律判空退出。
            // 去重：affectedBodies 是 HashSet<CharacterBody>，同一体只处理一次。
            try
            {
                // Every exit path in this method returns false, so Harmony never runs the original
                // ManageMonster.
                if (__instance == null || hurtBox == null) return false;   // 返回 false：跳过原方法

                HealthComponent health = hurtBox.healthComponent;
                if (health == null) return false;
                CharacterBody body = health.body;
                // A body without a master is ignored entirely. It is not added to the hit set and
                // takes no damage or effects.
                if (body == null || body.master == null) return false;

                // --- 去重：同一具体体只处理一次命中 ---
                HashSet<CharacterBody> affected = null;
                if (_affectedBodiesField != null)
                    affected = _affectedBodiesField.GetValue(__instance) as HashSet<CharacterBody>;
                // If the set can't be read, there is no deduplication, and the same body can be
                // processed on every call.
                if (affected != null)
                {
                    if (affected.Contains(body)) return false;   // 已处理过：返回 false 跳过原方法
                    // The body is recorded before the server check, so client calls also fill the
                    // set even though they apply nothing.
                    affected.Add(body);
                }

                // Damage, events, buff and stun run only on the server. On clients the method
                // stops here, after deduplication.
                if (!NetworkServer.active) return false;   // 仅服务端结算

                // --- 伤害：漂泊者攻击力 × 倍率 ---
                GameObject ownerObj = null;
                CharacterBody ownerBody = _ownerBodyField != null ? _ownerBodyField.GetValue(__instance) as CharacterBody : null;
                if (ownerBody != null) ownerObj = ownerBody.gameObject;

                // If no owner body is found, the damage is 0 and the damage block is skipped. The
                // buff and stun further down are still applied.
                float ownerDamage = ownerBody != null ? ownerBody.damage : 0f;
                // Example: an owner damage stat of 12 with the default multiplier of 10 gives 120
                // damage.
                float damage = ownerDamage * AttackMultiplier;

                if (damage > 0f)
                {
                    DamageInfo info = new DamageInfo();
                    info.damage = damage;
                    info.position = body.corePosition;
                    info.procCoefficient = 1f;          // 物品触发按 procCoefficient 触发
                    info.attacker = ownerObj;
                    // The damage-type flags are set as one combined integer constant and cast
                    // through DamageType to DamageTypeCombo.
                    info.damageType = (DamageTypeCombo)(DamageType)262210;
                    info.damageColorIndex = DamageColorIndex.Default;
                    health.TakeDamage(info);

                    // TakeDamage 不触发命中物品，这里补发 OnHitEnemy / OnHitAll。
                    GlobalEventManager gem = GlobalEventManager.instance;
                    // Events are raised only if the health component did not reject the hit. When
                    // the owner is missing, the events are also skipped, because damage is then 0.
                    if (gem != null && !info.rejected)
                    {
                        // Both events receive the same DamageInfo with a proc coefficient of 1, so
                        // on-hit items treat this like a full-coefficient hit.
                        gem.OnHitEnemy(info, health.gameObject);
                        gem.OnHitAll(info, health.gameObject);

                        if (!_procLogged)
                        {
                            _procLogged = true;
                            Log(LogLevel.Info, "改造命中已补挂物品 proc 事件（OnHitEnemy / OnHitAll），procCoefficient=" + info.procCoefficient.ToString("0.#") + "。");
                        }
                    }
                }

                // --- 保留被改造抖动：直接施加，不走随机减益逻辑 ---
                if (_tinkerJitterField != null)
                {
                    object jitter = _tinkerJitterField.GetValue(null);
                    // A BuffIndex is checked first. Both forms apply the buff for 4 seconds, and
                    // any other value type is silently ignored.
                    if (jitter is BuffIndex jitterBuffIndex) body.AddTimedBuff(jitterBuffIndex, 4f);
                    else if (jitter is BuffDef jitterBuffDef) body.AddTimedBuff(jitterBuffDef, 4f);
                }

                SetStateOnHurt setter = body.GetComponent<SetStateOnHurt>();
                // The stun is applied only to bodies that have the component and allow stuns. It
                // is called with an argument of 1.
                if (setter != null && setter.canBeStunned)
                {
                    setter.SetStun(1);
                }

                // Writes a per-hit summary for only the first five processed hits across the whole
                // process.
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info,
                        "改造命中 " + body.name + "：攻击力 " + ownerDamage.ToString("0.#")
                        + " ×" + (AttackMultiplier * 100f).ToString("0.#") + "% → 扣 " + damage.ToString("0.#")
                        + "，proc=1；随机减益已跳过，抖动+眩晕保留。");
                }
            }
            catch (Exception e)
            {
                // 不拖垮技能：任何一步异常都吞掉。
                Log(LogLevel.Warning, "改造命中处理异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
            // Exceptions are swallowed above, so the original method is still skipped even after a
            // failure partway through. Any steps already done stay in effect.
            return false;   // 始终跳过原方法
        }

        // ---------------------------------------------------------------
        // Transpiler：
        //   ① 在 UniquePickup.decayValue 赋值前，把 pickupIndex 换成同品级碎片；
        //   ② 把 Util.RollTemporaryItemFromItemIndex 调用换成 RollTempScrapIndex（临时碎片）。
        // ---------------------------------------------------------------
        private static IEnumerable<CodeInstruction> TransmuteTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);

            // --- Step A：把 UniquePickup.pickupIndex 改写成碎片 ---
            // 匹配 IL：ldloca.s <UniquePickup>; ldc.r4; stfld RoR2.UniquePickup::decayValue，在其前插入。
            int stepA = 0;
            if (_decayField != null && _pickupIndexField != null && _itemIndexField != null
                && _getPickupDefMethod != null && _scrapPickupMethod != null)
            {
                // The loop condition ends the search after the first match, so only the first
                // decayValue store in the method is rewritten.
                for (int i = 0; i + 2 < list.Count && stepA == 0; i++)
                {
                    if (list[i].opcode != OpCodes.Ldloca_S) continue;
                    if (list[i + 1].opcode != OpCodes.Ldc_R4) continue;
                    if (list[i + 2].opcode != OpCodes.Stfld) continue;
                    // The opcode pattern alone is not enough. The store must target exactly
                    // UniquePickup.decayValue.
                    if (!_decayField.Equals(list[i + 2].operand)) continue;

                    // The local operand is reused, so the inserted code works on the same
                    // UniquePickup local the original store targets.
                    object upLocal = list[i].operand;   // UniquePickup 局部变量
                    // Together these lines compute pickupIndex =
                    // GetScrapPickupIndex(GetPickupDef(pickupIndex).itemIndex). The address is
                    // loaded twice: the first stays on the stack as the target for the final
                    // stfld, and the second is consumed by ldfld.
                    var prefix = new List<CodeInstruction>
                    {
                        new CodeInstruction(OpCodes.Ldloca_S, upLocal),                              // UniquePickup 地址（stfld 目标）
                        new CodeInstruction(OpCodes.Ldloca_S, upLocal),                              // UniquePickup 地址（ldfld 来源）
                        new CodeInstruction(OpCodes.Ldfld, _pickupIndexField),         // 读 UniquePickup.pickupIndex
                        new CodeInstruction(OpCodes.Call, _getPickupDefMethod),        // PickupCatalog.GetPickupDef(PickupIndex) -> PickupDef
                        new CodeInstruction(OpCodes.Ldfld, _itemIndexField),           // PickupDef.itemIndex（ItemIndex）
                        new CodeInstruction(OpCodes.Call, _scrapPickupMethod),         // GetScrapPickupIndex(ItemIndex) -> PickupIndex
                        new CodeInstruction(OpCodes.Stfld, _pickupIndexField),         // 设 UniquePickup.pickupIndex = 碎片
                    };
                    // Inserting at i places the new sequence ahead of the matched ldloca, so the
                    // scrap index is written before decayValue is set.
                    list.InsertRange(i, prefix);
                    stepA = 1;
                }
            }

            // --- Step B：把 Util.RollTemporaryItemFromItemIndex 调用全部换成 RollTempScrapIndex ---
            int stepB = 0;
            if (_rollTempMethod != null && _tempScrapMethod != null)
            {
                // Unlike step A, this loop replaces every matching call site. Each replacement is
                // counted in stepB.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].opcode == OpCodes.Call && _rollTempMethod.Equals(list[i].operand))
                    {
                        // Only the operand changes. The call opcode and the arguments already
                        // pushed are kept, so the helper receives the ItemIndex meant for the
                        // original method.
                        list[i].operand = _tempScrapMethod;
                        stepB++;
                    }
                }
            }

            Log(LogLevel.Info, "改造掉落补丁：tag31 分支改为碎片 " + stepA + " 处，RollTemporaryItemFromItemIndex -> RollTempScrapIndex " + stepB + " 处。");
            // This warns when either step found nothing to rewrite. The IL is still returned with
            // whatever changes were made.
            if (stepA == 0 || stepB == 0)
            {
                Log(LogLevel.Warning, "改造掉落补丁：有分支未命中，临时碎片可能未完全生效。");
            }

            // Yielding from the modified list makes the insertions and operand swaps the IL
            // Harmony compiles.
            foreach (CodeInstruction c in list) yield return c;
        }

        // ---------------------------------------------------------------
        // 掉落用的两个静态方法：按物品品级取碎片。
        // ---------------------------------------------------------------
        private static ItemIndex RollTempScrapIndex(ItemIndex itemIndex)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            // An unknown item returns -1 cast to ItemIndex instead of throwing.
            if (itemDef == null) return (ItemIndex)(-1);
            // The scrap item matches the tier of the rolled item. Its PickupDef supplies the
            // ItemIndex that the patched call site expects.
            PickupDef pdef = PickupCatalog.GetPickupDef(PickupCatalog.FindScrapIndexForItemTier(itemDef.tier));
            if (pdef == null) return (ItemIndex)(-1);
            return pdef.itemIndex;
        }

        /// <summary>
        /// Called from the IL inserted by step A. It converts an item into the pickup index of
        /// scrap of the same tier.
        /// </summary>
        private static PickupIndex GetScrapPickupIndex(ItemIndex itemIndex)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            // If the item is not in the catalog, the pickup is set to PickupIndex.none.
            if (itemDef == null) return PickupIndex.none;
            return PickupCatalog.FindScrapIndexForItemTier(itemDef.tier);
        }

        // ---------------------------------------------------------------
        // 沿继承链按名找字段。
        // ---------------------------------------------------------------
        private static FieldInfo FindFieldInChain(Type type, string name, BindingFlags flags)
        {
            // Type.GetField with instance flags does not return private fields declared on base
            // types, so each type in the chain is queried directly. The walk stops at the first
            // match, starting from the most derived type.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, flags);
                if (f != null) return f;
            }
            return null;
        }

        // 本重做的摘要字符串。
        internal static string Summary()
        {
            // The string is built from the current AttackMultiplier, so it reflects the config
            // value at call time, not the value at startup.
            return " [改造:伤害=攻击力×" + (AttackMultiplier * 100f).ToString("0.#")
                + "% proc=1+补OnHit物品触发 去随机减益 1碎片+1临时碎片]";
        }

        /// <summary>
        /// Patch and the prefixes may run before Init has set the logger. With a null logger,
        /// messages are simply dropped.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            // Init() 之前 _log 是 null，挡一下，补丁逻辑本身还是要跑的。
            if (_log != null) _log.Log(level, message);
        }
    }
}
