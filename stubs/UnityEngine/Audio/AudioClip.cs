// Stand-in for the Unity engine: AudioClip, a holder of interleaved float samples. Nothing is heard.
using System;

namespace UnityEngine
{
    // The encodings src asks a clip to be read from.
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14,
        WAV = 20
    }

    public sealed class AudioClip : Object
    {
        // Interleaved: frame f, channel c at f * channels + c.
        float[] m_data = new float[0];
        int m_samples, m_channels = 1, m_frequency = 44100;

        AudioClip() { }

        // A clip of lengthSamples frames per channel, silent until SetData fills it.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                m_samples = lengthSamples,
                m_channels = channels,
                m_frequency = frequency,
                m_data = new float[(long)lengthSamples * channels]
            };
        }

        // Frames per channel.
        public int samples { get { return m_samples; } }
        public int channels { get { return m_channels; } }
        public int frequency { get { return m_frequency; } }

        // Seconds.
        public float length { get { return m_frequency > 0 ? m_samples / (float)m_frequency : 0f; } }

        // Writes interleaved data from frame offsetSamples on, wrapping round the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offsetSamples < 0 || offsetSamples >= Math.Max(1, m_samples)) throw new ArgumentException("AudioClip.SetData: offset out of range");
            if (m_data.Length == 0) return false;
            int start = offsetSamples * m_channels;
            int n = Math.Min(data.Length, m_data.Length);
            for (int i = 0; i < n; i++) m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }

        // Reads interleaved data from frame offsetSamples on, wrapping round the end of the clip.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offsetSamples < 0 || offsetSamples >= Math.Max(1, m_samples)) throw new ArgumentException("AudioClip.GetData: offset out of range");
            if (m_data.Length == 0) return false;
            int start = offsetSamples * m_channels;
            int n = Math.Min(data.Length, m_data.Length);
            for (int i = 0; i < n; i++) data[i] = m_data[(start + i) % m_data.Length];
            return true;
        }
    }
}
