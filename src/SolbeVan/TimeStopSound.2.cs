/*
 * Plays a looping WAV while time stop is active, starting on Play and ending from Update once
 * TimeStop.IsActive reads false. Play loads the file once and tries a Unity AudioSource; if that
 * is not playing, it switches to the Windows winmm PlaySound call with the same file. While
 * playing, Update runs CheckProgress every 0.6 s of unscaled time, and a playback position that
 * does not move also triggers the switch. _unityAudioBroken then stays set, so every later Play
 * goes straight to the system player.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;


namespace SolbeVan
{
    public static class TimeStopSound
    {
        public const string DefaultFileName = "TimeStopLoop.wav";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _fileName;
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<bool> _loop;
        private static ConfigEntry<bool> _systemFallback;
        private static ConfigEntry<bool> _diagnostics;
        private static ManualLogSource _log;

        /// <summary>
        /// _clipLoaded is set before the load is attempted, so a missing or unreadable file is
        /// tried only once, and _clip stays null after that.
        /// </summary>
        private static AudioClip _clip;
        private static bool _clipLoaded;
        private static AudioSource _source;
        private static GameObject _host;
        private static bool _missingLogged;
        private static bool _playing;

        /// <summary>
        /// Set by GetClip even when the file does not exist; in that case the system player fails
        /// to start and logs a warning.
        /// </summary>
        private static string _clipPath;
        private static bool _usingSystemPlayer;
        /// <summary>
        /// Never cleared once set, so the Unity path is skipped for the rest of the session.
        /// </summary>
        private static bool _unityAudioBroken;
        private static int _lastSamples;
        /// <summary>
        /// Uses unscaled time so the checks keep running even when Time.timeScale is 0.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// These are the Win32 PlaySound flags. SND_FILENAME treats the string as a file path,
        /// SND_ASYNC returns at once, SND_LOOP repeats until stopped, and SND_NODEFAULT plays no
        /// fallback sound when the file cannot be played.
        /// </summary>
        private const uint SND_FILENAME = 0x00020000;
        private const uint SND_ASYNC = 0x00000001;
        private const uint SND_LOOP = 0x00000008;
        private const uint SND_NODEFAULT = 0x00000002;

        /// <summary>
        /// winmm.dll exists only on Windows; Finish calls this with a null sound to stop what it
        /// started.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

        // -------------------- 配置 --------------------

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("PolarField.Sound", "Enabled", true,
                "是否给「极性力场装置」（时间停止）配音效。\n" +
                "true = 时间停止期间循环播放一段自定义音频（默认）；false = 不发声。");
            _fileName = cfg.Bind("PolarField.Sound", "FileName", DefaultFileName,
                "时间停止期间播放的音频文件名，16bit PCM 的 .wav，放在 DLL 同一目录下。\n" +
                "换音频只要把新的 wav 改名放进去（或直接改这里的文件名）再重启游戏。");
            _volume = cfg.Bind("PolarField.Sound", "Volume", 1f,
                "音量（0 ~ 1）。音频本身已经归一化到峰值 0.8，1 = 原样播放；觉得吵就往下调。");
            _loop = cfg.Bind("PolarField.Sound", "Loop", true,
                "音频比时间停止短时是否循环播放。\n" +
                "true = 播完自动从头再来，直到时间停止结束（默认）；false = 只播一次。");

            _systemFallback = cfg.Bind("PolarField.Sound", "SystemFallback", true,
                "Unity 自带音频没声音时是否改用 Windows 系统播放器播（默认开启）。\n" +
                "RoR2 用的是 Wwise，有些环境下 Unity 的 AudioSource 是关掉的，播了也没声；\n" +
                "开启后会在播放 0.6 秒后检查一次，发现没声音就自动换系统播放器并重播。");
            _diagnostics = cfg.Bind("PolarField.Sound", "Diagnostics", true,
                "是否在日志里报告音频是不是真的在播（排查没声音用的）。\n" +
                "true = 每次触发时间停止打一条 Info，说明用的哪种播放方式和检查结果（默认）；\n" +
                "false = 不打。");
        }

        // -------------------- 播放 / 停止 --------------------

        /// <summary>时间停止开始时调用。按配置关掉就不动。</summary>
        public static void Play()
        {
            try
            {
                // A missing entry counts as disabled here, unlike Loop and SystemFallback, which
                // default to on.
                if (_enabled == null || !_enabled.Value) return;

                // Also fills _clipPath, which the system-player branch just below needs, so this
                // call must come first.
                AudioClip clip = GetClip();

                // 上次检测到 Unity 音频没出声就直接改用系统播放器。
                if (_unityAudioBroken && !string.IsNullOrEmpty(_clipPath))
                {
                    StartSystemPlayer();
                    return;
                }

                bool audible = false;
                AudioSource src = null;
                // A null clip, or one with zero samples, skips the AudioSource entirely and is
                // treated as not audible.
                if (clip != null && clip.samples > 0)
                {
                    src = EnsureSource();
                    if (src != null)
                    {
                        src.clip = clip;
                        src.loop = _loop == null || _loop.Value;
                        // Volume is clamped to 0..1, so a config value of 1.5 plays at 1 and -0.2
                        // plays at 0.
                        src.volume = _volume == null ? 1f : Mathf.Clamp01(_volume.Value);
                        src.spatialBlend = 0f;
                        src.Play();
                        // Audibility is judged here only by isPlaying right after Play; a source
                        // that plays without sound is caught later by CheckProgress.
                        audible = src.isPlaying;
                    }
                }

                if (Diagnostics)
                {
                    if (clip == null)
                        Log(LogLevel.Info, "「极性力场」音效：没拿到音频片段。");
                    else
                        Log(LogLevel.Info, "「极性力场」音效：用 Unity AudioSource 起播 " + clip.name
                            + "（" + clip.length.ToString("0.##") + " 秒，" + clip.channels + " 声道，" + clip.frequency + "Hz），isPlaying="
                            + (src == null ? "无播放器" : src.isPlaying.ToString()) + (audible ? "" : " —— Unity 自带音频不可用，改用系统播放器"));
                }

                if (!audible)
                {
                    // With fallback turned off, the method returns without setting _playing, so
                    // Update does nothing and no later check happens.
                    if (_systemFallback == null || _systemFallback.Value)
                    {
                        _unityAudioBroken = true;
                        StartSystemPlayer();
                    }
                    return;
                }

                _playing = true;
                _usingSystemPlayer = false;
                _lastSamples = 0;
                // Resets progress tracking and schedules the first check 0.6 s after the start.
                _nextCheck = Time.unscaledTime + 0.6f;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」音效开始异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>播放 0.6 秒后查一次：Unity 音频没出声就改用系统播放器。</summary>
        private static void CheckProgress()
        {
            float now = Time.unscaledTime;
            if (now < _nextCheck) return;
            _nextCheck = now + 0.6f;

            // System playback gives no position to read, so it is not checked.
            if (_usingSystemPlayer) return;

            AudioSource src = _source;
            int samples = src == null ? 0 : src.timeSamples;
            // Progress means the source is playing and its position either changed or is past
            // zero. For example, last 0 and now 26460 counts as moving, while last 0 and now 0
            // does not.
            bool progressed = src != null && src.isPlaying && (samples != _lastSamples || samples != 0);
            // A non-looping clip that already played to its end stops by itself and is not silent.
            bool finished = !progressed && src != null && !src.loop && !src.isPlaying && src.clip != null
                && (_lastSamples > 0 || src.clip.length <= 0.6f);
            if (finished) return;

            if (Diagnostics)
                Log(LogLevel.Info, "「极性力场」音效检查：Unity AudioSource，isPlaying="
                    + (src == null ? "无" : src.isPlaying.ToString()) + "，播放位置 " + samples + " / "
                    + (_clip == null ? 0 : _clip.samples) + (progressed ? "（在走）" : "（没动，听不见）"));

            if (progressed) { _lastSamples = samples; return; }

            // With fallback off, a stalled source is only recorded, never replaced.
            if (_systemFallback != null && !_systemFallback.Value) { _lastSamples = samples; return; }

            // The Unity source is stopped before the switch so both players do not run together.
            try { if (src != null && src.isPlaying) src.Stop(); } catch (Exception e) { Log(LogLevel.Warning, "「极性力场」音效：停掉 Unity 播放失败 " + e.Message); }
            _unityAudioBroken = true;
            StartSystemPlayer();
        }

        /// <summary>
        /// Starts the file through winmm, with the loop flag following the Loop setting. Only on
        /// success does it set _usingSystemPlayer, which Finish needs to stop it; on failure the
        /// state is left as it was.
        /// </summary>
        private static void StartSystemPlayer()
        {
            if (string.IsNullOrEmpty(_clipPath)) return;
            uint flags = SND_FILENAME | SND_ASYNC | SND_NODEFAULT;
            if (_loop == null || _loop.Value) flags |= SND_LOOP;
            if (PlaySound(_clipPath, IntPtr.Zero, flags))
            {
                _usingSystemPlayer = true;
                _playing = true;
                Log(LogLevel.Warning, "「极性力场」音效：改用 Windows 系统播放器播放 " + _clipPath
                    + "（Unity 自带音频在本机没出声，游戏可能把它关了）。");
            }
            else
                Log(LogLevel.Warning, "「极性力场」音效：系统播放器也没能起播 " + _clipPath);
        }

        /// <summary>每帧轮询：时间停止进行中就让它放完/循环着；结束才停（见 Finish）。</summary>
        public static void Update()
        {
            try
            {
                if (!_playing) return;

                // While TimeStop.IsActive is true, the sound keeps going and progress is checked;
                // on the first frame it reads false, Finish runs.
                if (TimeStop.IsActive) { CheckProgress(); return; }
                Finish();
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」音效结束异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>时间停止结束时调用：停掉音效。</summary>
        public static void Finish()
        {
            try
            {
                if (_source != null && _source.isPlaying) _source.Stop();
                if (_usingSystemPlayer)
                {
                    // A null sound name stops whatever PlaySound is currently playing.
                    PlaySound(null, IntPtr.Zero, 0);
                    _usingSystemPlayer = false;
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」音效停止异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                // Cleared in finally so Update stops polling even if stopping threw.
                _playing = false;
            }
        }

        // -------------------- 内部：载入音频 --------------------

        private static AudioClip GetClip()
        {
            if (_clipLoaded) return _clip;
            _clipLoaded = true;

            string file = _fileName == null || string.IsNullOrEmpty(_fileName.Value) ? DefaultFileName : _fileName.Value;

            string path = null;
            try
            {
                // The file is looked for next to the plugin assembly. An empty directory leaves
                // path null, and the file is then reported missing.
                string dir = Path.GetDirectoryName(typeof(TimeStopSound).Assembly.Location);
                if (!string.IsNullOrEmpty(dir)) path = Path.Combine(dir, file);
            }
            catch (Exception e) { Log(LogLevel.Warning, "「极性力场」音效：定位音频文件失败 " + e.Message); return null; }

            _clipPath = path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Log(LogLevel.Warning, "「极性力场」音效：找不到音频文件 " + path + "（把 wav 放到 DLL 同目录，或改配置 PolarField.Sound.FileName）。");
                }
                return null;
            }

            try
            {
                // LoadWav returns null for anything it cannot parse. An exception here leaves
                // _clip null, and since _clipLoaded is already set, the read is not retried.
                _clip = LoadWav(File.ReadAllBytes(path), file);
                if (_clip == null)
                    Log(LogLevel.Warning, "「极性力场」音效：音频文件解析失败 " + path + "（只支持 16bit PCM 的 .wav）。");
                else if (Diagnostics)
                    Log(LogLevel.Info, "「极性力场」音效：已读到 " + path + "（" + _clip.length.ToString("0.##") + " 秒，"
                        + _clip.channels + " 声道，" + _clip.frequency + "Hz）" + (_clip.samples > 0 ? "。" : " —— 片段是空的，Unity 自带音频被游戏关掉了。"));
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「极性力场」音效：读取音频异常 " + e.GetType().Name + " " + e.Message);
            }

            return _clip;
        }

        private static AudioSource EnsureSource()
        {
            if (_source != null) return _source;

            if (_host == null)
            {
                _host = new GameObject("SparkleTimeStopSound");
                // HideAndDontSave plus DontDestroyOnLoad keep the host out of the hierarchy and
                // alive across scene loads.
                _host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }

            _source = _host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;   // 2D
            _source.dopplerLevel = 0f;
            _source.reverbZoneMix = 0f;
            return _source;
        }

        /// <summary>解析 16bit PCM .wav（RIFF "fmt " + "data"），归一化到 [-1,1] 的交错样本。非 16bit PCM 返回 null。</summary>
        private static AudioClip LoadWav(byte[] bytes, string clipName)
        {
            // 44 bytes is the smallest input accepted. That is 12 bytes for RIFF/WAVE, 24 for an
            // 8-byte chunk header plus a 16-byte fmt body, and 8 for the data chunk header.
            if (bytes == null || bytes.Length < 44) return null;
            if (Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;

            // Chunks start after the 12-byte RIFF header; each has a 4-byte id and a 4-byte size,
            // then its body.
            int pos = 12;
            ushort channels = 0, bits = 0;
            int sampleRate = 0;
            byte[] dataBytes = null;

            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (size < 0) break;
                int body = pos + 8;

                if (id == "fmt " && body + 16 <= bytes.Length)
                {
                    // Reads channels at offset 2, sample rate at offset 4 and bits per sample at
                    // offset 14 of the fmt body.
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    sampleRate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                }
                else if (id == "data")
                {
                    // A data chunk that claims more bytes than the file holds is cut to what is
                    // there. Scanning stops at the first data chunk, so fmt must come before it.
                    int avail = Mathf.Min(size, bytes.Length - body);
                    dataBytes = new byte[avail];
                    Array.Copy(bytes, body, dataBytes, 0, avail);
                    break;
                }

                // Chunk bodies are padded to an even length: a 17-byte chunk moves pos to body +
                // 18.
                pos = body + size + (size % 2);
            }

            // Only 16-bit data with a known channel count and sample rate gets through; a data
            // chunk with no fmt chunk before it fails here.
            if (dataBytes == null || channels == 0 || sampleRate == 0 || bits != 16) return null;

            // Two bytes per sample; a trailing odd byte is dropped.
            int sampleCount = dataBytes.Length / 2;
            float[] data = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
                data[i] = (short)(dataBytes[i * 2] | (dataBytes[i * 2 + 1] << 8)) / 32768f;

            // AudioClip length is counted in frames: 88200 stereo samples make 44100 frames, one
            // second at 44100 Hz.
            int frames = sampleCount / channels;
            AudioClip clip = AudioClip.Create(string.IsNullOrEmpty(clipName) ? "SparkleTimeStop" : clipName, frames, channels, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // -------------------- 其它 --------------------

        public static string Summary()
        {
            // Returns an empty string when disabled, so it adds nothing to the load message.
            if (_enabled == null || !_enabled.Value) return string.Empty;
            string f = _fileName == null || string.IsNullOrEmpty(_fileName.Value) ? DefaultFileName : _fileName.Value;
            return "\n  · 极性力场音效：时间停止期间" + (_loop == null || _loop.Value ? "循环" : "") + "播放 " + f + "，技能结束不再补结束音。";
        }

        private static bool Diagnostics
        {
            // A missing entry means no diagnostics.
            get { return _diagnostics != null && _diagnostics.Value; }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
                _log.Log(level, message);
        }
    }
}
