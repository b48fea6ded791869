/*
 * Makes Engineer turrets' temporary barrier stop decaying and keeps it at a minimum level, and
 * registers a passive skill entry that describes this. Init binds config, registers the name and
 * description strings with LanguageAPI, and loads an icon from the plugin folder. Patch installs a
 * prefix on HealthComponent.GetBarrierDecayRate that returns zero for bodies IsEngineerTurret
 * accepts. Tick is called from outside. It writes the passive into the EngiBody prefab's
 * SkillLocator once BodyCatalog is available. On the server, every CheckInterval seconds, it also
 * raises each living turret's barrier to maxHealth × Percent%. The decay prefix and the top-up
 * share the same turret test, which uses the body name prefix and the owner's body prefab.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraRen
{
    /// <summary>
    /// 工程师被动：设防专家。
    ///
    ///  - 炮塔的临时屏障不再自然衰减：补丁让 HealthComponent.GetBarrierDecayRate 对工程师炮塔直接返回 0。
    ///  - 炮塔始终拥有少量屏障：临时屏障低于「生命上限 × BarrierPercent%」时补足。
    ///
    /// 被动本身写进 EngiBody prefab 的 SkillLocator.passiveSkill（名字、描述、图标），
    /// 图标优先用插件目录下的图片，找不到时借用泡泡护盾的图标。
    /// </summary>
    internal static class EngineerFortificationPassive
    {
        /// <summary>
        /// Used for the BodyCatalog lookup and as the name prefix that an owner must have in
        /// IsEngineerTurret.
        /// </summary>
        private const string EngineerBodyName = "EngiBody";

        /// <summary>
        /// The same tokens are registered with LanguageAPI and written into the passive slot, so
        /// they must stay identical.
        /// </summary>
        internal const string NameToken = "SPARKLE_ENGI_PASSIVE_FORTIFICATION_NAME";
        internal const string DescriptionToken = "SPARKLE_ENGI_PASSIVE_FORTIFICATION_DESCRIPTION";
        /// <summary>
        /// Looked up in the folder that holds the plugin assembly.
        /// </summary>
        private const string IconFileName = "engineerFortificationIcon.png";

        // 工程师 Utility（泡泡护盾）的名字 token；自己的图片没找到时借用它的图标。
        private const string BubbleShieldToken = "ENGI_UTILITY_NAME";

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _percent;
        private static ConfigEntry<float> _checkInterval;
        /// <summary>
        /// Set once the passive is written, or after a failure that is not worth retrying. This
        /// stops Tick from retrying.
        /// </summary>
        private static bool _prefabPatched;
        /// <summary>
        /// One-shot flag used only by the decay prefix's error log.
        /// </summary>
        private static bool _errorLogged;
        private static float _nextCheckTime;
        /// <summary>
        /// Counts logged top-up messages. After LogLimit (8) messages, top-ups continue without
        /// being logged.
        /// </summary>
        private static int _topUpCount;
        private const int LogLimit = 8;
        private const float DefaultMinimumBarrierPercent = 10f;
        private const float DefaultCheckInterval = 0.2f;

        /// <summary>
        /// The order matters: indexes 0 and 1 are accepted without a known owner. Inserting a name
        /// before them changes which turrets are accepted that way.
        /// </summary>
        private static readonly string[] TurretBodyNames =
        {
            "EngiTurretBody",
            "EngiWalkerTurretBody",
            "Turret1Body",
        };

        /// <summary>
        /// Stays null until LoadIcon succeeds. Icon then falls back to the bubble shield icon.
        /// </summary>
        private static Sprite _icon;

        /// <summary>
        /// Only work that does not need catalogs happens here. Prefab changes wait for Tick.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("被动.设防专家", "Enabled", true,
                "是否启用工程师被动「设防专家」：炮塔的临时屏障不再自然衰减，且低于生命值上限的一定比例时自动补充。"
                + "旧版「地雷引爆给屏障 + 嘲讽」已全部移除。");
            _percent = config.Bind("被动.设防专家", "BarrierPercent", DefaultMinimumBarrierPercent,
                "炮塔临时屏障低于「生命上限 × 这个百分比」时补到该值。10 = 10% 生命上限。");
            _checkInterval = config.Bind("被动.设防专家", "CheckInterval", DefaultCheckInterval,
                "检查并补足炮塔屏障的间隔（秒）。默认 0.2。");

            RegisterLanguage();
            LoadIcon();
        }

        internal static string Summary()
        {
            // Uses one decimal place at most, so 10 shows as "10" and 12.5 as "12.5".
            return Enabled
                ? " [被动:设防专家 屏障不衰减/最低" + Percent.ToString("0.#") + "%]"
                : "";
        }

        // 等 BodyCatalog 就绪后把被动写进 EngiBody prefab；服务端按间隔补足炮塔屏障。
        internal static void Tick()
        {
            if (!Enabled)
            {
                return;
            }
            // Runs on every machine until it is done, so clients also see the passive in the
            // prefab. Only the barrier top-up below is limited to the server.
            if (!_prefabPatched)
            {
                PatchPassiveSlot();
            }

            if (!NetworkServer.active || Time.time < _nextCheckTime)
            {
                return;
            }

            // Scheduled before the work, so the interval counts from the start of each pass.
            _nextCheckTime = Time.time + CheckInterval;
            MaintainTurretBarriers();
        }

        private static void PatchPassiveSlot()
        {
            try
            {
                // The catalog is not ready yet. Returning without setting the flag makes the next
                // Tick try again.
                if (!BodyCatalog.availability.available)
                {
                    return; // 内容目录还没就绪，下一轮再试
                }
                var body = BodyCatalog.FindBodyPrefab(EngineerBodyName);
                if (body == null)
                {
                    Log(LogLevel.Warning, "设防专家：BodyCatalog 里找不到 EngiBody，被动槽位未挂载。");
                    // Marked done so the warning is not repeated every frame.
                    _prefabPatched = true; // 找不到就别一直重试打日志了
                    return;
                }
                var locator = body.GetComponent<SkillLocator>();
                if (locator == null)
                {
                    Log(LogLevel.Error, "设防专家：EngiBody 上没有 SkillLocator，被动槽位未挂载。");
                    _prefabPatched = true;
                    return;
                }

                // Read here, after the catalogs are ready, so the SkillCatalog fallback has a
                // chance to find the bubble shield icon.
                var icon = Icon;
                // The passive is read, edited and assigned back to the locator. Clearing
                // keywordToken leaves the passive with no keyword entry.
                var passive = locator.passiveSkill;
                passive.enabled = true;
                passive.skillNameToken = NameToken;
                passive.skillDescriptionToken = DescriptionToken;
                passive.keywordToken = string.Empty;
                passive.icon = icon;
                locator.passiveSkill = passive;
                _prefabPatched = true;
                Log(LogLevel.Info, "设防专家：已为 EngiBody 启用被动槽位，图标" + (icon != null ? "已取到（" + icon.name + "）" : "没取到") + "。");
            }
            catch (Exception e)
            {
                // Exceptions also mark the work as done, so no retry happens.
                _prefabPatched = true;
                Log(LogLevel.Error, "设防专家：挂载被动槽位异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        // -------------------------------------------------------------
        // 炮塔临时屏障
        // -------------------------------------------------------------

        /// <summary>
        /// 挂载 HealthComponent.GetBarrierDecayRate 的前置补丁。
        /// 炮塔（EngiTurretBody / EngiWalkerTurretBody / Turret1Body）身上的临时屏障不衰减，
        /// 并由 <see cref="MaintainTurretBarriers"/> 持续补到阈值；其它角色走原版。
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Enabled)
            {
                Log(LogLevel.Info, "设防专家：按配置关闭。");
                return;
            }

            // Type.EmptyTypes selects the overload that takes no parameters.
            var decayMethod = AccessTools.Method(typeof(HealthComponent), "GetBarrierDecayRate", Type.EmptyTypes);
            if (decayMethod == null)
            {
                Log(LogLevel.Warning, "设防专家：取不到 HealthComponent.GetBarrierDecayRate，炮塔屏障仍会自然衰减。");
            }
            else
            {
                harmony.Patch(
                    decayMethod,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(EngineerFortificationPassive), nameof(BarrierDecayPrefix))));
                Log(LogLevel.Info, "补丁已挂载：HealthComponent.GetBarrierDecayRate <- BarrierDecayPrefix（工程师炮塔临时屏障不衰减）");
            }
        }

        /// <summary>
        /// 前置补丁：工程师炮塔的临时屏障衰减率为 0。
        /// 返回 false 仅在判定为炮塔时生效，其它角色走原版。
        /// </summary>
        private static bool BarrierDecayPrefix(HealthComponent __instance, ref float __result)
        {
            try
            {
                // Enabled is checked on every call, so turning the setting off at runtime restores
                // normal decay while the patch stays installed.
                if (!Enabled || __instance == null)
                {
                    return true;
                }
                var body = __instance.body;
                if (body == null || !IsEngineerTurret(body))
                {
                    return true;
                }

                // Returning false from a Harmony prefix skips the original method, so the caller
                // receives the 0 set here.
                __result = 0f;
                return false;
            }
            catch (Exception e)
            {
                // After an exception, the original method runs. Only the first exception is
                // logged.
                LogOnce("设防专家：屏障衰减补丁异常（已放行原版）—— " + e.GetType().Name + " " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// 补足工程师炮塔的临时屏障：屏障低于「生命上限 × Percent%」时用 HealthComponent.AddBarrier
        /// 补到该值。叠上不衰减补丁后就是「不衰减 + 低于阈值自动补足」。
        /// </summary>
        private static void MaintainTurretBarriers()
        {
            var bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
            {
                return;
            }

            // A Percent of 10 gives a fraction of 0.1.
            var fraction = Percent * 0.01f;
            var turretCount = 0;
            var toppedUp = 0;
            for (var i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (body == null || !IsEngineerTurret(body))
                {
                    continue;
                }
                // Counted before the alive check, so dead turrets still appear in the logged
                // total.
                turretCount++;

                var health = body.healthComponent;
                if (health == null || !health.alive)
                {
                    continue;
                }

                // Example: maxHealth 500 at 10% gives a target of 50. With a current barrier of
                // 20, AddBarrier receives 30.
                var target = body.maxHealth * fraction;
                // A Percent of 0 gives a target of 0, so nothing is added. Barrier already above
                // the target is left as it is.
                if (target <= 0f || health.barrier >= target)
                {
                    continue;
                }

                health.AddBarrier(target - health.barrier);
                toppedUp++;
            }

            // Logs at most once per pass, and only for the first LogLimit passes that topped up
            // any turret.
            if (toppedUp > 0 && _topUpCount < LogLimit)
            {
                _topUpCount++;
                Log(LogLevel.Info, "设防专家补足屏障 #" + _topUpCount + "：本次 " + toppedUp + " / " + turretCount + " 座炮塔低于 " + Percent.ToString("0.#") + "% 生命上限，已补到阈值（间隔 " + CheckInterval.ToString("0.##") + " 秒）。");
            }
        }

        private static bool IsEngineerTurret(CharacterBody body)
        {
            // GameObject name of the body. Prefix matching also accepts instance names with
            // suffixes, such as "(Clone)".
            var bodyName = body.name;
            if (string.IsNullOrEmpty(bodyName))
            {
                return false;
            }

            var trustedWithoutOwner = false;
            var recognized = false;
            for (var i = 0; i < TurretBodyNames.Length; i++)
            {
                if (bodyName.StartsWith(TurretBodyNames[i], StringComparison.Ordinal))
                {
                    recognized = true;
                    // True only for EngiTurretBody and EngiWalkerTurretBody. Turret1Body needs a
                    // known owner.
                    trustedWithoutOwner = i < 2;
                    break;
                }
            }
            if (!recognized)
            {
                return false;
            }

            // 优先看炮塔的归属：CharacterMaster 的 minionOwnership 或 Deployable 组件
            var owner = FindOwner(body);
            // A known owner decides the result, even for trusted names: the owner's body prefab
            // name must start with EngiBody.
            if (owner != null)
            {
                var ownerBody = owner.bodyPrefab;
                return ownerBody != null && ownerBody.name.StartsWith(EngineerBodyName, StringComparison.Ordinal);
            }

            // 兜底：没找到归属时按名字猜（EngiTurret/EngiWalkerTurret 是工程师专属，Turret1 太泛用）
            return trustedWithoutOwner;
        }

        // 先看 minionOwnership，取不到再退到 Deployable 组件上的归属。
        private static CharacterMaster FindOwner(CharacterBody body)
        {
            // The owner is taken from minionOwnership first, then from a Deployable component on
            // the body. Returns null if neither is available.
            var master = body.master;
            if (master != null && master.minionOwnership != null && master.minionOwnership.ownerMaster != null)
            {
                return master.minionOwnership.ownerMaster;
            }

            var deployable = body.GetComponent<Deployable>();
            return deployable == null ? null : deployable.ownerMaster;
        }

        // -------------------------------------------------------------
        // 资源
        // -------------------------------------------------------------

        private static void LoadIcon()
        {
            try
            {
                // Resolves the icon next to the plugin assembly's own file.
                var dir = Path.GetDirectoryName(typeof(EngineerFortificationPassive).Assembly.Location);
                var path = Path.Combine(dir, IconFileName);
                if (!File.Exists(path))
                {
                    Log(LogLevel.Warning, "设防专家：找不到图标文件 " + path + "，改用泡泡护盾图标。");
                    return;
                }

                var data = File.ReadAllBytes(path);
                // The 2×2 size is only a starting size. LoadImage replaces it with the decoded
                // image's dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data))
                {
                    Log(LogLevel.Warning, "设防专家：图标解码失败 " + path + "，改用泡泡护盾图标。");
                    return;
                }
                texture.wrapMode = TextureWrapMode.Clamp;

                // The sprite covers the whole texture, with a centered pivot and 100 pixels per
                // unit.
                _icon = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                _icon.name = "texSparkleEngiFortificationIcon";
                Log(LogLevel.Info, "设防专家：图标已加载 " + path + "（" + texture.width + "x" + texture.height + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "设防专家：加载图标异常 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static Sprite Icon
        {
            // When no file icon was loaded, each read searches SkillCatalog again.
            get { return _icon != null ? _icon : FindBubbleShieldIcon(); }
        }

        private static Sprite FindBubbleShieldIcon()
        {
            try
            {
                // Returns the icon of the first skill def with the Utility name token that has an
                // icon. Returns null if the catalog is not populated.
                var defs = SkillCatalog.allSkillDefs;
                if (defs == null)
                {
                    return null;
                }
                foreach (var def in defs)
                {
                    if (def != null && def.skillNameToken == BubbleShieldToken && def.icon != null)
                    {
                        return def.icon;
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "设防专家：找泡泡护盾图标异常 —— " + e.GetType().Name + " " + e.Message);
            }

            return null;
        }

        // -------------------------------------------------------------
        // 语言表（R2API.LanguageAPI；简体中文 + 英文）
        // -------------------------------------------------------------

        private static void RegisterLanguage()
        {
            try
            {
                // Each token is registered for both zh-CN and en. A failure is logged and the
                // passive then shows the raw tokens.
                LanguageAPI.Add(NameToken, "设防专家", "zh-CN");
                LanguageAPI.Add(NameToken, "Fortification Expert", "en");

                LanguageAPI.Add(DescriptionToken,
                    "炮台的<style=cIsHealing>临时屏障</style>不再自然衰减，且始终拥有少量屏障。",
                    "zh-CN");
                LanguageAPI.Add(DescriptionToken,
                    "Turrets' <style=cIsHealing>temporary barriers</style> no longer decay naturally, and they always retain a small amount of barrier.",
                    "en");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "设防专家：写语言表失败 —— " + e.GetType().Name + " " + e.Message);
            }
        }

        // -------------------------------------------------------------
        private static bool Enabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Percent
        {
            // Negative settings become 0, which turns off the top-up but not the decay prefix.
            get { return _percent == null ? DefaultMinimumBarrierPercent : Mathf.Max(0f, _percent.Value); }
        }

        private static float CheckInterval
        {
            // Floor of 0.01 seconds, so a zero or negative setting cannot run the top-up on every
            // frame.
            get { return _checkInterval == null ? DefaultCheckInterval : Mathf.Max(0.01f, _checkInterval.Value); }
        }

        // -------------------------------------------------------------
        // 日志
        // -------------------------------------------------------------

        private static void LogOnce(string message)
        {
            if (_errorLogged)
            {
                return;
            }
            _errorLogged = true;
            Log(LogLevel.Warning, message);
        }

        /// <summary>
        /// Writes nothing until Init has set the logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
