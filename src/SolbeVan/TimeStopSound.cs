/*
 * Plays two sounds for the time-stop skill. One is an optional ambient clip that runs while the
 * time stop lasts. The other is a one-shot clip for each charge consumed. Both clips are loaded on
 * first use from 16-bit PCM wav files next to the assembly and played on AudioSources attached to
 * a shared, persistent host object. When Unity audio turns out to be silent, playback switches to
 * winmm PlaySound, and _unityAudioBroken keeps that choice for the rest of the process. Init must
 * run first. Play starts the ambient sound, Update is meant to be called each frame to refresh
 * volume, check progress and stop once the time stop ends, and Finish stops playback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 给第一技能「极性力场」配的音效：时间停止期间循环播放一段 wav（TimeStopLoop.wav）。
    /// 技能结束不再补一声结束音；另外每消耗一层充能播一次 TimeStopLayer.wav（见 Layer*）。
    ///
    /// 播放方式：第一次用到时读 DLL 同目录下的 wav 成 AudioClip，用挂了 DontDestroyOnLoad 的
    /// AudioSource 播。如果 Unity 自带的声音在本机没有输出，会自动降级成 Windows 系统播放器
    /// （winmm PlaySound）播，保证能听到——默认开着，可以用 SystemFallback 关掉。
    /// </summary>
    public static class TimeStopSound
    {
        /// <summary>
        /// Both names are resolved against the assembly's directory, and the FileName config
        /// entries can override them.
        /// </summary>
        public const string DefaultFileName = "TimeStopLoop.wav";
        public const string DefaultLayerFileName = "TimeStopLayer.wav";

        // --- 配置 ---
        private static ConfigEntry<bool>   _enabled;
        private static ConfigEntry<string> _fileName;
        private static ConfigEntry<float>  _volume;
        private static ConfigEntry<bool>   _loop;
        private static ConfigEntry<bool>   _systemFallback;
        private static ConfigEntry<bool>   _respectGameVolume;
        private static ConfigEntry<bool>   _diagnostics;
        private static ConfigEntry<bool>   _layerEnabled;
        private static ConfigEntry<string> _layerFileName;
        private static ConfigEntry<float>  _layerVolume;
        /// <summary>
        /// A persisted one-time migration flag, read only in Init.
        /// </summary>
        private static ConfigEntry<bool>   _ambientOffApplied;

        private static ManualLogSource _log;
        private static AudioClip _clip;
        /// <summary>
        /// Set before the load is attempted, so a missing or unparsable file is not retried. _clip
        /// then stays null for the process lifetime.
        /// </summary>
        private static bool      _clipLoaded;
        private static AudioSource _source;
        /// <summary>
        /// Both the loop source and the layer source are components on this one object. Whichever
        /// Ensure method runs first creates it.
        /// </summary>
        private static GameObject  _host;
        private static AudioClip _layerClip;
        private static bool      _layerClipLoaded;
        private static AudioSource _layerSource;
        private static string    _layerPath;
        private static bool _layerMissingLogged;
        private static bool _layerReported;
        private static bool      _missingLogged;
        /// <summary>
        /// Gates Update. The Unity path and the winmm path both set it, and only Finish clears it.
        /// </summary>
        private static bool      _playing;
        private static bool      _mutedLogged;
        private static string    _clipPath;           // 文件绝对路径（系统播放器用）
        private static bool      _usingSystemPlayer;  // 当前是不是靠 Windows 系统播放器在出声
        /// <summary>
        /// Never reset once true. From then on Play goes straight to winmm, and PlayLayer sends the
        /// layer sound there too.
        /// </summary>
        private static bool      _unityAudioBroken;   // Unity 层已经判定没声音 → 之后都走系统播放器
        private static int       _lastSamples;        // 上一次看到的播放头位置（判断 Unity 层是不是在走）
        private static float     _nextCheck;          // 下一次做「播没播出来」检查的时间

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);
        /// <summary>
        /// These values are combined bitwise into the fdwSound argument of PlaySound.
        /// </summary>
        private const uint SND_FILENAME = 0x00020000;
        private const uint SND_ASYNC    = 0x00000001;
        private const uint SND_LOOP     = 0x00000008;
        private const uint SND_NODEFAULT = 0x00000002;
        private const uint SND_NOSTOP   = 0x00000010;

        /// <summary>在 Plugin.Load 里调用一次。</summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // Until this runs, every ConfigEntry is null, so Play and PlayLayer return at their
            // first check.
            _log = logger;
            _enabled = cfg.Bind("PolarField.Sound", "Enabled", false,
                "时间停止期间是否循环播放那段氛围音（TimeStopLoop.wav）。\n" +
                "false = 不播（默认）：现在每消耗一层都有专门的「每层音效」，再叠一层氛围音太吵；\n" +
                "true = 播。");
            _ambientOffApplied = cfg.Bind("PolarField.Sound", "AmbientOffApplied", false,
                "内部用：是否已经把循环氛围音迁移成关闭。\n" +
                "手动把 Enabled 改回 true 之后请保持这里为 true，否则下次启动又会被关掉。");
            // The migration runs only while AmbientOffApplied is false and Enabled is true. If
            // Enabled is already false, the flag stays false, so turning Enabled on later without
            // also setting the flag is undone on the next start.
            if (!_ambientOffApplied.Value && _enabled.Value)
            {
                // 配置里如果是旧版本留下的 true，只关一次；之后用户想开回来不会被反复覆盖。
                _enabled.Value = false;
                _ambientOffApplied.Value = true;
                // When saving fails, the in-memory values have still changed for this session and
                // only a warning is logged.
                try { cfg.Save(); }
                catch (Exception ex) { Log(LogLevel.Warning, "「极性力场」音效：保存配置异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
            }
            _fileName = cfg.Bind("PolarField.Sound", "FileName", DefaultFileName,
                "时间停止期间播放的音频文件名，16bit PCM 的 .wav，放在 DLL 同一目录下。\n" +
                "换音频只要把新的 wav 改名放进去（或直接改这里的文件名）再重启游戏。");
            _volume = cfg.Bind("PolarField.Sound", "Volume", 1.0f,
                "音量（0 ~ 1）。音频本身已经归一化到峰值 0.8，1 = 原样播放；觉得吵就往下调。");
            _loop = cfg.Bind("PolarField.Sound", "Loop", true,
                "音频比时间停止短时是否循环播放。\n" +
                "true = 播完自动从头再来，直到时间停止结束（默认）；false = 只播一次。");
            _systemFallback = cfg.Bind("PolarField.Sound", "SystemFallback", true,
                "Unity 自带音频没声音时是否改用 Windows 系统播放器播（默认开启）。\n" +
                "RoR2 用的是 Wwise，有些环境下 Unity 的 AudioSource 是关掉的，播了也没声；\n" +
                "开启后会在播放 0.6 秒后检查一次，发现没声音就自动换系统播放器并重播。");
            _respectGameVolume = cfg.Bind("PolarField.Sound", "RespectGameVolume", true,
                "音量是否跟着游戏内设置里的「主音量」和「特技效果音量」一起变（对循环氛围音和「每层音效」都生效）。\n" +
                "true = 最终音量 = 各自的 Volume × 主音量 × 特效音量（默认）；\n" +
                "      主音量或特效音量任意一个拉到 0 就完全不播。\n" +
                "false = 只按各自的 Volume 播，不管游戏内音量设置。\n" +
                "（这两个音效是 AudioSource / Windows 系统播放器放出来的，不走游戏自己的音频总线，\n" +
                "  不乘一遍的话游戏里把音量关掉它们照样响。）");
            _diagnostics = cfg.Bind("PolarField.Sound", "Diagnostics", true,
                "是否在日志里报告音频是不是真的在播（排查没声音用的）。\n" +
                "true = 每次触发时间停止打一条 Info，说明用的哪种播放方式和检查结果（默认）；\n" +
                "false = 不打。");
            _layerEnabled = cfg.Bind("PolarField.Sound.Layer", "Enabled", true,
                "每消耗一层充能时是否播一次「每层音效」——开始按下播一次，之后每次自动续层各播一次。\n" +
                "false = 不播。");
            _layerFileName = cfg.Bind("PolarField.Sound.Layer", "FileName", DefaultLayerFileName,
                "每层音效的文件名，16bit PCM 的 .wav，放在 DLL 同一目录下。\n" +
                "换音效只要把新的 wav 改名放进去（或直接改这里的文件名）再重启游戏。");
            _layerVolume = cfg.Bind("PolarField.Sound.Layer", "Volume", 1.0f,
                "每层音效的音量（0 ~ 1）。");
        }

        /// <summary>每消耗一层充能时调用一次（bonus 右键除外）。</summary>
        public static void PlayLayer()
        {
            try
            {
                if (_layerEnabled == null || !_layerEnabled.Value) return;
                // A negative result is the "do not play" signal from EffectiveVolume, which comes
                // from the game volume scale being near zero.
                float vol = EffectiveVolume(_layerVolume);
                if (vol < 0f) { Muted(); return; }
                AudioClip clip = GetLayerClip();
                if (clip == null) return;

                // 和「循环氛围音」同一套取舍：Unity 层已判定没声音或片段为空时，
                // 宁可退到系统播放器，也不放一个听不见的音效。
                if (_unityAudioBroken || clip.samples <= 0)
                {
                    PlayLayerSystem(vol);
                    return;
                }
                // The layer uses its own AudioSource so that a one-shot does not replace the clip
                // or loop setting of the ambient source.
                AudioSource src = EnsureLayerSource();
                if (src == null) return;
                src.clip = clip;
                src.loop = false;
                src.volume = vol;
                src.spatialBlend = 0f;
                src.Play();
                // A source that is not playing right after Play() means Unity audio is silent
                // here. That sends this one sound to winmm, but it does not set _unityAudioBroken,
                // so the next layer tries Unity again.
                if (src.isPlaying)
                {
                    // _layerReported is shared with PlayLayerSystem, so only the first successful
                    // layer playback by either route is logged.
                    if (Diagnostics && !_layerReported)
                    {
                        _layerReported = true;
                        Log(LogLevel.Info, "「极性力场」每层音效：用 Unity AudioSource 播 " +
                            clip.name + "（" + clip.length.ToString("0.##") + " 秒，" +
                            clip.channels + " 声道，" + clip.frequency + "Hz），每消耗一层播一次。");
                    }
                    return;
                }
                PlayLayerSystem(vol);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」每层音效异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static AudioClip GetLayerClip()
        {
            // The cached result is returned even when it is null, so a failed load is attempted
            // only once.
            if (_layerClipLoaded) return _layerClip;
            _layerClipLoaded = true;
            string name = (_layerFileName == null || string.IsNullOrEmpty(_layerFileName.Value))
                ? DefaultLayerFileName : _layerFileName.Value;
            try
            {
                string dir = Path.GetDirectoryName(typeof(TimeStopSound).Assembly.Location);
                // When the directory is empty, the bare file name is used, which resolves against
                // the process working directory.
                _layerPath = string.IsNullOrEmpty(dir) ? name : Path.Combine(dir, name);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」每层音效：定位音频文件失败 " + ex.Message);
                return null;
            }
            if (!File.Exists(_layerPath))
            {
                if (!_layerMissingLogged)
                {
                    _layerMissingLogged = true;
                    Log(LogLevel.Warning, "「极性力场」每层音效：找不到音频文件 " + _layerPath +
                        "（把 wav 放到 DLL 同目录，或改配置 PolarField.Sound.Layer.FileName）。");
                }
                return null;
            }
            try
            {
                _layerClip = LoadWav(File.ReadAllBytes(_layerPath), name);
                if (_layerClip == null)
                    Log(LogLevel.Warning, "「极性力场」每层音效：音频文件解析失败 " + _layerPath +
                        "（只支持 16bit PCM 的 .wav）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」每层音效：读取音频异常 " + ex.GetType().Name + " " + ex.Message);
            }
            return _layerClip;
        }

        private static AudioSource EnsureLayerSource()
        {
            if (_layerSource != null) return _layerSource;
            if (_host == null)
            {
                // Hidden from the hierarchy and kept across scene loads, so a scene change does
                // not destroy the sources.
                _host = new GameObject("SparkleTimeStopSound");
                _host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }
            _layerSource = _host.AddComponent<AudioSource>();
            _layerSource.playOnAwake = false;
            _layerSource.spatialBlend = 0f;
            _layerSource.dopplerLevel = 0f;
            _layerSource.reverbZoneMix = 0f;
            return _layerSource;
        }

        /// <summary>winmm 单次播放（fire and forget），只在 Unity AudioSource 没声音时走这条。</summary>
        private static void PlayLayerSystem(float volume)
        {
            // Muted only logs, and only the first time, so a muted call just returns.
            if (volume < 0f) { Muted(); return; }
            if (string.IsNullOrEmpty(_layerPath)) return;
            // 系统播放器播不了单段增益，音量不是 1 就先生成一个已经调过的副本。
            string play = volume >= 0.999f
                ? _layerPath
                : RallaTra.Shared.CustomSfx.ApplyGain(_layerPath, volume);
            if (string.IsNullOrEmpty(play)) play = _layerPath;
            // One-shot without SND_LOOP. SND_NODEFAULT keeps Windows from playing its default
            // sound when the file cannot be played. winmm plays one sound at a time, so while the
            // looping sound plays through it the layer yields (SND_NOSTOP) instead of cutting it off.
            bool ok = PlaySound(play, IntPtr.Zero, SND_FILENAME | SND_ASYNC | SND_NODEFAULT
                | (_usingSystemPlayer ? SND_NOSTOP : 0u));
            if (ok && Diagnostics && !_layerReported)
            {
                _layerReported = true;
                Log(LogLevel.Info, "「极性力场」每层音效：改用 Windows 系统播放器播 " + _layerPath +
                    "（Unity 自带音频在本机没声，游戏可能把它关了）。");
            }
        }

        /// <summary>时间停止开始时调用一次。</summary>
        public static void Play()
        {
            try
            {
                // Enabled defaults to false, so in the default setup Play returns here.
                if (_enabled == null || !_enabled.Value) return;
                float vol = EffectiveVolume(_volume);
                if (vol < 0f) { Muted(); return; }
                // GetClip also fills _clipPath, which the winmm path needs, so it runs before the
                // broken-audio check.
                AudioClip clip = GetClip();
                if (_unityAudioBroken && !string.IsNullOrEmpty(_clipPath))
                {
                    StartSystemPlayer(vol);
                    return;
                }

                bool unityOk = false;
                AudioSource src = null;
                if (clip != null && clip.samples > 0)
                {
                    src = EnsureSource();
                    if (src != null)
                    {
                        src.clip = clip;
                        // A null entry counts as looping, which matches the config default.
                        src.loop = _loop == null || _loop.Value;
                        src.volume = vol;
                        src.spatialBlend = 0f;
                        src.Play();
                        unityOk = src.isPlaying;
                    }
                }

                if (Diagnostics)
                {
                    if (clip == null)
                        Log(LogLevel.Info, "「极性力场」音效：没拿到音频片段。");
                    else
                        Log(LogLevel.Info, "「极性力场」音效：用 Unity AudioSource 起播 " + clip.name +
                            "（" + clip.length.ToString("0.##") + " 秒，" + clip.channels + " 声道，" + clip.frequency +
                            "Hz），isPlaying=" + (src == null ? "无播放器" : src.isPlaying.ToString()) +
                            (unityOk ? "" : " —— Unity 自带音频不可用，改用系统播放器"));
                }

                // With fallback disabled, Play returns without setting _playing, so Update does
                // nothing for this time stop.
                if (!unityOk)
                {
                    if (_systemFallback == null || _systemFallback.Value)
                    {
                        // Marking Unity audio broken before starting winmm makes every later Play
                        // skip the Unity attempt.
                        _unityAudioBroken = true;
                        StartSystemPlayer(vol);
                    }
                    return;
                }
                // Progress tracking restarts here. Unscaled time is used so that a changed time
                // scale during the time stop does not delay the first check, which comes 0.6 s
                // later.
                _playing = true;
                _usingSystemPlayer = false;
                _lastSamples = 0;
                _nextCheck = Time.unscaledTime + 0.6f;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」音效开始异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void CheckProgress()
        {
            float now = Time.unscaledTime;
            if (now < _nextCheck) return;
            _nextCheck = now + 0.6f;
            // winmm gives no playback position, so once it is in use the checks stop there.
            if (_usingSystemPlayer) return; // 系统播放器没法查播放头，按「已经开始」认

            AudioSource src = _source;
            int samples = src == null ? 0 : src.timeSamples;
            // A one-shot clip that was seen moving and has now stopped has simply finished.
            if (src != null && !src.loop && !src.isPlaying && _lastSamples != 0) return;
            // Only a stopped source, or a playing one stuck at position 0 across two checks,
            // counts as silent. Any non-zero position passes: 0 then 12000 advances, and so do
            // 12000 then 12000.
            bool advancing = src != null && src.isPlaying && (samples != _lastSamples || samples != 0);
            if (Diagnostics)
                Log(LogLevel.Info, "「极性力场」音效检查：Unity AudioSource，isPlaying=" +
                    (src == null ? "无" : src.isPlaying.ToString()) + "，播放位置 " + samples + " / " +
                    (_clip == null ? 0 : _clip.samples) + (advancing ? "（在走）" : "（没动，听不见）"));
            // The position is stored so that the next check compares against it.
            if (advancing) { _lastSamples = samples; return; }

            // With fallback disabled, a silent Unity source is left running and only the position
            // is recorded.
            if (_systemFallback != null && !_systemFallback.Value) { _lastSamples = samples; return; }
            // 停掉 Unity 那边已经起播的循环（它一直在跑但听不到）
            try { if (src != null && src.isPlaying) src.Stop(); }
            catch (Exception ex) { Log(LogLevel.Warning, "「极性力场」音效：停掉 Unity 播放失败 " + ex.Message); }

            // This sets the same sticky flag as Play, so later time stops start directly on winmm.
            _unityAudioBroken = true;
            StartSystemPlayer(EffectiveVolume(_volume));
        }

        private static void StartSystemPlayer(float volume)
        {
            if (volume < 0f) { Muted(); return; }
            if (string.IsNullOrEmpty(_clipPath)) return;
            uint flags = SND_FILENAME | SND_ASYNC | SND_NODEFAULT;
            // The same Loop setting as the Unity path decides whether winmm repeats the file.
            if (_loop == null || _loop.Value) flags |= SND_LOOP;
            // 音量交给增益副本；1 = 原样。
            string play = volume >= 0.999f
                ? _clipPath
                : RallaTra.Shared.CustomSfx.ApplyGain(_clipPath, volume);
            if (string.IsNullOrEmpty(play)) play = _clipPath;
            // On success, CheckProgress stops checking, Finish stops playback through
            // PlaySound(null), and layer sounds yield with SND_NOSTOP.
            if (PlaySound(play, IntPtr.Zero, flags))
            {
                _usingSystemPlayer = true;
                _playing = true;
                Log(LogLevel.Warning, "「极性力场」音效：改用 Windows 系统播放器播放 " + _clipPath +
                    "（Unity 自带音频在本机没出声，游戏可能把它关了）。");
            }
            else
            {
                Log(LogLevel.Warning, "「极性力场」音效：系统播放器也没能起播 " + _clipPath);
            }
        }

        /// <summary>每帧调用：时间停止结束时收掉播放。</summary>
        public static void Update()
        {
            try
            {
                if (!_playing) return;
                // While this reports active, playback continues. The first frame where it is
                // inactive ends playback.
                if (TimeStop.IsActive)
                {
                    RefreshLiveVolume(); // 技能启动之后把滑杆调小也能立即生效
                    CheckProgress();
                    return;
                }
                Finish();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」音效结束异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>「按原音量乘主音量/特效音量」时，时间停止开始播之后滑杆还在动 → 每帧静默刷新音量。
        /// winmm 播放没法改音量，只能由下一次开始生效。</summary>
        private static void RefreshLiveVolume()
        {
            // Volume of a winmm sound cannot be changed while it plays, so only a playing Unity
            // source is adjusted.
            if (_usingSystemPlayer || _source == null || !_source.isPlaying) return;
            float v = EffectiveVolume(_volume);
            // The negative "do not play" value becomes silence here, instead of stopping the
            // source.
            _source.volume = v < 0f ? 0f : v;
        }

        /// <summary>立即停止（时间停止提前结束时也会走这里）。</summary>
        public static void Finish()
        {
            try
            {
                if (_source != null && _source.isPlaying) _source.Stop();
                if (_usingSystemPlayer)
                {
                    // This stops whatever winmm is playing, including a layer sound started
                    // through it.
                    PlaySound(null, IntPtr.Zero, 0); // 同步停掉 winmm 的循环播放
                    _usingSystemPlayer = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」音效停止异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // In finally, so that _playing is cleared even when stopping throws, and Update
                // stops calling into playback.
                _playing = false;
            }
        }

        private static AudioClip GetClip()
        {
            if (_clipLoaded) return _clip;
            _clipLoaded = true;
            string name = (_fileName == null || string.IsNullOrEmpty(_fileName.Value)) ? DefaultFileName : _fileName.Value;

            string path = null;
            try
            {
                string dir = Path.GetDirectoryName(typeof(TimeStopSound).Assembly.Location);
                // When the directory is empty, path stays null and the file is treated as missing.
                // The layer lookup uses the bare name in that case instead.
                if (!string.IsNullOrEmpty(dir)) path = Path.Combine(dir, name);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」音效：定位音频文件失败 " + ex.Message);
                return null;
            }

            // This is assigned before the existence check, so _clipPath can name a file that does
            // not exist.
            _clipPath = path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Log(LogLevel.Warning, "「极性力场」音效：找不到音频文件 " + path +
                        "（把 wav 放到 DLL 同目录，或改配置 PolarField.Sound.FileName）。");
                }
                return null;
            }

            try
            {
                _clip = LoadWav(File.ReadAllBytes(path), name);
                if (_clip == null)
                    Log(LogLevel.Warning, "「极性力场」音效：音频文件解析失败 " + path + "（只支持 16bit PCM 的 .wav）。");
                else if (Diagnostics)
                    Log(LogLevel.Info, "「极性力场」音效：已读到 " + path + "（" + _clip.length.ToString("0.##") + " 秒，" +
                        _clip.channels + " 声道，" + _clip.frequency + "Hz）" +
                        (_clip.samples > 0 ? "。" : " —— 片段是空的，Unity 自带音频被游戏关掉了。"));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」音效：读取音频异常 " + ex.GetType().Name + " " + ex.Message);
            }
            return _clip;
        }

        private static AudioSource EnsureSource()
        {
            if (_source != null) return _source;
            if (_host == null)
            {
                _host = new GameObject("SparkleTimeStopSound");
                // 不挂 DontDestroyOnLoad 的组件在换场景后会被销毁 → 那一次播放就没声音了。
                _host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }
            _source = _host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;     // 2D，玩家听得到不受位置影响
            _source.dopplerLevel = 0f;
            _source.reverbZoneMix = 0f;
            return _source;
        }

        /// <summary>解析 RIFF/WAVE（PCM16）→ AudioClip。</summary>
        private static AudioClip LoadWav(byte[] bytes, string clipName)
        {
            // 44 bytes is the smallest canonical header: 12 bytes for the RIFF header, 8 + 16 for
            // the fmt chunk and 8 for the data chunk header.
            if (bytes == null || bytes.Length < 44) return null;
            if (System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" ||
                System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;

            // The chunk walk starts after the "RIFF", size and "WAVE" fields. Each chunk is a
            // 4-byte id and a 4-byte length, read little-endian by BitConverter on little-endian
            // hosts.
            int pos = 12;
            ushort channels = 0;
            int rate = 0;
            ushort bits = 0;
            byte[] data = null;
            while (pos + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int chunk = BitConverter.ToInt32(bytes, pos + 4);
                if (chunk < 0) break;
                int body = pos + 8;
                // Inside the fmt body, the channel count is at offset 2, the sample rate at 4 and
                // the bits per sample at 14.
                if (id == "fmt " && body + 16 <= bytes.Length)
                {
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                }
                else if (id == "data")
                {
                    // A data chunk whose stated length runs past the end of the file is cut to the
                    // bytes actually present.
                    int len = Mathf.Min(chunk, bytes.Length - body);
                    data = new byte[len];
                    Array.Copy(bytes, body, data, 0, len);
                    break;
                }
                // Chunks are padded to an even length, so a 17-byte chunk places the next one at
                // body + 18.
                pos = body + chunk + (chunk % 2);
            }

            if (data == null || channels == 0 || rate == 0 || bits != 16) return null;
            int samples = data.Length / 2;
            float[] floats = new float[samples];
            for (int i = 0; i < samples; i++)
                floats[i] = (short)(data[i * 2] | (data[i * 2 + 1] << 8)) / 32768f;

            // The samples are interleaved, so 88200 values in 2 channels are 44100 frames, which
            // is one second at 44100 Hz.
            int framesPerChannel = samples / channels;
            AudioClip clip = AudioClip.Create(string.IsNullOrEmpty(clipName) ? "SparkleTimeStop" : clipName,
                framesPerChannel, channels, rate, false);
            clip.SetData(floats, 0);
            return clip;
        }

        /// <summary>日志里显示当前音效相关配置，便于确认改动生效。</summary>
        public static string Summary()
        {
            // Returns an empty string when both sounds are disabled.
            string s = string.Empty;
            if (_enabled != null && _enabled.Value)
            {
                string name = (_fileName == null || string.IsNullOrEmpty(_fileName.Value)) ? DefaultFileName : _fileName.Value;
                s += "\n  · 极性力场音效：时间停止期间" + ((_loop == null || _loop.Value) ? "循环" : "") + "播放 " + name + "，技能结束不再补结束音。";
            }
            if (_layerEnabled != null && _layerEnabled.Value)
            {
                string layer = (_layerFileName == null || string.IsNullOrEmpty(_layerFileName.Value)) ? DefaultLayerFileName : _layerFileName.Value;
                s += "\n  · 极性力场每层音效：每消耗一层充能播放一次 " + layer + "。";
            }
            return s;
        }

        // ------------------------------------------------------------------
        // 诊断 / 跟随游戏音量
        // ------------------------------------------------------------------
        private static bool Diagnostics { get { return _diagnostics != null && _diagnostics.Value; } }
        /// <summary>
        /// A null entry counts as true, matching the config default.
        /// </summary>
        private static bool RespectGameVolume() { return _respectGameVolume == null || _respectGameVolume.Value; }

        /// <summary>配置音量 × 游戏主音量 × 游戏特效音量，夹到 0~1。返回 -1 表示不该播。</summary>
        private static float EffectiveVolume(ConfigEntry<float> entry)
        {
            // A null entry gives 1. Otherwise the configured value is clamped first, so 1.5
            // becomes 1.
            float configured = entry == null ? 1f : Mathf.Clamp01(entry.Value);
            if (!RespectGameVolume()) return configured;
            float scale = RallaTra.Shared.GameAudio.VolumeScale;
            // A scale at or below 0.0005 returns the -1 "do not play" signal. Otherwise, for
            // example, a configured 0.8 times a scale of 0.5 gives 0.4.
            if (scale <= 0.0005f) return -1f;
            return Mathf.Clamp01(configured * scale);
        }

        private static bool Muted()
        {
            // Logged only once per process, however many muted calls follow.
            if (!_mutedLogged)
            {
                _mutedLogged = true;
                Log(LogLevel.Info, "「极性力场」音效：游戏内 " +
                    RallaTra.Shared.GameAudio.Describe() + "，这次不播（把主音量 / 特效音量调回来就会重新出声）。");
            }
            // Always true, and every caller ignores the result.
            return true;
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
