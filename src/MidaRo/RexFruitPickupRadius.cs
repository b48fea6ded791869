/*
 * Enlarges the pickup detection sphere of healing fruit dropped by fruited enemies by a configured
 * multiplier. Init binds the multiplier, Patch installs a Harmony prefix on
 * GravitatePickup.FixedUpdate, and that prefix then runs on every physics step for each
 * gravitating pickup. For fruit pickups only, it records the collider's first-seen radius per
 * instance in a weak table and sets the radius to that base times the multiplier, so repeated
 * steps never compound. Init should run before Patch, since Patch reads the multiplier for its log
 * line.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using RoR2;

using UnityEngine;

using EntityStates;

namespace MidaRo {
    /// <summary>
    /// 「结果」的治疗果实吸附距离：敌人死亡掉落的果实会自动飞向附近的友军。
    /// 这个补丁在 RoR2.GravitatePickup.FixedUpdate 之前，把果实上 SphereCollider 的半径
    /// 设为原版半径 × 配置倍率（默认 4 倍）。原版半径按果实对象记录一次，之后始终以它为基准。
    /// </summary>
    public static class RexFruitPickupRadius {
        private const string Section = "Fruiting";

        private static ManualLogSource _log;
        private static ConfigEntry<float> _multiplier;
        private static MethodInfo _fixedUpdate;
        private static bool _patched;
        /// <summary>
        /// One-shot flag shared by the first-radius info line and the exception warning, so
        /// whichever happens first is the only one of them ever logged.
        /// </summary>
        private static bool _logged;

        public static void Init(ConfigFile config, ManualLogSource log) {
            _log = log;
            _multiplier = config.Bind(Section, "FruitPickupRadiusMultiplier", 4f,
                "「结果」敌人死亡掉落的治疗果实，自动吸附友军的检测半径倍率。\n" +
                "4 = 原版 6 米 → 24 米；1 = 原版。");
        }

        public static string Summary() {
            // Falls back to the default of 4 when Init has not run; the "0.##" format prints 4 as
            // "4" and 2.5 as "2.5".
            return " [治疗果实吸附半径 ×" + (_multiplier == null ? 4f : _multiplier.Value).ToString("0.##") + "]";
        }

        public static void Patch(Harmony harmony) {
            // AccessTools finds the method even though it is not public; a null result means
            // nothing gets patched and IsPatched stays false.
            _fixedUpdate = AccessTools.Method(typeof(GravitatePickup), "FixedUpdate");
            if (_fixedUpdate == null) {
                Log(LogLevel.Error, "治疗果实吸附半径补丁失败：取不到 GravitatePickup.FixedUpdate。");
                return;
            }
            try {
                harmony.Patch(_fixedUpdate, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(RexFruitPickupRadius), nameof(FixedUpdatePrefix))));
                // Set only after Harmony accepted the prefix, so IsPatched reports real success.
                _patched = true;
                Log(LogLevel.Info, "补丁已挂载：GravitatePickup.FixedUpdate <- FixedUpdatePrefix（治疗果实吸附半径 ×"
                    + _multiplier.Value.ToString("0.##") + "）");
            } catch (Exception ex) {
                Log(LogLevel.Error, "治疗果实吸附半径补丁异常：" + ex.Message);
            }
        }

        public static bool IsPatched { get { return _patched; } }

        // 原版吸附半径记录：按果实对象保存，对象回收时随 ConditionalWeakTable 一起释放。
        // 第一次见到这个果实时记下当时的半径，之后始终拿它当基准去乘倍率，不会越乘越大。
        private static readonly ConditionalWeakTable<GravitatePickup, StrongBox<float>> _originalRadii =
            new ConditionalWeakTable<GravitatePickup, StrongBox<float>>();

        /// <summary>
        /// Harmony supplies the pickup being updated as __instance; the prefix returns void, so the
        /// original FixedUpdate always runs afterwards with the adjusted radius.
        /// </summary>
        private static void FixedUpdatePrefix(GravitatePickup __instance) {
            if (__instance == null || _multiplier == null) {
                return;
            }
            try {
                float multiplier = _multiplier.Value;
                // A multiplier of 1, within float tolerance, means vanilla and zero or negative
                // values are ignored rather than shrinking or inverting the collider.
                if (multiplier <= 0f || Mathf.Approximately(multiplier, 1f)) {
                    return; // 非法倍率或原版值：什么都不动
                }
                if (!IsTreebotFruit(__instance)) {
                    return; // 只动「结果」的治疗果实
                }
                SphereCollider collider = __instance.GetComponent<SphereCollider>();
                if (collider == null) {
                    return;
                }
                // The first call for a pickup creates a box holding 0, and that zero is what marks
                // a fruit whose radius has not been recorded yet.
                StrongBox<float> original = _originalRadii.GetOrCreateValue(__instance);
                if (original.Value <= 0f) {
                    // Captured before this prefix has ever written to this collider, so it is the
                    // unmodified radius; for example, 6 with multiplier 4 gives a target of 24.
                    original.Value = collider.radius;
                    if (!_logged) {
                        _logged = true;
                        Log(LogLevel.Info, "治疗果实吸附半径：原版 " + original.Value.ToString("0.##")
                            + " → " + (original.Value * multiplier).ToString("0.##")
                            + "（×" + multiplier.ToString("0.##") + "）");
                    }
                }
                float targetRadius = original.Value * multiplier;
                // Writing only when the value differs avoids touching the collider on every
                // physics step once it already sits at the target.
                if (!Mathf.Approximately(collider.radius, targetRadius)) {
                    collider.radius = targetRadius;
                }
            } catch (Exception ex) {
                // Errors are swallowed so one failing pickup never breaks the game's update loop;
                // only the first one is reported.
                if (!_logged) {
                    _logged = true;
                    Log(LogLevel.Warning, "治疗果实吸附半径改写异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 只认「结果」掉落的治疗果实：顶层物体名字以 TreebotFruitPack 开头。
        /// </summary>
        private static bool IsTreebotFruit(GravitatePickup pickup) {
            // transform.root is the topmost ancestor, so the name check works on the fruit's top
            // object even when the GravitatePickup sits on a child.
            Transform root = pickup.transform.root;
            if (root == null) {
                return false;
            }
            // An ordinal prefix match also accepts spawned copies whose names carry a suffix such
            // as "(Clone)".
            return root.name.StartsWith("TreebotFruitPack", StringComparison.Ordinal);
        }

        private static void Log(LogLevel level, string message) {
            if (_log != null) {
                _log.Log(level, message);
            }
        }
    }
}
