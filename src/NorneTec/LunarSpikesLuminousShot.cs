/*
 * Adds one charge-buff stack for every extra secondary-skill stock spent while a LunarSpikes state
 * enters, and does this on the server only. A Harmony prefix on OnEnter records the secondary
 * skill's stock, and a postfix subtracts the stock that is left afterwards; the difference is the
 * number of stacks added. The prefix and postfix pass data through the static _stockBefore and
 * _tracked fields, so they rely on running as a pair around one OnEnter call. The item and the
 * buff are found by a case-insensitive substring search of the game catalogs and cached once
 * found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace NorneTec
{
    /// <summary>
    /// M2「月之刺」配合物品「发光弹丸」：月之刺一次打光层数时（见 LunarSpikesDump），原版只按这一次施放给
    /// 发光弹丸充能；这里给多打出去的每一枚各补一层充能 buff，和一层一层分开打时充得一样多。
    /// 挂 EntityStates.FalseSon.LunarSpikes.OnEnter：前缀记下副技能层数，后缀看打光后少了几层。
    /// </summary>
    public static class LunarSpikesLuminousShot
    {
        private const string Section = "FalseSon";
        /// <summary>
        /// Fallback match strings, used by ItemToken() and BuffName() while the config entries are
        /// still null.
        /// </summary>
        private const string DefaultItemToken = "ITEM_INCREASEPRIMARYDAMAGE_NAME";
        private const string DefaultBuffName = "IncreasePrimaryDamage";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _itemToken;
        private static ConfigEntry<string> _buffName;
        private static ManualLogSource _log;

        // 前缀记下的副技能层数，后缀读回。
        private static int _stockBefore;
        /// <summary>
        /// Set only by a prefix that stored a stock count; the postfix clears it, so a stale count
        /// is never reused by a later call.
        /// </summary>
        private static bool _tracked;
        /// <summary>
        /// Limits the success message to the first time stacks are added.
        /// </summary>
        private static bool _firstLog;

        // 查到就记住；查不到下次再查（物品 / buff 目录可能还没建好）。
        private static ItemIndex _item = ItemIndex.None;
        /// <summary>
        /// Cached once found; while it is null, ChargeBuff() searches the catalog again and warns
        /// on each miss.
        /// </summary>
        private static BuffDef _chargeBuff;

        /// <summary>
        /// Resolved by name when the class is first used; null when the type cannot be found, which
        /// Patch() reports before it stops.
        /// </summary>
        private static readonly Type LunarSpikesType = AccessTools.TypeByName("EntityStates.FalseSon.LunarSpikes");
        /// <summary>
        /// Reflected getter, so the characterBody of an instance typed as object can be read.
        /// </summary>
        private static readonly MethodInfo CharacterBodyGetter =
            AccessTools.PropertyGetter(typeof(EntityStates.EntityState), "characterBody");

        /// <summary>
        /// Must run before Patch() to take effect; until then IsEnabled reads as true and the
        /// default strings are used.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "LunarSpikesLuminousShotEnabled", true,
                "M2「月之刺」一次打光层数时，是否按多打出去的每一枚各给物品「发光弹丸」补一层充能（和一层一层分开打时一样）。");
            _itemToken = cfg.Bind(Section, "LunarSpikesLuminousShotItemToken", DefaultItemToken,
                "「发光弹丸」物品的名称 token（用于匹配，不区分大小写）。");
            _buffName = cfg.Bind(Section, "LunarSpikesLuminousShotBuffName", DefaultBuffName,
                "「发光弹丸」充能 buff 的资源名（名字里包含它即可，不区分大小写）。");
        }

        /// <summary>
        /// Returns a suffix for a load message that says whether the tweak is on.
        /// </summary>
        public static string Summary()
        {
            return IsEnabled ? " [月之刺:打光的每一枚都给发光弹丸充能]" : " [月之刺发光弹丸:原版]";
        }

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;
        private static string ItemToken() => _itemToken != null ? _itemToken.Value : DefaultItemToken;
        private static string BuffName() => _buffName != null ? _buffName.Value : DefaultBuffName;

        /// <summary>
        /// The enabled flag is checked here only once: if it is off at patch time nothing is hooked
        /// and turning it on later has no effect, while turning it off later makes the prefix skip
        /// its work.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "月之刺发光弹丸：按配置保持原版（只按施放次数充能）。");
                return;
            }
            if (LunarSpikesType == null)
            {
                Log(LogLevel.Error, "月之刺发光弹丸补丁失败：取不到 EntityStates.FalseSon.LunarSpikes 类型。");
                return;
            }
            MethodInfo onEnter = AccessTools.Method(LunarSpikesType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "月之刺发光弹丸补丁失败：取不到 LunarSpikes.OnEnter。");
                return;
            }
            // Prefix and postfix are installed together; the postfix does nothing unless the
            // prefix set _tracked.
            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesLuminousShot), nameof(OnEnterPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LunarSpikesLuminousShot), nameof(OnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：FalseSon.LunarSpikes.OnEnter <- OnEnterPrefix / OnEnterPostfix（打光的每一枚月之刺各补一层发光弹丸充能）");
        }

        private static void OnEnterPrefix(object __instance)
        {
            try
            {
                // Cleared first so that any early return below leaves the postfix idle.
                _tracked = false;
                // buff 只在服务端加。
                if (!IsEnabled || !NetworkServer.active || __instance == null) return;
                GenericSkill secondary = SecondaryOf(__instance);
                if (secondary == null) return;
                _stockBefore = secondary.stock;
                _tracked = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "月之刺发光弹丸前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 打光（LunarSpikesDump 的后缀）之后层数少了几层，就是多打出去了几枚。
        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                // The flag is used up at once, so only the call the prefix measured is handled.
                if (!_tracked) return;
                _tracked = false;
                CharacterBody body = CharacterBodyGetter != null ? CharacterBodyGetter.Invoke(__instance, null) as CharacterBody : null;
                GenericSkill secondary = SecondaryOf(__instance);
                if (body == null || secondary == null) return;
                // Example: a prefix reading of 2 and a postfix reading of 0 give extra = 2, so two
                // stacks are added; if the stock has not dropped by the time this postfix runs,
                // extra is 0 or less and nothing happens.
                int extra = _stockBefore - secondary.stock;
                // ItemCount is used only as a yes/no test: one copy of the item or ten add the
                // same number of stacks.
                if (extra <= 0 || ItemCount(body) <= 0) return;
                BuffDef buff = ChargeBuff();
                if (buff == null) return;
                // AddBuff is called once per stack rather than with a count.
                for (int i = 0; i < extra; i++)
                {
                    body.AddBuff(buff);
                }
                if (!_firstLog)
                {
                    _firstLog = true;
                    Log(LogLevel.Info, "月之刺发光弹丸：打光多出 " + extra + " 枚，已补 " + extra + " 层「" + buff.name + "」充能。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "月之刺发光弹丸后缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static GenericSkill SecondaryOf(object state)
        {
            CharacterBody body = CharacterBodyGetter != null ? CharacterBodyGetter.Invoke(state, null) as CharacterBody : null;
            return body != null && body.skillLocator != null ? body.skillLocator.secondary : null;
        }

        private static int ItemCount(CharacterBody body)
        {
            if (body.inventory == null) return 0;
            // Searched only until found; a failed search returns 0 and is retried on the next
            // call.
            if (_item == ItemIndex.None)
            {
                foreach (ItemDef def in ItemCatalog.allItemDefs)
                {
                    // The first item in catalog order whose name token contains the configured
                    // text, ignoring case, is taken.
                    if (def != null && !string.IsNullOrEmpty(def.nameToken)
                        && def.nameToken.IndexOf(ItemToken(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _item = def.itemIndex;
                        break;
                    }
                }
                if (_item == ItemIndex.None) return 0;
            }
            return body.inventory.GetItemCount(_item);
        }

        private static BuffDef ChargeBuff()
        {
            if (_chargeBuff != null) return _chargeBuff;
            // Same first-substring-match rule as ItemCount, applied to the buff's asset name.
            foreach (BuffDef def in BuffCatalog.buffDefs)
            {
                if (def != null && !string.IsNullOrEmpty(def.name)
                    && def.name.IndexOf(BuffName(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _chargeBuff = def;
                    break;
                }
            }
            // The warning repeats on every call until a buff is found.
            if (_chargeBuff == null) Log(LogLevel.Warning, "月之刺发光弹丸：找不到名字含「" + BuffName() + "」的充能 buff，这次没补。");
            return _chargeBuff;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
