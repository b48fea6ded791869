/*
 * Reads the game's master and effects volume settings, combining them into one playback factor or
 * formatting them as text for logs.
 */
using RoR2;
using UnityEngine;

namespace RallaTra.Shared
{
	// 游戏内音量设置：主音量 × 特效音量。自带音效（Windows 系统播放器 / Unity 播放器放的）不走游戏的音频总线，
	// 所以要自己乘一遍，游戏里把音量关掉时它才跟着不响。
	internal static class GameAudio
	{
		/// <summary>0..1：主音量 × 特效音量。</summary>
		public static float VolumeScale
		{
			// Each percent is divided by 100 and clamped on its own, e.g. master 80 and effects 50
			// give 0.8 × 0.5 = 0.4; any setting above 100 counts as 1.
			get { return Mathf.Clamp01(AudioManager.volumeMaster / 100f) * Mathf.Clamp01(AudioManager.volumeSfx / 100f); }
		}

		/// <summary>日志用，例如「主音量 80% / 特效音量 100%」。</summary>
		public static string Describe()
		{
			// The "0" format rounds each setting to a whole percent.
			return "主音量 " + AudioManager.volumeMaster.ToString("0") + "% / 特效音量 " + AudioManager.volumeSfx.ToString("0") + "%";
		}
	}
}
