// Stand-in for the Unity engine's audio types: clips keep their samples, sources keep their
// settings and know whether they play; nothing is heard.
namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono, Stereo, Quad, Surround, Mode5point1, Mode7point1, Prologic }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioClip : Object
    {
        int m_samples;
        int m_channels;
        int m_frequency;
        AudioClipLoadType m_loadType = AudioClipLoadType.DecompressOnLoad;
        float[] m_data = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.m_samples = Mathf.Max(0, lengthSamples);
            clip.m_channels = Mathf.Max(1, channels);
            clip.m_frequency = Mathf.Max(1, frequency);
            clip.m_loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
            clip.m_data = new float[clip.m_samples * clip.m_channels];
            return clip;
        }

        public int samples => m_samples;
        public int channels => m_channels;
        public int frequency => m_frequency;
        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;
        public AudioClipLoadType loadType => m_loadType;

        // Interleaved samples from frame offsetSamples on; what lies past the end reads as silence.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int from = Mathf.Max(0, offsetSamples) * m_channels;
            for (int i = 0; i < data.Length; i++) data[i] = from + i < m_data.Length ? m_data[from + i] : 0f;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int from = Mathf.Max(0, offsetSamples) * m_channels;
            for (int i = 0; i < data.Length && from + i < m_data.Length; i++) m_data[from + i] = data[i];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        AudioClip m_clip;
        float m_volume = 1f;
        float m_pitch = 1f;
        bool m_loop;
        bool m_playOnAwake = true;
        float m_spatialBlend;
        float m_minDistance = 1f;
        float m_maxDistance = 500f;
        AudioRolloffMode m_rolloffMode = AudioRolloffMode.Logarithmic;
        Audio.AudioMixerGroup m_outputAudioMixerGroup;
        float m_dopplerLevel = 1f;
        float m_spread;
        int m_priority = 128;
        bool m_bypassListenerEffects;
        bool m_bypassReverbZones;
        float m_time;
        bool m_playing;
        float m_playEnd;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_minDistance; set => m_minDistance = value; }
        public float maxDistance { get => m_maxDistance; set => m_maxDistance = value; }
        public AudioRolloffMode rolloffMode { get => m_rolloffMode; set => m_rolloffMode = value; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_outputAudioMixerGroup; set => m_outputAudioMixerGroup = value; }
        public float dopplerLevel { get => m_dopplerLevel; set => m_dopplerLevel = value; }
        public float spread { get => m_spread; set => m_spread = value; }
        public int priority { get => m_priority; set => m_priority = value; }
        public bool bypassListenerEffects { get => m_bypassListenerEffects; set => m_bypassListenerEffects = value; }
        public bool bypassReverbZones { get => m_bypassReverbZones; set => m_bypassReverbZones = value; }
        /// <summary>
        /// The position is only stored and does not move while playing in this stub, unlike Unity,
        /// where time follows the playhead. Stop sets it back to zero.
        /// </summary>
        public float time { get => m_time; set => m_time = value; }

        // Playing from Play until Stop, or until the rest of a clip that does not loop has run out
        // at the source's pitch.
        public bool isPlaying
        {
            get
            {
                if (m_playing && !m_loop && Time.time >= m_playEnd) m_playing = false;
                return m_playing;
            }
        }

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            if (m_clip == null) return;
            m_playing = true;
            // No sound is mixed in this stub. Play ends after the delay plus the clip's remaining
            // seconds divided by the pitch's size (at least 0.01), unlike Unity, which reports the
            // real playback. For example, a 2 s clip at time 0.5 and pitch 1.5 ends 1 s after the
            // delay.
            float left = Mathf.Max(0f, m_clip.length - m_time) / Mathf.Max(0.01f, Mathf.Abs(m_pitch));
            m_playEnd = Time.time + Mathf.Max(0f, delay) + left;
        }

        public void Stop()
        {
            m_playing = false;
            m_time = 0f;
        }
    }

    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int sampleRate;
    }

    public static partial class AudioSettings
    {
        /// <summary>
        /// This stub fixes the rate at 48000, unlike Unity, which reports the output device's
        /// mixing rate.
        /// </summary>
        public static int outputSampleRate => 48000;

        public static AudioConfiguration GetConfiguration()
        {
            return new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, sampleRate = outputSampleRate };
        }
    }

    public partial class AudioListener : Behaviour
    {
        /// <summary>
        /// Setting this pauses no source in this stub, unlike Unity, where it pauses audio
        /// playback.
        /// </summary>
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : UnityEngine.Object { }
}
