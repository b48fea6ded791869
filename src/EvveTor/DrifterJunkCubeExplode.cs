/*
 * Makes the Drifter's junk cube, once launched, explode on its first hit and leave a random pickup
 * plus the owner's interaction effects at the blast point. Init binds two config entries and
 * caches reflected members of JunkCubeController and DeathState. Patch hooks LaunchInternal,
 * DeathState.OnEnter and Explode, reusing the Explode method cached by Init, so Init must run
 * first. The launch postfix lowers the hit count and records the cube's instance ID in
 * LaunchedIds. The OnEnter postfix explodes recorded cubes at once, and the Explode prefix removes
 * the ID, spawns the pickup and fires the interaction, all on the server only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace EvveTor
{
    // 漂流者垃圾方块（EntityStates.JunkCube）
    //
    // 原版：发射后需被击中 3 次才爆炸。本模块改为：
    //   1. 首击即爆（受击次数可配置）；
    //   2. 爆处生成随机掉落物：
    //        金块（10%，送 25 金币，随难度缩放）
    //        弹药包（10%）
    //        能量球（40%）
    //        治疗球（40%，专用加重治疗量）
    //      拾取物 10 秒消失；爆处还会触发投放者本人的原版交互（例如背包里的烟花）。
    internal static class DrifterJunkCubeExplode
    {
        private const string Section = "Drifter";
        private const int DefaultLaunchActivation = 1;
        private const float DefaultGoldMultiplier = 1f;

        /// <summary>
        /// Instance IDs of cubes seen by LaunchInternalPostfix; OnEnterPostfix only reads it, and
        /// ExplodePrefix removes an entry, so a cube gives at most one drop per launch.
        /// </summary>
        private static readonly HashSet<int> LaunchedIds = new HashSet<int>();
        private static readonly BindingFlags FL = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static ManualLogSource _log;
        private static ConfigEntry<int> _launchActivation;
        private static ConfigEntry<float> _goldMultiplier;
        private static FieldInfo _activationField;
        private static FieldInfo _ownerTeamField;
        private static PropertyInfo _ownerProperty;
        private static FieldInfo _hasDiedField;
        private static FieldInfo _controllerField;
        private static MethodInfo _explodeMethod;
        private static GameObject _moneyPackPrefab;
        private static GameObject _ammoPackPrefab;
        private static GameObject _healPackPrefab;
        private static GameObject _shardPrefab;
        /// <summary>
        /// Each counter caps its own log messages at DiagnosticCount (20) so repeated launches,
        /// drops or interactions do not flood the log; _dropDiag is shared by the no-mark message
        /// and the drop message.
        /// </summary>
        private static int _launchDiag;
        private static int _dropDiag;
        private static int _interactDiag;
        private const int DiagnosticCount = 20;

        // 拾取物消失时长
        private const float PickupLifetime = 10f;
        // 金块默认金币（随难度缩放）；随机掉落权重（共 100）
        private const int BaseGoldReward = 25;
        /// <summary>
        /// The weights are read cumulatively in SpawnRandomPickup and must add up to TotalWeight,
        /// because the roll is drawn from 0 to TotalWeight - 1.
        /// </summary>
        private const int GoldWeight = 10;
        private const int AmmoWeight = 10;
        private const int EnergyWeight = 40;
        private const int HealWeight = 40;
        private const int TotalWeight = 100;

        private const string MoneyPackPath = "Prefabs/NetworkedObjects/BonusMoneyPack";
        private const string AmmoPackPath = "Prefabs/NetworkedObjects/AmmoPack";
        private const string HealPackPath = "Prefabs/NetworkedObjects/HealPack";
        private const string ElusiveShardPath = "RoR2/DLC2/Items/SpeedBoostPickup/ElusiveAntlersPickup.prefab";

        /// <summary>
        /// Binds config and resolves reflection targets without throwing on a missing member; it
        /// only logs, and each hook later skips the part whose member is null.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            // ---------------------------------------------------------------
            // launchActivation：发射后方块的剩余受击次数。
            // 原版为 3；本模块以 1 为缺省，即第一次击中敌人就爆炸。
            // ---------------------------------------------------------------
            _launchActivation = config.Bind(Section, "JunkCubeLaunchActivation", DefaultLaunchActivation,
                "垃圾方块被发射后的剩余受击次数：1 = 第一次击中敌人就爆炸（原版 3）。");

            // 金币倍率（乘在 25 基础额上，给难度缩放之前）
            _goldMultiplier = config.Bind(Section, "JunkCubeExplosionGoldMultiplier", DefaultGoldMultiplier,
                "垃圾方块爆炸处金块的金币奖励倍率（1 = 25 金币，随难度缩放）。");

            // JunkCubeController 的受击次数/队伍/投放者经反射取
            _activationField = typeof(JunkCubeController).GetField("ActivationCount", FL);
            _ownerTeamField = typeof(JunkCubeController).GetField("ownerTeam", FL);
            _ownerProperty = typeof(JunkCubeController).GetProperty("owner", FL);

            // DeathState 的私有 hasDied/_controller/Explode 经反射取
            Type deathStateType = typeof(EntityStates.JunkCube.DeathState);
            _hasDiedField = deathStateType.GetField("hasDied",
                FL);
            _controllerField = deathStateType.GetField("_controller",
                FL);
            // Cached here and reused by Patch, so if Init has not run, Patch finds it null and
            // installs no Explode hook.
            _explodeMethod = AccessTools.Method(deathStateType, "Explode");

            if (_activationField == null)
            {
                Log(LogLevel.Warning, "垃圾方块爆炸：取不到 JunkCubeController.ActivationCount，首击爆炸不生效。");
            }
            if (_hasDiedField == null || _controllerField == null || _explodeMethod == null)
            {
                Log(LogLevel.Warning,
                    "垃圾方块爆炸：取不到 DeathState 成员，立即爆炸/掉落不生效。");
            }
        }

        internal static void Patch(Harmony harmony)
        {
            Type deathStateType = typeof(EntityStates.JunkCube.DeathState);
            MethodInfo launch = AccessTools.Method(typeof(JunkCubeController), "LaunchInternal");

            if (launch == null)
            {
                Log(LogLevel.Error, "垃圾方块补丁失败：取不到 JunkCubeController.LaunchInternal。");
            }
            else
            {
                // A postfix, so the vanilla launch has already set its own activation count before
                // it is lowered.
                harmony.Patch(launch, postfix: new HarmonyMethod(
                    typeof(DrifterJunkCubeExplode), nameof(LaunchInternalPostfix)));
                Log(LogLevel.Info, "补丁已挂载：JunkCubeController.LaunchInternal <- LaunchInternalPostfix"
                    + $"（发射后方块剩余受击={LaunchActivation()}）");
            }

            // 进入死亡态的当帧立即爆炸
            MethodInfo onEnter = AccessTools.Method(deathStateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "垃圾方块补丁失败：取不到 DeathState.OnEnter。");
            }
            else
            {
                harmony.Patch(onEnter, postfix: new HarmonyMethod(
                    typeof(DrifterJunkCubeExplode), nameof(OnEnterPostfix)));
                Log(LogLevel.Info, "补丁已挂载：DeathState.OnEnter <- OnEnterPostfix（命中当帧立即爆炸）");
            }

            // 爆炸前置（Prefix）：生成随机掉落物 + 触发投放者交互，原方法照常执行。
            MethodInfo explode = _explodeMethod;
            // When Explode is missing, the launch hook still stays in place; OnEnterPostfix also
            // checks _explodeMethod and then does nothing.
            if (explode == null)
            {
                Log(LogLevel.Error, "垃圾方块补丁失败：取不到 DeathState.Explode。");
                return;
            }
            harmony.Patch(explode, prefix: new HarmonyMethod(
                typeof(DrifterJunkCubeExplode), nameof(ExplodePrefix)));
            Log(LogLevel.Info, "补丁已挂载：DeathState.Explode <- ExplodePrefix"
                + "（爆处随机掉落：金块/弹药包各10%、能量球/治疗球各40%，10 秒消失）");
        }

        // ------------------------------------------------------------------
        // 发射后把方块自身的受击次数调到配置值
        // ------------------------------------------------------------------
        private static void LaunchInternalPostfix(JunkCubeController __instance)
        {
            try
            {
                // Also returns when ActivationCount could not be found, so such cubes are never
                // recorded and get no drop or immediate explosion.
                if (__instance == null || __instance.gameObject == null || _activationField == null)
                {
                    return;
                }

                object currentObj = _activationField.GetValue(__instance);
                // A non-int value yields -1, which is never greater than the target, so the count
                // is left untouched.
                int current = (currentObj is int i) ? i : -1;
                int target = LaunchActivation();

                // The count is only ever lowered: with the config at 5 and a vanilla count of 3
                // the cube keeps 3, while with the config at 1 it drops to 1.
                if (current > target)
                {
                    _activationField.SetValue(__instance, target);
                }

                // Recorded even when the count was not changed, so drops and immediate explosion
                // follow the launch, not the count.
                LaunchedIds.Add(__instance.gameObject.GetInstanceID());

                if (_launchDiag < DiagnosticCount)
                {
                    _launchDiag++;
                    Log(LogLevel.Info, $"垃圾方块已发射：受击次数 {current} → {_activationField.GetValue(__instance)}"
                        + $"（首击即爆）；标记 id={__instance.gameObject.GetInstanceID()}");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"垃圾方块发射改受击次数异常（已忽略）—— {e.GetType().Name} {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // 命中当帧立即爆炸（仅限已发射过的方块）
        // ------------------------------------------------------------------
        private static void OnEnterPostfix(EntityStates.JunkCube.DeathState __instance)
        {
            try
            {
                // Server-only, because Explode and the drop it triggers are run here only where
                // NetworkServer is active.
                if (!NetworkServer.active || _explodeMethod == null || _controllerField == null)
                {
                    return;
                }

                // 已爆炸过则跳过
                if (_hasDiedField != null && _hasDiedField.GetValue(__instance) is bool already && already)
                {
                    return;
                }

                // The controller is the link from the death state to the cube's GameObject, whose
                // instance ID is the LaunchedIds key.
                JunkCubeController controller = _controllerField.GetValue(__instance) as JunkCubeController;
                if (controller == null || controller.gameObject == null)
                {
                    return;
                }

                // 只对本模块发射过的方块立即爆炸；其他来源保持游戏原行为
                if (!LaunchedIds.Contains(controller.gameObject.GetInstanceID()))
                {
                    return;
                }

                // 以正常路径调用原版 Explode（其 Prefix 会生成掉落物）
                _explodeMethod.Invoke(__instance, null);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"垃圾方块立即爆炸异常（已忽略）—— {e.GetType().Name} {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // 爆炸前置：生成掉落物 + 触发投放者交互
        // ------------------------------------------------------------------
        private static void ExplodePrefix(EntityStates.JunkCube.DeathState __instance)
        {
            try
            {
                if (__instance == null || !NetworkServer.active)
                {
                    return;
                }

                // Same guard as in OnEnterPostfix, so a death state that already reports hasDied
                // gives no drop.
                if (_hasDiedField != null && _hasDiedField.GetValue(__instance) is bool already && already)
                {
                    return;
                }

                JunkCubeController controller = null;
                GameObject cubeObject = null;
                if (_controllerField != null)
                {
                    controller = _controllerField.GetValue(__instance) as JunkCubeController;
                    if (controller != null)
                    {
                        cubeObject = controller.gameObject;
                    }
                }

                if (cubeObject == null)
                {
                    return;
                }

                // 只处理被本模块发射过的方块；去掉登记，每个方块只掉落一次
                if (!LaunchedIds.Remove(cubeObject.GetInstanceID()))
                {
                    if (_dropDiag < DiagnosticCount)
                    {
                        _dropDiag++;
                        Log(LogLevel.Info, "垃圾方块爆炸：该方块未被发射（无标记），按设计不掉落。");
                    }
                    return;
                }

                GameObject owner = null;
                // An owner lookup failure is swallowed; a null owner still gets a drop, with the
                // team taken from the cube and no interaction.
                try
                {
                    if (_ownerProperty != null && controller != null)
                    {
                        owner = _ownerProperty.GetValue(controller, null) as GameObject;
                    }
                }
                catch
                {
                }

                // Read before the original Explode runs, since this is a prefix.
                Vector3 center = cubeObject.transform.position;
                TeamIndex team = ResolveTeam(__instance, owner);

                SpawnRandomPickup(center, team, owner);
                TriggerInteraction(center, owner);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, $"垃圾方块爆炸掉落异常（已忽略）—— {e.GetType().Name} {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // 随机掉落物：按权重抛出 → 设自身队伍 → NetworkServer.Spawn → 10 秒后销毁
        // ------------------------------------------------------------------
        private static void SpawnRandomPickup(Vector3 position, TeamIndex team, GameObject ownerBody)
        {
            // Example: a roll of 57 is not below 10 or 20 but is below 60, so kind 2 (energy);
            // rolls 0–9 give gold, 10–19 ammo, 20–59 energy and 60–99 heal.
            int roll = UnityEngine.Random.Range(0, TotalWeight);
            int kind = roll < GoldWeight ? 0
                : roll < GoldWeight + AmmoWeight ? 1
                : roll < GoldWeight + AmmoWeight + EnergyWeight ? 2
                : 3;

            GameObject prefab;
            switch (kind)
            {
                case 0:
                    // Prefabs load on first use and are cached in static fields; a failed load
                    // stays null and is retried on the next drop of that kind.
                    if (_moneyPackPrefab == null)
                    {
                        _moneyPackPrefab = LegacyResourcesAPI.Load<GameObject>(MoneyPackPath);
                    }
                    prefab = _moneyPackPrefab;
                    break;
                case 1:
                    if (_ammoPackPrefab == null)
                    {
                        _ammoPackPrefab = LegacyResourcesAPI.Load<GameObject>(AmmoPackPath);
                    }
                    prefab = _ammoPackPrefab;
                    break;
                case 2:
                    if (_shardPrefab == null)
                    {
                        // The addressable load is forced to finish synchronously so the prefab can
                        // be instantiated in this same call.
                        _shardPrefab = UnityEngine.AddressableAssets.Addressables
                            .LoadAssetAsync<GameObject>(ElusiveShardPath)
                            .WaitForCompletion();
                    }
                    prefab = _shardPrefab;
                    break;
                default:
                    if (_healPackPrefab == null)
                    {
                        _healPackPrefab = LegacyResourcesAPI.Load<GameObject>(HealPackPath);
                    }
                    prefab = _healPackPrefab;
                    break;
            }

            if (prefab == null)
            {
                Log(LogLevel.Warning, $"垃圾方块掉落：取不到拾取物 prefab（roll={roll}/99，kind={kind}）。");
                return;
            }

            // Instantiated with a random rotation at the cube's last position.
            GameObject pickup = UnityEngine.Object.Instantiate(prefab, position, UnityEngine.Random.rotation);
            if (pickup == null)
            {
                return;
            }

            // The team is set for every kind, ahead of the kind-specific settings below.
            TeamFilter teamFilter = pickup.GetComponentInChildren<TeamFilter>();
            if (teamFilter != null)
            {
                teamFilter.teamIndex = team;
            }

            switch (kind)
            {
                case 0: // 金块：25 初始金币（×倍率），随难度缩放
                    MoneyPickup moneyPickup = pickup.GetComponentInChildren<MoneyPickup>();
                    if (moneyPickup != null)
                    {
                        // Example: a multiplier of 0.01 gives 25 × 0.01 = 0.25, which rounds to 0
                        // and is raised to the floor of 1 coin; the default 1 gives 25.
                        moneyPickup.baseGoldReward =
                            Mathf.Max(1, Mathf.RoundToInt(BaseGoldReward * GoldMultiplier()));
                        moneyPickup.shouldScale = true;
                    }
                    break;
                case 2: // 能量球（鹿角拾取物）：归属投放者
                    ElusiveAntlersPickup shard = pickup.GetComponent<ElusiveAntlersPickup>();
                    if (shard != null)
                    {
                        // A missing owner, or one without a CharacterBody, leaves ownerBody null.
                        shard.ownerBody = ownerBody != null ? ownerBody.GetComponent<CharacterBody>() : null;
                        // 不给护盾
                        shard.baseBarrierAmount = 0f;
                        shard.additionalBarrierAmountPerAdditionalItemStack = 0f;
                        shard.shardPickupBuffTimeSeconds = 12f;
                        // 最小存活时间与距投放者的最大距离
                        shard.despawnMinAge = 60f;
                        shard.maxDistanceFromOwner = 120f;
                    }
                    // A Rigidbody is added if the prefab lacks one, so the orb falls under gravity
                    // from the blast point.
                    Rigidbody rb = pickup.GetComponent<Rigidbody>();
                    if (rb == null)
                    {
                        rb = pickup.AddComponent<Rigidbody>();
                    }
                    rb.useGravity = true;
                    break;
                case 3: // 治疗球：加重治疗量
                    HealthPickup healthPickup = pickup.GetComponentInChildren<HealthPickup>();
                    if (healthPickup != null)
                    {
                        healthPickup.flatHealing = 8f;
                        healthPickup.fractionalHealing = 0.02f;
                    }
                    break;
            }

            // 10 秒后销毁
            pickup.AddComponent<SstPickupDespawn>();

            // Spawn comes last, so every component change above is already made when the object is
            // networked.
            NetworkServer.Spawn(pickup);

            if (_dropDiag < DiagnosticCount)
            {
                _dropDiag++;
                // Indexed by kind, so the order must match the 0–3 mapping of the roll.
                string[] kindNames = { "金块(25金币,随难度)", "弹药包(子弹带)", "能量球(鹿角)", "治疗球(怪物牙齿)" };
                Log(LogLevel.Info, $"垃圾方块爆炸掉落：{kindNames[kind]}（roll={roll}/99，kind={kind}，"
                    + $"权重 {GoldWeight}/{AmmoWeight}/{EnergyWeight}/{HealWeight}），{PickupLifetime} 秒后消失，"
                    + $"位置 {position.ToString("0.#")}，队伍 {team}");
            }
        }

        // 服务端自管寿命：10 秒后销毁掉落物
        internal sealed class SstPickupDespawn : MonoBehaviour
        {
            /// <summary>
            /// Counts from when the component is added, just before Spawn; without an active
            /// server, as on a client, nothing is destroyed here.
            /// </summary>
            private float _age;

            private void Update()
            {
                _age += Time.deltaTime;
                if (_age >= PickupLifetime && NetworkServer.active && gameObject != null)
                {
                    NetworkServer.Destroy(gameObject);
                }
            }
        }

        // 以投放者本人作为交互发起方，在爆处触发原版 OnInteractionBegin →
        // 投放者背包里的交互物品（烟花等）便会按原版逻辑判定生效
        private static void TriggerInteraction(Vector3 position, GameObject ownerBody)
        {
            // Null when the owner is absent, dead or has no Interactor, and then the interaction
            // is skipped.
            Interactor interactor = FindOwnerInteractor(ownerBody);
            if (interactor == null)
            {
                if (_interactDiag < DiagnosticCount)
                {
                    _interactDiag++;
                    Log(LogLevel.Warning, "垃圾方块交互：投放者不在场或没有 Interactor，跳过交互效果。");
                }
                return;
            }

            // Gives the interaction event a real GameObject with an IInteractable at the blast
            // point; it is destroyed 0.2 seconds later.
            GameObject marker = new GameObject("SstJunkCubeInteraction");
            marker.transform.position = position;
            SstInteractionProxy agent = marker.AddComponent<SstInteractionProxy>();

            try
            {
                // The owner is the interactor and the proxy the target, so owner-side interaction
                // handling runs as if the owner had used something at this spot.
                GlobalEventManager.instance.OnInteractionBegin(interactor, agent, marker);
                if (_interactDiag < DiagnosticCount)
                {
                    _interactDiag++;
                    Log(LogLevel.Info, "垃圾方块交互：以投放者本人在爆处触发原版 OnInteractionBegin"
                        + "（触发投放者背包里的烟花等交互物品）。");
                }
            }
            catch (Exception e)
            {
                if (_interactDiag < DiagnosticCount)
                {
                    _interactDiag++;
                    Log(LogLevel.Warning, $"垃圾方块交互异常（已忽略）—— {e.GetType().Name} {e.Message}");
                }
            }

            // marker 0.2 秒后销毁
            UnityEngine.Object.Destroy(marker, 0.2f);
        }

        // ------------------------------------------------------------------
        // 爆处的交互载体（仅供交互事件使用）
        // ------------------------------------------------------------------
        internal sealed class SstInteractionProxy : MonoBehaviour, IInteractable
        {
            /// <summary>
            /// Each query returns a fixed answer: available, hidden from scanner and highlight,
            /// skipping the spherecast, allowing lesser rewards; its own OnInteractionBegin does
            /// nothing, and the effects come from the GlobalEventManager call.
            /// </summary>
            public string GetContextString(Interactor activator)
            {
                return string.Empty;
            }

            public Interactability GetInteractability(Interactor activator)
            {
                return Interactability.Available;
            }

            public void OnInteractionBegin(Interactor activator)
            {
            }

            public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator)
            {
                return true;
            }

            public bool ShouldShowOnScanner()
            {
                return false;
            }

            public bool ShouldProximityHighlight()
            {
                return false;
            }

            public int GetInteractablePriority(Interactor activator)
            {
                return 0;
            }

            public bool ShouldSpawnLesserInteractionRewards(Interactor interactor)
            {
                return true;
            }
        }

        // ------------------------------------------------------------------
        // 配置读取（每次读时 clamp，保证 INI 手工编辑也安全）
        // ------------------------------------------------------------------
        private static int LaunchActivation()
        {
            // Example: 0 or -2 in the config file falls back to 1, as does a null entry when Init
            // has not run.
            int value = _launchActivation != null ? _launchActivation.Value : DefaultLaunchActivation;
            return value <= 0 ? DefaultLaunchActivation : value;
        }

        private static float GoldMultiplier()
        {
            // A non-positive value falls back to 1, and so does NaN, because NaN > 0 is false.
            float value = _goldMultiplier != null ? _goldMultiplier.Value : DefaultGoldMultiplier;
            return value > 0f ? value : DefaultGoldMultiplier;
        }

        /// <summary>
        /// Fixed text for the module's load message; it does not reflect the current config values.
        /// </summary>
        internal static string Summary()
        {
            return " [垃圾方块:命中即爆,爆处随机掉落(25金/弹药各10%,能量/治疗各40%),10s消失,交互保留]";
        }

        // 队伍：优先方块自身的 ownerTeam，其次投放者 body 的队伍，都取不到时为中立
        private static TeamIndex ResolveTeam(EntityStates.JunkCube.DeathState state, GameObject ownerBody)
        {
            try
            {
                if (state != null && _ownerTeamField != null)
                {
                    // Reads the controller again from the state; any reflection failure falls
                    // through to the owner-based fallback.
                    JunkCubeController controller = _controllerField != null
                        ? _controllerField.GetValue(state) as JunkCubeController
                        : null;
                    object teamObj = controller != null ? _ownerTeamField.GetValue(controller) : null;
                    if (teamObj is TeamIndex cubeTeam)
                    {
                        return cubeTeam;
                    }
                }
            }
            catch
            {
            }

            TeamComponent teamComponent = ownerBody != null ? ownerBody.GetComponent<TeamComponent>() : null;
            // Example: a cube whose ownerTeam can't be read, with an owner that has no
            // TeamComponent, yields Neutral.
            return teamComponent != null ? teamComponent.teamIndex : TeamIndex.Neutral;
        }

        // 仅当投放者 body 仍存活时返回其 Interactor
        private static Interactor FindOwnerInteractor(GameObject ownerBody)
        {
            if (ownerBody == null)
            {
                return null;
            }

            try
            {
                CharacterBody body = ownerBody.GetComponent<CharacterBody>();
                // A cube that explodes after its owner has died or lost its health component
                // leaves only the pickup.
                if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                {
                    return null;
                }

                return body.GetComponent<Interactor>();
            }
            catch
            {
                return null;
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages logged before Init has set _log are dropped.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
