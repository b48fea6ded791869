/*
 * Plays WAV files through either a Unity AudioSource or the Windows PlaySound API, choosing by
 * PreferUnity. Volume, start offset and length cuts are made by writing a trimmed, gain-scaled
 * 16-bit PCM copy to the temp folder. The Windows path plays that copy, while the Unity path loads
 * the copy with gain 1 and sets the AudioSource volume instead. FindPcm16 locates the format and
 * sample data in a RIFF file, WriteHeader builds a fresh 44-byte header, and decoded clips are
 * cached per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace RallaTra.Shared
{
	// 自带音效播放器：Unity 的 AudioSource（音量可控），或 Windows 系统播放器（winmm PlaySound，
	// 自己调不了音量 → 先生成一个按增益缩放过的 16bit PCM 临时副本再播）。
	// PreferUnity = false：直接走系统播放器；true：先试 Unity，起播失败再退回系统播放器。
	internal sealed class CustomSfx
	{
		[DllImport("winmm.dll", CharSet = CharSet.Auto)]
		private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);
		/// <summary>
		/// Flags for PlaySound: treat the string as a file name, return without waiting, and stay
		/// silent instead of playing a default sound when the file fails.
		/// </summary>
		private const uint SND_FILENAME = 0x00020000;
		private const uint SND_ASYNC = 0x00000001;
		private const uint SND_NODEFAULT = 0x00000002;

		private readonly string _id;
		private readonly ManualLogSource _log;
		private readonly string _label;
		/// <summary>
		/// Decoded clips keyed by file path; failed decodes are stored as null, so a bad file is
		/// read and reported only once.
		/// </summary>
		private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
		/// <summary>
		/// Created on the first Unity playback and reused for every later sound, so a new sound
		/// cuts off the previous one.
		/// </summary>
		private AudioSource _source;

		public CustomSfx(string id, ManualLogSource log, string label)
		{
			_id = id;
			_log = log;
			_label = label;
		}

		public bool PreferUnity { get; set; }

		/// <summary>Unity 播放器的默认音量（0..1）；Play 带的音量优先。</summary>
		public float Volume { get; set; } = 1f;

		/// <summary>先把文件读成 AudioClip，免得第一次播时卡一下。</summary>
		public void Preload(string path)
		{
			// Missing files are ignored without a message; a file that is not 16-bit PCM still
			// logs its warning here.
			if (!string.IsNullOrEmpty(path) && File.Exists(path)) GetClip(path);
		}

		/// <summary>maxSeconds &lt;= 0 = 整段播完；startSeconds = 跳过开头几秒。起播成功返回 true。</summary>
		public bool Play(string path, float volume, float maxSeconds, float startSeconds)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
			// Falls through to the Windows player whenever Unity playback fails or returns false.
			if (PreferUnity && PlayUnity(path, volume, maxSeconds, startSeconds)) return true;
			// Only full volume with no cut plays the original file; anything else needs a
			// processed copy.
			bool plain = volume >= 0.999f && maxSeconds <= 0f && startSeconds <= 0f;
			string play = plain ? path : WriteCopy(path, volume, startSeconds, maxSeconds);
			// If the copy could not be made, the original plays untouched, so the volume and the
			// cuts are lost for that call.
			if (string.IsNullOrEmpty(play)) play = path;
			bool ok = PlaySound(play, IntPtr.Zero, SND_FILENAME | SND_ASYNC | SND_NODEFAULT);
			if (!ok) Log(LogLevel.Warning, _label + "：Windows 系统播放器起播失败 " + play);
			return ok;
		}

		/// <summary>生成按 volume 缩放过样本的 16bit PCM 临时副本并返回其路径；失败返回 null。</summary>
		public static string ApplyGain(string wavPath, float volume)
		{
			// Gain is clamped to 0..1, so this can only make a file quieter or leave it as it is.
			return WriteCopy(wavPath, volume, 0f, 0f);
		}

		private bool PlayUnity(string path, float volume, float maxSeconds, float startSeconds)
		{
			try
			{
				// 截取开头 / 最多几秒：先切出一个副本再读成片段。
				string file = maxSeconds > 0f || startSeconds > 0f ? WriteCopy(path, 1f, startSeconds, maxSeconds) : path;
				AudioClip clip = GetClip(string.IsNullOrEmpty(file) ? path : file);
				if (clip == null) return false;
				if (_source == null)
				{
					GameObject host = new GameObject("RallaTra_Sfx_" + _id);
					// Keeps the host object alive across scene loads, so the source and its clip
					// survive.
					UnityEngine.Object.DontDestroyOnLoad(host);
					_source = host.AddComponent<AudioSource>();
					_source.playOnAwake = false;
					// A spatial blend of 0 plays the sound as 2D, whatever the host object's
					// position.
					_source.spatialBlend = 0f;
					_source.volume = Volume;
				}
				_source.Stop();
				_source.clip = clip;
				_source.loop = false;
				_source.volume = Mathf.Clamp01(volume);
				_source.Play();
				// Reports whether the source actually started, letting Play fall back otherwise.
				return _source.isPlaying;
			}
			catch (Exception e)
			{
				Log(LogLevel.Warning, _label + "：Unity 播放器起播失败（" + e.Message + "），改用系统播放器。");
				return false;
			}
		}

		private AudioClip GetClip(string path)
		{
			if (_clips.TryGetValue(path, out AudioClip cached)) return cached;
			AudioClip clip = null;
			byte[] bytes = File.ReadAllBytes(path);
			if (FindPcm16(bytes, out int channels, out int rate, out int start, out int length))
			{
				float[] samples = new float[length / 2];
				// Each sample is two little-endian bytes read as a signed short and divided by
				// 32768, giving roughly -1..1; samples stay interleaved by channel.
				for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[start + i * 2] | (bytes[start + i * 2 + 1] << 8)) / 32768f;
				// Clip length is counted in frames: 88200 data bytes in stereo give 44100 samples
				// and 22050 frames.
				clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
				clip.SetData(samples, 0);
			}
			else
			{
				Log(LogLevel.Warning, _label + "：" + path + " 不是 16bit PCM 的 wav，Unity 播放器读不了。");
			}
			_clips[path] = clip;
			return clip;
		}

		private static string WriteCopy(string wavPath, float volume, float startSeconds, float maxSeconds)
		{
			try
			{
				byte[] bytes = File.ReadAllBytes(wavPath);
				if (!FindPcm16(bytes, out int channels, out int rate, out int start, out int length)) return null;
				int frame = channels * 2;
				// Start offset in bytes, clamped to the data: stereo at 44100 Hz with startSeconds
				// 0.5 skips 22050 frames, which is 88200 bytes.
				int skip = Math.Min(length / frame, Math.Max(0, (int)(startSeconds * rate))) * frame;
				int take = length - skip;
				// A length cut of 1 second on the same file caps take at 176400 bytes.
				if (maxSeconds > 0f) take = Math.Min(take, (int)(maxSeconds * rate) * frame);
				float gain = Mathf.Clamp01(volume);

				byte[] output = new byte[44 + take];
				WriteHeader(output, channels, rate, take);
				// Steps through one 16-bit sample at a time; a stray odd last byte is left at
				// zero.
				for (int i = 0; i + 1 < take; i += 2)
				{
					int at = start + skip + i;
					short sample = (short)(bytes[at] | (bytes[at + 1] << 8));
					// The scaled value is rounded and clamped to the short range before it is
					// written back little-endian.
					short scaled = (short)Mathf.Clamp(Mathf.RoundToInt(sample * gain), short.MinValue, short.MaxValue);
					output[44 + i] = (byte)scaled;
					output[44 + i + 1] = (byte)(scaled >> 8);
				}

				// The name carries gain, skip and take, so each setting gets its own temp file and
				// repeating a setting overwrites the same file.
				string name = "RallaTra_" + Path.GetFileNameWithoutExtension(wavPath) + "_" + Mathf.RoundToInt(gain * 1000f) + "_" + skip + "_" + take + ".wav";
				string path = Path.Combine(Path.GetTempPath(), name);
				File.WriteAllBytes(path, output);
				return path;
			}
			catch (Exception)
			{
				return null;
			}
		}

		// RIFF/WAVE 里找 16bit PCM 的 "fmt " 与 "data" 块。
		private static bool FindPcm16(byte[] bytes, out int channels, out int rate, out int dataStart, out int dataLength)
		{
			channels = 0;
			rate = 0;
			dataStart = 0;
			dataLength = 0;
			if (bytes == null || bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return false;
			int bits = 0;
			int pos = 12;
			while (pos + 8 <= bytes.Length)
			{
				string id = Encoding.ASCII.GetString(bytes, pos, 4);
				int chunk = BitConverter.ToInt32(bytes, pos + 4);
				if (chunk < 0) break;
				int body = pos + 8;
				if (id == "fmt " && body + 16 <= bytes.Length)
				{
					channels = BitConverter.ToUInt16(bytes, body + 2);
					rate = BitConverter.ToInt32(bytes, body + 4);
					bits = BitConverter.ToUInt16(bytes, body + 14);
				}
				else if (id == "data")
				{
					dataStart = body;
					// Clipped to the bytes actually present when the size field claims more.
					dataLength = Math.Min(chunk, bytes.Length - body);
					break;
				}
				// Next chunk: skip the 8-byte header and the body, plus one pad byte when the size
				// is odd.
				pos = body + chunk + (chunk % 2);
			}
			// Fails if no fmt chunk came before data, if the samples are not 16-bit, or if the
			// data is empty.
			return channels > 0 && rate > 0 && bits == 16 && dataLength > 0;
		}

		private static void WriteHeader(byte[] output, int channels, int rate, int dataLength)
		{
			Encoding.ASCII.GetBytes("RIFF").CopyTo(output, 0);
			// The RIFF size counts everything after the first 8 bytes: 36 header bytes plus the
			// data.
			BitConverter.GetBytes(36 + dataLength).CopyTo(output, 4);
			Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(output, 8);
			BitConverter.GetBytes(16).CopyTo(output, 16);
			BitConverter.GetBytes((short)1).CopyTo(output, 20);
			BitConverter.GetBytes((short)channels).CopyTo(output, 22);
			BitConverter.GetBytes(rate).CopyTo(output, 24);
			// Byte rate and block align for 16-bit samples: mono at 22050 Hz gives 44100 bytes per
			// second and 2 bytes per frame.
			BitConverter.GetBytes(rate * channels * 2).CopyTo(output, 28);
			BitConverter.GetBytes((short)(channels * 2)).CopyTo(output, 32);
			BitConverter.GetBytes((short)16).CopyTo(output, 34);
			Encoding.ASCII.GetBytes("data").CopyTo(output, 36);
			BitConverter.GetBytes(dataLength).CopyTo(output, 40);
		}

		private void Log(LogLevel level, string message)
		{
			if (_log != null) _log.Log(level, message);
		}
	}
}
