/*
 * Gives every holder of the CaptainDefenseMatrix item an extra periodic attack on the nearest
 * enemy, on top of the item's normal behaviour. Init binds the config entries. Each Tick first
 * resolves the item's catalog index through throttled retries and several fallback lookups, and
 * does nothing until that succeeds. After that, Tick calls Attach every 0.25 s, which adds a
 * TurretComponent to any body that holds the item and lacks one. Each component counts down in
 * FixedUpdate, sped up by attack speed, and calls TryFire. On the server, TryFire finds the
 * closest enemy HurtBox with BullseyeSearch, deals damage directly, raises the hit events and
 * spawns a tracer effect. Config entries, the resolved index and the log counters are static and
 * shared by all components.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    // 「防御用微型机器人」(CaptainDefenseMatrix) 改动：**每 0.5 秒攻击 20 米内的一名敌人**。
    //
    //   1) 行为：不触碰原版（原版「击落投射物」整套照旧），只在持有该物品的角色身上**额外**
    //      挂一个组件：每 `Interval` 秒（可随攻速缩短）用 `BullseyeSearch` 找 `Radius` 米内
    //      最近的一个敌方 HurtBox（排除自己的队伍和中立，可选要求视线），对其
    //      `HealthComponent.TakeDamage`，再触发 `OnHitEnemy` / `OnHitAll`。
    //
    //   2) 挂载方式：用一个慢节拍扫描器（0.25 秒一次）遍历 `CharacterBody.readOnlyInstancesList`，
    //      见到「持有该物品但还没有炮台组件」的角色就补上。
    //
    //   3) 持有检测：优先读物品索引（`ItemCatalog.FindItemIndex`，失败再按名字 / nameToken / 反射
    //      兜底）；同时认一项 `RoR2.CaptainDefenseMatrixController` 组件（运行时类型）。
    //
    //   4) 视觉：命中时用 `DefenseMatrixOn.tracerEffectPrefab` 从持有者画到目标。
    //
    //   `FindItemIndex` 要等物品目录加载好才返回有效值，所以扫描器在索引拿到之前什么都不做。
    internal static class CaptainDefenseMatrixTurret
    {
        /// <summary>
        /// ItemNameToken is the internal item name. ItemDisplayNameToken is the display-name token
        /// compared in ResolveItemIndexByToken.
        /// </summary>
        private const string ItemNameToken = "CaptainDefenseMatrix";
        /// <summary>
        /// Compared with an ordinal, case-sensitive match against each ItemDef's nameToken.
        /// </summary>
        private const string ItemDisplayNameToken = "ITEM_CAPTAINDEFENSEMATRIX_NAME";

        /// <summary>
        /// Set by Init; until then Log discards messages.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>炮台总开关（绑定项 <c>Enabled</c>）。默认开。</summary>
        private static ConfigEntry<bool> _enabled;

        /// <summary>炮台出手间隔（秒，绑定项 <c>Interval</c>）。默认 0.5。</summary>
        private static ConfigEntry<float> _interval;

        /// <summary>炮台索敌半径（米，绑定项 <c>Radius</c>）。默认 20 米。</summary>
        private static ConfigEntry<float> _radius;

        /// <summary>炮台伤害百分比（按持有者攻击力，绑定项 <c>DamagePercent</c>）。100 = 100%。</summary>
        private static ConfigEntry<float> _damagePercent;

        /// <summary>炮台触发系数（绑定项 <c>ProcCoefficient</c>）。1。</summary>
        private static ConfigEntry<float> _procCoefficient;

        /// <summary>炮台是否要求视线（绑定项 <c>RequireLineOfSight</c>）。true —— 隔墙打不了。</summary>
        private static ConfigEntry<bool> _requireLineOfSight;

        /// <summary>炮台出手间隔是否随持有者攻击速度缩短。默认开。</summary>
        private static ConfigEntry<bool> _scaleWithAttackSpeed;

        /// <summary>炮台是否参与暴击判定（按持有者暴击率掷骰）。默认开。</summary>
        private static ConfigEntry<bool> _rollCrit;

        /// <summary>
        /// Becomes true only after a successful resolution; from then on Tick stops calling
        /// EnsureItemIndex.
        /// </summary>
        private static bool _itemIndexTried;
        /// <summary>
        /// Keeps the sixth-attempt warning to a single line.
        /// </summary>
        private static bool _itemIndexFailedLogged;
        /// <summary>
        /// Counts EnsureItemIndex calls. At 2 or more the reflection fallback is allowed to run,
        /// and at 6 the warning and slower retry start.
        /// </summary>
        private static int _itemIndexAttempts;
        private static float _nextIndexAttempt; // Time.time 下次允许重试的时刻，别每帧都查
        /// <summary>
        /// Stays −1 until resolved; Tick attaches nothing while it is negative.
        /// </summary>
        private static int _itemIndex = -1;

        private static Type _controllerType;
        /// <summary>
        /// Makes the controller type lookup, and its warning, happen only once.
        /// </summary>
        private static bool _controllerTypeTried;

        // —— 物品索引的兜底解析 ——
        // FindItemIndex 拿不到时，改走「按内部名枚举 itemNames」「比对 nameToken」「反射找 ItemDef 字段」
        // 几条独立路径，互为兜底。
        private static bool _fullReflectionDone;
        /// <summary>
        /// An ItemDef found by reflection whose itemIndex was still negative; it is re-read at the
        /// start of each EnsureItemIndex call.
        /// </summary>
        private static ItemDef _pendingDef;
        /// <summary>
        /// The source description saved together with _pendingDef, reported if that def later
        /// resolves.
        /// </summary>
        private static string _pendingHow;

        /// <summary>
        /// Counts down by frame time and is reset to 0.25 s, so Attach runs about four times a
        /// second.
        /// </summary>
        private static float _scanTimer;
        /// <summary>
        /// Total successful shots from all holders, used for the log line every 50 shots.
        /// </summary>
        private static int _fireCount;
        /// <summary>
        /// Set only by TryFire, so the attach message in Attach keeps appearing for each newly
        /// equipped body until the first shot lands.
        /// </summary>
        private static bool _fireLogged;
        /// <summary>
        /// Ensures the missing-prefab warning is written only once.
        /// </summary>
        private static bool _prefabMissingLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            // All eight entries below share this section.
            const string section = "Item.防御用微型机器人";
            // Each Bind creates the entry with its default if it is absent, otherwise it reads the
            // saved value.
            _enabled = config.Bind(section, "Enabled", true,
                "是否让「防御用微型机器人」每 0.5 秒额外攻击一名敌人（在原版击落投射物之外）。");
            _interval = config.Bind(section, "Interval", 0.5f,
                "额外攻击的间隔（秒）。0.5 = 每 0.5 秒攻击一次。");
            _radius = config.Bind(section, "Radius", 20f,
                "额外攻击的索敌半径（米）。20 = 20 米内的敌人（原版击落投射物也是 20 米）。");
            _scaleWithAttackSpeed = config.Bind(section, "ScaleWithAttackSpeed", true,
                "额外攻击的间隔是否随持有者的攻击速度缩短（true = 攻速 2 就变成每 0.25 秒一发，和原版「充能速率随攻击速度增加」一个道理；false = 固定间隔）。");
            _damagePercent = config.Bind(section, "DamagePercent", 100f,
                "额外攻击的伤害百分比，按持有者攻击力结算。100 = 100% 攻击力。");
            _procCoefficient = config.Bind(section, "ProcCoefficient", 1f,
                "额外攻击的触发系数。1 = 一次完整的道具触发判定。");
            _requireLineOfSight = config.Bind(section, "RequireLineOfSight", true,
                "是否只打「和角色之间没有地形遮挡」的敌人（true = 射线要能打得到，隔墙/穿地形的目标会跳过；false = 只要距离够就打）。");
            _rollCrit = config.Bind(section, "RollCrit", true,
                "额外攻击是否参与暴击判定（按持有者的暴击率掷骰）。");
        }

        internal static string Summary()
        {
            // With no bound entry the feature counts as enabled, because IsEnabled treats a null
            // entry as on.
            if (!IsEnabled) return " [微型机器人:原版]";
            return $" [微型机器人:每{Interval():0.##}s 打 {Radius():0}m 内一名敌人 {DamagePercent():0}%，触发系数 {ProcCoefficient():0.##}{(ScaleWithAttackSpeed() ? "，受攻速影响" : "")}{(RequireLineOfSight() ? "，需视线" : "")}]";
        }

        // —— 配置取值（防空值兜底：绑定失败时用硬编码默认）——————————————

        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float Interval()
        {
            if (_interval == null) return 0.5f;
            // Has a floor of 0.05 s, so a configured 0 or a negative value cannot make the turret
            // fire every tick.
            return Math.Max(0.05f, _interval.Value);
        }

        private static float Radius()
        {
            // Without a bound entry the radius is 40 m. A negative configured value becomes 0,
            // which FindTarget replaces with 1 m.
            if (_radius == null) return 40f;
            return Math.Max(0f, _radius.Value);
        }

        private static float DamagePercent()
        {
            if (_damagePercent == null) return 100f;
            // Not clamped: any configured value, even a negative one, is used directly as the
            // percentage of the holder's damage.
            return _damagePercent.Value;
        }

        private static float ProcCoefficient()
        {
            if (_procCoefficient == null) return 1f;
            // Negative values are raised to 0.
            return Math.Max(0f, _procCoefficient.Value);
        }

        /// <summary>
        /// When the entry is missing, no line of sight is required; the other boolean getters treat
        /// a missing entry as on instead.
        /// </summary>
        private static bool RequireLineOfSight() =>
            (object)_requireLineOfSight != null && _requireLineOfSight.Value;

        private static bool ScaleWithAttackSpeed() =>
            (object)_scaleWithAttackSpeed == null || _scaleWithAttackSpeed.Value;

        // 攻速不大于 0.01 时兜底成 0.01，让间隔变得极长但计时器照常走。
        private static float AttackSpeedMultiplier(CharacterBody body)
        {
            // Returns 1 when scaling is turned off or there is no body, so the timer drains at
            // normal speed.
            if (!ScaleWithAttackSpeed() || body == null) return 1f;
            float attackSpeed = body.attackSpeed;
            // Written as a negated comparison so that NaN also falls to 0.01. For example, attack
            // speed 2 drains a 0.5 s timer in 0.25 s, while 0.01 stretches it to 50 s.
            if (!(attackSpeed > 0.01f)) return 0.01f;
            return attackSpeed;
        }

        /// <summary>
        /// A missing entry means crits are rolled.
        /// </summary>
        private static bool RollCrit() =>
            (object)_rollCrit == null || _rollCrit.Value;

        // —— 扫描 -------------------------------------------------------

        internal static void Tick()
        {
            // When disabled, nothing is resolved or attached, but components that were already
            // added keep ticking; TryFire returns false for them.
            if (!IsEnabled) return;

            // 物品索引拿不到时什么都不挂。
            //   1) 每次尝试之间至少隔 1 秒；
            //   2) 第 6 次还没拿到就记一次 Warning，之后照旧继续重试。
            if (!_itemIndexTried)
            {
                // Throttles lookups so the catalog is not queried every frame.
                if (Time.time < _nextIndexAttempt) return;
                // Set before the call so a plain failure waits 1 s; EnsureItemIndex may push this
                // to 2 s, and an exception pushes it to 5 s.
                _nextIndexAttempt = Time.time + 1f;
                try { EnsureItemIndex(); }
                catch (Exception e)
                {
                    // 异常时隔 5 秒再试，避免刷屏
                    _nextIndexAttempt = Time.time + 5f;
                    Log(LogLevel.Warning, "微型机器人：查物品索引时异常（稍后重试）—— " + e.GetType().Name + " " + e.Message);
                    return;
                }
            }

            // Also reached on the same call right after a successful resolution, so attaching
            // starts at once.
            if (_itemIndex < 0) return;

            // Uses frame deltaTime, which matches Tick being called once per frame.
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return;
            _scanTimer = 0.25f;

            // A scan happens right after the index first resolves, because the timer starts at 0.
            Attach();
        }

        /// <summary>
        /// 物品索引解析：① 先读之前反射锁存下来的 <c>_pendingDef</c>；② <c>ItemCatalog.FindItemIndex(token)</c>
        /// 且目录项存在；③ 按内部名枚举 <c>itemNames</c>；④ 遍历目录比对 <c>nameToken</c>；
        /// ⑤ 从第 3 次尝试起，反射找一次名为 <c>CaptainDefenseMatrix</c> 的静态 <c>ItemDef</c> 字段。
        /// </summary>
        private static void EnsureItemIndex()
        {
            // 之前反射挖出来但当时索引还无效的 ItemDef，先看看它现在的 itemIndex。
            int resolved = -1;
            // Records which path found the index; it is only logged on success.
            string how = null;
            if (_pendingDef != null)
            {
                // A pending def whose index has since become valid is used first, but a valid
                // FindItemIndex result below overrides it.
                int pending = (int)_pendingDef.itemIndex;
                if (pending >= 0) { resolved = pending; how = _pendingHow; }
            }

            // 原始路径。
            try
            {
                ItemIndex byToken = ItemCatalog.FindItemIndex(ItemNameToken);
                // A negative ItemIndex means not found.
                if ((int)byToken >= 0)
                {
                    // 确认目录里真有这一项
                    var probe = ItemCatalog.GetItemDef(byToken);
                    // Accepts the index only if the catalog returns a def for it.
                    if (probe != null)
                    {
                        resolved = (int)byToken;
                        how = "ItemCatalog.FindItemIndex(CaptainDefenseMatrix)";
                    }
                }
            }
            catch (Exception) { /* 继续兜底 */ }

            // Fallbacks run in order and only while nothing has been found yet.
            if (resolved < 0) resolved = ResolveItemIndexByNameScan(ref how);
            if (resolved < 0) resolved = ResolveItemIndexByToken(ref how);
            // Reflection runs at most once, and not before the third call, because the counter is
            // incremented after this check.
            if (resolved < 0 && !_fullReflectionDone && _itemIndexAttempts >= 2)
                resolved = ResolveItemIndexByReflection(ref how);

            // Counts after all paths have run, so the first call records attempt 1.
            _itemIndexAttempts++;

            if (resolved < 0)
            {
                // 第 6 次还没拿到就升 Warning（最多 1 条，不刷屏）
                if (_itemIndexAttempts == 6 && !_itemIndexFailedLogged)
                {
                    _itemIndexFailedLogged = true;
                    Log(LogLevel.Warning,
                        "「防御用微型机器人」暂时还没查到物品索引（已试 " + _itemIndexAttempts +
                        " 次，通常是物品目录还没加载完，会继续重试）。");
                }
                // 从第 6 次起每 2 秒再试
                if (_itemIndexAttempts >= 6) _nextIndexAttempt = Time.time + 2f;
                return;
            }

            // After success the index is never resolved again for the life of the process.
            _itemIndexTried = true;
            _itemIndex = resolved;
            // Read only to put the def's nameToken in the log line.
            var def = ItemCatalog.GetItemDef((ItemIndex)resolved);
            Log(LogLevel.Message,
                "「防御用微型机器人」物品索引已解析：index = " + resolved +
                "（来源：" + how +
                "，token = " + (def != null ? def.nameToken : "?") +
                "，第 " + _itemIndexAttempts + " 次尝试）。");
        }

        /// <summary>
        /// 按内部名枚举 <c>ItemCatalog.itemNames</c>（静态字段，反射读取）：名字里含
        /// <c>CaptainDefenseMatrix</c>（不区分大小写）的，用 <c>FindItemIndex(名字)</c> 取索引。
        /// </summary>
        private static int ResolveItemIndexByNameScan(ref string how)
        {
            try
            {
                // Read through reflection; if the field is missing or is not a string[], this path
                // returns −1.
                var field = typeof(ItemCatalog).GetField("itemNames",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var names = field != null ? field.GetValue(null) as string[] : null;
                if (names == null) return -1;
                for (int i = 0; i < names.Length; i++)
                {
                    string n = names[i];
                    if (string.IsNullOrEmpty(n)) continue;
                    // Case-insensitive substring match, so the first name that contains the
                    // internal name and resolves wins.
                    if (n.IndexOf(ItemNameToken, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var idx = ItemCatalog.FindItemIndex(n);
                    if ((int)idx >= 0)
                    {
                        how = "itemNames 扫描（内部名 " + n + "）";
                        return (int)idx;
                    }
                }
            }
            catch (Exception) { /* 本条路走不通，交给下一条 */ }
            return -1;
        }

        /// <summary>
        /// 遍历 <c>ItemCatalog.itemCount</c> 个目录项，找 <c>nameToken == ITEM_CAPTAINDEFENSEMATRIX_NAME</c> 的那一项。
        /// </summary>
        private static int ResolveItemIndexByToken(ref string how)
        {
            try
            {
                // Walks each index from 0 to itemCount − 1, skipping empty slots.
                int count = ItemCatalog.itemCount;
                for (int i = 0; i < count; i++)
                {
                    var def = ItemCatalog.GetItemDef((ItemIndex)i);
                    if (def == null) continue;
                    if (def.nameToken == null) continue;
                    // Must match the display-name token exactly.
                    if (!string.Equals(def.nameToken, ItemDisplayNameToken, StringComparison.Ordinal)) continue;
                    how = "ItemCatalog 遍历 nameToken";
                    // Returns the def's own itemIndex rather than the loop counter.
                    return (int)def.itemIndex;
                }
            }
            catch (Exception) { /* 本条路走不通，交给下一条 */ }
            return -1;
        }

        /// <summary>
        /// 反射兜底（只走一次）：在游戏程序集的所有类型里找名为 <c>CaptainDefenseMatrix</c>、
        /// 类型可赋给 <c>ItemDef</c> 的静态字段，读其 <c>itemIndex</c>。索引还无效时把该
        /// <c>ItemDef</c> 锁存到 <c>_pendingDef</c>，之后由 <c>EnsureItemIndex</c> 再读。
        /// </summary>
        private static int ResolveItemIndexByReflection(ref string how)
        {
            _fullReflectionDone = true; // 反射只走一次，别每次失败都翻一遍程序集
            try
            {
                var asm = typeof(ItemCatalog).Assembly;
                // If GetTypes throws, the outer catch ends the whole search with −1.
                foreach (var type in asm.GetTypes())
                {
                    FieldInfo field;
                    // A GetField failure on one type only skips that type.
                    try
                    {
                        field = type.GetField(ItemNameToken,
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (field == null) continue;
                    // Also accepts fields whose type derives from ItemDef.
                    if (!typeof(ItemDef).IsAssignableFrom(field.FieldType)) continue;
                    var def = field.GetValue(null) as ItemDef;
                    if (def == null) continue;
                    how = "反射 " + type.FullName + "." + ItemNameToken;
                    // 0 是合法索引
                    int v = (int)def.itemIndex;
                    // Returns as soon as a def with a non-negative index is found.
                    if (v >= 0) return v;
                    // 索引还无效：先锁下来，之后再读
                    _pendingDef = def;
                    // A later match with an invalid index overwrites an earlier pending def.
                    _pendingHow = how;
                    // Cleared so the caller does not report a source for an index that was not
                    // found.
                    how = null;
                }
            }
            catch (Exception) { /* 反射兜底也抛就无解，交给上层给 Warning */ }
            // Also reached when only a pending def was stored; EnsureItemIndex re-reads it on a
            // later call.
            return -1;
        }

        private static bool HasItem(CharacterBody body)
        {
            // Both callers pass non-null bodies. The inventory check needs the resolved index.
            if (_itemIndex >= 0
                && body.inventory != null
                && body.inventory.GetItemCountPermanent((ItemIndex)_itemIndex) > 0) return true;

            // Fallback: carrying the controller component counts as holding the item.
            var type = ControllerType();
            return type != null && body.GetComponent(type) != null;
        }

        private static Type ControllerType()
        {
            // The first call sets the flag, so later calls return the cached result, even when it
            // is null.
            if (_controllerTypeTried) return _controllerType;
            _controllerTypeTried = true;
            try
            {
                _controllerType = typeof(ItemCatalog).Assembly
                    .GetType("RoR2.CaptainDefenseMatrixController", false);
            }
            catch (Exception)
            {
                _controllerType = null;
            }
            // Because of the flag, this warning is written at most once.
            if (_controllerType == null)
                Log(LogLevel.Warning, "微型机器人：取不到 RoR2.CaptainDefenseMatrixController（这版游戏可能改名了），只能靠物品索引认人。");
            return _controllerType;
        }

        private static void Attach()
        {
            // A static list of every active CharacterBody, which is walked in full on each scan.
            ReadOnlyCollection<CharacterBody> instances = CharacterBody.readOnlyInstancesList;
            if (instances == null) return;

            for (int i = 0; i < instances.Count; i++)
            {
                var body = instances[i];
                if (body == null) continue;
                if (!HasItem(body)) continue;
                // Keeps it to one component per body across repeated scans.
                if (body.GetComponent<TurretComponent>() != null) continue;

                // Awake runs inside AddComponent, so the body reference and the first interval are
                // set immediately.
                body.gameObject.AddComponent<TurretComponent>();
                if (!_fireLogged)
                {
                    Log(LogLevel.Message,
                        "「防御用微型机器人」炮台组件已挂在 " + body.name + " 上：每 " +
                            Interval().ToString("0.##") + " 秒攻击 " + Radius().ToString("0") +
                            " 米内的一名敌人，" + DamagePercent().ToString("0") + "% 伤害，触发系数 " +
                            ProcCoefficient().ToString("0.##") + "。");
                }
            }
        }

        /// <summary>
        /// Lives on the holder's GameObject and is destroyed with it; nothing removes it if the
        /// item is lost.
        /// </summary>
        private sealed class TurretComponent : MonoBehaviour
        {
            private CharacterBody _body;
            private float _timer;

            private void Awake()
            {
                _body = GetComponent<CharacterBody>();
                // The first shot waits a full interval after the component is attached.
                _timer = Interval();
            }

            private void FixedUpdate()
            {
                try
                {
                    // Disabled bodies, dead bodies and bodies without health do not count down.
                    if (_body == null || !_body.isActiveAndEnabled) return;
                    if (_body.healthComponent == null
                        || !_body.healthComponent.alive) return;

                    // For example, with Interval 0.5 and attack speed 1.5, each fixed step removes
                    // 1.5 × its length, so a shot comes about every 0.33 s.
                    _timer -= Time.fixedDeltaTime * AttackSpeedMultiplier(_body);
                    if (_timer > 0f) return;
                    // Resets to the full interval and drops any overshoot, so the pacing never
                    // catches up after a late tick.
                    _timer = Interval();

                    // TryFire re-checks the server state and item ownership, so on clients, or
                    // after the item is lost, the timer keeps cycling without firing.
                    TryFire(_body);
                }
                catch (Exception e)
                {
                    // 结算里出异常不能丢整个 FixedUpdate
                    Log(LogLevel.Warning, "微型机器人炮台：结算时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // —— 结算（对选中的敌人直接 HealthComponent.TakeDamage，再触发命中事件）——————————

        /// <summary>
        /// 对半径内最近的一个活着的敌人打一次伤害。仅在服务端、持有者仍持有物品时生效。
        /// </summary>
        internal static bool TryFire(CharacterBody body)
        {
            // Each early return gives false and deals no damage.
            if (!IsEnabled) return false;
            if (body == null || !NetworkServer.active) return false;
            // Ownership is re-checked on every shot because the component is never removed.
            if (!HasItem(body)) return false;

            HurtBox target = FindTarget(body);
            if (target == null) return false;

            // The HurtBox may have no health component, or the target may already be dead.
            HealthComponent victim = target.healthComponent;
            if (victim == null || !victim.alive) return false;

            Vector3 from = body.corePosition;
            Vector3 point = target.transform.position;

            // Damage is a percentage of the holder's base damage. For example, damage 12 at 100%
            // gives 12, and at 250% gives 30. Crit needs both the config flag and the holder's own
            // roll.
            var damageInfo = new DamageInfo
            {
                damage = body.damage * DamagePercent() / 100f,
                attacker = body.gameObject,
                inflictor = body.gameObject,
                crit = RollCrit() && body.RollCrit(),
                damageColorIndex = DamageColorIndex.Item,
                damageType = default(DamageTypeCombo),
                position = point,
                procCoefficient = ProcCoefficient(),
                procChainMask = default(ProcChainMask)
            };

            // Goes through every TakeDamage prefix, including the ranged reduction, which scales
            // only when the victim holds the item.
            victim.TakeDamage(damageInfo);
            // Hit events are raised here by hand, because damage is applied directly rather than
            // through an attack object.
            GlobalEventManager globalEvents = GlobalEventManager.instance;
            if (globalEvents != null)
            {
                GameObject vgo = victim.gameObject;
                globalEvents.OnHitEnemy(damageInfo, vgo);
                globalEvents.OnHitAll(damageInfo, vgo);
            }

            // 视觉：原版电弧弧光，从持有者到命中点。
            SpawnTracer(from, point);

            // Counts only shots that got this far.
            _fireCount++;
            if (!_fireLogged)
            {
                _fireLogged = true;
                Log(LogLevel.Message,
                    "「防御用微型机器人」额外攻击已生效：" + body.name + " 对 " +
                        (victim.body != null ? victim.body.name : "目标") +
                        " 造成 " + damageInfo.damage.ToString("0.#") + " 伤害" +
                        (damageInfo.crit ? "（暴击）" : "") + "，已放原版电弧特效。");
            }
            else if (_fireCount % 50 == 0)
            {
                // Runs once every 50 shots after the first one has been logged.
                Log(LogLevel.Message,
                    "「防御用微型机器人」额外攻击已打出 " + _fireCount + " 次，最近一次伤害 " + damageInfo.damage.ToString("0.#") + "。");
            }
            return true;
        }

        /// <summary>
        /// 用 <c>BullseyeSearch</c> 从持有者核心点出发，找除中立和自己队伍以外、<c>Radius</c> 米内
        /// 距离最近的一个 HurtBox（可选要求视线）。
        /// </summary>
        private static HurtBox FindTarget(CharacterBody body)
        {
            // Starts from the holder's core point; the team filter begins as every team except
            // neutral.
            var search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = Vector3.zero,
                teamMaskFilter = TeamMask.allButNeutral
            };
            // Removes the holder's own team; a body with no team component can also target bodies
            // on the team it would have had.
            if (body.teamComponent != null)
                search.teamMaskFilter.RemoveTeam(body.teamComponent.teamIndex);
            search.filterByLoS = RequireLineOfSight();
            // Sorting by distance makes the first result the nearest target.
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = Radius() > 0f ? Radius() : 1f; // 半径为 0 时用 1 米兜底
            // Candidates must be refreshed before GetResults returns anything.
            search.RefreshCandidates();
            // Returns on the first iteration; null means no enemy passed the filters.
            foreach (var hit in search.GetResults())
                return hit; // 按距离排序，只取首个（最近的）
            return null;
        }

        /// <summary>
        /// 弹道视觉：用 <c>DefenseMatrixOn.tracerEffectPrefab</c>（原版电弧弧光预制体），
        /// <c>start</c> 为起点、<c>origin</c> 为命中点。
        /// </summary>
        private static void SpawnTracer(Vector3 from, Vector3 to)
        {
            // A static prefab reference; it is null until the game has loaded it.
            GameObject prefab = EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn.tracerEffectPrefab;
            if (prefab == null)
            {
                if (!_prefabMissingLogged)
                {
                    _prefabMissingLogged = true;
                    Log(LogLevel.Warning, "微型机器人：取不到 DefenseMatrixOn.tracerEffectPrefab（ESC 还没注入？），伤害照常结算但没有电弧特效。");
                }
                return;
            }

            // The tracer runs from the holder (start) to the hit point (origin).
            var data = new EffectData
            {
                origin = to,
                start = from
            };
            // The true argument sends the effect to clients as well as spawning it locally.
            EffectManager.SpawnEffect(prefab, data, true);
        }

        private static void Log(LogLevel level, string message)
        {
            // Every message from this class, including ones from the turret components, goes
            // through this wrapper.
            if (_log != null) _log.Log(level, message);
        }
    }
}
