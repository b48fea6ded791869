using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NorneTec
{
    // While Laser Father is firing, it auto-targets the nearest enemy the owner has
    // line of sight to, within a configurable range (default 120 m).
    //
    // We only write the field the vanilla code already reads (`lockedOnHurtBox`); the
    // origin point and the firing direction are left to the vanilla code.
    //
    // Enemies hidden behind walls are not selected: RoR2.BullseyeSearch does team
    // filtering, range filtering and line-of-sight.
    public static class LaserFatherAutoLock
    {
        private const string Section = "FalseSon";
        private const float DefaultRadius = 120f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ManualLogSource _log;
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherAutoLockEnabled", true,
                "R「父之激光」喷吐期间是否自动锁定 120m 内最近的视线内敌人（墙体后的敌人不会被锁定）。\n" +
                "只写原版的 lockedOnHurtBox 字段，发射起点与射线方向仍由原版计算。");
            _radius = cfg.Bind(Section, "LaserFatherAutoLockRadius", DefaultRadius,
                "自动追踪的最远距离（米）。默认 120m。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [父之激光自动追踪:关]";
            }
            // "0" drops decimals, e.g. 120.6 is shown as 121.
            return " [父之激光自动追踪:" + Radius().ToString("0") + "m]";
        }

        private static bool IsEnabled
        {
            // A null entry means Init has not run; the feature then counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Radius()
        {
            float r = _radius == null ? DefaultRadius : _radius.Value;
            // Zero or negative config values fall back to the default, e.g. -5 gives 120 m.
            return r > 0f ? r : DefaultRadius;
        }

        /// <summary>
        /// These are resolved once, when the type is first used. Any of them is null if the game
        /// type or member is not found, and Patch checks for that.
        /// </summary>
        private static readonly Type ChargedType =
            AccessTools.TypeByName("EntityStates.FalseSon.LaserFatherCharged");
        private static readonly FieldInfo LockedOnHurtBoxField = ChargedType == null
            ? null
            : AccessTools.Field(ChargedType, "lockedOnHurtBox");
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "characterBody");

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "父之激光自动追踪：按配置关闭。");
                return;
            }
            if (ChargedType == null || LockedOnHurtBoxField == null || CharacterBodyGetter == null)
            {
                Log(LogLevel.Error, "父之激光自动追踪补丁失败：取不到 LaserFatherCharged.lockedOnHurtBox 或 EntityState.characterBody。");
                return;
            }

            MethodInfo fixedUpdate = AccessTools.Method(ChargedType, "FixedUpdate");
            if (fixedUpdate == null)
            {
                Log(LogLevel.Error, "父之激光自动追踪补丁失败：取不到 LaserFatherCharged.FixedUpdate。");
                return;
            }
            harmony.Patch(fixedUpdate, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(LaserFatherAutoLock), "FixedUpdatePrefix")));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.LaserFatherCharged.FixedUpdate <- FixedUpdatePrefix" +
                "（每帧写 lockedOnHurtBox，追踪 " + Radius().ToString("0") + "m 内最近视线内敌人；墙体后的敌人不锁定；不改起点 / 方向公式）");
        }

        /// <summary>
        /// Prefix, so the field is written before vanilla FixedUpdate reads it in the same tick. It
        /// returns void, so vanilla FixedUpdate always runs afterwards.
        /// </summary>
        private static void FixedUpdatePrefix(object __instance)
        {
            try
            {
                // IsEnabled is read every tick, so turning the option off after patching makes
                // this return early and leaves vanilla's lock untouched.
                if (!IsEnabled || __instance == null || LockedOnHurtBoxField == null)
                {
                    return;
                }

                // characterBody is fetched through the reflected getter rather than a direct
                // member access; without a team there is no enemy mask to search with.
                CharacterBody owner = CharacterBodyGetter.Invoke(__instance, null) as CharacterBody;
                if (owner == null || owner.teamComponent == null)
                {
                    return;
                }

                HurtBox target = FindNearest(owner);
                // null means "nothing to lock"
                LockedOnHurtBoxField.SetValue(__instance, target);

                // The flag is static and never reset, so this logs once per process, not once per
                // cast.
                if (!_logged && target != null)
                {
                    _logged = true;   // log the first acquisition only, not every tick
                    CharacterBody tb = target.healthComponent != null ? target.healthComponent.body : null;
                    Log(LogLevel.Info,
                        "父之激光自动追踪：已锁定 " + (tb != null ? tb.GetDisplayName() : target.gameObject.name) +
                        "（" + Radius().ToString("0") + "m 内最近）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "父之激光自动追踪异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // Nearest enemy hurt box the owner has line of sight to, within the configured
        // range. BullseyeSearch handles team filtering, range and line of sight.
        private static HurtBox FindNearest(CharacterBody body)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = true,
                searchOrigin = body.corePosition,
                maxDistanceFilter = Radius(),
                sortMode = BullseyeSearch.SortMode.Distance
            };
            // Candidates must be refreshed before GetResults, or the search has nothing to filter.
            search.RefreshCandidates();
            // Results come sorted by distance, so the first hurt box with a live body is the
            // nearest. Entries without a health component or body are skipped.
            foreach (HurtBox candidate in search.GetResults())
            {
                if (candidate != null && candidate.healthComponent != null &&
                    candidate.healthComponent.body != null)
                {
                    return candidate;
                }
            }
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }

    // Removes the movement-speed penalty Laser Father (R) applies while charging
    // and firing, by patching the game's code at runtime.
    //
    // Two states carry the penalty, so two postfixes are installed:
    //
    //   LaserFather.FixedUpdate          — the charge-up phase.
    //   LaserFatherCharged.OnEnter       — the firing phase.
    //
    // Setting walkSpeedPenaltyCoefficient to 1 means "no slowdown".
    public static class LaserFatherNoSlow
    {
        private const string Section = "FalseSon";
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherNoSlowdownEnabled", true,
                "R「父之激光」在蓄力阶段与持续喷吐阶段是否不再降低移动速度。\n" +
                "true = 两个阶段都能按原速移动（原版会减速）；false = 保持原版减速。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [父之激光:保持原版减速]";
            }
            return " [父之激光:不减速]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "父之激光：按配置保持原版，蓄力 / 喷吐时仍会减速。");
                return;
            }

            // A missing property/field logs and is skipped instead of failing mid-way.
            if (MotorGetter == null || PenaltyField == null)
            {
                Log(LogLevel.Error, "父之激光补丁失败：取不到 EntityState.characterMotor / CharacterMotor.walkSpeedPenaltyCoefficient。");
                return;
            }

            int patched = 0;
            // One HarmonyMethod is shared by both hooks; each hook is independent, so one can
            // succeed while the other fails.
            HarmonyMethod clearPostfix = new HarmonyMethod(
                AccessTools.Method(typeof(LaserFatherNoSlow), "ClearPenaltyPostfix"));
            if (ChargeType != null)
            {
                MethodInfo chargeFixedUpdate = AccessTools.Method(ChargeType, "FixedUpdate");
                if (chargeFixedUpdate != null)
                {
                    // The charge phase is cleared after every FixedUpdate. The firing phase below
                    // is cleared only once, after OnEnter.
                    harmony.Patch(chargeFixedUpdate, postfix: clearPostfix);
                    patched++;
                    Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFather.FixedUpdate <- ClearPenaltyPostfix（蓄力阶段不减速）");
                }
                else
                {
                    Log(LogLevel.Error, "父之激光补丁失败：取不到 LaserFather.FixedUpdate。");
                }
            }
            else
            {
                Log(LogLevel.Error, "父之激光补丁失败：取不到 EntityStates.FalseSon.LaserFather 类型。");
            }
            if (FiringType != null)
            {
                MethodInfo firingOnEnter = AccessTools.Method(FiringType, "OnEnter");
                if (firingOnEnter != null)
                {
                    harmony.Patch(firingOnEnter, postfix: clearPostfix);
                    patched++;
                    Log(LogLevel.Info, "补丁已挂载：FalseSon.LaserFatherCharged.OnEnter <- ClearPenaltyPostfix（喷吐阶段不减速）");
                }
                else
                {
                    Log(LogLevel.Error, "父之激光补丁失败：取不到 LaserFatherCharged.OnEnter。");
                }
            }
            else
            {
                Log(LogLevel.Error, "父之激光补丁失败：取不到 EntityStates.FalseSon.LaserFatherCharged 类型。");
            }

            // patched is 0, 1 or 2. Single failures were already logged above; this extra error
            // covers only the case where nothing was hooked.
            if (patched == 0)
            {
                Log(LogLevel.Error, "父之激光：两处减速一个都没挂上，移动速度仍会被降低。");
            }
        }

        // Writes walkSpeedPenaltyCoefficient = 1 on the state's motor.
        public static void ClearPenaltyPostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }

                // The reflected getter runs per call; a state without a motor is left alone.
                CharacterMotor motor = MotorGetter.Invoke(__instance, null) as CharacterMotor;
                if (motor == null)
                {
                    return;
                }
                // Skipping when already 1 keeps the one-time log tied to an actual change rather
                // than a no-op write.
                if (Math.Abs(motor.walkSpeedPenaltyCoefficient - 1f) < 0.0001f)
                {
                    return;
                }
                motor.walkSpeedPenaltyCoefficient = 1f;
                if (!_logged)
                {
                    _logged = true;   // log the first clear only, not every frame of the charge
                    Log(LogLevel.Info, "父之激光：已取消蓄力 / 喷吐阶段的移动速度惩罚（原速移动）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "父之激光（取消减速）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        private static readonly Type ChargeType =
            AccessTools.TypeByName("EntityStates.FalseSon.LaserFather");
        private static readonly Type FiringType =
            AccessTools.TypeByName("EntityStates.FalseSon.LaserFatherCharged");
        private static readonly MethodInfo MotorGetter =
            AccessTools.PropertyGetter(typeof(EntityState), "characterMotor");
        private static readonly FieldInfo PenaltyField =
            AccessTools.Field(typeof(CharacterMotor), "walkSpeedPenaltyCoefficient");
    }

    // Makes Laser Father (R) use a configurable proc coefficient (vanilla 0.425).
    //
    // The static procCoefficientPerTick is written once when patching and again
    // after every LaserFatherCharged.OnEnter.
    public static class LaserFatherProc
    {
        private const string Section = "FalseSon";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _coefficient;
        private static ManualLogSource _log;
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LaserFatherProcEnabled", true,
                "R「父之激光」是否把触发系数改成下面那个值（原版是 0.425）。\n" +
                "true = 改成设定的系数；false = 保持原版 0.425。");
            _coefficient = cfg.Bind(Section, "LaserFatherProcCoefficient", 0.5f,
                "R「父之激光」的触发系数。原版 0.425，默认改成 0.5。\n" +
                "触发系数越高，越容易触发道具效果（尤克里里、导弹、ATG 等）。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [父之激光:原版触发系数]";
            }
            return " [父之激光:触发系数" + Target.ToString("0.###") + "]";
        }

        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Target
        {
            // A missing entry falls back to 0.5, matching the bound default.
            get { return _coefficient != null ? _coefficient.Value : 0.5f; }
        }

        private static readonly Type FiringType =
            AccessTools.TypeByName("EntityStates.FalseSon.LaserFatherCharged");
        private static readonly FieldInfo ProcField = FiringType == null
            ? null
            : AccessTools.Field(FiringType, "procCoefficientPerTick");

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "父之激光：按配置保持原版触发系数 0.425。");
                return;
            }
            if (ProcField == null)
            {
                Log(LogLevel.Error, "父之激光补丁失败：取不到 LaserFatherCharged.procCoefficientPerTick。");
                return;
            }

            // Run once now, outside any try, so the first cast already uses the target. An
            // exception here reaches the caller of Patch.
            Apply();   // immediate, before any OnEnter runs

            MethodInfo onEnter = AccessTools.Method(FiringType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "父之激光补丁失败：取不到 LaserFatherCharged.OnEnter。");
                return;
            }
            // The field is static and shared by every instance. Re-applying after each OnEnter
            // restores the target if it was written back, and picks up config edits on the next
            // cast.
            harmony.Patch(onEnter, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(LaserFatherProc), "EnsureCoefficientPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：FalseSon.LaserFatherCharged.OnEnter <- EnsureCoefficientPostfix" +
                "（触发系数保持 " + Target.ToString("0.###") + "）");
        }

        // Runs after vanilla OnEnter.
        public static void EnsureCoefficientPostfix()
        {
            try
            {
                if (IsEnabled)
                {
                    Apply();
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "父之激光（触发系数）异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Apply()
        {
            if (ProcField == null)
            {
                return;
            }
            float target = Target;
            // Static field, so the instance is null. The unboxing cast requires the field to be a
            // float.
            float current = (float)ProcField.GetValue(null);
            // Tolerance avoids rewriting on float noise. Vanilla 0.425 against the default 0.5
            // differs by 0.075, so it is written.
            if (Math.Abs(current - target) < 0.0001f)
            {
                return;
            }
            ProcField.SetValue(null, target);
            if (!_logged)
            {
                _logged = true;   // log the first change only, not every cast
                Log(LogLevel.Info, "父之激光：触发系数 " + current.ToString("0.###") + " → " + target.ToString("0.###"));
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
