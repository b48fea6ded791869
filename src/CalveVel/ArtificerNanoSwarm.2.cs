/*
 * Changes one Artificer bomb skill in two independent ways through Harmony. A prefix on
 * BaseThrowBombState.Fire raises maxDamageCoefficient on ThrowIcebomb states to a configured
 * multiple of the first value seen. A postfix on GlobalEventManager.OnHitEnemy adds a timed frost
 * buff to bodies hit by the matching projectile. Init must run before Patch and Summary so the
 * config entries exist, and every getter falls back to a built-in default while its entry is null.
 * The first coefficient seen and the resolved frost BuffDef are cached in static fields shared by
 * all calls.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.Mage.Weapon;

namespace CalveVel
{
    public static class ArtificerNanoSwarm
    {
        /// <summary>
        /// Config entries are bound in Init; until then they stay null and each accessor below
        /// returns its built-in default instead.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _maxDamageMultiplier;
        private static ConfigEntry<bool> _frostEnabled;
        private static ConfigEntry<float> _frostDuration;
        private static ConfigEntry<int> _frostStacks;
        /// <summary>
        /// Matched as a case-insensitive substring of the inflictor's object name in
        /// IsNanoSwarmHit; an empty value makes every hit fail that check.
        /// </summary>
        private static ConfigEntry<string> _projectileName;

        private static ManualLogSource _log;

        // ---------------------------------------------------------------- init
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("NanoSwarm", "Enabled", true,
                "是否启用「攻击纳米枪」（工匠的替代辅助技能·冰）的这两处改动。");
            _maxDamageMultiplier = cfg.Bind("NanoSwarm", "MaxDamageMultiplier", 1.25f,
                "充能拉满时的最大伤害倍率 = 原版值 × 这个倍率。\n" +
                "原版是 1200%，默认 1.25 → 1500%。填 1 = 保持原版。运行期读取。");
            _frostEnabled = cfg.Bind("NanoSwarm", "FrostOnHit", true,
                "命中敌人后再给一层霜冻。");
            _frostDuration = cfg.Bind("NanoSwarm", "FrostDuration", 5f,
                "霜冻持续多少秒。运行期读取。");
            _frostStacks = cfg.Bind("NanoSwarm", "FrostMaxStacks", 3,
                "霜冻最多叠几层（原版冰霜一发给 6 层 6 秒，这里默认 3 层 5 秒）。运行期读取。");
            _projectileName = cfg.Bind("NanoSwarm", "ProjectileName", "MageIceBombProjectile",
                "纳米枪射弹的对象名（认伤害来源用，不区分大小写）。");
        }

        /// <summary>
        /// Builds a suffix for the load message and returns an empty string when disabled. Before
        /// any throw has been seen, _baseMaxCoefficient is still -1, so the fixed text 1500 is
        /// shown instead of a computed value; with base 12 and multiplier 1.25 it shows 12 × 1.25 ×
        /// 100 = 1500.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return "";
            string text = " [攻击纳米枪:最大伤害 " + (_baseMaxCoefficient > 0f ? (_baseMaxCoefficient * Multiplier() * 100f).ToString("0") : "1500") + "%";
            if (FrostEnabled())
                text = text + " + 命中给 " + FrostDuration().ToString("0.#") + " 秒 " + FrostStacks() + " 层霜冻";
            return text + "]";
        }

        /// <summary>
        /// An unbound entry counts as enabled, so calls made before Init take the modified path.
        /// </summary>
        private static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private const string SkillLabel = "攻击纳米枪";
        /// <summary>
        /// Mask ANDed with the hit's damage-type flags in IsNanoSwarmHit; a hit qualifies only when
        /// this bit is set.
        /// </summary>
        private const int Freeze2sBit = 256;

        // ---------------------------------------------------------------- patching

        public static void Patch(Harmony harmony)
        {
            // Checked once at patch time: turning Enabled on later installs nothing without
            // re-patching, while turning it off later still takes effect because each hook
            // rechecks IsEnabled.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "攻击纳米枪：按配置保持原版，不挂任何补丁。");
                return;
            }

            // Fire gets a prefix so the coefficient is already changed when the original Fire body
            // runs; OnHitEnemy gets a postfix so frost is added after the game's own on-hit
            // handling.
            PatchOne(harmony, typeof(BaseThrowBombState), "Fire", "ApplyMaxDamagePrefix", "抬高最大伤害倍率", asPrefix: true);
            PatchOne(harmony, typeof(GlobalEventManager), "OnHitEnemy", "OnHitEnemyPostfix", "命中后上霜冻");
        }

        /// <summary>
        /// Looks up the target by name and the hook by patchName on this class. A missing target is
        /// logged as an error and skipped, and any exception while patching is caught, so one
        /// failed hook does not stop the other from being installed.
        /// </summary>
        private static void PatchOne(Harmony harmony, Type targetType, string methodName, string patchName, string what, bool asPrefix = false)
        {
            MethodInfo target = AccessTools.Method(targetType, methodName);
            if (target == null)
            {
                Log(LogLevel.Error, "攻击纳米枪：取不到 " + targetType.Name + "." + methodName + "，" + what + "不会生效。");
                return;
            }
            try
            {
                // The hook is resolved by name, so the strings passed from Patch must match the
                // method names in this class exactly.
                var hook = new HarmonyMethod(AccessTools.Method(typeof(ArtificerNanoSwarm), patchName));
                if (asPrefix) harmony.Patch(target, prefix: hook); else harmony.Patch(target, postfix: hook);
                Log(LogLevel.Info, "补丁已挂载：" + targetType.Name + "." + methodName + (asPrefix ? " <- " : " -> ") + patchName + "（攻击纳米枪 · " + what + "）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "攻击纳米枪补丁失败（" + what + " 不会生效）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- 抬最大伤害倍率

        // Prefix：把实例字段 maxDamageCoefficient 改了再放行（值没变就跳过写）。
        // base = 第一次看到的原版值，倍率 = 配置值。填 1 → 等于原版。
        private static float _baseMaxCoefficient = -1f;
        /// <summary>
        /// Set after the first change so the coefficient message is logged once per session, not on
        /// every throw.
        /// </summary>
        private static bool _damageLogged;

        /// <summary>
        /// Runs before every BaseThrowBombState.Fire but acts only on ThrowIcebomb instances. The
        /// field is set to base × Multiplier(): base 12 with multiplier 1.25 gives 15, while
        /// multiplier 1 gives 12 and the write is skipped. Because the base is cached once, later
        /// config changes rescale from the same base instead of compounding on already raised
        /// values.
        /// </summary>
        public static void ApplyMaxDamagePrefix(BaseThrowBombState __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null) return;
                if (!(__instance is ThrowIcebomb)) return; // 只改纳米枪

                float current = __instance.maxDamageCoefficient;
                // A non-positive first reading leaves the base unset, so the next throw tries
                // again to capture it.
                if (_baseMaxCoefficient <= 0f) _baseMaxCoefficient = current; // 第一次读到 = 原版值
                float wanted = _baseMaxCoefficient * Multiplier();
                // Skips the write when the field already holds the target, for example when the
                // multiplier is 1.
                if (Mathf.Abs(current - wanted) < 0.0001f) return;

                __instance.maxDamageCoefficient = wanted;
                if (!_damageLogged)
                {
                    _damageLogged = true;
                    Log(LogLevel.Info, "攻击纳米枪：最大伤害倍率 " + (current * 100f).ToString("0") + "% → " + (wanted * 100f).ToString("0") + "%（最小倍率不动，还是原版的 "
                        + (__instance.minDamageCoefficient * 100f).ToString("0") + "%）");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and swallowed so the original Fire still runs.
                Log(LogLevel.Warning, "攻击纳米枪：改最大伤害倍率时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Used both by the prefix and by Summary; the 1.25 fallback matches the config default.
        /// </summary>
        private static float Multiplier()
        {
            return _maxDamageMultiplier == null ? 1.25f : _maxDamageMultiplier.Value;
        }

        // ---------------------------------------------------------------- 命中后上霜冻

        private static bool FrostEnabled() { return _frostEnabled == null || _frostEnabled.Value; }
        private static float FrostDuration() { return _frostDuration == null ? 5f : _frostDuration.Value; }
        /// <summary>
        /// Clamped to at least 1 before being passed to AddTimedBuff, so a configured 0 or negative
        /// value still applies one stack.
        /// </summary>
        private static int FrostStacks() { int n = _frostStacks == null ? 3 : _frostStacks.Value; return n < 1 ? 1 : n; }

        /// <summary>
        /// Set after the first successful frost so that message is logged only once.
        /// </summary>
        private static bool _frostLogged;

        // 只在服务器上给 buff。
        public static void OnHitEnemyPostfix(object[] __args)
        {
            try
            {
                // Fewer than two arguments cannot carry both the DamageInfo and the victim object.
                if (!IsEnabled || !FrostEnabled() || __args == null || __args.Length < 2) return;

                DamageInfo info = null;
                GameObject victim = null;
                // Arguments are matched by type, not position, so the postfix does not depend on
                // the parameter order of OnHitEnemy; when several match, the last one wins.
                foreach (object arg in __args)
                {
                    if (arg is DamageInfo) info = (DamageInfo)arg;
                    else if (arg is GameObject) victim = (GameObject)arg;
                }
                if (info == null || victim == null) return;
                if (!IsNanoSwarmHit(info)) return;

                // Victims without a CharacterBody are skipped, as is any call where
                // NetworkServer.active is false.
                CharacterBody body = victim.GetComponent<CharacterBody>();
                if (body == null || !NetworkServer.active) return;
                // The lookup is cached after its first attempt, so a failed lookup disables frost
                // for the rest of the session.
                BuffDef frostDef = FrostBuffDef();
                if (frostDef == null) return;

                // 给的是 timed buff：到时自己掉。层数上限由 AddTimedBuff 的 count 说了算。
                body.AddTimedBuff(frostDef, FrostDuration(), FrostStacks());

                if (!_frostLogged)
                {
                    _frostLogged = true;
                    Log(LogLevel.Info, "攻击纳米枪：命中已上霜冻 —— " + FrostDuration().ToString("0.#") + " 秒 / 最多 " + FrostStacks() + " 层，目标 " + victim.name);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "攻击纳米枪：上霜冻时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 「是不是纳米枪的这一发」：射弹对象名 + DamageType 带冻结 2 秒位。
        private static bool IsNanoSwarmHit(DamageInfo damageInfo)
        {
            // Both tests must pass. The inflictor's name must contain the configured text; for
            // example, MageIceBombProjectile(Clone) contains the default text. The damage type
            // must also carry the freeze bit.
            GameObject projectile = damageInfo.inflictor;
            if (projectile == null || string.IsNullOrEmpty(projectile.name)) return false;

            string namePart = _projectileName != null ? _projectileName.Value : "MageIceBombProjectile";
            if (string.IsNullOrEmpty(namePart) || projectile.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0) return false;

            // The damage-type flags are cast to int before the bit test.
            return ((int)damageInfo.damageType.damageType & Freeze2sBit) != 0;
        }

        // 按名字取霜冻 buff（先 DLC2 再本体），取不到再从 BuffCatalog 里找；都取不到就不贴。
        private static bool _frostDefTried;
        private static BuffDef _frostDef;

        private static BuffDef FrostBuffDef()
        {
            // Resolution is attempted only once; after that the cached result, which may be null,
            // is returned without retrying.
            if (_frostDefTried) return _frostDef;
            _frostDefTried = true;
            // Candidate type names are tried in order, and the first one with a non-null static
            // Frost field wins; nested types use the + separator that type lookup expects.
            foreach (string typeName in new[] { "RoR2.DLC2Content+Buffs", "RoR2.RoR2Content+Buffs", "DLC2Content+Buffs", "RoR2Content+Buffs", "RoR2.Buffs" })
            {
                Type t = AccessTools.TypeByName(typeName);
                if (t == null) continue;
                FieldInfo f = AccessTools.Field(t, "Frost");
                if (f == null) continue;
                _frostDef = f.GetValue(null) as BuffDef;
                if (_frostDef != null)
                {
                    Log(LogLevel.Info, "攻击纳米枪：已取到霜冻 buff（" + typeName + ".Frost = " + _frostDef.name + "）。");
                    return _frostDef;
                }
            }
            // Reached only when none of the candidate types yielded a usable Frost field.
            _frostDef = FindBuffByName("frost");
            if (_frostDef != null)
            {
                Log(LogLevel.Info, "攻击纳米枪：从 BuffCatalog 里找到霜冻 buff（" + _frostDef.name + "）。");
                return _frostDef;
            }
            Log(LogLevel.Error, "攻击纳米枪：拿不到霜冻 buff，上霜冻这一条不会生效。");
            return null;
        }

        // 从 BuffCatalog.buffDefs 里按名字找（反射兜底）。名字大小写不敏感，只认第一个包含 keyword 的。
        private static BuffDef FindBuffByName(string keyword)
        {
            // Reads the static buffDefs field by reflection; if the field is missing or is not an
            // array, the search returns null and FrostBuffDef logs an error.
            FieldInfo f = AccessTools.Field(typeof(BuffCatalog), "buffDefs");
            if (f == null) return null;
            System.Array defs = f.GetValue(null) as System.Array;
            if (defs == null) return null;
            foreach (object raw in defs)
            {
                BuffDef d = raw as BuffDef;
                // Entries that are not BuffDef instances are skipped.
                if (d == null) continue;
                if (!string.IsNullOrEmpty(d.name) && d.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return d;
            }
            return null;
        }

        // ---------------------------------------------------------------- util

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped silently when Init has not yet supplied a logger.
            if (_log != null) _log.Log(level, message);
        }
    }
}
