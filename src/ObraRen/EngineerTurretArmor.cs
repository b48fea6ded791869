/*
 * Raises the base armor of the stationary engineer turret body once per session. Tick polls each
 * frame until the body catalog is available, then writes the configured armor into the catalog
 * prefab's CharacterBody. It also patches turrets already in play, matched by name, and
 * recalculates their stats. A single _applied flag ends all further work, whether the change
 * succeeded, the prefab was missing or an exception was thrown.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace ObraRen
{
    // 「固定炮台」（默认热键 R，即 EngiTurretBody）的基础护甲默认是 0，
    // 小怪的远程持续输出很快就把它点掉了。
    // 这里给炮台配一个固定基础护甲（默认 30），完全独立于工程师（工程师本体的护甲不动）。
    //
    // 实现：prefab 级改值
    //   1. BodyCatalog 就绪后拿 EngiTurretBody 的 prefab，把 CharacterBody.baseArmor
    //      设成配置值（默认 30）；
    //   2. 额外把场上已经生成的炮台也一起改掉，免得要等它下次出生才生效。
    internal static class EngineerTurretArmor
    {
        private const string TurretBodyName = "EngiTurretBody";

        /// <summary>
        /// Used only for the before-and-after text in Summary; the log in Tick reports the prefab's
        /// actual previous value.
        /// </summary>
        private const float VanillaArmor = 0f;
        private const float DefaultArmor = 30f;

        private static ManualLogSource _log;
        private static ConfigEntry<float> _armor;

        /// <summary>
        /// _applied stops Tick for good; _errorLogged limits the warning from ApplyToExisting to a
        /// single message.
        /// </summary>
        private static bool _applied;
        private static bool _errorLogged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _armor = config.Bind("特殊技能.固定炮台", "BaseArmor", DefaultArmor,
                "固定炮台（默认 R）的基础护甲：原版是 0。改成 30 之后炮台能扛得住小怪的持续输出，不至于被远程杂兵几发点掉。");
        }

        // 报告尾巴当前参数。
        internal static string Summary()
        {
            // With default settings, the two numbers shown are 0 and 30.
            return " [固定炮台护甲 " + VanillaArmor.ToString("0") + " → " + Armor.ToString("0") + "]";
        }

        // 每帧轮询直到 BodyCatalog 就绪，只改一次。
        internal static void Tick()
        {
            if (_applied)
                return;

            try
            {
                // Until the catalog is ready, the prefab lookup is not attempted and the next
                // frame tries again.
                if (!BodyCatalog.availability.available)
                    return;

                GameObject prefab = BodyCatalog.FindBodyPrefab(TurretBodyName);
                if (prefab == null)
                {
                    Log(LogLevel.Warning, "固定炮台护甲：BodyCatalog 里找不到 EngiTurretBody，护甲未改动。");
                    // Marked as applied even on failure, so a missing body is reported once and
                    // never retried.
                    _applied = true;
                    return;
                }

                CharacterBody body = prefab.GetComponent<CharacterBody>();
                if (body == null)
                {
                    Log(LogLevel.Error, "固定炮台护甲：EngiTurretBody 上没有 CharacterBody。");
                    _applied = true;
                    return;
                }

                float previous = body.baseArmor;
                // Changing the prefab affects turrets spawned from it afterwards; ones already
                // alive are handled by ApplyToExisting.
                body.baseArmor = Armor;

                int existingCount = ApplyToExisting();

                _applied = true;
                Log(LogLevel.Info, "固定炮台护甲：" + previous.ToString("0") + " → " + Armor.ToString("0") + "（prefab 已改" + (existingCount > 0 ? "，并顺带把场上 " + existingCount + " 座已存在的炮台一起改了" : "") + "）。");
            }
            catch (System.Exception e)
            {
                _applied = true; // 失败也只试一次，不再刷日志。
                Log(LogLevel.Error, "固定炮台护甲：异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 场上现有的炮台也得补上，免得要等它下次出生才生效。
        private static int ApplyToExisting()
        {
            int applied = 0;
            try
            {
                System.Collections.Generic.IList<CharacterBody> list = CharacterBody.readOnlyInstancesList;
                if (list == null)
                    return 0;

                for (int i = 0; i < list.Count; i++)
                {
                    CharacterBody body = list[i];
                    if (body == null || body.name == null)
                        continue;

                    // 实例名可能是 "EngiTurretBody" 或带 "(Clone)" 后缀。
                    if (!body.name.StartsWith(TurretBodyName, System.StringComparison.Ordinal))
                        continue;

                    // Bodies that pass the ordinal prefix check get the new base armor.
                    // RecalculateStats is called so their live stats pick up the new base armor
                    // right away.
                    body.baseArmor = Armor;
                    body.RecalculateStats();
                    applied++;
                }
            }
            catch (System.Exception e)
            {
                LogOnce(LogLevel.Warning, "固定炮台护甲：改场上已有炮台时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }

            return applied;
        }

        /// <summary>
        /// Negative settings are clamped to 0; if Init has not run, the default of 30 is used.
        /// </summary>
        private static float Armor => _armor != null ? Mathf.Max(0f, _armor.Value) : DefaultArmor;

        private static void LogOnce(LogLevel level, string message)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
