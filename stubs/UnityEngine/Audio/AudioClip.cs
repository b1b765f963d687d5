// Stand-in for UnityEngine.AudioClip (part of the UnityEngine stand-in, see README): PCM samples kept
// in memory (interleaved by channel), nothing is played.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [NonSerialized] float[] m_Data;   // allocated on the first SetData; unwritten clips read as silence
        int m_Samples, m_Channels, m_Frequency;

        AudioClip() { }

        /// <summary>A silent clip of the given length; stream makes no difference here.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
        }

        /// <summary>Samples per channel.</summary>
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => (float)m_Samples / m_Frequency;

        /// <summary>Writes interleaved samples from offsetSamples on, wrapping past the end to the start as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("offsetSamples out of range", nameof(offsetSamples));
            int total = m_Samples * m_Channels;
            m_Data ??= new float[total];
            int at = offsetSamples * m_Channels, n = Math.Min(data.Length, total);
            for (int i = 0; i < n; i++) m_Data[(at + i) % total] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from offsetSamples on, wrapping past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("offsetSamples out of range", nameof(offsetSamples));
            int total = m_Samples * m_Channels, at = offsetSamples * m_Channels, n = Math.Min(data.Length, total);
            for (int i = 0; i < n; i++) data[i] = m_Data != null ? m_Data[(at + i) % total] : 0f;
            return true;
        }

        internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy.m_Data = (float[])m_Data?.Clone();
            return copy;
        }

        internal override void OnEngineDestroy() => m_Data = null;
    }
}
