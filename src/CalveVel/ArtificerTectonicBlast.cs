/*
 * Changes the Tectonic Blast skill through Harmony in three independent parts, all driven by Patch
 * once Init has bound the config: a ProjectileSimple.Start postfix that raises the forward speed
 * of shard projectiles, FireWave/FireShard prefixes plus a FireShard transpiler that aim the first
 * shard of each wave exactly at the crosshair, and a PlayAttackEffect transpiler plus postfix that
 * replace recoil with upward velocity. Static state links the parts. The wave counter and
 * _centerShot flag carry data from the prefixes into ApplySpreadCentered within the same FireShard
 * call. The cached prefab and base speed are reused for every projectile after the first lookup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Mage.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 工匠「构造爆破 / Tectonic Blast」（FireEarthShards）相关调整。
    ///
    /// ① 把发射出去的火碎片射弹的向前飞行速度提高到原版的 2 倍：
    ///    挂 ProjectileSimple.Start 的 Postfix，只处理 FireEarthShards.projectilePrefab 对应的射弹。
    ///
    /// ② 每一波的第一枚射弹 yaw=0 且跳过随机散布，直射准星：
    ///    FireWave 的 Prefix 归零计数，FireShard 的 Prefix 标记第一枚，
    ///    FireShard 的 Transpiler 把 Util.ApplySpread 换成 <see cref="ApplySpreadCentered"/>。
    ///
    /// ③ 移除原版 PlayAttackEffect() 里那股「发射时向后推」的后坐力，只保留向上的力：
    ///    Transpiler 把后坐力段 NOP 掉；Postfix 在 authority 端给 characterMotor.velocity
    ///    叠加向上速度 = 配置的力 ÷ 100。
    /// </summary>
    public static class ArtificerTectonicBlast
    {
        private const string Section = "Artificer";
        /// <summary>
        /// 发射时那一次想要的向上「力」，会除以 ForceToVelocity 换算成速度。
        /// </summary>
        private const float DefaultLiftForce = 2933.7f;
        /// <summary>力 → 速度的换算：游戏里的力除以它才是速度。</summary>
        private const float ForceToVelocity = 100f;
        /// <summary>火碎片射弹飞行速度倍率。</summary>
        private const float ProjectileSpeedMultiplier = 2f;

        /// <summary>
        /// Stays null until Init runs. LiftForce then falls back to DefaultLiftForce, so Summary
        /// and the postfix still have a value if Init was skipped.
        /// </summary>
        private static ConfigEntry<float> _liftForce;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // The postfix reads the entry's Value through LiftForce on every shot, so a changed
            // value is picked up without re-patching. The figure in the Patch log is only the
            // value at patch time.
            _liftForce = cfg.Bind(Section, "TectonicBlastLiftForce", DefaultLiftForce, "工匠 SHIFT「构造爆破 / Tectonic Blast」发射射弹时施加的向上力的大小。\n原版那股「发射时向后推」的后坐力已移除，这里只保留向上的力。\n游戏里的力会除以 100 换算成速度：2933.7 = 向上速度 +29.34 m/s。\n设成 0 或负数表示不施加向上力。");
        }

        public static string Summary()
        {
            float force = LiftForce();
            // When force <= 0 the whole tag is returned empty, including the speed and aim parts.
            // With the default force, 2933.7 / 100 prints as 29.34 m/s.
            return force <= 0f ? "" : " [构造爆破:射弹速度 x" + ProjectileSpeedMultiplier.ToString("0.##") + " 向上推力 +" + (force / ForceToVelocity).ToString("0.##") + "m/s 每波一枚直射准星]";
        }

        private static float LiftForce()
        {
            return _liftForce == null ? DefaultLiftForce : _liftForce.Value;
        }

        public static void Patch(Harmony harmony)
        {
            // ① 射弹提速（不依赖 FireEarthShards 状态机）
            MethodInfo projectileStart = AccessTools.Method(typeof(ProjectileSimple), "Start");
            // Installed before the FireEarthShards type check. The postfix still returns early
            // whenever ShardPrefabField could not be resolved, because EnsureShardPrefab then
            // fails.
            if (projectileStart == null)
            {
                Log(LogLevel.Warning, "构造爆破（射弹提速）补丁跳过：取不到 ProjectileSimple.Start。");
            }
            else
            {
                harmony.Patch(projectileStart, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "ProjectileSimpleStartPostfix")));
                Log(LogLevel.Info, "补丁已挂载：ProjectileSimple.Start <- ProjectileSimpleStartPostfix()（构造爆破：射弹飞行速度 ×" + ProjectileSpeedMultiplier.ToString("0.##") + "）");
            }

            // Returning here skips both the aim patches and the lift patches. They all need
            // methods looked up on this type.
            if (FireEarthShardsType == null)
            {
                Log(LogLevel.Warning, "构造爆破（额外升力）补丁跳过：取不到 EntityStates.Mage.Weapon.FireEarthShards。");
                return;
            }

            // ② 每波第一枚直射准星：FireWave 计数归零，FireShard 标记第一枚并跳过随机散布。
            MethodInfo fireWave = AccessTools.Method(FireEarthShardsType, "FireWave");
            MethodInfo fireShard = AccessTools.Method(FireEarthShardsType, "FireShard");
            // Both methods are required together. The FireWave prefix resets the counter that the
            // FireShard prefix reads, so without the reset only the very first shard ever fired
            // would be centred.
            if (fireWave == null || fireShard == null)
            {
                Log(LogLevel.Warning, "构造爆破（准星直射）补丁跳过：取不到 FireWave / FireShard。");
            }
            else
            {
                harmony.Patch(fireWave,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "FireWavePrefix")));
                harmony.Patch(fireShard,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "FireShardPrefix")),
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "FireShardTranspiler")));
                Log(LogLevel.Info, "补丁已挂载：Mage.Weapon.FireEarthShards.FireWave <- FireWavePrefix（每波计数），FireShard <- FireShardPrefix + FireShardTranspiler（第一枚 yaw=0 且跳过随机散布，直射准星）");
            }

            // ③ 发射时向上升力
            // 原版在 PlayAttackEffect() 里施加一股向后的后坐力：
            //     1. Transpiler 把这段后坐力 NOP 掉；
            //     2. Postfix 再叠加向上的速度。
            if (MotorProperty == null || AuthorityProperty == null)
            {
                Log(LogLevel.Warning, "构造爆破（额外升力）补丁跳过：取不到 EntityState.characterMotor / isAuthority。");
            }
            else
            {
                // The transpiler and postfix go on in one Patch call, so recoil removal and the
                // added lift are installed together or not at all.
                MethodInfo playAttackEffect = AccessTools.Method(FireEarthShardsType, "PlayAttackEffect");
                if (playAttackEffect != null)
                {
                    harmony.Patch(playAttackEffect,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "PlayAttackEffectPostfix")),
                        transpiler: new HarmonyMethod(AccessTools.Method(typeof(ArtificerTectonicBlast), "PlayAttackEffectTranspiler")));
                    Log(LogLevel.Info, "补丁已挂载：Mage.Weapon.FireEarthShards.PlayAttackEffect <- PlayAttackEffectTranspiler（移除原版后坐力）+ PlayAttackEffectPostfix（构造爆破：只保留向上 +" + (LiftForce() / ForceToVelocity).ToString("0.##") + " m/s）");
                }
                else
                {
                    Log(LogLevel.Warning, "构造爆破（额外升力）补丁跳过：取不到 FireEarthShards.PlayAttackEffect。");
                }
            }
        }

        /// <summary>
        /// PlayAttackEffect() 执行完之后，在 authority 端给角色叠加向上速度（力 ÷ ForceToVelocity）。
        /// </summary>
        public static void PlayAttackEffectPostfix(object __instance)
        {
            try
            {
                float force = LiftForce();
                if (force <= 0f)
                {
                    return;
                }
                // __instance is typed as object, so the type check guards the reflective property
                // reads below against being used on some other state.
                if (__instance == null || FireEarthShardsType == null || !FireEarthShardsType.IsInstanceOfType(__instance))
                {
                    return;
                }
                if (MotorProperty == null || AuthorityProperty == null)
                {
                    return;
                }
                // isAuthority is read by reflection. Anything other than a boxed true, including
                // null, skips the write, so only the authoritative side changes velocity.
                object authority = AuthorityProperty.GetValue(__instance, null);
                if (!(authority is bool) || !(bool)authority)
                {
                    return; // 只在 authority 端写 velocity
                }
                CharacterMotor motor = MotorProperty.GetValue(__instance, null) as CharacterMotor;
                if (motor == null)
                {
                    return;
                }

                // With the default 2933.7, speed = 29.337. It is added to whatever velocity the
                // motor already has, not set as an absolute value.
                float speed = force / ForceToVelocity;
                motor.velocity += Vector3.up * speed;

                // _logged is static and never reset, so this success message appears once per
                // process.
                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "构造爆破：原版后坐力已移除，只给了 +" + speed.ToString("0.##") + " m/s 的向上速度（力 " + force.ToString("0") + " ÷ 100）；当前速度 " + motor.velocity.ToString("0.##") + "。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "构造爆破（额外升力）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 把 PlayAttackEffect() 里原版的后坐力段（characterMotor 判空 / isGrounded 判定 /
        /// selfKnockbackSpeed 乘方向 / 写回 velocity）替换成 NOP。特征核对不通过时原样返回。
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayAttackEffectTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The work is done on a copy. Any failed check or exception returns the instructions
            // unchanged, which leaves the recoil in place.
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            try
            {
                // 1) 找到首个写入 "velocity" 字段的 stfld。
                int stfldIndex = -1;
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].opcode == OpCodes.Stfld)
                    {
                        FieldInfo field = result[i].operand as FieldInfo;
                        if (field != null && field.Name == "velocity")
                        {
                            stfldIndex = i;
                            break;
                        }
                    }
                }

                // 2) 找到首个 get_isAuthority（= base.isAuthority 属性的 getter），用于判定删除范围的起点。
                int getAuthorityIndex = -1;
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].opcode == OpCodes.Call || result[i].opcode == OpCodes.Callvirt)
                    {
                        MethodInfo m = result[i].operand as MethodInfo;
                        if (m != null && m.Name == "get_isAuthority")
                        {
                            getAuthorityIndex = i;
                            break;
                        }
                    }
                }

                // getAuthorityIndex must be at least 1 because the range begins one instruction
                // before it. It must also come before the velocity store, or the range would be
                // inverted.
                if (stfldIndex < 0 || getAuthorityIndex < 1 || getAuthorityIndex > stfldIndex)
                {
                    Log(LogLevel.Warning, "构造爆破：Transpiler 未定位到后坐力段（stfld velocity=" + stfldIndex + " / get_isAuthority=" + getAuthorityIndex + "），原版后坐力可能保留。");
                    return result;
                }

                // 后坐力段 = [get_isAuthority 第一次出现的位置 − 1, stfld velocity 第一次出现的位置]。
                int rangeStart = getAuthorityIndex - 1;
                int rangeEnd = stfldIndex; // 包含 stfld 本身

                // 「绝对是后坐力」的核对：这段里必须能同时看到这三样，缺一个就别动。
                bool sawIsGroundedCall = false;
                bool sawKnockbackField = false;
                bool sawMultiplyCall = false;
                for (int i = rangeStart; i <= rangeEnd; i++)
                {
                    object operand = result[i].operand;
                    MethodInfo method = operand as MethodInfo;
                    if (method != null)
                    {
                        if (method.Name == "get_isGrounded")
                        {
                            sawIsGroundedCall = true;
                        }
                        if (method.Name == "op_Multiply")
                        {
                            sawMultiplyCall = true;
                        }
                    }
                    if (result[i].opcode == OpCodes.Ldsfld)
                    {
                        FieldInfo field = operand as FieldInfo;
                        if (field != null && field.Name == "selfKnockbackSpeed")
                        {
                            sawKnockbackField = true;
                        }
                    }
                }
                if (!sawIsGroundedCall || !sawKnockbackField || !sawMultiplyCall)
                {
                    Log(LogLevel.Warning, "构造爆破：Transpiler 校验后坐力段特征不符（grounded=" + sawIsGroundedCall + " knock=" + sawKnockbackField + " mul=" + sawMultiplyCall + "），跳过以免影响原版。");
                    return result;
                }

                // Instructions are turned into Nop in place rather than removed. Any labels on
                // them stay attached, so branches targeting them still land on a valid instruction
                // and the list length is unchanged.
                for (int i = rangeStart; i <= rangeEnd; i++)
                {
                    result[i].opcode = OpCodes.Nop;
                    result[i].operand = null;
                }

                Log(LogLevel.Info, "构造爆破：已 NOP 原版后坐力段（指令 " + rangeStart + "~" + rangeEnd + "，共 " + (rangeEnd - rangeStart + 1) + " 条），只保留 mod 的向上力。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "构造爆破后坐力移除异常（已忽略，原版后坐力可能保留）：" + ex.GetType().Name + " " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// ProjectileSimple.Start 之后：只对火碎片射弹把飞行速度设为原版基准 × ProjectileSpeedMultiplier。
        /// </summary>
        public static void ProjectileSimpleStartPostfix(ProjectileSimple __instance)
        {
            try
            {
                if (__instance == null || !EnsureShardPrefab())
                {
                    return;
                }
                if (!IsShardProjectile(__instance.gameObject))
                {
                    return;
                }

                // The base speed is resolved once, on the first shard seen. The prefab's value is
                // preferred, and the first instance's current speed is used only if the prefab has
                // no ProjectileSimple.
                if (_baseProjectileSpeed < 0f)
                {
                    ProjectileSimple prefabSimple = _shardPrefab.GetComponent<ProjectileSimple>();
                    _baseProjectileSpeed = prefabSimple == null ? __instance.desiredForwardSpeed : prefabSimple.desiredForwardSpeed;
                    if (prefabSimple == null && !_loggedMissingSpeedComponent)
                    {
                        _loggedMissingSpeedComponent = true;
                        Log(LogLevel.Warning, "构造爆破：火碎片预制体上没有 ProjectileSimple，速度基准改用第一枚射弹的当前值（" + _baseProjectileSpeed.ToString("0.##") + "）。");
                    }
                    Log(LogLevel.Info, "构造爆破：火碎片原版飞行速度 = " + _baseProjectileSpeed.ToString("0.##") + "，目标 = " + (_baseProjectileSpeed * ProjectileSpeedMultiplier).ToString("0.##") + "。");
                }

                // A non-positive base, whether from the prefab or the fallback, disables the boost
                // entirely instead of producing zero or negative speed.
                if (_baseProjectileSpeed <= 0f)
                {
                    return;
                }

                float targetSpeed = _baseProjectileSpeed * ProjectileSpeedMultiplier;
                // Skips projectiles already at the target, so they are neither rewritten nor
                // counted. If the base were 50, the target would be 100, and an instance already
                // at 100 returns here.
                if (Mathf.Abs(__instance.desiredForwardSpeed - targetSpeed) < 0.001f)
                {
                    return;
                }

                // Start has already run by the time this postfix fires. The field is set, and
                // SetForwardSpeed is also invoked when it exists.
                __instance.desiredForwardSpeed = targetSpeed;
                if (SetForwardSpeedMethod != null)
                {
                    SetForwardSpeedMethod.Invoke(__instance, new object[] { targetSpeed });
                }

                _boostedCount++;
                // Logs the first boosted shard and then every 20th one (20, 40, …), limiting log
                // volume.
                if (_boostedCount == 1 || _boostedCount % 20 == 0)
                {
                    Log(LogLevel.Info, "构造爆破：射弹已加速至 " + targetSpeed.ToString("0.##") + "（累计 " + _boostedCount + " 枚）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "构造爆破（射弹提速）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>取到 FireEarthShards.projectilePrefab 并缓存；取不到返回 false。</summary>
        private static bool EnsureShardPrefab()
        {
            if (_shardPrefab != null)
            {
                return true;
            }
            if (ShardPrefabField == null)
            {
                return false;
            }
            // projectilePrefab is read as a static field with a null instance. A null result is
            // not cached, so the lookup is retried on later calls until it succeeds.
            _shardPrefab = ShardPrefabField.GetValue(null) as GameObject;
            return _shardPrefab != null;
        }

        /// <summary>判断射弹是否为火碎片：优先按 ProjectileCatalog 的预制体比较，否则按名字前缀。</summary>
        private static bool IsShardProjectile(GameObject projectile)
        {
            if (projectile == null || _shardPrefab == null)
            {
                return false;
            }
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller != null)
            {
                GameObject catalogPrefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
                if (catalogPrefab != null)
                {
                    // Once a catalog prefab is found, only an identical reference or an exactly
                    // equal name counts. The name-prefix fallback below is not tried.
                    return (object)catalogPrefab == (object)_shardPrefab || string.Equals(catalogPrefab.name, _shardPrefab.name, StringComparison.Ordinal);
                }
            }
            // The prefix test matches instantiated copies, whose names begin with the prefab name
            // followed by Unity's clone suffix.
            return projectile.name.StartsWith(_shardPrefab.name, StringComparison.Ordinal);
        }

        /// <summary>火碎片射弹预制体，用于把本 mod 要加速的射弹和其他来源的射弹区分开。</summary>
        private static GameObject _shardPrefab;

        /// <summary>火碎片预制体上原版 ProjectileSimple.desiredForwardSpeed 的基准值（拿不到就退回第一枚射弹的当前值）。</summary>
        private static float _baseProjectileSpeed = -1f;

        /// <summary>本局已加速的射弹累计数（只用来控日志频率）。</summary>
        private static int _boostedCount = 0;

        /// <summary>火碎片预制体是否缺少 ProjectileSimple（只用来打一次日志）。</summary>
        private static bool _loggedMissingSpeedComponent = false;

        /// <summary>ProjectileSimple.SetForwardSpeed 的方法句柄（取不到时只改 desiredForwardSpeed）。</summary>
        private static readonly MethodInfo SetForwardSpeedMethod = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");

        /// <summary><see cref="FireEarthShards"/> 的类型句柄（取不到时所有补丁静默跳过）。</summary>
        private static readonly Type FireEarthShardsType = AccessTools.TypeByName("EntityStates.Mage.Weapon.FireEarthShards");

        /// <summary>EntityState 的 characterMotor 属性句柄。</summary>
        private static readonly PropertyInfo MotorProperty = AccessTools.Property(typeof(EntityState), "characterMotor");

        /// <summary>EntityState 的 isAuthority 属性句柄（只对 authority 执行）。</summary>
        private static readonly PropertyInfo AuthorityProperty = AccessTools.Property(typeof(EntityState), "isAuthority");

        /// <summary>FireEarthShards.projectilePrefab 字段句柄（用于识别火碎片射弹）。</summary>
        private static readonly FieldInfo ShardPrefabField = FireEarthShardsType == null ? null : AccessTools.Field(FireEarthShardsType, "projectilePrefab");

        /// <summary>本局是否已打过一次生效日志。</summary>
        private static bool _logged = false;

        /// <summary>每波第 0 枚落准星 / 之后的射弹随机散布（均由 <see cref="FireShardTranspiler"/> 对 Util.ApplySpread 的调用改写）。</summary>
        private static int _shardsInWave = 0;
        /// <summary>
        /// Set by FireShardPrefix and read by ApplySpreadCentered inside the same FireShard call.
        /// Between calls it keeps the last shard's value.
        /// </summary>
        private static bool _centerShot = false;

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// FireWave() 开始时计数归零，这一波的第一枚射弹由 <see cref="FireShardPrefix"/> 标记。
        /// </summary>
        private static void FireWavePrefix()
        {
            // Resetting here makes the next FireShard call in this wave the centred one.
            _shardsInWave = 0;
        }

        /// <summary>
        /// 每一枚火碎片发射前：这一波的第一枚把 yawAngle 设为 0 并用 _centerShot 标记，
        /// 由 <see cref="FireShardTranspiler"/> 调用的 <see cref="ApplySpreadCentered"/> 跳过随机散布。
        /// </summary>
        private static void FireShardPrefix(ref float yawAngle)
        {
            // Example: in a wave of three shards the prefix sees counts 0, 1 and 2. Only the first
            // gets yaw 0 and _centerShot true; the other two keep their own yaw and the normal
            // spread.
            if (_shardsInWave == 0)
            {
                _centerShot = true;
                yawAngle = 0f;
            }
            else
            {
                _centerShot = false;
            }
            _shardsInWave++;
        }

        /// <summary>
        /// 把 FireShard 里第一处 Util.ApplySpread 调用改写为调用本类的 <see cref="ApplySpreadCentered"/>：
        /// 每波第一枚落准星、之后的照旧随机散布。
        /// </summary>
        public static IEnumerable<CodeInstruction> FireShardTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            MethodInfo replacement = AccessTools.Method(typeof(ArtificerTectonicBlast), "ApplySpreadCentered");
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i].opcode != OpCodes.Call && result[i].opcode != OpCodes.Callvirt)
                {
                    continue;
                }
                MethodInfo method = result[i].operand as MethodInfo;
                // The match is by name only, and only the first such call is redirected. The
                // replacement must take the same arguments in the same order, because the original
                // arguments are already on the stack.
                if (method != null && method.Name == "ApplySpread")
                {
                    result[i].operand = replacement;
                    Log(LogLevel.Info, "构造爆破：散布补丁已挂载，每波第一枚直射准星、跳过随机噪声。");
                    return result;
                }
            }
            Log(LogLevel.Warning, "构造爆破：散布补丁未找到 Util.ApplySpread，准星直射未生效。");
            return result;
        }

        /// <summary>
        /// 与 RoR2.Util.ApplySpread 同签名的替身：一波里第一枚直接返回瞄准方向，
        /// 其余射弹照旧走原版随机散布。
        /// </summary>
        public static Vector3 ApplySpreadCentered(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw, float bonusPitch)
        {
            // For the centred shot, the bonus yaw and pitch arguments are ignored along with the
            // random spread.
            if (_centerShot)
            {
                return aimDirection;
            }
            return RoR2.Util.ApplySpread(aimDirection, minSpread, maxSpread, spreadYawScale, spreadPitchScale, bonusYaw, bonusPitch);
        }

    }
}
