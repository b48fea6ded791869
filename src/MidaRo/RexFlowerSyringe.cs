/*
 * Replaces the attack of the Proliferation flower turret with volleys of Rex's syringe bolts,
 * while Rex's own body keeps the original firing code. Init binds the three settings and caches
 * reflection handles for the FireSyringe statics, DamageTypeCombo.GenericPrimary and the two owner
 * components. Patch hooks the fire states and the spawn state, and its closing check reads the
 * caches that Init fills, so Init is expected to run first. Both prefixes pass the turret's
 * GameObject to RexFlowerSyringeRunner.Ensure. The internal helpers (interval math, volley
 * parameters, owner and Rex lookup, one-time logs) are exposed for other code to query, and all
 * state is static and shared by every turret.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Treebot.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MidaRo
{
    /// <summary>
    /// Rex's "Proliferation" Flower Turret (Flower) attack change.
    ///
    /// A Harmony prefix on the turret's firing state OnEnter
    /// (EntityStates.ProliferationFlowerTurret.FireShot / EntityStates.FireFlower2)
    /// suppresses the vanilla shot and attaches RexFlowerSyringeRunner to the turret,
    /// which fires volleys of Rex's Syringe ("命令：注射"). Rex's own body passes through
    /// the original code unchanged. A second prefix on FlowerTurretSpawnState.OnEnter
    /// attaches the runner as soon as the turret is placed.
    ///
    /// The volley parameters (bolt count, normal / final prefab, damage coefficient,
    /// force, yaw spread, base fire duration) are read by reflection from the statics of
    /// EntityStates.Treebot.Weapon.FireSyringe.
    ///
    /// Settings under [Proliferation]:
    ///   FlowerSyringeEnabled               (default true)  replace the Flower's attack
    ///   FlowerSyringeInterval              (default 1.2)   volley interval (s), ÷ attackSpeed
    ///   FlowerSyringeMaxTargetDistance     (default 60)    max target distance (m); 0/neg = unlimited
    /// </summary>
    internal static class RexFlowerSyringe
    {
        /// <summary>
        /// Both fire-state names go through the same prefix; either one may be absent at runtime,
        /// and Patch skips any it cannot resolve.
        /// </summary>
        private const string FlowerStateName = "EntityStates.ProliferationFlowerTurret.FireShot";
        private const string FlowerAltStateName = "EntityStates.FireFlower2";
        /// <summary>
        /// Hooking the spawn state lets a turret get its runner at placement instead of waiting for
        /// its first fire state.
        /// </summary>
        private const string FlowerSpawnStateName = "EntityStates.Treebot.ProliferationFlowerTurret.FlowerTurretSpawnState";
        private const string SyringeStateName = "EntityStates.Treebot.Weapon.FireSyringe";

        private const string TreebotBodyName = "TreebotBody";
        private const string Section = "Proliferation";

        /// <summary>
        /// These config entries stay null until Init binds them, and every getter below falls back
        /// to a hard-coded default in that case.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _maxTargetDistance;
        private static ManualLogSource _log;

        // EntityStates.Treebot.Weapon.FireSyringe reflection (public statics we read at volley time).
        private static Type _syringeStateType;
        /// <summary>
        /// Resolved once in Init. Any of them may be null if the field is missing, and TryGetVolley
        /// substitutes a default for each optional one.
        /// </summary>
        private static FieldInfo _fCount;
        private static FieldInfo _fNormalPrefab;
        private static FieldInfo _fFinalPrefab;
        private static FieldInfo _fDamageCoefficient;
        private static FieldInfo _fForce;
        private static FieldInfo _fYawSpread;
        private static FieldInfo _fBaseFireDuration;

        // DamageTypeCombo.GenericPrimary (public static).
        private static FieldInfo _fGenericPrimary;

        // RoR2.CharacterAI.AIOwnership / RoR2.MinionOwnership reflection (owner resolution).
        private static Type _aiOwnershipType;
        /// <summary>
        /// AIOwnership is read through a field and MinionOwnership through a property, which is why
        /// the two handles have different reflection types.
        /// </summary>
        private static FieldInfo _aiOwnerMasterField;
        private static Type _minionOwnershipType;
        private static PropertyInfo _minionOwnerMasterProp;

        /// <summary>
        /// One-shot flags: each guards a log message so that it appears at most once per process,
        /// not once per turret or per volley.
        /// </summary>
        private static bool _firstSuppressLogged;
        private static bool _firstVolleyLogged;
        private static bool _volleyMissingLogged;
        private static bool _outOfRangeLogged;

        internal static bool IsEnabled
        {
            // Reads as enabled when Init has not bound the entry, so the prefixes act by default.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Interval
        {
            get
            {
                // A zero or negative setting falls back to 1.2 s rather than producing a zero or
                // negative period.
                var v = _interval == null ? 1.2f : _interval.Value;
                return v > 0f ? v : 1.2f;
            }
        }

        /// <summary>Farthest distance (m) a Flower will shoot; positive infinity = unlimited.</summary>
        internal static float MaxTargetDistance
        {
            get
            {
                // Non-positive input maps to infinity: a setting of 0 yields PositiveInfinity, and
                // Summary then prints the unlimited-range text.
                var v = _maxTargetDistance == null ? 60f : _maxTargetDistance.Value;
                return v > 0f ? v : float.PositiveInfinity;
            }
        }

        /// <summary>
        /// Must run before Patch. It binds the config entries and fills every reflection cache that
        /// the volley and owner helpers read later.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "FlowerSyringeEnabled", true, "是否把「增殖生长」衍生体的原版攻击替换成雷克斯的「命令：注射」三连发。\nfalse = 完全保持原版。");
            _interval = config.Bind(Section, "FlowerSyringeInterval", 1.2f, "衍生体每轮三连发的基础间隔（秒）。实际间隔 = 这个值 ÷ 雷克斯的攻击速度，\n所以攻击速度越高射得越快。默认 1.2 秒。");
            _maxTargetDistance = config.Bind(Section, "FlowerSyringeMaxTargetDistance", 60f, "衍生体只会向距离自己 ≤ 这个值（米）的目标发射「命令：注射」；超出范围不开火。\n填 0 或负数 = 不限制。默认 60 米。");

            // If the FireSyringe type cannot be found, all seven field handles stay null and
            // TryGetVolley returns false until they are available.
            _syringeStateType = AccessTools.TypeByName(SyringeStateName);
            if (_syringeStateType != null)
            {
                _fCount = AccessTools.Field(_syringeStateType, "projectileCount");
                _fNormalPrefab = AccessTools.Field(_syringeStateType, "projectilePrefab");
                _fFinalPrefab = AccessTools.Field(_syringeStateType, "finalProjectilePrefab");
                _fDamageCoefficient = AccessTools.Field(_syringeStateType, "damageCoefficient");
                _fForce = AccessTools.Field(_syringeStateType, "force");
                _fYawSpread = AccessTools.Field(_syringeStateType, "totalYawSpread");
                _fBaseFireDuration = AccessTools.Field(_syringeStateType, "baseFireDuration");
            }
            // Resolved independently of FireSyringe; GenericPrimaryOverride returns null when this
            // lookup fails.
            _fGenericPrimary = AccessTools.Field(typeof(DamageTypeCombo), "GenericPrimary");

            // Each ownership type is looked up by name, and its member is only queried when the
            // type itself exists.
            _aiOwnershipType = AccessTools.TypeByName("RoR2.CharacterAI.AIOwnership");
            if (_aiOwnershipType != null)
                _aiOwnerMasterField = AccessTools.Field(_aiOwnershipType, "ownerMaster");
            _minionOwnershipType = AccessTools.TypeByName("RoR2.MinionOwnership");
            if (_minionOwnershipType != null)
                _minionOwnerMasterProp = AccessTools.Property(_minionOwnershipType, "ownerMaster");
        }

        /// <summary>
        /// Builds a one-line status string from the current settings, e.g. interval 1.2 and
        /// distance 60 give the "每 1.2s…" text with "目标 ≤ 60m".
        /// </summary>
        internal static string Summary()
        {
            if (!IsEnabled) return " [衍生体:原版未改动]";
            string cap = float.IsPositiveInfinity(MaxTargetDistance) ? "目标不限距离" : "目标 ≤ " + MaxTargetDistance.ToString("0.##") + "m";
            return " [衍生体:每 " + Interval.ToString("0.##") + "s÷攻速 依次发射雷克斯注射三连发，" + cap + "]";
        }

        internal static void Patch(Harmony harmony)
        {
            // The same prefix method is attached to each fire state that resolves; a missing one
            // produces a warning and the loop continues.
            string[] stateNames = { FlowerStateName, FlowerAltStateName };
            for (int i = 0; i < stateNames.Length; i++)
            {
                Type stateType = AccessTools.TypeByName(stateNames[i]);
                MethodInfo onEnter = stateType != null ? AccessTools.Method(stateType, "OnEnter") : null;
                if (onEnter == null) { LogWarning("衍生体注射补丁失败：找不到 " + stateNames[i] + ".OnEnter。"); continue; }
                harmony.Patch(onEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(RexFlowerSyringe), "FlowerFireOnEnterPrefix")));
                LogInfo("补丁已挂载：" + stateNames[i] + ".OnEnter <- FlowerFireOnEnterPrefix()（掐掉衍生体原版射弹 / 射线，改由定时器发射三连发；雷克斯本人放行）");
            }

            // The spawn hook is optional: if the type or its OnEnter is missing, nothing is logged
            // and only the fire-state prefix attaches runners.
            Type spawnStateType = AccessTools.TypeByName(FlowerSpawnStateName);
            MethodInfo spawnOnEnter = spawnStateType != null ? AccessTools.Method(spawnStateType, "OnEnter") : null;
            if (spawnOnEnter != null)
            {
                harmony.Patch(spawnOnEnter, prefix: new HarmonyMethod(AccessTools.Method(typeof(RexFlowerSyringe), "FlowerSpawnEnsurePrefix")));
                LogInfo("补丁已挂载：" + FlowerSpawnStateName + ".OnEnter <- FlowerSpawnEnsurePrefix()（放置时挂上定时器，不改动原状态）");
            }

            // Validate the FireSyringe reflection cache at boot, so a vanilla rename
            // surfaces in the log immediately rather than at the first shot.
            if (_syringeStateType == null || _fNormalPrefab == null || _fCount == null)
                LogWarning("衍生体注射：取不到 EntityStates.Treebot.Weapon.FireSyringe 的静态字段，三连发会等字段可用后才发射。");
        }

        /// <summary>
        /// Prefix on FlowerTurretSpawnState.OnEnter, which runs when the turret gets
        /// placed: attaches the runner right away; the state itself runs unchanged.
        /// </summary>
        private static void FlowerSpawnEnsurePrefix(EntityState __instance)
        {
            // A void prefix never blocks the original, so the spawn state always runs its own
            // OnEnter after this.
            if (!IsEnabled) return;
            if (__instance == null || __instance.outer == null) return;
            try
            {
                // Exceptions are caught so that a failure to attach the runner cannot break turret
                // placement.
                RexFlowerSyringeRunner.Ensure(__instance.outer.gameObject);
            }
            catch (Exception ex)
            {
                LogWarning("衍生体注射：放置时挂定时器异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on FireShot.OnEnter / FireFlower2.OnEnter. Unless the host is Rex itself,
        /// attach the syringe runner and suppress the vanilla bolt/ray; Rex's own body
        /// keeps the original code path.
        /// </summary>
        private static bool FlowerFireOnEnterPrefix(EntityState __instance)
        {
            // When disabled, returning true lets the vanilla OnEnter run unchanged.
            if (!IsEnabled) return true;
            try
            {
                if (__instance == null || __instance.outer == null) return true;
                GameObject host = __instance.outer.gameObject;
                // Rex's own body runs these same state classes, so it must return true here to
                // keep its original attack.
                if (IsTreebotHost(host)) return true;

                RexFlowerSyringeRunner.Ensure(host);
                if (!_firstSuppressLogged)
                {
                    _firstSuppressLogged = true;
                    LogInfo("衍生体注射：已停用「增殖生长」衍生体的原版攻击（开火状态不再发射子弹 / 射线）。");
                }
            }
            catch (Exception ex)
            {
                LogWarning("衍生体注射：挂载定时器异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            // Returning false skips the vanilla OnEnter for every non-Rex host that gets past the
            // checks above, so no vanilla bolt or ray is fired.
            return false;
        }

        internal static bool IsTreebotHost(GameObject host)
        {
            if (host == null) return false;
            CharacterBody body = host.GetComponent<CharacterBody>();
            if (body == null) return false;
            // The body index is looked up by name on every call; a result of None means no body
            // ever matches.
            BodyIndex rex = BodyCatalog.FindBodyIndex(TreebotBodyName);
            return rex != BodyIndex.None && body.bodyIndex == rex;
        }

        /// <summary>Volley interval (s) for this body's attack speed (FlowerSyringeInterval ÷ attackSpeed, floor 0.05 s).</summary>
        internal static float IntervalFor(CharacterBody owner)
        {
            // A missing owner counts as attack speed 1. Speeds below 0.1 are raised to 0.1, e.g.
            // interval 1.2 at speed 2 gives 0.6 s, and at speed 0.05 gives 1.2 / 0.1 = 12 s.
            float attackSpeed = owner != null ? owner.attackSpeed : 1f;
            if (attackSpeed < 0.1f) attackSpeed = 0.1f;
            return Mathf.Max(0.05f, Interval / attackSpeed);
        }

        /// <summary>
        /// Gap (s) between consecutive bolts of one volley: FireSyringe's baseFireDuration
        /// (0.3 s if unavailable) ÷ attack speed ÷ bolt count, clamped to 0.02–0.5 s.
        /// </summary>
        internal static float ShotIntervalFor(CharacterBody owner, int count)
        {
            float baseDuration = 0.3f;
            if (_fBaseFireDuration != null)
            {
                try
                {
                    // A read failure or a non-positive value keeps the 0.3 s fallback.
                    float v = Convert.ToSingle(_fBaseFireDuration.GetValue(null));
                    if (v > 0f) baseDuration = v;
                }
                catch (Exception) { }
            }
            float attackSpeed = owner != null ? owner.attackSpeed : 1f;
            if (attackSpeed < 0.1f) attackSpeed = 0.1f;
            // The duration is spread across the bolts, e.g. 0.3 / 1 / 3 = 0.1 s; at attack speed
            // 10 it is 0.01 s, which clamps up to 0.02 s. A count of 0 is treated as 1.
            return Mathf.Clamp(baseDuration / attackSpeed / Mathf.Max(1, count), 0.02f, 0.5f);
        }

        /// <summary>
        /// DamageTypeCombo.GenericPrimary read by reflection. Null when the static cannot
        /// be resolved.
        /// </summary>
        internal static DamageTypeCombo? GenericPrimaryOverride()
        {
            // Read fresh on every call rather than cached, so the value reflects the static at
            // call time.
            if (_fGenericPrimary == null) return null;
            try
            {
                object v = _fGenericPrimary.GetValue(null);
                // Any value that is not a boxed DamageTypeCombo falls through to null. The log
                // flag is shared with TryGetVolley, so only one of their warnings is ever written.
                if (v is DamageTypeCombo) return (DamageTypeCombo)v;
            }
            catch (Exception ex)
            {
                if (!_volleyMissingLogged)
                {
                    _volleyMissingLogged = true;
                    LogWarning("衍生体注射：读取 GenericPrimary 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>Resolve count / projectile prefabs / damage / force / yaw spread from EntityStates.Treebot.Weapon.FireSyringe's statics.</summary>
        internal static bool TryGetVolley(out int count, out GameObject normal, out GameObject final, out float damageCoefficient, out float force, out float yawSpread)
        {
            count = 0;
            normal = null;
            final = null;
            damageCoefficient = 0f;
            force = 0f;
            yawSpread = 0f;
            // The out values are zeroed first, so callers see defined values even when this
            // returns false.
            if (_syringeStateType == null || _fNormalPrefab == null) return false;
            try
            {
                normal = _fNormalPrefab.GetValue(null) as GameObject;
                // Only the normal prefab is required; the final prefab may stay null if its field
                // is missing or empty.
                if (normal == null) return false;
                final = _fFinalPrefab != null ? _fFinalPrefab.GetValue(null) as GameObject : null;
                // Count defaults to 3 when the field is missing and is also forced to 3 below when
                // the read gives 0 or less. Damage coefficient defaults to 1, force and yaw spread
                // to 0.
                count = _fCount != null ? Convert.ToInt32(_fCount.GetValue(null)) : 3;
                damageCoefficient = _fDamageCoefficient != null ? Convert.ToSingle(_fDamageCoefficient.GetValue(null)) : 1f;
                force = _fForce != null ? Convert.ToSingle(_fForce.GetValue(null)) : 0f;
                yawSpread = _fYawSpread != null ? Convert.ToSingle(_fYawSpread.GetValue(null)) : 0f;
                if (count <= 0) count = 3;
                return true;
            }
            catch (Exception ex)
            {
                if (!_volleyMissingLogged)
                {
                    _volleyMissingLogged = true;
                    LogWarning("衍生体注射：读取 M1 参数异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// The body of the master's owner: RoR2.CharacterAI.AIOwnership.ownerMaster first,
        /// then MinionOwnership.ownerMaster. Null if neither yields another master's body.
        /// </summary>
        internal static GameObject OwnerBodyObjectFrom(CharacterMaster master)
        {
            if (master == null) return null;
            // AIOwnership is tried first; MinionOwnership is consulted only when the first path
            // yields no body.
            if (_aiOwnershipType != null && _aiOwnerMasterField != null)
            {
                Component ai = master.GetComponent(_aiOwnershipType);
                if (ai != null)
                {
                    CharacterMaster owner = _aiOwnerMasterField.GetValue(ai) as CharacterMaster;
                    // An ownership that points back at the master itself is ignored, so a master
                    // is never resolved as its own owner.
                    if (owner != null && owner != master)
                    {
                        GameObject body = owner.GetBodyObject();
                        if (body != null) return body;
                    }
                }
            }
            // Also reached when an AI owner exists but currently has no spawned body.
            if (_minionOwnershipType != null && _minionOwnerMasterProp != null)
            {
                Component own = master.GetComponent(_minionOwnershipType);
                if (own != null)
                {
                    CharacterMaster owner = _minionOwnerMasterProp.GetValue(own, null) as CharacterMaster;
                    if (owner != null && owner != master)
                    {
                        GameObject body = owner.GetBodyObject();
                        if (body != null) return body;
                    }
                }
            }
            return null;
        }

        /// <summary>First Rex body in the world's CharacterBody instance list, or null if none is around.</summary>
        internal static GameObject FindTreebotBodyObject()
        {
            // Returns the first match in list order regardless of team or alive state, so with
            // several Rex bodies present the choice depends on the order of that list.
            BodyIndex rex = BodyCatalog.FindBodyIndex(TreebotBodyName);
            if (rex == BodyIndex.None) return null;
            IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return null;
            // Iterates over the live list without copying; the caller receives a GameObject, not
            // the CharacterBody.
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody candidate = bodies[i];
                if (candidate != null && candidate.bodyIndex == rex)
                    return candidate.gameObject;
            }
            return null;
        }

        internal static void LogFirstOutOfRange(float maxDistance, float actualDistance)
        {
            // Logs only the first out-of-range case; later skipped volleys are silent.
            if (_outOfRangeLogged) return;
            _outOfRangeLogged = true;
            LogInfo("衍生体注射射程限制生效：目标距离 " + actualDistance.ToString("0.#") + "m > " + maxDistance.ToString("0.#") + "m，本轮不发射（只打距离衍生体 ≤ " + maxDistance.ToString("0.#") + "m 的目标）。");
        }

        internal static void LogFirstVolley(int count, float attackSpeed, float shotInterval)
        {
            if (_firstVolleyLogged) return;
            _firstVolleyLogged = true;
            // Uses the same formula as IntervalFor but on the passed attack speed, e.g. 1.2 /
            // max(0.1, 1.5) = 0.8 s.
            float every = Mathf.Max(0.05f, Interval / Mathf.Max(0.1f, attackSpeed));
            LogInfo("衍生体注射已生效 —— 每轮 " + count + " 枚「命令：注射」由雷克斯发射，从左到右每 " + shotInterval.ToString("0.###") + "s 一发；轮间隔 " + Interval.ToString("0.##") + "s ÷ 攻速 " + attackSpeed.ToString("0.##") + " = " + every.ToString("0.##") + "s。射弹 owner = 雷克斯（物品 / buff / 仇恨全归雷克斯），不经过 FireSyringe.FixedUpdate，因此不会推开雷克斯。");
        }

        /// <summary>
        /// Both log helpers do nothing until Init has supplied a log source.
        /// </summary>
        internal static void LogInfo(string message) { if (_log != null) _log.Log(LogLevel.Info, message); }
        internal static void LogWarning(string message) { if (_log != null) _log.Log(LogLevel.Warning, message); }
    }
}
