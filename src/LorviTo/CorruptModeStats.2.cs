/*
 * Two Harmony patch classes for the Void Survivor, both configured under the VoidFiend section.
 * CorruptionExitInvincibility hooks CorruptionTransitionBase.OnExit and, on the server, gives the
 * body timed HiddenInvincibility only when the state leaving is exactly ExitCorruptionTransition.
 * CorruptModeStats hooks CharacterBody.RecalculateStats and, while the body has the corrupt-mode
 * buff, adjusts the freshly computed armor, attack speed, move speed and regen through reflection.
 * Each class expects Init before Patch: Init binds the config entries, Patch checks the enable
 * flag once to decide whether to hook, and the numeric values are re-read from config on every
 * postfix call. Each class logs details for its first five applications only.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LorviTo
{
    public static class CorruptionExitInvincibility
    {
        private const string Section = "VoidFiend";
        private const float DefaultDuration = 0.5f;
        /// <summary>
        /// Caps the per-application info lines at five; _applyCount keeps counting past that and
        /// appears in each logged line.
        /// </summary>
        private const int DiagnosticCount = 5;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;
        private static ManualLogSource _log;
        private static int _applyCount;
        private static int _diagCount;
        private static bool _vanillaLogged;

        /// <summary>
        /// Resolved by name when the class initializes, so it is null if the game lacks the type;
        /// Patch then refuses to hook.
        /// </summary>
        private static readonly Type ExitType = AccessTools.TypeByName("EntityStates.VoidSurvivor.ExitCorruptionTransition");
        private static readonly Type EnterType = AccessTools.TypeByName("EntityStates.VoidSurvivor.EnterCorruptionTransition");
        /// <summary>
        /// Used only to report the game's own lingering value in the log, never to drive behaviour.
        /// </summary>
        private static readonly FieldInfo LingeringField = EnterType != null ? AccessTools.Field(EnterType, "lingeringInvincibilityDuration") : null;
        /// <summary>
        /// Getter of EntityState.characterBody, invoked by reflection on the patched state instance
        /// to find the body to buff.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter = AccessTools.PropertyGetter(typeof(EntityState), "characterBody");

        public static bool IsEnabled
        {
            // Reports true before Init has bound the entry, unlike CorruptModeStats.IsEnabled,
            // which reports false in that case.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "CorruptionExitInvincibilityEnabled", true, "从腐化状态退出时是否获得一段无敌（和进入腐化时那类无敌一样）。");
            _duration = cfg.Bind(Section, "CorruptionExitInvincibilityDuration", DefaultDuration, "退出腐化后的无敌持续多少秒。原版进入腐化时用的是 0.5 秒，这里默认跟它一致。运行期读取。");
        }

        /// <summary>
        /// The enable flag is checked once here: disabling later is still honoured by the postfix's
        /// own check, but enabling after startup never installs the hook.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "退出腐化无敌：按配置保持原版。");
                return;
            }

            Type baseType = AccessTools.TypeByName("EntityStates.VoidSurvivor.CorruptionTransitionBase");
            if (baseType == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 CorruptionTransitionBase。");
                return;
            }

            if (ExitType == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 ExitCorruptionTransition。");
                return;
            }

            MethodInfo onExit = AccessTools.Method(baseType, "OnExit");
            if (onExit == null)
            {
                Log(LogLevel.Error, "退出腐化无敌补丁失败：取不到 CorruptionTransitionBase.OnExit。");
                return;
            }

            // The hook sits on the shared base OnExit, so it also fires when the enter transition
            // finishes; OnExitPostfix filters by exact type.
            harmony.Patch(onExit, null, new HarmonyMethod(AccessTools.Method(typeof(CorruptionExitInvincibility), "OnExitPostfix")));
            Log(LogLevel.Info, "补丁已挂载：VoidSurvivor.CorruptionTransitionBase.OnExit <- OnExitPostfix（退出腐化后 " + Duration().ToString("0.##") + " 秒无敌）" + VanillaNote());
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return "";
            }
            return " [退出腐化:" + Duration().ToString("0.##") + "s无敌]";
        }

        private static void OnExitPostfix(object __instance)
        {
            if (!IsEnabled || __instance == null)
            {
                return;
            }
            // Exact type equality, so the enter transition and any subclass of the exit transition
            // are both ignored.
            if (__instance.GetType() != ExitType)
            {
                return;
            }
            // Only the server adds the buff; clients return here.
            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody body = CharacterBodyGetter != null ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody : null;
            if (body == null)
            {
                return;
            }

            float duration = Duration();
            // A zero or negative configured duration turns the effect off without removing the
            // hook.
            if (duration <= 0f)
            {
                return;
            }

            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration);
            _applyCount++;
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                Log(LogLevel.Info, "退出腐化无敌 #" + _diagCount + "：已给 " + body.name + " 挂 " + duration.ToString("0.##") + " 秒 HiddenInvincibility（累计 " + _applyCount + " 次）。");
            }
        }

        private static float Duration()
        {
            if (_duration == null)
            {
                return DefaultDuration;
            }
            return _duration.Value;
        }

        /// <summary>
        /// Reads the field as static (GetValue with null); any failure, including an instance
        /// field, is swallowed and yields an empty suffix. The value is logged on the first
        /// successful read only.
        /// </summary>
        private static string VanillaNote()
        {
            if (LingeringField == null)
            {
                return "";
            }
            try
            {
                float vanilla = Convert.ToSingle(LingeringField.GetValue(null));
                if (!_vanillaLogged)
                {
                    _vanillaLogged = true;
                    Log(LogLevel.Info, "退出腐化无敌：原版进入腐化时的残留无敌是 " + vanilla.ToString("0.##") + " 秒。");
                }
                return "（原版进入腐化 " + vanilla.ToString("0.##") + "s）";
            }
            catch (Exception)
            {
                return "";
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

    public static class CorruptModeStats
    {
        private const string Section = "VoidFiend";
        private const int DiagnosticCount = 5;
        /// <summary>
        /// Armor the buff is taken to grant already; the postfix adds only the difference from this
        /// to the configured total.
        /// </summary>
        private const float VanillaArmor = 100f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _armor;
        private static ConfigEntry<float> _attackSpeedPercent;
        private static ConfigEntry<float> _moveSpeedPercent;
        private static ConfigEntry<float> _regenPenalty;
        private static ConfigEntry<float> _regenPenaltyPerLevel;
        private static ManualLogSource _log;
        private static int _applyCount;
        private static int _diagCount;

        public static bool IsEnabled
        {
            // False until Init binds the entry, so calling Patch before Init installs nothing.
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "CorruptModeStatsEnabled", true, "是否调整「虚空幸存者腐化模式」buff 提供的属性。false = 完全保持原版。");
            _armor = cfg.Bind(Section, "CorruptModeArmor", 200f, "腐化模式下这个 buff 提供的护甲总量。原版是 100，这里补差额到 200。运行期读取。");
            _attackSpeedPercent = cfg.Bind(Section, "CorruptModeAttackSpeedPercent", 30f, "腐化模式下提供的攻击速度加成（百分比）。30 = 总攻速 ×1.30。\n原版没有这一项，是纯新增。运行期读取。");
            _moveSpeedPercent = cfg.Bind(Section, "CorruptModeMoveSpeedPercent", 30f, "腐化模式下提供的移动速度加成（百分比）。30 = 总移速 ×1.30。\n原版没有这一项，是纯新增。运行期读取。");
            _regenPenalty = cfg.Bind(Section, "CorruptModeRegenPenalty", 3f, "腐化模式下每秒扣掉的生命恢复（正数 = 扣多少）。1 级时的数值。\n原版没有这一项，是纯新增。运行期读取。");
            _regenPenaltyPerLevel = cfg.Bind(Section, "CorruptModeRegenPenaltyPerLevel", 0.6f, "腐化模式下每提升 1 级，额外再扣多少生命恢复。\n总扣除 = 基础值 + 这个值 ×（等级 - 1）。运行期读取。");
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "腐化模式属性：按配置保持原版，不挂补丁。");
                return;
            }

            MethodInfo recalculate = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalculate == null)
            {
                Log(LogLevel.Error, "腐化模式属性补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }

            harmony.Patch(recalculate, null, new HarmonyMethod(AccessTools.Method(typeof(CorruptModeStats), "RecalculateStatsPostfix")));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（腐化模式属性）");
        }

        public static string Summary()
        {
            return "腐化模式属性：护甲 " + ArmorValue().ToString("0") + "，攻速 +" + AttackSpeedPercent().ToString("0.#") + "%，移速 +" + MoveSpeedPercent().ToString("0.#") + "%，生命恢复 -" + RegenPenalty().ToString("0.#") + "（每级再 -" + RegenPenaltyPerLevel().ToString("0.#") + "）。";
        }

        /// <summary>
        /// Runs after every stat recalculation and edits the values just computed, in the order
        /// armor, attack speed, move speed, regen; bodies without the corrupt-mode buff are left
        /// untouched.
        /// </summary>
        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (__instance == null || !IsEnabled)
            {
                return;
            }

            BuffDef corruptMode = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            if (corruptMode == null)
            {
                return;
            }
            if (!__instance.HasBuff(corruptMode))
            {
                return;
            }

            // Example: configured 200 gives 200 - 100 = +100 armor; configured 50 gives -50. A
            // delta within 0.001 of zero skips the write.
            float armorDelta = ArmorValue() - VanillaArmor;
            if (Math.Abs(armorDelta) > 0.001f)
            {
                AddStat(__instance, "armor", armorDelta);
            }

            // Percent becomes a multiplier: 30 gives 1.30, so an attack speed of 2.0 becomes 2.6.
            // A factor of 1 skips the reflection round trip.
            float attackSpeedFactor = 1f + AttackSpeedPercent() * 0.01f;
            if (Math.Abs(attackSpeedFactor - 1f) > 0.0001f)
            {
                ScaleStat(__instance, "attackSpeed", attackSpeedFactor);
            }

            float moveSpeedFactor = 1f + MoveSpeedPercent() * 0.01f;
            if (Math.Abs(moveSpeedFactor - 1f) > 0.0001f)
            {
                ScaleStat(__instance, "moveSpeed", moveSpeedFactor);
            }

            // Example at level 5 with defaults: 3 + 0.6 × (5 - 1) = 5.4 subtracted from regen. A
            // negative total would raise regen instead.
            float regenLoss = RegenPenalty() + RegenPenaltyLevelPart(__instance);
            if (Math.Abs(regenLoss) > 0.001f)
            {
                AddStat(__instance, "regen", -regenLoss);
            }

            // Counts only bodies that reached this point, that is, those holding the buff.
            _applyCount++;
            if (_diagCount < DiagnosticCount)
            {
                _diagCount++;
                // Reads the stats back after all writes, so the logged numbers are the final
                // values.
                Log(LogLevel.Info, "腐化模式属性诊断 #" + _diagCount + "：等级 " + __instance.level.ToString("0") + "，护甲 " + ReadStat(__instance, "armor").ToString("0.#") + "（原版 100 + 补 " + armorDelta.ToString("0.#") + "），攻速 " + ReadStat(__instance, "attackSpeed").ToString("0.###") + "，移速 " + ReadStat(__instance, "moveSpeed").ToString("0.###") + "，生命恢复 " + ReadStat(__instance, "regen").ToString("0.###") + "（扣了 " + regenLoss.ToString("0.##") + "）。");
            }
        }

        private static float RegenPenaltyLevelPart(CharacterBody body)
        {
            float level = body.level;
            // Levels below 1 are treated as 1, so the level term never turns negative because of
            // the level.
            if (level < 1f)
            {
                level = 1f;
            }
            return RegenPenaltyPerLevel() * (level - 1f);
        }

        private static float ArmorValue()
        {
            // Before Init this returns the vanilla value, making the armor delta zero; the other
            // getters fall back to 0, which also leaves their stats unchanged.
            if (_armor == null)
            {
                return VanillaArmor;
            }
            return _armor.Value;
        }

        private static float AttackSpeedPercent()
        {
            if (_attackSpeedPercent == null)
            {
                return 0f;
            }
            return _attackSpeedPercent.Value;
        }

        private static float MoveSpeedPercent()
        {
            if (_moveSpeedPercent == null)
            {
                return 0f;
            }
            return _moveSpeedPercent.Value;
        }

        private static float RegenPenalty()
        {
            if (_regenPenalty == null)
            {
                return 0f;
            }
            return _regenPenalty.Value;
        }

        private static float RegenPenaltyPerLevel()
        {
            if (_regenPenaltyPerLevel == null)
            {
                return 0f;
            }
            return _regenPenaltyPerLevel.Value;
        }

        /// <summary>
        /// Read-modify-write through ReadStat and WriteStat; if the read fails it starts from 0.
        /// </summary>
        private static void AddStat(CharacterBody body, string name, float delta)
        {
            WriteStat(body, name, ReadStat(body, name) + delta);
        }

        private static void ScaleStat(CharacterBody body, string name, float factor)
        {
            WriteStat(body, name, ReadStat(body, name) * factor);
        }

        /// <summary>
        /// Looks first for the auto-property backing field named &lt;name&gt;k__BackingField, then
        /// for the property getter, including non-public ones. The lookup repeats on every call.
        /// When neither is found it warns and returns 0.
        /// </summary>
        private static float ReadStat(CharacterBody body, string name)
        {
            FieldInfo field = AccessTools.Field(typeof(CharacterBody), "<" + name + ">k__BackingField");
            if (field != null)
            {
                return (float)field.GetValue(body);
            }

            PropertyInfo property = AccessTools.Property(typeof(CharacterBody), name);
            if (property != null)
            {
                MethodInfo getter = property.GetGetMethod(true);
                if (getter != null)
                {
                    return (float)getter.Invoke(body, null);
                }
            }

            Log(LogLevel.Warning, "腐化模式属性：读不到 CharacterBody." + name + "，按 0 处理。");
            return 0f;
        }

        /// <summary>
        /// Uses the same lookup order as ReadStat; if neither a backing field nor a setter exists,
        /// it only warns and the stat keeps its computed value.
        /// </summary>
        private static void WriteStat(CharacterBody body, string name, float value)
        {
            FieldInfo field = AccessTools.Field(typeof(CharacterBody), "<" + name + ">k__BackingField");
            if (field != null)
            {
                field.SetValue(body, value);
                return;
            }

            PropertyInfo property = AccessTools.Property(typeof(CharacterBody), name);
            if (property != null)
            {
                MethodInfo setter = property.GetSetMethod(true);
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
