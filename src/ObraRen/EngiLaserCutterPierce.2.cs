/*
 * Lets the Engineer's laser cutter pass through same-team targets while still hitting enemies as
 * usual. Init binds the config, and Patch must run after it; Patch hooks nothing when the option
 * is off. When on, a prefix and postfix around FireLaser raise and clear a static _firing flag.
 * While that flag is up, the BulletAttack.Fire prefix swaps the attack's hitCallback for OnHit.
 * OnHit first runs the default callback, found once by reflection, and then returns its result for
 * non-allies and true for allies.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Engi.EngiWeapon;
using HarmonyLib;
using RoR2;

namespace ObraRen
{
    /// <summary>
    /// 工程师 M1「激光切割机」新增（上游原版没有的）：攻击可以穿透友方单位。原版打到队友/召唤物一类己方单位就停在那儿，
    /// 后面的敌人就打不到。开了它之后，打到友方单位时：
    ///   ・原版命中回调照常结算（友方不受伤、该有的治疗照常给）；
    ///   ・之后让子弹接着往前飞，激光继续打后面的敌人。
    /// 机制：FireLaser 前后打一个"正在开火"的标记；标记期间 BulletAttack.Fire 开始时，把这一发攻击的 hitCallback
    /// 换成自己挂一层——先调用原版默认回调结算，再看这一下是不是打在友方上；是友方就让子弹接着往前飞。
    /// 敌人照旧被挡住。
    ///
    /// 配置项：PierceAllies（true = 开启穿透，false = 原版不穿透）。
    /// </summary>
    internal static class EngiLaserCutterPierce
    {
        /// <summary>
        /// Same section string as EngiLaserCutterRadius, so both classes' keys land in one config
        /// section.
        /// </summary>
        private const string Section = "主要技能.激光切割机";
        /// <summary>
        /// Resolved by name only when Patch runs; if the name does not resolve, an error is logged
        /// and nothing is patched.
        /// </summary>
        private const string StateTypeName = "EntityStates.Engi.EngiWeapon.EngiLaserCutter";

        private static ConfigEntry<bool> _enabled;   // PierceAllies：false = 按配置保持原版，不挂补丁
        private static ManualLogSource _log;

        /// <summary>
        /// Created once and reused, so each shot assigns the same delegate instead of allocating a
        /// new one.
        /// </summary>
        private static BulletAttack.HitCallback _ourCallback;    // 给那一发激光攻击换上的回调（包一层原版）
        private static BulletAttack.HitCallback _defaultCallback; // BulletAttack 原版默认命中回调（取一次缓存）
        /// <summary>
        /// Separates "not looked up yet" from "looked up and got null", so the reflection lookup
        /// runs only once even when it finds nothing.
        /// </summary>
        private static bool _defaultResolved;
        /// <summary>
        /// Any BulletAttack.Fire that runs while this is true gets rewritten, whichever object
        /// fired it.
        /// </summary>
        private static bool _firing;       // 当前正处在 FireLaser 里
        private static bool _logged;
        private static bool _healLogged;   // 第一次穿透友方时打一行说明
        private static bool _otherLogged;  // 第一次碰到非友方、按原版处理时打一行说明
        /// <summary>
        /// Shared by both LogOnce callers, so only the first warning from either path is ever
        /// printed.
        /// </summary>
        private static bool _errorLogged;

        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "PierceAllies", true,
                "工程师 M1「激光切割机」：攻击可以穿过友方单位（原版会被友方挡住，后面的敌人就打不到了）。\n" +
                "穿透时原版效果全部保留：友方不受伤、该有的治疗（机械体）照常给；\n" +
                "敌人仍按原版被挡下，不会被穿透。");
        }

        internal static string Summary()
        {
            if (!Enabled) return " [激光切割机:不穿透友方]";
            return " [激光切割机:穿透友方]";
        }

        /// <summary>
        /// An unbound entry counts as on, matching the config default of true.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;


        internal static void Patch(Harmony harmony)
        {
            // Read once at patch time, so toggling the option later neither adds nor removes the
            // hooks.
            if (!Enabled) { Log(LogLevel.Info, "激光穿透友方：按配置保持原版，不挂补丁。"); return; }

            Type stateType = AccessTools.TypeByName(StateTypeName);
            if (stateType == null) { Log(LogLevel.Error, "激光穿透友方补丁失败：找不到 " + StateTypeName + "。"); return; }

            System.Reflection.MethodInfo fireLaser = AccessTools.Method(stateType, "FireLaser");
            if (fireLaser == null)
            {
                Log(LogLevel.Error, "激光穿透友方补丁失败：取不到 " + StateTypeName + ".FireLaser。");
                return;
            }

            // 取无参的 BulletAttack.Fire()。
            System.Reflection.MethodInfo bulletFire = AccessTools.Method(typeof(BulletAttack), "Fire", Type.EmptyTypes);
            if (bulletFire == null)
            {
                Log(LogLevel.Error, "激光穿透友方补丁失败：取不到 BulletAttack.Fire()。");
                return;
            }

            // The prefix raises the flag and the postfix clears it, bracketing only the body of
            // FireLaser.
            harmony.Patch(fireLaser,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(FireLaserPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(FireLaserPostfix))));

            // Only the parameterless Fire overload is hooked.
            harmony.Patch(bulletFire,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(EngiLaserCutterPierce), nameof(BulletFirePrefix))));

            Log(LogLevel.Info, "补丁已挂载：" + StateTypeName + ".FireLaser <- " + nameof(EngiLaserCutterPierce) + "（标记本次开火），" +
                "BulletAttack.Fire <- " + nameof(EngiLaserCutterPierce) + "." + nameof(BulletFirePrefix) +
                "（先跑原版结算再决定：友方 → 跳过这次命中穿过去，敌人 → 照原版挡下）");
        }


        private static void FireLaserPrefix(EntityState __instance)
        {
            _firing = true;
        }

        private static void FireLaserPostfix()
        {
            _firing = false;
        }

        /// <summary>
        /// BulletAttack.Fire 开始时，若正处在激光切割机开火中，把这次攻击的命中回调换成自己挂的一层（见 OnHit）。
        /// </summary>
        private static void BulletFirePrefix(BulletAttack __instance)
        {
            try
            {
                // Outside the FireLaser window, the attack keeps the hitCallback it already had.
                if (!_firing || __instance == null) return;

                if (_ourCallback == null) _ourCallback = OnHit;
                // Replaces the existing callback outright; OnHit then calls the class's default
                // callback, not the one replaced here.
                __instance.hitCallback = _ourCallback;

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "激光切割机：已接管命中判定，打到友方时先结算原版效果再跳过去" +
                        "（友方不受伤、该治疗的照治疗，激光继续打后面的敌人；敌人仍会被挡下）。");
                }
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, "激光穿透友方异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 先调用 BulletAttack 的默认命中回调结算；命中的不是友方就返回原版结果，是友方就返回 true，让激光继续往前走。
        /// </summary>
        private static bool OnHit(BulletAttack attack, ref BulletAttack.BulletHit hitInfo)
        {
            try
            {
                // Team is read from hitInfo before the default callback runs, because that
                // callback receives hitInfo by ref.
                bool isAlly = IsAlly(attack, hitInfo.hitHurtBox);

                BulletAttack.HitCallback fallback = DefaultCallback;
                // If no default callback was found, result is false and no default hit processing
                // happens.
                bool result = fallback != null && fallback(attack, ref hitInfo);

                if (!isAlly)
                {
                    // 命中的不是友方（敌人、世界几何）→ 原版处理，命中就是命中，激光不穿过掩体。
                    if (!_otherLogged)
                    {
                        _otherLogged = true;
                        Log(LogLevel.Info, "激光穿透友方：非友方命中按原版结果处理（原版回调返回 " + result +
                            "，false = 命中成立、子弹到此为止，不会被穿透）。");
                    }
                    // Non-allies, including world geometry with no hurtbox, get the default
                    // callback's own return value unchanged.
                    return result;
                }

                // 命中的是友方（队友玩家 / 召唤物）：原版效果已经结算过（上面那次调用）；
                // 现在告诉 BulletAttack 继续往前飞，这就是"穿过去"。
                if (!_healLogged)
                {
                    _healLogged = true;
                    Log(LogLevel.Info, "激光穿透友方：打到友方时先按原版结算（原版回调返回 " + result +
                        "），含对机械体的治疗，再跳过去继续打后面的敌人。");
                }
                // Allies always return true, whatever the default callback returned.
                return true;
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, "激光穿透友方：判定命中时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                return true; // 出问题也别因此标一次命中把子弹挡在这里——让激光继续往前走，后面的敌人能打到。
            }
        }

        /// <summary>
        /// 这一下命中是不是打在友方上：攻击者有队伍且不是 Neutral，并且受击区的队伍和攻击者相同。
        /// 取不到队伍就当作"不是友方"（按原版处理、不穿透）。
        /// </summary>
        private static bool IsAlly(BulletAttack attack, HurtBox hurtBox)
        {
            // For example, owner on Player and hurtbox on Player gives true; a Neutral owner gives
            // false even against a Neutral hurtbox.
            if (attack == null || hurtBox == null) return false;

            // An attack with no owner, or an owner lacking a TeamComponent, is never treated as
            // hitting an ally.
            TeamComponent ownerTeam = attack.owner != null ? attack.owner.GetComponent<TeamComponent>() : null;
            if (ownerTeam == null) return false;
            TeamIndex ownerTeamIndex = ownerTeam.teamIndex;
            if (ownerTeamIndex == TeamIndex.Neutral) return false;

            return hurtBox.teamIndex == ownerTeamIndex;
        }

        private static BulletAttack.HitCallback DefaultCallback
        {
            get
            {
                // After the first call, returns the cached value, which may be null.
                if (_defaultResolved) return _defaultCallback;
                _defaultResolved = true;
                try
                {
                    System.Reflection.FieldInfo defaultField = AccessTools.Field(typeof(BulletAttack), "defaultHitCallback");
                    // Read as a static field (null target); the as-cast leaves null if the value
                    // is not a HitCallback.
                    if (defaultField != null) _defaultCallback = defaultField.GetValue(null) as BulletAttack.HitCallback;
                }
                catch (Exception e)
                {
                    LogOnce(LogLevel.Warning, "激光穿透友方：取默认命中回调失败（" + e.Message + "），命中会按原版处理但友方不再被穿透。");
                }
                return _defaultCallback;
            }
        }

        private static void LogOnce(LogLevel level, string message)
        {
            // Prints once per session; every later warning is dropped.
            if (_errorLogged) return;
            _errorLogged = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages sent before Init sets the logger are silently dropped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
