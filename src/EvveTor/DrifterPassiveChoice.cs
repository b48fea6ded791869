/*
 * Adds a purely passive Pandora skill and lets the Drifter loadout pick it or the original
 * passive. Init binds the switch, LoadIcon turns a PNG beside the plugin dll into a sprite, and
 * CreateSkillDefs registers the SkillDef. Patch hooks Loadout.Init; its prefix hides the vanilla
 * passive entry and appends Pandora to the first GenericSkill that is outside every skill slot.
 * The slot index found there is shared static state: Apply reads it to see which variant a body
 * chose and toggles the trash-to-treasure controller. With the switch off, each step returns early
 * and Apply returns true.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvveTor
{
    // 拾荒者的被动有两套（变废为宝 / 潘多拉），二选一，挂在「其他」栏
    public static class DrifterPassiveChoice
    {
        private const string Section = "Drifter";

        // 拾荒者的 body prefab 名
        private const string DrifterBodyName = "DrifterBody";

        // ── 新被动（潘多拉）──────────
        internal const string NewPassiveNameToken = "SST_DRIFTER_PASSIVE_PANDORA_NAME";
        internal const string NewPassiveDescToken = "SST_DRIFTER_PASSIVE_PANDORA_DESC";

        // 图标随 mod 分发，放在插件 dll 同目录
        private const string IconFileName = "pandoraPassiveIcon.png";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        private static int _slotIndex = -1;          // 「其他」栏在 GenericSkill 组件里的下标（不属于任何 SkillSlot 的第一个）
        private static SkillDef _newPassiveDef;
        private static Sprite _icon;
        /// <summary>
        /// Set when the prefab lacks a SkillLocator, has no free slot, or the setup throws; after
        /// that the prefix stops trying for the rest of the session.
        /// </summary>
        private static bool _failed;

        // ── 反射句柄 ──────────────────────────────
        //   GenericSkill._skillFamily                   （字段；找不到时退回 skillFamily 属性的 setter）
        //   DrifterTrashToTreasureController            （运行时按名字取类型）
        private static readonly Type TrashControllerType = AccessTools.TypeByName("RoR2.DrifterTrashToTreasureController");
        /// <summary>
        /// Null when the private field is missing; AssignFamily then falls back to the property
        /// setter, and does nothing if that is missing too.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = AccessTools.Field(typeof(GenericSkill), "_skillFamily");

        // ──────────────────────────────────────────────────
        // 配置（决定是否启用二选一）
        // ──────────────────────────────────────────────────
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "PassiveChoiceEnabled", true,
                "是否把两个被动做成「二选一」：角色选择界面的配置列表里，「其他」那一栏的被动可以在"
                + "「变废为宝」和「潘多拉」之间切换。关掉的话两套被动同时生效。");
        }

        // 加载日志用
        public static string Summary()
        {
            return IsEnabled ? " [被动:二选一]" : " [被动:两套同时生效]";
        }

        private static bool IsEnabled
        {
            // Reads false until Init has bound the entry, so any check made before Init treats
            // choice mode as off.
            get { return _enabled != null && _enabled.Value; }
        }

        // 供其它子模块判断是否处于二选一模式
        public static bool IsChoiceMode()
        {
            return IsEnabled;
        }

        // ──────────────────────────────────────────────────
        // 加载图标（必须先于 CreateSkillDefs 调用）
        // ──────────────────────────────────────────────────
        public static void LoadIcon()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(DrifterPassiveChoice).Assembly.Location);
                string path = Path.Combine(dir, IconFileName);
                if (!File.Exists(path))
                {
                    Log(LogLevel.Warning, "找不到潘多拉图标文件：" + path);
                    return;
                }
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes))
                {
                    Log(LogLevel.Warning, "潘多拉图标解码失败：" + path);
                    return;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                // Covers the whole texture, with a centred pivot and 100 pixels per unit. On any
                // earlier failure _icon stays null, and the prefix leaves the SkillDef without an
                // icon.
                _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100);
                _icon.name = "texSparkleDrifterPandoraIcon";
                Log(LogLevel.Info, "潘多拉图标已加载：" + path + " (" + tex.width + "x" + tex.height + ")");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "加载潘多拉图标异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ──────────────────────────────────────────────────
        // 创建并注册新被动的 SkillDef（在 Init 阶段调用）
        // ──────────────────────────────────────────────────
        public static void CreateSkillDefs()
        {
            // Skipped when the switch is off. The later prefix also returns early while
            // _newPassiveDef is null, which includes the case where creation fails here.
            if (!IsEnabled) return;
            try
            {
                _newPassiveDef = MakePassiveDef(
                    "DrifterPassivePandora",
                    NewPassiveNameToken,
                    NewPassiveDescToken);

                // Registered with R2API content, so the variant added later refers to a known
                // SkillDef.
                ContentAddition.AddSkillDef(_newPassiveDef);
                Log(LogLevel.Info, "潘多拉 SkillDef 已注册：" + _newPassiveDef.skillName);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "创建潘多拉 SkillDef 异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ──────────────────────────────────────────────────
        // 构造纯被动 SkillDef：不能主动释放，隐藏充能与冷却
        // ──────────────────────────────────────────────────
        private static SkillDef MakePassiveDef(
            string internalName,
            string nameToken,
            string descToken)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = internalName;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.keywordTokens = new string[0];
            def.activationStateMachineName = "Weapon";
            def.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            // Zero stock and zero recharge, together with suppressSkillActivation, mean the skill
            // can't fire; Idle on the Weapon machine only fills the required activation fields.
            def.baseMaxStock = 0;
            def.rechargeStock = 0;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.baseRechargeInterval = 1f;
            def.mustKeyPress = true;
            def.suppressSkillActivation = true;
            def.isCombatSkill = false;
            def.canceledFromSprinting = false;
            def.dontAllowPastMaxStocks = true;
            def.beginSkillCooldownOnSkillEnd = false;
            // Hiding stock and cooldown keeps the HUD from showing a charge count for a skill that
            // never has stock.
            def.hideStockCount = true;
            def.hideCooldown = true;
            def.interruptPriority = EntityStates.InterruptPriority.Any;
            return def;
        }

        // 原被动那一项不再单独显示，改由「其他」栏显示当前选中的被动
        private static void HideVanillaPassiveEntry(SkillLocator locator)
        {
            try
            {
                // Disables the entry on the shared prefab, so bodies instantiated from it
                // afterwards inherit the change. A failure is logged and the rest of the setup
                // goes on.
                locator.passiveSkill.enabled = false;
                Log(LogLevel.Info, "拾荒者：原被动那一项已从「技能」栏隐藏，改由选择槽显示当前选中的被动。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "隐藏原被动技能栏项失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "拾荒者被动二选一：按配置关闭，两套被动同时生效。");
                return;
            }

            // If the method can't be found, no prefix is installed; _slotIndex then stays -1 and
            // Apply keeps returning true.
            MethodInfo loadoutInit = AccessTools.Method(typeof(Loadout), "Init");
            if (loadoutInit == null)
            {
                Log(LogLevel.Error, "拾荒者被动二选一补丁失败：取不到 Loadout.Init。");
                return;
            }
            harmony.Patch(loadoutInit,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(DrifterPassiveChoice),
                    nameof(LoadoutInitPrefix))));

            Log(LogLevel.Info, "补丁已挂载：Loadout.Init <- LoadoutInitPrefix（拾荒者被动二选一）");
        }

        // Loadout.Init 之前把潘多拉挂到拾荒者 prefab 的「其他」栏上（只做一次）
        private static void LoadoutInitPrefix()
        {
            try
            {
                // Once a slot has been found (_slotIndex set) or setup has failed, later
                // Loadout.Init calls do nothing. A prefab that isn't available yet only skips this
                // one call.
                if (_slotIndex >= 0 || _failed || _newPassiveDef == null) return;

                GameObject prefab = FindDrifterPrefab();
                if (prefab == null)
                {
                    Log(LogLevel.Warning, "拾荒者被动二选一：Loadout.Init 时还拿不到 DrifterBody 的 prefab，本次不改（后面会再试）。");
                    return;
                }

                SkillLocator locator = prefab.GetComponent<SkillLocator>();
                if (locator == null)
                {
                    _failed = true;
                    Log(LogLevel.Error, "DrifterBody 上没有 SkillLocator，被动二选一未生效。");
                    return;
                }

                if (_icon != null) _newPassiveDef.icon = _icon;

                HideVanillaPassiveEntry(locator);

                // 「其他」栏 = 不属于主/副/功能/特殊任何一个 SkillSlot 的第一个 GenericSkill
                GenericSkill[] skills = prefab.GetComponents<GenericSkill>();
                GenericSkill slot = null;
                int index = -1;
                if (skills != null)
                {
                    for (int i = 0; i < skills.Length; i++)
                    {
                        GenericSkill s = skills[i];
                        // FindSkillSlot gives None for a component not assigned to primary,
                        // secondary, utility or special, so the first such component is the extra
                        // slot. For example, with components [primary, secondary, utility,
                        // special, extra], index 4 is picked.
                        if (s != null && locator.FindSkillSlot(s) == SkillSlot.None)
                        {
                            slot = s;
                            index = i;
                            break;
                        }
                    }
                }

                if (slot == null)
                {
                    _failed = true;
                    Log(LogLevel.Error, "拾荒者被动二选一：prefab 上找不到「其他」那一栏的技能槽，未生效。");
                    return;
                }

                // The variant is appended before _slotIndex is set, so an exception in
                // AppendVariant leaves the index at -1 and marks the setup as failed.
                AppendVariant(slot);
                _slotIndex = index;
                // Makes the extra slot visible in the loadout screen so the two passives can be
                // picked.
                slot.hideInLoadoutSelect = false;

                int variantCount = slot.skillFamily != null && slot.skillFamily.variants != null
                    ? slot.skillFamily.variants.Length : 0;
                Log(LogLevel.Info, "拾荒者被动二选一已挂到「其他」栏（技能槽 #" + index
                    + "，skillName=" + slot.skillName + "）：变体 " + variantCount
                    + " 个（原被动 + 潘多拉），潘多拉图标=" + (_newPassiveDef.icon != null) + "。");
            }
            catch (Exception ex)
            {
                _failed = true;
                Log(LogLevel.Error, "挂载拾荒者被动二选一异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 把潘多拉追加为槽位 SkillFamily 的一个变体；槽位没有 SkillFamily 时新建一个
        private static void AppendVariant(GenericSkill slot)
        {
            SkillFamily family = slot.skillFamily;
            // Without an existing family there is nothing to choose between, so a new family
            // holding only Pandora is made and registered.
            if (family == null || family.variants == null || family.variants.Length == 0)
            {
                SkillFamily created = ScriptableObject.CreateInstance<SkillFamily>();
                created.variants = new[] { new SkillFamily.Variant { skillDef = _newPassiveDef } };
                created.defaultVariantIndex = 0u;
                ContentAddition.AddSkillFamily(created);
                AssignFamily(slot, created);
                Log(LogLevel.Warning, "拾荒者「其他」栏原本没有 SkillFamily，已新建（只有潘多拉一个变体）。");
                return;
            }

            SkillFamily.Variant[] old = family.variants;
            for (int i = 0; i < old.Length; i++)
            {
                // Compares by reference, so running again on the same family adds no duplicate.
                if (old[i].skillDef == _newPassiveDef) return; // 已经加过
            }

            // Arrays can't grow, so the array is copied one larger. For example, one original
            // variant becomes two, with the original at index 0 and Pandora at index 1; the
            // default variant index is left as it was.
            var grown = new SkillFamily.Variant[old.Length + 1];
            Array.Copy(old, grown, old.Length);
            grown[old.Length] = new SkillFamily.Variant { skillDef = _newPassiveDef };
            family.variants = grown;
            Log(LogLevel.Info, "拾荒者「其他」栏变体 " + old.Length + " -> " + grown.Length + "。");
        }

        private static void AssignFamily(GenericSkill slot, SkillFamily family)
        {
            if (slot == null || family == null) return;

            if (SkillFamilyField != null)
            {
                SkillFamilyField.SetValue(slot, family);
                return;
            }

            MethodInfo setter = AccessTools.PropertySetter(typeof(GenericSkill), "skillFamily");
            if (setter != null) setter.Invoke(slot, new object[] { family });
        }

        private static GameObject FindDrifterPrefab()
        {
            try
            {
                // Scans the catalog first, matching on the name prefix so a prefab whose name only
                // begins with DrifterBody still counts. An exception here falls through to the
                // exact lookup.
                if (BodyCatalog.allBodyPrefabs != null)
                {
                    foreach (GameObject prefab in BodyCatalog.allBodyPrefabs)
                    {
                        if (prefab != null && prefab.name != null
                            && prefab.name.StartsWith(DrifterBodyName, StringComparison.Ordinal))
                            return prefab;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Exact-name lookup as the second attempt; an exception gives null, which the
                // prefix treats as not yet available.
                return BodyCatalog.FindBodyPrefab(DrifterBodyName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 返回这具身体是否选了潘多拉；选了潘多拉就关掉变废为宝的控制器，反之打开
        public static bool Apply(CharacterBody body)
        {
            // Before setup, or with the switch off, this reports true and leaves the controller
            // alone.
            if (!IsEnabled || _slotIndex < 0) return true;
            try
            {
                bool pandora = false;
                SkillLocator locator = body != null ? body.skillLocator : null;
                if (locator != null)
                {
                    GenericSkill slot = locator.GetSkillAtIndex(_slotIndex);
                    // Reference comparison with the registered def: any other selection, or a
                    // missing locator, counts as the original passive.
                    if (slot != null && slot.skillDef == _newPassiveDef) pandora = true;
                }

                Behaviour trash = GetTrashController(body);
                // Choosing Pandora disables the trash-to-treasure component and choosing the
                // original re-enables it, so calling Apply again after a loadout change flips it
                // back.
                if (trash != null) trash.enabled = !pandora;
                return pandora;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "拾荒者被动二选一应用异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                // Errors report true, the same answer as when the feature is off.
                return true;
            }
        }

        private static Behaviour GetTrashController(CharacterBody body)
        {
            // TrashControllerType is resolved by name at class load; if that type is missing, no
            // controller is found and nothing is toggled.
            if (body == null || TrashControllerType == null) return null;
            return body.GetComponent(TrashControllerType) as Behaviour;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
