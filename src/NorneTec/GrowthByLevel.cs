/*
 * Replaces FalseSonController's growth rule with a fixed table driven by bonus health, and
 * optionally lets the special skill take extra stock from growth. Patch hooks three controller
 * methods found by reflection. A prefix on UpdateGrowth computes the level and skips the game's
 * version. A prefix on Update sets forceUpdateGrowth every frame so that recomputation keeps
 * running. A postfix on UpdateSpecialSkill sets the body's extraSpecialFromSkill to growth divided
 * by a divisor. Controller members are resolved once into static reflection handles, and a missing
 * one turns the matching step into a no-op or skips its hook.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NorneTec
{
    /// <summary>
    /// 按额外生命值分段算出成长档位：25/50/75/100→1/2/3/4，200/300/400/500→5/6/7/8，
    /// 1000/1500/2000/2500→9/10/11/12，之后每 4 级一档 ×5。
    /// 顺带配置项 GrowthSpecialStockDivisor：把成长映射成 R 的层数（设 0 = 用原版
    /// laserBurstStockStatValue）。
    /// </summary>
    public static class GrowthByLevel
    {
        private const string Section = "FalseSon";
        /// <summary>
        /// Only feeds the obsolete GrowthLevelsPerStep entry; the growth table below never reads
        /// it.
        /// </summary>
        private const int DefaultLevelsPerGrowth = 2;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _levelsPerGrowth;
        private static ConfigEntry<bool> _forceSpecialStock;
        private static ConfigEntry<int> _specialStockDivisor;
        private static ManualLogSource _log;

        /// <summary>
        /// Every handle below is null when this type cannot be resolved, and the code that uses
        /// them tests for null first.
        /// </summary>
        private static readonly Type ControllerType = AccessTools.TypeByName("RoR2.FalseSonController");
        private static readonly MethodInfo GetBonusHealthMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "GetBonusHealth")
            : null;
        private static readonly FieldInfo CharacterBodyField = ControllerType != null
            ? AccessTools.Field(ControllerType, "characterBody")
            : null;
        private static readonly FieldInfo ForceUpdateGrowthField = ControllerType != null
            ? AccessTools.Field(ControllerType, "forceUpdateGrowth")
            : null;
        private static readonly MethodInfo GrowthLevelGetter = ControllerType != null
            ? AccessTools.PropertyGetter(ControllerType, "growthLevel")
            : null;
        private static readonly MethodInfo GrowthLevelSetter = ControllerType != null
            ? AccessTools.PropertySetter(ControllerType, "growthLevel")
            : null;
        private static readonly MethodInfo SetGrowthLevelMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "SetGrowthLevel", new[] { typeof(int) })
            : null;
        private static readonly MethodInfo CallCmdSetGrowthLevelMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "CallCmdSetGrowthLevel", new[] { typeof(int) })
            : null;
        private static readonly FieldInfo IsLaserBurstAvailableField = ControllerType != null
            ? AccessTools.Field(ControllerType, "isLaserBurstAvailable")
            : null;
        private static readonly FieldInfo LaserBurstStockStatValueField = ControllerType != null
            ? AccessTools.Field(ControllerType, "laserBurstStockStatValue")
            : null;
        private static readonly MethodInfo GetGrowthSpecialStockMethod = ControllerType != null
            ? AccessTools.Method(ControllerType, "GetGrowthSpecialStock")
            : null;

        /// <summary>
        /// Resolved by type name; it is null if the networking type is not found.
        /// </summary>
        private static readonly MethodInfo NetworkServerActiveGetter =
            AccessTools.PropertyGetter(AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // Init only binds entries. Every reader below treats a null entry as its default, so
            // enabled and force-stock default to true and the divisor defaults to 0.
            _enabled = cfg.Bind(Section, "GrowthByLevelEnabled", true,
                "是否启用 1.4.60 的分段额外生命值→成长公式（不再按等级成长）。");
            _levelsPerGrowth = cfg.Bind(Section, "GrowthLevelsPerStep", DefaultLevelsPerGrowth,
                "【1.4.60 起已失效，保留只是不重建 cfg】成长公式改为固定分段，此值不再生效。");
            _forceSpecialStock = cfg.Bind(Section, "GrowthForceSpecialStock", true,
                "原版只有装备「激光爆发」变体时 R 才吃成长层数，改成「R 一律吃成长层数」。");
            _specialStockDivisor = cfg.Bind(Section, "GrowthSpecialStockDivisor", 0,
                "多少点成长换 1 层 R。0 = 用原版设定值（laserBurstStockStatValue），填 4 就是每 4 点成长 +1 层 R。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [成长:原版按额外血量]";
            }
            // The divisor text shows the configured value when it is positive; otherwise the
            // game's own laserBurstStockStatValue is in effect.
            return " [成长:额外生命值分段转化，R 除数 " + (SpecialStockDivisor() > 0 ? SpecialStockDivisor().ToString() : "原版") + "]";
        }

        private static bool IsEnabled
        {
            // True when Init has not run, so the feature is on by default.
            get => _enabled == null || _enabled.Value;
        }

        private static int LevelsPerGrowth()
        {
            // 旧配置项：本补丁不再按等级算档位，保留只为不让已有 cfg 失效。
            int value = _levelsPerGrowth != null ? _levelsPerGrowth.Value : DefaultLevelsPerGrowth;
            // Zero or negative configured values fall back to 2. The result is only written to the
            // log.
            return value > 0 ? value : DefaultLevelsPerGrowth;
        }

        private static bool ForceSpecialStock()
        {
            return _forceSpecialStock == null || _forceSpecialStock.Value;
        }

        private static int SpecialStockDivisor()
        {
            return _specialStockDivisor != null ? _specialStockDivisor.Value : 0;
        }

        public static void Patch(Harmony harmony)
        {
            // Read once here: if it is off at patch time, no hook is attached. The hooks also read
            // it again on every call.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "成长机制：按配置保持原版（按额外血量成长）。");
                return;
            }

            Log(LogLevel.Info, "成长机制：旧 GrowthLevelsPerStep=" + LevelsPerGrowth() + " 已失效，改用固定分段公式。");

            if (ControllerType == null || GetBonusHealthMethod == null)
            {
                Log(LogLevel.Error, "成长机制补丁失败：取不到 RoR2.FalseSonController / GetBonusHealth。");
                return;
            }

            // Update is optional but UpdateGrowth is required; without UpdateGrowth nothing is
            // hooked at all.
            MethodInfo update = AccessTools.Method(ControllerType, "Update");
            MethodInfo updateGrowth = AccessTools.Method(ControllerType, "UpdateGrowth");
            if (updateGrowth == null)
            {
                Log(LogLevel.Error, "成长机制补丁失败：取不到 FalseSonController.UpdateGrowth。");
                return;
            }

            // 前缀直接按公式算档位并设置 growthLevel，返回 false 跳过原版实现。
            harmony.Patch(
                original: updateGrowth,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), nameof(UpdateGrowthPrefix)))
            );
            Log(LogLevel.Info, "补丁已挂载：FalseSonController.UpdateGrowth <- UpdateGrowthPrefix（按额外生命值分段转化：25/50/75/100→1/2/3/4，200/300/400/500→5/6/7/8，1000/1500/2000/2500→9/10/11/12，之后每 4 级一档 ×5）");

            // 每帧把 forceUpdateGrowth 置位，让成长每帧都重算，而不只在血量变化时刷新。
            if (update != null && ForceUpdateGrowthField != null)
            {
                harmony.Patch(
                    original: update,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), nameof(UpdatePrefix)))
                );
                Log(LogLevel.Info, "补丁已挂载：FalseSonController.Update <- UpdatePrefix（每帧允许重算成长）");
            }
            else
            {
                Log(LogLevel.Warning, "成长机制：取不到 Update / forceUpdateGrowth，等级变化时可能要等血量变化才刷新。");
                // Returning here also leaves UpdateSpecialSkill unhooked, so the stock override
                // depends on the Update hook being attached.
                return;
            }

            // 用后缀把 R 的额外层数接管成「成长 ÷ 除数」（除数配置项非 0 时用它，否则用原版 laserBurstStockStatValue）。
            MethodInfo updateSpecialSkill = AccessTools.Method(ControllerType, "UpdateSpecialSkill");
            if (updateSpecialSkill != null)
            {
                harmony.Patch(
                    original: updateSpecialSkill,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GrowthByLevel), nameof(UpdateSpecialSkillPostfix)))
                );
                Log(LogLevel.Info, "补丁已挂载：FalseSonController.UpdateSpecialSkill <- UpdateSpecialSkillPostfix（R 强制吃成长层数=" +
                    (ForceSpecialStock() ? "是" : "否") + "，除数=" + (SpecialStockDivisor() > 0 ? SpecialStockDivisor().ToString() : "原版 laserBurstStockStatValue") + "）");
            }
            else
            {
                Log(LogLevel.Warning, "成长机制：取不到 UpdateSpecialSkill，R 的成长层数无法接管。");
            }
        }

        private static void UpdatePrefix(object __instance)
        {
            // Exceptions are caught and logged as warnings so a reflection failure cannot break
            // the game's Update. Because this prefix returns void, the game's Update still runs
            // after it.
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }
                ForceUpdateGrowthField.SetValue(__instance, true);
                // 只在配置开启时把 isLaserBurstAvailable 置为 true；关掉即保持原版的装备门槛。
                // 层数的改写交给 UpdateSpecialSkillPostfix。
                if (ForceSpecialStock() && IsLaserBurstAvailableField != null)
                {
                    // Reasserted every frame while force-stock is on; with it off, this flag is
                    // never touched here.
                    IsLaserBurstAvailableField.SetValue(__instance, true);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "成长机制（Update 前缀）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// When GrowthForceSpecialStock is off, this postfix leaves the original stock alone
        /// unless isLaserBurstAvailable is set.
        /// </summary>
        private static void UpdateSpecialSkillPostfix(object __instance, bool __0)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }
                // Without a body there is nothing to write the extra stock to, so the postfix
                // quits.
                RoR2.CharacterBody body = CharacterBodyField != null ? CharacterBodyField.GetValue(__instance) as RoR2.CharacterBody : null;
                if (body == null)
                {
                    return;
                }
                // If the isLaserBurstAvailable field cannot be found, this gate is skipped and the
                // override runs anyway.
                if (!ForceSpecialStock() && IsLaserBurstAvailableField != null
                    && !Convert.ToBoolean(IsLaserBurstAvailableField.GetValue(__instance)))
                {
                    return;
                }

                int level = GrowthLevelGetter != null ? Convert.ToInt32(GrowthLevelGetter.Invoke(__instance, null)) : 0;
                int statValue = LaserBurstStockStatValueField != null
                    ? Convert.ToInt32(LaserBurstStockStatValueField.GetValue(__instance))
                    : 0;
                // The divisor is a positive config value if there is one, else the controller's
                // laserBurstStockStatValue if that is positive, else 1, so the division is never
                // by zero. For example, growth 9 with divisor 4 gives 9 / 4 = 2 extra stock,
                // because integer division drops the remainder.
                int divisor = SpecialStockDivisor() > 0 ? SpecialStockDivisor() : (statValue > 0 ? statValue : 1);

                int newExtra = level / divisor;
                // RecalculateStats runs only when the value changes, so frames with unchanged
                // growth cause no stat rebuild.
                if (body.extraSpecialFromSkill != newExtra)
                {
                    body.extraSpecialFromSkill = newExtra;
                    body.RecalculateStats();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "成长机制（R 后缀）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 顶替官方 UpdateGrowth：直接按公式算档位并设 growthLevel。返回 false 跳过原版实现。
        // 服务端走 SetGrowthLevel，客户端走 CallCmdSetGrowthLevel 并本地同步写入。
        private static bool UpdateGrowthPrefix(object __instance, ref bool __result)
        {
            // __result is reported false unless a new level is actually applied. The prefix
            // returns false on every path, including the early exits and a disabled option, so the
            // game's UpdateGrowth never runs while this patch is attached.
            __result = false;
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return false;
                }

                RoR2.CharacterBody body = CharacterBodyField != null ? CharacterBodyField.GetValue(__instance) as RoR2.CharacterBody : null;
                if (body == null || GetBonusHealthMethod == null || GrowthLevelGetter == null || GrowthLevelSetter == null)
                {
                    return false;
                }

                float bonusHealth = Convert.ToSingle(GetBonusHealthMethod.Invoke(__instance, null));
                int newLevel = GetGrowthForBonusHealth(bonusHealth);
                int oldLevel = Convert.ToInt32(GrowthLevelGetter.Invoke(__instance, null));
                // An unchanged level returns before any networking call, so recomputing every
                // frame costs only the lookup.
                if (newLevel == oldLevel)
                {
                    return false;
                }

                // On the server, or when the server flag cannot be read, the level goes through
                // SetGrowthLevel. Otherwise the command is sent and the property is also written
                // locally, so the local value changes at once.
                if (SetGrowthLevelMethod != null && IsServer())
                {
                    SetGrowthLevelMethod.Invoke(__instance, new object[] { newLevel });
                }
                else if (CallCmdSetGrowthLevelMethod != null)
                {
                    CallCmdSetGrowthLevelMethod.Invoke(__instance, new object[] { newLevel });
                    GrowthLevelSetter.Invoke(__instance, new object[] { newLevel });
                }
                else
                {
                    // Last resort when neither method was found: only the property setter is used.
                    GrowthLevelSetter.Invoke(__instance, new object[] { newLevel });
                }
                __result = true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "成长机制（UpdateGrowth 前缀）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            return false;
        }

        // 分段查档：各档所需额外生命 = 25、50、75、100、200、300、400、500、1000、1500、2000、2500，
        // 之后每 4 级一档 ×5；最多查到 MaxGrowthLevels 级。
        private const int MaxGrowthLevels = 64;

        /// <summary>
        /// Linear scan: growth is the highest level whose cost bonusHealth can pay, stopping at the
        /// first cost it cannot pay and capped at 64. For example, 350 pays 25 through 300 for
        /// levels 1 to 6 and fails at level 7's 400, so it returns 6. Exactly 100 returns 4, since
        /// the test is strictly less-than.
        /// </summary>
        private static int GetGrowthForBonusHealth(float bonusHealth)
        {
            if (bonusHealth <= 0f)
            {
                return 0;
            }
            int growth = 0;
            for (int level = 1; level <= MaxGrowthLevels; level++)
            {
                if (bonusHealth < CostForGrowth(level))
                {
                    break;
                }
                growth = level;
            }
            return growth;
        }

        private static float CostForGrowth(int growth)
        {
            // tier counts groups of four levels and step is the position, 1 to 4, inside the
            // group. Tier 0 costs 25, 50, 75 and 100. Later tiers cost 100 × 5^(tier−1) ×
            // (step+1), so tier 1 gives 200 to 500, tier 2 gives 1000 to 2500, and tier 3 gives
            // 5000, 7500, 10000 and 12500.
            int tier = (growth - 1) / 4;
            int step = (growth - 1) % 4 + 1;
            if (tier == 0)
            {
                return 25f * step;
            }
            double pow = Math.Pow(5d, tier - 1);
            return (float)(100d * pow * (step + 1));
        }

        private static bool IsServer()
        {
            // A missing getter or a non-bool result counts as server, so the SetGrowthLevel path
            // is chosen in those cases.
            if (NetworkServerActiveGetter == null)
            {
                return true;
            }
            object value = NetworkServerActiveGetter.Invoke(null, null);
            return !(value is bool) || (bool)value;
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped without notice if Init never ran.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
