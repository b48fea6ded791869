/*
 * Gives holders of the defense matrix item an extra periodic attack, on top of the vanilla
 * projectile shooting. Tick runs every frame and first resolves the item's catalog index through a
 * chain of fallbacks, retrying on a timer. Once the index is known, Tick scans all character
 * bodies every 0.25 s and attaches a TurretComponent to each holder that lacks one. Each component
 * counts down its own interval, scaled by attack speed, then calls TryFire. On the server, TryFire
 * picks the nearest enemy, deals damage, runs the on-hit handlers and spawns the vanilla tracer.
 * All state is static and shared by every body.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>
    ///   「防御用微型机器人」道具的额外攻击：持有者每隔一段时间自动攻击半径内最近的一名敌人，
    ///   在原版击落投射物之外生效。只在服务器端结算伤害。
    /// </summary>
    internal static class CaptainDefenseMatrixTurret
    {
        /// <summary>
        /// Matched three ways: exactly by FindItemIndex, as a case-insensitive substring in the
        /// internal-name scan, and as a static field name in the reflection fallback.
        /// </summary>
        private const string ItemNameToken  = "CaptainDefenseMatrix";
        /// <summary>
        /// Compared ordinally against each ItemDef.nameToken in ResolveItemIndexByToken.
        /// </summary>
        private const string ItemDisplayNameToken = "ITEM_CAPTAINDEFENSEMATRIX_NAME";
        private const string Section        = "Item.防御用微型机器人";

        private static ManualLogSource _log;

        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _damagePercent;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<bool>  _requireLineOfSight;
        private static ConfigEntry<bool>  _scaleWithAttackSpeed;
        private static ConfigEntry<bool>  _rollCrit;

        // ── 物品索引解析状态 ──────────────────────────────────────────────────
        private static int    _itemIndex = -1;
        /// <summary>
        /// Set true once an index is found and never reset, so Tick skips resolution from then on.
        /// </summary>
        private static bool   _itemIndexTried;
        private static bool   _itemIndexFailedLogged;
        /// <summary>
        /// Counts resolution passes. Reflection waits until two passes have failed, and the retry
        /// spacing grows from the sixth pass on.
        /// </summary>
        private static int    _itemIndexAttempts;
        /// <summary>
        /// Time.time before which Tick will not retry resolution: 1 s after each attempt, 5 s after
        /// an exception, 2 s from the sixth failed attempt on.
        /// </summary>
        private static float  _nextIndexAttempt;
        private static Type   _controllerType;
        /// <summary>
        /// Marks that the controller type lookup ran, so a null result is cached and its warning
        /// logged once.
        /// </summary>
        private static bool   _controllerTypeTried;
        /// <summary>
        /// Keeps the assembly-wide reflection scan to a single run, since it walks every type.
        /// </summary>
        private static bool   _fullReflectionDone;
        /// <summary>
        /// An ItemDef found by reflection before its itemIndex was assigned. Each later
        /// EnsureItemIndex call reads its index again.
        /// </summary>
        private static ItemDef _pendingDef;
        private static string _pendingHow;

        // ── 运行状态 ──────────────────────────────────────────────────────────
        private static float _scanTimer;
        /// <summary>
        /// Total shots across all bodies, used to log every 50th shot.
        /// </summary>
        private static int   _fireCount;
        /// <summary>
        /// Set after the first successful shot so the detailed first-shot log appears once. Attach
        /// also reads it.
        /// </summary>
        private static bool  _fireLogged;
        private static bool  _prefabMissingLogged;

        /// <summary>
        /// Binds the config entries. Until this runs, the accessors below fall back to built-in
        /// defaults, so Tick and Summary still work.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(Section, "Enabled", true,
                "是否让「防御用微型机器人」每 0.5 秒额外攻击一名敌人（在原版击落投射物之外）。");
            _interval = config.Bind(Section, "Interval", 0.5f,
                "额外攻击的间隔（秒）。0.5 = 每 0.5 秒攻击一次。");
            _radius = config.Bind(Section, "Radius", 20f,
                "额外攻击的索敌半径（米）。20 = 20 米内的敌人（原版击落投射物也是 20 米）。");
            _scaleWithAttackSpeed = config.Bind(Section, "ScaleWithAttackSpeed", true,
                "额外攻击的间隔是否随持有者的攻击速度缩短（true = 攻速 2 就变成每 0.25 秒一发，和原版「充能速率随攻击速度增加」一个道理；false = 固定间隔）。");
            _damagePercent = config.Bind(Section, "DamagePercent", 100f,
                "额外攻击的伤害百分比，按持有者攻击力结算。100 = 100% 攻击力。");
            _procCoefficient = config.Bind(Section, "ProcCoefficient", 1f,
                "额外攻击的触发系数。1 = 一次完整的道具触发判定。");
            _requireLineOfSight = config.Bind(Section, "RequireLineOfSight", true,
                "是否只打「和角色之间没有地形遮挡」的敌人（true = 射线要能打得到，隔墙/穿地形的目标会跳过；false = 只要距离够就打）。");
            _rollCrit = config.Bind(Section, "RollCrit", true,
                "额外攻击是否参与暴击判定（按持有者的暴击率掷骰）。");
        }

        /// <summary>
        /// Builds the suffix appended to the plugin load message. It reads the clamped accessor
        /// values, so a negative radius shows as 0.
        /// </summary>
        internal static string Summary()
        {
            if (!IsEnabled)
                return " [微型机器人:原版]";

            return " [微型机器人:每" + Interval().ToString("0.##") + "s 打 " + Radius().ToString("0") + "m 内一名敌人 "
                   + DamagePercent().ToString("0") + "%，触发系数 " + ProcCoefficient().ToString("0.##")
                   + (ScaleWithAttackSpeed() ? "，受攻速影响" : "")
                   + (RequireLineOfSight() ? "，需视线" : "") + "]";
        }

        // ── 配置读取（配置还没绑定时用默认值）──────────────────────────────────
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Floored at 0.05 s so a zero or negative setting still leaves a positive countdown; for
        /// example, -1 becomes 0.05.
        /// </summary>
        private static float Interval() => _interval == null ? 0.5f : Math.Max(0.05f, _interval.Value);

        /// <summary>
        /// Negative values clamp to 0, and FindTarget then substitutes 1 m.
        /// </summary>
        private static float Radius() => _radius == null ? 40f : Math.Max(0f, _radius.Value);

        /// <summary>
        /// Unclamped, so the configured percent passes straight into the damage formula.
        /// </summary>
        private static float DamagePercent() => _damagePercent == null ? 100f : _damagePercent.Value;

        private static float ProcCoefficient() => _procCoefficient == null ? 1f : Math.Max(0f, _procCoefficient.Value);

        private static bool RequireLineOfSight() => _requireLineOfSight != null && _requireLineOfSight.Value;

        private static bool ScaleWithAttackSpeed() => _scaleWithAttackSpeed == null || _scaleWithAttackSpeed.Value;

        /// <summary>
        /// Rate at which the component's countdown drains. With scaling on, attack speed 2 empties
        /// a 0.5 s interval in 0.25 s. Speeds below 0.01 are lifted to 0.01, so a 0.5 s interval
        /// takes 50 s rather than never finishing.
        /// </summary>
        private static float AttackSpeedMultiplier(CharacterBody body)
        {
            if (!ScaleWithAttackSpeed() || body == null)
                return 1f;

            float attackSpeed = body.attackSpeed;
            return attackSpeed > 0.01f ? attackSpeed : 0.01f;
        }

        private static bool RollCrit() => _rollCrit == null || _rollCrit.Value;

        // ── 每帧心跳：先解析物品索引，之后每 0.25 秒给持有者挂炮台组件 ──────────
        internal static void Tick()
        {
            // Disabling stops resolution and attachment here. Components already attached keep
            // counting, but TryFire checks IsEnabled itself.
            if (!IsEnabled)
                return;

            if (!_itemIndexTried)
            {
                if (Time.time < _nextIndexAttempt)
                    return;

                // Set before the attempt so a pass that finds nothing waits at least 1 s.
                // EnsureItemIndex or the catch block may push it further.
                _nextIndexAttempt = Time.time + 1f;
                try
                {
                    EnsureItemIndex();
                }
                catch (Exception ex)
                {
                    // A throwing attempt backs off 5 s and skips attachment this frame.
                    _nextIndexAttempt = Time.time + 5f;
                    Log(LogLevel.Warning, "微型机器人：查物品索引时异常（稍后重试）—— " + ex.GetType().Name + " " + ex.Message);
                    return;
                }
            }

            // Attachment waits for a valid index, even though HasItem could also recognise holders
            // by their controller component.
            if (_itemIndex < 0)
                return;

            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f)
                return;

            // Attach rescans every 0.25 s rather than every frame, so a body that picks up the
            // item gets its component within a quarter second.
            _scanTimer = 0.25f;
            Attach();
        }

        /// <summary>
        /// Tries sources in priority order, each later one only while the index is still negative.
        /// Order: the pending reflected def, then the direct FindItemIndex (which overrides pending
        /// when valid), the internal-name scan, the nameToken scan, and finally the one-time
        /// reflection scan from the third call on. Success fixes _itemIndex permanently; failure
        /// only counts the attempt.
        /// </summary>
        private static void EnsureItemIndex()
        {
            int index = -1;
            string how = null;

            if (_pendingDef != null)
            {
                int pending = (int)_pendingDef.itemIndex;
                if (pending >= 0)
                {
                    index = pending;
                    how = _pendingHow;
                }
            }

            // Wrapped because the catalog may not be ready. GetItemDef must also be non-null, so
            // an index without a def is rejected.
            try
            {
                ItemIndex found = ItemCatalog.FindItemIndex(ItemNameToken);
                if ((int)found >= 0 && ItemCatalog.GetItemDef(found) != null)
                {
                    index = (int)found;
                    how = "ItemCatalog.FindItemIndex(CaptainDefenseMatrix)";
                }
            }
            catch (Exception)
            {
            }

            if (index < 0)
                index = ResolveItemIndexByNameScan(ref how);
            if (index < 0)
                index = ResolveItemIndexByToken(ref how);
            if (index < 0 && !_fullReflectionDone && _itemIndexAttempts >= 2)
                index = ResolveItemIndexByReflection(ref how);

            _itemIndexAttempts++;

            if (index < 0)
            {
                // Warns once, on exactly the sixth failed attempt.
                if (_itemIndexAttempts == 6 && !_itemIndexFailedLogged)
                {
                    _itemIndexFailedLogged = true;
                    Log(LogLevel.Warning, "「防御用微型机器人」暂时还没查到物品索引（已试 " + _itemIndexAttempts
                                          + " 次，通常是物品目录还没加载完，会继续重试）。");
                }
                // From the sixth attempt on, retries every 2 s instead of every 1 s.
                if (_itemIndexAttempts >= 6)
                    _nextIndexAttempt = Time.time + 2f;
                return;
            }

            _itemIndexTried = true;
            _itemIndex = index;

            // Looked up only for the log line's token.
            ItemDef def = ItemCatalog.GetItemDef((ItemIndex)index);
            Log(LogLevel.Info, "「防御用微型机器人」物品索引已解析：index = " + index + "（来源：" + how
                               + "，token = " + (def != null ? def.nameToken : "?")
                               + "，第 " + _itemIndexAttempts + " 次尝试）。");
        }

        /// <summary>
        /// Reads the static ItemCatalog.itemNames array by reflection. Returns the first entry
        /// containing the token case-insensitively that FindItemIndex also resolves. A missing
        /// field, a non-array value or any exception gives -1.
        /// </summary>
        private static int ResolveItemIndexByNameScan(ref string how)
        {
            try
            {
                FieldInfo field = typeof(ItemCatalog).GetField("itemNames",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                string[] names = field != null ? field.GetValue(null) as string[] : null;
                if (names == null)
                    return -1;

                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name) || name.IndexOf(ItemNameToken, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    ItemIndex found = ItemCatalog.FindItemIndex(name);
                    if ((int)found >= 0)
                    {
                        how = "itemNames 扫描（内部名 " + name + "）";
                        return (int)found;
                    }
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Walks indices 0 to itemCount-1 and returns the matched def's own itemIndex for the first
        /// exact ordinal nameToken match.
        /// </summary>
        private static int ResolveItemIndexByToken(ref string how)
        {
            try
            {
                int count = ItemCatalog.itemCount;
                for (int i = 0; i < count; i++)
                {
                    ItemDef def = ItemCatalog.GetItemDef((ItemIndex)i);
                    if (def != null && def.nameToken != null
                        && string.Equals(def.nameToken, ItemDisplayNameToken, StringComparison.Ordinal))
                    {
                        how = "ItemCatalog 遍历 nameToken";
                        return (int)def.itemIndex;
                    }
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        // 最后手段：在游戏程序集里找名为 CaptainDefenseMatrix 的静态 ItemDef 字段。
        // 找到但索引还没分配时先记下来，之后的尝试再取它的索引。
        private static int ResolveItemIndexByReflection(ref string how)
        {
            // Set before scanning so even a throwing scan is not repeated.
            _fullReflectionDone = true;
            try
            {
                foreach (Type type in typeof(ItemCatalog).Assembly.GetTypes())
                {
                    FieldInfo field;
                    try
                    {
                        // GetField can throw for some types; those are skipped instead of aborting
                        // the whole scan.
                        field = type.GetField(ItemNameToken, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (field == null || !typeof(ItemDef).IsAssignableFrom(field.FieldType))
                        continue;

                    ItemDef def = field.GetValue(null) as ItemDef;
                    if (def == null)
                        continue;

                    how = "反射 " + type.FullName + ".CaptainDefenseMatrix";
                    int index = (int)def.itemIndex;
                    if (index >= 0)
                        return index;

                    // The index is unassigned, so the def is stashed for later EnsureItemIndex
                    // calls to read once the catalog assigns it. how is cleared because nothing is
                    // returned, and a later match in the loop overwrites the stash.
                    _pendingDef = def;
                    _pendingHow = how;
                    how = null;
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// True if the permanent inventory count is positive, or else if the body carries the
        /// game's controller component. The fallback works even while the index is unresolved.
        /// Callers pass a non-null body.
        /// </summary>
        private static bool HasItem(CharacterBody body)
        {
            if (_itemIndex >= 0 && body.inventory != null
                && body.inventory.GetItemCountPermanent((ItemIndex)_itemIndex) > 0)
                return true;

            Type controllerType = ControllerType();
            return controllerType != null && body.GetComponent(controllerType) != null;
        }

        /// <summary>
        /// Looks the controller type up by name once, without throwing, and caches the result, null
        /// included.
        /// </summary>
        private static Type ControllerType()
        {
            if (_controllerTypeTried)
                return _controllerType;

            _controllerTypeTried = true;
            try
            {
                _controllerType = typeof(ItemCatalog).Assembly.GetType("RoR2.CaptainDefenseMatrixController", false);
            }
            catch (Exception)
            {
                _controllerType = null;
            }

            if (_controllerType == null)
                Log(LogLevel.Warning, "微型机器人：取不到 RoR2.CaptainDefenseMatrixController（这版游戏可能改名了），只能靠物品索引认人。");

            return _controllerType;
        }

        private static void Attach()
        {
            var bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
                return;

            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                // Skips bodies that already carry a TurretComponent, so each holder gets one.
                // Components are not removed here when the item is lost, but TryFire rechecks
                // HasItem on every shot.
                if (body == null || !HasItem(body) || body.GetComponent<TurretComponent>() != null)
                    continue;

                body.gameObject.AddComponent<TurretComponent>();
                // Gated by the first-shot flag, so this line repeats for each attachment until
                // some shot lands.
                if (!_fireLogged)
                {
                    Log(LogLevel.Info, "「防御用微型机器人」炮台组件已挂在 " + body.name + " 上：每 " + Interval().ToString("0.##")
                                       + " 秒攻击 " + Radius().ToString("0") + " 米内的一名敌人，" + DamagePercent().ToString("0")
                                       + "% 伤害，触发系数 " + ProcCoefficient().ToString("0.##") + "。");
                }
            }
        }

        /// <summary>
        /// Called by TurretComponent each interval. Returns true when a shot was dealt. Damage is
        /// dealt on the server, so client-side components return false here.
        /// </summary>
        internal static bool TryFire(CharacterBody body)
        {
            if (!IsEnabled || body == null)
                return false;
            if (!NetworkServer.active)
                return false;
            if (!HasItem(body))
                return false;

            HurtBox target = FindTarget(body);
            if (target == null)
                return false;

            HealthComponent health = target.healthComponent;
            // Only the nearest hurtbox is considered; a dead target there means no shot this
            // interval.
            if (health == null || !health.alive)
                return false;

            Vector3 from = body.corePosition;
            Vector3 to = target.transform.position;

            // Damage is the holder's damage scaled by the percent: 12 damage at 100% deals 12, at
            // 250% deals 30. A crit needs both the config switch and the body's own crit roll. The
            // empty ProcChainMask lets this hit start proc chains.
            var damageInfo = new DamageInfo
            {
                damage = body.damage * DamagePercent() / 100f,
                attacker = body.gameObject,
                inflictor = body.gameObject,
                crit = RollCrit() && body.RollCrit(),
                damageColorIndex = DamageColorIndex.Item,
                damageType = default(DamageTypeCombo),
                position = to,
                procCoefficient = ProcCoefficient(),
                procChainMask = default(ProcChainMask),
            };
            health.TakeDamage(damageInfo);

            // Runs the global on-hit handlers for the victim after damage is applied, feeding them
            // the proc coefficient. Skipped when no GlobalEventManager instance exists.
            GlobalEventManager events = GlobalEventManager.instance;
            if (events != null)
            {
                GameObject victim = health.gameObject;
                events.OnHitEnemy(damageInfo, victim);
                events.OnHitAll(damageInfo, victim);
            }

            // Drawn even if the hit killed the target, using positions captured before damage.
            SpawnTracer(from, to);

            _fireCount++;
            if (!_fireLogged)
            {
                _fireLogged = true;
                Log(LogLevel.Info, "「防御用微型机器人」额外攻击已生效：" + body.name + " 对 "
                                   + (health.body != null ? health.body.name : "目标") + " 造成 "
                                   + damageInfo.damage.ToString("0.#") + " 伤害" + (damageInfo.crit ? "（暴击）" : "")
                                   + "，已放原版电弧特效。");
            }
            else if (_fireCount % 50 == 0)
            {
                Log(LogLevel.Info, "「防御用微型机器人」额外攻击已打出 " + _fireCount + " 次，最近一次伤害 "
                                   + damageInfo.damage.ToString("0.#") + "。");
            }
            return true;
        }

        /// <summary>
        /// Searches every non-neutral team except the holder's own, sorted by distance, and returns
        /// the first result, the nearest hurtbox, or null when nothing is in range.
        /// </summary>
        private static HurtBox FindTarget(CharacterBody body)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = Vector3.zero,
                teamMaskFilter = TeamMask.allButNeutral,
            };
            // A body without a team component keeps all non-neutral teams in the filter.
            if (body.teamComponent != null)
                search.teamMaskFilter.RemoveTeam(body.teamComponent.teamIndex);

            search.filterByLoS = RequireLineOfSight();
            search.sortMode = BullseyeSearch.SortMode.Distance;
            // A clamped radius of 0 is replaced with 1 m.
            search.maxDistanceFilter = Radius() > 0f ? Radius() : 1f;
            // Must run before GetResults, which reads the refreshed candidate list.
            search.RefreshCandidates();

            foreach (HurtBox hurtBox in search.GetResults())
                return hurtBox;

            return null;
        }

        private static void SpawnTracer(Vector3 from, Vector3 to)
        {
            GameObject prefab = EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn.tracerEffectPrefab;
            // A missing prefab skips only the visual; the damage has already been dealt. The
            // warning is logged once.
            if (prefab == null)
            {
                if (!_prefabMissingLogged)
                {
                    _prefabMissingLogged = true;
                    Log(LogLevel.Warning, "微型机器人：取不到 DefenseMatrixOn.tracerEffectPrefab（ESC 还没注入？），伤害照常结算但没有电弧特效。");
                }
                return;
            }

            // origin is the target and start is the holder, so the arc runs from holder to target.
            var effectData = new EffectData
            {
                origin = to,
                start = from,
            };
            // true transmits the effect to clients, since TryFire deals damage on the server.
            EffectManager.SpawnEffect(prefab, effectData, true);
        }

        /// <summary>
        /// Messages sent before Init sets the logger are dropped.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }

        // 挂在持有者身上的计时器：间隔到了就尝试打一发。
        private class TurretComponent : MonoBehaviour
        {
            private CharacterBody _body;
            private float _timer;

            private void Awake()
            {
                _body = GetComponent<CharacterBody>();
                // Starts with a full interval, so the first shot comes one interval after
                // attachment.
                _timer = Interval();
            }

            private void FixedUpdate()
            {
                try
                {
                    // Inactive or dead holders do not advance the timer, so a revived holder
                    // resumes from where it stopped.
                    if (_body == null || !_body.isActiveAndEnabled)
                        return;
                    if (_body.healthComponent == null || !_body.healthComponent.alive)
                        return;

                    // Interval is re-read each time it resets, so config changes apply on the next
                    // cycle.
                    _timer -= Time.fixedDeltaTime * AttackSpeedMultiplier(_body);
                    if (_timer > 0f)
                        return;

                    // Reset to a full interval rather than carrying over the overshoot. A TryFire
                    // that finds no target still uses up the interval.
                    _timer = Interval();
                    TryFire(_body);
                }
                catch (Exception ex)
                {
                    // Logged on every failing tick, with no throttling.
                    Log(LogLevel.Warning, "微型机器人炮台：结算时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }
    }
}
