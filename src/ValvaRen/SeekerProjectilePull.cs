/*
 * Makes the projectile fired by the EntityStates.Seeker.UnseenHand state pull enemies toward
 * itself while it flies. Init binds the config entries and must run before Patch, because
 * IsEnabled reads false while the entries are null. Patch resolves PullNearby and RadialForce
 * members by reflection and adds OnEnterPostfix to UnseenHand.OnEnter. Each time that state
 * starts, the postfix hands the state's static fist projectile prefab to Apply, which edits each
 * prefab once: it sets up and then disables a PullNearby, and configures a RadialForce. The
 * RadialForce's radius and force come from values LookupSource reads once from the band black hole
 * prefab, with config entries and constants as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace ValvaRen
{
    public static class SeekerProjectilePull
    {
        private const string Section = "Seeker";

        /// <summary>
        /// Resolved by name when the class is first used; each is null if no loaded type has that
        /// name, and Patch and EnsureRadialForceOn check for that before using them.
        /// </summary>
        private static readonly Type PullNearbyType = AccessTools.TypeByName("RoR2.PullNearby");
        private static readonly Type RadialForceType = AccessTools.TypeByName("RoR2.RadialForce");
        private static readonly Type UnseenHandType = AccessTools.TypeByName("EntityStates.Seeker.UnseenHand");

        // RadialForce 的字段 / 属性，反射读写。
        private static FieldInfo _rfRadiusField;
        private static FieldInfo _rfDampingField;
        private static FieldInfo _rfForceField;
        private static FieldInfo _rfEdgeField;
        private static FieldInfo _rfAlwaysField;
        private static FieldInfo _rfOffsetField;
        /// <summary>
        /// _rfTransformProp also marks whether ResolveRadialForceMembers has run:
        /// EnsureRadialForceOn resolves the members itself while it is still null.
        /// </summary>
        private static PropertyInfo _rfTeamProp;
        private static PropertyInfo _rfTransformProp;

        // PullNearby 的私有字段，反射读写。
        private static FieldInfo _pullRadiusField;
        private static FieldInfo _pullDurationField;
        private static FieldInfo _pullCurveField;
        private static FieldInfo _pullOnStartField;
        private static FieldInfo _pullMaxCountField;
        /// <summary>
        /// Apply fills the victim list with a fresh empty list when it adds a PullNearby;
        /// PullRefresher uses the pulling flag and InitializePull to restart a pull.
        /// </summary>
        private static FieldInfo _pullVictimListField;
        private static FieldInfo _pullPullingField;
        private static MethodInfo _pullInitializeMethod;

        private static BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Every ConfigEntry stays null until Init; the getters below treat a null entry as off
        /// (IsEnabled) or as the matching default constant (Radius, Duration, Strength,
        /// StrengthScale).
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _copyBand;
        private static ConfigEntry<bool> _applyToPalmBlast;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<float> _strength;
        private static ConfigEntry<float> _strengthScale;
        private static ConfigEntry<float> _refreshInterval;

        // 复制自奇点手环黑洞预制体的数值（LookupSource 里只查一次，失败就保持 null/0）
        private static AnimationCurve _sourceCurve;
        private static float _sourceRadius;
        private static float _sourceDuration;
        private static int _sourceMaxCount;
        private static float _sourceForce;
        /// <summary>
        /// Set at the start of LookupSource, so the search runs at most once even when it fails.
        /// Copied values then stay 0 and the getters ignore them, because they only accept a radius
        /// or duration above 0 and a force below 0.
        /// </summary>
        private static bool _sourceLookedUp;
        private static string _copiedFrom = "";
        /// <summary>
        /// Prefabs Apply has already edited; each prefab is changed only on the first OnEnter that
        /// reaches it and left alone afterwards.
        /// </summary>
        private static readonly HashSet<GameObject> _done = new HashSet<GameObject>();

        private const string BandPath = "Prefabs/Projectiles/ElementalRingVoidBlackHole";

        // 配置里的兜底值（复制不到奇点手环数据时才用到）
        private const float DefaultRadius = 15f;
        private const float DefaultDuration = 5f;
        private const float DefaultStrength = 60f;
        /// <summary>
        /// Multiplies ForceMagnitude on top of StrengthScale: with nothing copied and default
        /// config the force is -60 × 25 × 1 × 6 = -9000.
        /// </summary>
        private const float StrengthMultiplier = 6f;

        public static bool IsEnabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        private static bool ApplyToPalmBlast()
        {
            return _applyToPalmBlast != null && _applyToPalmBlast.Value;
        }

        /// <summary>
        /// Binds every entry under the Seeker section. Getters read each entry's Value on every
        /// call, so only the values LookupSource copies are cached.
        /// </summary>
        public static void Init(ConfigFile cfg, BepInEx.Logging.ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "SeekerPullEnabled", true,
                "是否让「隐秘之手」和「爆裂掌」的射弹在飞行途中持续吸引敌人。");
            _applyToPalmBlast = cfg.Bind(Section, "SeekerPullApplyToPalmBlast", false,
                "「爆裂掌」的射弹是否也带这个吸引效果。「隐秘之手」始终带。");
            _copyBand = cfg.Bind(Section, "SeekerPullCopySingularityBand", true,
                "是否复制「奇点手环」（DLC1 虚空物品）黑洞的吸引半径 / 时长 / 拉力曲线。开启后下面两个数值项只作为复制失败时的兜底。");
            _radius = cfg.Bind(Section, "SeekerPullRadius", DefaultRadius,
                "射弹的吸引半径（米）。奇点手环是 15 米。");
            _duration = cfg.Bind(Section, "SeekerPullDuration", DefaultDuration,
                "射弹的吸引持续时长（秒）。奇点手环是 5 秒。");
            _strength = cfg.Bind(Section, "SeekerPullStrength", DefaultStrength,
                "只有在复制不到奇点手环的拉力曲线时才用这个固定拉力。");
            _strengthScale = cfg.Bind(Section, "SeekerPullStrengthScale", 1f,
                "吸引力度的总倍率，直接乘在拉力曲线上。1 = 和奇点手环一样。");
            _refreshInterval = cfg.Bind(Section, "SeekerPullRefreshInterval", 0.2f,
                "射弹飞行途中每隔多少秒重新圈定一次 15 米内的敌人（射弹会移动，原版黑洞不动所以只圈一次）。设 0 = 只在发射瞬间圈一次。");
        }

        public static void Patch(Harmony harmony)
        {
            // Nothing is patched when the feature is off or either reflected type is missing, so
            // later OnEnter calls run unchanged.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "射弹吸引：按配置不开启。");
                return;
            }
            if (PullNearbyType == null)
            {
                Log(LogLevel.Error, "射弹吸引补丁失败：取不到 RoR2.PullNearby 类型。");
                return;
            }
            if (RadialForceType == null)
            {
                Log(LogLevel.Error, "射弹吸引补丁失败：取不到 RoR2.RadialForce 类型。");
                return;
            }

            // Must run before the Radius() call in the final log, because Radius() triggers
            // LookupSource, which reads the band prefab's radius and force through these fields.
            ResolveRadialForceMembers();

            // A member name that is not found leaves its field null; SetField, SetValue and the
            // null checks in Apply and PullRefresher then skip it without error.
            _pullRadiusField = AccessTools.Field(PullNearbyType, "pullRadius");
            _pullDurationField = AccessTools.Field(PullNearbyType, "pullDuration");
            _pullCurveField = AccessTools.Field(PullNearbyType, "pullStrengthCurve");
            _pullOnStartField = AccessTools.Field(PullNearbyType, "pullOnStart");
            _pullMaxCountField = AccessTools.Field(PullNearbyType, "maximumPullCount");
            _pullVictimListField = AccessTools.Field(PullNearbyType, "victimBodyList");
            _pullPullingField = AccessTools.Field(PullNearbyType, "pulling");
            _pullInitializeMethod = AccessTools.Method(PullNearbyType, "InitializePull");

            // 挂在技能状态类型自己的 OnEnter 上——这样只有这个技能的射弹会被改，
            // 不会误伤其它复用 EntityState.FireProjectile 的技能。
            MethodInfo post = AccessTools.Method(typeof(SeekerProjectilePull), "OnEnterPostfix");
            int done = 0;
            if (UnseenHandType != null)
            {
                MethodInfo onEnter = AccessTools.Method(UnseenHandType, "OnEnter");
                if (onEnter != null)
                {
                    harmony.Patch(onEnter, postfix: new HarmonyMethod(post));
                    done++;
                }
            }

            if (done == 0)
            {
                Log(LogLevel.Error, "射弹吸引补丁失败：两个技能状态都没挂上。");
                return;
            }
            // Radius() and Duration() here run the one-time LookupSource, so the copy attempt and
            // its log happen at patch time rather than on the first skill use.
            Log(LogLevel.Info,
                "射弹吸引补丁已挂载（" + done + " 个技能状态）：半径 " + Radius().ToString("0.#") +
                " 米 / 持续 " + Duration().ToString("0.#") + " 秒。");
        }

        public static string Summary()
        {
            if (!IsEnabled) return "射弹吸引：按配置不开启。";
            return "隐秘之手射弹飞行途中吸引敌人（黑洞力模型 ×6）：" +
                   Radius().ToString("0.#") + " 米 / " + Duration().ToString("0.#") + " 秒。";
        }

        // ------------------- 技能状态启动后：改它用的射弹预制体 -------------------
        // 只动「这个技能自己用的那个射弹预制体」，不去改奇点手环的黑洞本体。
        private static void OnEnterPostfix(object __instance)
        {
            if (!IsEnabled || __instance == null) return;
            try
            {
                Type stateType = __instance.GetType();
                // Harmony passes the state that just entered as __instance; IsAssignableFrom also
                // accepts states derived from UnseenHand.
                if (UnseenHandType != null && UnseenHandType.IsAssignableFrom(stateType))
                {
                    // If AccessTools.Field finds no such field, the GetValue call throws and is
                    // logged below; a value that is not a GameObject becomes null, and Apply
                    // returns at once.
                    object prefab = AccessTools.Field(UnseenHandType, "fistProjectilePrefab").GetValue(null);
                    Apply(prefab as GameObject, "隐秘之手");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "射弹吸引补丁出错：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Apply(GameObject prefab, string label)
        {
            // The prefab is recorded before any change, so if a later step throws, the partly
            // edited prefab is not retried on the next OnEnter.
            if (prefab == null || _done.Contains(prefab)) return;
            _done.Add(prefab);

            // 1) 有 PullNearby 就只改数值，没有就补一个（连同 TeamFilter）。
            Component pull = prefab.GetComponent(PullNearbyType);
            if (pull != null)
            {
                Log(LogLevel.Info, "射弹吸引：" + label + "「" + prefab.name + "」本来就有 PullNearby，只改数值。");
            }
            else
            {
                pull = prefab.AddComponent(PullNearbyType);
                // A newly added PullNearby gets an empty CharacterBody list as victimBodyList; a
                // TeamFilter is added here only when the prefab has none.
                if (_pullVictimListField != null) _pullVictimListField.SetValue(pull, new List<CharacterBody>());
                if (prefab.GetComponent<TeamFilter>() == null)
                {
                    prefab.AddComponent<TeamFilter>();
                    Log(LogLevel.Warning, "射弹吸引：" + label + "「" + prefab.name + "」上没有 TeamFilter，已补一个（队伍由射弹控制器在发射时填）。");
                }
            }

            SetField(_pullRadiusField, pull, Radius());
            SetField(_pullDurationField, pull, Duration());
            // pullOnStart is forced on; maximumPullCount is overwritten only when a positive count
            // was copied, otherwise the component keeps its own value.
            SetField(_pullOnStartField, pull, true);
            SetField(_pullCurveField, pull, Curve());
            if (_sourceMaxCount > 0 && _pullMaxCountField != null) _pullMaxCountField.SetValue(pull, _sourceMaxCount);

            // 2) 停用 PullNearby，改由 RadialForce 施力。
            Component existing = prefab.GetComponent(PullNearbyType);
            // This finds the same PullNearby configured above. Setting enabled to false through
            // the Behaviour property stops Unity from calling its per-frame methods, while the
            // values just written stay on the prefab; if the property is not found, SetValue skips
            // it.
            if (existing != null)
            {
                PropertyInfo enabledProp = AccessTools.Property(PullNearbyType, "enabled");
                SetValue(enabledProp, existing, false, null);
            }

            // 3) 给预制体挂一个 RadialForce，按黑洞的参数配置。
            TeamFilter teamFilter = prefab.GetComponent<TeamFilter>();
            if (teamFilter == null)
            {
                teamFilter = prefab.AddComponent<TeamFilter>();
            }

            Component radial = prefab.GetComponent(RadialForceType);
            // An existing RadialForce is reused, and ConfigureLikeUnseenHand overwrites all its
            // tuned values.
            if (radial == null) radial = prefab.AddComponent(RadialForceType);
            ConfigureLikeUnseenHand(radial, prefab.transform, teamFilter);

            int victimMax = 0;
            // Reads maximumPullCount back only for the log; it stays 0 when the field was not
            // resolved.
            if (_pullMaxCountField != null) victimMax = Convert.ToInt32(_pullMaxCountField.GetValue(pull));

            Log(LogLevel.Info,
                "射弹吸引已挂到" + label + "射弹「" + prefab.name + "」：RadialForce 半径 " +
                Radius().ToString("0.#") + " 米，力 " + ForceMagnitude().ToString("0.#") +
                "，持续（旧键）" + Duration().ToString("0.#") + " 秒，人数上限 " + victimMax + "（PullNearby 已禁用）。");
        }

        /// <summary>
        /// 给目标补上 TeamFilter 和 RadialForce，并按黑洞的参数配置。
        /// </summary>
        internal static Component EnsureRadialForceOn(GameObject target)
        {
            if (target == null || RadialForceType == null) return null;
            // Resolves RadialForce members lazily for calls made when Patch returned before
            // resolving them, e.g. with the feature turned off. Returns null only when target is
            // null or RadialForce was not found.
            if (_rfTransformProp == null) ResolveRadialForceMembers();
            TeamFilter teamFilter = target.GetComponent<TeamFilter>();
            if (teamFilter == null)
            {
                teamFilter = target.AddComponent<TeamFilter>();
            }
            Component radial = target.GetComponent(RadialForceType);
            if (radial == null)
            {
                radial = target.AddComponent(RadialForceType);
            }
            ConfigureLikeUnseenHand(radial, target.transform, teamFilter);
            return radial;
        }

        private static void ResolveRadialForceMembers()
        {
            _rfRadiusField = AccessTools.Field(RadialForceType, "radius");
            _rfDampingField = AccessTools.Field(RadialForceType, "damping");
            _rfForceField = AccessTools.Field(RadialForceType, "forceMagnitude");
            _rfEdgeField = AccessTools.Field(RadialForceType, "forceCoefficientAtEdge");
            _rfAlwaysField = AccessTools.Field(RadialForceType, "alwaysApply");
            _rfOffsetField = AccessTools.Field(RadialForceType, "radialForceOffset");
            _rfTeamProp = AccessTools.Property(RadialForceType, "teamFilter");
            _rfTransformProp = AccessTools.Property(RadialForceType, "transform");
        }

        /// <summary>
        /// 配置 RadialForce：damping=0.5, forceCoefficientAtEdge=0.5, alwaysApply=true,
        /// 偏移为零；半径和力由复制数值或配置决定。
        /// </summary>
        internal static void ConfigureLikeUnseenHand(Component radial, Transform center, TeamFilter teamFilter)
        {
            if (radial == null) return;
            // The transform is written only when the resolved property has a setter; otherwise the
            // center argument has no effect.
            if (_rfTransformProp != null && _rfTransformProp.CanWrite) SetValue(_rfTransformProp, radial, center, null);
            SetValue(_rfTeamProp, radial, teamFilter, null);
            // Radius() runs LookupSource before ForceMagnitude() reads the copied force. With
            // nothing copied and default config, this writes radius 15 and force -9000.
            SetField(_rfRadiusField, radial, Radius());
            SetField(_rfDampingField, radial, 0.5f);
            SetField(_rfForceField, radial, ForceMagnitude());
            SetField(_rfEdgeField, radial, 0.5f);
            SetField(_rfAlwaysField, radial, true);
            SetField(_rfOffsetField, radial, Vector3.zero);
        }

        private static void SetField(FieldInfo field, object target, object value)
        {
            if (field != null) field.SetValue(target, value);
        }

        /// <summary>
        /// 给 PullNearby 用的力曲线：有复制到的曲线就用它，否则按「固定拉力」造一条常数曲线；
        /// 倍率不为 1 时再整体乘上倍率。
        /// </summary>
        private static AnimationCurve Curve()
        {
            LookupSource();
            // Without a stored source curve, a constant curve over time 0 to 1 is built at
            // Strength(), which is 60 by default.
            AnimationCurve baseCurve = _sourceCurve != null ? _sourceCurve : AnimationCurve.Constant(0f, 1f, Strength());
            float scale = StrengthScale();
            // A scale within 0.0001 of 1 returns the base curve unchanged; otherwise a scaled copy
            // is made, e.g. scale 2 doubles every key.
            if (Math.Abs(scale - 1f) < 0.0001f) return baseCurve;
            return ScaleCurve(baseCurve, scale);
        }

        /// <summary>把曲线的每个关键帧的值和切线乘以 scale（用来放大吸引力度）。</summary>
        private static AnimationCurve ScaleCurve(AnimationCurve curve, float scale)
        {
            Keyframe[] src = curve.keys;
            Keyframe[] dst = new Keyframe[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                Keyframe k = src[i];
                // Values and both tangents are scaled together so the slopes grow with the height:
                // a key of value 10 with tangents 4 becomes 20 and 8 at scale 2. Time and weights
                // are kept.
                dst[i] = new Keyframe(k.time, k.value * scale, k.inTangent * scale, k.outTangent * scale, k.inWeight, k.outWeight);
            }
            return new AnimationCurve { keys = dst, preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
        }

        /// <summary>
        /// 从奇点手环（DLC1 虚空物品）的黑洞射弹预制体上把 RadialForce 的半径和力读下来。
        /// 只查一次、结果缓存。
        /// </summary>
        private static void LookupSource()
        {
            if (_sourceLookedUp) return;
            _sourceLookedUp = true;

            // With copying turned off, the source values stay 0 for good because the flag is
            // already set, so every getter uses config. A null entry (before Init) still allows
            // copying.
            if (_copyBand != null && !_copyBand.Value) return;

            try
            {
                GameObject band = LoadBandPrefab();
                if (band == null) band = ScanBandPrefab();
                if (band == null)
                {
                    Log(LogLevel.Warning, "射弹吸引：找不到奇点手环黑洞射弹，改用配置数值。");
                    return;
                }

                Component radial = band.GetComponent(RadialForceType);
                if (radial == null)
                {
                    Log(LogLevel.Warning, "射弹吸引：「" + band.name + "」上没有 RadialForce，改用配置数值。");
                    return;
                }
                // The radius is copied as read; Radius() later ignores a value of 0 or less.
                if (_rfRadiusField != null) _sourceRadius = Convert.ToSingle(_rfRadiusField.GetValue(radial));
                if (_rfForceField != null)
                {
                    float force = Convert.ToSingle(_rfForceField.GetValue(radial));
                    // Only a negative force is kept; 0 or a positive value leaves _sourceForce at
                    // 0, so ForceMagnitude falls back to the configured strength.
                    if (force < 0f) _sourceForce = force; // 负数 = 吸引
                }
                _copiedFrom = band.name;

                Log(LogLevel.Info,
                    "射弹吸引：已从「" + band.name + "」复制黑洞 RadialForce 数值 —— 半径 " +
                    _sourceRadius.ToString("0.#") + " 米 / 力 " + _sourceForce.ToString("0.#"));
            }
            catch (Exception e)
            {
                // Values copied before the exception stay set; the rest remain 0 and fall back to
                // config.
                Log(LogLevel.Warning, "射弹吸引：复制奇点手环数值失败（" + e.GetType().Name + "），改用配置数值。");
            }
        }

        /// <summary>
        /// 优先用 LegacyResourcesAPI.Load 读奇点手环黑洞射弹的预制体，读不到再扫一遍
        /// ProjectileCatalog 兜底。
        /// </summary>
        private static GameObject LoadBandPrefab()
        {
            try
            {
                // Any exception becomes null, so LookupSource moves on to the catalog scan.
                return LegacyResourcesAPI.Load<GameObject>(BandPath);
            }
            catch (Exception) { return null; }
        }

        private static GameObject ScanBandPrefab()
        {
            // Reads ProjectileCatalog's static prefab array by reflection; a missing field, a null
            // value or a value that is not a GameObject array gives null.
            FieldInfo listField = AccessTools.Field(typeof(ProjectileCatalog), "allProjectilePrefabs");
            if (listField == null) return null;
            GameObject[] prefabs = listField.GetValue(null) as GameObject[];
            if (prefabs == null) return null;

            // 名字里带 ElementalRingVoid 就是它；否则取名字里带 blackhole 的，再退到带 cube/grav 的
            GameObject best = null;
            GameObject bestGravity = null;
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject g = prefabs[i];
                if (g == null || g.GetComponent(RadialForceType) == null) continue;
                string name = g.name;
                if (name.IndexOf("ElementalRingVoid", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    best = g;
                    break; // 直接就是它
                }
                // A later black-hole name overwrites an earlier one, while Cube/Grav keeps its
                // first hit and is used only when no black-hole name matched; e.g. A_BlackHole,
                // GravPad, B_BlackHole gives B_BlackHole.
                if (name.IndexOf("Blackhole", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("BlackHole", StringComparison.OrdinalIgnoreCase) >= 0)
                    best = g;
                else if (name.IndexOf("Cube", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("Grav", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (bestGravity == null) bestGravity = g;
                }
            }
            return best != null ? best : bestGravity;
        }

        private static float Radius()
        {
            LookupSource();
            // Order: copied radius above 0, then configured radius above 0, then 15; e.g. nothing
            // copied and config -3 gives 15.
            if (_sourceRadius > 0f) return _sourceRadius;
            float configured = _radius != null ? _radius.Value : DefaultRadius;
            return configured > 0f ? configured : DefaultRadius;
        }

        private static float Duration()
        {
            LookupSource();
            if (_sourceDuration > 0f) return _sourceDuration;
            float configured = _duration != null ? _duration.Value : DefaultDuration;
            return configured > 0f ? configured : DefaultDuration;
        }

        private static float Strength()
        {
            float configured = _strength != null ? _strength.Value : DefaultStrength;
            return configured > 0f ? configured : DefaultStrength;
        }

        /// <summary>
        /// RadialForce 的 forceMagnitude（负数朝中心拉）：有复制数值就用它，
        /// 没复制到就按「固定拉力 × 25（60 × 25 = 1500）」换算；再乘倍率和 StrengthMultiplier。
        /// </summary>
        private static float ForceMagnitude()
        {
            // Unlike Radius, this does not run LookupSource, so it relies on an earlier Radius
            // call, which its callers here make first. A copied force of -1000 with scale 1.5
            // gives -1000 × 1.5 × 6 = -9000.
            float baseForce = _sourceForce < 0f ? _sourceForce : -Strength() * 25f;
            return baseForce * StrengthScale() * StrengthMultiplier;
        }

        private static float StrengthScale()
        {
            if (_strengthScale == null) return 1f;
            return _strengthScale.Value > 0f ? _strengthScale.Value : 1f;
        }

        private static float RefreshInterval()
        {
            if (_refreshInterval == null) return 0.2f;
            return _refreshInterval.Value > 0f ? _refreshInterval.Value : 0f;
        }

        private static void SetValue(PropertyInfo prop, object target, object value, object[] index)
        {
            if (prop != null) prop.SetValue(target, value, index);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }

        /// <summary>
        /// 刷新组件：每隔 interval 秒让 PullNearby 重新圈定一次范围内的敌人，
        /// 超过 lifetime 后停用自己。
        /// </summary>
        public sealed class PullRefresher : MonoBehaviour
        {
            public float interval = 0.2f;
            public float lifetime = 5f;

            private Component _pull;
            private float _timer;
            private float _age;

            /// <summary>
            /// Age and timer both advance by Time.fixedDeltaTime. _timer starts at 0, so the first
            /// step re-pulls at once; with interval 0.2 and lifetime 5, it then re-pulls about
            /// every 0.2 s until age passes 5 s and the component disables itself.
            /// </summary>
            private void FixedUpdate()
            {
                _age += Time.fixedDeltaTime;
                if (_age > lifetime)
                {
                    enabled = false;
                    return;
                }

                _timer -= Time.fixedDeltaTime;
                if (_timer > 0f) return;
                _timer = interval;

                // The PullNearby is looked up once and cached; if it, the pulling field or
                // InitializePull is missing, the refresher disables itself and stays off.
                if (_pull == null) _pull = GetComponent(PullNearbyType);
                if (_pull == null || _pullPullingField == null || _pullInitializeMethod == null)
                {
                    enabled = false;
                    return;
                }

                _pullPullingField.SetValue(_pull, false);
                _pullInitializeMethod.Invoke(_pull, null);
            }
        }
    }
}
