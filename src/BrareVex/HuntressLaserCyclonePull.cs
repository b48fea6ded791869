/*
 * Makes Huntress cyclone glaives push the enemies they hit, on the server only, through Harmony
 * postfixes on the cyclone's entity states. The FlyOut and SlowDown OnEnter postfix attaches or
 * reuses an AcolyteStyleRunner on the projectile object and fills in its team, layer count (combo
 * + 1) and, in FlyOut, a locked base velocity. The OnHitAuthority postfix adds each hit Human-hull
 * enemy to that runner's target set, and every physics tick the runner applies the base velocity
 * scaled by layers / 2 to each living target. The Return OnEnter postfix deactivates, clears and
 * destroys the runner. Reflection up the state's type chain supplies the gameObject and
 * projectileController.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Cyclone = EntityStates.Huntress.Cyclone;

namespace BrareVex
{
    /// <summary>
    /// 猎人 · 激光旋风（Laser Glaive）—— 照搬侍僧月刃的推击：
    ///   · FlyOut/SlowDown 的 OnEnter 挂推击 runner，OnHitAuthority 登记被命中的「人形」敌人；
    ///   · 基准速度 = FlyOut.OnEnter 时的弹体速度（锁定一次，不被之后的速度污染）；
    ///   · 每物理帧对登记的敌人调原版 HealthComponent.TakeDamageForce，力 = 基准刀速 × 消耗层数 / 2，没有封顶；
    ///   · Return.OnEnter 时移除推击 runner，收回时不再推。
    /// </summary>
    internal static class HuntressLaserCyclonePull
    {
        /// <summary>
        /// Config section and keys under which radius and strength are bound in Init.
        /// </summary>
        private const string TornadoSection = "Drifter";
        private const string RadiusKey = "TornadoPullRadius";
        private const string StrengthKey = "TornadoPullStrength";
        /// <summary>
        /// BaseRadius and BaseStrength return these whenever the bound value is zero or negative.
        /// </summary>
        private const float DefaultRadius = 15f;        // 仅当配置值 ≤ 0 时兜底
        private const float DefaultStrength = 60f;      // 仅当配置值 ≤ 0 时兜底
        // 每消耗 1 层刀速乘的倍数：力 = 基准刀速 × (消耗层数 / 2)。改这里。
        private const float ForcePerLayerDivisor = 2f;
        /// <summary>
        /// Stay null until Init runs; the BaseRadius and BaseStrength getters then fall back to the
        /// defaults.
        /// </summary>
        private static ConfigEntry<float> _radiusCfg;
        private static ConfigEntry<float> _strengthCfg;
        private static ManualLogSource _log;
        /// <summary>
        /// Process-wide counter for the OnEnter diagnostic log, capped at DiagnosticCount, so at
        /// most five such lines are written in total.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 5;
        private static readonly FieldInfo OuterField = AccessTools.Field(typeof(EntityState), "outer");

        /// <summary>
        /// Stores the logger and binds both float entries; until this runs, Log writes nothing.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _radiusCfg = config.Bind(TornadoSection, RadiusKey, DefaultRadius,
                "旋转时吸附敌人的半径（米）。（激光旋风按其投接次数取 1/3、2/3、1... 倍）");
            _strengthCfg = config.Bind(TornadoSection, StrengthKey, DefaultStrength,
                "吸附力度：每秒把敌人往角色方向拉近的速度（米/秒）。（激光旋风按投接次数取倍数）");
        }

        private static float BaseRadius
        {
            // Example: a configured radius of 0 or -3 yields 15, while 8 yields 8.
            get { return (_radiusCfg != null && _radiusCfg.Value > 0f) ? _radiusCfg.Value : DefaultRadius; }
        }

        private static float BaseStrength
        {
            get { return (_strengthCfg != null && _strengthCfg.Value > 0f) ? _strengthCfg.Value : DefaultStrength; }
        }

        internal static string Summary()
        {
            // Fixed descriptive text with no runtime values in it.
            return " [激光旋风:照搬侍僧月刃推击(TakeDamageForce,力=基准刀速×消耗层数/2,锁定初速防归零吸力丢失,只推人形,无封顶)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // 推击 runner 挂在 FlyOut / SlowDown 的 OnEnter 上，命中登记挂在 OnHitAuthority 上。
            PatchEnter(harmony, typeof(Cyclone.FlyOut), "FlyOut");
            // Each helper logs and skips its own target if the method is not found, so one missing
            // state does not block the others.
            PatchEnter(harmony, typeof(Cyclone.SlowDown), "SlowDown");
            PatchHit(harmony, typeof(Cyclone.FlyOut), "FlyOut");
            PatchHit(harmony, typeof(Cyclone.SlowDown), "SlowDown");

            // 收回（Return.OnEnter）时移除推击 runner。
            var retOnEnter = AccessTools.Method(typeof(Cyclone.Return), "OnEnter");
            // If Return.OnEnter cannot be found, the FlyOut and SlowDown patches already applied
            // stay in place, but nothing removes the runner on return.
            if (retOnEnter == null)
            {
                Log(LogLevel.Error, "激光旋风推击补丁失败：取不到 Return.OnEnter。");
                return;
            }
            harmony.Patch(retOnEnter, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(HuntressLaserCyclonePull), "ReturnOnEnterPostfix")));
            Log(LogLevel.Info, "补丁已挂载：Cyclone.Return.OnEnter <- Postfix（收回时移除推击）");
        }

        private static void PatchEnter(Harmony harmony, Type stateType, string label)
        {
            // AccessTools looks the method up by name on the given state type; FlyOut and SlowDown
            // both receive the same postfix.
            var m = AccessTools.Method(stateType, "OnEnter");
            if (m == null) { Log(LogLevel.Error, "激光旋风推击补丁失败：取不到 " + label + ".OnEnter。"); return; }
            harmony.Patch(m, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(HuntressLaserCyclonePull), "FlyStateOnEnterPostfix")));
            Log(LogLevel.Info, "补丁已挂载：Cyclone." + label + ".OnEnter <- Postfix（挂推击 runner）");
        }

        private static void PatchHit(Harmony harmony, Type stateType, string label)
        {
            var m = AccessTools.Method(stateType, "OnHitAuthority");
            if (m == null) { Log(LogLevel.Error, "激光旋风推击补丁失败：取不到 " + label + ".OnHitAuthority。"); return; }
            harmony.Patch(m, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(HuntressLaserCyclonePull), "OnHitPostfix")));
            Log(LogLevel.Info, "补丁已挂载：Cyclone." + label + ".OnHitAuthority <- Postfix（登记推击目标）");
        }

        /// <summary>FlyOut/SlowDown.OnEnter 后：挂推击 runner。</summary>
        public static void FlyStateOnEnterPostfix(EntityState __instance)
        {
            try
            {
                // Runs only where NetworkServer is active, and needs both the state's GameObject
                // and its ProjectileController.
                if (!NetworkServer.active || __instance == null) return;
                var go = GetGameObjectFromState(__instance);
                if (go == null) return;
                var projCtrl = GetProjectileController(__instance);
                if (projCtrl == null) return;

                var owner = projCtrl.owner;
                var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
                // Team falls back to TeamIndex.None when the owner is missing or has no
                // CharacterBody or TeamComponent.
                TeamIndex team = (ownerBody != null && ownerBody.teamComponent != null) ? ownerBody.teamComponent.teamIndex : TeamIndex.None;

                // The runner is reused when SlowDown follows FlyOut on the same object, so
                // registered targets and the locked base velocity carry over.
                var comp = go.GetComponent<AcolyteStyleRunner>();
                if (comp == null)
                {
                    comp = go.AddComponent<AcolyteStyleRunner>();
                    comp.log = _log;
                }
                // Example: combo 2 gives layersConsumed 3, which later scales the force by 3 / 2 =
                // 1.5.
                comp.projectileController = projCtrl;
                comp.team = team;
                // 消耗层数 = combo + 1
                comp.layersConsumed = projCtrl.combo + 1;
                // 力度以「进入旋转时的初速」为准：只在 FlyOut 锁一次基准速度，SlowDown 沿用这个基准。
                if (__instance is Cyclone.FlyOut)
                {
                    // Only a speed above 0.01 (squared magnitude above 0.0001) is locked;
                    // otherwise FixedUpdate locks the first nonzero velocity it sees.
                    var rbLocal = go.GetComponent<Rigidbody>();
                    if (rbLocal != null && rbLocal.velocity.sqrMagnitude > 0.0001f)
                    {
                        comp.baseBladeVelocity = rbLocal.velocity;
                        comp.hasBaseBladeVelocity = true;
                    }
                }
                // Re-enabled on every entry, including when an existing runner is reused.
                comp.active = true;

                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "激光旋风推击：弹体进入推击阶段，combo=" + projCtrl.combo +
                        "（消耗 " + comp.layersConsumed + " 层），力=刀速×" + (comp.layersConsumed / ForcePerLayerDivisor).ToString("0.##") + "。");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the game's own state transition
                // continues.
                Log(LogLevel.Warning, "激光旋风推击：挂 runner 异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// FlyOut/SlowDown.OnHitAuthority 后：把被命中的人形敌人加入推击集合。
        /// </summary>
        public static void OnHitPostfix(EntityState __instance, HurtBox hurtbox)
        {
            try
            {
                // A hit is recorded only if the FlyOut or SlowDown OnEnter postfix already
                // attached a runner to this projectile.
                if (!NetworkServer.active || hurtbox == null) return;
                var go = GetGameObjectFromState(__instance);
                if (go == null) return;
                var comp = go.GetComponent<AcolyteStyleRunner>();
                if (comp == null) return;

                var hc = hurtbox.healthComponent;
                // Without a HealthComponent and its body there is no hull classification to check,
                // so the hit is ignored.
                if (hc == null || hc.body == null) return;
                // 只推「人形」：HullClassification = Human 才登记
                if (hc.body.hullClassification != HullClassification.Human) return;

                // 登记为推击目标；FixedUpdate 对集合里每个敌人施加推力
                comp.RegisterPushTarget(hc);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "激光旋风推击：命中登记异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Return.OnEnter 时移除推击 runner——收回时不再推。
        /// </summary>
        public static void ReturnOnEnterPostfix(EntityState __instance)
        {
            try
            {
                // The runner is marked inactive and emptied before Destroy; Unity defers Destroy
                // until the end of the frame, so the flag stops any FixedUpdate that runs before
                // then.
                if (__instance == null) return;
                var go = GetGameObjectFromState(__instance);
                if (go == null) return;
                var comp = go.GetComponent<AcolyteStyleRunner>();
                if (comp != null)
                {
                    comp.active = false;
                    comp.ClearTargets();
                    UnityEngine.Object.Destroy(comp);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "激光旋风推击：收回时清理异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // 工具：反射取 gameObject（沿继承链找属性或字段）
        // ------------------------------------------------------------------
        internal static GameObject GetGameObjectFromState(object state)
        {
            // Walks from the runtime type up through each base type, trying a public or non-public
            // instance property named gameObject and then a field with that name, and returns the
            // first non-null GameObject.
            if (state == null) return null;
            try
            {
                Type t = state.GetType();
                while (t != null)
                {
                    var prop = t.GetProperty("gameObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (prop != null)
                    {
                        var value = prop.GetValue(state, null) as GameObject;
                        if (value != null) return value;
                    }
                    var field = t.GetField("gameObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        var value = field.GetValue(state) as GameObject;
                        if (value != null) return value;
                    }
                    // Members that exist but hold null do not end the search; lookup continues on
                    // the base type.
                    t = t.BaseType;
                }
            }
            catch { }
            // Reached when no level of the hierarchy yields a GameObject, or when a reflection
            // call throws and the empty catch swallows it.
            return null;
        }

        /// <summary>
        /// 反射读 projectileController 字段/属性。
        /// </summary>
        private static ProjectileController GetProjectileController(object state)
        {
            // Same hierarchy walk as GetGameObjectFromState, looking for a member named
            // projectileController of type ProjectileController.
            if (state == null) return null;
            try
            {
                Type t = state.GetType();
                while (t != null)
                {
                    var prop = t.GetProperty("projectileController", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (prop != null)
                    {
                        var value = prop.GetValue(state, null) as ProjectileController;
                        if (value != null) return value;
                    }
                    var field = t.GetField("projectileController", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        var value = field.GetValue(state) as ProjectileController;
                        if (value != null) return value;
                    }
                    t = t.BaseType;
                }
            }
            catch { }
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            // Silent no-op until Init has stored a logger.
            if (_log != null) _log.Log(level, message);
        }

        // ==================================================================
        // 推击 runner —— 挂在激光旋风的刃 GameObject 上的组件。
        // FixedUpdate 里：
        //   ① 基准速度未锁定时取当前刚体速度并锁定；
        //   ② 力 = 基准速度 × (layersConsumed / 2)；
        //   ③ 对登记的每个敌人调原版 HealthComponent.TakeDamageForce。
        // 由 ReturnOnEnterPostfix 移除。FixedUpdate 内再判一次 active。
        // ==================================================================
        public sealed class AcolyteStyleRunner : MonoBehaviour
        {
            /// <summary>
            /// Checked each tick; once this reference becomes null, the runner destroys itself.
            /// </summary>
            public ProjectileController projectileController;  // 激光旋风的 ProjectileController
            public TeamIndex team;
            public ManualLogSource log;
            /// <summary>
            /// Default 1 gives a scale of 0.5 if OnEnter never overwrites it.
            /// </summary>
            public int layersConsumed = 1;                    // 本次消耗的层数（= combo + 1；进入时写入）
            public Vector3 baseBladeVelocity;                 // 锁定的基准刀速
            /// <summary>
            /// Once true, later ticks keep the locked velocity even when the rigidbody slows or
            /// stops.
            /// </summary>
            public bool hasBaseBladeVelocity;
            internal bool active = true;                       // Return.OnEnter 时置 false；本组件随后被移除
            /// <summary>
            /// Limits the runner's FixedUpdate summary log to a single line per runner.
            /// </summary>
            private bool _logged;
            // 推击目标 = 命中过的敌人
            private readonly HashSet<HealthComponent> _pushTargets = new HashSet<HealthComponent>();

            // 由 HuntressLaserCyclonePull.OnHitPostfix 调用
            internal void RegisterPushTarget(HealthComponent hc)
            {
                // Dead or null components are never added.
                if (hc == null || !hc.alive) return;
                _pushTargets.Add(hc);
            }

            // Return.OnEnter 时：清掉残留的推击目标
            internal void ClearTargets()
            {
                _pushTargets.Clear();
            }

            private void FixedUpdate()
            {
                try
                {
                    // Pushes stop as soon as active is cleared, even before the deferred Destroy
                    // takes effect.
                    if (!active || !NetworkServer.active) return;
                    if (projectileController == null) { UnityEngine.Object.Destroy(this); return; }
                    var rb = GetComponent<Rigidbody>();
                    if (rb == null) return;

                    // ① 基准速度尚未锁定时，取当前速度并锁定。
                    if (!hasBaseBladeVelocity)
                    {
                        // Fallback lock, for when OnEnter found no usable velocity.
                        Vector3 v0 = rb.velocity;
                        if (v0.sqrMagnitude > 0.0001f) { baseBladeVelocity = v0; hasBaseBladeVelocity = true; }
                    }
                    // Until a base velocity is locked, the live rigidbody velocity is used for
                    // that tick.
                    Vector3 bladeVel = hasBaseBladeVelocity ? baseBladeVelocity : rb.velocity;
                    if (bladeVel.sqrMagnitude < 0.0001f) return;  // 无明确速度 → 无推击（防止零力）

                    // ② 力度 = 刀速 × (本次消耗的层数 / 2)，方向 = 刀速方向。
                    float layerScale = layersConsumed / ForcePerLayerDivisor;
                    // Example: a base velocity of (0, 0, 40) with 3 layers gives a scale of 1.5
                    // and a force of (0, 0, 60), in the blade's direction.
                    Vector3 pushForce = bladeVel * layerScale;

                    // ③ 逐帧施加力；顺手清理已死/已销毁的登记，防止集合只增不减
                    List<HealthComponent> toClear = null;
                    // Dead entries are gathered in a separate list, because a HashSet cannot be
                    // modified while it is being enumerated.
                    foreach (var t in _pushTargets)
                    {
                        // Unity's overloaded null check also catches destroyed components, so
                        // those are pruned here as well.
                        if (t == null || !t.alive) { (toClear ?? (toClear = new List<HealthComponent>())).Add(t); continue; }

                        // Called every physics tick, so each registered target is pushed
                        // repeatedly for as long as it stays in the set and the runner is active.
                        ApplyPushForce(t, pushForce);
                    }
                    if (toClear != null) for (int i = 0; i < toClear.Count; i++) _pushTargets.Remove(toClear[i]);

                    // Written on the first tick that reaches this point, with the target count at
                    // that moment.
                    if (!_logged && log != null)
                    {
                        _logged = true;
                        log.Log(LogLevel.Info,
                            "激光旋风推击（照搬侍僧）：刀速 " + bladeVel.magnitude.ToString("0.#")
                            + " × (层数 " + layersConsumed + "/" + ForcePerLayerDivisor.ToString("0.#")
                            + ") = 力 " + pushForce.magnitude.ToString("0.#")
                            + "，当前推击目标 " + _pushTargets.Count + " 个。");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the tick ends pushing for this projectile by destroying the
                    // runner.
                    if (log != null) log.Log(LogLevel.Error, "激光旋风推击：runner 异常（已停止）—— " + ex.GetType().Name + " " + ex.Message);
                    UnityEngine.Object.Destroy(this);
                }
            }

            /// <summary>
            /// 通过原版 HealthComponent.TakeDamageForce 给目标施加推力：
            /// massIsOne / resetVelocity / disableAirControlUntilCollision / ignoreGroundStick 均为 true，force = 传入的力。
            /// </summary>
            private static void ApplyPushForce(HealthComponent healthComponent, Vector3 pushForce)
            {
                // Also guarded here, so the call does nothing off the server.
                if (!NetworkServer.active || healthComponent == null) return;
                // The force is applied through the game's own TakeDamageForce, with all four flags
                // set and the given vector.
                var forceInfo = PhysForceInfo.Create();
                forceInfo.massIsOne = true;
                forceInfo.resetVelocity = true;
                forceInfo.disableAirControlUntilCollision = true;
                forceInfo.ignoreGroundStick = true;
                forceInfo.force = pushForce;                       // 方向+强度
                healthComponent.TakeDamageForce(forceInfo);
            }

            /// <summary>
            /// Empties the target set whenever the runner is destroyed, whether from the Return
            /// postfix, a missing controller or an exception.
            /// </summary>
            private void OnDestroy()
            {
                _pushTargets.Clear();
            }
        }
    }
}
