/*
 * Adds follow-up shots to the Bandit's Lights Out special: a hit from the player's own
 * reset-cooldown bullet starts a chain of extra bullets at other nearby enemies. Patch hooks two
 * methods. A postfix on the revolver state's OnEnter records the real bullet settings once, and a
 * prefix on BulletAttack.Fire wraps the hit callback of qualifying bullets so each hit is reported
 * to OnBulletHit. StartChain then builds one shared Chain from PickTargets, and Tick fires at most
 * one FireAt per call. Init must bind the config before Patch reads it, and Tick must be driven
 * every frame for the chain to advance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;
using RallaTra.Shared;
using UnityEngine;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 熄灯「命中后自动连锁补射」。
    ///
    /// <list type="bullet">
    /// <item>熄灯本身<b>保持原版</b>。</item>
    /// <item>玩家<b>自己开火命中</b>某个敌人时，自动朝<b>视野里还有、且最近</b>的其它敌人依次补射
    /// （本质是一发按原版熄灯参数铺的子弹），一次最多命中「MaxTargets」名敌人。
    /// 准星不会挪动；补射的子弹不带弹道拖尾。</item>
    /// </list>
    ///
    /// <para>实现：熄灯状态 OnEnter 的 Postfix 缓存一份原版子弹参数；BulletAttack.Fire 的 Prefix
    /// 把本体熄灯子弹的 hitCallback 包一层，命中时登记到连锁；每帧轮询按间隔朝下一名目标补射。</para>
    /// </summary>
    internal static class BanditLightsOutRepeat
    {
        private const string Section = "LightsOutChain";
        private const string SkillNameToken = "BANDIT2_SPECIAL_NAME";

        // DamageType 第 19 位（值 524288）：标记连锁补射的子弹。
        private const DamageType ExtraDamageTypeBit = (DamageType)524288u;

        /// <summary>
        /// Config entries stay null until Init runs; the accessors near the end then fall back to
        /// built-in defaults, so nothing reads .Value on a null entry.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxTargets;
        private static ConfigEntry<float> _intervalSeconds;
        private static ConfigEntry<float> _searchRange;
        private static ConfigEntry<bool> _requireOnScreen;

        private static ManualLogSource _log;

        // 连锁状态（同一时间只有一根连锁）。
        private static Chain _chain;
        /// <summary>
        /// True only while FireAt is inside attack.Fire(), so any hit reported during that call is
        /// treated as a chain bullet's hit rather than a new manual hit.
        /// </summary>
        private static bool _chainFiring;

        // 熄灯「模板」缓存（由下方 Postfix 在原版 FireSidearmResetRevolver 的 OnEnter 里填充）：
        // 补射用同一份原版伤害系数 × 攻击者伤害，以及原版的力度、命中特效、范围、命中辅助和音效。
        private static bool _templateReady;
        /// <summary>
        /// These starting values are what FireAt uses if the postfix never runs or throws before
        /// copying; the coefficient 8 gives 800% of the attacker's damage.
        /// </summary>
        private static float _templateDamageCoefficient = 8f;
        private static float _templateForce;
        private static float _templateBulletRadius;
        private static float _templateAimAssist = 1f;
        private static GameObject _templateHitEffect;
        private static string _templateSound = "Play_bandit2_R_fire";

        /// <summary>
        /// Binds the five settings under one config section; it must run before Patch, because
        /// Patch reads IsEnabled, MaxTargets and IntervalSeconds.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "Enabled", true,
                "熄灯命中敌人后自动连锁：朝视野内其它敌人补射熄灯子弹（不动准星、无弹道拖尾）。"
                + "熄灯本身保持原版（只保留 800% 倍率）。");
            _maxTargets = cfg.Bind(Section, "MaxTargets", 6,
                "一次熄灯最多打中多少名敌人（含第一次手动开火命中的那名）。6 = 命中 1 名 + 自动补射 5 名。");
            _intervalSeconds = cfg.Bind(Section, "IntervalSeconds", 0.1f,
                "两发连锁子弹之间隔多久（秒）。0.1 = 每 0.1 秒朝一名敌人补射。");
            _searchRange = cfg.Bind(Section, "SearchRange", 200f,
                "挑选连锁目标的最大距离（米）。默认 200（全图级别的射程）；0 = 不限距离。");
            _requireOnScreen = cfg.Bind(Section, "RequireOnScreen", true,
                "只挑屏幕视野内的敌人（true，更符合「视野范围内」）；false = 只要在距离内、不在墙后就算。");
        }

        /// <summary>
        /// Enabled is read once here, so turning it off later leaves the hooks installed; each hook
        /// then checks IsEnabled again and does nothing.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "熄灯连锁：按配置关闭。");
                return;
            }

            // 子弹模板缓存：挂在熄灯开火状态的 OnEnter 之后，此时伤害系数、力度、半径等字段都已是真实值。
            MethodInfo onEnter = AccessTools.Method(typeof(BaseFireSidearmRevolverState), "OnEnter");
            // A missing OnEnter only skips template caching; the chain still works, using the
            // default bullet values.
            if (onEnter != null)
            {
                harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(BanditLightsOutRepeat), nameof(FireEnterPostfix))));
            }
            else
            {
                Log(LogLevel.Error, "熄灯连锁：取不到 BaseFireSidearmRevolverState.OnEnter，无法缓存原版子弹参数。");
            }

            // 监听每次子弹发射：若是本体的熄灯子弹（带重置冷却比特），就把 hitCallback
            // 换成「先登记命中、再走原回调」的版本。
            MethodInfo fire = FindFireMethod();
            if (fire != null)
            {
                harmony.Patch(fire, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(BanditLightsOutRepeat), nameof(BulletFirePrefix))));
            }
            else
            {
                Log(LogLevel.Error, "熄灯连锁：取不到 BulletAttack.Fire()，连锁无法触发。");
            }

            Log(LogLevel.Info, "熄灯连锁补丁已挂载：熄灯保持原版，命中后自动补射最多 "
                + (MaxTargets() - 1) + " 名视野内敌人（间隔 " + IntervalSeconds().ToString("0.##") + " 秒）。");
        }

        // 先按无参签名找 Fire()，找不到再遍历声明的方法兜底。
        private static MethodInfo FindFireMethod()
        {
            // Passing Type.EmptyTypes selects only the parameterless overload, so an overload with
            // arguments is never patched by mistake.
            MethodInfo byNoParams = AccessTools.Method(typeof(BulletAttack), nameof(BulletAttack.Fire), Type.EmptyTypes, null);
            if (byNoParams != null)
            {
                return byNoParams;
            }

            // Fallback scan over declared methods using the same rule: named Fire with zero
            // parameters.
            List<MethodInfo> declared = AccessTools.GetDeclaredMethods(typeof(BulletAttack));
            for (int i = 0; i < declared.Count; i++)
            {
                MethodInfo m = declared[i];
                if (m.Name == "Fire" && m.GetParameters().Length == 0)
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>每帧轮询：到时间就朝下一名目标补射一发。</summary>
        public static void Tick()
        {
            // The field is copied to a local because FireAt, run from this method, can reach
            // OnBulletHit, which adds to the same chain.
            Chain chain = _chain;
            if (chain == null || Time.time < chain.NextTime)
            {
                return;
            }

            // The chain is dropped as soon as the shooter is missing or dead, so no bullets come
            // from a dead owner.
            if (chain.Attacker == null || chain.Attacker.healthComponent == null || !chain.Attacker.healthComponent.alive)
            {
                _chain = null;
                return;
            }

            while (chain.Index < chain.Targets.Count)
            {
                CharacterBody body = chain.Targets[chain.Index];
                // Index moves past each entry even when it is skipped, so every target is tried at
                // most once.
                chain.Index++;

                // Targets that died, were destroyed or were already hit since the list was built
                // are skipped, so one call can pass over several dead entries before it fires.
                if (body == null || body.healthComponent == null || !body.healthComponent.alive || chain.Hit.Contains(body))
                {
                    continue;
                }

                FireAt(chain.Attacker, body);
                // The next shot is scheduled only after a real shot. With an interval of 0.1 and a
                // shot at time 10.0, the next one is due at 10.1.
                chain.NextTime = Time.time + IntervalSeconds();
                return;
            }

            // Reached only when every remaining entry has been used or skipped, which ends the
            // chain.
            Log(LogLevel.Info, "熄灯连锁：本次连锁结束。");
            _chain = null;
        }

        // ---- 补丁 1：熄灯状态 OnEnter 收尾，缓存一发子弹模板 ----

        /// <summary>
        /// 挂在 <c>BaseFireSidearmRevolverState.OnEnter</c> 的 Postfix，只处理 FireSidearmResetRevolver，
        /// 且只缓存一次。
        /// </summary>
        private static void FireEnterPostfix(BaseFireSidearmRevolverState __instance)
        {
            // _templateReady makes this a one-time copy, so later changes to the state's fields
            // after the first capture are not picked up.
            if (!IsEnabled || __instance == null || _templateReady || !(__instance is FireSidearmResetRevolver))
            {
                return;
            }

            try
            {
                // 只缓存装备熄灯的角色。
                if (!IsLightsOutBody(SkillShared.GetBody(__instance)))
                {
                    // Stops the capture when the state's body does not have Lights Out equipped.
                    return;
                }

                // Read in the postfix because these fields hold their real values only after
                // OnEnter has run.
                _templateDamageCoefficient = __instance.damageCoefficient;
                _templateForce = __instance.force;
                _templateBulletRadius = __instance.bulletRadius;
                _templateAimAssist = __instance.trajectoryAimAssistMultiplier;
                _templateHitEffect = __instance.hitEffectPrefab;
                if (!string.IsNullOrEmpty(__instance.attackSoundString))
                {
                    _templateSound = __instance.attackSoundString;
                }

                // Set only after all fields are copied; an exception earlier leaves the flag
                // false, so the next OnEnter tries again.
                _templateReady = true;
                Log(LogLevel.Info, "熄灯连锁：已缓存原版子弹参数（伤害系数 "
                    + _templateDamageCoefficient.ToString("0.##") + "、半径 " + _templateBulletRadius.ToString("0.###") + "）。");
            }
            catch (Exception e)
            {
                // 缓存失败不要紧：FireAt 使用兜底默认值（800% × 攻击者伤害）。
                Log(LogLevel.Warning, "熄灯连锁（缓存参数）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---- 补丁 2：把熄灯子弹的 hitCallback 换成「登记命中 + 原回调」 ----

        private static void BulletFirePrefix(BulletAttack __instance)
        {
            // Bullets with no owner are ignored because the attacker is looked up from the owner.
            if (!IsEnabled || __instance == null || __instance.owner == null)
            {
                return;
            }

            try
            {
                // 只认带「重置冷却」比特的子弹。
                if (!HasResetFlag(__instance.damageType))
                {
                    // Only bullets whose damage type includes ResetCooldownsOnKill get wrapped.
                    // FireAt adds that bit to chain bullets, so they are wrapped here too, and
                    // that is how their hits reach OnBulletHit.
                    return;
                }

                CharacterBody attacker = __instance.owner.GetComponent<CharacterBody>();
                // hasAuthority limits chains to the client that controls the shooter, so each shot
                // starts only one chain.
                if (attacker == null || !attacker.hasAuthority || !IsLightsOutBody(attacker))
                {
                    return;
                }

                // The existing callback is captured before replacement so the wrapper can still
                // call it.
                BulletAttack.HitCallback original = __instance.hitCallback;
                __instance.hitCallback = delegate(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
                {
                    try
                    {
                        OnBulletHit(attacker, hitInfo);
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "熄灯连锁（命中回调）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                    }

                    // A null original is treated as true; otherwise its result is returned, so the
                    // bullet behaves the same as it would without the wrapper.
                    return original == null || original(bulletAttack, ref hitInfo);
                };
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "熄灯连锁（挂接命中回调）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---- 连锁核心 ----

        private static void OnBulletHit(CharacterBody attacker, BulletAttack.BulletHit hit)
        {
            // hitHurtBox is preferred, with hurtBox as the fallback; hits with no health
            // component, such as walls, are ignored.
            HurtBox victim = hit.hitHurtBox != null ? hit.hitHurtBox : hit.hurtBox;
            if (victim == null || victim.healthComponent == null)
            {
                return;
            }

            CharacterBody body = victim.healthComponent.body;
            // Self-hits are ignored so the shooter can never be the first target.
            if (body == null || body == attacker)
            {
                return;
            }

            // 补射子弹命中后也登记为已命中，之后不再朝它补射。
            if (_chainFiring)
            {
                // A chain bullet never starts a new chain; it only marks its victim so Tick skips
                // that body later.
                if (_chain != null)
                {
                    _chain.Hit.Add(body);
                }

                return;
            }

            // 手动开火命中：没有连锁就新起一根；已有连锁时只登记为已命中。
            if (_chain != null)
            {
                // While a chain is running, manual hits only add to Hit; a new chain can start
                // only after Tick clears _chain.
                _chain.Hit.Add(body);
                return;
            }

            StartChain(attacker, body);
        }

        private static void StartChain(CharacterBody attacker, CharacterBody first)
        {
            // Extra guard so a second chain can never replace the running one, even if this is
            // called directly.
            if (_chain != null)
            {
                return;
            }

            // When no target qualifies, no chain is stored, so the next manual hit can try again.
            List<CharacterBody> targets = PickTargets(attacker, first);
            if (targets.Count == 0)
            {
                Log(LogLevel.Info, "熄灯连锁：命中 " + first.GetDisplayName() + "，但视野里没有其它可选目标。");
                return;
            }

            // first goes into Hit at once so it is never a follow-up target, even if the list is
            // rebuilt.
            _chain = new Chain
            {
                Attacker = attacker,
                Targets = targets,
                Hit = new HashSet<CharacterBody> { first },
                Index = 0,
                // 第一次按间隔后才补射（手动熄灯的命中已经发生，给它一点停顿）。
                NextTime = Time.time + IntervalSeconds()
            };

            Log(LogLevel.Info, "熄灯连锁：命中 " + first.GetDisplayName() + " → 追加 " + targets.Count
                + " 名目标（" + Describe(targets) + "）。");
        }

        /// <summary>
        /// 挑出后续目标：敌对队伍里、活着、距离内（若有限制）、视野内（若开启）、不被墙挡的都可选，
        /// 从「距离自己最近」起排，最多排 (MaxTargets - 1) 名。
        /// </summary>
        private static List<CharacterBody> PickTargets(CharacterBody attacker, CharacterBody first)
        {
            List<CharacterBody> list = new List<CharacterBody>();
            // MaxTargets includes the manual hit. For example, 6 gives 5 follow-ups, and 1 gives
            // 0, which returns an empty list and starts no chain.
            int want = MaxTargets() - 1;
            if (want <= 0)
            {
                return list;
            }

            float range = SearchRange();
            // A shooter with no team component counts as TeamIndex.None, so every body whose team
            // is not None passes the team check.
            TeamIndex attackerTeam = attacker.teamComponent != null ? attacker.teamComponent.teamIndex : TeamIndex.None;
            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody body = all[i];
                if (body == null || body == attacker || body == first)
                {
                    continue;
                }

                // Dead bodies, bodies without a team and teammates are skipped.
                if (body.healthComponent == null || !body.healthComponent.alive || body.teamComponent == null
                    || body.teamComponent.teamIndex == attackerTeam)
                {
                    continue;
                }

                // A mainHurtBox is required because aiming and line-of-sight use its position.
                if (body.mainHurtBox == null)
                {
                    continue;
                }

                // Range 0 turns the distance check off. With range 200, a body 250 m away is
                // skipped.
                if (range > 0f && Vector3.Distance(attacker.corePosition, body.corePosition) > range)
                {
                    continue;
                }

                // A null config entry counts as off, so the screen check applies only after Init.
                if (_requireOnScreen != null && _requireOnScreen.Value && !IsOnScreen(body))
                {
                    continue;
                }

                // Run last because a line cast costs more than the checks above.
                if (IsBlockedByTerrain(attacker, body))
                {
                    continue;
                }

                list.Add(body);
            }

            // 最近优先：把距离最近的几个排到前面，取前 want 名。
            list.Sort(delegate(CharacterBody a, CharacterBody b)
            {
                // Distances are computed again on every comparison; the comparison sorts from
                // nearest to farthest from the shooter's core position.
                float da = Vector3.Distance(attacker.corePosition, a.corePosition);
                float db = Vector3.Distance(attacker.corePosition, b.corePosition);
                return da.CompareTo(db);
            });

            // The list is cut after sorting, so only the nearest want bodies remain.
            if (list.Count > want)
            {
                list.RemoveRange(want, list.Count - want);
            }

            return list;
        }

        // 只判「被地形挡」：射手→目标的直线不跟 world 层相交。
        private static bool IsBlockedByTerrain(CharacterBody attacker, CharacterBody body)
        {
            // The ray starts at the aim origin, where the shot leaves, so the sight test matches
            // the bullet FireAt will fire.
            Vector3 from = attacker.inputBank != null ? attacker.inputBank.aimOrigin : attacker.corePosition;           // aimOrigin = 子弹出口
            Vector3 to = body.mainHurtBox != null ? body.mainHurtBox.transform.position : body.corePosition;
            // Only the world layer is tested and triggers are ignored, so other characters between
            // the two points do not block a target.
            return Physics.Linecast(from, to, out RaycastHit hit, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>按视口位置判断是否在屏幕上（Camera.main 为空时退化为总是「可见」）。</summary>
        private static bool IsOnScreen(CharacterBody body)
        {
            // Camera.main is the local view. It is checked only when RequireOnScreen is on.
            Camera cam = Camera.main;
            if (cam == null)
            {
                return true;
            }

            // z > 0 means the point is in front of the camera; x and y between 0 and 1 inclusive
            // mean it lies inside the view.
            Vector3 vp = cam.WorldToViewportPoint(body.corePosition);
            return vp.z > 0f && vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
        }

        /// <summary>
        /// 朝目标直接铺一发「熄灯子弹」（无弹道）。方向 = 射手 aimOrigin → 目标 mainHurtBox，
        /// 完全不碰 inputBank.aimDirection —— 也就永远不会改动玩家准星。
        /// 补射子弹的 damageType 带 ExtraDamageTypeBit 与重置冷却比特。
        /// </summary>
        private static void FireAt(CharacterBody attacker, CharacterBody target)
        {
            // Origin and target point are the same positions IsBlockedByTerrain checked, so the
            // bullet follows the line that was found clear.
            InputBankTest bank = attacker.inputBank;
            Vector3 origin = bank != null ? bank.aimOrigin : attacker.corePosition;
            Vector3 aimPos = target.mainHurtBox != null ? target.mainHurtBox.transform.position : target.corePosition;
            Vector3 aim = aimPos - origin;
            // A vector shorter than 0.01 (squared length under 0.0001) gives no usable direction,
            // so the body's forward is used instead of normalizing a near-zero vector.
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = attacker.transform.forward;
            }
            aim.Normalize();

            // Set before the bullet is built and cleared in finally, so an exception in Fire
            // cannot leave later manual hits counted as chain hits.
            _chainFiring = true;
            try
            {
                float range = SearchRange();
                // The bullet reaches 100 m past the search range, for example 300 m for range 200,
                // and 2000 m when the range is unlimited.
                float maxDist = range > 0f ? range + 100f : 2000f;

                BulletAttack attack = new BulletAttack
                {
                    owner = attacker.gameObject,
                    weapon = attacker.gameObject,
                    origin = origin,
                    aimVector = aim,
                    minSpread = 0f,
                    maxSpread = 0f,
                    bulletCount = 1,
                    damage = _templateDamageCoefficient * attacker.damage,   // = 模板伤害系数 × 攻击者伤害
                    force = _templateForce,
                    tracerEffectPrefab = null,                                // 无弹道
                    muzzleName = "MuzzlePistol",
                    hitEffectPrefab = _templateHitEffect,
                    HitEffectNormal = false,
                    radius = _templateBulletRadius,
                    smartCollision = true,
                    trajectoryAimAssistMultiplier = _templateAimAssist,
                    falloffModel = BulletAttack.FalloffModel.None,            // 不衰减
                    maxDistance = maxDist,                                    // = SearchRange+余量
                    isCrit = Util.CheckRoll(attacker.crit, attacker.master)
                };

                // 扩展比特 524288（连锁补射标记）+ 重置冷却比特。
                attack.damageType |= (DamageTypeCombo)ExtraDamageTypeBit;
                // This bit makes BulletFirePrefix wrap the chain bullet, so its hits are recorded
                // while _chainFiring is true.
                attack.damageType |= (DamageTypeCombo)DamageType.ResetCooldownsOnKill;
                attack.Fire();
            }
            finally
            {
                _chainFiring = false;
            }

            // 开枪音效（默认 Play_bandit2_R_fire）。
            Util.PlaySound(_templateSound, attacker.gameObject);

            // The logged distance is measured to the target's core position, which can differ
            // slightly from the hurtbox point the bullet aimed at.
            Log(LogLevel.Info, "熄灯连锁：朝 " + target.GetDisplayName() + " 补射（距离 "
                + Vector3.Distance(origin, target.corePosition).ToString("0.#") + "m）。");
        }

        // ---- 辅助 ----

        private static bool IsLightsOutBody(CharacterBody body)
        {
            // A missing body, skill locator, special slot or skill definition means the body does
            // not count as a Lights Out user.
            if (body == null || body.skillLocator == null)
            {
                return false;
            }

            GenericSkill special = body.skillLocator.special;
            if (special == null || special.skillDef == null)
            {
                return false;
            }

            // Either check is enough: the special skill's activation state is
            // PrepSidearmResetRevolver, or its name token matches SkillNameToken.
            return special.skillDef.activationState.stateType == typeof(PrepSidearmResetRevolver)
                || special.skillDef.skillNameToken == SkillNameToken;
        }

        /// <summary>
        /// Converts the combo to its basic DamageType and masks the reset bit; any non-zero result
        /// counts as set.
        /// </summary>
        private static bool HasResetFlag(DamageTypeCombo combo)
        {
            return ((int)(DamageType)combo & (int)DamageType.ResetCooldownsOnKill) != 0;
        }

        /// <summary>
        /// Builds the target-name list for the chain log, separated by the Chinese enumeration
        /// comma.
        /// </summary>
        private static string Describe(List<CharacterBody> bodies)
        {
            string s = string.Empty;
            for (int i = 0; i < bodies.Count; i++)
            {
                if (i > 0)
                {
                    s += "、";
                }

                s += bodies[i].GetDisplayName();
            }

            return s;
        }

        /// <summary>
        /// An unbound config counts as enabled.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Values below 1 are raised to 1, so want in PickTargets is never negative.
        /// </summary>
        private static int MaxTargets() { int n = _maxTargets != null ? _maxTargets.Value : 6; return n < 1 ? 1 : n; }
        /// <summary>
        /// Negative intervals become 0, which makes Tick fire one shot per call.
        /// </summary>
        private static float IntervalSeconds() { float f = _intervalSeconds != null ? _intervalSeconds.Value : 0.1f; return f > 0f ? f : 0f; }
        // 配置未绑定时默认 60；配置里写 0 = 不限距离。
        private static float SearchRange() { float f = _searchRange != null ? _searchRange.Value : 60f; return f > 0f ? f : 0f; }

        /// <summary>
        /// Shows the same settings that Patch logs, but with MaxTargets as the total count,
        /// including the manual hit.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "熄灯连锁：关闭（熄灯保持原版）。";
            }

            return "熄灯连锁：熄灯保持原版，命中敌人后自动朝视野内其它敌人补射（不动准星、无弹道），"
                + "每隔 " + IntervalSeconds().ToString("0.##") + " 秒一发，一次最多打 " + MaxTargets() + " 名。";
        }

        /// <summary>
        /// Logging is silent until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// Holds the state of the single active chain: it is created only by StartChain, added to
        /// by OnBulletHit, advanced by Tick, and cleared by Tick when it ends.
        /// </summary>
        private sealed class Chain
        {
            public CharacterBody Attacker;
            public List<CharacterBody> Targets;   // 按距离从近到远排好的补射目标
            public HashSet<CharacterBody> Hit;    // 已经打中过的（含第一次手动开火那名）
            /// <summary>
            /// Moves forward only, so a target is never visited twice.
            /// </summary>
            public int Index;                     // 下一个要补射的下标
            public float NextTime;                // 下一发时间
        }
    }
}
