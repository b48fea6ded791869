/*
 * Decides whether an engineer's master holds a particular item and, from that, how many walker
 * turrets the engineer should have. The item index is resolved lazily on the first query that
 * finds a non-empty item catalog. It is tried in three passes (exact internal name, then a name or
 * token substring, then the localized display name) and cached for the session, and a miss is
 * cached too. Config entries are read through properties that fall back to defaults before Init,
 * and every query answers as if the item were absent while the module is disabled.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using RoR2;
using UnityEngine;

namespace ObraRen
{
    /// <summary>
    /// 「溶菌电池」(EquipmentMagazineVoid) 联动模块：持有该物品时，工程师一次放 3 台移动炮台。
    /// 按内部名、token、显示名依次在物品目录里查找该物品，找到后缓存物品下标。
    /// </summary>
    internal static class EngineerLysateCell
    {
        /// <summary>
        /// ExactName is used by the first Resolve pass, NameHint by the substring pass, and
        /// DisplayName by the pass that compares localized text.
        /// </summary>
        private const string ExactName = "EquipmentMagazineVoid";
        private const string NameHint = "Lysate";
        private const string DisplayName = "溶菌电池";
        /// <summary>
        /// This is the turret count without the item; TargetCount adds Extra on top of it.
        /// </summary>
        private const int BaseTurrets = 2;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _extraTurrets;
        private static ConfigEntry<bool> _autoFill;

        /// <summary>
        /// _resolved is set before the passes run, so a failed lookup keeps None for the rest of
        /// the session.
        /// </summary>
        private static ItemIndex _index = ItemIndex.None;
        private static bool _resolved;
        /// <summary>
        /// These keep the found and missing messages to one line each.
        /// </summary>
        private static bool _foundLogged;
        private static bool _missingLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind("特殊技能.移动炮台.溶菌电池", "Enabled", true,
                "是否让「溶菌电池」和本模组的「移动炮台」联动：身上有溶菌电池时一次放 3 台（第三台挂在后背）。");
            _extraTurrets = config.Bind("特殊技能.移动炮台.溶菌电池", "ExtraTurrets", 1,
                "有溶菌电池时额外多几台炮台（在原本两台的基础上加）：1 = 一共 3 台。");
            _autoFill = config.Bind("特殊技能.移动炮台.溶菌电池", "AutoFillOnPickup", true,
                "放置之后才捡到溶菌电池时，是否自动把缺的那台补出来（不用再按一次技能）。");
        }

        /// <summary>启动日志附加段。</summary>
        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [溶菌电池:不联动]";
            }
            return " [溶菌电池:炮台 " + BaseTurrets + " → " + (BaseTurrets + Extra)
                + " 台" + (AutoFill ? " 捡到即补" : "") + "]";
        }

        /// <summary>总开关：关掉后溶菌电池只是一件普通装备，模块行为与从未接入一致。</summary>
        internal static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static int Extra
        {
            // Before Init the value defaults to 1; negative config becomes 0, so TargetCount never
            // drops below 2.
            get { return _extraTurrets == null ? 1 : Mathf.Max(0, _extraTurrets.Value); }
        }

        /// <summary>身上有溶菌电池时，捡到/拿回就无条件补到目标台数（不消耗技能）。</summary>
        internal static bool AutoFill
        {
            // Auto-fill is off whenever the whole link is off, whatever its own entry says.
            get { return Enabled && (_autoFill == null || _autoFill.Value); }
        }

        /// <summary>该玩家是否持有溶菌电池。</summary>
        internal static bool HasItem(CharacterMaster master)
        {
            if (!Enabled)
            {
                return false;
            }

            // The first call after the catalog has loaded performs the search; later calls return
            // the cached index.
            ItemIndex index = Resolve();
            if (index == ItemIndex.None)
            {
                return false;
            }

            Inventory inventory = master != null ? master.inventory : null;
            // Any count above zero counts as holding it; a null master or inventory counts as not
            // holding it.
            return inventory != null && inventory.GetItemCount(index) > 0;
        }

        internal static bool HasItem(CharacterBody body)
        {
            return HasItem(body != null ? body.master : null);
        }

        /// <summary>
        /// 这名职业当前应有的炮台台数：没溶菌 = 2；有 = 2 + 额外台数。
        /// 堆几个溶菌电池台数都一样。
        /// </summary>
        internal static int TargetCount(CharacterMaster master)
        {
            int baseCount = BaseTurrets;
            if (!HasItem(master))
            {
                return baseCount;
            }
            // For example, ExtraTurrets 1 gives 3 turrets and ExtraTurrets 3 gives 5; how many
            // copies of the item are held makes no difference.
            return baseCount + Extra;
        }

        internal static int TargetCount(CharacterBody body)
        {
            return TargetCount(body != null ? body.master : null);
        }

        private static ItemIndex Resolve()
        {
            if (_resolved)
            {
                return _index;
            }

            ReadOnlyArray<ItemDef> defs = ItemCatalog.allItemDefs;
            if (defs.Length == 0)
            {
                return ItemIndex.None;
            }
            // 目录空着时别锁死判定，下次再试。

            _resolved = true;

            // Pass 1 is a case-insensitive equality check on the internal name.
            for (int i = 0; i < defs.Length; i++)
            {
                ItemDef def = defs[i];
                if (def == null)
                {
                    continue;
                }
                string name = def.name;
                if (string.Equals(name, ExactName, StringComparison.OrdinalIgnoreCase))
                {
                    _index = def.itemIndex;
                    LogFound(def, name, def.nameToken, "内部名匹配");
                    return _index;
                }
            }

            // Pass 2 takes the first item in catalog order whose internal name or name token
            // contains the hint, ignoring case.
            for (int i = 0; i < defs.Length; i++)
            {
                ItemDef def = defs[i];
                if (def == null)
                {
                    continue;
                }
                string name = def.name;
                string token = def.nameToken;
                if (Contains(name, NameHint) || Contains(token, NameHint))
                {
                    _index = def.itemIndex;
                    LogFound(def, name, token, "内部名/token 匹配");
                    return _index;
                }
            }

            // Pass 3 depends on the current language, so it only matches when the localized name
            // contains DisplayName.
            for (int i = 0; i < defs.Length; i++)
            {
                ItemDef def = defs[i];
                if (def != null && Contains(DisplayNameOf(def), DisplayName))
                {
                    _index = def.itemIndex;
                    LogFound(def, def.name, def.nameToken, "显示名匹配");
                    return _index;
                }
            }

            LogMissing();
            return ItemIndex.None;
        }

        private static string DisplayNameOf(ItemDef def)
        {
            try
            {
                // A lookup that throws yields an empty string, and Contains then rejects that
                // item.
                return Language.GetString(def.nameToken);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool Contains(string text, string part)
        {
            // A null or empty value on either side counts as no match.
            return !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(part)
                && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void LogFound(ItemDef def, string name, string token, string how)
        {
            // Resolve searches only once per session, so this mainly guards against repeated
            // logging.
            if (_foundLogged)
            {
                return;
            }
            _foundLogged = true;

            Log(LogLevel.Info, "溶菌电池：已定位（" + how + "）—— " + name + " / " + token
                + " / itemIndex " + def.itemIndex + "。身上有它时，移动炮台 " + BaseTurrets + " → "
                + (BaseTurrets + Extra) + " 台。");
        }

        private static void LogMissing()
        {
            if (_missingLogged)
            {
                return;
            }
            _missingLogged = true;
            Log(LogLevel.Warning, "溶菌电池：没找到内部名含 Lysate、显示名是「溶菌电池」的物品，联动暂时不生效。");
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
