/*
 * On stages whose scene def blocks orbital skills, Captain's utility and special slots are swapped
 * for two cloned skill defs: "Adrenaline", which spends a limited charge to grant the timed war
 * cry buff, and an "Emergency Defibrillator" that lets the Captain survive one lethal hit per
 * stage. Init binds config, loads icons and registers text, and Patch hooks five game methods.
 * Tick is called from outside; it detects stage changes, applies or removes the overrides for each
 * Captain body, and runs delayed heals. The damage hooks share the armed fields to tie a
 * TakeDamageProcess call to the health write it causes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    internal static class CaptainOfflineSkills
    {
        /// <summary>
        /// Config section name shared by every binding in Init.
        /// </summary>
        private const string Section = "Captain.离线技能";
        /// <summary>
        /// Extra body flag bit that the damage prefix ORs onto the Captain during an armed
        /// TakeDamageProcess call; the postfix clears it once the outermost armed call returns.
        /// </summary>
        private const int DeathSaveLockBloodFlag = 1 << 23;
        /// <summary>
        /// Icon files are read from the folder holding this assembly; if either is missing no skill
        /// is swapped, because EnsureDefs requires both sprites.
        /// </summary>
        private const string AdrenalineIconFile = "captainAdrenalineIcon.png";
        private const string DefibIconFile = "captainDefibrillatorIcon.png";
        /// <summary>
        /// Localization tokens registered in RegisterText and assigned to the cloned defs.
        /// </summary>
        private const string AdrenalineNameToken = "SST_CAPTAIN_ADRENALINE_NAME";
        private const string AdrenalineDescToken = "SST_CAPTAIN_ADRENALINE_DESC";
        private const string DefibNameToken = "SST_CAPTAIN_DEFIB_NAME";
        private const string DefibDescToken = "SST_CAPTAIN_DEFIB_DESC";
        /// <summary>
        /// The same priority is passed to every SetSkillOverride and UnsetSkillOverride call, so
        /// removals match the overrides placed here.
        /// </summary>
        private const GenericSkill.SkillOverridePriority OverridePriority = GenericSkill.SkillOverridePriority.Contextual;

        /// <summary>
        /// Identity key for every override this class places; UnsetSkillOverride is given this same
        /// instance to remove them.
        /// </summary>
        private static readonly object OverrideSource = new object();

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _adrenalineDuration;
        private static ConfigEntry<int> _adrenalineStock;
        private static ConfigEntry<float> _invulnDuration;
        private static ConfigEntry<float> _healFraction;
        private static ConfigEntry<int> _defibStock;

        private static Sprite _adrenalineIcon;
        private static Sprite _defibIcon;
        /// <summary>
        /// Built lazily from the first Captain seen and never rebuilt, so the config values they
        /// copy are read only at that moment.
        /// </summary>
        private static SkillDef _adrenalineDef;
        private static SkillDef _defibDef;

        /// <summary>
        /// Per-body bookkeeping: the utility and special skills seen when tracking began, whether
        /// this class's override is currently on each, and whether the slot has been handed back
        /// for the rest of the stage after its charges ran out. The Retired flags stop
        /// ApplyToBodies from re-applying the override on later ticks.
        /// </summary>
        private sealed class Tracked
        {
            public GenericSkill Utility;
            public GenericSkill Special;
            public bool UtilityApplied;
            public bool SpecialApplied;
            public bool UtilityRetired;
            public bool SpecialRetired;
        }

        /// <summary>
        /// Keyed by CharacterBody instance id; emptied by ReleaseAll, so it only holds bodies
        /// touched since the last release.
        /// </summary>
        private static readonly Dictionary<int, Tracked> _tracked = new Dictionary<int, Tracked>();
        /// <summary>
        /// Starts at int.MinValue so the first Tick always counts as a stage change and resets all
        /// per-stage state.
        /// </summary>
        private static int _sceneKey = int.MinValue;

        /// <summary>
        /// A pending delayed heal scheduled by TriggerDefibrillator: Until is a Time.time deadline
        /// and Amount is the health to restore.
        /// </summary>
        private sealed class Recovery
        {
            public CharacterBody Body;
            public HealthComponent Health;
            public GenericSkill Special;
            public float Until;
            public float Amount;
        }

        /// <summary>
        /// Delayed heals keyed by body instance id; a new trigger for the same body would replace
        /// the entry.
        /// </summary>
        private static readonly Dictionary<int, Recovery> _recoveries = new Dictionary<int, Recovery>();
        /// <summary>
        /// Per-stage sets keyed by body instance id: bodies whose defibrillator fired, whose
        /// adrenaline stock reached zero, and whose stocks were already refilled this stage. Tick
        /// clears all four on a scene change.
        /// </summary>
        private static readonly HashSet<int> _usedDefib = new HashSet<int>();
        private static readonly HashSet<int> _usedAdrenaline = new HashSet<int>();
        private static readonly HashSet<int> _stageStockInit = new HashSet<int>();
        private static readonly HashSet<int> _defibStockInit = new HashSet<int>();

        /// <summary>
        /// Makes the detection message log once per process, as nothing resets it.
        /// </summary>
        private static bool _announced;

        /// <summary>
        /// Must run before any Tick that builds the defs, because ConfigureAdrenaline and
        /// ConfigureDefibrillator read the stock entries bound here.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "Enabled", true, "禁用轨道技能的地图上，是否给船长换上离线版 Shift「肾上腺素」与 R「应急除颤仪」。");
            _adrenalineDuration = config.Bind(Section, "AdrenalineDuration", 8f, "肾上腺素给予的战吼 buff 持续时间（秒）。战吼自带 +100% 攻速 / +50% 移速；战吼生效期间技能无法再次使用。");
            _adrenalineStock = config.Bind(Section, "AdrenalineStock", 6, "肾上腺素初始充能层数；不会自然回充。用尽后本关把 Shift 换回原版「技能失效」图标，换关恢复。");
            _invulnDuration = config.Bind(Section, "DefibrillatorInvulnerability", 1.5f, "应急除颤仪触发后的无敌时间，也是延迟治疗的时间（秒）。");
            _healFraction = config.Bind(Section, "DefibrillatorHealFraction", 0.25f, "应急除颤仪无敌结束后回复的最大生命值比例（0.25 = 25%）。");
            _defibStock = config.Bind(Section, "DefibrillatorStock", 1, "应急除颤仪初始充能层数；不会随时间回充。无论有多少层，每关都只能触发一次；触发后 R 会换回原版「技能失效」图标，换关恢复。");

            LoadIcons();
            RegisterText();
        }

        /// <summary>
        /// Each hook goes through PatchOne, so a missing target logs an error and skips only that
        /// hook instead of the rest.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            PatchOne(harmony, typeof(CaptainOrbitalSkillDef), "get_isAvailable", "CaptainOrbitalSkillDef.get_isAvailable", "IsAvailablePrefix", null);
            PatchOne(harmony, typeof(GenericSkill), "CanExecute", "GenericSkill.CanExecute", "CanExecutePrefix", null);
            PatchOne(harmony, typeof(GenericSkill), "ExecuteIfReady", "GenericSkill.ExecuteIfReady", "ExecuteIfReadyPrefix", null);
            PatchOne(harmony, typeof(HealthComponent), "TakeDamageProcess", "HealthComponent.TakeDamageProcess", "TakeDamageProcessPrefix", "TakeDamageProcessPostfix");
            PatchOne(harmony, typeof(HealthComponent), "set_Networkhealth", "HealthComponent.set_Networkhealth", "NetworkHealthSetterPrefix", null);
        }

        /// <summary>
        /// prefixName and postfixName name private static methods on this class; a null name leaves
        /// that side unpatched.
        /// </summary>
        private static void PatchOne(Harmony harmony, Type type, string methodName, string label, string prefixName, string postfixName)
        {
            MethodInfo target = AccessTools.Method(type, methodName);
            if (target == null)
            {
                Log(LogLevel.Error, "离线技能：取不到 " + label + "，相关改动不会生效。");
                return;
            }

            HarmonyMethod prefix = prefixName == null ? null : new HarmonyMethod(AccessTools.Method(typeof(CaptainOfflineSkills), prefixName));
            HarmonyMethod postfix = postfixName == null ? null : new HarmonyMethod(AccessTools.Method(typeof(CaptainOfflineSkills), postfixName));
            harmony.Patch(target, prefix: prefix, postfix: postfix);
            Log(LogLevel.Info, "补丁已挂载：" + label + " <- CaptainOfflineSkills." + prefixName + (postfixName != null ? "/" + postfixName : ""));
        }

        /// <summary>
        /// All work is wrapped, so an exception here is logged as a warning and never reaches the
        /// caller.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                SceneInfo scene = SceneInfo.instance;
                // -1 stands for no SceneInfo present; moving between that and a real scene also
                // counts as a change.
                int key = scene != null ? scene.GetInstanceID() : -1;
                // New scene instance: drop the overrides and reset every per-stage set and the
                // armed damage state, which restores full Adrenaline and Defibrillator use for the
                // new stage.
                if (key != _sceneKey)
                {
                    _sceneKey = key;
                    ReleaseAll();
                    _usedDefib.Clear();
                    _usedAdrenaline.Clear();
                    _stageStockInit.Clear();
                    _defibStockInit.Clear();
                    _flagDepth = 0;
                    _armed = false;
                    _armedHealth = null;
                    _deathSaveFired = false;
                }

                // Outside blocked stages, or with the feature off, overrides are removed on every
                // tick, so turning off the config or entering a normal stage restores the original
                // skills.
                if (!Enabled() || !IsOrbitalBlocked())
                {
                    ReleaseAll();
                }
                else
                {
                    ApplyToBodies();
                }

                // Heals run whichever branch was taken above, so a pending recovery still
                // completes after the overrides are released.
                TickRecoveries();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "离线技能 Tick 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Status text fragment for the caller to append; empty when the feature is disabled.
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled())
            {
                return "";
            }
            return " [禁用轨道技能地图：肾上腺素/应急除颤仪]";
        }

        private static bool Enabled()
        {
            return _enabled != null && _enabled.Value;
        }

        /// <summary>
        /// Uses the most recently loaded scene def; a null def counts as not blocked.
        /// </summary>
        private static bool IsOrbitalBlocked()
        {
            SceneDef def = SceneCatalog.mostRecentSceneDef;
            return def != null && def.blockOrbitalSkills;
        }

        private static bool IsCaptain(CharacterBody body)
        {
            // Matches by substring of the object name, so instantiated copies whose names carry a
            // suffix such as "(Clone)" still count.
            return body != null && body.name != null && body.name.IndexOf("CaptainBody", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reference comparison against the two cloned defs; always false before they are built.
        /// </summary>
        private static bool IsOurDef(object def)
        {
            return def != null && (def == _adrenalineDef || def == _defibDef);
        }

        /// <summary>
        /// Walks every live body on each tick. The per-body flags make the override calls happen
        /// once, while the stopwatch reset and the cooldown block are re-applied on every pass.
        /// </summary>
        private static void ApplyToBodies()
        {
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
            {
                return;
            }

            foreach (CharacterBody body in bodies)
            {
                if (!IsCaptain(body) || body.skillLocator == null)
                {
                    continue;
                }

                GenericSkill utility = body.skillLocator.utility;
                GenericSkill special = body.skillLocator.special;
                if (utility == null || special == null)
                {
                    continue;
                }

                // Built from the first Captain whose slots are found; if an icon failed to load,
                // both defs stay null and every Captain is skipped.
                EnsureDefs(utility, special);
                if (_adrenalineDef == null || _defibDef == null)
                {
                    continue;
                }

                int id = body.GetInstanceID();
                Tracked tracked;
                if (!_tracked.TryGetValue(id, out tracked))
                {
                    tracked = new Tracked { Utility = utility, Special = special };
                    _tracked[id] = tracked;
                }

                // Adrenaline used up this stage: hand the slot back once. The override is removed
                // only if it is still the active def, and UtilityRetired prevents re-applying it
                // until the scene changes.
                if (_usedAdrenaline.Contains(id))
                {
                    if (!tracked.UtilityRetired)
                    {
                        if (utility.skillDef == _adrenalineDef)
                        {
                            utility.UnsetSkillOverride(OverrideSource, _adrenalineDef, OverridePriority);
                        }
                        tracked.UtilityApplied = false;
                        tracked.UtilityRetired = true;
                        Log(LogLevel.Info, "肾上腺素本关充能已用尽：Shift 已换回原版「技能失效」图标，换关后恢复。");
                    }
                }
                else if (!tracked.UtilityRetired && !tracked.UtilityApplied)
                {
                    // First application for this body since tracking began or since the last
                    // ReleaseAll.
                    utility.SetSkillOverride(OverrideSource, _adrenalineDef, OverridePriority);
                    tracked.UtilityApplied = true;
                    // The explicit refill runs only the first time per stage, so a re-application
                    // later on the same stage does not pass through this refill.
                    if (_stageStockInit.Add(id))
                    {
                        utility.stock = utility.maxStock;
                        utility.rechargeStopwatch = 0f;
                    }
                }
                // Holding the stopwatch at zero on every tick keeps the recharge timer from
                // advancing while the override is on.
                if (tracked.UtilityApplied && !_usedAdrenaline.Contains(id))
                {
                    utility.rechargeStopwatch = 0f;
                }

                // Defibrillator spent: the same hand-back as for the utility, and the cooldown
                // block is lifted so the restored skill is not left blocked.
                if (_usedDefib.Contains(id))
                {
                    if (!tracked.SpecialRetired)
                    {
                        if (special.skillDef == _defibDef)
                        {
                            special.UnsetSkillOverride(OverrideSource, _defibDef, OverridePriority);
                        }
                        special.SetBlockedCooldownSkillState(false);
                        tracked.SpecialApplied = false;
                        tracked.SpecialRetired = true;
                        Log(LogLevel.Info, "应急除颤仪本关已消耗：R 已换回原版「技能失效」图标，换关后恢复。");
                    }
                }
                else if (!tracked.SpecialRetired && !tracked.SpecialApplied)
                {
                    special.SetSkillOverride(OverrideSource, _defibDef, OverridePriority);
                    tracked.SpecialApplied = true;
                    // Same once-per-stage refill as the utility. For example, with
                    // DefibrillatorStock 3 the stock is set to maxStock, yet CanTriggerDefib still
                    // allows only one trigger this stage.
                    if (_defibStockInit.Add(id))
                    {
                        special.stock = special.maxStock;
                        special.rechargeStopwatch = 0f;
                    }
                    if (!_announced)
                    {
                        _announced = true;
                        Log(LogLevel.Info, "检测到禁止轨道技能的地图：船长 Shift 已换成「肾上腺素」（初始 6 层、不回充、用尽后换回失效图标），R 已换成「应急除颤仪」（每关仅一次）。");
                    }
                }

                // Re-asserted on every tick while the override is on.
                if (tracked.SpecialApplied)
                {
                    special.SetBlockedCooldownSkillState(true);
                }
            }
        }

        /// <summary>
        /// Requires at least one charge and no earlier trigger this stage, so a larger stock still
        /// permits only one save per stage.
        /// </summary>
        private static bool CanTriggerDefib(GenericSkill special, int id)
        {
            return special != null && special.stock >= 1f && !_usedDefib.Contains(id);
        }

        /// <summary>
        /// Removes each override only while this class's def is still the slot's active def, then
        /// lifts the special's cooldown block and forgets all tracked bodies. The per-stage sets
        /// are left intact, so exhausted skills are retired again on the next apply.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (KeyValuePair<int, Tracked> pair in _tracked)
            {
                Tracked tracked = pair.Value;
                if (tracked == null)
                {
                    continue;
                }
                if (tracked.UtilityApplied && tracked.Utility != null && _adrenalineDef != null && tracked.Utility.skillDef == _adrenalineDef)
                {
                    tracked.Utility.UnsetSkillOverride(OverrideSource, _adrenalineDef, OverridePriority);
                }
                if (tracked.SpecialApplied && tracked.Special != null && _defibDef != null && tracked.Special.skillDef == _defibDef)
                {
                    tracked.Special.UnsetSkillOverride(OverrideSource, _defibDef, OverridePriority);
                }
                if (tracked.Special != null)
                {
                    tracked.Special.SetBlockedCooldownSkillState(false);
                }
            }
            _tracked.Clear();
        }

        /// <summary>
        /// Does nothing until both icons exist; each def is built at most once per process.
        /// </summary>
        private static void EnsureDefs(GenericSkill utility, GenericSkill special)
        {
            if (_adrenalineIcon == null || _defibIcon == null)
            {
                return;
            }

            if (_adrenalineDef == null)
            {
                // Adrenaline copies the utility's base skill first, and the defibrillator copies
                // the special's current skill first. Instantiate keeps the template's runtime
                // type, so if the template is a CaptainOrbitalSkillDef the clone is one too, and
                // its isAvailable getter reaches IsAvailablePrefix.
                SkillDef template = utility.baseSkill != null ? utility.baseSkill : utility.skillDef;
                if (template != null)
                {
                    _adrenalineDef = UnityEngine.Object.Instantiate(template);
                    ConfigureAdrenaline(_adrenalineDef);
                    Log(LogLevel.Info, "已建立「肾上腺素」技能定义（复制自 " + template.name + "）。");
                }
            }
            if (_defibDef == null)
            {
                SkillDef template = special.skillDef != null ? special.skillDef : special.baseSkill;
                if (template != null)
                {
                    _defibDef = UnityEngine.Object.Instantiate(template);
                    ConfigureDefibrillator(_defibDef);
                    Log(LogLevel.Info, "已建立「应急除颤仪」技能定义（复制自 " + template.name + "）。");
                }
            }
        }

        /// <summary>
        /// Stock comes from config with a floor of 1, so a setting of 0 or below yields 1. Zero
        /// rechargeStock plus a very long interval means charges do not come back over time.
        /// </summary>
        private static void ConfigureAdrenaline(SkillDef def)
        {
            def.name = "SST_CaptainAdrenaline";
            def.skillName = "SST_CaptainAdrenaline";
            def.skillNameToken = AdrenalineNameToken;
            def.skillDescriptionToken = AdrenalineDescToken;
            def.icon = _adrenalineIcon;
            def.keywordTokens = new string[0];
            def.baseMaxStock = Mathf.Max(1, _adrenalineStock.Value);
            def.rechargeStock = 0;
            def.baseRechargeInterval = 99999f;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = true;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCooldownBlockedUntilManuallyReset = false;
            def.attackSpeedBuffsRestockSpeed = false;
            def.dontAllowPastMaxStocks = false;
            def.cancelSprintingOnActivation = false;
            def.forceSprintDuringState = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = false;
            def.suppressSkillActivation = true;
            def.hideStockCount = false;
            def.hideCooldown = true;
            def.interruptPriority = InterruptPriority.Any;
        }

        /// <summary>
        /// Like Adrenaline, except resetCooldownTimerOnUse is off and
        /// isCooldownBlockedUntilManuallyReset is on. The player never activates it, because
        /// CanExecutePrefix refuses this def.
        /// </summary>
        private static void ConfigureDefibrillator(SkillDef def)
        {
            def.name = "SST_CaptainEmergencyDefibrillator";
            def.skillName = "SST_CaptainEmergencyDefibrillator";
            def.skillNameToken = DefibNameToken;
            def.skillDescriptionToken = DefibDescToken;
            def.icon = _defibIcon;
            def.keywordTokens = new string[0];
            def.baseMaxStock = Mathf.Max(1, _defibStock.Value);
            def.rechargeStock = 0;
            def.baseRechargeInterval = 99999f;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCooldownBlockedUntilManuallyReset = true;
            def.attackSpeedBuffsRestockSpeed = false;
            def.dontAllowPastMaxStocks = false;
            def.cancelSprintingOnActivation = false;
            def.forceSprintDuringState = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = false;
            def.hideStockCount = false;
            def.hideCooldown = true;
            def.interruptPriority = InterruptPriority.Any;
        }
        /// <summary>
        /// Shared by the damage prefix, the health-setter prefix and the postfix: whether a
        /// TakeDamageProcess call for an eligible Captain is in progress, which HealthComponent it
        /// concerns, whether the save already fired during it, and how many armed calls are nested.
        /// </summary>
        private static bool _armed;
        private static HealthComponent _armedHealth;
        private static bool _deathSaveFired;
        private static int _flagDepth;

        /// <summary>
        /// Reports the cloned defs as always available and skips the original getter; other defs
        /// run the getter unchanged.
        /// </summary>
        private static bool IsAvailablePrefix(CaptainOrbitalSkillDef __instance, ref bool __result)
        {
            if (IsOurDef(__instance))
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returning false skips the original and uses __result. The defibrillator can never be
        /// activated manually, and Adrenaline is refused while the body has WarCryBuff, so a charge
        /// cannot be spent to refresh an active buff.
        /// </summary>
        private static bool CanExecutePrefix(GenericSkill __instance, ref bool __result)
        {
            if (__instance == null)
            {
                return true;
            }
            if (_defibDef != null && __instance.skillDef == _defibDef)
            {
                __result = false;
                return false;
            }
            if (_adrenalineDef != null && __instance.skillDef == _adrenalineDef)
            {
                CharacterBody body = __instance.characterBody;
                BuffDef buff = RoR2Content.Buffs.WarCryBuff;
                if (body != null && buff != null && body.HasBuff(buff))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes over activation for the Adrenaline def only, and always returns false so the
        /// original activation path never runs. __result is true only when a charge was actually
        /// spent.
        /// </summary>
        private static bool ExecuteIfReadyPrefix(GenericSkill __instance, ref bool __result)
        {
            if (_adrenalineDef == null || __instance == null || __instance.skillDef != _adrenalineDef)
            {
                return true;
            }

            __result = false;
            try
            {
                // Goes through the patched CanExecute, so the WarCry check in CanExecutePrefix
                // applies here too.
                if (!__instance.CanExecute())
                {
                    return false;
                }

                // Example: stock goes from 1 to 0, the body id is added to _usedAdrenaline below,
                // and the next Tick hands Shift back.
                __instance.stock = Mathf.Max(0, __instance.stock - 1);
                __instance.rechargeStopwatch = 0f;

                CharacterBody body = __instance.characterBody;
                if (body != null)
                {
                    ApplyAdrenaline(body);
                    if (__instance.stock <= 0f)
                    {
                        _usedAdrenaline.Add(body.GetInstanceID());
                    }
                }
                __result = true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "肾上腺素执行异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Duration is floored at 0.05 seconds, and the buff is added through the authority path.
        /// </summary>
        private static void ApplyAdrenaline(CharacterBody body)
        {
            float duration = Mathf.Max(0.05f, _adrenalineDuration.Value);
            BuffDef warCry = RoR2Content.Buffs.WarCryBuff;
            if (warCry == null)
            {
                Log(LogLevel.Warning, "肾上腺素：找不到 RoR2Content.Buffs.WarCryBuff，战吼未给予。");
                return;
            }
            body.AddTimedBuffAuthority(warCry.buffIndex, duration);
            Log(LogLevel.Info, "肾上腺素：给予 " + duration.ToString("0.##") + " 秒原版战吼（WarCryBuff：+100% 攻速 / +50% 移速）。");
        }

        /// <summary>
        /// __state snapshots the shared armed fields before this call so the postfix can restore
        /// them after nested damage calls. Arming happens only on the server, with the feature
        /// enabled, for unrejected positive damage to a Captain whose special holds the
        /// defibrillator def and who can still trigger it.
        /// </summary>
        private static void TakeDamageProcessPrefix(HealthComponent __instance, DamageInfo damageInfo, out Armed __state)
        {
            __state = new Armed { PrevArmed = _armed, PrevHealth = _armedHealth, PrevFired = _deathSaveFired };
            try
            {
                if (!Enabled() || !NetworkServer.active || __instance == null || damageInfo == null)
                {
                    return;
                }
                if (damageInfo.rejected || damageInfo.damage <= 0f)
                {
                    return;
                }

                CharacterBody body = __instance.body;
                if (body == null || !IsCaptain(body))
                {
                    return;
                }
                GenericSkill special = body.skillLocator != null ? body.skillLocator.special : null;
                if (_defibDef == null || special == null || special.skillDef != _defibDef)
                {
                    return;
                }
                int id = body.GetInstanceID();
                if (!CanTriggerDefib(special, id))
                {
                    return;
                }

                // Set before the original runs. _flagDepth counts nested armed calls so that only
                // the outermost postfix clears the bit.
                body.bodyFlags |= (CharacterBody.BodyFlags)DeathSaveLockBloodFlag;
                __state.ShouldArm = true;
                _flagDepth++;

                _armed = true;
                _armedHealth = __instance;
                _deathSaveFired = false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "应急除颤仪锁血 Prefix 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Fires the save when, during an armed call on this same HealthComponent, health is
        /// written as 1 (within 0.0001) while current health is already at or below zero. The write
        /// itself still happens, because this prefix returns void.
        /// </summary>
        private static void NetworkHealthSetterPrefix(HealthComponent __instance, float value)
        {
            try
            {
                if (!_armed || _deathSaveFired || __instance == null || !ReferenceEquals(__instance, _armedHealth))
                {
                    return;
                }
                if (Mathf.Abs(value - 1f) > 0.0001f || __instance.health > 0f)
                {
                    return;
                }
                if (!NetworkServer.active || !Enabled())
                {
                    return;
                }

                // Marked before triggering so later health writes in the same damage call cannot
                // fire it again.
                _deathSaveFired = true;
                TriggerDefibrillator(__instance);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "应急除颤仪死亡分支判定异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Re-checks eligibility, and that the special still holds the defibrillator def, before
        /// spending anything.
        /// </summary>
        private static void TriggerDefibrillator(HealthComponent health)
        {
            CharacterBody body = health.body;
            if (body == null)
            {
                return;
            }
            GenericSkill special = body.skillLocator != null ? body.skillLocator.special : null;
            int id = body.GetInstanceID();
            if (!CanTriggerDefib(special, id) || special.skillDef != _defibDef)
            {
                return;
            }

            // Marking the id as used makes CanTriggerDefib refuse further triggers and makes the
            // next Tick retire the R slot.
            special.stock = Mathf.Max(0, special.stock - 1);
            _usedDefib.Add(id);

            float invulnDuration = Mathf.Max(0.05f, _invulnDuration.Value);
            BuffDef invincibility = RoR2Content.Buffs.HiddenInvincibility;
            if (invincibility != null)
            {
                // HiddenInvincibility lasts the configured time, floored at 0.05 s, which is also
                // when the heal becomes due.
                body.AddTimedBuff(invincibility, invulnDuration);
            }
            else
            {
                Log(LogLevel.Warning, "应急除颤仪：找不到 HiddenInvincibility，无敌未给予。");
            }

            // Example: maxHealth 400 with fraction 0.25 gives 100 health, healed once Time.time
            // passes Until; a negative fraction yields 0.
            float healAmount = Mathf.Max(0f, body.maxHealth * _healFraction.Value);
            _recoveries[id] = new Recovery
            {
                Body = body,
                Health = health,
                Special = special,
                Until = Time.time + invulnDuration,
                Amount = healAmount
            };
            Log(LogLevel.Info, "应急除颤仪触发：生命值保留为 1，立即消耗 1 层充能；本关已用尽，R 即将换回失效图标。获得 "
                + invulnDuration.ToString("0.##") + " 秒无敌；" + invulnDuration.ToString("0.##")
                + " 秒后回复 " + healAmount.ToString("0.#") + " 点生命值（"
                + (_healFraction.Value * 100f).ToString("0.#") + "% 最大生命值）。");
        }

        /// <summary>
        /// Releases one nesting level and clears the flag bit only when none remain. It then
        /// restores the armed fields from the snapshot, so an outer armed call resumes with its own
        /// state.
        /// </summary>
        private static void TakeDamageProcessPostfix(HealthComponent __instance, Armed __state)
        {
            try
            {
                if (__state == null)
                {
                    return;
                }
                if (__state.ShouldArm)
                {
                    _flagDepth = Mathf.Max(0, _flagDepth - 1);
                    if (_flagDepth == 0 && __instance != null && __instance.body != null)
                    {
                        __instance.body.bodyFlags &= ~(CharacterBody.BodyFlags)DeathSaveLockBloodFlag;
                    }
                }
                _armed = __state.PrevArmed;
                _armedHealth = __state.PrevHealth;
                _deathSaveFired = __state.PrevFired;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "应急除颤仪锁血 Postfix 异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Entries with a null reference (Unity's == treats destroyed objects as null) are dropped.
        /// Due entries are healed once and removed even if Heal throws. Keys are collected first
        /// because the dictionary cannot change while it is being enumerated.
        /// </summary>
        private static void TickRecoveries()
        {
            List<int> done = null;
            foreach (KeyValuePair<int, Recovery> pair in _recoveries)
            {
                Recovery recovery = pair.Value;
                if (recovery == null || recovery.Body == null || recovery.Health == null || recovery.Special == null)
                {
                    if (done == null)
                    {
                        done = new List<int>();
                    }
                    done.Add(pair.Key);
                    continue;
                }
                if (Time.time < recovery.Until)
                {
                    continue;
                }
                try
                {
                    float actual = recovery.Health.Heal(recovery.Amount, default(ProcChainMask));
                    Log(LogLevel.Info, "应急除颤仪：无敌结束，已回复 " + actual.ToString("0.#") + " 点生命值（充能已在触发时扣除）。");
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "应急除颤仪延迟治疗异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                }
                if (done == null)
                {
                    done = new List<int>();
                }
                done.Add(pair.Key);
            }
            if (done == null)
            {
                return;
            }
            for (int i = 0; i < done.Count; i++)
            {
                _recoveries.Remove(done[i]);
            }
        }

        private static void LoadIcons()
        {
            // Icons sit next to the plugin assembly on disk.
            string folder = System.IO.Path.GetDirectoryName(typeof(CaptainOfflineSkills).Assembly.Location);
            _adrenalineIcon = LoadSprite(System.IO.Path.Combine(folder, AdrenalineIconFile), "texSparkleCaptainAdrenaline");
            _defibIcon = LoadSprite(System.IO.Path.Combine(folder, DefibIconFile), "texSparkleCaptainDefibrillator");
        }

        private static Sprite LoadSprite(string path, string spriteName)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Log(LogLevel.Warning, "离线技能图标没找到：" + path + "（该技能不会换装）。");
                    return null;
                }
                byte[] data = System.IO.File.ReadAllBytes(path);
                // The 2x2 size is a placeholder that LoadImage replaces with the image's size. The
                // sprite covers the full texture with a centered pivot at 100 pixels per unit. A
                // missing file, a failed decode or an exception each return null.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data))
                {
                    Log(LogLevel.Warning, "离线技能图标解码失败：" + path);
                    return null;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = spriteName;
                Log(LogLevel.Info, "离线技能图标已加载：" + path + "（" + texture.width + "x" + texture.height + "）");
                return sprite;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "加载离线技能图标异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Name and description tokens for both cloned defs, in Chinese and English.
        /// </summary>
        private static void RegisterText()
        {
            LanguageAPI.Add(AdrenalineNameToken, "肾上腺素", "zh-CN");
            LanguageAPI.Add(AdrenalineNameToken, "Adrenaline", "en");
            LanguageAPI.Add(AdrenalineDescToken, "提升攻击速度和移动速度。", "zh-CN");
            LanguageAPI.Add(AdrenalineDescToken, "Increases attack speed and movement speed.", "en");
            LanguageAPI.Add(DefibNameToken, "应急除颤仪", "zh-CN");
            LanguageAPI.Add(DefibNameToken, "Emergency Defibrillator", "en");
            LanguageAPI.Add(DefibDescToken, "受到致命伤害时幸免于难。", "zh-CN");
            LanguageAPI.Add(DefibDescToken, "Survive when taking lethal damage.", "en");
        }

        /// <summary>
        /// Harmony __state passed from the damage prefix to its postfix: whether this call armed,
        /// plus the shared fields as they were before it.
        /// </summary>
        private sealed class Armed
        {
            public bool ShouldArm;
            public bool PrevArmed;
            public HealthComponent PrevHealth;
            public bool PrevFired;
        }

        /// <summary>
        /// Drops messages silently until Init has set the logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, "[SparkleCaptainTweaks] " + message);
            }
        }
    }
}
