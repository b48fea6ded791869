/*
 * Grants a stackable buff when a character picks up a healing fruit pickup, and turns those stacks
 * into flat armor and, optionally, a percentage of maximum health. Init binds the config, upgrades
 * values still sitting at old defaults, registers the buff through R2API and adds its name and
 * description text. Patch then attaches a prefix to HealthPickup.OnTriggerStay and a postfix to
 * CharacterBody.RecalculateStats. The prefix filters by server state, liveness, team, fruit name
 * and body, and remembers each fruit in a weak table so one fruit grants at most one stack. The
 * postfix reads the stack count, writes the scaled stats through reflection, and remembers each
 * body's last maximum health so only new growth is healed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    // 吃果实获得 buff：雷克斯收割时掉落的治疗果实（HealthPickup，交互提示是「摘取」）被捡起后，
    // 给雷克斯一层可叠加的 buff：每层提升最大生命值百分比 与 护甲；默认只加护甲，最大生命值加成关闭。
    //
    //   默认：每层 +0% 最大生命值 + 2.50 护甲（2026-07-23 由 0% + 2 护甲修改）
    //
    // buff 本身是个普通 buff（下一关清空，不进存档）。
    //
    // 钩子（都在服务器端）：
    //   HealthPickup.OnTriggerStay(Collider other)
    //       前缀：果实还活着、没被队伍过滤掉、是收割果实、角色是雷克斯、这个果实之前没给过 buff
    //             → 加一层 buff。一个果实只发一层，记在 AlreadyGranted 里。
    //   CharacterBody.RecalculateStats()
    //       后缀：有这层 buff 就额外加成。按游戏自己的算法：
    //         maxHealth = base * (1 + healthPercent / 100 * stacks)     再走 SetPropertyValue(maxHealth, ...)
    //         armor     = base + armorPerStack * stacks                 （直接加在算完的护甲上）
    //
    // AddBuff 必须服务器端才有效，所以前缀只在 NetworkServer.active 时发 buff。
    public static class RexFruitHarvest
    {
        /// <summary>
        /// The name has three roles: the BuffDef name that R2API registers, the key EnsureBuffIndex
        /// passes to BuffCatalog.FindBuffIndex, and one of the localization tokens in AddLanguage,
        /// so changing it changes all three together.
        /// </summary>
        private const string BuffAssetName = "SparkleRexFruitHarvest";
        /// <summary>
        /// IsRex compares this with CharacterBody.baseNameToken using exact, case-sensitive ordinal
        /// equality.
        /// </summary>
        private const string RexBodyNameToken = "TREEBOT_BODY_NAME";

        // ---------------- 配置 ----------------
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Every entry is read with a null check that falls back to the code defaults, so the
        /// patches still get sensible values if Init has not run yet.
        /// </summary>
        private static ConfigEntry<float> _healthPercentPerStack;
        private static ConfigEntry<float> _armorPerStack;
        private static ConfigEntry<int> _maxStacks;
        private static ConfigEntry<bool> _onlyRex;
        private static ConfigEntry<bool> _onlyHarvestFruit;
        private static ConfigEntry<string> _fruitNameFilter;
        // 配置迁移标记：BepInEx 不会覆盖已经写进 cfg 的旧默认值，模组靠这个数判断。
        // 0 = 老文件（压根没有这个字段）/ 1 = 第一次迁移（果实不再给最大生命值）/ 2 = 第二次迁移（旧默认护甲 → 每层 +2.5 护甲）。
        private static ConfigEntry<int> _configVersion;
        /// <summary>
        /// MigrateConfig returns at once when the stored ConfigVersion is at or above this number,
        /// and writes this number back after any run that gets past that check.
        /// </summary>
        private const int CurrentConfigVersion = 2;
        // 之前的代码默认值：第一版是 1（每层 +1% 最大生命值、每层 +1 护甲），第二版是 2（每层 +2 护甲）。
        private const float PreviousDefaultHealthV1 = 1f;
        /// <summary>
        /// Old defaults are compared with a 0.0001 tolerance, so a value read back from the cfg
        /// text still counts as untouched.
        /// </summary>
        private const float PreviousDefaultArmorV1 = 1f;
        private const float PreviousDefaultArmorV2 = 2f;
        /// <summary>
        /// These values also feed the Bind defaults, the localized text and Summary, which format
        /// them with "0.##", so 2.5 prints as 2.5 and 2 prints as 2.
        /// </summary>
        private const float DefaultHealthPercentPerStack = 0f;
        private const float DefaultArmorPerStack = 2.5f;

        /// <summary>
        /// Null until Init runs, and Log silently drops messages in that case.
        /// </summary>
        private static ManualLogSource _log;

        // ---------------- buff ----------------
        private static BuffDef _buffDef;
        /// <summary>
        /// Cached once found; while it is BuffIndex.None, EnsureBuffIndex keeps looking it up.
        /// </summary>
        private static BuffIndex _buffIndex = BuffIndex.None;
        /// <summary>
        /// This only gates the one-time warning in EnsureBuffIndex; the lookup itself is retried on
        /// every call regardless.
        /// </summary>
        private static bool _buffIndexTried;

        // ---------------- 反射 ----------------
        private static FieldInfo _aliveField;
        /// <summary>
        /// These are private HealthPickup fields read by name through AccessTools. Each stays null
        /// if the game type lacks it, and the readers then fall back: alive becomes true, the team
        /// check is dropped, and the name comes from the GameObject.
        /// </summary>
        private static FieldInfo _baseObjectField;
        private static FieldInfo _teamFilterField;
        /// <summary>
        /// Keyed by property name ("maxHealth", "armor") and filled once per name by EnsureWriter,
        /// which records every attempted name in _writersTried so a failed lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> _setters = new Dictionary<string, MethodInfo>();
        private static readonly Dictionary<string, FieldInfo> _statFields = new Dictionary<string, FieldInfo>();
        private static readonly HashSet<string> _writersTried = new HashSet<string>();
        /// <summary>
        /// Set before the lookups run, so missing fields are searched for only once.
        /// </summary>
        private static bool _fieldsTried;

        // 一个果实只发一层，记在果实对象上：被销毁就自动清掉，不用手动清理。
        private static readonly ConditionalWeakTable<HealthPickup, StrongBox<bool>> AlreadyGranted =
            new ConditionalWeakTable<HealthPickup, StrongBox<bool>>();

        // 每个角色上一次结算后的最终最大生命值，只补真正新增的那部分。
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> LastMaxHealth =
            new ConditionalWeakTable<CharacterBody, StrongBox<float>>();

        /// <summary>
        /// These three flags make the icon search, the first-grant log and the first stat log each
        /// happen once per process.
        /// </summary>
        private static bool _iconResolved;
        private static bool _grantedLogged;
        private static bool _statsLogged;
        /// <summary>
        /// Lets LogUnknownFruit report each distinct skipped object name only once.
        /// </summary>
        private static readonly HashSet<string> _unknownFruitNames = new HashSet<string>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("Harvest", "Enabled", true,
                "是否启用「拾取治疗果实获得一层生机」：雷克斯捡起「命令：收割」掉落的果实后，\n" +
                "获得一层可叠加的 buff，每层提升 " + DefaultArmorPerStack.ToString("0.##") + " 点护甲（普通 buff，下一关清空）。");
            _healthPercentPerStack = cfg.Bind("Harvest", "HealthPercentPerStack", DefaultHealthPercentPerStack,
                "每层 buff 提升的最大生命值百分比（1 = 每层 +1%）。\n" +
                "默认 0 = 完全不给最大生命值，只给护甲。\n" +
                "大于 0 时和游戏里的「珍珠」一样是按<b>当前最大生命值</b>的比例加成，\n" +
                "所以等级越高、最大生命值越大，每层加的血也越多。这个值是运行期读取的。");
            _armorPerStack = cfg.Bind("Harvest", "ArmorPerStack", DefaultArmorPerStack,
                "每层 buff 提升的护甲点数（" + DefaultArmorPerStack.ToString("0.##") + " = 每层 +" + DefaultArmorPerStack.ToString("0.##") + " 护甲）。\n" +
                "护甲是固定值，不随等级成长，直接加在结算完的护甲上。\n" +
                "填 0 或负数 = 不给护甲。这个值是运行期读取的。");
            _maxStacks = cfg.Bind("Harvest", "MaxStacks", 0,
                "层数上限（生命值和护甲都吃这个上限）。0 = 不限制。这个值是运行期读取的。");
            _onlyRex = cfg.Bind("Harvest", "OnlyRex", true,
                "只有雷克斯（Treebot）拾取果实才给 buff。false = 任何角色捡到都给。");
            _onlyHarvestFruit = cfg.Bind("Harvest", "OnlyHarvestFruit", true,
                "只认「命令：收割」掉落的果实（按果实对象名匹配）。\n" +
                "false = 任何带 HealthPickup 的治疗拾取物都算（比如星际书桌植物种的果实）。");
            _fruitNameFilter = cfg.Bind("Harvest", "FruitObjectName", "TreebotFruitPack",
                "果实对象名关键字（不区分大小写）。游戏改版导致名字变了可以在这里改，不用重新编译。");
            _configVersion = cfg.Bind("Harvest", "ConfigVersion", 0,
                "内部用：配置迁移标记。BepInEx 不会覆盖已经写进 cfg 的旧默认值，\n" +
                "模组靠这个数字判断要不要把旧默认值换成新默认值。手动改会触发一次迁移。");

            // The order matters: migration needs the entries already bound, and AddLanguage builds
            // its text from the migrated values. The description text is fixed at this point, so
            // later runtime edits to HealthPercentPerStack or ArmorPerStack change the stats but
            // not the buff text.
            MigrateConfig();
            TryCreateBuff();
            AddLanguage();
        }

        // 老配置升级：
        //   第一版默认 HealthPercentPerStack=1：按百分比每层 +1% 最大生命值，又臭又涨。
        //   第二版（2026-05-08）默认 ArmorPerStack=2：每层 +2 护甲。
        //   2026-07-23 默认调成 HealthPercentPerStack=0 + ArmorPerStack=2.5（只给护甲，加成强度按用户要求改 250%）。
        // BepInEx 不会覆盖已经写进 cfg 的值，所以老文件里仍是 1 / 2。这里按「旧默认值 → 新默认值」迁移
        // 一次并把 ConfigVersion 写到 2（已经被用户手动改过的值不会动）。
        private static void MigrateConfig()
        {
            // A missing entry counts as version 0, the same as an old file that never had the key.
            var version = _configVersion != null ? _configVersion.Value : 0;
            if (version >= CurrentConfigVersion)
            {
                return;
            }

            var changed = false;

            // 第一次迁移：健康百分比 1 → 0（果实不再给最大生命值）
            if (version < 1 && _healthPercentPerStack != null
                && Math.Abs(_healthPercentPerStack.Value - PreviousDefaultHealthV1) < 0.0001f)
            {
                // This only runs for version 0 files whose value still equals the old default of
                // 1; a user value such as 3 is kept.
                _healthPercentPerStack.Value = DefaultHealthPercentPerStack;
                changed = true;
                Log(LogLevel.Info, "果实生机：配置已迁移 —— HealthPercentPerStack " +
                    PreviousDefaultHealthV1.ToString("0.##") + " → " + 0f.ToString("0.##") + "（果实不再给最大生命值）。");
            }

            // 第二次迁移：护甲 1 或 2 → 2.5（2026-07-23，加成强度按 250% 放大）
            if (version < 1 && ShouldMigrateArmor(PreviousDefaultArmorV1))
            {
                // For a version 0 file, armor 1 becomes 2.5 here. A version 0 file with armor 2
                // fails this test and falls to the else branch, which also turns it into 2.5. A
                // version 1 file still at armor 1 skips both branches and keeps 1.
                ApplyArmorMigration(PreviousDefaultArmorV1);
                changed = true;
            }
            else if (version < CurrentConfigVersion && ShouldMigrateArmor(PreviousDefaultArmorV2))
            {
                ApplyArmorMigration(PreviousDefaultArmorV2);
                changed = true;
            }

            if (_configVersion != null)
            {
                // The version is written even when no value changed, so later loads return at the
                // first check and values the user edits afterwards are never migrated.
                _configVersion.Value = CurrentConfigVersion;
            }

            // The "already current" message appears only when neither migration applied, which
            // includes files whose values had already been customized.
            if (!changed)
            {
                Log(LogLevel.Info, "果实生机：配置已是最新（护甲 " + ArmorPerStack().ToString("0.##") + "/层）。");
            }
        }

        // 只有当前值还停在旧默认值上才迁移，已经被用户手动改过的值不动。
        private static bool ShouldMigrateArmor(float previousDefault)
        {
            // A null entry means there is nothing to migrate.
            return _armorPerStack != null
                && Math.Abs(_armorPerStack.Value - previousDefault) < 0.0001f;
        }

        private static void ApplyArmorMigration(float previousDefault)
        {
            // Only called after ShouldMigrateArmor returned true, which has already confirmed the
            // entry is bound.
            _armorPerStack.Value = DefaultArmorPerStack;
            Log(LogLevel.Info, "果实生机：配置已迁移 —— ArmorPerStack " + previousDefault.ToString("0.##") +
                " → " + DefaultArmorPerStack.ToString("0.##") + "。");
        }

        public static string Summary()
        {
            // Returns a bracketed fragment that RexModule appends to its load line. The disabled
            // state and a failed registration are checked first, and the health part is added only
            // when the percentage is positive, so the defaults produce the armor-only text.
            if (!IsEnabled)
            {
                return " [果实:原版未改动]";
            }
            if (_buffDef == null)
            {
                return " [果实:buff 注册失败]";
            }
            var summary = " [果实:拾取治疗果实 +" + ArmorPerStack().ToString("0.##") + " 护甲/层";
            var healthPerStack = HealthPercentPerStack();
            if (healthPerStack > 0f)
            {
                summary += "，+" + healthPerStack.ToString("0.##") + "% 最大生命值/层（随等级成长）";
            }
            return summary + "]";
        }

        public static bool IsEnabled
        {
            // A null entry, meaning Init has not run, counts as enabled. Both patches re-check
            // this on every call, so turning it off at runtime stops new stacks and bonuses even
            // though the patches stay attached.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float HealthPercentPerStack()
        {
            return _healthPercentPerStack == null ? DefaultHealthPercentPerStack : _healthPercentPerStack.Value;
        }

        private static float ArmorPerStack()
        {
            return _armorPerStack == null ? DefaultArmorPerStack : _armorPerStack.Value;
        }

        private static int MaxStacksValue()
        {
            // Zero and negative values both mean no cap, because callers only apply the cap when
            // it is above 0.
            return _maxStacks == null ? 0 : _maxStacks.Value;
        }

        private static bool OnlyRexValue()
        {
            // Both filters default to on when their entry is missing.
            return _onlyRex == null || _onlyRex.Value;
        }

        private static bool OnlyHarvestFruitValue()
        {
            return _onlyHarvestFruit == null || _onlyHarvestFruit.Value;
        }

        // ---------------- buff 注册（同 DyerFreeSlot.TryCreateDisguiseBuff）----------------
        private static void TryCreateBuff()
        {
            // If R2API refuses the def or throws, _buffDef stays null, which makes Patch attach
            // nothing and Summary report the failure.
            try
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = BuffAssetName;          // R2API 按 .name 识别，不是 buffName
                // Without canStack, the count could not rise past one, and the per-stack math in
                // the postfix depends on the count.
                def.canStack = true;               // 可叠加
                def.isDebuff = false;
                def.isHidden = false;              // 游戏自己的 buff 栏里也要看得到层数
                def.isCooldown = false;
                def.isDOT = false;
                def.buffColor = new Color(0.42f, 0.88f, 0.34f, 1f);

                // The def has no catalog index at this point; EnsureBuffIndex resolves it later,
                // once the catalog has been built.
                if (!R2API.ContentAddition.AddBuffDef(def))
                {
                    Log(LogLevel.Error, "果实生机：R2API 拒绝了自定义 buff（AddBuffDef 返回 false），本功能不会生效。");
                    return;
                }
                _buffDef = def;
                Log(LogLevel.Info, "果实生机：自定义 buff 已注册（" + BuffAssetName + "）。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "果实生机：注册 buff 失败 —— " + e.GetType().Name + " " + e.Message +
                    "。请确认安装了 R2API 的 ContentManagement 模块。");
                _buffDef = null;
            }
        }

        // 借一个已有 buff 的贴图，免得自定义 buff 没图标。
        // 在 BuffCatalog.buffDefs 里找名字带 fruiting 的 buff；定位不到就算了，buff 照样生效。
        private static void ResolveIcon()
        {
            // _iconResolved is set before the search, so the catalog is scanned only once even
            // when nothing matches or an exception occurs. This method is called from the pickup
            // prefix rather than from Init.
            if (_iconResolved || _buffDef == null)
            {
                return;
            }
            _iconResolved = true;

            try
            {
                // buffDefs is read by reflection as a static field; if it is absent or not a
                // BuffDef array, the method returns and the buff keeps no icon.
                var field = AccessTools.Field(typeof(BuffCatalog), "buffDefs");
                var defs = field == null ? null : field.GetValue(null) as BuffDef[];
                if (defs == null)
                {
                    return;
                }
                // The first def whose name contains the substring, ignoring case, supplies the
                // sprite; entries with no sprite or no name are skipped.
                for (var i = 0; i < defs.Length; i++)
                {
                    var candidate = defs[i];
                    if (candidate == null || candidate.iconSprite == null || string.IsNullOrEmpty(candidate.name))
                    {
                        continue;
                    }
                    // 结实期 buff（防御状态）的图标有生长意象
                    if (candidate.name.IndexOf("fruiting", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _buffDef.iconSprite = candidate.iconSprite;
                        Log(LogLevel.Info, "果实生机：buff 图标已借用 " + candidate.name + " 的图标。");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "果实生机：取图标失败（不影响数值）—— " + e.Message);
            }
        }

        // ---------------- 本地化 ----------------
        private static void AddLanguage()
        {
            const string zhName = "果实生机";
            var zhDesc = "";
            var enDesc = "";
            // The text is composed from the config: 0% health with 2.5 armor gives "Increases
            // armor by 2.5."; 1% with 2.5 gives "Increases maximum health by 1% per stack and
            // armor by 2.5."; with both at 0 or below, the generic sentence is used.
            var healthPerStack = HealthPercentPerStack();
            var armorPerStack = ArmorPerStack();
            if (healthPerStack > 0f)
            {
                zhDesc += "每层使<style=cIsHealing>最大生命值</style>提升 " + healthPerStack.ToString("0.##") + "%（按当前最大生命值计算，随等级成长）";
                enDesc += "Increases <style=cIsHealing>maximum health</style> by " + healthPerStack.ToString("0.##") + "% per stack";
            }
            if (armorPerStack > 0f)
            {
                if (zhDesc.Length > 0)
                {
                    zhDesc += "，并提升";
                    enDesc += " and ";
                }
                else
                {
                    zhDesc += "每层提升";
                    enDesc += "Increases ";
                }
                zhDesc += "<style=cIsHealing>" + armorPerStack.ToString("0.##") + " 点护甲</style>";
                enDesc += "<style=cIsHealing>armor</style> by " + armorPerStack.ToString("0.##");
            }
            if (zhDesc.Length > 0)
            {
                zhDesc += "。";
                enDesc += ".";
            }
            else
            {
                zhDesc = "每层使你变得更坚韧。";
                enDesc = "Makes you tougher with every stack.";
            }
            const string enName = "Harvest Vitality";

            // The same name and description are registered under several token spellings,
            // including the bare asset name, in both zh-CN and en.
            string[] nameTokens =
            {
                "BUFF_SPARKLEREXFRUITHARVEST_NAME",
                "SparkleRexFruitHarvest_NAME",
                BuffAssetName
            };
            string[] descTokens =
            {
                "BUFF_SPARKLEREXFRUITHARVEST_DESCRIPTION",
                "SparkleRexFruitHarvest_DESCRIPTION"
            };
            foreach (var token in nameTokens)
            {
                R2API.LanguageAPI.Add(token, zhName, "zh-CN");
                R2API.LanguageAPI.Add(token, enName, "en");
            }
            foreach (var token in descTokens)
            {
                R2API.LanguageAPI.Add(token, zhDesc, "zh-CN");
                R2API.LanguageAPI.Add(token, enDesc, "en");
            }
        }

        // ---------------- buffIndex 定位 ----------------
        // 模组启动时 BuffCatalog 还没初始化，BuffDef.buffIndex 还是 -1。
        // 第一次需要时按名字去 BuffCatalog 里找，找不到就下次再试。
        private static bool EnsureBuffIndex()
        {
            // Once the index is cached, this returns true without touching the catalog.
            if (_buffIndex != BuffIndex.None)
            {
                return true;
            }
            if (_buffDef == null)
            {
                return false;
            }

            // The def's own buffIndex is used when it is already assigned; otherwise the catalog
            // is searched by the def's name. A negative result from both means the catalog is not
            // ready yet.
            var index = Convert.ToInt32(_buffDef.buffIndex);
            if (index < 0)
            {
                index = Convert.ToInt32(BuffCatalog.FindBuffIndex(_buffDef.name));
            }
            if (index < 0)
            {
                if (!_buffIndexTried)
                {
                    _buffIndexTried = true;
                    Log(LogLevel.Warning, "果实生机：还没拿到自定义 buff 的序号（BuffCatalog 未初始化？），稍后自动重试。");
                }
                return false;
            }

            // Once stored, later calls return at the first check, so the catalog lookup repeats
            // only until its first success.
            _buffIndex = (BuffIndex)Enum.ToObject(typeof(BuffIndex), index);
            Log(LogLevel.Info, "果实生机：buff 序号已定位（" + index + "）。");
            return true;
        }

        // ---------------- 补丁 ----------------
        public static void Patch(Harmony harmony)
        {
            // This is decided once at load: if the feature is disabled here, no patches exist, and
            // enabling it later in the cfg has no effect until the next load.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "果实生机：按配置保持原版，不挂任何补丁。");
                return;
            }
            if (_buffDef == null)
            {
                Log(LogLevel.Warning, "果实生机：buff 没注册成功，不挂补丁。");
                return;
            }

            // The two patches are independent: a missing OnTriggerStay only stops new stacks, and
            // RecalculateStats is still patched.
            var onTriggerStay = AccessTools.Method(typeof(HealthPickup), "OnTriggerStay");
            if (onTriggerStay == null)
            {
                Log(LogLevel.Error, "果实生机补丁失败：取不到 HealthPickup.OnTriggerStay。");
            }
            else
            {
                // The prefix returns void, so the game's own OnTriggerStay always runs after it.
                // Unity calls OnTriggerStay on each physics step while a collider stays inside the
                // trigger, so this prefix can run many times for one fruit.
                harmony.Patch(
                    original: onTriggerStay,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(RexFruitHarvest), nameof(HealthPickupPrefix))));
                Log(LogLevel.Info, "补丁已挂载：HealthPickup.OnTriggerStay <- HealthPickupPrefix（拾取果实发一层 buff）");
            }

            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalc == null)
            {
                Log(LogLevel.Error, "果实生机补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }
            harmony.Patch(
                original: recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RexFruitHarvest), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（按层数加护甲，并按比例放大最终 maxHealth）");
        }

        // ---------------- 拾取判定 ----------------
        // __instance 是果实（HealthPickup），other 是进入它范围的碰撞体。
        // 服务器端、活着、没被 HealthPickup.teamFilter 过滤掉的果实，才加 buff
        // （收割出来的果实 teamFilter.teamIndex 就是 Neutral，所有人都能拿）。
        // 角色判定再用 CharacterBody.baseNameToken == TREEBOT_BODY_NAME，顺带把跳关过来的
        // 雷克斯露西（TREEBOT_LUNAR_SURVIVOR_RIDER_NAME）排除掉。
        public static void HealthPickupPrefix(HealthPickup __instance, Collider other)
        {
            // Any exception is logged as a warning and swallowed, so it never interrupts the
            // game's pickup handling.
            try
            {
                if (!IsEnabled || __instance == null || other == null)
                {
                    return;
                }
                // AddBuff only takes effect on the server, so clients stop here.
                if (!NetworkServer.active)
                {
                    return;
                }
                if (!IsAlive(__instance))
                {
                    return;
                }
                var go = other.gameObject;
                if (go == null)
                {
                    return;
                }

                // 队友过滤：捡的人和果实自己的队伍不一致就跳过（收割果实队伍是中立）。
                var pickupTeam = FruitTeamIndex(__instance);
                // pickupTeam is -1 when the team filter cannot be read, which turns the team check
                // off; otherwise the picker's team number must equal the fruit's team number
                // exactly.
                var pickerTeam = Convert.ToInt32(TeamComponent.GetObjectTeam(go));
                if (pickupTeam >= 0 && pickerTeam != pickupTeam)
                {
                    return;
                }

                // The body is taken from the collider's own GameObject, so a collider without a
                // CharacterBody on that object ends the check here.
                var body = other.GetComponent<CharacterBody>();
                if (body == null)
                {
                    return;
                }

                // 只认「命令：收割」的果实
                if (OnlyHarvestFruitValue() && !IsHarvestFruit(__instance))
                {
                    LogUnknownFruit(FruitName(__instance));
                    return;
                }

                // With OnlyRex off, any body that reaches this point can collect stacks.
                if (OnlyRexValue() && !IsRex(body))
                {
                    return;
                }

                // 一个果实只发一层
                StrongBox<bool> seen;
                // The marker is added before the buff index and the cap are checked, so a fruit
                // counts as used even when those checks then return without adding a stack. It is
                // this marker that stops the repeated OnTriggerStay calls from stacking many
                // layers from one fruit.
                if (AlreadyGranted.TryGetValue(__instance, out seen))
                {
                    return;
                }
                AlreadyGranted.Add(__instance, new StrongBox<bool>(true));

                ResolveIcon();
                if (!EnsureBuffIndex())
                {
                    return;
                }

                var before = body.GetBuffCount(_buffIndex);
                // With a cap of 3 and 3 stacks already, nothing is added; with a cap of 0 there is
                // no limit.
                var cap = MaxStacksValue();
                if (cap > 0 && before >= cap)
                {
                    return;
                }

                // The new stack reaches the stats only through the RecalculateStats postfix, which
                // reads the buff count instead of tracking grants.
                body.AddBuff(_buffIndex);

                if (!_grantedLogged)
                {
                    _grantedLogged = true;
                    // Only the first grant per process is logged, and it shows the total armor for
                    // the new count: for example, the fourth stack at 2.5 per stack logs +10.
                    Log(LogLevel.Info, "果实生机已生效：" + body.name + " 拾取 " + FruitName(__instance) +
                        "，第 " + (before + 1) + " 层 —— 护甲 +" + (ArmorPerStack() * (before + 1)).ToString("0.##"));
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "果实生机：拾取判定异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // ---------------- 属性加成 ----------------
        // __instance：已经结算完成（护甲、攻速、移速等都已乘上 buff）的生物。
        // 按游戏自己的公式（CharacterBody.RecalculateStats 里 maxHealth 那段）：
        //   maxHealth = base * (1 + healthPercent / 100 * stacks)，再走 SetPropertyValue
        // 护甲走 SetPropertyValue 直接写最终值：
        //   armor = base + armorPerStack * stacks
        // 两者都在最后这一个后缀里写，后缀最后执行，写完什么游戏都不会再改。
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null)
                {
                    return;
                }
                // Without the index no bonus can be computed, so stats stay as the game left them
                // until the catalog lookup succeeds.
                if (!EnsureBuffIndex())
                {
                    return;
                }

                var stacks = __instance.GetBuffCount(_buffIndex);
                if (stacks <= 0)
                {
                    // Dropping the entry when the buff is gone means that a later first stack
                    // starts from a previous maximum of 0 and heals its full growth again.
                    LastMaxHealth.Remove(__instance);
                    return;
                }
                var cap = MaxStacksValue();
                if (cap > 0 && stacks > cap)
                {
                    // Stacks beyond the cap stay on the body but add nothing: 5 stacks with a cap
                    // of 3 count as 3. Lowering MaxStacks at runtime shrinks the bonus on the next
                    // recalculation.
                    stacks = cap;
                }

                // oldMax is the value the game computed in this pass, before this bonus is added.
                var oldMax = __instance.maxHealth;
                var lastMax = LastMaxHealth.GetOrCreateValue(__instance);
                var previousMax = lastMax.Value;
                // For example, oldMax 200 with 1% per stack and 3 stacks gives 200 × 1.03 = 206.
                // With the default of 0%, newMax equals oldMax and the whole health branch is
                // skipped.
                var newMax = oldMax * (1f + HealthPercentPerStack() / 100f * stacks);
                var healthChanged = false;
                if (newMax > oldMax && SetStat(__instance, "maxHealth", newMax))
                {
                    healthChanged = true;
                    var health = __instance.healthComponent;
                    if (health != null && NetworkServer.active)
                    {
                        // grow is measured against the larger of this pass's base and the last
                        // final maximum. The first pass in the example heals 206 − max(200, 0) =
                        // 6. A repeat pass with unchanged stacks computes 206 − 206 = 0 and heals
                        // nothing, so recalculations do not keep adding health.
                        var grow = newMax - Mathf.Max(oldMax, previousMax);
                        if (grow > 0f)
                        {
                            // 新增的最大生命值立刻生效，和升级/珍珠一样是直接补上的。
                            health.Heal(grow, default(ProcChainMask), false);
                        }
                        else if (health.health > newMax)
                        {
                            // 极端情况（层数被配置压低了，以后再配回去）：别让血量超过上限。
                            health.Networkhealth = Mathf.Max(health.health + grow, newMax);
                        }
                    }
                }

                // Stored after any write, so the next pass compares against the final value; when
                // the health write was skipped, this is just the game's own value.
                lastMax.Value = __instance.maxHealth;

                // Armor is flat and does not depend on level: 4 stacks × 2.5 adds 10 to whatever
                // the game computed. A per-stack value of zero or less skips the write.
                var armorAdd = ArmorPerStack() * stacks;
                var oldArmor = __instance.armor;
                var armorChanged = armorAdd > 0f && SetStat(__instance, "armor", oldArmor + armorAdd);

                if (healthChanged || armorChanged)
                {
                    LogStats(__instance, stacks, oldMax, __instance.maxHealth, oldArmor, oldArmor + armorAdd);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "果实生机：属性结算异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void LogStats(CharacterBody body, int stacks,
            float oldMax, float newMax, float oldArmor, float newArmor)
        {
            // Only the first bonus is logged, and only the stats that actually rose are listed
            // with their old and new values.
            if (_statsLogged)
            {
                return;
            }
            _statsLogged = true;
            var message = "果实生机：属性已加成 —— " + body.name + " 等级 " + body.level + "，层数 " + stacks;
            if (newMax > oldMax)
            {
                message += "，最大生命值 " + oldMax.ToString("0.#") + " → " + newMax.ToString("0.#");
            }
            if (newArmor > oldArmor)
            {
                message += "，护甲 " + oldArmor.ToString("0.#") + " → " + newArmor.ToString("0.#");
            }
            Log(LogLevel.Info, message);
        }

        // 属性写入：优先走 CharacterBody 属性的 setter（游戏自己的 SetPropertyValue），
        // 兜底直接写背后的字段。maxHealth / armor 都带 autoCalculatePropertyGetter，
        // 之后（以及这一轮后面）没有任何东西会再去重算它们，所以这里一定在最后写。
        private static bool SetStat(CharacterBody body, string propertyName, float value)
        {
            // EnsureWriter fills the caches the first time a name is used. The property setter is
            // preferred, and the backing field is used only when there is no setter. A false
            // result means nothing was written, so the postfix does not count the stat as changed.
            EnsureWriter(propertyName);

            MethodInfo setter;
            _setters.TryGetValue(propertyName, out setter);
            if (setter != null)
            {
                setter.Invoke(body, new object[] { value });
                return true;
            }
            FieldInfo backingField;
            _statFields.TryGetValue(propertyName, out backingField);
            if (backingField != null)
            {
                backingField.SetValue(body, value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a stat through its getter, including a non-public one, and returns 0 when no such
        /// property exists.
        /// </summary>
        private static float GetStat(CharacterBody body, string propertyName)
        {
            EnsureWriter(propertyName);
            var property = typeof(CharacterBody).GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null)
            {
                return 0f;
            }
            return Convert.ToSingle(property.GetGetMethod(true).Invoke(body, null));
        }

        private static void EnsureWriter(string propertyName)
        {
            // The name is recorded before the lookup, so even a failed lookup and its error
            // message happen only once per property.
            if (_writersTried.Contains(propertyName))
            {
                return;
            }
            _writersTried.Add(propertyName);

            // 自动属性的字段叫 <propertyName>k__BackingField，否则字段名就是 propertyName 本身，两种都试一下。
            var field = AccessTools.Field(typeof(CharacterBody), "<" + propertyName + ">k__BackingField");
            // For an auto-property, the compiler-named field such as "<armor>k__BackingField" is
            // tried first; otherwise the plain property name is tried as the field name.
            if (field == null)
            {
                field = AccessTools.Field(typeof(CharacterBody), propertyName);
            }
            if (field != null)
            {
                _statFields[propertyName] = field;
            }

            var property = typeof(CharacterBody).GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null)
            {
                var setMethod = property.GetSetMethod(true);
                if (setMethod != null)
                {
                    _setters[propertyName] = setMethod;
                }
            }

            // This reports an error only when neither a field nor a setter was found, the case in
            // which SetStat returns false for this stat.
            if (!_statFields.ContainsKey(propertyName) && !_setters.ContainsKey(propertyName))
            {
                Log(LogLevel.Error, "果实生机：取不到 CharacterBody." + propertyName +
                    " 的写入方式，" + propertyName + " 加成不会生效。");
            }
        }

        // ---------------- HealthPickup 字段 ----------------
        private static void EnsureFields()
        {
            if (_fieldsTried)
            {
                return;
            }
            _fieldsTried = true;
            _aliveField = AccessTools.Field(typeof(HealthPickup), "alive");
            _baseObjectField = AccessTools.Field(typeof(HealthPickup), "baseObject");
            _teamFilterField = AccessTools.Field(typeof(HealthPickup), "teamFilter");
        }

        /// <summary>
        /// A missing field or a null value counts as alive, so the pickup is not rejected when the
        /// flag cannot be read.
        /// </summary>
        private static bool IsAlive(HealthPickup pickup)
        {
            EnsureFields();
            if (_aliveField == null)
            {
                return true;
            }
            var value = _aliveField.GetValue(pickup);
            return value == null || Convert.ToBoolean(value);
        }

        /// <summary>
        /// Returns -1, meaning no team restriction, when the field is missing or holds no
        /// TeamFilter; otherwise returns the filter's team as a number.
        /// </summary>
        private static int FruitTeamIndex(HealthPickup pickup)
        {
            EnsureFields();
            if (_teamFilterField == null)
            {
                return -1;
            }
            var filter = _teamFilterField.GetValue(pickup) as TeamFilter;
            return filter == null ? -1 : Convert.ToInt32(filter.teamIndex);
        }

        /// <summary>
        /// Prefers the baseObject's name, then the pickup's own GameObject name, then a fixed
        /// placeholder.
        /// </summary>
        private static string FruitName(HealthPickup pickup)
        {
            EnsureFields();
            var baseObject = _baseObjectField == null ? null : _baseObjectField.GetValue(pickup) as GameObject;
            if (baseObject != null && !string.IsNullOrEmpty(baseObject.name))
            {
                return baseObject.name;
            }
            return pickup.gameObject == null ? "(未知)" : pickup.gameObject.name;
        }

        private static bool IsHarvestFruit(HealthPickup pickup)
        {
            // An empty keyword accepts every HealthPickup. Otherwise a match on either name is
            // enough, so a name such as "TreebotFruitPack(Clone)" matches the default keyword.
            var filter = _fruitNameFilter == null ? "TreebotFruitPack" : _fruitNameFilter.Value;
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }
            return NameMatches(FruitName(pickup), filter)
                || NameMatches(pickup.gameObject == null ? null : pickup.gameObject.name, filter);
        }

        private static bool NameMatches(string name, string filter)
        {
            // This is a case-insensitive substring test; a null or empty name never matches.
            return !string.IsNullOrEmpty(name) && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 碰到了治疗拾取物但它不是「命令：收割」的果实：记下对象名（每种只记一次），
        // 方便在 log 里核对果实的实际对象名。
        private static void LogUnknownFruit(string name)
        {
            // Empty names and names already seen produce no log line.
            if (string.IsNullOrEmpty(name) || _unknownFruitNames.Contains(name))
            {
                return;
            }
            _unknownFruitNames.Add(name);
            Log(LogLevel.Info, "果实生机：跳过了一个治疗拾取物（对象名 " + name +
                "）—— 如果它就是「命令：收割」掉落的果实，请把 Harvest/FruitObjectName 改成 " + name + " 的一部分。");
        }

        // 雷克斯本体：baseNameToken == TREEBOT_BODY_NAME，或者对象名带 TreebotBody。
        private static bool IsRex(CharacterBody body)
        {
            // An exact token match is checked first; as a fallback, any body name containing
            // "TreebotBody" in any letter case is accepted, such as "TreebotBody(Clone)".
            if (!string.IsNullOrEmpty(body.baseNameToken) &&
                string.Equals(body.baseNameToken, RexBodyNameToken, StringComparison.Ordinal))
            {
                return true;
            }
            return !string.IsNullOrEmpty(body.name)
                && body.name.IndexOf("TreebotBody", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Log(LogLevel level, string message)
        {
            // The message is dropped when Init has not stored a logger yet.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
