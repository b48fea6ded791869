/*
 * Fades the whole screen toward grayscale while a time stop is active, using a global
 * PostProcessVolume whose only setting is a ColorGrading override with saturation at -100. Update
 * expects to be called every frame with whether the stop is active. It moves a weight toward the
 * target strength and writes it to the volume, so the volume weight alone decides how much color
 * is removed. EnsureVolume builds the host object, volume and profile the first time a nonzero
 * weight is needed and keeps them across scene loads. Clear and a finished fade only deactivate
 * the host.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace SolbeVan
{
    /// <summary>
    /// 时间停止期间的黑白（去色）滤镜。
    ///
    /// 做法：
    /// 1. 建一个挂在独立 GameObject 上的 PostProcessVolume（isGlobal = true），
    /// 2. 给它配一个只含 ColorGrading 的 PostProcessProfile，把 saturation 钉到 -100（全局黑白），
    /// 3. 时间停止时把 volume.weight 推到强度对应的值，结束时推回 0。
    ///
    /// 自建一个独立的、isGlobal 的 Volume 只往画面里加一层，不去动场景里现成的 Volume。
    ///
    /// 注意：
    /// - profile 用 ScriptableObject.CreateInstance 新建，不改现成的 asset。
    /// - saturation 是 ParameterOverride&lt;float&gt;，-100 要走 Override。
    /// - volume.weight 是总开关（0~1）。
    ///
    /// 配置：
    /// - GrayscaleFilter.Enabled
    ///   时间停止期间是否给画面加黑白滤镜。
    /// - GrayscaleFilter.Strength
    ///   去色强度（0 ~ 100）。100 = 完全黑白；0 = 没有变化。
    /// - GrayscaleFilter.FadeSpeed
    ///   滤镜淡入淡出速度（每秒变化多少）。6 = 约 0.17 秒完成过渡。
    /// </summary>
    public static class GrayscaleFilter
    {
        // 去色强度的默认值与上限（100 = 完全黑白）
        private const float DefaultStrength = 100f;
        private const float DefaultFadeSpeed = 6f;

        // ---------- 开关 ----------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _strength;
        private static ConfigEntry<float> _fadeSpeed;

        private static ManualLogSource _log;

        // ---------- 运行时 ----------
        private static GameObject _host;
        private static PostProcessVolume _volume;
        private static PostProcessProfile _profile;
        private static ColorGrading _grading;

        /// <summary>
        /// _weight is the current blend and _target the value it moves toward, both between 0 and
        /// 1.
        /// </summary>
        private static float _weight;
        private static float _target;
        private static bool _logged;

        /// <summary>
        /// Binds entries under the GrayscaleFilter section; Update rereads them every frame.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(
                "GrayscaleFilter", "Enabled", true,
                "时间停止期间是否给画面加黑白（去色）滤镜。true = 时间停止时整个画面变成黑灰白；\n" +
                "false = 画面颜色照常。"
            );
            _strength = cfg.Bind(
                "GrayscaleFilter", "Strength", DefaultStrength,
                "去色强度（0 ~ 100）。100 = 完全黑白；0 = 没有变化；\n" +
                "中间值（比如 70）是「大部分褪色、还留一点颜色」。"
            );
            _fadeSpeed = cfg.Bind(
                "GrayscaleFilter", "FadeSpeed", DefaultFadeSpeed,
                "滤镜淡入淡出的速度（每秒变化多少）。6 = 约 0.17 秒完成过渡；\n" +
                "填得越大越干脆，填 0.5 会慢慢褪色。"
            );
        }

        /// <summary>
        /// 每帧调用：active = 时间停止是否正在进行。
        /// 平滑地把滤镜权重推向目标值，结束后把 Volume 彻底关掉（不再参与渲染）。
        /// </summary>
        public static void Update(bool active)
        {
            try
            {
                bool enabled = _enabled == null || _enabled.Value;
                // Strength is clamped to 0..100 and speed to at least 0.01 per second.
                float strength = _strength == null ? DefaultStrength : Mathf.Clamp(_strength.Value, 0f, 100f);
                float speed = _fadeSpeed == null ? DefaultFadeSpeed : Mathf.Max(0.01f, _fadeSpeed.Value);

                // Example: Strength 70 while active gives a target of 0.7; when inactive or
                // disabled the target is 0.
                _target = (enabled && active) ? (strength / DefaultStrength) : 0f;

                // Idle case: the weight is already 0 with no fade pending, so the host is switched
                // off and no volume is created until the filter is first needed.
                if (Mathf.Approximately(_weight, _target) && _weight <= 0f)
                {
                    if (_host != null && _host.activeSelf)
                    {
                        _host.SetActive(false);
                    }
                    return;
                }

                // Uses unscaled time, so the fade keeps the same pace whatever the game's time
                // scale is. At speed 6 a fade from 0 to 1 takes about 0.17 seconds; at 0.5 it
                // takes 2 seconds.
                _weight = Mathf.MoveTowards(_weight, _target, speed * Time.unscaledDeltaTime);

                // If creation fails the frame is skipped and the next call tries again.
                if (!EnsureVolume())
                {
                    return;
                }

                if (!_host.activeSelf)
                {
                    _host.SetActive(true);
                }

                // Weight, priority 10000 and the global flag are written again every frame, not
                // only at creation.
                _volume.weight = _weight;
                _volume.priority = 10000f;
                _volume.isGlobal = true;

                // saturation 每帧维持
                if (_grading != null)
                {
                    // Saturation stays fixed at -100; partial strength comes only from the volume
                    // weight.
                    _grading.saturation.Override(-100f);
                }

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "黑白滤镜已就绪：全局 PostProcessVolume + ColorGrading（saturation -100，强度 "
                        + strength.ToString("0.#") + "%）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "黑白滤镜更新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>场景切换 / 插件停用时把滤镜彻底关掉，避免残留。</summary>
        public static void Clear()
        {
            // Resetting both values makes the next active Update fade in from zero; the host and
            // profile are kept for reuse.
            _weight = 0f;
            _target = 0f;
            if (_host != null)
            {
                _host.SetActive(false);
            }
        }

        /// <summary>
        /// 第一次需要时才建 Volume + Profile（之后一直复用）。
        /// 放到独立的 GameObject 上，层级沿用场景里已有 PostProcessVolume 的做法。
        /// </summary>
        private static bool EnsureVolume()
        {
            // Both references must be set; a failed earlier attempt nulls them, so creation runs
            // again.
            if (_volume != null && _host != null)
            {
                return true;
            }

            try
            {
                _host = new GameObject("SparkleGrayscaleVolume");
                // The layer is chosen before the volume component is added, so PickLayer cannot
                // pick up this host's own volume.
                _host.layer = PickLayer();
                // Keeps the host through scene changes, which is why Clear only deactivates it.
                UnityEngine.Object.DontDestroyOnLoad(_host);

                _volume = _host.AddComponent<PostProcessVolume>();
                _volume.isGlobal = true;
                _volume.priority = 10000f;
                _volume.weight = 0f;

                // 只含 ColorGrading 的 profile
                _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                _grading = _profile.AddSettings<ColorGrading>();
                _grading.active = true;
                _grading.enabled.Override(true);
                _grading.saturation.Override(-100f);

                // Assigned through sharedProfile so that overrides set later on _grading reach the
                // volume.
                _volume.sharedProfile = _profile;
                return true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "黑白滤镜创建失败（已放弃）：" + ex.GetType().Name + " " + ex.Message);
                _volume = null;
                _host = null;
                return false;
            }
        }

        /// <summary>跟场景里已有的 PostProcessVolume 同层级（读不到就用主摄像机的层，再不行用 0）。</summary>
        private static int PickLayer()
        {
            try
            {
                // Takes the layer of the first scene volume found; a camera's PostProcessLayer
                // only blends volumes on layers in its mask, so sharing a layer with existing
                // volumes lets this one be picked up.
                PostProcessVolume[] volumes = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>();
                foreach (PostProcessVolume v in volumes)
                {
                    if (v != null && v.gameObject != null && v.gameObject != _host)
                    {
                        return v.gameObject.layer;
                    }
                }
            }
            catch (Exception)
            {
                // 枚举场景后处理失败就改用主摄像机的层
            }

            Camera main = Camera.main;
            // Fallback order: the main camera's layer, then layer 0 when there is no main camera.
            return main != null ? main.gameObject.layer : 0;
        }

        /// <summary>
        /// Does nothing until Init has supplied a logger.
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
