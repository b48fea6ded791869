/*
 * Plays a custom sound once per parry when Merc's Shift parry first absorbs damage. Init binds the
 * settings, builds a CustomSfx player and preloads whichever file ResolvePath picks.
 * NotifyAbsorbed keeps a set of bodies so only the first absorption after a new skill use plays,
 * and ResetSkill clears a body's mark. Play resolves the file, which is cached in _resolved, and
 * scales volume by the game's volume when that setting is on. It then hands the path, volume,
 * length cap and start offset to the player. Failures are logged once, and exceptions are never
 * thrown into the damage path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RallaTra.Shared;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 雇佣兵 Shift「破招」成功吸收到伤害时，额外播一段自己的音效。
    /// 每次新的格挡只在首次吸收时播一次。
    /// </summary>
    public static class MercParrySound
    {
        /// <summary>
        /// Every sound setting is bound under this section.
        /// </summary>
        private const string SectionName = "MercParry.Sound";

        /// <summary>默认的音效文件路径。</summary>
        public const string DefaultFilePath = "C:/Users/Administrator/Videos/Captures/counter.mp3";
        /// <summary>插件目录下随包的音频文件，配置的文件读不了时用它。</summary>
        private const string BundledFileName = "MercParryCounter.wav";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _filePath;
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<float> _maxSeconds;
        private static ConfigEntry<float> _startSeconds;
        private static ConfigEntry<bool> _preferUnity;
        private static ConfigEntry<bool> _respectGameVolume;
        private static ConfigEntry<bool> _diagnostics;

        private static ManualLogSource _log;
        /// <summary>
        /// The player is built once in Init; Play treats a null player as a failed start.
        /// </summary>
        private static CustomSfx _player;
        /// <summary>
        /// This caches the chosen path. ResolvePath writes it whenever it finds a file, and reuses
        /// it while that file still exists.
        /// </summary>
        private static string _resolved;
        /// <summary>
        /// This one flag guards both the missing-file and the failed-start warnings, so only the
        /// first of either is ever logged.
        /// </summary>
        private static bool _missingLogged;
        private static bool _playedLogged;
        /// <summary>
        /// This flag makes the muted-by-game-volume notice print only once per session.
        /// </summary>
        private static bool _mutedLogged;

        // RoR2.CharacterBody 不重写 Equals，HashSet 按引用相等——每名技能体独立提示
        private static readonly HashSet<CharacterBody> _played = new HashSet<CharacterBody>();

        public static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _enabled = config.Bind(SectionName, "Enabled", true,
                "雇佣兵 Shift「破招」成功吸收到伤害时是否播放额外音效。true = 播，false = 不播。");
            _filePath = config.Bind(SectionName, "FilePath", DefaultFilePath,
                "音效文件的完整路径。支持 16bit PCM 的 .wav（最稳）；.mp3 / .m4a 等要看系统有没有对应解码器。\n" +
                "找不到时的回退顺序：这里填的文件 → 同目录下的同名 .wav → DLL 目录里的 " + BundledFileName + "。");
            _volume = config.Bind(SectionName, "Volume", 0.7f,
                "音量（0 ~ 1）。1 = 原音量，0.7 = 比原来小 30%（默认）。\n" +
                "走 Unity 播放器时直接改音量；走 Windows 系统播放器时，会先生成一份衰减过的临时 wav 再播（只支持 16bit PCM 的 wav 源文件）。");
            _maxSeconds = config.Bind(SectionName, "MaxSeconds", 0f,
                "最多播几秒。0 或负数 = 整段播完（默认）。音效文件很长时可以设成 1.5 之类只播个头。");
            _startSeconds = config.Bind(SectionName, "StartOffsetSeconds", 0f,
                "跳过音频开头几秒再起播。音频文件前面带一段静音（录屏 / 剪辑残留）时用它对齐，免得听起来「慢半拍」。\n" +
                "0 = 从头播（默认）。随包那份 " + BundledFileName + " 已经剪掉了开头的 1.9 秒静音，一般不用改这里。");
            _preferUnity = config.Bind(SectionName, "PreferUnityAudioSource", false,
                "是否优先用 Unity 自带的播放器（音量可控）。\n" +
                "false = 直接用 Windows 系统播放器（默认，保证听得见）；\n" +
                "true = 先试 Unity，起播失败再退回系统播放器。");
            _respectGameVolume = config.Bind(SectionName, "RespectGameVolume", true,
                "音量是否跟着游戏内设置里的「主音量」和「特技效果音量」一起变。\n" +
                "true = 最终音量 = 上面的 Volume × 主音量 × 特效音量（默认）；\n" +
                "      主音量或特效音量任意一个拉到 0 就完全不播。\n" +
                "false = 只按上面的 Volume 播，不管游戏内音量设置。\n" +
                "（这个音效是 Windows 系统播放器 / Unity 播放器放出来的，不走游戏自己的音频总线，\n" +
                "  所以不乘一遍的话，游戏里把音量关掉它照样响。）");
            _diagnostics = config.Bind(SectionName, "Diagnostics", true,
                "是否在日志里报告用的是哪个音频文件、哪种播放方式（排查没声音用的）。true = 报（默认）。");

            // PreferUnity and the default Volume are taken from config only here, so changing
            // either needs a new Init.
            _player = new CustomSfx("VelreTix", _log, "破招音效");
            _player.PreferUnity = _preferUnity != null && _preferUnity.Value;
            var volume = _volume == null ? 1f : _volume.Value;
            // The volume is clamped to 0–1: 1.3 becomes 1 and -0.2 becomes 0.
            _player.Volume = volume < 0f ? 0f : (volume > 1f ? 1f : volume);

            // 预加载音频文件
            var path = ResolvePath();
            // Preloading happens only when a file was found; otherwise the first Play searches
            // again.
            if (!string.IsNullOrEmpty(path))
            {
                _player.Preload(path);
                if (_diagnostics != null && _diagnostics.Value)
                {
                    Log(LogLevel.Info, "破招音效：使用音频文件 " + path + (_player.PreferUnity ? "（优先 Unity 播放器）" : "（Windows 系统播放器）"));
                }
            }
        }

        public static string Summary()
        {
            // An empty string before Init means the load line gets no sound tag at all.
            if (_enabled == null)
            {
                return string.Empty;
            }

            return _enabled.Value ? " [破招音效:开]" : " [破招音效:关]";
        }

        /// <summary>破招吸收到伤害时调用；isNewSkill 为 true 表示这是一次新的格挡。</summary>
        public static void NotifyAbsorbed(CharacterBody body, bool isNewSkill)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || body == null)
                {
                    return;
                }

                // Clearing the mark before the Contains check lets the first absorption of a new
                // skill use play even if the body played last time. With true, then false, then
                // true, it plays, skips, then plays.
                if (isNewSkill)
                {
                    // 新的一次格挡 → 允许再提示一次
                    _played.Remove(body);
                }

                if (_played.Contains(body))
                {
                    return;
                }

                // The body is marked before Play, so if Play throws, the sound is not retried
                // until the next new skill use or ResetSkill.
                _played.Add(body);
                Play();
            }
            catch (Exception e)
            {
                // 绝不能让音效异常把伤害管线打断
                Log(LogLevel.Warning, "破招音效播放异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 擦掉该技能体的已播放标记。
        /// </summary>
        public static void ResetSkill(CharacterBody body)
        {
            // Null bodies are ignored. Removing a body that was never marked does nothing.
            if (body != null)
            {
                _played.Remove(body);
            }
        }

        private static void Play()
        {
            // If ResolvePath returns null, _resolved stays null and the next Play searches the
            // disk again.
            var path = _resolved ?? (_resolved = ResolvePath());
            if (string.IsNullOrEmpty(path))
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Log(LogLevel.Warning, "破招音效：找不到能播的音频文件（配置路径 "
                        + (_filePath == null ? DefaultFilePath : _filePath.Value)
                        + "，也没有同名的 .wav 或 DLL 目录里的 " + BundledFileName + "）。");
                }

                return;
            }

            // Volume, cap and offset are read live from config on each play; a MaxSeconds of 0 or
            // less plays the whole clip.
            var volume = _volume == null ? 1f : _volume.Value;
            var maxSeconds = _maxSeconds == null ? 0f : _maxSeconds.Value;
            var startSeconds = _startSeconds == null ? 0f : _startSeconds.Value;

            // 按游戏内的主音量 / 特效音量缩放
            if (RespectGameVolume())
            {
                // Example: a scale of 0.0004 skips playback, while a scale of 0.5 with Volume 0.7
                // plays at 0.35.
                var scale = GameAudio.VolumeScale;
                if (scale <= 0.0005f)
                {
                    if (!_mutedLogged)
                    {
                        _mutedLogged = true;
                        Log(LogLevel.Info, "破招音效：游戏内 " + GameAudio.Describe() + "，这次不播（把主音量 / 特效音量调回来就会重新出声）。");
                    }

                    return;
                }

                volume *= scale;
            }

            // A false return from the player counts as a failed start and takes the same once-only
            // warning path as a missing file.
            if (_player == null || !_player.Play(path, volume, maxSeconds, startSeconds))
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Log(LogLevel.Warning, "破招音效：起播失败 " + path + "（系统解码器不支持这个格式？换 16bit PCM 的 wav 试试）。");
                }

                return;
            }

            // Only the first successful play is reported, and the volume shown is the one after
            // scaling.
            if (_diagnostics != null && _diagnostics.Value && !_playedLogged)
            {
                _playedLogged = true;
                Log(LogLevel.Info, "破招音效：已播放 " + path + (_player != null && _player.PreferUnity ? "（Unity 播放器）" : "（Windows 系统播放器）")
                    + "，音量 " + (volume * 100f).ToString("0") + "%" + (RespectGameVolume() ? "（已按游戏内 " + GameAudio.Describe() + " 缩放）" : "")
                    + " —— 每次技能首次吸收到伤害时播一次。");
            }
        }

        private static bool RespectGameVolume()
        {
            // A null entry, before Init, counts as true, which matches the bound default.
            return _respectGameVolume == null || _respectGameVolume.Value;
        }

        /// <summary>优先级：配置里填的文件（能读就用）→ 同目录下的同名 .wav（配置填的不是 wav 时）→ DLL 目录里的 MercParryCounter.wav。</summary>
        private static string ResolvePath()
        {
            // A cached path is reused only while the file still exists; if it was deleted, the
            // search runs again.
            if (!string.IsNullOrEmpty(_resolved) && File.Exists(_resolved))
            {
                return _resolved;
            }

            // An empty configured path falls back to DefaultFilePath.
            var wanted = _filePath == null || string.IsNullOrEmpty(_filePath.Value) ? DefaultFilePath : _filePath.Value;
            if (!string.IsNullOrEmpty(wanted) && File.Exists(wanted))
            {
                // The extension check ignores case, so ".WAV" is returned directly as well.
                if (string.Equals(Path.GetExtension(wanted), ".wav", StringComparison.OrdinalIgnoreCase))
                {
                    return _resolved = wanted;
                }

                // 配置的文件不是 wav 时，优先用同目录下同名的 .wav
                try
                {
                    // Example: a configured "counter.mp3" looks for "counter.wav" in the same
                    // folder.
                    var sibling = Path.ChangeExtension(wanted, ".wav");
                    if (!string.IsNullOrEmpty(sibling) && File.Exists(sibling))
                    {
                        if (_diagnostics != null && _diagnostics.Value)
                        {
                            Log(LogLevel.Info, "破招音效：配置的文件 " + wanted + " 不是 wav（Unity 在 Windows 上放不了 MP4/AAC），改用同名的 " + Path.GetFileName(sibling) + "。");
                        }

                        return _resolved = sibling;
                    }
                }
                catch (Exception)
                {
                    // 忽略，继续回退到原路径
                }

                // With no sibling .wav, the configured non-wav file is used as it is.
                return _resolved = wanted;
            }

            try
            {
                // The bundled file is looked for next to this assembly's DLL.
                var dir = Path.GetDirectoryName(typeof(MercParrySound).Assembly.Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    var bundled = Path.Combine(dir, BundledFileName);
                    if (File.Exists(bundled))
                    {
                        return _resolved = bundled;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略，返回 null 交诊断处理
            }

            // Null means no candidate exists; Play then logs the missing-file warning once.
            return null;
        }

        private static void Log(LogLevel level, string message)
        {
            // This is the same prefixed logger as in the other modules, and it stays silent until
            // Init sets _log.
            if (_log != null) _log.Log(level, "[" + MercModule.PluginName + "] " + message);
        }
    }
}
