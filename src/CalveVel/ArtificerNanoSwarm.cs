/*
 * Raises the nano bomb's fully charged damage and adds frost when its projectile hits. Patch, when
 * the master switch is on, installs a prefix on BaseThrowBombState.Fire and a postfix on
 * GlobalEventManager.OnHitEnemy. The prefix records the first maxDamageCoefficient it sees and
 * sets each ThrowIcebomb to that base times the multiplier. The postfix keeps only hits whose
 * inflictor name and Freeze2s flag match, then on the server applies a timed frost buff that is
 * looked up once by reflection and cached. Until Init runs, every config getter falls back to its
 * default.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Mage.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CalveVel
{
    /// <summary>
    /// 工匠「攻击纳米枪」（ThrowIcebomb）的两处改动。
    ///
    ///【A · 爆破最大伤害倍率】
    ///  挂 BaseThrowBombState.Fire 前缀，实例若是 ThrowIcebomb，就把 maxDamageCoefficient
    ///  改为 原值 × Multiplier()（默认 1.25）。
    ///
    ///【B · 命中后多给一层霜冻】
    ///  挂 GlobalEventManager.OnHitEnemy 后缀：命中来源是纳米枪射弹（按对象名认）且伤害类型带 Freeze2s 时，
    ///  在服务器上给目标加一层定时霜冻 buff（时长、层数走配置）。
    /// </summary>
    public static class ArtificerNanoSwarm
    {
        private const string SkillLabel = "攻击纳米枪";

        // ---------------- 配置 ----------------

        // DamageType.Freeze2s 的位
        private const int Freeze2sBit = 1 << 8;

        /// <summary>
        /// Both patch methods also check this flag, so switching it off at runtime stops the
        /// effects of patches that are already installed.
        /// </summary>
        private static ConfigEntry<bool> _enabled;                 // 纳米枪这两处改动的总开关

        // ---------- 改动 A：爆破的最大伤害倍率 ----------
        private static ConfigEntry<float> _maxDamageMultiplier;    // maxDamageCoefficient × 这个倍率；1.25 = 原版 ×1.25（12→15），1 = 保持原版

        // ---------- 改动 B：命中后再多给一层霜冻 ----------
        private static ConfigEntry<bool>   _frostEnabled;          // 命中是否再上一层
        private static ConfigEntry<float>  _frostDuration;         // 那一层持续秒数
        /// <summary>
        /// FrostStacks clamps this value to at least 1, so a setting of 0 or -2 acts as 1.
        /// </summary>
        private static ConfigEntry<int>    _frostStacks;           // 那一层叠多少层（运行期读取）
        /// <summary>
        /// Matched as a case-insensitive substring of the inflictor's name, so a spawned instance
        /// such as MageIceBombProjectile(Clone) still counts. An empty value matches nothing.
        /// </summary>
        private static ConfigEntry<string> _projectileName;        // 纳米枪射弹的对象名（认伤害来源用）

        private static ManualLogSource _log;

        // 只记一次日志，避免刷屏
        private static bool _damageLogged;
        /// <summary>
        /// Both log flags are static and never reset, so each message appears at most once per
        /// process.
        /// </summary>
        private static bool _frostLogged;

        // 霜冻 buff 只取一次、之后复用
        private static BuffDef _frostDef;
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is cached as null and both the search and
        /// its error log happen only once.
        /// </summary>
        private static bool _frostDefTried;

        // 首次见到的最大伤害倍率原值（未取到时为 -1）
        private static float _baseMaxCoefficient = -1f;

        /// <summary>
        /// Must run before Patch; otherwise IsEnabled and every getter read their null fallbacks.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("NanoSwarm", "Enabled", true,
                "是否启用「攻击纳米枪」（工匠的替代辅助技能·冰）的这两处改动。");
            _maxDamageMultiplier = cfg.Bind("NanoSwarm", "MaxDamageMultiplier", 1.25f,
                "充能拉满时的最大伤害倍率 = 原版值 × 这个倍率。\n原版是 1200%，默认 1.25 → 1500%。填 1 = 保持原版。运行期读取。");
            _frostEnabled = cfg.Bind("NanoSwarm", "FrostOnHit", true,
                "命中敌人后再给一层霜冻。");
            _frostDuration = cfg.Bind("NanoSwarm", "FrostDuration", 8f,
                "霜冻持续多少秒。运行期读取。");
            _frostStacks = cfg.Bind("NanoSwarm", "FrostMaxStacks", 3,
                "霜冻最多叠几层（原版冰霜一发给 6 层 6 秒，这里默认 3 层 8 秒）。运行期读取。");
            _projectileName = cfg.Bind("NanoSwarm", "ProjectileName", "MageIceBombProjectile",
                "纳米枪射弹的对象名（认伤害来源用，不区分大小写）。");
        }

        /// <summary>
        /// Until the prefix has seen a ThrowIcebomb, the base is still -1, so the figure falls back
        /// to a fixed 1500. After that it shows base × multiplier × 100; for example, 12 × 1.25 ×
        /// 100 = 1500.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return "";
            string s = " [攻击纳米枪:最大伤害 " + ((_baseMaxCoefficient > 0f ? _baseMaxCoefficient * Multiplier() * 100f : 1500f).ToString("0")) + "%";
            if (FrostEnabled())
                s += " + 命中给 " + FrostDuration().ToString("0.#") + " 秒 " + FrostStacks() + " 层霜冻";
            return s + "]";
        }

        /// <summary>
        /// A null entry means Init has not run, and that case counts as enabled, matching the bound
        /// default.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        private static float Multiplier()
        {
            return _maxDamageMultiplier == null ? 1.25f : _maxDamageMultiplier.Value;
        }

        private static bool FrostEnabled()
        {
            return _frostEnabled == null || _frostEnabled.Value;
        }

        private static float FrostDuration()
        {
            return _frostDuration == null ? 8f : _frostDuration.Value;
        }

        private static int FrostStacks()
        {
            int v = _frostStacks == null ? 3 : _frostStacks.Value;
            return Math.Max(v, 1);
        }


        // ================================================================
        // 挂补丁
        // ================================================================

        public static void Patch(Harmony harmony)
        {
            // Checked only at patch time, so if the tweak is disabled here, turning it on later
            // cannot install the patches.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, SkillLabel + "：按配置保持原版，不挂任何补丁。");
                return;
            }

            // 改动 A：Fire 前缀（改 maxDamageCoefficient）
            PatchOne(harmony, typeof(BaseThrowBombState), "Fire", "ApplyMaxDamagePrefix",
                "抬高最大伤害倍率", asPrefix: true);

            // 改动 B：GlobalEventManager.OnHitEnemy 后缀（命中后上霜冻）
            PatchOne(harmony, typeof(GlobalEventManager), "OnHitEnemy", "OnHitEnemyPostfix",
                "命中后上霜冻");
        }

        /// <summary>挂单个补丁，失败只打日志、不中断其余补丁。</summary>
        private static void PatchOne(Harmony harmony, Type targetType, string methodName,
            string patchName, string what, bool asPrefix = false)
        {
            // A missing target is logged and skipped rather than thrown, so the other patch is
            // still attempted.
            MethodInfo original = AccessTools.Method(targetType, methodName);
            if (original == null)
            {
                Log(LogLevel.Error, SkillLabel + "：取不到 " + targetType.Name + "." + methodName
                    + "，" + what + "不会生效。");
                return;
            }

            try
            {
                // patchName is resolved by name against this class, so it has to match a method
                // declared here, such as ApplyMaxDamagePrefix.
                var hm = new HarmonyMethod(AccessTools.Method(typeof(ArtificerNanoSwarm), patchName));
                if (asPrefix)
                    harmony.Patch(original, prefix: hm);
                else
                    harmony.Patch(original, postfix: hm);
                Log(LogLevel.Info, "补丁已挂载：" + targetType.Name + "." + methodName + (asPrefix ? " <- " : " -> ") + patchName + "（" + SkillLabel + " · " + what + "）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, SkillLabel + "补丁失败（" + what + " 不会生效）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }


        // ================================================================
        // 改动 A 的 Harmony 补丁 —— prefix（改 BaseThrowBombState 实例的最大伤害倍率）
        // ================================================================

        /// <summary>
        /// 在 Fire 之前把纳米枪实例的最大伤害倍率改为 原值 × Multiplier()；原值取首次见到的那个值。
        /// 挂在基类 BaseThrowBombState 上，只动 ThrowIcebomb。
        /// 只在不一样时改 + 只记一次日志，不刷屏。
        /// </summary>
        public static void ApplyMaxDamagePrefix(BaseThrowBombState __instance)
        {
            // The prefix returns void, so Fire always runs afterwards. The catch keeps any failure
            // here from reaching Fire.
            try
            {
                if (!IsEnabled || __instance == null) return;
                if (!(__instance is ThrowIcebomb)) return;   // 只动纳米枪本人（绑的是基类、多挂一道保险）

                float cur = __instance.maxDamageCoefficient;
                // The base comes from the first ThrowIcebomb only, and every later instance is
                // compared against that stored value, so a change to the multiplier applies on the
                // next Fire. Example: base 12 with multiplier 1.25 gives a target of 15, and an
                // instance already at 15 is left untouched by the tolerance check.
                if (_baseMaxCoefficient <= 0f) _baseMaxCoefficient = cur;   // 首次见到的就是改动前的原值
                float target = _baseMaxCoefficient * Multiplier();
                if (Mathf.Abs(cur - target) < 0.0001f) return;               // 已经是目标值

                __instance.maxDamageCoefficient = target;
                if (!_damageLogged)
                {
                    _damageLogged = true;
                    Log(LogLevel.Info, SkillLabel + "：最大伤害倍率 " + (cur * 100f).ToString("0") + "% → " + (target * 100f).ToString("0") + "%（最小倍率不动，还是原版的 " + (__instance.minDamageCoefficient * 100f).ToString("0") + "%）");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, SkillLabel + "：改最大伤害倍率时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }


        // ================================================================
        // 改动 B 的 Harmony 补丁 —— OnHitEnemy 后缀（命中后上一层）
        // ================================================================

        /// <summary>
        /// 纳米枪打中敌人（服务器上）→ 再叠一层霜冻（buff 定义见 FrostBuffDef、运行期读时长/层数）。
        /// 只认"是纳米枪打的"：DamageInfo.inflictor 是它的射弹 + 伤害类型带 Freeze2s；
        /// 其余所有命中一律放过。
        /// </summary>
        public static void OnHitEnemyPostfix(object[] __args)
        {
            try
            {
                // Cheap checks run first and the server check and buff lookup run last, so the
                // reflection search in FrostBuffDef only starts on a qualifying hit on the server.
                if (!IsEnabled || !FrostEnabled()) return;   // FrostOnHit=false 时连 DamageInfo 解包都不该做
                // OnHitEnemy(DamageInfo, GameObject)
                if (__args == null || __args.Length < 2) return;

                DamageInfo damageInfo = null;
                GameObject victim = null;
                // Harmony's __args holds OnHitEnemy's arguments. They are picked by type, not by
                // position, and if two arguments share a type the later one wins.
                foreach (object arg in __args)
                {
                    if (arg is DamageInfo d) damageInfo = d;
                    else if (arg is GameObject g) victim = g;
                }
                if (damageInfo == null || victim == null) return;

                if (!IsNanoSwarmHit(damageInfo)) return;

                CharacterBody body = victim.GetComponent<CharacterBody>();
                if (body == null) return;
                // The buff is applied only where NetworkServer.active is true; on a client this
                // hit does nothing further.
                if (!NetworkServer.active) return;

                BuffDef frost = FrostBuffDef();
                if (frost == null) return;

                // Duration and stack count are reread from config on each hit; with the defaults,
                // each qualifying hit calls AddTimedBuff with 8 seconds and 3.
                body.AddTimedBuff(frost, FrostDuration(), FrostStacks());
                if (!_frostLogged)
                {
                    _frostLogged = true;
                    Log(LogLevel.Info, SkillLabel + "：命中已上霜冻 —— " + FrostDuration().ToString("0.#") + " 秒 / 最多 " + FrostStacks() + " 层，目标 " + victim.name);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, SkillLabel + "：上霜冻时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>本次命中是不是纳米枪打的（射弹对象名 + 冻结伤害类型）。</summary>
        private static bool IsNanoSwarmHit(DamageInfo damageInfo)
        {
            GameObject inflictor = damageInfo.inflictor;
            // GameObject Unity 重载的 == null 语义：inflictor 为 Unity 侧视角下的空对象（含已销毁）时返 true
            if (inflictor == null || string.IsNullOrEmpty(inflictor.name)) return false;

            string namePart = _projectileName == null ? "MageIceBombProjectile" : _projectileName.Value;
            if (string.IsNullOrEmpty(namePart)
                || inflictor.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            // Tests the inner damageType flags against the Freeze2s bit. Both the name match and
            // this bit are required, so a same-named object that hits without the flag is ignored.
            return (damageInfo.damageType.damageType & (DamageType)Freeze2sBit) != 0;
        }

        /// <summary>
        /// 取霜冻 buff：先按几个候选类名反射找 Frost 字段，找不到再按名字关键字在 BuffCatalog 里搜。
        /// 结果缓存；找不到返回 null（调用方照旧放过）。
        /// </summary>
        private static BuffDef FrostBuffDef()
        {
            if (_frostDefTried) return _frostDef;
            _frostDefTried = true;

            // Candidates are tried in order, and a + marks a nested type the way reflection type
            // names expect. The first holder whose static Frost field holds a non-null BuffDef
            // wins.
            string[] holders = new string[] { "RoR2.DLC2Content+Buffs", "RoR2.RoR2Content+Buffs", "DLC2Content+Buffs", "RoR2Content+Buffs", "RoR2.Buffs" };
            foreach (string holderName in holders)
            {
                Type holder = AccessTools.TypeByName(holderName);
                if (holder == null) continue;
                FieldInfo field = AccessTools.Field(holder, "Frost");
                if (field == null) continue;

                // A field that exists but currently holds null does not end the search; the next
                // candidate and then the catalog search are still tried.
                _frostDef = field.GetValue(null) as BuffDef;
                if (_frostDef != null)
                {
                    Log(LogLevel.Info, SkillLabel + "：已取到霜冻 buff（" + holderName + ".Frost = " + _frostDef.name + "）。");
                    return _frostDef;
                }
            }

            // 兜底：BuffCatalog.buffDefs 里按名字关键字找一个
            _frostDef = FindBuffByName("frost");
            if (_frostDef != null)
            {
                Log(LogLevel.Info, SkillLabel + "：从 BuffCatalog 里找到霜冻 buff（" + _frostDef.name + "）。");
                return _frostDef;
            }

            Log(LogLevel.Error, SkillLabel + "：拿不到霜冻 buff，上霜冻这一条不会生效。");
            return null;
        }

        /// <summary>在 BuffCatalog.buffDefs 里按名字关键字找第一个 BuffDef（保底用）。</summary>
        private static BuffDef FindBuffByName(string keyword)
        {
            // A missing buffDefs field, or a value that is not an array, returns null instead of
            // throwing.
            FieldInfo f = AccessTools.Field(typeof(BuffCatalog), "buffDefs");
            if (f == null) return null;
            Array arr = f.GetValue(null) as Array;
            if (arr == null) return null;
            foreach (object o in arr)
            {
                BuffDef d = o as BuffDef;
                if (d != null && !string.IsNullOrEmpty(d.name)
                    && d.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return d;
            }
            return null;
        }


        // ---------------- 工具 ----------------

        private static void Log(LogLevel level, string message)
        {
            // Null-conditional, so logging before Init silently does nothing.
            _log?.Log(level, message);
        }
    }
}
