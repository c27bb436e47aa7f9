using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Feedback
{
    // the sound an impact makes, by kind. synthesised clips are built on Awake as fallbacks; recorded takes
    // under Resources replace them per kind. everything that plays is client-local.
    public sealed class ImpactAudio : MonoBehaviour
    {
        /// <summary>
        /// One shared player per process, created on first Play.
        /// </summary>
        static ImpactAudio s_Instance;

        const int Rate = 44100;
        /// <summary>
        /// Voices are reused round-robin, so a 13th sound cuts off the oldest one still playing.
        /// </summary>
        const int Voices = 12;

        // recorded takes live under Resources, one folder per kind (see s_Folders)
        const string Folder = "AlsaToAudio/";

        AudioClip[] m_Clips; // synth fallbacks, indexed by ImpactSound
        AudioClip[][] m_Recorded; // real sounds, indexed by ImpactSound; empty falls back to the synth
        int[] m_LastPick;
        AudioSource[] m_Sources;
        int m_Next;

        public static void Play(ImpactSound kind, Vector3 position, float intensity)
        {
            if (s_Instance == null)
            {
                // a dedicated process has no AudioListener and its clips are null; creating the singleton
                // there dereferenced those clips.
                if (!Application.isPlaying || DedicatedServer.Active) return;
                var go = new GameObject("ImpactAudio");
                // Survives scene loads, so clips are synthesised and takes loaded only once.
                DontDestroyOnLoad(go);
                s_Instance = go.AddComponent<ImpactAudio>();
            }
            // Intensity is clamped to 0..1 before it drives pitch and volume.
            s_Instance.PlayInternal(kind, position, Mathf.Clamp01(intensity));
        }

        void Awake()
        {
            // A second instance removes itself, so only the first one's voices play.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            s_Instance = this;
            // The order must match ImpactSound and s_Folders, because the kind's value is the
            // index. Knockdown has no entry.
            m_Clips = new[]
            {
                Metal("clash", 0.45f, new[] { 1180f, 2730f, 4210f, 5890f }, 6f),
                Thump("flesh", 0.18f, 140f, 0.55f),
                Thump("blunt", 0.15f, 95f, 0.25f),
                Metal("block", 0.30f, new[] { 820f, 1960f, 3170f }, 9f),
                Metal("parry", 0.6f, new[] { 1460f, 3320f, 5070f, 7110f }, 4f),
                Thump("env", 0.12f, 220f, 0.4f),
                Thump("wood", 0.2f, 170f, 0.35f),
                Thump("squelch", 0.32f, 75f, 0.85f),
                Thump("slice", 0.22f, 310f, 0.92f),
                Whoosh("swing", 0.35f),
                Thump("draw", 0.3f, 900f, 0.6f),
                Thump("sheath", 0.3f, 700f, 0.6f),
                Thump("stab", 0.24f, 110f, 0.8f),
                Thump("bone", 0.12f, 420f, 0.7f),
                Thump("gush", 0.4f, 60f, 0.95f),
                Thump("gurgle", 0.45f, 90f, 0.9f),
                Thump("guts", 0.45f, 55f, 0.95f),
                Thump("bandage", 0.3f, 600f, 0.9f),
                Thump("thud", 0.22f, 120f, 0.3f),
                Thump("crack", 0.2f, 520f, 0.75f),
                Metal("drop", 0.4f, new[] { 940f, 2210f, 3650f }, 7f),
                Thump("fall", 0.3f, 70f, 0.4f),
                Thump("grab", 0.12f, 420f, 0.85f),
            };
            m_Recorded = new AudioClip[m_Clips.Length][];
            m_LastPick = new int[m_Clips.Length];
            // Kinds past either array get no takes and stay null.
            for (int k = 0; k < m_Clips.Length && k < s_Folders.Length; k++)
            {
                m_Recorded[k] = Resources.LoadAll<AudioClip>(Folder + s_Folders[k]);
                // -1 means nothing has been picked yet, so any take may come first.
                m_LastPick[k] = -1;
            }
            // an empty folder leaves the synth as the sound
            m_Sources = new AudioSource[Voices];
            for (int i = 0; i < Voices; i++)
            {
                var go = new GameObject("Voice" + i);
                go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                s.minDistance = 0.5f;
                s.maxDistance = 25f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                // Doppler is off so moving listeners or sources don't bend the pitch of short
                // hits.
                s.dopplerLevel = 0f;
                m_Sources[i] = s;
            }
        }

        void PlayInternal(ImpactSound kind, Vector3 position, float intensity)
        {
            // Hits at 0.02 or softer are silent. Nothing plays before Awake has set up the voices.
            if (intensity <= 0.02f || m_Sources == null) return;
            var s = m_Sources[m_Next];
            m_Next = (m_Next + 1) % Voices;
            s.transform.position = position;
            // past the first kinds, one without a take of its own borrows a related kind's or stays silent
            int k = (int)kind;
            var snd = k < m_Recorded.Length ? m_Recorded[k] : null;
            // Kinds before Stab with no takes fall back to their synth clip. From Stab on, Stab
            // borrows Flesh and Guts or Gush borrow Squelch, while the rest, Knockdown included,
            // stay silent. A borrowed kind with no takes plays its own synth clip.
            if (k >= (int)ImpactSound.Stab)
            {
                if (snd == null || snd.Length == 0)
                {
                    if (kind == ImpactSound.Stab) k = (int)ImpactSound.Flesh;
                    else if (kind == ImpactSound.Guts || kind == ImpactSound.Gush) k = (int)ImpactSound.Squelch;
                    else return;
                    snd = m_Recorded[k];
                }
            }
            if (snd != null && snd.Length != 0)
            {
                int pick = Random.Range(0, snd.Length);
                // With two or more takes, the same one is never played twice in a row.
                if (snd.Length > 1 && pick == m_LastPick[k]) pick = (pick + 1) % snd.Length;
                m_LastPick[k] = pick;
                s.clip = snd[pick];
                // Harder recorded hits play lower: 1.04 at intensity 0, 0.96 at 1, with ±0.03
                // jitter.
                s.pitch = 1.04f - 0.08f * intensity + Random.Range(-0.03f, 0.03f);
            }
            else
            {
                s.clip = m_Clips[k];
                // Harder synth hits play higher: 0.9 at intensity 0, 1.15 at 1, with ±0.04 jitter.
                s.pitch = 0.9f + 0.25f * intensity + Random.Range(-0.04f, 0.04f);
            }
            // Volume goes from 0.15 at the softest hit to 1 at the hardest.
            s.volume = Mathf.Lerp(0.15f, 1f, intensity);
            s.Play();
        }

        // one Resources folder per kind, in ImpactSound order
        static readonly string[] s_Folders =
        {
            "clash", "flesh", "blunt", "block", "parry", "env", "wood", "squelch", "slice", "swing",
            "draw", "sheath", "stab", "bone", "gush", "gurgle", "guts", "bandage", "thud",
            "crack", "drop", "fall", "grab",
        };

        // band-passed noise under a swell, for a blade through the air
        static AudioClip Whoosh(string name, float seconds)
        {
            int n = (int)(Rate * seconds);
            var d = new float[n];
            // Seeding from the name makes each clip the same noise every time it is built.
            var rng = new System.Random(name.GetHashCode());
            float smooth = 0f, smooth2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // a fast rise so the swing cracks from silence instead of swelling into action
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f));
                smooth += ((float)(rng.NextDouble() * 2.0 - 1.0) - smooth) * 0.25f;
                smooth2 += (smooth - smooth2) * 0.25f;
                // The two low-passes take the same step, so their difference keeps a middle band
                // of the noise.
                d[i] = env * env * (smooth - smooth2) * 2.5f;
            }
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // sine partials with a fast decay, the higher ones dying sooner.
        // A little noise on the very front is what makes it read as metal hitting metal rather than a tone.
        static AudioClip Metal(string name, float seconds, float[] partials, float decay)
        {
            int n = (int)(Rate * seconds);
            var d = new float[n];
            var rng = new System.Random(name.GetHashCode());
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float tone = 0f;
                for (int p = 0; p < partials.Length; p++)
                    tone += Mathf.Sin(2f * Mathf.PI * partials[p] * t) * Mathf.Exp(-t * decay * (1f + p * 0.6f)) / (1f + p);
                // The click lasts 200 samples, about 4.5 ms at 44100 Hz, fading linearly.
                float click = i < 200 ? (float)(rng.NextDouble() * 2.0 - 1.0) * (1f - i / 200f) : 0f;
                d[i] = 0.5f * tone + 0.4f * click;
            }
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // a quickly decaying, downward-sweeping sine under smoothed noise
        static AudioClip Thump(string name, float seconds, float freq, float noise)
        {
            int n = (int)(Rate * seconds);
            var d = new float[n];
            var rng = new System.Random(name.GetHashCode());
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                // Falls to 1/e in about 36 ms.
                float env = Mathf.Exp(-t * 28f);
                smooth += ((float)(rng.NextDouble() * 2.0 - 1.0) - smooth) * 0.08f;
                // The phase t(1-2t) gives a pitch of freq·(1-4t), which falls to zero at 0.25 s.
                d[i] = env * (0.7f * Mathf.Sin(2f * Mathf.PI * freq * t * (1f - t * 2f)) + noise * smooth * 3f);
            }
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
