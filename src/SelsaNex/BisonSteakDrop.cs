/*
 * Drops one steak pickup when a bison-tokened body dies soon after its killer entered a Croco Bite
 * or Slash state from the secondary skill slot. A postfix on those OnEnter methods records the
 * attacker and the time in shared static fields. A postfix on GlobalEventManager.OnCharacterDeath
 * later reads them on the server and checks the victim token, the time window, the killer and a
 * per-stage cap before spawning the droplet. Stage.onStageStartGlobal clears the per-stage count,
 * and that handler is subscribed in Init.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;

namespace SelsaNex
{
    public static class BisonSteakDrop
    {
        private const string Section = "Acrid";
        /// <summary>
        /// Maximum seconds between the latest recorded bite entry and the bison's death; a death
        /// 0.5 s after entry passes, and one 0.8 s after is skipped.
        /// </summary>
        private const float BiteWindowSeconds = 0.75f;

        // 用贪婪撕咬击杀巨角野牛掉 1 块野牛肉排。每关最多 2 块（可配），防止滥刷。
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxPerStage;
        private static ConfigEntry<string> _bisonToken;
        private static ManualLogSource _log;

        /// <summary>
        /// One global record shared by every attacker: each qualifying state entry overwrites both
        /// the attacker and the time, so only the most recent entry can earn a drop.
        /// </summary>
        private static float _biteTime = -999f;
        private static CharacterBody _biteAttacker;
        /// <summary>
        /// Incremented only in the server-side death postfix and cleared at each stage start.
        /// </summary>
        private static int _droppedThisStage;

        /// <summary>
        /// Backing field of activatorSkillSlot, read in BiteOnEnterPostfix to learn which skill
        /// slot started the state; if the name doesn't match, it is null and no bite is ever
        /// recorded.
        /// </summary>
        private static readonly FieldInfo ActivatorSkillSlotField = AccessTools.Field(typeof(EntityStates.BaseSkillState), "<activatorSkillSlot>k__BackingField");

        /// <summary>
        /// Returns false until Init has bound the entry, so calling Patch before Init installs
        /// nothing.
        /// </summary>
        public static bool IsEnabled { get { return _enabled != null && _enabled.Value; } }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled      = cfg.Bind(Section, "RavenousBiteBisonSteakEnabled", true,
                "用贪婪撕咬击杀巨角野牛时，是否在尸体处掉落一块野牛肉排。");
            _maxPerStage  = cfg.Bind(Section, "RavenousBiteBisonSteakPerStage", 2,
                "每一关最多掉几块野牛肉排。");
            _bisonToken   = cfg.Bind(Section, "BisonBodyNameToken", "BISON_BODY_NAME",
                "判定「巨角野牛」用的 baseNameToken。默认 BISON_BODY_NAME。");

            // stage 开始：本关计数归零
            Stage.onStageStartGlobal += (Stage stage) => ResetForStage();
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "野牛肉排掉落：按配置关闭，不挂补丁。");
                return;
            }
            int bitePatched = 0;

            // Both states are patched; the secondary-slot check in the postfix decides which
            // entries count.
            Type[] shootStates = {
                typeof(EntityStates.Croco.Bite),
                typeof(EntityStates.Croco.Slash),
            };
            foreach (Type t in shootStates)
            {
                MethodInfo onEnter = AccessTools.Method(t, "OnEnter");
                if (onEnter == null)
                {
                    Log(LogLevel.Warning, "野牛肉排掉落：取不到 " + t.Name + ".OnEnter。");
                    continue;
                }
                harmony.Patch(onEnter, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(BisonSteakDrop), nameof(BiteOnEnterPostfix))));
                bitePatched++;
            }

            // Without the death hook nothing can drop, so a missing method is logged as an error
            // even when the bite patches succeeded.
            MethodInfo death = AccessTools.Method(typeof(GlobalEventManager), "OnCharacterDeath");
            if (death == null)
            {
                Log(LogLevel.Error, "野牛肉排掉落补丁失败：取不到 GlobalEventManager.OnCharacterDeath。");
                return;
            }
            harmony.Patch(death, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(BisonSteakDrop), nameof(OnCharacterDeathPostfix))));
            Log(LogLevel.Info, "野牛肉排掉落补丁已挂载：咬击状态 " + bitePatched + " 个，外加 GlobalEventManager.OnCharacterDeath。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return "野牛肉排掉落：按配置关闭。";
            return "野牛肉排掉落：贪婪撕咬咬死巨角野牛掉 1 块，每关最多 " + (_maxPerStage != null ? _maxPerStage.Value : 2) + " 块。";
        }

        // ------------------------------------------------------------------ stage reset

        private static void ResetForStage()
        {
            _droppedThisStage = 0;
            Log(LogLevel.Info, "野牛肉排掉落：进入新关卡，本关计数清零。");
        }

        // ------------------------------------------------------------------ bite (secondary) state entry

        private static void BiteOnEnterPostfix(object __instance)
        {
            if (__instance == null || !IsEnabled) return;

            // The slot that activated the state is read by reflection; a null slot leaves attacker
            // null and the entry is ignored.
            GenericSkill skillSlot = ActivatorSkillSlotField != null ? ActivatorSkillSlotField.GetValue(__instance) as GenericSkill : null;
            CharacterBody attacker = null;
            if (skillSlot != null) attacker = skillSlot.characterBody;

            // 只认由次要技能槽触发的状态。
            bool isSecondary = false;
            if (attacker != null && attacker.skillLocator != null && skillSlot != null)
                isSecondary = attacker.skillLocator.secondary == skillSlot;
            if (!isSecondary || attacker == null) return;

            // The record is written even on clients; only the server-side death postfix reads it.
            _biteAttacker = attacker;
            _biteTime = Time.time;
        }

        // ------------------------------------------------------------------ death postfix

        private static void OnCharacterDeathPostfix(object[] __args)
        {
            if (!IsEnabled || __args == null) return;
            // Drop creation is server-only, so clients return before any checks or logging.
            if (!NetworkServer.active) return;

            DamageReport report = null;
            // The DamageReport is found by type in the argument array rather than by position.
            for (int i = 0; i < __args.Length; i++)
            {
                report = __args[i] as DamageReport;
                if (report != null) break;
            }
            if (report == null) return;

            CharacterBody victim = report.victimBody;
            if (victim == null) return;

            // 判是不是巨角野牛：用 baseNameToken。
            string token = victim.baseNameToken ?? string.Empty;
            // Any token containing the configured text matches, case-insensitively; an empty
            // setting disables drops entirely.
            string want = _bisonToken != null ? _bisonToken.Value : "BISON_BODY_NAME";
            if (string.IsNullOrEmpty(want) || token.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0) return;

            if (_biteAttacker == null)
            {
                Log(LogLevel.Info, "野牛肉排掉落：野牛死了，但没记录到任何贪婪撕咬，跳过。");
                return;
            }

            // 野牛死的那一瞬与 BiteOnEnterPostfix 的时间差必须在窗口内。
            float dt = Time.time - _biteTime;
            if (dt > BiteWindowSeconds)
            {
                Log(LogLevel.Info, "野牛肉排掉落：野牛死于咬击后 " + dt.ToString("0.###") + " 秒（超过 " + BiteWindowSeconds.ToString("0.###") + " 秒窗口），跳过。");
                return;
            }
            // 击杀者必须是刚才那一次贪婪撕咬的攻击者。
            if (report.attackerBody != _biteAttacker)
            {
                Log(LogLevel.Info, "野牛肉排掉落：野牛的攻击者是 " + (report.attackerBody != null ? report.attackerBody.name : "无")
                    + "，不是刚才咬人的 " + _biteAttacker.name + "，跳过。");
                return;
            }
            // 每关上限，防止一顿刷怪刷出一堆肉排。
            int max = _maxPerStage != null ? _maxPerStage.Value : 2;
            // Uses the live config value, so lowering it mid-stage stops drops once the count
            // reaches it, and a value of 0 or less blocks every drop.
            if (_droppedThisStage >= max)
            {
                Log(LogLevel.Info, "野牛肉排掉落：本关已经掉满 " + max + " 块，这次不给。");
                return;
            }
            // The steak is looked up as the pickup index of the FlatHealth item.
            PickupIndex steakIndex = PickupCatalog.FindPickupIndex(RoR2Content.Items.FlatHealth.itemIndex);
            if (steakIndex == PickupIndex.none)
            {
                Log(LogLevel.Error, "野牛肉排掉落失败：找不到野牛肉排（FlatHealth）的 PickupIndex。");
                return;
            }

            // 在野牛身体中心上方 1m、带一点上扬速度掉出一块
            Vector3 dropPos = victim.corePosition + Vector3.up * 1.0f;
            PickupDropletController.CreatePickupDroplet(steakIndex, dropPos, Vector3.up * 12f);
            // The recorded bite is not cleared here, so several bisons killed by the same attacker
            // within the window can each drop until the cap is reached. Failed checks return
            // before this line and do not use up the allowance.
            _droppedThisStage++;
            Log(LogLevel.Info, "野牛肉排掉落：在 " + victim.name + " 的死亡处掉了 1 块（本关 " + _droppedThisStage + "/" + max + "）。");
        }

        // ------------------------------------------------------------------ util

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently when no logger has been supplied.
            if (_log != null) _log.Log(level, message);
        }
        
    }
}
