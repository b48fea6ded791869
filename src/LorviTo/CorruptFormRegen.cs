/*
 * Lowers health regeneration for bodies carrying the VoidSurvivorCorruptMode buff. A Harmony
 * postfix on CharacterBody.RecalculateStats subtracts a level-scaled penalty, times a void-item
 * multiplier, from the regen value just computed. Init should run before Patch so the enabled flag
 * and penalty values come from config; before Init every accessor falls back to built-in defaults.
 * Because the penalty depends on the void-item count, Tick rescans corrupted bodies on the server
 * and forces a recalculation when that count changes, which re-runs the postfix. Regen is read and
 * written by reflection on the auto-property backing field, with the property setter as a
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviTo
{
    /// <summary>
    /// 腐化形态的负生命恢复。
    ///
    /// 设计说明：
    /// ① 扣除量 =（基础值 + 单级值 × (等级 - 1)）× (1 + 0.2 × 虚空物品数)
    /// ② 只在带 VoidSurvivorCorruptMode buff 时生效。默认 1 级扣 3，每提升 1 级再扣 0.9，
    ///    数值全部走配置项。
    /// ③ 挂在 CharacterBody.RecalculateStats 的 Postfix 上。
    /// </summary>
    public static class CorruptFormRegen
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 5;
        /// <summary>
        /// Seconds of unscaled time between Tick scans, so a change in void-item count is picked up
        /// within about half a second.
        /// </summary>
        private const float ScanInterval = 0.5f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _penalty;
        private static ConfigEntry<float> _perLevel;

        private static ManualLogSource _log;

        public static bool IsEnabled
        {
            // Reports enabled while Init has not yet bound the entry, so this feature defaults to
            // on.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "CorruptFormRegenEnabled", true,
                "腐化形态是否获得负生命恢复。false = 完全保持原版（不扣生命恢复）。");
            _penalty = cfg.Bind(Section, "CorruptFormRegenPenalty", 3f,
                "腐化形态在 1 级时扣掉多少生命恢复（正数 = 扣多少）。3 = regen -3。运行期读取。");
            _perLevel = cfg.Bind(Section, "CorruptFormRegenPenaltyPerLevel", 0.9f,
                "腐化形态每提升 1 级，额外再扣多少生命恢复。0.9 = 每级 -0.9。\n最终扣除量 =（基础值 + 这个值 ×(等级 - 1)）× (1 + 0.2 × 虚空物品数)。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            // The enabled check here only decides whether to install the postfix; if the option is
            // turned off later, the installed postfix returns early through its own IsEnabled
            // check.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化形态负生命恢复：按配置关闭，不挂补丁。");
                return;
            }

            MethodInfo recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalc == null)
            {
                Log(LogLevel.Error, "腐化形态负生命恢复补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }
            harmony.Patch(recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CorruptFormRegen), "RecalculateStatsPostfix")));
            Log(LogLevel.Info,
                "补丁已挂载：CharacterBody.RecalculateStats <- CorruptFormRegen.RecalculateStatsPostfix（腐化形态负生命恢复）");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "腐化形态负生命恢复：关闭。";
            }
            return "腐化形态负生命恢复：1 级 -" + BasePenalty().ToString("0.##")
                   + "，每级再 -" + PerLevel().ToString("0.##") + "，每件虚空物品最终 +20%。";
        }

        /// <summary>
        /// 定时扫描带腐化 buff 的实体，虚空物品数和上次记下的不同时重新计算属性，
        /// 让扣除量跟上虚空物品数。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled || !NetworkServer.active)
            {
                return;
            }
            // Unscaled time keeps the half-second scan cadence independent of the game's time
            // scale.
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            _nextScan = Time.unscaledTime + ScanInterval;

            BuffDef corrupt = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            if (corrupt == null)
            {
                return;
            }
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                if (!body.HasBuff(corrupt))
                {
                    // Bodies that left corrupt mode are dropped from the cache, so re-entering it
                    // starts from a fresh baseline instead of comparing against a stale count.
                    _lastVoidItems.Remove(body);
                    continue;
                }
                int items = VoidItemCount.Count(body);
                // The first time a corrupted body is seen, its count is only recorded. A
                // recalculation is forced only when a stored count differs, e.g. stored 2 and now
                // 3, and that call re-enters RecalculateStatsPostfix with the new count.
                if (_lastVoidItems.TryGetValue(body, out int last) && last != items)
                {
                    body.RecalculateStats();
                }
                _lastVoidItems[body] = items;
            }
        }

        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }
            BuffDef corrupt = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            if (corrupt == null || !__instance.HasBuff(corrupt))
            {
                return;
            }

            // This count feeds only the diagnostic log; the penalty itself scales by the
            // multiplier below.
            float items = VoidItemCount.Count(__instance);
            float multiplier = VoidDamage.VoidItemMultiplier(__instance);
            // Clamping a negative multiplier keeps the penalty from ever turning into a regen
            // bonus.
            if (multiplier < 0f)
            {
                multiplier = 0f;
            }
            // With defaults at level 5 and a multiplier of 1.4: (3 + 0.9 × 4) × 1.4 = 6.6 × 1.4 =
            // 9.24 regen removed.
            float penalty = PenaltyBeforeVoidItems(__instance) * multiplier;
            // Penalties at or below 0.001, for example when both config values are 0 or the
            // multiplier is 0, leave regen untouched and skip logging.
            if (penalty <= 0.001f)
            {
                return;
            }

            float before = ReadRegen(__instance);
            // The penalty is subtracted from whatever regen holds right after RecalculateStats
            // ran, so it depends on that call having just set regen.
            WriteRegen(__instance, before - penalty);

            // Only the first DiagnosticCount applications are logged, counted across all bodies;
            // the counter is never reset here.
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "腐化形态负生命恢复诊断 #" + _diagCount +
                    "：等级 " + __instance.level.ToString("0") +
                    "，虚空物品 " + items.ToString("0") +
                    "，倍率 " + multiplier.ToString("0.###") +
                    "，扣除 " + penalty.ToString("0.###") +
                    "，regen " + before.ToString("0.###") +
                    " → " + ReadRegen(__instance).ToString("0.###") + "。");
            }
        }

        private static float PenaltyBeforeVoidItems(CharacterBody body)
        {
            float level = body.level;
            // Levels below 1 are treated as 1 so the per-level term never goes negative; level 1
            // yields just the base penalty.
            if (level < 1f)
            {
                level = 1f;
            }
            float penalty = BasePenalty() + PerLevel() * (level - 1f);
            return penalty > 0f ? penalty : 0f;
        }

        private static float BasePenalty()
        {
            // Negative config values are clamped to 0, and the literal fallback matches the bound
            // default for calls made before Init.
            return _penalty == null ? 3f : Math.Max(0f, _penalty.Value);
        }

        private static float PerLevel()
        {
            return _perLevel == null ? 0.9f : Math.Max(0f, _perLevel.Value);
        }

        private static float ReadRegen(CharacterBody body)
        {
            object value = RegenField()?.GetValue(body);
            // A field that cannot be found reads as 0, so the diagnostic shows 0 instead of
            // throwing.
            return value == null ? 0f : Convert.ToSingle(value);
        }

        private static void WriteRegen(CharacterBody body, float value)
        {
            // The auto-property backing field is written first; the property setter, even a
            // non-public one, is tried only when that field is not found.
            FieldInfo backing = RegenField();
            if (backing != null)
            {
                backing.SetValue(body, value);
                return;
            }
            PropertyInfo prop = AccessTools.Property(typeof(CharacterBody), "regen");
            MethodInfo setter = prop != null ? prop.GetSetMethod(true) : null;
            if (setter != null)
            {
                setter.Invoke(body, new object[] { value });
                return;
            }
            Log(LogLevel.Warning, "腐化形态负生命恢复：写不进 CharacterBody.regen，这一项没生效。");
        }

        private static FieldInfo RegenField()
        {
            return AccessTools.Field(typeof(CharacterBody), "<regen>k__BackingField");
        }

        /// <summary>
        /// Last seen void-item count per corrupted body, read and written only by Tick.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> _lastVoidItems =
            new Dictionary<CharacterBody, int>();

        private static int _diagCount;
        /// <summary>
        /// Unscaled time at which Tick may scan next; it starts at 0, so the first call scans.
        /// </summary>
        private static float _nextScan;

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
