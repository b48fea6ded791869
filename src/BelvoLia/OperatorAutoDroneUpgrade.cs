/*
 * On the server, drones owned by Operator players are merged periodically using the game's own
 * drone-combiner rules, with no visit to a combiner station. Tick throttles itself to one scan per
 * interval and walks the character bodies that carry a DroneTechController. It stops at the first
 * player for whom TryUpgradeOnePair succeeds, so at most one pair is merged per scan. FindBestPair
 * lists that player's minion group, scores matching pairs and falls back to the game's
 * TryGetCombinableDrones when reflection or the group lookup fails. The chosen spare is destroyed
 * through the combiner state's TryDestroyDrone, and only then does the kept drone's master get one
 * more hidden upgrade item. Every game method is reached by reflection. Instance methods are
 * called on cached uninitialized objects, and any missing entry point disables that path rather
 * than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BelvoLia
{
    // OP 自动无人机升级：服务端每隔 Interval 秒，对带 DroneTechController 的玩家套用原版无人机组合站规则——
    // 找一对同类型、同等级、可合成（DroneDef.canCombine）的无人机，销毁其中一架，给另一架 +1 隐藏升级物品
    // （DLC3Content.Items.DroneUpgradeHidden）。
    //   - 每次扫描最多合成一对；
    //   - 受保护（doNotDestroy 集合里）的那架优先留下升级，另一架被消耗；
    //   - 被消耗的那架正在骑乘时整对跳过。
    //
    // 实现注意：
    //   - DroneCombinerController 的配对方法（TryGetCombinableDrones / TryGetCompatibleBody / GetDroneUpgradeTier）
    //     是实例方法，用一份未初始化的对象（FormatterServices.GetUninitializedObject）来调用。
    //   - 销毁走 DroneCombinerCombining.TryDestroyDrone，同样用未初始化的状态对象调用。
    //   - 配对枚举用 MinionOwnership.MinionGroup.FindGroup 按主人 netId 取组；取不到时回退原版 TryGetCombinableDrones。
    public static class OperatorAutoDroneUpgrade
    {
        private const string Section = "Operator";
        private const float DefaultInterval = 5f;
        /// <summary>
        /// Caps the numbered upgrade log lines at 8. _upgradeCount stops counting once it reaches
        /// this limit.
        /// </summary>
        private const int LogLimit = 8;

        // 反射入口
        private static readonly Type ControllerType = AccessTools.TypeByName("DroneTechController");
        /// <summary>
        /// Each lookup is null when the type is absent, and every use below checks for that before
        /// calling.
        /// </summary>
        private static readonly Type CombinerType = AccessTools.TypeByName("RoR2.DroneCombinerController");
        private static readonly Type CombinerStateType = AccessTools.TypeByName("EntityStates.DroneCombiner.DroneCombinerCombining");
        private static readonly PropertyInfo CurrentDroneProperty = ControllerType == null
            ? null : AccessTools.Property(ControllerType, "CurrentDrone");

        // 当前骑乘无人机的角色体：DroneInfo.characterBody
        private static readonly Type DroneInfoType = AccessTools.TypeByName("DroneInfo");
        /// <summary>
        /// Read from the controller's CurrentDrone value to learn which body the player is riding
        /// right now.
        /// </summary>
        private static readonly FieldInfo DroneBodyField = DroneInfoType == null
            ? null : AccessTools.Field(DroneInfoType, "characterBody");
        /// <summary>
        /// Read with a null target, so it is treated as a static collection of body indices that
        /// must be kept rather than consumed.
        /// </summary>
        private static readonly FieldInfo DoNotDestroyField = CombinerType == null
            ? null : AccessTools.Field(CombinerType, "doNotDestroy");

        // DLC3 的隐藏升级物品（取不到就不升级）
        private static readonly FieldInfo UpgradeItemField = FindUpgradeItemField();

        /// <summary>
        /// Needed only for the fallback pairing. TryUpgradeOnePair still requires it, even when the
        /// group path is used.
        /// </summary>
        private static readonly MethodInfo TryGetCombinableMethod = FindTryGetCombinableMethod();
        private static readonly MethodInfo TryDestroyMethod = FindTryDestroyMethod();

        // ---------- 配对枚举用反射入口 ----------
        private static readonly Type MinionGroupType = ResolveMinionGroupType();
        /// <summary>
        /// Matches only the FindGroup overload that takes a single NetworkInstanceId. This is the
        /// owner's master netId.
        /// </summary>
        private static readonly MethodInfo FindGroupMethod = MinionGroupType == null
            ? null : AccessTools.Method(MinionGroupType, "FindGroup", new Type[] { typeof(NetworkInstanceId) });
        private static readonly PropertyInfo MembersProperty = MinionGroupType == null
            ? null : AccessTools.Property(MinionGroupType, "members");
        private static readonly MethodInfo TryGetCompatibleBodyMethod = CombinerType == null
            ? null : AccessTools.Method(CombinerType, "TryGetCompatibleBody");
        private static readonly MethodInfo GetDroneUpgradeTierMethod = CombinerType == null
            ? null : AccessTools.Method(CombinerType, "GetDroneUpgradeTier");
        /// <summary>
        /// These two catalog calls map a body index to its DroneDef, so canCombine can be read.
        /// </summary>
        private static readonly MethodInfo GetDroneIndexFromBodyIndexMethod = AccessTools.Method(typeof(DroneCatalog), "GetDroneIndexFromBodyIndex");
        private static readonly MethodInfo GetDroneDefMethod = AccessTools.Method(typeof(DroneCatalog), "GetDroneDef");
        private static readonly FieldInfo CanCombineField = AccessTools.Field(typeof(DroneDef), "canCombine");

        // 配对枚举用的候选记录：角色体、配对用体型、等级、是否受保护。
        private sealed class DroneEntry
        {
            public CharacterBody Body;
            public BodyIndex PairIndex;
            public int Tier;
            public bool Protected; // 在 doNotDestroy 集合里（受保护）
        }

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _interval;
        private static ManualLogSource _log;
        /// <summary>
        /// Starts at 0, so the first enabled Tick on the server scans immediately.
        /// </summary>
        private static float _nextScanTime;
        private static int _upgradeCount;
        /// <summary>
        /// Counted only so that the one-time "nothing found after 4 scans" hint can be given.
        /// </summary>
        private static int _scanCount;
        private static bool _initLogged;
        /// <summary>
        /// Shared by every LogOnce call, so only the first warning of any kind is ever printed.
        /// </summary>
        private static bool _errorLogged;

        // 反射调用实例方法用的未初始化实例
        private static object _combinerInstance;
        /// <summary>
        /// Both instances are created on first use and reused for the rest of the session; they are
        /// never reset.
        /// </summary>
        private static object _combinerStateInstance;

        // ---------- 对外 API ----------

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                Section,
                "AutoDroneUpgradeEnabled",
                true,
                "操作员是否自动升级无人机：沿用原版 DLC3 无人机组合站规则，两架同类型、同等级的无人机自动合成一架更高等级的无人机。\n" +
                "false = 保持原版（必须走到组合站交互）。");
            _interval = cfg.Bind(
                Section,
                "AutoDroneUpgradeInterval",
                DefaultInterval,
                "每多少秒视作交互了一次原版 DLC3 无人机组合站（秒）。默认 5。每次最多合成一对。");

            // Guards the reflection report, so calling Init again rebinds the config without
            // logging the report twice.
            if (!_initLogged)
            {
                _initLogged = true;
                Log(LogLevel.Info,
                    "无人机自动升级：反射准备 —— " +
                    "控制器=" + (CombinerType != null) +
                    "，组合状态=" + (CombinerStateType != null) +
                    "，配对方法=" + (TryGetCombinableMethod != null) +
                    "，销毁方法=" + (TryDestroyMethod != null) +
                    "，升级物品=" + (UpgradeItemField != null) +
                    "，配对枚举=" + (FindGroupMethod != null && MembersProperty != null && TryGetCompatibleBodyMethod != null && GetDroneUpgradeTierMethod != null) +
                    "，间隔=" + Interval().ToString("0.##") + "秒。");
            }
        }

        public static string Summary()
        {
            return IsEnabled
                ? " [无人机自动升级:每" + Interval().ToString("0.##") + "秒交互一次组合站]"
                : " [无人机自动升级:关]";
        }

        public static void Tick()
        {
            // Runs only where NetworkServer.active is true; clients never merge drones.
            if (!IsEnabled || !NetworkServer.active) return;
            if (Time.time < _nextScanTime) return;
            // The next scan is scheduled before the work, so a scan that throws still waits a full
            // interval. For example, at time 12.3 with a 5-second interval, the next scan happens
            // at 17.3.
            _nextScanTime = Time.time + Interval();
            _scanCount++;
            try
            {
                IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null || ControllerType == null) return;
                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody player = bodies[i];
                    // Any body carrying the DroneTechController component counts as an Operator
                    // player here.
                    if (player == null || player.GetComponent(ControllerType) == null) continue;
                    // 只合成一对：找到可合成的一对就停手，这样两次扫描的间隔才是升级节奏。
                    if (TryUpgradeOnePair(player)) break;
                }
                // True only on exactly the fourth scan with no merge so far, so this hint appears
                // at most once.
                if (_scanCount == 4 && _upgradeCount == 0)
                {
                    Log(LogLevel.Info, "无人机自动升级：已视作交互组合站 4 次，尚未找到可合成的同类型同级无人机对（需要至少两架可组合的同等级无人机；正在骑乘的会跳过）。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so the per-frame caller keeps running; the next attempt
                // follows after the normal interval.
                LogOnce("无人机自动升级：扫描异常（已忽略本次）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------- 升级一对 ----------

        private static bool TryUpgradeOnePair(CharacterBody player)
        {
            // All three of these entry points are required: pairing fallback, destruction and the
            // upgrade item.
            if (player == null || TryGetCombinableMethod == null || TryDestroyMethod == null || UpgradeItemField == null)
            {
                return false;
            }
            object combiner = GetCombinerInstance();
            if (combiner == null) return false;

            // 挑出要合成的一对（见 FindBestPair）。
            CharacterBody[] pair = FindBestPair(player, combiner);
            // Rejects a missing or short pair and a pair that names the same body twice, either of
            // which would merge a drone with itself.
            if (pair == null || pair.Length < 2 || pair[0] == null || pair[1] == null || pair[0] == pair[1]) return false;

            // 两架都得是可用的（master 存在且存活）。
            if (!IsUsableDrone(pair[0]) || !IsUsableDrone(pair[1])) return false;

            // 第一架受保护（在 doNotDestroy 集合里）时留下它升级，否则留下第二架。
            // Only pair[0] is looked up. If it is not protected, it is consumed whether or not
            // pair[1] is protected. FindBestPair's busy check follows the same rule.
            bool keepFirst = ContainsBodyIndex(DoNotDestroyField == null ? null : DoNotDestroyField.GetValue(null), pair[0].bodyIndex);
            CharacterBody drone = keepFirst ? pair[0] : pair[1];   // 留下升级的那架
            CharacterBody doomed = keepFirst ? pair[1] : pair[0];  // 被销毁的那架

            // 被消耗的那架正在骑乘时跳过。
            if (IsBusyDrone(player.GetComponent(ControllerType), doomed)) return false;

            // The upgrade item goes into the master's inventory, not the body, so the kept drone
            // needs a live master with an inventory.
            CharacterMaster master = drone.master;
            if (master == null || master.inventory == null) return false;

            // 等级 = 1 + 升级物品数。
            ItemDef upgradeItem = UpgradeItemField.GetValue(null) as ItemDef;
            if (upgradeItem == null) return false;
            // For example, a drone holding 2 upgrade items is tier 3, and after this merge it is
            // tier 4.
            int oldTier = 1 + master.inventory.GetItemCountEffective(upgradeItem);

            // The name is captured before the destroy call, so the log line can still mention the
            // consumed drone.
            string doomedName = doomed.GetDisplayName();
            // 先销毁、再给物品：若销毁失败就不给升级。
            if (!TryDestroyDrone(doomed)) return false;
            // 给留下的那架 +1 升级物品。
            master.inventory.GiveItemPermanent(upgradeItem, 1);
            // Recalculates the kept body's stats right after the item is given.
            drone.RecalculateStats();

            // Once 8 merges are logged, later merges still happen but are neither logged nor
            // counted.
            if (_upgradeCount < LogLimit)
            {
                _upgradeCount++;
                Log(LogLevel.Info,
                    "无人机自动升级 #" + _upgradeCount +
                    "：" + drone.GetDisplayName() + " 等级 " + oldTier + " → " + (oldTier + 1) +
                    "，消耗 " + doomedName + "（原版优先级：受保护的专属无人机升级；多台同级先升等级最低的）。");
            }
            return true;
        }

        // 在玩家的 MinionOwnership 组里找一对可合成的无人机：同配对体型、同等级、至少一架可销毁。
        // 评分：含受保护那架的配对得 1000 - 等级（低等级的受保护无人机优先升级），否则得 0；同分取靠前。
        // 反射入口不全时回退原版 TryGetCombinableDrones。
        private static CharacterBody[] FindBestPair(CharacterBody player, object combiner)
        {
            // The group-based search needs every reflection entry and a master; if any is missing,
            // the game's own pairing is used instead.
            if (!(FindGroupMethod != null && MembersProperty != null && TryGetCompatibleBodyMethod != null
                  && GetDroneUpgradeTierMethod != null && GetDroneIndexFromBodyIndexMethod != null && GetDroneDefMethod != null
                  && CanCombineField != null && DoNotDestroyField != null
                  && player != null && player.master != null))
            {
                return FallbackPair(player, combiner);
            }
            try
            {
                // 按主人 netId 取 MinionOwnership 组。
                object group = FindGroupMethod.Invoke(null, new object[] { player.master.netId });
                // A missing group, or a members value that is not an Array, also falls back to the
                // game's pairing.
                Array members = group == null ? null : MembersProperty.GetValue(group, null) as Array;
                if (members == null) return FallbackPair(player, combiner);

                // The protected set is read once per search and is shared by every candidate check
                // below.
                object destroyList = DoNotDestroyField.GetValue(null);
                Component controller = player.GetComponent(ControllerType);

                // 先列出同组里可配对的无人机。
                List<DroneEntry> candidates = new List<DroneEntry>();
                foreach (object obj in members)
                {
                    Component member = obj as Component;
                    if (member == null) continue;
                    CharacterMaster m = member.GetComponent<CharacterMaster>();
                    CharacterBody body = (m == null) ? null : m.GetBody();
                    if (!IsUsableDrone(body)) continue; // 已死 / 无主的不算
                    // 必须带可合成的体标志位才可能配对。
                    if ((Convert.ToInt32(body.bodyFlags) & (1 << 22)) == 0) continue;
                    // A body with no drone index or no DroneDef is skipped before canCombine is
                    // read.
                    object droneIndex = GetDroneIndexFromBodyIndexMethod.Invoke(null, new object[] { body.bodyIndex });
                    object droneDef = (droneIndex != null) ? GetDroneDefMethod.Invoke(null, new object[] { droneIndex }) : null;
                    if (droneDef == null) continue;
                    object canCombine = CanCombineField.GetValue(droneDef);
                    if (!(canCombine is bool) || !(bool)canCombine) continue; // 原版配对的首要条件

                    // TryGetCompatibleBody 通过 out 参数给出配对用的体型；取不到就用自身体型。
                    object[] args = new object[] { body.bodyIndex, null };
                    object ok = TryGetCompatibleBodyMethod.Invoke(combiner, args);
                    BodyIndex pairIndex = (ok is bool && (bool)ok) ? (BodyIndex)args[1] : body.bodyIndex;

                    // The unboxing cast throws if the tier is not an int. The catch below then
                    // falls back to the game's pairing.
                    int tier = (int)GetDroneUpgradeTierMethod.Invoke(combiner, new object[] { body });
                    candidates.Add(new DroneEntry { Body = body, PairIndex = pairIndex, Tier = tier, Protected = ContainsBodyIndex(destroyList, body.bodyIndex) });
                }

                // 在所有合法配对里评分，取最高分；同分取靠前。
                CharacterBody[] best = null;
                // Starting at -1 lets the first unprotected pair, which scores 0, be accepted.
                int bestScore = -1;
                for (int i = 0; i < candidates.Count; i++)
                {
                    for (int j = i + 1; j < candidates.Count; j++)
                    {
                        DroneEntry a = candidates[i];
                        DroneEntry b = candidates[j];
                        if (a.PairIndex != b.PairIndex || a.Tier != b.Tier) continue; // 必须同类型、同等级
                        if (a.Protected && b.Protected) continue; // 至少有一架可销毁
                        // 含受保护那架的配对给 1000-Tier（低等级的受保护无人机优先升级），否则给 0。
                        int score = (a.Protected || b.Protected) ? 1000 - a.Tier : 0;
                        if (score <= bestScore) continue; // 当前配对拿不到更好的分数，省掉骑乘无人机判定
                        {
                            // 会被消耗的那架正在骑乘时整对跳过。
                            CharacterBody other = a.Protected ? b.Body : a.Body;
                            if (IsBusyDrone(controller, other)) continue;
                            bestScore = score;
                            best = new CharacterBody[] { a.Body, b.Body };
                        }
                    }
                }
                // Null when no pair matched, which makes TryUpgradeOnePair give up for this player
                // without trying the fallback.
                return best;
            }
            catch (Exception ex)
            {
                LogOnce("无人机自动升级：枚举配对失败，回退原版配对 —— " + ex.GetType().Name + " " + ex.Message);
                return FallbackPair(player, combiner);
            }
        }

        // 兜底：调原版 TryGetCombinableDrones。
        private static CharacterBody[] FallbackPair(CharacterBody player, object combiner)
        {
            if (TryGetCombinableMethod == null || player == null || combiner == null) return null;
            try
            {
                // The second slot receives the out CharacterBody[]. A false return, or a value of
                // another type, yields null.
                object[] args = new object[] { player, null };
                object ok = TryGetCombinableMethod.Invoke(combiner, args);
                return (ok is bool && (bool)ok) ? args[1] as CharacterBody[] : null;
            }
            catch (Exception ex)
            {
                LogOnce("无人机自动升级：原版配对兜底也失败 —— " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        // 按几种写法查找嵌套类 RoR2.MinionOwnership.MinionGroup；拿不到就返回 null（下游走兜底）。
        private static Type ResolveMinionGroupType()
        {
            // Both the reflection-style "+" and the slash form are tried through AccessTools
            // before every loaded assembly is searched directly.
            Type t = AccessTools.TypeByName("RoR2.MinionOwnership+MinionGroup");
            if (t == null) t = AccessTools.TypeByName("RoR2.MinionOwnership/MinionGroup");
            if (t != null) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType("RoR2.MinionOwnership+MinionGroup", false);
                if (t != null) return t;
            }
            return null;
        }

        // ---------- 反射工具 ----------

        private static bool IsUsableDrone(CharacterBody drone)
        {
            // A drone counts only with a master and a health component that reports it alive.
            if (drone == null || drone.master == null) return false;
            HealthComponent hc = drone.healthComponent;
            return hc != null && hc.alive;
        }

        private static bool IsBusyDrone(Component controller, CharacterBody drone)
        {
            if (controller == null || drone == null) return false;
            // If CurrentDrone or characterBody cannot be resolved, no drone is ever treated as
            // busy.
            if (CurrentDroneProperty != null && DroneBodyField != null)
            {
                object current = CurrentDroneProperty.GetValue(controller, null);
                CharacterBody busy = (current == null) ? null : DroneBodyField.GetValue(current) as CharacterBody;
                if (busy == drone) return true;
            }
            return false;
        }

        // 销毁走原版 DroneCombinerCombining.TryDestroyDrone；调用时用一份未初始化的组合状态对象。
        private static bool TryDestroyDrone(CharacterBody drone)
        {
            // Builds the single argument to match whatever parameter type the resolved method
            // declares; any other parameter count or type fails without destroying anything.
            ParameterInfo[] ps = TryDestroyMethod.GetParameters();
            if (ps.Length != 1) return false;
            Type paramType = ps[0].ParameterType;

            object arg;
            if (paramType == typeof(NetworkInstanceId))
            {
                NetworkIdentity ni = drone.GetComponent<NetworkIdentity>();
                // Without a NetworkIdentity there is no netId to pass, so the merge is abandoned
                // before any item is given.
                if (ni == null) return false;
                arg = ni.netId;
            }
            else if (paramType == typeof(GameObject))
            {
                arg = drone.gameObject;
            }
            else if (paramType == typeof(CharacterBody))
            {
                arg = drone;
            }
            else
            {
                return false;
            }

            object state = GetCombinerStateInstance();
            if (state == null) return false;
            // Called on the uninitialized state object; any result other than a boxed true counts
            // as failure.
            object result = TryDestroyMethod.Invoke(state, new object[] { arg });
            return result is bool && (bool)result;
        }

        // 在 doNotDestroy 集合里查体型索引。
        private static bool ContainsBodyIndex(object set, BodyIndex index)
        {
            // A null or non-enumerable set means no drone is protected. Each element is compared
            // with Equals, so it must be a boxed BodyIndex of the same value.
            IEnumerable seq = set as IEnumerable;
            if (seq == null) return false;
            foreach (object o in seq)
            {
                if (o != null && o.Equals(index)) return true;
            }
            return false;
        }

        // DroneCombinerController 的实例方法要一个实例：GetUninitializedObject 直接构造，
        // 失败再回退到私有构造调用。
        private static object GetCombinerInstance()
        {
            // Returns the cached instance, or null when the combiner type is missing; creation is
            // attempted only while nothing is cached.
            if (_combinerInstance != null || CombinerType == null) return _combinerInstance;
            try
            {
                _combinerInstance = FormatterServices.GetUninitializedObject(CombinerType);
            }
            catch (Exception)
            {
                try
                {
                    // Runs only if creating the uninitialized object throws, and it then calls a
                    // non-public parameterless constructor.
                    _combinerInstance = Activator.CreateInstance(CombinerType, true);
                }
                catch (Exception conEx)
                {
                    LogOnce("无人机自动升级：取不到组合站反射实例 —— " + conEx.GetType().Name + " " + conEx.Message);
                }
            }
            return _combinerInstance;
        }

        private static object GetCombinerStateInstance()
        {
            // There is no constructor fallback here, so a failure leaves this null, and every
            // later destroy attempt returns false after trying creation again.
            if (_combinerStateInstance != null || CombinerStateType == null) return _combinerStateInstance;
            try
            {
                _combinerStateInstance = FormatterServices.GetUninitializedObject(CombinerStateType);
            }
            catch (Exception ex)
            {
                LogOnce("无人机自动升级：取不到组合状态反射实例 —— " + ex.GetType().Name + " " + ex.Message);
            }
            return _combinerStateInstance;
        }

        // DLC3 隐藏升级物品：`DLC3Content.Items.DroneUpgradeHidden`（按几种嵌套写法查找，拿不到就不做升级）。
        private static FieldInfo FindUpgradeItemField()
        {
            // The same nested type is tried in three spellings; the first one that has a
            // DroneUpgradeHidden field wins.
            string[] typeNames = new string[]
            {
                "RoR2.DLC3Content.Items",
                "RoR2.DLC3Content+Items",
                "RoR2.DLC3Content/Items",
            };
            foreach (string tn in typeNames)
            {
                Type t = AccessTools.TypeByName(tn);
                if (t == null) continue;
                FieldInfo f = AccessTools.Field(t, "DroneUpgradeHidden");
                if (f != null) return f;
            }
            return null;
        }

        // DroneCombinerController 的 TryGetCombinableDrones(CharacterBody, out CharacterBody[])
        private static MethodInfo FindTryGetCombinableMethod()
        {
            if (CombinerType == null) return null;
            try
            {
                // Matches the exact signature, including the by-ref CharacterBody[] out parameter,
                // so other overloads are ignored.
                return CombinerType.GetMethod(
                    "TryGetCombinableDrones",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CharacterBody), typeof(CharacterBody[]).MakeByRefType() },
                    null);
            }
            catch (Exception) { return null; }
        }

        // DroneCombinerCombining 的 TryDestroyDrone，只取参数为 NetworkInstanceId 的重载。
        private static MethodInfo FindTryDestroyMethod()
        {
            if (CombinerStateType == null) return null;
            MethodInfo[] ms = CombinerStateType.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            for (int i = 0; i < ms.Length; i++)
            {
                if (ms[i].Name != "TryDestroyDrone") continue;
                ParameterInfo[] ps = ms[i].GetParameters();
                // Only a one-parameter overload taking NetworkInstanceId is accepted; if none
                // exists, the method is null and no merge ever happens.
                if (ps.Length == 1 && ps[0].ParameterType == typeof(NetworkInstanceId)) return ms[i];
            }
            return null;
        }

        private static bool IsEnabled
        {
            // Counts as enabled before Init binds the setting.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Interval()
        {
            // A configured value of 0 or less becomes 0.01 seconds, so a scan can happen almost
            // every frame but never without a gap.
            return (_interval == null) ? DefaultInterval : Mathf.Max(0.01f, _interval.Value);
        }

        private static void LogOnce(string message)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Log(LogLevel.Warning, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
