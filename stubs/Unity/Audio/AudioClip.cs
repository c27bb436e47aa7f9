// Part of the Unity engine stand-in: AudioClip. It holds real samples (interleaved, `samples` frames of
// `channels` values); a streamed clip made with a reader is pulled through it by a playing AudioSource.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        internal float[] m_Data;
        internal PCMReaderCallback m_Reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            // The stream argument is ignored here. Unity fills a non-streamed clip from the reader
            // when the clip is made.
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels],
                m_Reader = pcmreadercallback,
            };
        }

        /// <summary>Copies data.Length values from frame offsetSamples on, wrapping at the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int n = m_Data.Length, at = Wrap(offsetSamples * channels, n);
            for (int i = 0; i < data.Length; i++)
                data[i] = m_Data[(at + i) % n];
            return true;
        }

        /// <summary>Writes data from frame offsetSamples on, wrapping at the clip's end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int n = m_Data.Length, at = Wrap(offsetSamples * channels, n);
            for (int i = 0; i < data.Length && i < n; i++)
                m_Data[(at + i) % n] = data[i];
            return true;
        }

        static int Wrap(int i, int n) => (i % n + n) % n;
    }
}
