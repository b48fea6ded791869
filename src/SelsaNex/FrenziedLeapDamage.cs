/*
 * Reworks the landing blast damage of Frenzied Leap (ChainableLeap) through three Harmony hooks on
 * BaseLeap that share one static speed-sample list. The OnEnter postfix clears the leap's old
 * samples and writes the configured base coefficient. The FixedUpdate postfix records body speed
 * each physics step. The DetonateAuthority prefix averages the recent peak speed with the current
 * one and writes base plus speed bonus into blastDamageCoefficient before the blast runs; it then
 * drops the leap's samples and may apply self-damage. Every hook ignores other BaseLeap
 * subclasses, and the two speed hooks are installed only when the per-m/s bonus is above zero at
 * patch time.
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

namespace SelsaNex
{
    // 狂躁跳跃（altUtilitySkill 实体状态 EntityStates.Croco.ChainableLeap；SkillDef = CROCO_UTILITY_ALT1_NAME）的
    // 落地爆炸伤害倍率。
    //
    // BaseLeap.OnEnter 之后把 blastDamageCoefficient 设成配置的基础倍率（原版 5.5 = 550%）。
    // 狂躁跳跃期间每个 FixedUpdate 记录当前速度；DetonateAuthority 之前取「最近一段时间内的最高速度」
    // 和「命中瞬间的当前速度」的平均值，每 1 m/s 额外加一份倍率（「重型」）。
    // 落地时还可以按当前生命值比例让自己受一次伤害（无论是否命中）。
    public static class FrenziedLeapDamage
    {
        private const string Section = "Acrid";

        private const float VanillaCoefficient = 5.5f;
        private const float DefaultCoefficient = 3.2f;
        private const float DefaultSpeedDamage = 0.3f;
        private const float DefaultSpeedMemoryWindow = 0.2f;
        private const float DefaultMissSelfDamageFraction = 0.1f; // 0.1f / 10%
        private const float FallbackBlastRadius = 12f;
        /// <summary>
        /// Hard cap on the shared list across all leaps. When it is exceeded, the oldest samples
        /// are dropped first.
        /// </summary>
        private const int MaxSamples = 512;
        /// <summary>
        /// One counter is shared by the landing log and the self-damage log, so together they stop
        /// after ten entries.
        /// </summary>
        private const int MaxLogs = 10;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _coefficient;
        private static ConfigEntry<float> _speedDamage;
        private static ConfigEntry<float> _speedWindow;
        private static ConfigEntry<bool> _missSelfDamage;
        private static ConfigEntry<float> _missSelfDamageFraction;

        private static ManualLogSource _log;
        private static int _logCount;

        /// <summary>
        /// Reads false until Init binds the entry, so Patch hooks nothing if called first.
        /// </summary>
        public static bool IsEnabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// blastDamageCoefficient is written per instance. Patch refuses to hook without it,
        /// because OnEnterPostfix and DetonateAuthorityPrefix both depend on it.
        /// </summary>
        private static readonly FieldInfo BlastDamageCoefficientField = AccessTools.Field(typeof(EntityStates.Croco.BaseLeap), "blastDamageCoefficient");
        /// <summary>
        /// The characterBody getter is invoked on the state object to reach the motor and health.
        /// CurrentSpeed returns 0 when the getter is missing.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter = AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        /// <summary>
        /// One static buffer is shared by every ChainableLeap running in this process. Each sample
        /// is tagged with its leap, whose samples are removed on its OnEnter and after its landing.
        /// </summary>
        private static readonly List<SpeedSample> _samples = new List<SpeedSample>();
        private static readonly List<HurtBox> _hurtBoxBuffer = new List<HurtBox>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(Section, "FrenziedLeapDamageEnabled", true,
                "是否调整狂躁跳跃（Shift）的伤害倍率。false = 保持原版 550%。");
            _coefficient = cfg.Bind(Section, "FrenziedLeapDamageCoefficient", DefaultCoefficient,
                "狂躁跳跃（Shift）落地爆炸的基础伤害倍率。3.2 = 320%，5.5 = 原版 550%。");
            _speedDamage = cfg.Bind(Section, "FrenziedLeapSpeedDamagePerMps", DefaultSpeedDamage,
                "「重型」：命中结算时每 1 m/s 的实际速度额外加多少伤害倍率。0.3 = 每 1 m/s +30%（速度 10 m/s 时就是 320% + 300% = 620%）。0 = 不要速度加成。");
            _speedWindow = cfg.Bind(Section, "FrenziedLeapSpeedMemoryWindow", DefaultSpeedMemoryWindow,
                "狂躁跳跃期间会持续记录最近这么久（秒）内的运动速度；落地结算时，取「这段时间里的最高速度」与「命中瞬间的当前速度」的平均值（相加除以 2）来算「重型」的速度加成。\n0.2 = 回溯最近 0.2 秒（默认）。调大 = 看更久以前的峰值；0 = 只用落地瞬间的当前速度（和老版本一样）。");
            _missSelfDamage = cfg.Bind(Section, "FrenziedLeapMissSelfDamageEnabled", true,
                "狂躁跳跃落地时是否让 Acrid 受到一次自我伤害（无论是否命中敌人）。");
            _missSelfDamageFraction = cfg.Bind(Section, "FrenziedLeapMissSelfDamageFraction", DefaultMissSelfDamageFraction,
                "自我伤害 = 当前生命值 × 这个比例。0.10 = 10% 当前生命值（默认）。0 = 关闭自我伤害。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "狂躁跳跃伤害：按配置保持原版，不挂补丁。");
                return;
            }

            if (BlastDamageCoefficientField == null)
            {
                Log(LogLevel.Error, "狂躁跳跃伤害补丁失败：取不到 BaseLeap.blastDamageCoefficient。");
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(EntityStates.Croco.BaseLeap), "OnEnter");
            if (target == null)
            {
                Log(LogLevel.Error, "狂躁跳跃伤害补丁失败：取不到 BaseLeap.OnEnter。");
                return;
            }

            var postfix = new HarmonyMethod(AccessTools.Method(typeof(FrenziedLeapDamage), nameof(OnEnterPostfix)));
            // This postfix writes the base coefficient; it is installed even when the speed bonus
            // is off.
            harmony.Patch(target, postfix: postfix);
            Log(LogLevel.Info, "狂躁跳跃伤害补丁已挂载：Croco.BaseLeap.OnEnter，基础倍率 → " + Coefficient().ToString("0.###") + "。");

            // Self-damage is applied from the DetonateAuthority prefix, so returning here leaves
            // both the speed bonus and the self-damage unhooked.
            if (SpeedDamage() <= 0f)
            {
                Log(LogLevel.Info, "狂躁跳跃速度加成：按配置关闭（每 m/s +0）。");
                return;
            }

            MethodInfo detonate = AccessTools.Method(typeof(EntityStates.Croco.BaseLeap), "DetonateAuthority");
            if (detonate == null)
            {
                Log(LogLevel.Error, "狂躁跳跃速度加成补丁失败：取不到 BaseLeap.DetonateAuthority。");
                return;
            }

            var prefix = new HarmonyMethod(AccessTools.Method(typeof(FrenziedLeapDamage), nameof(DetonateAuthorityPrefix)));
            // As a prefix, this sets the coefficient before the original DetonateAuthority builds
            // its blast, so the new value is the one used.
            harmony.Patch(detonate, prefix: prefix);
            Log(LogLevel.Info, "狂躁跳跃速度加成补丁已挂载：Croco.BaseLeap.DetonateAuthority，每 1 m/s +" + (SpeedDamage() * 100f).ToString("0") + "% 倍率。");

            MethodInfo fixedUpdate = AccessTools.Method(typeof(EntityStates.Croco.BaseLeap), "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "狂躁跳跃速度记录补丁失败：取不到 BaseLeap.FixedUpdate。");
                return;
            }

            var fixedPostfix = new HarmonyMethod(AccessTools.Method(typeof(FrenziedLeapDamage), nameof(FixedUpdatePostfix)));
            // If FixedUpdate cannot be found, RememberedSpeed still records a landing sample. The
            // peak then equals the current speed and the bonus uses landing speed alone.
            harmony.Patch(fixedUpdate, postfix: fixedPostfix);
            Log(LogLevel.Info, "狂躁跳跃速度记录补丁已挂载：Croco.BaseLeap.FixedUpdate，回溯最近 " + Window().ToString("0.###") + " 秒取峰值后与命中速度平均。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return "狂躁跳跃伤害：按配置保持原版 550%。";
            float c = Coefficient();
            float s = SpeedDamage();
            string txt = "狂躁跳跃伤害倍率：" + c.ToString("0.###") + "（" + (c * 100f).ToString("0") + "%，原版 550%）";
            if (s > 0f)
            {
                txt += "，外加每 1m/s 速度 +" + (s * 100f).ToString("0") + "%";
                // The window phrase is shown only when the window is above zero, matching the case
                // where a peak can differ from landing speed.
                if (Window() > 0f) txt += "（速度取最近 " + Window().ToString("0.###") + " 秒内峰值与命中速度的平均值）";
            }
            if (MissSelfDamageEnabled() && MissSelfDamageFraction() > 0f)
                txt += "；落地自伤当前生命 " + (MissSelfDamageFraction() * 100f).ToString("0.#") + "%（无论是否命中）";
            return txt + "。";
        }

        /// <summary>
        /// 引爆前按记录下来的速度把速度加成叠到 blastDamageCoefficient 上，并按设定让自己受一次伤害。
        /// </summary>
        private static void DetonateAuthorityPrefix(object __instance)
        {
            // Config values are read live, so setting the bonus to 0 at runtime also disables the
            // recalculation and the self-damage, even while the hook stays installed.
            if (__instance == null || !IsEnabled || SpeedDamage() <= 0f) return;
            Type stateType = __instance.GetType();
            // An exact type comparison, so subclasses of ChainableLeap are ignored as well.
            if (stateType != typeof(EntityStates.Croco.ChainableLeap)) return;

            try
            {
                float peak;
                float current;
                float speed = RememberedSpeed(__instance, out peak, out current);
                // With a base of 3.2 and 0.3 per m/s, a peak of 14 and a landing speed of 6
                // average to 10 m/s. That gives 3.2 + 3.0 = 6.2, which is 620%.
                float total = Coefficient() + SpeedDamage() * speed;
                BlastDamageCoefficientField.SetValue(__instance, total);

                if (_logCount < MaxLogs)
                {
                    _logCount++;
                    Log(LogLevel.Info,
                        "狂躁跳跃落地：命中 " + current.ToString("0.##") + " m/s，最近 " + Window().ToString("0.###")
                        + " 秒内峰值 " + peak.ToString("0.##") + " m/s，平均 " + speed.ToString("0.##")
                        + " m/s → 伤害倍率 " + Coefficient().ToString("0.##") + " + " + (SpeedDamage() * speed).ToString("0.##")
                        + " = " + total.ToString("0.##") + "（" + (total * 100f).ToString("0") + "%）。");
                }

                // Only this leap's samples are removed; samples from other leaps in the shared
                // list stay.
                _samples.RemoveAll(s => s.owner == __instance); // 落地结算完，清掉采样缓冲，下一次跳跃重新记

                // This runs after the coefficient is set and whether or not the blast will hit
                // anything. ApplyMissSelfDamage itself acts only on the server.
                if (MissSelfDamageEnabled() && MissSelfDamageFraction() > 0f)
                    ApplyMissSelfDamage(__instance);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "狂躁跳跃速度加成补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 狂躁跳跃期间每个物理帧记录一次当前速度。
        /// </summary>
        private static void FixedUpdatePostfix(object __instance)
        {
            // Same guards as the detonation prefix, so no samples are stored when the bonus is
            // zero or the state is not exactly ChainableLeap.
            if (__instance == null || !IsEnabled || SpeedDamage() <= 0f) return;
            Type stateType = __instance.GetType();
            if (stateType != typeof(EntityStates.Croco.ChainableLeap)) return;

            try
            {
                RecordSpeed(__instance);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "狂躁跳跃速度记录补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void RecordSpeed(object state)
        {
            // Samples are appended in fixedTime order, so the old ones always sit at the front of
            // the list. Trimming from the front removes expired samples of every leap, not just
            // this one.
            float now = Time.fixedTime;
            float horizon = now - Window();

            // 丢掉超出回溯窗口的旧样本。
            int trimIndex = 0;
            while (trimIndex < _samples.Count && _samples[trimIndex].time < horizon) trimIndex++;
            // With a window of 0, the horizon equals now, so only samples stamped at the current
            // fixedTime survive.
            if (trimIndex > 0) _samples.RemoveRange(0, trimIndex);

            SpeedSample current;
            current.time = now;
            current.speed = CurrentSpeed(state);
            current.owner = state;
            _samples.Add(current);

            // 样本数兜底封顶。
            if (_samples.Count > MaxSamples) _samples.RemoveRange(0, _samples.Count - MaxSamples);
        }

        // 落地时：近 Window() 秒的峰值 + 命中瞬间的当前速度取平均。
        private static float RememberedSpeed(object state, out float peak, out float current)
        {
            // The current speed is read before RecordSpeed stores a sample of the same value, so
            // the peak is never below the current speed. The average therefore lies between
            // current and peak.
            current = CurrentSpeed(state);
            RecordSpeed(state);

            float max = 0f;
            for (int i = 0; i < _samples.Count; i++)
            {
                // Samples are matched to this state by reference, so samples from other leaps
                // sharing the list are skipped.
                if (_samples[i].owner == state && _samples[i].speed > max) max = _samples[i].speed;
            }
            peak = max;
            // For example, a peak of 14 and a current speed of 6 give 10.
            return (peak + current) * 0.5f;
        }

        private static float CurrentSpeed(object state)
        {
            if (CharacterBodyGetter == null) return 0f;
            CharacterBody body = CharacterBodyGetter.Invoke(state, null) as CharacterBody;
            if (body == null || body.characterMotor == null) return 0f;
            // This is the magnitude of the full velocity vector, so vertical falling speed counts
            // toward the bonus too.
            return body.characterMotor.velocity.magnitude;
        }

        // 爆炸半径内是否有敌方受击盒。
        private static bool HasEnemyInBlast(object state)
        {
            CharacterBody body = CharacterBodyGetter.Invoke(state, null) as CharacterBody;
            if (body == null || body.teamComponent == null) return true;

            float radius = EntityStates.Croco.BaseLeap.blastRadius;
            if (radius <= 0f) radius = FallbackBlastRadius;

            SphereSearch search = new SphereSearch
            {
                origin = body.footPosition,
                radius = radius
            };
            search.mask = LayerIndex.entityPrecise.mask;
            search.queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
            search.RefreshCandidates();
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(body.teamComponent.teamIndex));
            _hurtBoxBuffer.Clear();
            search.GetHurtBoxes(_hurtBoxBuffer);
            search.ClearCandidates();
            return _hurtBoxBuffer.Count > 0;
        }

        private static void ApplyMissSelfDamage(object state)
        {
            CharacterBody body = CharacterBodyGetter.Invoke(state, null) as CharacterBody;
            if (body == null || body.healthComponent == null) return;
            // Only the server applies damage, so clients running the authority prefix return here
            // without changing anything.
            if (!NetworkServer.active) return;

            float fraction = MissSelfDamageFraction();
            HealthComponent hc = body.healthComponent;
            float before = hc.health;
            // The damage scales with current health, not maximum health. For example, 250 health
            // at 0.1 gives a 25-point hit.
            float amount = before * fraction;
            if (amount <= 0f) return;

            DamageInfo di = new DamageInfo();
            di.damage = amount;
            di.position = body.corePosition;
            // A proc coefficient of 0 keeps this self-hit from triggering on-hit item effects.
            di.procCoefficient = 0f;
            // The NonLethal flag keeps this self-hit from killing the character.
            di.damageType = DamageType.NonLethal;
            hc.TakeDamage(di);
            if (_logCount < MaxLogs)
            {
                _logCount++;
                Log(LogLevel.Info,
                    "狂躁跳跃自我伤害：目标自伤 " + amount.ToString("0.#") + "（扣血前 " + before.ToString("0.#")
                    + " × " + (fraction * 100f).ToString("0.#") + "%），实际扣血 " + (before - hc.health).ToString("0.#") + "。");
            }
        }

        // 起跳时清空上次跳跃的样本，并把爆炸倍率设成配置值。
        private static void OnEnterPostfix(object __instance)
        {
            // The base coefficient is applied only to ChainableLeap, not to other BaseLeap
            // subclasses.
            if (__instance == null || !IsEnabled || __instance.GetType() != typeof(EntityStates.Croco.ChainableLeap)) return;
            // Clears samples left under this same state object before this leap starts recording.
            _samples.RemoveAll(s => s.owner == __instance);

            try
            {
                float existing = Convert.ToSingle(BlastDamageCoefficientField.GetValue(__instance));
                float target = Coefficient();
                // The field is written only when it differs by more than a small tolerance, which
                // avoids a reflective write when it already matches.
                if (Math.Abs(existing - target) > 0.0001f) BlastDamageCoefficientField.SetValue(__instance, target);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "狂躁跳跃伤害补丁出错：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static float Coefficient()
        {
            float value = _coefficient != null ? _coefficient.Value : DefaultCoefficient;
            // Zero or negative config values fall back to 3.2 rather than disabling the blast.
            return value > 0f ? value : DefaultCoefficient;
        }

        private static float SpeedDamage()
        {
            if (_speedDamage == null) return DefaultSpeedDamage;
            // Negative values clamp to 0, which turns the speed bonus off.
            return Math.Max(0f, _speedDamage.Value);
        }

        private static float Window()
        {
            if (_speedWindow == null) return DefaultSpeedMemoryWindow;
            // Negative values clamp to 0, which leaves only samples from the current fixedTime.
            return Math.Max(0f, _speedWindow.Value);
        }

        private static bool MissSelfDamageEnabled()
        {
            // Reads as enabled while Init has not bound the entry.
            return _missSelfDamage == null || _missSelfDamage.Value;
        }

        private static float MissSelfDamageFraction()
        {
            if (_missSelfDamageFraction == null) return DefaultMissSelfDamageFraction;
            // Clamped below at 0 only; there is no upper limit.
            return Math.Max(0f, _missSelfDamageFraction.Value);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        private struct SpeedSample
        {
            public float time;   // Time.fixedTime
            public float speed;  // CharacterMotor.velocity.magnitude
            public object owner; // the leap state that recorded this sample
        }
    }
}
