/*
 * Turns one press of False Son's Lunar Spikes secondary into a burst that spends every remaining
 * stock. Init binds the config and must run before Patch. Patch hooks LunarSpikes.OnEnter with a
 * prefix and a postfix that share static fields. The prefix counts the shots from the secondary's
 * stock, before the state runs. The postfix fires the extra shots along rotated aim directions,
 * restores the aim, empties the stock and can reset the recharge. All game members are reached
 * through reflection, and every hook catches and logs its own exceptions.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// False Son's secondary Lunar Spikes (EntityStates.FalseSon.LunarSpikes).
    ///
    /// When the state is entered, one extra projectile is fired for every remaining stock of the
    /// secondary, spread over a filled circle around the reticle (golden-angle layout).  Afterwards the
    /// stock is emptied and, if configured, the recharge timer is reset.
    /// </summary>
    public static class LunarSpikesDump
    {
        /// <summary>
        /// Config section name, the same string the other False Son classes bind under.
        /// </summary>
        private const string Section = "FalseSon";
        /// <summary>
        /// Degrees between neighbouring shots; used only while the cone angle is 0, meaning
        /// automatic.
        /// </summary>
        private const float DefaultAngleStep = 3f;
        private const bool DefaultResetRecharge = true;
        // Number of diagnostic log lines written when the stock is emptied.
        private const int DiagnosticCount = 5;
        /// <summary>
        /// The golden angle in radians, about 137.5°. Stepping each shot's azimuth by it means no
        /// two shots fall on the same ray, so points spread evenly around the circle.
        /// </summary>
        private const float GoldenAngle = 2.3999631f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _angleStep;
        private static ConfigEntry<float> _coneAngle;
        private static ConfigEntry<int> _maxProjectiles;
        private static ConfigEntry<bool> _resetRecharge;
        private static ManualLogSource _log;
        /// <summary>
        /// Counts diagnostic lines across every entry for the life of the process, not per state
        /// instance.
        /// </summary>
        private static int _diagCount;
        /// <summary>
        /// Passes data from the prefix to the postfix of the same OnEnter call. Every prefix clears
        /// _pendingValid first, and the postfix clears it on use, so a count is never reused by a
        /// later entry.
        /// </summary>
        private static int _pendingCount;
        private static bool _pendingValid;

        /// <summary>
        /// Until this runs, the null-guarded accessors below supply the defaults: enabled, 3° step,
        /// automatic cone, no cap and recharge reset.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LunarSpikesDumpEnabled", true,
                "M2「月之刺」是否改成按一次把剩余层数的射弹全部打出（并清空层数）。");
            _angleStep = cfg.Bind(Section, "LunarSpikesDumpAngleStep", DefaultAngleStep,
                "一口气射出时，圆面里相邻两枚射弹的间隔角（度）。默认 3 度。只在圆锥半角为 0（自动）时生效。");
            _coneAngle = cfg.Bind(Section, "LunarSpikesDumpConeAngle", 0f,
                "以准星为圆心的散射圆半径（圆锥半角，度）。0 = 自动（= 间隔角 × √(枚数−1)，保证相邻间隔约等于间隔角）。");
            _maxProjectiles = cfg.Bind(Section, "LunarSpikesDumpMax", 0,
                "一次最多打几枚。0 = 不限制（有多少层打多少枚）。");
            _resetRecharge = cfg.Bind(Section, "LunarSpikesDumpResetRecharge", DefaultResetRecharge,
                "打空月之刺时是否把冷却计时归零。关掉的话，打空前已经攒下的冷却进度会带过去，可能出现"
                + "「才几秒就又回了一层」。");
        }

        /// <summary>
        /// Builds the short status tag. The text shows either the fixed cone radius or the
        /// automatic mode with its step.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [月之刺:原版一次一枚]";
            }
            string cone = ConeAngle() > 0f
                ? "圆半径 " + ConeAngle().ToString("0.#") + "°"
                : "圆半径自动(相邻 " + AngleStep().ToString("0.#") + "°)";
            return " [月之刺:一次打光(" + cone + ")]";
        }

        /// <summary>
        /// Each accessor falls back to the default when its entry is null, so the hooks still work
        /// if Init was never called.
        /// </summary>
        private static bool IsEnabled { get { return _enabled == null || _enabled.Value; } }
        private static float AngleStep() { return _angleStep == null ? DefaultAngleStep : _angleStep.Value; }
        private static float ConeAngle() { return _coneAngle == null ? 0f : _coneAngle.Value; }
        private static int MaxProjectiles() { return _maxProjectiles == null ? 0 : _maxProjectiles.Value; }
        private static bool ResetRecharge() { return _resetRecharge == null || _resetRecharge.Value; }

        /// <summary>
        /// IsEnabled is read once here. Turning the option on later in a session installs nothing,
        /// while turning it off later still stops the hooks, because both check it again.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "月之刺：按配置保持原版（一次一枚）。");
                return;
            }
            // Both members are resolved by name in the static fields at the bottom and are null if
            // the game lacks them.
            if (LunarSpikesType == null || FireLunarSpikeMethod == null)
            {
                Log(LogLevel.Error, "月之刺补丁失败：取不到 EntityStates.FalseSon.LunarSpikes / FireLunarSpike。");
                return;
            }

            MethodInfo enter = AccessTools.Method(LunarSpikesType, "OnEnter");
            if (enter == null)
            {
                Log(LogLevel.Error, "月之刺补丁失败：取不到 LunarSpikes.OnEnter。");
                return;
            }
            HarmonyMethod pre = new HarmonyMethod(
                AccessTools.Method(typeof(LunarSpikesDump), "OnEnterPrefix"));
            HarmonyMethod post = new HarmonyMethod(
                AccessTools.Method(typeof(LunarSpikesDump), "OnEnterPostfix"));
            // The prefix must see the stock before OnEnter runs. The postfix runs after the state
            // has fired its own shot.
            harmony.Patch(enter, prefix: pre, postfix: post);
            Log(LogLevel.Info, "补丁已挂载：FalseSon.LunarSpikes.OnEnter <- OnEnterPrefix / OnEnterPostfix"
                + "（一次打光层数，圆形散布，" + (ConeAngle() > 0f ? "半径 " + ConeAngle().ToString("0.#") + "°" : "半径自动") + "）");
        }

        // ---- Harmony hooks ---------------------------------------------------
        private static void OnEnterPrefix(object __instance)
        {
            try
            {
                // Reset before any early return, so every path that exits the prefix leaves the
                // postfix doing nothing.
                _pendingValid = false;
                _pendingCount = 1;
                if (!IsEnabled) { return; }
                if (__instance == null) { return; }
                if (LunarSpikesType == null) { return; }
                // An exact type match, so subclasses that inherit this OnEnter are left alone.
                if (__instance.GetType() != LunarSpikesType) { return; }
                // Only the authoritative instance counts stock. IsAuthority returns true when the
                // getter is missing or gives no bool.
                if (!IsAuthority(__instance)) { return; }

                CharacterBody body = CharacterBodyGetter != null
                    ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody : null;
                if (body == null || body.skillLocator == null) { return; }
                GenericSkill secondary = body.skillLocator.secondary;
                if (secondary == null) { return; }

                // The +1 adds the shot the state fires itself to the stock still held. For
                // example, stock 2 gives 3 shots and the postfix adds 2. Math.Max keeps the result
                // at least 1.
                int stock = Math.Max(1, secondary.stock + 1);
                int max = MaxProjectiles();
                // A cap of 0 or less means no limit. For example, max 4 with a count of 7 gives 4.
                if (max > 0 && stock > max) { stock = max; }
                _pendingCount = stock;
                _pendingValid = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "月之刺前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                // Cleared at once, so a postfix that runs without a matching prefix does nothing.
                if (!IsEnabled || !_pendingValid || __instance == null) { return; }
                _pendingValid = false;

                int shotCount = _pendingCount;
                CharacterBody body = CharacterBodyGetter != null
                    ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody : null;
                if (body == null || body.skillLocator == null) { return; }

                // Fire the extra projectiles with the aim direction rotated per shot, laid out over a
                // filled circle around the reticle.  Then restore the original aim direction.
                InputBankTest inputBank = InputBankGetter != null
                    ? InputBankGetter.Invoke(__instance, null) as InputBankTest : null;
                // With only one shot nothing extra is fired, but the stock is still emptied below.
                if (inputBank != null && shotCount > 1)
                {
                    Vector3 originalAim = inputBank.aimDirection;
                    Vector3 unitAim = originalAim.normalized;
                    // When the aim is almost straight up or down (|dot| > 0.99), its cross product
                    // with up is close to zero, so forward is used as the reference instead.
                    Vector3 refAxis = Mathf.Abs(Vector3.Dot(unitAim, Vector3.up)) > 0.99f
                        ? Vector3.forward : Vector3.up;
                    // tangent1 and tangent2 are unit vectors at right angles to the aim and to
                    // each other. They span the plane in which the offsets are laid out.
                    Vector3 tangent1 = Vector3.Cross(refAxis, unitAim).normalized;
                    Vector3 tangent2 = Vector3.Cross(unitAim, tangent1).normalized;

                    int extraShots = shotCount - 1;
                    // The automatic radius grows with the square root of the shot count, so
                    // spacing stays near the step. For example, 5 shots give 4 extras, and with a
                    // 3° step the radius is 3 × √4 = 6°.
                    float spreadDeg = ConeAngle() > 0f
                        ? ConeAngle()
                        : AngleStep() * Mathf.Sqrt(extraShots);
                    for (int k = 0; k < extraShots; k++)
                    {
                        // The square root of (k+0.5)/n gives each point an equal share of the
                        // disc's area. With 4 extras and a 6° radius, k=0 sits at 6 × √(0.125) ≈
                        // 2.1° and k=3 at 6 × √(0.875) ≈ 5.6°.
                        float offDeg = spreadDeg * Mathf.Sqrt((k + 0.5f) / extraShots);
                        float az = k * GoldenAngle;
                        // Adding tan(offset) along unit tangents and then normalizing tilts the
                        // direction by exactly offDeg away from the aim.
                        float tanOff = Mathf.Tan(offDeg * Mathf.Deg2Rad);
                        inputBank.aimDirection = (unitAim + tangent1 * (Mathf.Cos(az) * tanOff)
                            + tangent2 * (Mathf.Sin(az) * tanOff)).normalized;
                        // Each shot has its own try, so one failed shot does not stop the rest and
                        // the aim is still restored after the loop.
                        try { FireLunarSpikeMethod.Invoke(__instance, null); }
                        catch (Exception e)
                        {
                            Log(LogLevel.Warning, "月之刺补发射弹失败（已忽略）：" + e.GetType().Name + " " + e.Message);
                        }
                    }
                    // Puts the player's real aim back, so the state and later code do not keep the
                    // last rotated direction.
                    inputBank.aimDirection = originalAim;
                }

                GenericSkill secondary = body.skillLocator.secondary;
                if (secondary != null)
                {
                    // Logged before the values are zeroed, so each line shows the state just
                    // before the reset. Only the first DiagnosticCount emptyings are logged.
                    if (_diagCount < DiagnosticCount)
                    {
                        _diagCount++;
                        Log(LogLevel.Info, "月之刺打空 #" + _diagCount
                            + "（t=" + Time.time.ToString("0.0") + "s）："
                            + "层数 " + secondary.stock
                            + " → 0，冷却计时 " + secondary.rechargeStopwatch.ToString("0.##") + " → 0，"
                            + "冷却上限 " + LunarSpikesCooldown.FinalIntervalOf(secondary).ToString("0.##") + "s，"
                            + "最大层数 " + secondary.maxStock + "，"
                            + "邪恶的戒指 " + CritRefundStacks(body) + " 层。");
                    }
                    // Emptied whatever the stock was, because the burst has already stood in for
                    // every remaining stock.
                    if (secondary.stock > 0)
                    {
                        secondary.stock = 0;
                    }
                    // With ResetRecharge off, both resets are skipped and recharge progress made
                    // before the burst carries over.
                    if (ResetRecharge() && secondary.rechargeStopwatch > 0f)
                    {
                        secondary.rechargeStopwatch = 0f;
                    }
                    if (ResetRecharge())
                    {
                        // The cooldown class is called on every reset, even when the stopwatch is
                        // already 0.
                        LunarSpikesCooldown.ResetBaseRechargeStopwatch(secondary);
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "月之刺后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// The item index is cached. _critRefundLooked is set before the search, so the catalog is
        /// scanned only once. If the item is not found, the result stays 0 from then on.
        /// </summary>
        private static ItemIndex _critRefundItem = ItemIndex.None;
        private static bool _critRefundLooked;
        private const string CritRefundToken = "ITEM_COOLDOWNONCRIT_NAME";

        // 身上邪恶的戒指（ITEM_COOLDOWNONCRIT_NAME）的层数；-1 = 取不到。
        private static int CritRefundStacks(CharacterBody body)
        {
            try
            {
                if (body == null || body.inventory == null) { return 0; }
                if (!_critRefundLooked)
                {
                    _critRefundLooked = true;
                    foreach (ItemDef def in ItemCatalog.allItemDefs)
                    {
                        if (def != null && def.nameToken == CritRefundToken)
                        {
                            _critRefundItem = def.itemIndex;
                            break;
                        }
                    }
                }
                if (_critRefundItem == ItemIndex.None) { return 0; }
                return body.inventory.GetItemCount(_critRefundItem);
            }
            catch (Exception) { return -1; }
        }

        // ---- Helpers ---------------------------------------------------------
        private static bool IsAuthority(object instance)
        {
            if (IsAuthorityGetter == null) { return true; }
            object value = IsAuthorityGetter.Invoke(instance, null);
            return !(value is bool) || (bool)value;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) { _log.Log(level, message); }
        }

        /// <summary>
        /// Resolved by name when the class is first used. Each value stays null if the game lacks
        /// the member, and Patch checks for that.
        /// </summary>
        private static readonly Type LunarSpikesType =
            AccessTools.TypeByName("EntityStates.FalseSon.LunarSpikes");
        private static readonly MethodInfo FireLunarSpikeMethod = LunarSpikesType != null
            ? AccessTools.Method(LunarSpikesType, "FireLunarSpike") : null;
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");
        private static readonly MethodInfo InputBankGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "inputBank");
        private static readonly MethodInfo IsAuthorityGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "isAuthority");
    }
}
