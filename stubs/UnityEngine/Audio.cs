// Stand-in for the Unity engine's sound (AudioClip with its sample data, AudioSource, UnityEngine.Audio mixer groups):
// only what the plug-in and the other stand-ins call. Nothing is heard: clips keep their samples, sources keep their
// settings and report playback against the game clock.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored: the clip always gets a zeroed sample buffer of
        /// lengthSamples × channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            clip.m_data = new float[Math.Max(0, lengthSamples * channels)];
            return clip;
        }

        /// <summary>Copies samples (interleaved by channel) starting at <paramref name="offsetSamples"/>.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
                data[i] = m_data[(start + i) % m_data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
                m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized] private bool m_playing;
        [NonSerialized] private float m_startTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Seconds into the clip (game clock × pitch; wraps when looping).</summary>
        public float time
        {
            get
            {
                if (!m_playing || !clip) return 0f;
                float t = (Time.time - m_startTime) * Math.Abs(pitch);
                return loop && clip.length > 0f ? t % clip.length : Math.Min(t, clip.length);
            }
            set => m_startTime = Time.time - value / Math.Max(Math.Abs(pitch), 1e-6f);
        }

        public bool isPlaying
            => m_playing && clip && isActiveAndEnabled && (loop || (Time.time - m_startTime) * Math.Abs(pitch) < clip.length);

        /// <summary>
        /// Nothing is heard: Play only notes the game time so that time and isPlaying can be worked
        /// out from it, whereas Unity really plays the clip.
        /// </summary>
        public void Play()
        {
            m_playing = true;
            m_startTime = Time.time;
        }
        public void Stop() => m_playing = false;
        /// <summary>
        /// Pause works like Stop here and forgets the position, so time reads 0 afterwards; Unity
        /// keeps the paused position so that UnPause can carry on from it.
        /// </summary>
        public void Pause() => m_playing = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
