/*
 * Changes the stats granted by the VoidSurvivorCorruptMode buff through a Harmony postfix on
 * CharacterBody.RecalculateStats. The postfix tops armor up from the vanilla 100 to a configured
 * total and multiplies attack and move speed by configured percentages. Init has to come before
 * Patch: IsEnabled stays false until the entry exists, and in that case Patch installs nothing.
 * Each stat is read and written by name through reflection, preferring the auto-property backing
 * field and falling back to the property getter or setter. Config values are read on every
 * recalculation, so edits apply on the next one.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LorviTo
{
    /// <summary>
    /// 腐化模式这个 buff 提供的属性。
    ///
    /// 挂在 CharacterBody.RecalculateStats 的 Postfix 上，身上带 VoidSurvivorCorruptMode
    /// 时补护甲、乘攻速和移速。
    ///
    /// 所有数字都写回了配置项，不要求重新编译。
    /// </summary>
    public static class CorruptModeStats
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 5;

        // 原版腐化模式 buff 提供的护甲。
        private const float VanillaArmor = 100f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _armor;
        private static ConfigEntry<float> _attackSpeedPercent;
        private static ConfigEntry<float> _moveSpeedPercent;

        private static ManualLogSource _log;
        private static int _applyCount;
        private static int _diagCount;

        public static bool IsEnabled
        {
            // Unlike the regen feature, this reports disabled until Init has bound the entry.
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "CorruptModeStatsEnabled", true,
                "是否调整「虚空幸存者腐化模式」buff 提供的属性。false = 完全保持原版。");
            _armor = cfg.Bind(Section, "CorruptModeArmor", 200f,
                "腐化模式下这个 buff 提供的护甲总量。原版是 100，这里补差额到 200。运行期读取。");
            _attackSpeedPercent = cfg.Bind(Section, "CorruptModeAttackSpeedPercent", 30f,
                "腐化模式下提供的攻击速度加成（百分比）。30 = 总攻速 ×1.30。\n" +
                "原版没有这一项，是纯新增。运行期读取。");
            _moveSpeedPercent = cfg.Bind(Section, "CorruptModeMoveSpeedPercent", 30f,
                "腐化模式下提供的移动速度加成（百分比）。30 = 总移速 ×1.30。\n" +
                "原版没有这一项，是纯新增。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化模式属性：按配置保持原版，不挂补丁。");
                return;
            }

            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalc == null)
            {
                Log(LogLevel.Error, "腐化模式属性补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }
            harmony.Patch(recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CorruptModeStats), "RecalculateStatsPostfix")));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（腐化模式属性）");
        }

        public static string Summary()
        {
            // Before Init the accessors fall back to armor 100 and 0% for both speeds, so the
            // summary then reads as vanilla.
            return "腐化模式属性：护甲 " + ArmorValue().ToString("0") +
                   "，攻速 +" + AttackSpeedPercent().ToString("0.#") + "%" +
                   "，移速 +" + MoveSpeedPercent().ToString("0.#") + "%。";
        }

        // ---------------- 内部实现 ----------------

        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }

            BuffDef corruptMode = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            if (corruptMode == null)
            {
                // 取不到这个 buff 时直接退出。
                return;
            }
            if (!__instance.HasBuff(corruptMode))
            {
                return;
            }

            // 护甲：原版已经 Add 过 100，这里只补差额，配成 100 就等于原版不动。
            float armorDelta = ArmorValue() - VanillaArmor;
            if (Math.Abs(armorDelta) > 0.001f)
            {
                AddStat(__instance, "armor", armorDelta);
            }

            // 攻速、移速：按百分比乘上去。
            float attackFactor = 1f + AttackSpeedPercent() * 0.01f;
            // A percent of 0 gives a factor of exactly 1 and skips the reflection write; 30 gives
            // 1.30.
            if (Math.Abs(attackFactor - 1f) > 0.0001f)
            {
                // Scaling runs after RecalculateStats has finished, so it multiplies the final
                // attack speed including every other bonus, e.g. 2.0 becomes 2.6.
                ScaleStat(__instance, "attackSpeed", attackFactor);
            }
            float moveFactor = 1f + MoveSpeedPercent() * 0.01f;
            if (Math.Abs(moveFactor - 1f) > 0.0001f)
            {
                ScaleStat(__instance, "moveSpeed", moveFactor);
            }

            _applyCount++;
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                // The log re-reads the stats, so it shows values after this postfix's changes, not
                // the values RecalculateStats produced.
                Log(LogLevel.Info, "腐化模式属性诊断 #" + _diagCount +
                    "：等级 " + __instance.level.ToString("0") +
                    "，护甲 " + ReadStat(__instance, "armor").ToString("0.#") +
                    "（原版 100 + 补 " + armorDelta.ToString("0.#") + "）" +
                    "，攻速 " + ReadStat(__instance, "attackSpeed").ToString("0.###") +
                    "，移速 " + ReadStat(__instance, "moveSpeed").ToString("0.###") + "。");
            }
        }

        private static float ArmorValue()
        {
            // These fallbacks, used before Init, make the postfix a no-op: armor delta 0 and both
            // factors 1.
            return _armor == null ? VanillaArmor : _armor.Value;
        }

        private static float AttackSpeedPercent()
        {
            return _attackSpeedPercent == null ? 0f : _attackSpeedPercent.Value;
        }

        private static float MoveSpeedPercent()
        {
            return _moveSpeedPercent == null ? 0f : _moveSpeedPercent.Value;
        }

        private static void AddStat(CharacterBody body, string name, float delta)
        {
            // This is a read-modify-write. If the read fails it yields 0, so AddStat writes just
            // the delta and ScaleStat writes 0.
            WriteStat(body, name, ReadStat(body, name) + delta);
        }

        private static void ScaleStat(CharacterBody body, string name, float factor)
        {
            WriteStat(body, name, ReadStat(body, name) * factor);
        }

        private static float ReadStat(CharacterBody body, string name)
        {
            // 优先读自动属性的后备字段，取不到再走 getter。
            var field = AccessTools.Field(typeof(CharacterBody), "<" + name + ">k__BackingField");
            if (field != null)
            {
                // The direct cast requires the field to hold a float; any other type throws an
                // InvalidCastException here.
                return (float)field.GetValue(body);
            }
            var prop = AccessTools.Property(typeof(CharacterBody), name);
            if (prop != null)
            {
                var getter = prop.GetGetMethod(true);
                if (getter != null)
                {
                    return (float)getter.Invoke(body, null);
                }
            }
            Log(LogLevel.Warning, "腐化模式属性：读不到 CharacterBody." + name + "，按 0 处理。");
            return 0f;
        }

        private static void WriteStat(CharacterBody body, string name, float value)
        {
            // The name is resolved on every call. The field is tried first, so a missing or
            // non-public setter does not matter when the field exists.
            var field = AccessTools.Field(typeof(CharacterBody), "<" + name + ">k__BackingField");
            if (field != null)
            {
                field.SetValue(body, value);
                return;
            }
            var prop = AccessTools.Property(typeof(CharacterBody), name);
            if (prop != null)
            {
                var setter = prop.GetSetMethod(true);
                if (setter != null)
                {
                    setter.Invoke(body, new object[] { value });
                    return;
                }
            }
            Log(LogLevel.Warning, "腐化模式属性：写不进 CharacterBody." + name + "，这一项没生效。");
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
