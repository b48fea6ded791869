/*
 * Cancels damage that arrives from in front of a shielding character, at two points: the shield
 * controller's server-side incoming-damage hook and HealthComponent.TakeDamage for bodies recorded
 * as shielding. Init binds the config entries and must run before Patch, which installs Harmony
 * hooks only if the feature is enabled at that moment. ShieldUpPostfix and ShieldDownPrefix
 * maintain the shared _shielding set that TakeDamagePrefix reads. Both damage prefixes run the
 * same chain: skip self or ally damage, require a hostile CharacterBody attacker, then compare the
 * facing direction with the direction to the attacker. A hit that passes is zeroed and rejected,
 * and FirewallRework is told about it only when CanChargeFrom allows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace BelvoLia
{
    /// <summary>
    /// Firewall frontal block: while the shield formation is up, damage coming from the front
    /// is cancelled, both on the shield drones and on the operator's own body.
    /// </summary>
    public static class FirewallFrontalBlock
    {
        private const string Section = "Operator";
        /// <summary>
        /// Cap on block diagnostics, shared by both damage prefixes through _diagCount; after
        /// twelve blocks in total they stop logging.
        /// </summary>
        private const int DiagnosticCount = 12;
        /// <summary>
        /// Minimum seconds between two shield-hit feedback RPCs, measured against Time.time across
        /// all shields together.
        /// </summary>
        private const float FeedbackCooldown = 0.08f;
        /// <summary>
        /// Cap on "no charge" log lines written by LogNoCharge.
        /// </summary>
        private const int NoChargeLogCount = 8;

        /// <summary>
        /// Resolved by name when the class loads and null if the game has no such type, so every
        /// use below checks it first.
        /// </summary>
        private static readonly Type DroneBallControllerType = AccessTools.TypeByName("RoR2.Projectile.DroneBallShootableController");
        private static readonly Type ShieldControllerType = AccessTools.TypeByName("DroneTechShieldController");
        private static readonly Type ShieldFormationType = AccessTools.TypeByName("EntityStates.DroneTech.Weapon.ShieldFormation");
        /// <summary>
        /// Getter for EntityState.characterBody; GetBody calls it through reflection on the
        /// ShieldFormation instance that Harmony passes in as object.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        /// <summary>
        /// Bodies currently inside ShieldFormation; TakeDamagePrefix only blocks for members.
        /// Entries go stale when a body is destroyed without the state exiting, which is why
        /// ShieldUpPostfix calls Prune.
        /// </summary>
        private static readonly HashSet<CharacterBody> _shielding = new HashSet<CharacterBody>();
        /// <summary>
        /// Reflected RPC that takes the blocked damage as its single float; null when the
        /// controller type or method is missing, which makes PlayBlockFeedback a no-op.
        /// </summary>
        private static readonly MethodInfo RpcShieldDamaged = ShieldControllerType == null
            ? null
            : AccessTools.Method(ShieldControllerType, "CallRpcShieldDamaged", new Type[] { typeof(float) }, null);

        /// <summary>
        /// The four entries stay null until Init runs; IsEnabled, DotThreshold, IgnoreHeight and
        /// SpendDrones then fall back to the same defaults the bindings use.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _dot;
        private static ConfigEntry<bool> _ignoreY;
        private static ConfigEntry<bool> _dronesTakeDamage;
        private static ManualLogSource _log;
        /// <summary>
        /// Counts logged blocks from both prefixes and is never reset, so diagnostics appear only
        /// early in a session.
        /// </summary>
        private static int _diagCount;
        /// <summary>
        /// Time.time of the last feedback RPC; starts at 0, so the first block always plays
        /// feedback.
        /// </summary>
        private static float _lastFeedbackAt;
        /// <summary>
        /// Set once: only the first self or ally reason ever detected is logged.
        /// </summary>
        private static bool _friendlyLogged;
        private static int _noChargeLogged;

        /// <summary>
        /// Binds the settings under the "Operator" section and stores the logger. Until this runs,
        /// Log writes nothing and the accessors return defaults.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "FirewallFrontalBlockEnabled", true,
                "ALT-SHIFT「FIREWALL」举盾时，是否完全挡下来自盾正面（前方）的攻击（参照执行者的「钢铁防护」）。\ntrue = 挡（默认）：正面来的伤害直接归零，操作员不掉血、无人机也不掉血（盾不会被打穿）；\nfalse = 不挡：保持原版，所有伤害都由组成盾的无人机去扛（无人机会掉血、会死）。\n只有落在盾正面那个扇形里的攻击才算「前方」，侧后方仍然按原版处理。");
            _dot = cfg.Bind(Section, "FirewallFrontalBlockDotThreshold", 0f,
                "「前方」的判定角度。用的是盾的朝向与「盾→攻击者」方向的点积：\n0（默认）= 正前方半球，也就是身前 180° 全挡；\n0.5 = 身前约 120°；\n0.707 = 身前约 90°。数值越大，能挡的角度越窄。");
            _ignoreY = cfg.Bind(Section, "FirewallFrontalBlockIgnoreHeight", true,
                "判方向时是否忽略高度差（true = 默认）。\n忽略的话，站在高处的敌人往下打、或者天上的敌人砸下来，都还算「前方」；\n不忽略的话，只有和角色基本同一高度的攻击才算前方。");
            _dronesTakeDamage = cfg.Bind(Section, "FirewallFrontalBlockSpendDrones", false,
                "挡下「物理打在盾体上」的那部分攻击时，组成盾的无人机是否照旧掉血。\nfalse = 不掉（默认）：盾不会因为挡攻击而被消耗；\ntrue = 掉：挡是挡下来了，但无人机还是要扛这份伤害，和原版一样会被打穿。\n注：这条只管打在盾实体上的伤害；打在操作员自己身上的伤害由上面的总开关直接免掉，不消耗无人机。");
        }

        /// <summary>
        /// Returns a short tag describing the enabled state, or an empty string before Init has
        /// bound the entry.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null)
            {
                return string.Empty;
            }
            if (!_enabled.Value)
            {
                return " [防火墙:正面不格挡]";
            }
            return " [防火墙:正面完全格挡]";
        }

        private static bool IsEnabled
        {
            // Treats an unbound entry as enabled, matching the bound default of true.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float DotThreshold()
        {
            // Default 0 means any attacker in the front half-plane counts as frontal; larger
            // values narrow the cone.
            return _dot != null ? _dot.Value : 0f;
        }

        private static bool IgnoreHeight()
        {
            return _ignoreY == null || _ignoreY.Value;
        }

        private static bool SpendDrones()
        {
            // Defaults to false, so shield-controller hits are absorbed without spending drones.
            return _dronesTakeDamage != null && _dronesTakeDamage.Value;
        }

        /// <summary>
        /// Reads IsEnabled only once here. Each prefix still rechecks it per call, so disabling at
        /// runtime lets damage through while the hooks stay installed. Steps run in order and
        /// return on the first missing target, so a later failure leaves the shield-controller
        /// prefix installed but skips the body hooks.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "防火墙：按配置保持原版，正面不做完全格挡。");
                return;
            }
            if (ShieldControllerType == null)
            {
                Log(LogLevel.Error, "防火墙正面格挡补丁失败：取不到 DroneTechShieldController。");
                return;
            }

            MethodInfo incoming = AccessTools.Method(ShieldControllerType, "OnIncomingDamageServer");
            if (incoming == null)
            {
                Log(LogLevel.Error, "防火墙正面格挡补丁失败：取不到 DroneTechShieldController.OnIncomingDamageServer。");
                return;
            }
            // A Harmony prefix that returns false skips the original method, which is how a
            // blocked hit never reaches the drones.
            harmony.Patch(incoming, prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallFrontalBlock), "OnIncomingDamagePrefix")));
            Log(LogLevel.Info, "补丁已挂载：DroneTechShieldController.OnIncomingDamageServer <- FirewallFrontalBlock.OnIncomingDamagePrefix（打在盾体上的伤害，点积阈值 " + DotThreshold().ToString("0.###") + "）");

            MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamage");
            if (ShieldFormationType == null || takeDamage == null)
            {
                Log(LogLevel.Error, "防火墙正面格挡补丁失败：取不到 ShieldFormation 或 HealthComponent.TakeDamage。");
                return;
            }

            MethodInfo onEnter = AccessTools.Method(ShieldFormationType, "OnEnter");
            MethodInfo onExit = AccessTools.Method(ShieldFormationType, "OnExit");
            if (onEnter == null || onExit == null)
            {
                Log(LogLevel.Error, "防火墙正面格挡补丁失败：取不到 ShieldFormation.OnEnter / OnExit。");
                return;
            }

            // The postfix on OnEnter adds the body only after the state has entered; the prefix on
            // OnExit removes it before the original exit logic runs.
            harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(typeof(FirewallFrontalBlock), "ShieldUpPostfix")));
            harmony.Patch(onExit, prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallFrontalBlock), "ShieldDownPrefix")));
            harmony.Patch(takeDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(FirewallFrontalBlock), "TakeDamagePrefix")));
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamage <- FirewallFrontalBlock.TakeDamagePrefix（举盾期间打在操作员身上的正面伤害直接免掉，阈值 " + DotThreshold().ToString("0.###") + "）");
            Log(LogLevel.Info, "防火墙 1.4.57：神龛/虚空摇篮等交互物伤害不再格挡（攻击者必须是敌对 CharacterBody）；增幅核心球在场或来源不可验证时不充能；格挡闪光节流 " + FeedbackCooldown.ToString("0.##") + " 秒。");
        }

        /// <summary>
        /// Records the body of the ShieldFormation state that just entered. Exceptions are logged
        /// and swallowed so a failure cannot break state entry.
        /// </summary>
        private static void ShieldUpPostfix(object __instance)
        {
            try
            {
                CharacterBody body = GetBody(__instance);
                if (body == null)
                {
                    return;
                }
                // Drops destroyed bodies before adding, so the set does not keep growing with dead
                // entries.
                Prune();
                _shielding.Add(body);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙举盾记录异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the exiting state's body; removing a body that is not in the set does nothing.
        /// </summary>
        private static void ShieldDownPrefix(object __instance)
        {
            try
            {
                CharacterBody body = GetBody(__instance);
                if (body == null)
                {
                    return;
                }
                _shielding.Remove(body);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙收盾记录异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returning true lets TakeDamage run as usual; false skips it. Each check falls through to
        /// true, so anything not clearly a frontal hostile hit on a shielding body keeps vanilla
        /// behaviour, and so does any exception.
        /// </summary>
        private static bool TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            try
            {
                if (!IsEnabled || damageInfo == null || __instance == null)
                {
                    return true;
                }
                CharacterBody body = __instance.body;
                if (body == null || !_shielding.Contains(body))
                {
                    return true;
                }
                if (IsSelfOrAllyDamage(damageInfo, body))
                {
                    return true;
                }
                if (!IsHostileCharacterDamage(damageInfo, body))
                {
                    return true;
                }
                Vector3 source;
                if (!TryGetDamageSource(damageInfo, out source))
                {
                    return true;
                }

                // Example with the default threshold 0: forward (0,0,1) and an attacker offset by
                // (3,0,4) normalise to (0.6,0,0.8), giving dot 0.8, so the hit is blocked. An
                // attacker at (0,0,-5) gives dot -1 and is not blocked.
                Vector3 forward = GetForward(body);
                // Direction is judged from where the attacker stands, not from where a projectile
                // is, so a projectile from a front attacker that curves in from behind is still
                // blocked.
                Vector3 toSource = source - body.transform.position;
                if (IgnoreHeight())
                {
                    forward.y = 0f;
                    toSource.y = 0f;
                }
                // With height ignored, an attacker directly above or below has no horizontal
                // offset. That vector falls under the epsilon here, so the hit is not blocked.
                if (forward.sqrMagnitude < 1e-06f || toSource.sqrMagnitude < 1e-06f)
                {
                    return true;
                }
                float dot = Vector3.Dot(forward.normalized, toSource.normalized);
                if (dot < DotThreshold())
                {
                    return true;
                }

                // The amount is saved and CanChargeFrom is called before zeroing, because
                // CanChargeFrom returns false when info.damage is not positive.
                float blocked = damageInfo.damage;
                bool canCharge = CanChargeFrom(body, damageInfo);
                damageInfo.damage = 0f;
                // Besides zeroing, the hit is marked rejected and the original TakeDamage is
                // skipped entirely.
                damageInfo.rejected = true;
                if (canCharge)
                {
                    FirewallRework.OnBlock(body, blocked);
                }
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "防火墙格挡（本体）#" + _diagCount.ToString() + "：正面来袭，挡下 " + blocked.ToString("0.##") + " 点伤害（点积 " + dot.ToString("0.###") + "，朝向 " + Format(forward) + "，来源 " + (damageInfo.attacker != null ? damageInfo.attacker.name : "?") + "）。");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙本体格挡异常（已忽略，按原版处理）：" + ex.GetType().Name + " " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Prefers the aim direction when it is non-zero, then the character direction, then the
        /// transform. Aim may point up or down, which only matters when IgnoreHeight is off.
        /// </summary>
        private static Vector3 GetForward(CharacterBody body)
        {
            InputBankTest inputBank = body.inputBank;
            if (inputBank != null && inputBank.aimDirection.sqrMagnitude > 1e-06f)
            {
                return inputBank.aimDirection;
            }
            CharacterDirection direction = body.characterDirection;
            if (direction != null)
            {
                return direction.forward;
            }
            return body.transform.forward;
        }

        /// <summary>
        /// Returns null when the state is null, the getter could not be resolved, or the property
        /// value is not a CharacterBody.
        /// </summary>
        private static CharacterBody GetBody(object state)
        {
            if (state == null || CharacterBodyGetter == null)
            {
                return null;
            }
            return CharacterBodyGetter.Invoke(state, null) as CharacterBody;
        }

        private static void Prune()
        {
            if (_shielding.Count == 0)
            {
                return;
            }
            // Uses Unity's overloaded equality, so bodies whose objects were destroyed also
            // compare equal to null and are removed.
            _shielding.RemoveWhere(body => body == null);
        }

        /// <summary>
        /// Applies the same frontal test to hits on the shield object, using the shield transform's
        /// own facing. When SpendDrones is on, the original always runs and the drones take the
        /// damage. An unresolved owner makes IsHostileCharacterDamage return false, so the hit is
        /// not blocked.
        /// </summary>
        private static bool OnIncomingDamagePrefix(object __instance, DamageInfo damageInfo)
        {
            try
            {
                if (!IsEnabled || damageInfo == null)
                {
                    return true;
                }
                if (SpendDrones())
                {
                    return true;
                }
                Component shield = __instance as Component;
                if (shield == null)
                {
                    return true;
                }
                CharacterBody owner = FirewallRework.GetBodyForShield(__instance);
                if (IsSelfOrAllyDamage(damageInfo, owner))
                {
                    return true;
                }
                if (!IsHostileCharacterDamage(damageInfo, owner))
                {
                    return true;
                }
                Transform shieldTransform = shield.transform;
                Vector3 source;
                if (!TryGetDamageSource(damageInfo, out source))
                {
                    return true;
                }

                Vector3 forward = shieldTransform.forward;
                Vector3 toSource = source - shieldTransform.position;
                if (IgnoreHeight())
                {
                    forward.y = 0f;
                    toSource.y = 0f;
                }
                if (forward.sqrMagnitude < 1e-06f || toSource.sqrMagnitude < 1e-06f)
                {
                    return true;
                }
                float dot = Vector3.Dot(forward.normalized, toSource.normalized);
                if (dot < DotThreshold())
                {
                    return true;
                }

                float blocked = damageInfo.damage;
                bool canCharge = CanChargeFrom(owner, damageInfo);
                damageInfo.damage = 0f;
                damageInfo.rejected = true;
                // Feedback plays on every frontal block, whether or not the block charges.
                PlayBlockFeedback(__instance, blocked);
                if (canCharge)
                {
                    // Receives the pre-zero amount and the shield controller itself, while
                    // TakeDamagePrefix reports by body.
                    FirewallRework.OnBlockByShield(__instance, blocked);
                }
                if (_diagCount < DiagnosticCount)
                {
                    _diagCount++;
                    Log(LogLevel.Info, "防火墙格挡（盾体）#" + _diagCount.ToString() + "：正面来袭，挡下 " + blocked.ToString("0.##") + " 点伤害（点积 " + dot.ToString("0.###") + "，盾朝向 " + Format(forward) + "）。");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "防火墙正面格挡异常（已忽略，按原版处理）：" + ex.GetType().Name + " " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Takes the attacker's position first and the inflictor's only when there is no attacker;
        /// returns false, leaving the zero vector, when neither exists.
        /// </summary>
        private static bool TryGetDamageSource(DamageInfo damageInfo, out Vector3 position)
        {
            position = Vector3.zero;
            GameObject attacker = damageInfo.attacker;
            if (attacker != null)
            {
                position = attacker.transform.position;
                return true;
            }
            GameObject inflictor = damageInfo.inflictor;
            if (inflictor != null)
            {
                position = inflictor.transform.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the attacker is a CharacterBody other than the owner and its team is an
        /// enemy team of the owner's. Interactables, a missing owner, missing team components and
        /// non-hostile teams all return false.
        /// </summary>
        private static bool IsHostileCharacterDamage(DamageInfo info, CharacterBody owner)
        {
            if (info == null)
            {
                return false;
            }
            GameObject attacker = info.attacker;
            if (attacker == null || (owner != null && attacker == owner.gameObject))
            {
                return false;
            }
            CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
            if (attackerBody == null)
            {
                LogFriendly("攻击者不是角色（神龛/虚空摇篮等交互物）");
                return false;
            }
            if (owner == null || owner.teamComponent == null)
            {
                return false;
            }
            TeamComponent attackerTeam = attackerBody.teamComponent;
            // GetEnemyTeams builds the mask from the owner's team, so neutral or unrelated teams
            // that are not enemies of it are not blocked.
            if (attackerTeam == null || !TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex).HasTeam(attackerTeam.teamIndex))
            {
                LogFriendly("攻击者非敌对队伍");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run from cheapest to most specific, and the first match returns true. The order
        /// is drone-ball constructs, damage with neither attacker nor inflictor, the owner as
        /// attacker, a same-team attacker, then a projectile owned by the owner or a teammate. With
        /// a null owner, only the first two checks can match.
        /// </summary>
        private static bool IsSelfOrAllyDamage(DamageInfo info, CharacterBody owner)
        {
            if (info == null)
            {
                return false;
            }
            GameObject attacker = info.attacker;
            GameObject inflictor = info.inflictor;
            if (IsDroneBallConstruct(attacker) || IsDroneBallConstruct(inflictor))
            {
                LogFriendly("增幅核心球/残留区域");
                return true;
            }
            if (attacker == null && inflictor == null)
            {
                LogFriendly("无来源伤害（自伤）");
                return true;
            }
            if (owner != null)
            {
                CharacterBody attackerBody = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
                if (attackerBody == owner)
                {
                    LogFriendly("attacker = 自己");
                    return true;
                }
                if (attackerBody != null && owner.teamComponent != null && attackerBody.teamComponent != null
                    && attackerBody.teamComponent.teamIndex == owner.teamComponent.teamIndex)
                {
                    LogFriendly("attacker 同队：" + (attacker != null ? attacker.name : "?"));
                    return true;
                }
            }

            // The attacker's projectile owner is preferred; the inflictor is consulted only when
            // the attacker has none.
            GameObject projectileOwner = GetProjectileOwner(attacker);
            if (projectileOwner == null)
            {
                projectileOwner = GetProjectileOwner(inflictor);
            }
            if (projectileOwner != null)
            {
                if (owner != null && projectileOwner == owner.gameObject)
                {
                    LogFriendly("投射物 owner = 自己：" + (inflictor != null ? inflictor.name : "?"));
                    return true;
                }
                CharacterBody projectileOwnerBody = projectileOwner.GetComponent<CharacterBody>();
                if (owner != null && projectileOwnerBody != null && owner.teamComponent != null && projectileOwnerBody.teamComponent != null
                    && projectileOwnerBody.teamComponent.teamIndex == owner.teamComponent.teamIndex)
                {
                    LogFriendly("投射物 owner 同队：" + (inflictor != null ? inflictor.name : "?"));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Allows charging only when damage is positive and no drone-ball controller exists
        /// anywhere in the scene. The hit must also not be NonLethal, and its source must resolve
        /// to a body with a real team, neither Neutral nor None, that differs from the owner's.
        /// </summary>
        private static bool CanChargeFrom(CharacterBody owner, DamageInfo info)
        {
            if (owner == null || info == null || info.damage <= 0f)
            {
                return false;
            }
            if (HasActiveAmpCoreBall())
            {
                LogNoCharge("增幅核心球在场", info);
                return false;
            }
            if ((info.damageType.damageType & DamageType.NonLethal) != 0)
            {
                LogNoCharge("技能自伤 NonLethal", info);
                return false;
            }
            CharacterBody sourceBody = ResolveSourceBody(info);
            if (sourceBody == null)
            {
                LogNoCharge("找不到来源角色", info);
                return false;
            }
            TeamComponent ownerTeam = owner.teamComponent;
            TeamComponent sourceTeam = sourceBody.teamComponent;
            if (ownerTeam == null || sourceTeam == null)
            {
                LogNoCharge("来源/施法者没有队伍组件", info);
                return false;
            }
            if (sourceTeam.teamIndex == TeamIndex.Neutral || sourceTeam.teamIndex == TeamIndex.None)
            {
                LogNoCharge("来源是无队伍/中立实体", info);
                return false;
            }
            if (sourceTeam.teamIndex == ownerTeam.teamIndex)
            {
                LogNoCharge("来源同队", info);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolution order is the attacker's body, the body of the attacker's projectile owner,
        /// the inflictor's body, then the body of the inflictor's projectile owner. Null means none
        /// of them exist.
        /// </summary>
        private static CharacterBody ResolveSourceBody(DamageInfo info)
        {
            GameObject attacker = info.attacker;
            if (attacker != null)
            {
                CharacterBody body = attacker.GetComponent<CharacterBody>();
                if (body != null)
                {
                    return body;
                }
                GameObject projectileOwner = GetProjectileOwner(attacker);
                if (projectileOwner != null)
                {
                    body = projectileOwner.GetComponent<CharacterBody>();
                    if (body != null)
                    {
                        return body;
                    }
                }
            }
            GameObject inflictor = info.inflictor;
            if (inflictor != null)
            {
                CharacterBody body = inflictor.GetComponent<CharacterBody>();
                if (body != null)
                {
                    return body;
                }
                GameObject projectileOwner = GetProjectileOwner(inflictor);
                if (projectileOwner != null)
                {
                    body = projectileOwner.GetComponent<CharacterBody>();
                    if (body != null)
                    {
                        return body;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches any object whose name contains "DroneBall" in any letter case, or that carries
        /// the drone-ball controller component when that type resolved.
        /// </summary>
        private static bool IsDroneBallConstruct(GameObject go)
        {
            if (go == null)
            {
                return false;
            }
            if (go.name != null && go.name.IndexOf("DroneBall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return DroneBallControllerType != null && go.GetComponent(DroneBallControllerType) != null;
        }

        private static bool HasActiveAmpCoreBall()
        {
            if (DroneBallControllerType == null)
            {
                return false;
            }
            // FindObjectsOfType scans all active loaded objects, and this runs once per charge
            // check.
            UnityEngine.Object[] balls = UnityEngine.Object.FindObjectsOfType(DroneBallControllerType);
            return balls != null && balls.Length != 0;
        }

        /// <summary>
        /// Logs the reason together with the attacker, inflictor and damage, for the first
        /// NoChargeLogCount refusals only.
        /// </summary>
        private static void LogNoCharge(string reason, DamageInfo info)
        {
            if (_noChargeLogged >= NoChargeLogCount)
            {
                return;
            }
            _noChargeLogged++;
            Log(LogLevel.Info, "防火墙：本次格挡不充能（" + reason + "；attacker=" + (info.attacker != null ? info.attacker.name : "空") + "，inflictor=" + (info.inflictor != null ? info.inflictor.name : "空") + "，伤害 " + info.damage.ToString("0.##") + "）。");
        }

        /// <summary>
        /// Returns the ProjectileController owner, or null for a null object or one without that
        /// component.
        /// </summary>
        private static GameObject GetProjectileOwner(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller == null)
            {
                return null;
            }
            return controller.owner;
        }

        /// <summary>
        /// Logs only the first reason ever seen, since the flag is never cleared.
        /// </summary>
        private static void LogFriendly(string reason)
        {
            if (_friendlyLogged)
            {
                return;
            }
            _friendlyLogged = true;
            Log(LogLevel.Info, "防火墙：检测到自身/友军伤害（" + reason + "），不格挡、不充能 —— 防止自伤触发红档自动发射循环。");
        }

        /// <summary>
        /// The throttle is global, so when several shields are hit within 0.08 seconds only the
        /// first plays feedback. Invocation errors are swallowed and logged at Debug while the
        /// diagnostic cap has not been reached, without raising the counter.
        /// </summary>
        private static void PlayBlockFeedback(object shieldController, float blockedDamage)
        {
            if (RpcShieldDamaged == null || shieldController == null)
            {
                return;
            }
            float now = Time.time;
            if (now - _lastFeedbackAt < FeedbackCooldown)
            {
                return;
            }
            _lastFeedbackAt = now;
            try
            {
                RpcShieldDamaged.Invoke(shieldController, new object[] { blockedDamage });
            }
            catch (Exception ex)
            {
                if (_diagCount < DiagnosticCount)
                {
                    Log(LogLevel.Debug, "防火墙格挡特效调用失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Formats each component with at most two decimals for the diagnostic lines.
        /// </summary>
        private static string Format(Vector3 v)
        {
            return "(" + v.x.ToString("0.##") + ", " + v.y.ToString("0.##") + ", " + v.z.ToString("0.##") + ")";
        }

        /// <summary>
        /// Does nothing until Init has stored a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
