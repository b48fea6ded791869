/*
 * Adds an engineer passive that reacts to mine detonations. On the server, every engineer turret
 * within a radius of the mine gets a barrier sized from its maximum health, and each buffed turret
 * then forces nearby enemies' AI to target it. Init binds config, registers the name and
 * description text, and loads the icon. Tick then runs each frame until the catalog is ready,
 * fills the engineer prefab's passive slot once, and stops. Patch installs a Harmony prefix on the
 * OnEnter of two detonate states looked up by name. Init should run before Patch, because without
 * it the properties fall back to their defaults and the feature counts as enabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraRen
{
    /// <summary>
    /// 工程师被动「设防专家」：地雷引爆时，给周围炮塔添加临时屏障并嘲讽敌人。
    /// </summary>
    internal static class EngineerFortificationPassive
    {
        /// <summary>
        /// Tick looks this name up in BodyCatalog to find the prefab whose passive slot gets
        /// filled.
        /// </summary>
        private const string EngineerBodyName = "EngiBody";

        /// <summary>
        /// Tick writes these tokens into the passive slot, and RegisterLanguage maps them to
        /// Chinese and English text.
        /// </summary>
        internal const string NameToken = "SPARKLE_ENGI_PASSIVE_FORTIFICATION_NAME";
        internal const string DescriptionToken = "SPARKLE_ENGI_PASSIVE_FORTIFICATION_DESCRIPTION";

        // 图标文件放在插件目录下。文件不存在则回退泡泡护盾图标。
        private const string IconFileName = "engineerFortificationIcon.png";
        /// <summary>
        /// FindBubbleShieldIcon compares this against each SkillDef.skillNameToken to borrow an
        /// icon when the PNG is missing or fails to decode.
        /// </summary>
        private const string BubbleShieldToken = "ENGI_UTILITY_NAME";

        // 只按 CharacterBody.name 识别这三个炮塔。
        private static readonly string[] TurretBodyNames = new string[]
        {
            "EngiTurretBody",
            "EngiWalkerTurretBody",
            "Turret1Body"
        };

        /// <summary>
        /// These defaults are used only while the config entries are null; once bound, the config
        /// value wins after being clamped to zero or more.
        /// </summary>
        private const float DefaultRadius = 40f;
        private const float DefaultPercent = 25f;   // 25% 最大生命值
        private const float DefaultTauntRadius = 40f;
        /// <summary>
        /// Only the first 5 hook calls get a per-call diagnostic line; the summary line after each
        /// server detonation is not limited.
        /// </summary>
        private const int DiagnosticCount = 5;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _percent;
        private static ConfigEntry<bool> _taunt;
        private static ConfigEntry<float> _tauntRadius;

        /// <summary>
        /// Works as a one-shot latch: it is set on success and on every failure path so Tick stops
        /// retrying. Only the case where the catalog is not yet available leaves it false.
        /// </summary>
        private static bool _prefabPatched;
        /// <summary>
        /// _detonateCount counts only server detonations that reached the turret loop, while
        /// _hookCount counts every hook call, client calls included.
        /// </summary>
        private static int _detonateCount;
        private static int _hookCount;
        /// <summary>
        /// PatchDetonate runs twice, so this keeps the missing-type warning to a single line even
        /// when both state types are absent.
        /// </summary>
        private static bool _missingTypeLogged;

        // ============ 图标 ============

        private static Sprite _icon;

        // ============ Init ============

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            // The logger is stored first so the Log calls inside RegisterLanguage and LoadIcon
            // below are not dropped.
            _log = log;

            _enabled = config.Bind("被动.设防专家", "Enabled", true,
                "是否启用工程师被动「设防专家」：地雷引爆时给周围炮塔临时屏障。");
            _radius = config.Bind("被动.设防专家", "Radius", DefaultRadius,
                "地雷引爆时，多远以内的炮塔能拿到屏障（米）。");
            _percent = config.Bind("被动.设防专家", "BarrierPercent", DefaultPercent,
                "给每个炮塔的屏障 = 它的生命值上限 × 这个百分比。25 = 25% 生命上限。");
            _taunt = config.Bind("被动.设防专家", "Taunt", true,
                "拿到屏障的炮台是否嘲讽附近的敌人：把敌人的当前目标强行改成这座炮台（照抄原版无人机球 DroneBallShootableController.PerformTaunt 的写法）。");
            _tauntRadius = config.Bind("被动.设防专家", "TauntRadius", DefaultTauntRadius,
                "每座炮台各自嘲讽多远以内的敌人（米）。以炮台自己为圆心，不是以地雷为圆心。");

            RegisterLanguage();
            LoadIcon();
        }

        internal static string Summary()
        {
            if (!Enabled)
            {
                // An empty string adds nothing to the combined startup line in EngineerModule.
                return string.Empty;
            }

            // With the defaults the result is " [被动:设防专家 40m / 25%屏障 / 嘲讽40m]"; the "0" format
            // rounds to whole numbers.
            string s = " [被动:设防专家 " + Radius.ToString("0") + "m / " + Percent.ToString("0") + "%屏障";
            if (TauntEnabled)
            {
                s += " / 嘲讽" + TauntRadius.ToString("0") + "m";
            }
            return s + "]";
        }

        // ============ Tick：挂被动槽位 ============

        internal static void Tick()
        {
            // If the feature is disabled, the prefab is never touched. After a success or a
            // failure, every later tick returns here at no cost.
            if (!Enabled || _prefabPatched)
            {
                return;
            }

            try
            {
                // This returns without setting the latch, so the attempt repeats on later ticks
                // until the catalog loads.
                if (!BodyCatalog.availability.available)
                {
                    return;
                }

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(EngineerBodyName);
                if (bodyPrefab == null)
                {
                    Log(LogLevel.Warning, "设防专家：BodyCatalog 里找不到 EngiBody，被动槽位未挂载。");
                    _prefabPatched = true;
                    return;
                }

                SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
                if (locator == null)
                {
                    Log(LogLevel.Error, "设防专家：EngiBody 上没有 SkillLocator，被动槽位未挂载。");
                    _prefabPatched = true;
                    return;
                }

                // This is null when neither the PNG nor the borrowed skill icon is available, and
                // the slot is then filled with a null icon.
                Sprite icon = Icon;
                // PassiveSkill is a struct, so the edits go into a copy that has to be written
                // back to the locator before they take effect.
                SkillLocator.PassiveSkill passive = locator.passiveSkill;
                passive.enabled = true;
                passive.skillNameToken = NameToken;
                passive.skillDescriptionToken = DescriptionToken;
                passive.keywordToken = string.Empty;
                passive.icon = icon;
                locator.passiveSkill = passive;
                _prefabPatched = true;

                Log(LogLevel.Info, "设防专家：已为 EngiBody 启用被动槽位，图标"
                    + (icon != null ? "已取到（" + icon.name + "）" : "没取到") + "。");
            }
            catch (Exception ex)
            {
                // Setting the latch here too keeps a throwing patch from being retried and logged
                // on every frame.
                _prefabPatched = true;
                Log(LogLevel.Error, "设防专家：挂载被动槽位异常 —— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ============ Patch：地雷引爆钩子 ============

        internal static void Patch(Harmony harmony)
        {
            // This is checked only once, at patch time. DetonatePrefix also checks Enabled, so
            // changing the config later still turns the effect off.
            if (!Enabled)
            {
                Log(LogLevel.Info, "设防专家：按配置关闭。");
                return;
            }

            // Both state types come from static fields resolved by full type name; either can be
            // null, and PatchDetonate then skips it.
            PatchDetonate(harmony, MineDetonateType, "压力地雷");
            PatchDetonate(harmony, SpiderMineDetonateType, "蜘蛛地雷");
        }

        private static void PatchDetonate(Harmony harmony, Type stateType, string label)
        {
            if (stateType == null)
            {
                if (!_missingTypeLogged)
                {
                    _missingTypeLogged = true;
                    Log(LogLevel.Warning, "设防专家：取不到地雷引爆状态类，屏障不会触发。");
                }
                return;
            }

            MethodInfo onEnter = AccessTools.Method(stateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "设防专家：取不到 " + stateType.Name + ".OnEnter，" + label + "引爆不会给屏障。");
                return;
            }

            // A prefix runs before the game's OnEnter, and Harmony passes the state object as
            // __instance. It is typed as the EntityState base so one prefix serves both mine
            // kinds.
            harmony.Patch(onEnter,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(EngineerFortificationPassive), nameof(DetonatePrefix))));
            Log(LogLevel.Info, "补丁已挂载：" + stateType.Name + ".OnEnter <- DetonatePrefix（" + label
                + "引爆给周围炮塔 " + Percent.ToString("0") + "% 屏障）");
        }

        // 引爆状态 OnEnter 前：给半径内的炮塔加屏障，并让它们嘲讽附近的敌人。
        // 不改引爆伤害、不动原效果。
        private static void DetonatePrefix(EntityStates.EntityState __instance)
        {
            // The whole body is wrapped so an exception here can never abort the game's own
            // OnEnter.
            try
            {
                if (!Enabled)
                {
                    return;
                }

                if (__instance == null)
                {
                    Log(LogLevel.Warning, "设防专家：引爆钩子拿到的 state 是空的（实例类型对不上？）");
                    return;
                }

                // The hook fires on clients too. They are counted and logged, but only the server
                // changes barriers and targets.
                bool authority = NetworkServer.active;
                _hookCount++;
                if (_hookCount <= DiagnosticCount)
                {
                    Log(LogLevel.Info, "设防专家钩子 #" + _hookCount + "："
                        + __instance.GetType().Name + " 引爆被拦到（服务器=" + authority
                        + "，累计 " + _hookCount + " 次）。");
                }

                // 只在服务器上加屏障。
                if (!authority)
                {
                    return;
                }

                EntityStateMachine machine = __instance.outer;
                if (machine == null)
                {
                    return;
                }
                // The mine's state machine sits on the mine object, so its position is the centre
                // of the barrier sphere.
                Vector3 origin = machine.transform.position;

                float radius = Radius;
                // Comparing squared distances avoids a square root per turret; for a 40 m radius
                // the threshold is 1600.
                float radiusSqr = radius * radius;
                // For example, Percent 25 gives 0.25, so a turret with 800 max health gets a 200
                // barrier. Percent 0 gives 0, and every turret is skipped below.
                float fraction = Percent * 0.01f;   // 配置是百分数（25），计算用系数 0.25

                IList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null)
                {
                    return;
                }

                int buffed = 0;
                int turretsSeen = 0;
                int taunted = 0;
                // This scans every body in the scene. Turrets are picked by name alone, with no
                // check on team or owner, so turretsSeen counts all engineer turrets on the map.
                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody body = bodies[i];
                    if (body == null || !IsTurret(body))
                    {
                        continue;
                    }
                    turretsSeen++;

                    // Distance is measured from the turret's corePosition, not its transform
                    // origin.
                    if ((body.corePosition - origin).sqrMagnitude > radiusSqr)
                    {
                        continue;
                    }

                    HealthComponent health = body.healthComponent;
                    if (health == null || !health.alive)
                    {
                        continue;
                    }

                    float amount = body.maxHealth * fraction;
                    if (amount <= 0f)
                    {
                        continue;
                    }

                    // Only turrets that actually received a barrier go on to taunt.
                    health.AddBarrier(amount);
                    buffed++;
                    if (TauntEnabled)
                    {
                        // An enemy near several turrets is reassigned by each one in turn and
                        // counted again each time, so it ends up targeting the last buffed turret
                        // in list order.
                        taunted += TauntAround(body);
                    }
                }

                _detonateCount++;
                Log(LogLevel.Info, "设防专家引爆 #" + _detonateCount
                    + "（" + __instance.GetType().Name + "）：半径 " + radius.ToString("0")
                    + "m 内命中 " + buffed + " / 场上 " + turretsSeen + " 座炮塔，各加 "
                    + fraction.ToString("0.##") + "×生命上限的屏障"
                    + (TauntEnabled ? "；共嘲讽 " + taunted + " 名敌人" : "") + "。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "设防专家：处理地雷引爆异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ============ 嘲讽（照抄原版无人机球 DroneBallShootableController.PerformTaunt） ============

        private static int TauntAround(CharacterBody turret)
        {
            // These guards repeat the caller's checks so the method also stands on its own.
            if (!TauntEnabled || turret == null)
            {
                return 0;
            }

            TeamComponent team = turret.teamComponent;
            if (team == null)
            {
                return 0;
            }

            float range = TauntRadius;
            // A taunt radius configured as zero or negative is clamped to 0 and turns taunting off
            // while the barrier still applies.
            if (range <= 0f)
            {
                return 0;
            }

            // The search looks for precise entity hurtboxes in a sphere around the turret's core.
            SphereSearch search = new SphereSearch
            {
                radius = range,
                origin = turret.corePosition,
                mask = LayerIndex.entityPrecise.mask
            };
            search.RefreshCandidates();
            // Collapsing to one hurtbox per entity means each enemy is counted at most once per
            // turret.
            search.FilterCandidatesByDistinctHurtBoxEntities();
            // Only hurtboxes on teams hostile to the turret's team are kept.
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team.teamIndex));
            HurtBox[] hurtBoxes = search.GetHurtBoxes();

            if (hurtBoxes == null || hurtBoxes.Length == 0)
            {
                return 0;
            }

            GameObject taunter = turret.gameObject;
            int count = 0;
            for (int i = 0; i < hurtBoxes.Length; i++)
            {
                HurtBox hurtBox = hurtBoxes[i];
                if (hurtBox == null || hurtBox.healthComponent == null)
                {
                    continue;
                }

                CharacterBody target = hurtBox.healthComponent.body;
                if (target == null || target == turret)
                {
                    continue;
                }

                CharacterMaster master = target.master;
                if (master == null)
                {
                    continue;
                }

                // Only the first AI component on the enemy's master is redirected; masters without
                // AI, such as player-controlled ones, are skipped.
                IList<RoR2.CharacterAI.BaseAI> ais = master.AiComponents;
                if (ais == null || ais.Count == 0 || ais[0] == null)
                {
                    continue;
                }

                // 原版写法（DroneBallShootableController.PerformTaunt）：
                // 不经过 HP 索敌框，直接把敌人当前目标设成这座炮台。
                ais[0].currentEnemy.gameObject = taunter;
                count++;
            }

            return count;
        }

        // ============ 识别 ============

        private static bool IsTurret(CharacterBody body)
        {
            // Unity names spawned instances with a "(Clone)" suffix, which is why the check below
            // uses StartsWith rather than equality.
            string name = body.name;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            for (int i = 0; i < TurretBodyNames.Length; i++)
            {
                if (name.StartsWith(TurretBodyNames[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Both types are resolved by full name when the class is initialized, and each is null if
        /// no such type is loaded.
        /// </summary>
        private static readonly Type MineDetonateType =
            AccessTools.TypeByName("EntityStates.Engi.Mine.Detonate");
        private static readonly Type SpiderMineDetonateType =
            AccessTools.TypeByName("EntityStates.Engi.SpiderMine.Detonate");

        // ============ 图标 / 语言 ============

        private static void LoadIcon()
        {
            try
            {
                // The icon is expected in the same folder as the plugin DLL.
                string dir = System.IO.Path.GetDirectoryName(typeof(EngineerFortificationPassive).Assembly.Location);
                string path = System.IO.Path.Combine(dir, IconFileName);
                if (!System.IO.File.Exists(path))
                {
                    Log(LogLevel.Warning, "设防专家：找不到图标文件 " + path + "，改用泡泡护盾图标。");
                    return;
                }

                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // decoded image. Mipmaps are off.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    Log(LogLevel.Warning, "设防专家：图标解码失败 " + path + "，改用泡泡护盾图标。");
                    return;
                }

                // Clamp keeps edge pixels from wrapping onto the opposite side when the sprite is
                // sampled.
                tex.wrapMode = TextureWrapMode.Clamp;
                // The sprite uses the whole texture, a centred pivot and 100 pixels per unit.
                _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                _icon.name = "texSparkleEngiFortificationIcon";
                Log(LogLevel.Info, "设防专家：图标已加载 " + path
                    + "（" + tex.width + "x" + tex.height + "）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "设防专家：加载图标异常 —— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static Sprite Icon
        {
            // The fallback is not cached, so each read scans the skill catalog again while _icon
            // is null. Tick reads it only once.
            get { return _icon != null ? _icon : FindBubbleShieldIcon(); }
        }

        private static Sprite FindBubbleShieldIcon()
        {
            try
            {
                IEnumerable<RoR2.Skills.SkillDef> defs = RoR2.Skills.SkillCatalog.allSkillDefs;
                if (defs == null)
                {
                    return null;
                }
                foreach (RoR2.Skills.SkillDef def in defs)
                {
                    // The first skill definition with the matching token and a non-null icon wins.
                    if (def != null && def.skillNameToken == BubbleShieldToken && def.icon != null)
                    {
                        return def.icon;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "设防专家：找泡泡护盾图标异常 —— " + ex.GetType().Name + " " + ex.Message);
            }
            return null;
        }

        private static void RegisterLanguage()
        {
            try
            {
                // Both tokens get zh-CN and en strings. A failure is logged, and the slot then
                // shows raw tokens.
                LanguageAPI.Add(NameToken, "设防专家", "zh-CN");
                LanguageAPI.Add(NameToken, "Fortification Expert", "en");
                LanguageAPI.Add(DescriptionToken,
                    "地雷引爆时，给予周围炮塔<style=cIsHealing>临时屏障</style>，并使其<style=cIsHealth>嘲讽</style>附近的敌人。",
                    "zh-CN");
                LanguageAPI.Add(DescriptionToken,
                    "When a mine detonates, grant nearby turrets a <style=cIsHealing>temporary barrier</style> and make them <style=cIsHealth>taunt</style> nearby enemies.",
                    "en");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "设防专家：写语言表失败 —— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// While Init has not run, these return the defaults. Negative config values are clamped to
        /// 0, so a radius of 0 buffs only turrets exactly at the mine.
        /// </summary>
        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        private static float Radius { get { return _radius == null ? DefaultRadius : Mathf.Max(0f, _radius.Value); } }
        private static float Percent { get { return _percent == null ? DefaultPercent : Mathf.Max(0f, _percent.Value); } }
        private static bool TauntEnabled { get { return _taunt == null || _taunt.Value; } }
        private static float TauntRadius { get { return _tauntRadius == null ? DefaultTauntRadius : Mathf.Max(0f, _tauntRadius.Value); } }

        private static void Log(LogLevel level, string message)
        {
            // Messages sent before Init stores a logger are dropped silently.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
