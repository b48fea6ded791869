/*
 * Retunes the Huntress arrow-rain skill through Harmony patches. Init binds five config entries
 * and must run before Patch, because every hook reads those entries and logs through the shared
 * logger. Damage is changed by rewriting the static state coefficient just before each fire. The
 * proc coefficient is pushed at several points: on the prefab, after projectile Start and
 * OnEnable, before each overlap tick, and on each hit whose inflictor name matches. Aim snapping
 * runs after each indicator update: it casts for bodies and moves the indicator onto a body that
 * is closer than terrain. One-shot flags and small counters keep the logging sparse.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Huntress;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace BrareVex
{
    /// <summary>
    /// 女猎人 R「箭雨」（ArrowRain）调整：
    /// 1. 伤害倍率：原版每段 0.5（射弹）× 1.1（状态）。射弹系数是实际生效的乘数。
    ///    倍率通过调整 ArrowRain.damageCoefficient 实现，避免改共享的射弹 prefab 影响其他技能。
    /// 2. 触发系数：ProjectileOverlapAttack.overlapProcCoefficient 0.2 → 0.5
    /// 3. 箭雨落点可以瞄准敌人：
    ///    这里在瞄准指示器更新后再按敌人相关层打一次射线，打到敌人就把落点吸附到敌人身上。
    /// </summary>
    internal static class HuntressArrowRainTweaks
    {
        private const string SectionName = "ArrowRain.箭雨";
        // 箭雨射弹的 prefab 名（HuntressArrowRain / HuntressArrowRainSnow，可能带 (Clone)），用名字匹配。
        private const string ProjectileName = "HuntressArrowRain";
        // 原版 prefab 上的射弹重叠系数，用于把倍率推导回状态系数。若读不到则按 0.5 兜底。
        private const float FallbackOverlapCoefficient = 0.5f;
        /// <summary>
        /// Set by Init. Every patch and Patch itself log through it, so Init has to be called
        /// first.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>
        /// Config values are read on every hooked call rather than cached, so a changed value
        /// applies from the next call on.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damageCoefficientPerTick;
        private static ConfigEntry<float> _procCoefficient;
        private static ConfigEntry<bool> _allowEnemyTargeting;
        private static ConfigEntry<float> _enemyAimAssistRadius;

        // 只打少量日志，避免刷屏。
        private static bool _loggedDamage;
        private static bool _loggedProc;
        private static bool _loggedTargeting;
        private static bool _loggedPrefab;
        /// <summary>
        /// These counters cap the per-tick correction log and the per-hit rewrite log at three
        /// messages each. The corrections keep running silently after that.
        /// </summary>
        private static int _fixedProcLogCount;
        private static int _rewriteCount;

        /// <summary>
        /// Range, in world units, shared by the world ray, the body ray and the sphere cast.
        /// </summary>
        private const float AimMaxDistance = 1000f;

        // GetAimRay 是 protected，反射信息缓存为静态只读字段。
        private static readonly MethodInfo GetAimRayMethod = AccessTools.Method(typeof(EntityStates.BaseState), "GetAimRay");
        /// <summary>
        /// Private field holding the spawned indicator object. It is read after each indicator
        /// update to get the transform to move.
        /// </summary>
        private static readonly FieldInfo AreaIndicatorField = AccessTools.Field(typeof(ArrowRain), "areaIndicatorInstance");
        // ProjectileOverlapAttack.attack 和 projectileController 都是私有字段，靠字段名取出真正的 OverlapAttack / ProjectileController。
        private static readonly FieldInfo AttackField = AccessTools.Field(typeof(ProjectileOverlapAttack), "attack");
        private static readonly FieldInfo ProjectileControllerField = AccessTools.Field(typeof(ProjectileOverlapAttack), "projectileController");

        // 记录游戏原版的状态系数，用于日志输出。
        private static float _vanillaStateCoefficient = -1f;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(
                SectionName,
                "Enabled",
                true,
                "是否启用女猎人 R「箭雨」的调整（伤害倍率 / 触发系数 / 可对敌人释放）。");

            _damageCoefficientPerTick = config.Bind(
                SectionName,
                "DamageCoefficientPerTick",
                1.5f,
                "箭雨每段伤害倍率。1.5 = 150% 攻击力；原版为 1.1。");

            _procCoefficient = config.Bind(
                SectionName,
                "ProcCoefficient",
                0.5f,
                "箭雨的触发系数。0.5 = 50%；原版为 0.2。");

            _allowEnemyTargeting = config.Bind(
                SectionName,
                "AllowEnemyTargeting",
                true,
                "是否允许把箭雨的落点瞄准在敌人身上（原版只能瞄地形）。");

            // Any value of 0 or below skips the sphere cast, since the check is radius > 0.
            _enemyAimAssistRadius = config.Bind(
                SectionName,
                "EnemyAimAssistRadius",
                1.0f,
                "瞄敌人的球形辅助半径：射线没打中时再按这个半径做一次球形扫描，0 = 关闭。");
        }

        internal static void Patch(Harmony harmony)
        {
            // 倍率：前缀里把 ArrowRain.damageCoefficient 改成 目标倍率 / 射弹系数。
            MethodInfo doFire = AccessTools.Method(typeof(ArrowRain), "DoFireArrowRain");
            // When a lookup returns null, the log line shows target=False, which is the quick way
            // to see that a method name did not resolve.
            harmony.Patch(doFire,
                prefix: PatchMethod(nameof(Prefix_DoFireArrowRain)));
            _log.LogInfo($"补丁已挂载：ArrowRain.DoFireArrowRain <- Prefix_DoFireArrowRain() [target={doFire != null}]");

            // 触发系数：射弹 Start / OnEnable 之后以及每帧重叠检测之前，把箭雨射弹的触发系数写成目标值。
            MethodInfo start = AccessTools.Method(typeof(ProjectileOverlapAttack), "Start");
            harmony.Patch(start,
                postfix: PatchMethod(nameof(Postfix_ProjectileOverlapAttackStart)));
            _log.LogInfo($"补丁已挂载：ProjectileOverlapAttack.Start <- Postfix_ProjectileOverlapAttackStart() [target={start != null}]");

            MethodInfo onEnable = AccessTools.Method(typeof(ProjectileOverlapAttack), "OnEnable");
            harmony.Patch(onEnable,
                postfix: PatchMethod(nameof(Postfix_ProjectileOverlapAttackEnable)));
            _log.LogInfo($"补丁已挂载：ProjectileOverlapAttack.OnEnable <- Postfix_ProjectileOverlapAttackEnable() [target={onEnable != null}]");

            MethodInfo myFixedUpdate = AccessTools.Method(typeof(ProjectileOverlapAttack), "MyFixedUpdate");
            harmony.Patch(myFixedUpdate,
                prefix: PatchMethod(nameof(Prefix_ProjectileOverlapAttackFixedUpdate)));
            _log.LogInfo($"补丁已挂载：ProjectileOverlapAttack.MyFixedUpdate <- Prefix_ProjectileOverlapAttackFixedUpdate() [target={myFixedUpdate != null}]");

            // 命中时修正：把 inflictor 是箭雨射弹的 damageInfo.procCoefficient 直接改成目标触发系数。
            // 用 __args（object[]）避免依赖具体方法签名。
            MethodInfo processHitEnemy = AccessTools.Method(typeof(GlobalEventManager), "ProcessHitEnemy");
            // Only this target is null-checked before patching. When it is absent, the hit-time
            // rewrite is skipped, but the prefab, Start, OnEnable and per-tick writes still apply.
            if (processHitEnemy != null)
            {
                harmony.Patch(processHitEnemy,
                    prefix: PatchMethod(nameof(Prefix_ProcessHitEnemy)));
                _log.LogInfo("补丁已挂载：GlobalEventManager.ProcessHitEnemy <- Prefix_ProcessHitEnemy()（箭雨触发系数改写）");
            }
            else
            {
                _log.LogWarning("找不到 GlobalEventManager.ProcessHitEnemy，箭雨触发系数改写将不可用。");
            }

            // 瞄敌：瞄准指示器更新之后前缀拿不到已更新的指示器，用后缀。
            MethodInfo updateAreaIndicator = AccessTools.Method(typeof(ArrowRain), "UpdateAreaIndicator");
            harmony.Patch(updateAreaIndicator,
                postfix: PatchMethod(nameof(Postfix_UpdateAreaIndicator)));
            _log.LogInfo($"补丁已挂载：ArrowRain.UpdateAreaIndicator <- Postfix_UpdateAreaIndicator() [target={updateAreaIndicator != null}]");
        }

        /// <summary>
        /// Resolves a private static method of this class by name. The nameof calls at each call
        /// site keep the string in step with the method names.
        /// </summary>
        private static HarmonyMethod PatchMethod(string name)
        {
            return new HarmonyMethod(typeof(HuntressArrowRainTweaks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        // ============================================================
        // 1. / 2. 伤害倍率 + 触发系数
        // ============================================================

        // 返回值不是 bool：Harmony 的 bool 型前缀会决定「是否继续执行原版方法」。
        private static void Prefix_DoFireArrowRain()
        {
            // Runs on every arrow-rain fire, so the static coefficient and the prefab value are
            // rewritten each cast and pick up config changes.
            if (!_enabled.Value) return;
            try
            {
                // 射弹系数：实际生效的每段倍率（prefab 上为 0.5）。
                float overlapCoefficient = GetProjectileOverlapCoefficient();

                // 记录原版状态系数，作为日志基准。
                float currentState = ArrowRain.damageCoefficient;
                // Captured on the first enabled fire only. Later fires see the already rewritten
                // static, so this is the one point where the unmodified value can be read.
                if (_vanillaStateCoefficient < 0f) _vanillaStateCoefficient = currentState;

                // 生效倍率 = 状态系数 × 射弹系数。原版：状态 1.1 × 射弹 0.5 = 0.55 = 55%。
                // 反推状态系数 = 目标倍率 / 射弹系数。
                float target = _damageCoefficientPerTick.Value;
                // With the defaults, 1.5 / 0.5 gives a state coefficient of 3.0, and 3.0 × 0.5
                // yields the intended 1.5 per tick. The fallback keeps the divisor away from zero.
                float newState = target / (overlapCoefficient > 0f ? overlapCoefficient : FallbackOverlapCoefficient);
                ArrowRain.damageCoefficient = newState;

                // 把触发系数直接写在射弹 prefab 上，箭雨克隆体从这个 prefab 实例化，会继承该值。
                GameObject projectilePrefabForProc = ArrowRain.projectilePrefab;
                if (projectilePrefabForProc != null)
                {
                    ProjectileOverlapAttack overlapAttackOnPrefab = projectilePrefabForProc.GetComponent<ProjectileOverlapAttack>();
                    if (overlapAttackOnPrefab != null)
                    {
                        // This write repeats on every fire; the flag below only limits the log
                        // message.
                        overlapAttackOnPrefab.overlapProcCoefficient = _procCoefficient.Value;
                        if (!_loggedPrefab)
                        {
                            _loggedPrefab = true;
                            _log.LogInfo($"箭雨射弹 prefab「{projectilePrefabForProc.name}」触发系数已设为 {_procCoefficient.Value}（克隆体会继承该值）");
                        }
                    }
                    else if (!_loggedPrefab)
                    {
                        _loggedPrefab = true;
                        _log.LogWarning($"箭雨 prefab「{projectilePrefabForProc.name}」上取不到 ProjectileOverlapAttack，prefab 兜底不可用（只能靠命中时改写）。");
                    }
                }
                else if (!_loggedPrefab)
                {
                    _loggedPrefab = true;
                    _log.LogWarning("ArrowRain.projectilePrefab 为空，prefab 兜底不可用。");
                }

                if (!_loggedDamage)
                {
                    _loggedDamage = true;
                    _log.LogInfo($"箭雨伤害：原版每段 {_vanillaStateCoefficient * overlapCoefficient} -> {target}（状态系数 {_vanillaStateCoefficient} -> {newState}，射弹重叠系数 {overlapCoefficient}）");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨伤害调整异常: {e}");
            }
        }

        /// <summary>
        /// Returns the prefab's overlap damage coefficient when it is positive, else 0.5, so
        /// callers never receive zero or a negative value.
        /// </summary>
        private static float GetProjectileOverlapCoefficient()
        {
            GameObject prefab = ArrowRain.projectilePrefab;
            if (prefab != null)
            {
                ProjectileOverlapAttack overlap = prefab.GetComponent<ProjectileOverlapAttack>();
                if (overlap != null && overlap.damageCoefficient > 0f) return overlap.damageCoefficient;
            }
            return FallbackOverlapCoefficient;
        }

        private static void Postfix_ProjectileOverlapAttackStart(ProjectileOverlapAttack __instance)
        {
            // The name filter limits this hook and the two below to arrow-rain instances. Any
            // other ProjectileOverlapAttack passes through unchanged.
            if (!_enabled.Value || __instance == null || !IsArrowRainProjectile(__instance)) return;
            try
            {
                // 先改容器字段，再调 UpdateAttackValues 同步到内层 OverlapAttack。
                __instance.overlapProcCoefficient = _procCoefficient.Value;
                __instance.UpdateAttackValues();
                if (!_loggedProc)
                {
                    _loggedProc = true;
                    _log.LogInfo($"箭雨触发系数：0.2 -> {_procCoefficient.Value}（已应用到射弹 {__instance.gameObject.name}）");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨触发系数调整异常(Start): {e}");
            }
        }

        private static void Postfix_ProjectileOverlapAttackEnable(ProjectileOverlapAttack __instance)
        {
            if (!_enabled.Value || __instance == null || !IsArrowRainProjectile(__instance)) return;
            try
            {
                // 同时改容器字段和真正参与检测的内层 OverlapAttack.procCoefficient。
                __instance.overlapProcCoefficient = _procCoefficient.Value;
                // If the inner attack does not exist yet, the container value is still written and
                // the inner value is left for the per-tick prefix.
                OverlapAttack overlapAttackInstance = AttackField.GetValue(__instance) as OverlapAttack;
                if (overlapAttackInstance == null) return;
                float controllerProc = 1f;
                ProjectileController projectileController = ProjectileControllerField.GetValue(__instance) as ProjectileController;
                if (projectileController != null)
                {
                    controllerProc = projectileController.procCoefficient;
                }
                // The inner value here is target × controller coefficient, e.g. 0.5 × 0.8 = 0.4.
                // When that differs from the plain target, the per-tick prefix later sets it to
                // the target.
                overlapAttackInstance.procCoefficient = _procCoefficient.Value * controllerProc;
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨触发系数调整异常(OnEnable): {e}");
            }
        }

        // 每帧重叠检测前把 OverlapAttack.procCoefficient 拉回目标值，
        // 同时反算 ProjectileOverlapAttack.overlapProcCoefficient，保证一致。
        private static void Prefix_ProjectileOverlapAttackFixedUpdate(ProjectileOverlapAttack __instance)
        {
            if (!_enabled.Value || __instance == null || !IsArrowRainProjectile(__instance)) return;
            try
            {
                OverlapAttack overlapAttackInstance = AttackField.GetValue(__instance) as OverlapAttack;
                if (overlapAttackInstance == null) return;

                float targetCoefficient = _procCoefficient.Value;
                // Returns when the value is already within 0.0001 of the target. After the first
                // correction, each tick exits here without writing or logging.
                if (Mathf.Abs(overlapAttackInstance.procCoefficient - targetCoefficient) < 0.0001f) return;

                float controllerProc = 1f;
                ProjectileController projectileController = ProjectileControllerField.GetValue(__instance) as ProjectileController;
                // Only a positive controller coefficient is used, which keeps the division below
                // from dividing by zero.
                if (projectileController != null && projectileController.procCoefficient > 0f)
                {
                    controllerProc = projectileController.procCoefficient;
                }

                // 同步容器字段，使后续计算出的值保持一致。
                float originalCoefficient = overlapAttackInstance.procCoefficient;
                // The container value is back-solved so that container × controller equals the
                // target. With target 0.5 and controller 0.8 it becomes 0.625, while the inner
                // attack receives 0.5 directly.
                __instance.overlapProcCoefficient = targetCoefficient / controllerProc;
                overlapAttackInstance.procCoefficient = targetCoefficient;
                if (_fixedProcLogCount < 3)
                {
                    _fixedProcLogCount++;
                    _log.LogInfo($"箭雨触发系数校正 #{_fixedProcLogCount}：{originalCoefficient} -> {targetCoefficient}（射弹 {__instance.gameObject.name}，controller.procCoefficient={controllerProc}）");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨触发系数调整异常(MyFixedUpdate): {e}");
            }
        }

        /// <summary>
        /// Takes the raw argument array so the prefix binds whatever the parameter list is. It
        /// treats the first argument as the DamageInfo and does nothing if it is not one.
        /// </summary>
        private static void Prefix_ProcessHitEnemy(object[] __args)
        {
            if (!_enabled.Value || __args == null || __args.Length == 0) return;
            try
            {
                // DamageInfo 是引用类型：改字段后写回数组。
                DamageInfo damageInfo = __args[0] as DamageInfo;
                if (damageInfo == null || damageInfo.inflictor == null) return;
                // Matching is an ordinal substring test on the inflictor's name, so both
                // arrow-rain variants match with or without a (Clone) suffix. Any other inflictor
                // returns here.
                if (damageInfo.inflictor.name.IndexOf(ProjectileName, StringComparison.Ordinal) < 0) return;

                float target = _procCoefficient.Value;
                // Hits already at the target, such as those from projectiles corrected per tick,
                // are left alone and not logged.
                if (Mathf.Abs(damageInfo.procCoefficient - target) < 0.0001f) return;
                float original = damageInfo.procCoefficient;
                damageInfo.procCoefficient = target;
                __args[0] = damageInfo;
                if (_rewriteCount < 3)
                {
                    _rewriteCount++;
                    _log.LogInfo($"箭雨触发系数改写 #{_rewriteCount}：{original} -> {target}（inflictor={damageInfo.inflictor.name}）");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨触发系数改写异常: {e}");
            }
        }

        /// <summary>按 prefab 名识别：HuntressArrowRain / HuntressArrowRainSnow，可能带 (Clone)。</summary>
        private static bool IsArrowRainProjectile(ProjectileOverlapAttack attack)
        {
            if (attack.gameObject == null) return false;
            string name = attack.gameObject.name;
            // An empty or null name fails the test.
            return !string.IsNullOrEmpty(name) && name.IndexOf(ProjectileName, StringComparison.Ordinal) >= 0;
        }

        // ============================================================
        // 3. 可以瞄准敌人
        // ============================================================

        private static void Postfix_UpdateAreaIndicator(ArrowRain __instance)
        {
            // Both the global switch and the targeting switch must be on.
            if (!_enabled.Value || !_allowEnemyTargeting.Value || __instance == null) return;
            try
            {
                GameObject indicator = AreaIndicatorField.GetValue(__instance) as GameObject;
                // Returns when no indicator has been spawned.
                if (indicator == null) return;

                if (!TryGetAimRay(__instance, out Ray aimRay)) return;

                // 先按「world」层（地形）打一次，再按「精准碰撞体 + 玩家身体 + 敌人身体」层打一次，
                // 只有打到了更近的敌人才介入，避免和原版落点打架。
                int worldMask = LayerIndex.world.mask;
                bool worldHit = Physics.Raycast(new Ray(aimRay.origin, aimRay.direction),
                    out RaycastHit worldRayHit, AimMaxDistance, worldMask, QueryTriggerInteraction.UseGlobal);

                int enemyMask = LayerIndex.entityPrecise.mask
                                | LayerIndex.playerBody.mask | LayerIndex.enemyBody.mask;
                bool enemyHit = Physics.Raycast(aimRay, out RaycastHit enemyRayHit, AimMaxDistance,
                    enemyMask, QueryTriggerInteraction.UseGlobal);

                // 射线没打中时，用一个小的球形辅助再扫一遍，命中更宽。
                if (!enemyHit && _enemyAimAssistRadius.Value > 0f)
                {
                    // The sphere cast runs only after the plain ray misses, so a direct ray hit
                    // always takes precedence over the wider sweep.
                    enemyHit = Physics.SphereCast(aimRay, _enemyAimAssistRadius.Value, out enemyRayHit,
                        AimMaxDistance, enemyMask, QueryTriggerInteraction.UseGlobal);
                }
                if (!enemyHit) return;

                // 地形更近就保持原版落点。
                if (worldHit && worldRayHit.distance <= enemyRayHit.distance) return;

                // The mask includes the player body layer, so any body found is accepted except
                // the caster's own, which is checked next.
                CharacterBody targetBody = FindTargetBody(enemyRayHit);
                if (targetBody == null) return;

                CharacterBody selfBody = __instance.outer != null ? __instance.outer.GetComponent<CharacterBody>() : null;
                if (selfBody != null && targetBody == selfBody) return;

                // 把落点吸附到敌人身上，并把指示器的朝向对齐世界上方向。
                indicator.transform.position = targetBody.corePosition;
                indicator.transform.up = Vector3.up;

                if (!_loggedTargeting)
                {
                    _loggedTargeting = true;
                    _log.LogInfo($"箭雨可对敌人释放：落点已吸附到 {targetBody.name}");
                }
            }
            catch (Exception e)
            {
                _log.LogError($"箭雨瞄敌异常: {e}");
            }
        }

        /// <summary>
        /// Tries three lookups in order: a HurtBox on the hit collider via its health component,
        /// then a CharacterBody on the collider or a parent, then a parent HealthComponent's body.
        /// Returns null when all three fail.
        /// </summary>
        private static CharacterBody FindTargetBody(RaycastHit hit)
        {
            if (hit.collider == null) return null;
            HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
            if (hurtBox != null && hurtBox.healthComponent != null) return hurtBox.healthComponent.body;
            CharacterBody body = hit.collider.GetComponentInParent<CharacterBody>();
            if (body != null) return body;
            HealthComponent healthComponent = hit.collider.GetComponentInParent<HealthComponent>();
            return healthComponent != null ? healthComponent.body : null;
        }

        /// <summary>
        /// Prefers the state's protected aim ray through reflection. If the method is missing,
        /// returns something other than a Ray, or throws, it falls back to the InputBankTest aim
        /// origin and direction. Only a thrown exception is logged. Returns false only when the
        /// state has no outer object or no InputBankTest.
        /// </summary>
        private static bool TryGetAimRay(ArrowRain state, out Ray aimRay)
        {
            aimRay = new Ray();
            try
            {
                if (GetAimRayMethod != null)
                {
                    object value = GetAimRayMethod.Invoke(state, null);
                    if (value is Ray)
                    {
                        aimRay = (Ray)value;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogWarning($"GetAimRay 反射调用失败，改用 InputBankTest: {e.Message}");
            }

            // 退回到 InputBankTest：从输入库取 aimOrigin/aimDirection。
            if (state.outer == null) return false;
            var inputBank = state.outer.GetComponent<InputBankTest>();
            if (inputBank == null) return false;
            aimRay = new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return true;
        }
    }
}
