// Stand-in for the game engine (UnityEngine.AudioClip): sound samples held in memory.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here, while in Unity it makes a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }
}
