/*
 * Plays short synthesized UI sounds through a small pool of persistent AudioSources. Each clip is
 * generated by Make on first use and then kept. Play reuses an idle source, creates a new one
 * while the pool holds fewer than six, or takes over the first source when all six are busy.
 */
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>UI touch sounds. Synthesized clips so there is no asset to import; kept quiet and short because they share space with combat audio.</summary>
    public static class UiSound
    {
        static readonly System.Collections.Generic.List<AudioSource> s_Pool = new System.Collections.Generic.List<AudioSource>();
        static AudioClip s_Click;
        static AudioClip s_Tick;

        /// <summary>
        /// Builds a mono 44.1 kHz clip: a sine sweeping linearly from f0 to f1 over dur seconds,
        /// mixed with noise by the noise fraction and scaled by amp. The tick's 0.025 s gives
        /// ceil(1102.5) = 1103 samples.
        /// </summary>
        static AudioClip Make(string name, float f0, float f1, float dur, float noise, float amp)
        {
            const int rate = 44100;
            int n = Mathf.CeilToInt(rate * dur);
            float[] data = new float[n];
            // The noise generator is seeded from the hash of the clip name.
            var rng = new System.Random(name.GetHashCode());
            float phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float f = Mathf.Lerp(f0, f1, t);
                // Phase is accumulated per sample so the changing frequency sweeps without jumps.
                phase += 2 * Mathf.PI * f / rate;
                // Exponential decay over the clip, with a 40-sample ramp at the start so the sound
                // has no hard onset.
                float env = Mathf.Exp(-t * 7f) * Mathf.Min(1f, i / 40f);
                float tone = Mathf.Sin(phase) * (1 - noise);
                // Noise decays faster than the tone, so it only colours the attack.
                float grit = ((float)rng.NextDouble() * 2 - 1) * noise * Mathf.Exp(-t * 20f);
                data[i] = amp * env * (tone + grit);
            }
            var c = AudioClip.Create(name, n, 1, rate, false);
            c.SetData(data, 0);
            return c;
        }

        public static void Click(Vector3 at) { Play(s_Click ??= Make("UiClick", 2100, 700, 0.07f, 0.35f, 0.55f), at, 1f); }
        public static void Tick(Vector3 at) { Play(s_Tick ??= Make("UiTick", 3200, 2600, 0.025f, 0.2f, 0.18f), at, 1f); }

        static void Play(AudioClip clip, Vector3 at, float volume)
        {
            // Nothing plays when Net.DedicatedServer.Active is set.
            if (Net.DedicatedServer.Active) return;
            AudioSource best = null;
            foreach (var s in s_Pool)
                if (s != null && !s.isPlaying) { best = s; break; }
            if (best == null)
            {
                // Destroyed sources are dropped before the pool is counted.
                s_Pool.RemoveAll(s => s == null);
                // At six sources the first one is reused even if it is playing, which cuts its
                // sound off.
                if (s_Pool.Count >= 6) best = s_Pool[0];
                else
                {
                    var go = new GameObject("UiSound");
                    // Kept across scene loads so the pool's references stay valid.
                    Object.DontDestroyOnLoad(go);
                    best = go.AddComponent<AudioSource>();
                    // Partly spatial, so position affects the sound without it being fully 3D.
                    best.spatialBlend = 0.6f;
                    best.playOnAwake = false;
                    s_Pool.Add(best);
                }
            }
            best.transform.position = at;
            best.clip = clip;
            best.volume = volume;
            best.Play();
        }
    }
}
