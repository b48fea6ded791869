/*
 * Rescales Desperado revolver damage and grants an extra skull stack when a boss is hit. Init
 * binds three config entries. Patch installs two Harmony postfixes through Apply, which logs and
 * skips any target or patch method it cannot find. SkullRevolverPostfix multiplies the outgoing
 * BulletAttack.damage by a base-damage ratio and by a stack ratio taken from the shooter's
 * BanditSkull count, so both changes are relative to the vanilla numbers. ProcessHitEnemyPostfix
 * runs on the server after a hit and adds one BanditSkull buff to a Bandit attacker when a
 * Desperado bullet hits a living boss.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Bandit2.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// R 技能「亡命徒」调整（<c>FireSidearmSkullRevolver.ModifyBullet</c> 收 <c>BulletAttack</c>，
    /// <c>GlobalEventManager.ProcessHitEnemy</c> 收 <c>DamageInfo</c> + 受击目标的 GameObject）。
    ///
    /// □ 倍率：基础倍率 600% → <see cref="DesperadoDamagePercent"/>（默认 800%）。
    ///   做法 = 在 <c>ModifyBullet</c> 之后按「配置倍率 ÷ 原版 600」等比放大 <c>BulletAttack.damage</c>。
    /// □ 叠层增伤：原版每层 +10% → <see cref="StackBonusPercent"/>（默认 +5%），只增伤亡命徒自己。
    ///   做法 = 按 <c>(1 + 配置层加成 × 层数) / (1 + 原版层加成 × 层数)</c> 缩放 <c>BulletAttack.damage</c>，
    ///   层数取子弹 owner 身上的 <c>RoR2Content.Buffs.BanditSkull</c>。
    /// □ <b>命中首领 +1 层</b>（<see cref="BossHitGrantsStack"/>，默认开）：
    ///   亡命徒命中活着的敌方首领（<see cref="CharacterBody.isBoss"/>）时，服务端额外给攻击者 +1 层亡命徒 buff。
    /// </summary>
    public static class DesperadoTweak
    {
        /// <summary>原版基础倍率（600%）</summary>
        private const float VanillaDamagePercent = 600f;

        /// <summary>原版每层加成（+10%）</summary>
        private const float VanillaStackBonus = 0.10f;

        /// <summary>
        /// A percent value: 800 means 800%. It is applied as a ratio against VanillaDamagePercent,
        /// not as an absolute multiplier.
        /// </summary>
        internal static ConfigEntry<float> DesperadoDamagePercent;

        /// <summary>
        /// 每层叠层加成（0.05 = 每层 +5%，原版是 +10%）。<b>只增伤亡命徒这个技能</b>（恢复原版对象）。
        /// </summary>
        internal static ConfigEntry<float> StackBonusPercent;

        /// <summary>
        /// 命中首领 +1 层。亡命徒命中敌方首领（<see cref="CharacterBody.isBoss"/>）
        /// 时，额外给攻击者 +1 层亡命徒 buff（<c>RoR2Content.Buffs.BanditSkull</c>）。
        /// </summary>
        internal static ConfigEntry<bool> BossHitGrantsStack;

        /// <summary>
        /// _revolverFired and _bossStackFired make each postfix log only once. The first exception
        /// in the boss hook also sets _bossStackFired.
        /// </summary>
        private static ManualLogSource _log;
        private static bool _revolverFired;
        private static bool _bossStackFired;

        public static void Init(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;

            DesperadoDamagePercent = config.Bind(
                "Desperado", "DesperadoDamagePercent", 800f,
                "亡命徒（替换 R 技能）的基础伤害倍率。800 = 800%，原版是 600。\n" +
                "熄灯的倍率在 [LightsOut] LightsOutDamagePercent 里单独设置。");
            StackBonusPercent = config.Bind(
                "Desperado", "StackBonusPercent", 0.05f,
                "每层「亡命徒」叠层 buff（BanditSkull）提供的技能伤害加成，只增伤亡命徒自己（恢复原版对象）。\n" +
                "0.05 = 每层 +5%（原版是 0.10 = +10%）。\n" +
                "800% 的 5% = 40% 倍率。");
            BossHitGrantsStack = config.Bind(
                "Desperado", "BossHitGrantsStack", true,
                "亡命徒命中首领敌人（CharacterBody.isBoss）时，是否额外给攻击者 +1 层「亡命徒」buff。");
        }

        /// <summary>挂两个补丁：找不到目标方法/补丁方法就记一行日志，不抛异常（防御式：游戏改版不崩插件）。</summary>
        public static void Patch(HarmonyLib.Harmony harmony)
        {
            // No parameter types are given, so ModifyBullet is looked up by name alone.
            Apply(harmony, typeof(FireSidearmSkullRevolver),
                "ModifyBullet", "SkullRevolverPostfix");
            // ProcessHitEnemy is looked up by its (DamageInfo, GameObject) signature, which
            // selects that overload even if the name has others.
            Apply(harmony, typeof(global::RoR2.GlobalEventManager),
                "ProcessHitEnemy", "ProcessHitEnemyPostfix",
                new[] { typeof(DamageInfo), typeof(GameObject) });
        }

        private static void Apply(HarmonyLib.Harmony harmony, Type targetType, string targetMethod, string patchMethod)
        {
            Apply(harmony, targetType, targetMethod, patchMethod, null);
        }

        private static void Apply(HarmonyLib.Harmony harmony, Type targetType, string targetMethod,
            string patchMethod, Type[] parameters)
        {
            string label = targetType.Name + "." + targetMethod;
            MethodInfo original = parameters == null
                ? AccessTools.Method(targetType, targetMethod)
                : AccessTools.Method(targetType, targetMethod, parameters);
            // The postfix is found by name on this class, so renaming SkullRevolverPostfix or
            // ProcessHitEnemyPostfix leads to the logged error below.
            MethodInfo postfix = AccessTools.Method(typeof(DesperadoTweak), patchMethod);

            if (original == null)
            {
                Log(LogLevel.Error, "补丁失败：找不到目标方法 " + label);
                return;
            }
            if (postfix == null)
            {
                Log(LogLevel.Error, "补丁失败：找不到补丁方法 " + patchMethod);
                return;
            }
            try
            {
                // An exception while patching is caught and logged, so one failed patch still
                // leaves the other in place.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Log(LogLevel.Info, "补丁已挂载：" + label + " ← " + patchMethod + "()");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "补丁异常：" + label + " —— " + e.Message);
            }
        }

        public static string Summary()
        {
            // Reads .Value with no null check, so this must only be called after Init has bound
            // the entries.
            return "R 技能：亡命徒 基础倍率 " + VanillaDamagePercent.ToString("0") + "% → " +
                   DesperadoDamagePercent.Value.ToString("0") + "%（熄灯见 [LightsOut]）；" +
                   "叠层增伤恢复原版对象（只增伤亡命徒）：每层 +" + (VanillaStackBonus * 100f).ToString("0") +
                   "% → +" + (StackBonusPercent.Value * 100f).ToString("0.##") +
                   "%（" + (800f).ToString("0") + "% 的 " + (StackBonusPercent.Value * 100f).ToString("0.##") +
                   "% = " + (800f * StackBonusPercent.Value).ToString("0") + "% 倍率）；" +
                   (BossHitGrantsStack.Value
                       ? "命中首领敌人时 +1 层。"
                       : "命中首领不给层。");
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>身体上的亡命徒 buff 层数；身体为空返回 0。</summary>
        private static int StacksOf(CharacterBody body)
        {
            return body == null ? 0 : body.GetBuffCount(RoR2Content.Buffs.BanditSkull);
        }

        /// <summary>
        /// FireSidearmSkullRevolver.ModifyBullet 的 postfix，按「相对比例」改 <c>bulletAttack.damage</c>：
        ///   1) 基础倍率：× (DesperadoDamagePercent ÷ 原版基础倍率)；
        ///   2) 叠层增伤：× (1 + StackBonusPercent × 层数) ÷ (1 + 原版层加成 × 层数)，
        ///      层数取子弹 owner 身上的 BanditSkull；不叠时无变化。
        ///   3) 命中首领 +1 层：见 <c>ProcessHitEnemyPostfix</c>。
        /// 第一次生效时记一行日志。
        /// </summary>
        public static void SkullRevolverPostfix(FireSidearmSkullRevolver __instance, BulletAttack bulletAttack)
        {
            // Harmony matches bulletAttack to the ModifyBullet parameter by name, and __instance
            // to the firing state, so both names must stay exactly as they are.
            if (bulletAttack == null)
            {
                return; // 防御性判断
            }

            if (DesperadoDamagePercent != null)
            {
                // 相对比例：原版强度下恒 1 → 不改
                float ratio = DesperadoDamagePercent.Value / VanillaDamagePercent;
                // Example: 800 ÷ 600 = 1.333, so a bullet with damage 60 becomes 80. At exactly
                // 600 the ratio is 1 and damage is left alone.
                if (Math.Abs(ratio - 1f) > 0.0001f)
                {
                    bulletAttack.damage *= ratio;
                }
            }

            // Stacks are read from the shooter's body when the bullet fires. A missing owner or
            // body gives 0 stacks, and then there is no stack scaling.
            int stacks = StacksOf(BodyOf(bulletAttack));
            if (stacks > 0 && StackBonusPercent != null)
            {
                float vanilla = 1f + VanillaStackBonus * stacks;          // 原版乘区（0.1/层）
                float configured = 1f + StackBonusPercent.Value * stacks; // 配置乘区（只给亡命徒自己）
                // Multiplying by configured ÷ vanilla turns a 1 + 0.10 × stacks factor into 1 +
                // StackBonusPercent × stacks. Example: with 4 stacks, vanilla is 1.4 and
                // configured is 1.2, so damage is multiplied by about 0.857.
                if (vanilla > 0f)
                {
                    bulletAttack.damage *= configured / vanilla;
                }
            }

            // Logged once per session, on the first bullet.
            if (!_revolverFired)
            {
                _revolverFired = true;
                Log(LogLevel.Info,
                    "亡命徒倍率补丁已生效：" + VanillaDamagePercent.ToString("0") + "% → " +
                    (DesperadoDamagePercent != null ? DesperadoDamagePercent.Value.ToString("0") : "?") + "%，" +
                    "每层增伤 " + (VanillaStackBonus * 100f).ToString("0") + "% → " +
                    (StackBonusPercent != null ? (StackBonusPercent.Value * 100f).ToString("0.##") : "?") + "%" +
                    "（只增伤亡命徒）");
            }
        }

        /// <summary>子弹的射击者身体（<c>bulletAttack.owner</c> 是 GameObject 引用）；任何一环为空返回 null。</summary>
        private static CharacterBody BodyOf(BulletAttack bulletAttack)
        {
            if (bulletAttack == null || bulletAttack.owner == null)
            {
                return null;
            }
            return bulletAttack.owner.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// ProcessHitEnemy 后置补丁：攻击者是盗贼 && 命中带 GiveSkullOnKill（亡命徒的子弹）&&
        /// 受击目标是活着的敌方首领 → 攻击者 +1 层「亡命徒」（BanditSkull）。
        ///
        /// 仅服务端（<c>NetworkServer.active</c>）执行；DoT 伤害不算。第一次生效或出错时各记一行日志。
        /// </summary>
        public static void ProcessHitEnemyPostfix(DamageInfo damageInfo, global::UnityEngine.GameObject victim)
        {
            try
            {
                if (BossHitGrantsStack == null || !BossHitGrantsStack.Value)
                {
                    return;
                }
                // Buffs are added only on the server; clients return here.
                if (!NetworkServer.active)
                {
                    return;
                }
                if (damageInfo.attacker == null || victim == null)
                {
                    return;
                }
                if (damageInfo.dotIndex != DotController.DotIndex.None)
                {
                    return; // DoT 刷伤害不算「首领命中」事件
                }
                // The GiveSkullOnKill flag is the marker that tells Desperado bullets apart from
                // other hits.
                if ((damageInfo.damageType.damageType & DamageType.GiveSkullOnKill) == 0)
                {
                    return; // 只算亡命徒自己的子弹
                }
                CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
                // The Bandit2Body index is looked up lazily, and a flagged hit from any other
                // attacker is ignored.
                if (attacker == null || attacker.bodyIndex != BanditBodyIndex())
                {
                    return; // 攻击者不是盗贼
                }
                CharacterBody victimBody = victim.GetComponent<CharacterBody>();
                if (victimBody == null || !victimBody.isBoss)
                {
                    return; // 只有敌方首领（CharacterBody.isBoss）算
                }
                // A missing healthComponent does not block the stack; only a boss known to be dead
                // does.
                if (victimBody.healthComponent != null && !victimBody.healthComponent.alive)
                {
                    return; // 已经被打死的首领不算
                }
                // Each qualifying call adds exactly one stack.
                attacker.AddBuff(RoR2Content.Buffs.BanditSkull);
                if (!_bossStackFired)
                {
                    _bossStackFired = true;
                    Log(LogLevel.Info, "亡命徒命中首领：+1 层（BanditSkull）。");
                }
            }
            catch (Exception e)
            {
                if (!_bossStackFired)
                {
                    _bossStackFired = true;
                    Log(LogLevel.Warning, "亡命徒命中首领给层异常（已忽略本次）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>Bandit2Body 目录索引。还没查到时才调 BodyCatalog.FindBodyIndex。</summary>
        private static BodyIndex BanditBodyIndex()
        {
            // Any result other than None is cached for the session. While the result stays None,
            // the catalog lookup repeats on each call.
            if (_banditIndex == BodyIndex.None)
            {
                _banditIndex = BodyCatalog.FindBodyIndex("Bandit2Body");
            }
            return _banditIndex;
        }

        /// <summary>未查 = <c>BodyIndex.None</c> 哨兵。</summary>
        private static BodyIndex _banditIndex = BodyIndex.None;
    }
}
