/*
 * Gives bodies whose name starts with "HuntressBody" an attack speed and crit chance bonus that
 * grows with their level, and shows it as a passive slot on that body's prefab. Init must run
 * first, because every other method reads _log and the bound config entries. LoadIcon should run
 * before TryPatchPrefab so that the sprite exists when it is copied into the passive.
 * TryPatchPrefab can be called repeatedly and only does its work once the body catalog is
 * available. RegisterStatHook adds the bonus on each stat recalculation, and
 * RefreshOnPlayerLevelChange forces a recalculation when a matching body's level has moved.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Huntress.HuntressWeapon;
using R2API;
using RoR2;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BrareVex
{
    /// <summary>
    /// 给女猎人加一个新的被动技能「老练」：
    /// 攻击速度和暴击几率，都随玩家当前等级同步增加。
    /// </summary>
    internal static class HuntressSeasonedPassive
    {
        /// <summary>
        /// Language tokens that TryPatchPrefab copies into the passive slot.
        /// </summary>
        internal const string PassiveNameToken = "HUNTRESS_PASSIVE_NAME";
        internal const string PassiveDescriptionToken = "HUNTRESS_PASSIVE_DESCRIPTION";

        /// <summary>
        /// Used both for the catalog lookup and as a prefix in IsHuntress, so instantiated bodies
        /// whose names carry a suffix still match.
        /// </summary>
        private const string HuntressBodyName = "HuntressBody";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _basePercent;
        private static ConfigEntry<float> _percentPerLevel;

        /// <summary>被动图标。</summary>
        private static Sprite _icon;

        /// <summary>
        /// Set once patching succeeds or fails after the catalog is available. It stays false while
        /// the catalog is unavailable, so later calls retry.
        /// </summary>
        private static bool _prefabPatched;
        /// <summary>
        /// Limits the level-change log line to the first time any body is recalculated.
        /// </summary>
        private static bool _loggedRecalcOnce;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Passive.老练", "Enabled", true,
                "是否启用女猎人被动「老练」(攻击速度与暴击几率随玩家等级提升)。");
            // With the defaults, a body at level 1 gets (1 + 4) x 1 = 5%.
            _basePercent = config.Bind("Passive.老练", "BasePercent", 4.0f,
                "额外的等级加成。最终提供的百分比 = (玩家等级 + BasePercent) x PercentPerLevel。"
                + "4 = 玩家等级 1 时提供 5%，等级 21 时提供 25%。");
            _percentPerLevel = config.Bind("Passive.老练", "PercentPerLevel", 1.0f,
                "每一级玩家等级提供的攻击速度与暴击几率(%)。1 = 每一级 +1% 攻速和 +1% 暴击几率。");
        }

        /// <summary>
        /// 从插件目录读取被动图标 huntressPassiveIcon.png，
        /// 交给 ImageConversion.LoadImage 解码，然后用 Sprite.Create 包装成 Sprite。
        /// </summary>
        internal static void LoadIcon()
        {
            try
            {
                // The icon is looked up in the directory of this plugin's assembly.
                string pluginDir = Path.GetDirectoryName(typeof(HuntressSeasonedPassive).Assembly.Location);
                string path = Path.Combine(pluginDir, "huntressPassiveIcon.png");
                if (!File.Exists(path))
                {
                    _log.LogWarning("找不到被动图标文件: " + path);
                    return;
                }
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    _log.LogWarning("被动图标解码失败: " + path);
                    return;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                // Pivot at the centre, 100 pixels per unit, covering the whole texture.
                _icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                      new Vector2(0.5f, 0.5f), 100f);
                _icon.name = "texSparkleHuntressSeasonedIcon";
                _log.LogInfo("被动图标已加载: " + path + " (" + tex.width + "x" + tex.height + ")");
            }
            catch (Exception ex)
            {
                _log.LogError("加载被动图标异常: " + ex);
            }
        }

        /// <summary>
        /// 给 HuntressBody 的 SkillLocator 启用被动槽位，填上名称、描述和图标。
        /// 必须延迟到 BodyCatalog 可用后才能做。
        /// </summary>
        internal static void TryPatchPrefab()
        {
            if (_prefabPatched)
            {
                return;
            }
            try
            {
                // Returns without setting _prefabPatched, so a later call can try again once the
                // catalog is ready.
                if (!BodyCatalog.availability.available)
                {
                    return;
                }
                GameObject body = BodyCatalog.FindBodyPrefab(HuntressBodyName);
                if (body == null)
                {
                    _log.LogWarning("BodyCatalog 里找不到 HuntressBody，被动槽位未挂载。");
                    _prefabPatched = true;
                    return;
                }
                SkillLocator locator = body.GetComponent<SkillLocator>();
                if (locator == null)
                {
                    _log.LogError("HuntressBody 上没有 SkillLocator，被动槽位未挂载。");
                    _prefabPatched = true;
                    return;
                }
                // PassiveSkill is a struct, so this edits a copy, and the assignment below has to write it
                // back or nothing on the locator changes.
                SkillLocator.PassiveSkill passive = locator.passiveSkill;
                passive.enabled = true;
                passive.skillNameToken = PassiveNameToken;
                passive.skillDescriptionToken = PassiveDescriptionToken;
                passive.keywordToken = string.Empty;
                // _icon is null if LoadIcon failed or has not run; the passive is then enabled
                // without an icon.
                passive.icon = _icon;
                locator.passiveSkill = passive;
                _prefabPatched = true;
                _log.LogInfo("已为 HuntressBody 启用被动「老练」 icon=" + (_icon != null));
            }
            catch (Exception ex)
            {
                // A failure also marks the prefab as patched, so the failing attempt is not
                // repeated on every call.
                _prefabPatched = true;
                _log.LogError("挂载被动槽位异常: " + ex);
            }
        }

        /// <summary>
        /// 用 R2API 的 RecalculateStatsAPI.GetStatCoefficients，
        /// 在每个 CharacterBody 每次重算属性时把加成加进去。
        /// </summary>
        internal static void RegisterStatHook()
        {
            // Should be called once; each extra subscription would add the bonus again.
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            _log.LogInfo("RecalculateStatsAPI.GetStatCoefficients 钩子已注册。");
        }

        /// <summary>
        /// Adds the bonus to every matching body during stat recalculation. Example with defaults
        /// at level 10: (10 + 4) x 1 = 14, so attackSpeedMultAdd grows by 0.14 while critAdd grows
        /// by 14, since crit is counted in percentage points.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!_enabled.Value || body == null)
            {
                return;
            }
            if (!IsHuntress(body))
            {
                return;
            }
            float level = body.level;
            // Bodies with a level of zero or less get no bonus.
            if (level <= 0f)
            {
                return;
            }
            // (等级 + 基础%) x 每级% ，单位直接按「%」理解
            float percent = (level + _basePercent.Value) * _percentPerLevel.Value;
            args.attackSpeedMultAdd += percent * 0.01f;
            args.critAdd += percent;
        }

        /// <summary>
        /// 按 CharacterBody 缓存「上一次重算属性时的等级」。
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> _lastLevels =
            new ConditionalWeakTable<CharacterBody, StrongBox<float>>();

        /// <summary>
        /// 女猎人的等级变化时强制 CharacterBody.RecalculateStats，让加成跟上新等级。
        /// </summary>
        internal static void RefreshOnPlayerLevelChange()
        {
            // 尽早退出，不要在没有任何身体时浪费时间扫描身体列表。
            if (CharacterBody.readOnlyInstancesList.Count == 0)
            {
                return;
            }

            // Holds the level of the last matching body seen; it is only used for the log line.
            int recalculatedBodies = 0;
            float observedLevel = 0f;

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!IsHuntress(body))
                {
                    continue;
                }

                // A new entry starts with Value 0, so the first time a body at level 1 or higher
                // is seen it is recalculated. Entries are dropped along with their bodies.
                var lastLevelBox = _lastLevels.GetOrCreateValue(body);
                float level = body.level;
                observedLevel = level;

                // Levels are compared with a 0.001 tolerance rather than exact float equality.
                if (Math.Abs(level - lastLevelBox.Value) < 0.001f)
                {
                    continue;
                }
                // The new level is stored before recalculating, so the next poll does not trigger
                // the same body again.
                lastLevelBox.Value = level;
                body.RecalculateStats();
                recalculatedBodies++;
            }

            if (!_loggedRecalcOnce && recalculatedBodies > 0)
            {
                _loggedRecalcOnce = true;
                // Same formula as OnGetStatCoefficients, applied to the last observed level.
                float percent = (observedLevel + _basePercent.Value) * _percentPerLevel.Value;
                _log.LogInfo("玩家等级 " + observedLevel + " -> 女猎人「老练」攻速/暴击 +" + percent
                    + "% (重算了 " + recalculatedBodies + " 个女猎人)。");
            }
        }

        /// <summary>
        /// Matches by name prefix only; a null body or an empty name is not a match.
        /// </summary>
        internal static bool IsHuntress(CharacterBody body)
        {
            if (body == null)
            {
                return false;
            }
            string name = body.name;
            return !string.IsNullOrEmpty(name) && name.StartsWith(HuntressBodyName, StringComparison.Ordinal);
        }
    }
}
