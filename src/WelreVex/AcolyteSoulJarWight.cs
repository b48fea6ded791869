/*
 * Makes the Acolyte soul jar projectile deal no damage and, on detonation, spawn one wight and
 * fire on-kill effects. A postfix on AimSoulJar.ModifyProjectile remembers the fired prefab,
 * zeroes its damage and clears the HauntOnHit bit; IsSoulJar later recognizes the projectile by
 * that prefab or by name. A server-only prefix/postfix pair on ProjectileExplosion.DetonateServer
 * zeroes the blast coefficient and DoT flag before detonation, then restores them through the
 * RestoreState value Harmony hands from prefix to postfix. The postfix also spawns a wight
 * launcher and builds a death report on a hidden DeathProjectile instance, so GlobalEventManager
 * runs its on-kill procs. Reflection lookups are done once in Patch and cached in static fields.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace WelreVex
{
    /// <summary>
    /// 侍僧「灵魂瓮（AimSoulJar）」的修改：
    ///   A. 补丁 AimSoulJar.ModifyProjectile：记下射弹 prefab，把 FireProjectileInfo.damage 置 0，
    ///      并清掉 damageTypeOverride 里的 HauntOnHit 标志。
    ///   B. 补丁 ProjectileExplosion.DetonateServer（仅服务器）：
    ///        前置（Prefix）——临时把 blastDamageCoefficient 置 0、applyDot 置 false，
    ///          清掉 ProjectileDamage.damageType 里的 HauntOnHit 标志并把伤害置 0；
    ///        后置（Postfix）——恢复上述两个字段，在爆炸位置（略提升）生成一发追踪怨灵，
    ///          并借一个隐藏的 DeathProjectile 代理触发一次击杀效果（TriggerCharacterDeathProc）。
    /// 诊断日志最多 5 条，不刷屏。
    /// </summary>
    internal static class AcolyteSoulJarWight
    {
        private const string SoulJarProjectileName = "SoulJarProjectile";
        /// <summary>DamageTypeExtended.HauntOnHit = 1 &lt;&lt; 12（恶鬼附体）。</summary>
        private const int HauntOnHitBit = 1 << 12;

        private static ManualLogSource _log;
        /// <summary>
        /// Overwritten on every throw, so the last fired prefab wins. While it is still null,
        /// IsSoulJar relies on the name match alone.
        /// </summary>
        private static GameObject _soulJarPrefab;
        private static bool _logged;
        private static bool _loggedEffect;
        /// <summary>
        /// One counter is shared by all three catch blocks. After five warnings in total, later
        /// exceptions are swallowed silently.
        /// </summary>
        private static int _diagCount;
        private const int DiagnosticCount = 5;
        private static Type _commonAssetsType;
        private static FieldInfo _wightLauncherField;
        /// <summary>
        /// Filled lazily by SpawnWight on the first successful read of the static wightLauncher
        /// field.
        /// </summary>
        private static GameObject _wightLauncherPrefab;
        private static FieldInfo _controllerField;
        private static FieldInfo _damageField;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [灵魂瓮:爆炸伤害/纠缠去除,爆处放追踪怨灵+一次击杀效果(隐藏请原谅我可见代理)]";
        }

        internal static void Patch(Harmony harmony)
        {
            Type aimType = AccessTools.TypeByName("EntityStates.Acolyte.AimSoulJar");
            MethodInfo modify = aimType != null
                ? AccessTools.Method(aimType, "ModifyProjectile")
                : null;
            MethodInfo detonate = AccessTools.Method(typeof(ProjectileExplosion), "DetonateServer");
            // Nested types are addressed with '+'. If that lookup fails, the loop scans the
            // assembly for a nested CommonAssets type that has a wightLauncher field.
            _commonAssetsType = AccessTools.TypeByName("GlobalEventManager+CommonAssets");
            if (_commonAssetsType == null)
            {
                foreach (var t in typeof(GlobalEventManager).Assembly.GetTypes())
                {
                    if (t.Name == "CommonAssets" && t.IsNested
                        && AccessTools.Field(t, "wightLauncher") != null)
                    {
                        _commonAssetsType = t;
                        break;
                    }
                }
            }
            _wightLauncherField = _commonAssetsType != null
                ? AccessTools.Field(_commonAssetsType, "wightLauncher")
                : null;
            _controllerField = AccessTools.Field(typeof(ProjectileExplosion), "projectileController");
            _damageField = AccessTools.Field(typeof(ProjectileExplosion), "projectileDamage");
            // Both hook targets are required; if either is missing, neither is patched. A missing
            // wightLauncher field, by contrast, only disables the wight spawn.
            if (modify == null || detonate == null)
            {
                Log(LogLevel.Error, "灵魂瓮补丁失败：取不到 AimSoulJar.ModifyProjectile / ProjectileExplosion.DetonateServer。");
                return;
            }
            if (_wightLauncherField == null)
            {
                Log(LogLevel.Warning, "灵魂瓮：取不到 CommonAssets.wightLauncher，怨灵不会生成（击杀效果仍生效）。");
            }
            // Each patch has its own try block, so a failure attaching the first does not stop the
            // second from being attempted.
            try
            {
                harmony.Patch(modify, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(AcolyteSoulJarWight), "ModifyProjectilePostfix")));
                Log(LogLevel.Info, "补丁已挂载：" + aimType.Name + ".ModifyProjectile <- 记住灵魂瓮射弹。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "灵魂瓮射弹识别补丁挂载异常 —— " + e.GetType().Name + " " + e.Message);
            }
            try
            {
                harmony.Patch(detonate,
                    prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(AcolyteSoulJarWight), "DetonatePrefix")),
                    postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(AcolyteSoulJarWight), "DetonatePostfix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileExplosion.DetonateServer <- 灵魂瓮去伤害/纠缠 + 生成怨灵与击杀效果。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "灵魂瓮爆炸补丁挂载异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        public static void ModifyProjectilePostfix(
            ref FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                // With no prefab nothing is remembered and the damage is left unchanged.
                if (fireProjectileInfo.projectilePrefab == null) return;
                _soulJarPrefab = fireProjectileInfo.projectilePrefab;
                fireProjectileInfo.damage = 0f;
                // The flag is cleared here only when an override is present. The detonation prefix
                // clears the bit again on the ProjectileDamage component.
                if (fireProjectileInfo.damageTypeOverride.HasValue)
                {
                    DamageTypeCombo dt = fireProjectileInfo.damageTypeOverride.Value;
                    int ext = (int)dt.damageTypeExtended;
                    if ((ext & HauntOnHitBit) != 0)
                    {
                        dt.damageTypeExtended = (DamageTypeExtended)(ext & ~HauntOnHitBit);
                        fireProjectileInfo.damageTypeOverride = dt;
                    }
                }
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info,
                        "灵魂瓮：已记下射弹 prefab「" + fireProjectileInfo.projectilePrefab.name
                        + "」，爆炸伤害改为 0、清 HauntOnHit，爆处生成追踪怨灵 + 一次击杀效果。");
                }
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "灵魂瓮射弹识别异常（已忽略）—— "
                        + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static bool IsSoulJar(ProjectileExplosion explosion)
        {
            if (explosion == null) return false;
            ProjectileController ctrl = _controllerField != null
                ? _controllerField.GetValue(explosion) as ProjectileController
                : null;
            if (ctrl == null) return false;
            // The explosion belongs to a spawned instance. Its registered prefab is therefore
            // fetched through the catalog index, so it can be compared by reference with the
            // remembered prefab.
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(ctrl.catalogIndex);
            if (prefab == null) return false;
            if (_soulJarPrefab != null && object.ReferenceEquals(prefab, _soulJarPrefab)) return true;
            // Case-insensitive fallback, used when no prefab has been remembered yet or the
            // references differ.
            return string.Equals(prefab.name, SoulJarProjectileName, StringComparison.OrdinalIgnoreCase);
        }

        public static void DetonatePrefix(ProjectileExplosion __instance, ref RestoreState __state)
        {
            // Cleared first, so the postfix restores nothing when this prefix returns early.
            __state.valid = false;
            try
            {
                if (__instance == null || !NetworkServer.active) return;
                if (!IsSoulJar(__instance)) return;
                __state.explosion = __instance;
                __state.blastDamageCoefficient = __instance.blastDamageCoefficient;
                __state.applyDot = __instance.applyDot;
                // Marked valid before any field is changed. If a later step throws, the postfix
                // still restores the captured values.
                __state.valid = true;
                __instance.blastDamageCoefficient = 0f;
                __instance.applyDot = false;
                // Unlike the two fields above, the damage and flag changes made to
                // ProjectileDamage are not restored by the postfix.
                ProjectileDamage pd = _damageField != null
                    ? _damageField.GetValue(__instance) as ProjectileDamage
                    : null;
                if (pd != null)
                {
                    DamageTypeCombo dt = pd.damageType;
                    int ext = (int)dt.damageTypeExtended;
                    if ((ext & HauntOnHitBit) != 0)
                    {
                        dt.damageTypeExtended = (DamageTypeExtended)(ext & ~HauntOnHitBit);
                        pd.damageType = dt;
                    }
                    pd.damage = 0f;
                }
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "灵魂瓮爆炸前置异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        public static void DetonatePostfix(ProjectileExplosion __instance, RestoreState __state)
        {
            try
            {
                // The restore happens before the server and soul jar checks and uses the instance
                // captured by the prefix.
                if (__state.valid && __state.explosion != null)
                {
                    __state.explosion.blastDamageCoefficient = __state.blastDamageCoefficient;
                    __state.explosion.applyDot = __state.applyDot;
                }
                if (__instance == null || !NetworkServer.active) return;
                // Soul jar detection is evaluated again here instead of trusting __state.valid.
                // This means the spawn and procs do not depend on the prefix having succeeded.
                if (!IsSoulJar(__instance)) return;
                Vector3 pos = __instance.transform.position;
                ProjectileController controller = _controllerField != null
                    ? _controllerField.GetValue(__instance) as ProjectileController
                    : null;
                // With no owner, the wight launcher gets a null owner, both crit rolls are false
                // and the death report has no attacker.
                GameObject ownerObject = controller != null ? controller.owner : null;
                SpawnWight(pos, ownerObject);
                TriggerKillEffect(pos, ownerObject);
                if (!_loggedEffect)
                {
                    _loggedEffect = true;
                    Log(LogLevel.Info,
                        "灵魂瓮：爆炸已生成追踪怨灵 ×1 + 触发一次击杀效果（「请原谅我」代理已隐藏，不再可见）。");
                }
            }
            catch (Exception e)
            {
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Warning, "灵魂瓮爆炸后置异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void SpawnWight(Vector3 position, GameObject owner)
        {
            if (_wightLauncherField == null) return;
            // Only a non-null result is cached. A null prefab is fetched again, and warned about,
            // on every detonation.
            if (_wightLauncherPrefab == null)
            {
                _wightLauncherPrefab = _wightLauncherField.GetValue(null) as GameObject;
                if (_wightLauncherPrefab == null)
                {
                    Log(LogLevel.Warning, "灵魂瓮：CommonAssets.wightLauncher 为空，追踪怨灵未生成。");
                    return;
                }
            }
            // The launcher is placed 1.8 units above the explosion point.
            Vector3 spawnPos = position + Vector3.up * 1.8f;
            GameObject launcher = UnityEngine.Object.Instantiate(
                _wightLauncherPrefab, spawnPos, Quaternion.identity);
            if (launcher == null) return;
            WightLauncher wl = launcher.GetComponent<WightLauncher>();
            if (wl != null)
            {
                wl.owner = owner;
                wl.remaining = 1;
                CharacterBody ownerBody = owner != null
                    ? owner.GetComponent<CharacterBody>()
                    : null;
                // Crit is rolled once for the launcher, using the owner's crit chance and master.
                // It is independent of the roll in TriggerKillEffect.
                wl.crit = ownerBody != null && Util.CheckRoll(ownerBody.crit, ownerBody.master);
            }
        }

        private static void TriggerKillEffect(Vector3 position, GameObject owner)
        {
            if (!NetworkServer.active) return;
            if (GlobalEventManager.instance == null) return;
            CharacterBody ownerBody = owner != null
                ? owner.GetComponent<CharacterBody>()
                : null;
            // Loaded from resources on every call; the result is not cached.
            GameObject proxyPrefab = LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/Projectiles/DeathProjectile");
            if (proxyPrefab == null) return;
            GameObject proxy = UnityEngine.Object.Instantiate(
                proxyPrefab, position, Quaternion.identity);
            HealthComponent hc = proxy.GetComponent<HealthComponent>();
            // If the proxy has no HealthComponent there is no victim for the report, so the proxy
            // is destroyed at once and no proc fires.
            if (hc == null)
            {
                UnityEngine.Object.Destroy(proxy);
                return;
            }
            HideProxyVisuals(proxy);
            // A 1-damage hit with proc coefficient 1 and its own crit roll, from which the
            // synthetic death report is built.
            DamageInfo di = new DamageInfo
            {
                attacker = owner,
                damage = 1f,
                position = position,
                procCoefficient = 1f,
                crit = ownerBody != null && Util.CheckRoll(ownerBody.crit, ownerBody.master),
                damageType = DamageType.Generic,
                damageColorIndex = DamageColorIndex.WeakPoint
            };
            // The report names the proxy's health component as the victim, with damage 1 and its
            // current combined health. The proxy is never actually killed.
            DamageReport dr = new DamageReport(di, hc, di.damage, hc.combinedHealth);
            GlobalEventManager.instance.TriggerCharacterDeathProc(dr);
            // The proxy stays alive for 5 seconds after the procs are triggered, then it is
            // destroyed.
            UnityEngine.Object.Destroy(proxy, 5f);
        }

        private static void HideProxyVisuals(GameObject proxy)
        {
            foreach (Renderer r in proxy.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (ParticleSystem ps in proxy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (Light light in proxy.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
            // Every behaviour is disabled except HealthComponent, TeamComponent and HurtBox. These
            // stay enabled, and the death report reads the health component.
            foreach (MonoBehaviour mb in proxy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb is HealthComponent) continue;
                if (mb is TeamComponent) continue;
                if (mb is HurtBox) continue;
                mb.enabled = false;
            }
        }

        /// <summary>
        /// Harmony creates one of these per DetonateServer call and passes it from the prefix to
        /// the postfix. Its default valid value of false means nothing is restored.
        /// </summary>
        public struct RestoreState
        {
            public bool valid;
            public ProjectileExplosion explosion;
            public float blastDamageCoefficient;
            public bool applyDot;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
