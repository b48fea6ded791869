/*
 * Extends the kill credit of the DamageType bits ResetCooldownsOnKill and GiveSkullOnKill, so a
 * target that dies shortly after being hit still counts as a kill for that skill. A bullet or
 * incoming damage carrying one of the bits records a timed mark in the shared static Marks table,
 * keyed by the victim's HealthComponent. While that mark is live, later damage to the victim from
 * the same shooter, or from an attacker with no body, has the bit ORed back in. The death postfix
 * removes the mark and logs when the fatal damage carried the bit. Init must run before Patch,
 * because IsEnabled stays false until the config is bound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BanditSmokeBombSpeed
{
    /// <summary>
    /// 「熄灯」/「亡命徒」击杀归属补丁。
    ///
    /// 子弹带 ResetCooldownsOnKill（熄灯）或 GiveSkullOnKill（亡命徒）位时，命中目标会留下一条带时限的标记；
    /// 标记未过期期间，目标受到的伤害会补上同一个位，这样目标在窗口内死亡（哪怕是持续伤害打死的）也算作该技能的击杀。
    ///
    /// 挂三个补丁（全程不动伤害数值）：
    ///   1) BulletAttack.Fire() 开头：给 hitCallback 包一层，命中时记下「谁被这发弹命中了」；
    ///   2) HealthComponent.TakeDamage(DamageInfo) 开头：带位的命中也在这里挂标记（非房主玩家的子弹在他自己的机器上开火）；
    ///      受击者标记未过期 ⇒ 补上对应位；
    ///      攻击者没有 CharacterBody 时换成命中时记下的那个人，攻击者是别人时不补；
    ///   3) GlobalEventManager.OnCharacterDeath(DamageReport) 末尾：清掉这条标记，补位生效时写一条日志。
    ///
    /// 配置（[KillCredit] 段）：
    ///   Enabled       = true | false   —— 关掉 = 完全回到原版判定；
    ///   WindowSeconds = 0.1            —— 命中后多久之内的死亡算作该技能的击杀（秒）。
    /// </summary>
    public static class BanditKillCredit
    {
        private const string Section = "KillCredit";

        /// <summary>「一次命中造成的死亡」的默认宽限窗口（0.1 秒）。</summary>
        private const float DefaultWindowSeconds = 0.1f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _windowSeconds;
        private static ManualLogSource _log;

        public static bool IsEnabled
        {
            // False until Init has bound the entry, so every patch method does nothing if Init was
            // skipped.
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>绑定 [KillCredit] 配置项；必须在 Awake 里（Harmony 挂载之前）调一次。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "Enabled", true,
                "是否让「熄灯」「亡命徒」的命中带 0.1 秒的击杀宽限窗口：\n" +
                "子弹命中目标后，只要目标在这段时间内死亡（哪怕是流血、燃烧等持续伤害打死的），\n" +
                "这次死亡都算作该技能的击杀 —— 熄灯照常刷新其它技能，亡命徒照常叠一层骷髅。\n" +
                "false = 完全回到原版：只有最后一击是这把左轮打的才算。");
            _windowSeconds = cfg.Bind(Section, "WindowSeconds", DefaultWindowSeconds,
                "命中后多久之内的死亡算作该技能的击杀（秒）。0.1 = 原版两把左轮的开火节奏；\n" +
                "0 = 关掉宽限（等价于只认最后一击）。");
        }

        public static void Patch(Harmony harmony)
        {
            // Enabled is checked here only once, at startup, and when false no patch is installed.
            // The prefixes also recheck IsEnabled, so turning it off later stops marking and
            // bit-adding but leaves the hooks in place.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "击杀归属：已按配置关闭，保持原版判定。");
                return;
            }

            try
            {
                MethodInfo fire = FindFire();
                MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamage",
                    new[] { typeof(DamageInfo) });
                MethodInfo onDeath = AccessTools.Method(typeof(GlobalEventManager), "OnCharacterDeath",
                    new[] { typeof(DamageReport) });

                // All three targets must resolve; if any is missing none is patched, so the
                // marking and clearing halves never run without each other.
                if (fire == null || takeDamage == null || onDeath == null)
                {
                    Log(LogLevel.Warning, "击杀归属：取不到 "
                        + (fire == null ? "BulletAttack.Fire " : string.Empty)
                        + (takeDamage == null ? "HealthComponent.TakeDamage " : string.Empty)
                        + (onDeath == null ? "GlobalEventManager.OnCharacterDeath" : string.Empty)
                        + "，本次不启用。");
                    return;
                }

                // As a prefix, Fire's hook swaps the hit callback before the original body runs.
                // The TakeDamage prefix edits the DamageInfo that the original method then uses.
                // The OnCharacterDeath postfix runs after the game's own death handling.
                harmony.Patch(fire, prefix: new HarmonyMethod(AccessTools.Method(typeof(BanditKillCredit),
                    nameof(BulletFirePrefix))));
                harmony.Patch(takeDamage, prefix: new HarmonyMethod(AccessTools.Method(typeof(BanditKillCredit),
                    nameof(TakeDamagePrefix))));
                harmony.Patch(onDeath, postfix: new HarmonyMethod(AccessTools.Method(typeof(BanditKillCredit),
                    nameof(CharacterDeathPostfix))));

                Log(LogLevel.Info, Summary());
            }
            catch (Exception e)
            {
                // Any reflection or patching failure is logged and swallowed; patches applied
                // before the throw stay installed.
                Log(LogLevel.Warning, "击杀归属（挂载补丁）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>挂载后的一行摘要（给启动日志用）。</summary>
        public static string Summary()
        {
            return "击杀归属：熄灯 / 亡命徒命中后 " + WindowSeconds().ToString("0.##")
                + " 秒内的死亡算作该技能击杀（补上 DamageType.ResetCooldownsOnKill / GiveSkullOnKill 位），别人的击杀不抢。";
        }

        private static float WindowSeconds()
        {
            // Falls back to 0.1 seconds when Init has not run. The value is read each time a mark
            // is made or logged, not cached.
            return _windowSeconds != null ? _windowSeconds.Value : DefaultWindowSeconds;
        }

        private static MethodInfo FindFire()
        {
            // 只看 BulletAttack 自己声明的方法，取无参的 Fire()。
            List<MethodInfo> methods = AccessTools.GetDeclaredMethods(typeof(BulletAttack));
            // Only methods declared on BulletAttack itself are scanned. The first parameterless
            // one named Fire is returned, and overloads with parameters are skipped.
            for (int i = 0; i < methods.Count; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name == "Fire" && method.GetParameters().Length == 0) return method;
            }
            return null;
        }

        private static KillKind KindOf(DamageTypeCombo combo)
        {
            // The combo is cast to its plain DamageType flags. LightsOut is tested first, so
            // damage carrying both bits counts as LightsOut.
            DamageType damageType = (DamageType)combo;
            if ((damageType & DamageType.ResetCooldownsOnKill) != 0) return KillKind.LightsOut;
            if ((damageType & DamageType.GiveSkullOnKill) != 0) return KillKind.Desperado;
            return KillKind.None;
        }

        // ============================ 1）给命中回调包一层，挂标记 ============================

        /// <summary>
        /// BulletAttack.Fire() 开头：__instance 就是这一发弹；若它的 damageType 带熄灯/亡命徒的位
        /// ⇒ 把 hitCallback 换成先挂标记、再调用原回调的那一层（自己不产伤）。
        /// </summary>
        private static void BulletFirePrefix(BulletAttack __instance)
        {
            // Marks are only recorded on the server, matching the server-only check in
            // TakeDamagePrefix. A non-host player's shots are fired on that player's machine, so
            // TakeDamagePrefix marks their hits as they arrive.
            if (!IsEnabled || !NetworkServer.active || __instance == null || __instance.owner == null) return;
            try
            {
                KillKind kind = KindOf(__instance.damageType);
                // Bullets with neither bit keep their original callback untouched.
                if (kind == KillKind.None) return;
                CharacterBody owner = __instance.owner.GetComponent<CharacterBody>();
                if (owner == null) return;

                // 包一层只是代理：原来的回调照常调用，没有原回调时返回 true。
                BulletAttack.HitCallback original = __instance.hitCallback;
                // The wrapper captures owner and kind at fire time, so every hit of this bullet
                // marks for that owner. MarkHit errors are caught inside, so the original callback
                // still runs and its return value is passed through.
                __instance.hitCallback = delegate(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
                {
                    try { MarkHit(owner, kind, ref hitInfo); }
                    catch (Exception e) { Log(LogLevel.Warning, "击杀归属（命中标记）异常（已忽略）：" + e.GetType().Name + " " + e.Message); }
                    return original == null || original(bulletAttack, ref hitInfo);
                };
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "击杀归属（挂接命中回调）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void MarkHit(CharacterBody owner, KillKind kind, ref BulletAttack.BulletHit hitInfo)
        {
            // Prefers hitHurtBox and falls back to hurtBox, which is the only field
            // TakeDamagePrefix fills in its synthetic hit.
            HurtBox hurtBox = hitInfo.hitHurtBox != null ? hitInfo.hitHurtBox : hitInfo.hurtBox;
            if (hurtBox == null || hurtBox.healthComponent == null) return;
            CharacterBody victimBody = hurtBox.healthComponent.body;
            // Self-hits, dead targets and health components without a body get no mark.
            if (victimBody == null || victimBody == owner || !hurtBox.healthComponent.alive) return;
            // 同队不标记。
            if (owner.teamComponent != null && victimBody.teamComponent != null
                && owner.teamComponent.teamIndex == victimBody.teamComponent.teamIndex) return;

            // The purge scan only happens once the table holds 64 or more entries.
            PurgeExpired();
            // A new hit overwrites any earlier mark on the same victim, so the latest shooter and
            // kind win and the window restarts. Example: with a window of 0.1, a hit at Time.time
            // 12.00 stores ExpireTime 12.10.
            Marks[victimBody.healthComponent] = new Mark
            {
                Owner = owner,
                Kind = kind,
                ExpireTime = Time.time + WindowSeconds()
            };
        }

        // ============================ 2）受击补位（被击中方仍在宽限窗口内时）============================

        /// <summary>
        /// HealthComponent.TakeDamage(DamageInfo) 开头：受击者的标记过期（或射手已不在）就移掉；
        /// 没过期 ⇒ 攻击者没有 CharacterBody 时换成命中时记下的那个人，攻击者是别人时不补，
        /// 否则给 damageType 补上这把左轮的对应位。
        /// </summary>
        private static void TakeDamagePrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            if (!IsEnabled || !NetworkServer.active || __instance == null) return;

            // A hit that still carries the revolver's bit marks its target here, so a non-host
            // player's shots get the window too.
            KillKind hitKind = KindOf(damageInfo.damageType);
            CharacterBody shooter = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // A hit whose attacker has no CharacterBody marks nothing here. The victim's
            // mainHurtBox stands in for the bullet's hurt box, so MarkHit's self, team and alive
            // checks apply unchanged.
            if (hitKind != KillKind.None && shooter != null && __instance.body != null)
            {
                BulletAttack.BulletHit hit = new BulletAttack.BulletHit { hurtBox = __instance.body.mainHurtBox };
                MarkHit(shooter, hitKind, ref hit);
            }

            Mark mark;
            // Marking runs before this lookup, so a bit-carrying hit finds its own fresh mark and
            // ORs in a bit it already has.
            if (!Marks.TryGetValue(__instance, out mark)) return;
            // The comparison is strict: with ExpireTime 12.10, damage at 12.10 still qualifies and
            // damage at 12.11 removes the mark. With WindowSeconds 0, damage in the same frame as
            // the hit still qualifies because Time.time equals ExpireTime. Owner == null uses
            // Unity's overloaded equality, so a destroyed shooter body also drops the mark.
            if (Time.time > mark.ExpireTime || mark.Owner == null)
            {
                Marks.Remove(__instance);
                return;
            }

            CharacterBody attackerBody = damageInfo.attacker != null
                ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Damage with no attacker body is reassigned to the marked shooter, so the kill is
            // reported as theirs. The object cast makes the comparison a plain reference check,
            // and damage from any other body leaves both attacker and bits unchanged.
            if (attackerBody == null) damageInfo.attacker = mark.Owner.gameObject;   // 攻击者换成命中时记下的射手
            else if ((object)attackerBody != mark.Owner) return;                    // 别人的伤害不补位

            // Only the bit for the marked kind is ORed in, and all other flags on the combo are
            // kept. The modified copy is then assigned back to damageInfo.
            DamageTypeCombo damageType = damageInfo.damageType;
            if (mark.Kind == KillKind.LightsOut) damageType.damageType |= DamageType.ResetCooldownsOnKill;
            else damageType.damageType |= DamageType.GiveSkullOnKill;
            damageInfo.damageType = damageType;
        }

        // ============================ 3）死亡结算：清标记 ============================

        /// <summary>
        /// GlobalEventManager.OnCharacterDeath(DamageReport) 末尾（不管谁打死的）：受击者挂着命中标记
        /// ⇒ 清掉这条标记；致死伤害带上了对应位时写一条日志。
        /// </summary>
        private static void CharacterDeathPostfix(DamageReport damageReport)
        {
            // Unlike the prefixes, this does not require NetworkServer.active, so marks are
            // cleared wherever deaths are reported.
            if (!IsEnabled || damageReport == null || damageReport.victim == null) return;
            try
            {
                HealthComponent victimHealth = damageReport.victim.GetComponent<HealthComponent>();
                if (victimHealth == null) return;
                Mark mark;
                if (!Marks.TryGetValue(victimHealth, out mark)) return;
                // The mark is removed on any death, whoever landed the fatal damage, and before
                // the credit check.
                Marks.Remove(victimHealth);
                if (mark.Owner == null) return;

                // The bit may come from the revolver hit itself or from TakeDamagePrefix; the log
                // line does not tell them apart.
                DamageType damageType = (DamageType)damageReport.damageInfo.damageType;
                bool credited = mark.Kind == KillKind.LightsOut
                    ? (damageType & DamageType.ResetCooldownsOnKill) != 0
                    : (damageType & DamageType.GiveSkullOnKill) != 0;
                if (credited)
                {
                    Log(LogLevel.Info, "击杀归属：" + GetName(damageReport.victimBody) + " 在「"
                        + (mark.Kind == KillKind.LightsOut ? "熄灯" : "亡命徒") + "」命中后 "
                        + WindowSeconds().ToString("0.##") + " 秒内死亡，本次已算作该技能的击杀。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "击杀归属（死亡结算）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static string GetName(CharacterBody body)
        {
            return body != null ? body.GetDisplayName() : "目标";
        }

        /// <summary>表里攒到 64 条以上才清一次过期项；窗口很短，这里只是兜底防泄漏。</summary>
        private const int PurgeThreshold = 64;

        private static void PurgeExpired()
        {
            // Below 64 entries nothing is scanned, so stale marks stay until their victim takes
            // damage or dies, or until a new hit overwrites them.
            if (Marks.Count < PurgeThreshold) return;
            float now = Time.time;
            Expired.Clear();
            foreach (KeyValuePair<HealthComponent, Mark> pair in Marks)
            {
                // Key == null uses Unity's overloaded equality, which also catches health
                // components whose objects were destroyed. Keys are collected first and removed
                // afterwards, because a Dictionary cannot be modified while it is enumerated.
                if (pair.Key == null || now > pair.Value.ExpireTime) Expired.Add(pair.Key);
            }
            for (int i = 0; i < Expired.Count; i++) Marks.Remove(Expired[i]);
            Expired.Clear();
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Holds at most one mark per victim and is shared by all three patches.
        /// </summary>
        private static readonly Dictionary<HealthComponent, Mark> Marks = new Dictionary<HealthComponent, Mark>();
        /// <summary>
        /// Reusable scratch list for PurgeExpired, cleared before and after each use.
        /// </summary>
        private static readonly List<HealthComponent> Expired = new List<HealthComponent>();

        private struct Mark
        {
            public CharacterBody Owner;
            public KillKind Kind;
            /// <summary>
            /// Absolute Time.time value, compared with &gt; in TakeDamagePrefix.
            /// </summary>
            public float ExpireTime;
        }

        /// <summary>
        /// None means neither bit is present. It is never stored in a mark, since both marking
        /// paths return early on None.
        /// </summary>
        private enum KillKind { None = 0, LightsOut, Desperado }
    }
}
