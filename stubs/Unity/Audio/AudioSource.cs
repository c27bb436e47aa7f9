// Part of the Unity engine stand-in: AudioSource and the low-pass filter. No audio output exists: a source
// keeps its clip and settings, and plays nothing, but it is "playing" after Play until its clip's length has
// passed in real time (until Stop when looping). A playing streamed clip with a reader is pulled in real
// time on a background thread, as Unity's audio thread pulls it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_Streaming = new List<AudioSource>();
        static Timer s_Pump;

        [NonSerialized] AudioClip m_Playing;
        [NonSerialized] double m_StartedAt;
        [NonSerialized] long m_Pulled;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }

        public bool isPlaying
        {
            get
            {
                AudioClip c = m_Playing;
                return c != null && (loop || Now - m_StartedAt < c.length);
            }
        }

        static double Now => Time.realtimeSinceStartupAsDouble;

        public void Play()
        {
            Stop();
            if (clip == null)
                return;
            m_StartedAt = Now;
            m_Pulled = 0;
            m_Playing = clip;
            if (clip.m_Reader != null)
            {
                lock (s_Streaming)
                {
                    s_Streaming.Add(this);
                    s_Pump ??= new Timer(_ => Pump(), null, 20, Timeout.Infinite);
                }
            }
        }

        public void Stop()
        {
            m_Playing = null;
            lock (s_Streaming)
                s_Streaming.Remove(this);
        }

        /// <summary>Plays nothing and leaves the source's own clip and state alone.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        internal override void OnDetached() => Stop();

        // Background thread: hands each playing streamed clip's reader the values due since Play.
        static void Pump()
        {
            AudioSource[] sources;
            lock (s_Streaming)
                sources = s_Streaming.ToArray();
            foreach (AudioSource s in sources)
            {
                AudioClip c = s.m_Playing;
                if (c == null || !s.isPlaying)
                {
                    lock (s_Streaming)
                        s_Streaming.Remove(s);
                    continue;
                }
                long due = (long)((Now - s.m_StartedAt) * c.frequency) * c.channels;
                int n = (int)Math.Min(due - s.m_Pulled, c.m_Data.Length);
                s.m_Pulled = due;
                if (n <= 0)
                    continue;
                try
                {
                    c.m_Reader(new float[n]);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            s_Pump.Change(20, Timeout.Infinite);
        }
    }
}
