using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Player
{
    /// <summary>
    /// The owner's own body, as they feel it: vision closing in, colour draining, hearing muffled,
    /// heartbeat rising, breathing laboured. No numbers, no stat screen - and the
    /// effects are an in-eyes overlay and this-head-only sound, so spectators see
    /// nothing of it.
    /// </summary>
    public sealed class VitalsFx : MonoBehaviour
    {
        // Shader property ids of the overlay material.
        private static readonly int s_Tunnel = Shader.PropertyToID("_Tunnel");
        private static readonly int s_Wash = Shader.PropertyToID("_Wash");
        private static readonly int s_Eyes = Shader.PropertyToID("_Eyes");

        [Tooltip("Health fraction where the vision starts to close in, and where it is all but shut.")]
        public Vector2 tunnelHealth = new(0.5f, 0.08f);
        [Tooltip("Health fraction where the colour starts to drain, and where it is gone.")]
        public Vector2 greyHealth = new(0.4f, 0.06f);
        [Tooltip("Health fraction where hearing starts to dull, and where it is muffled.")]
        public Vector2 dullHealth = new(0.45f, 0.08f);
        [Tooltip("Health fraction where the heartbeat becomes audible, and where it is at its loudest.")]
        public Vector2 heartHealth = new(0.7f, 0.2f);
        [Tooltip("Quad in front of the eyes (Overlay layer, AlsaTo/Vitals material).")]
        public Renderer overlay;
        [Range(0f, 1f)] public float heartVolume = 0.85f;

        // Target values, fed by the rig each frame.
        private float m_Health = 1f, m_Bleed;
        /// <summary>
        /// Bit 0 closes the left eye, bit 1 the right.
        /// </summary>
        private byte m_Eyes;
        private bool m_Winded;

        // Current values, smoothed to the target.
        private float m_Tunnel, m_Grey, m_Dull, m_Loud, m_EyeL, m_EyeR, m_Breath;

        // The heartbeat follows the heart rate, not the frame rate.
        private float m_NextBeat, m_BeatAt = -10f;

        private MaterialPropertyBlock m_Block;
        private AudioLowPassFilter m_LowPass;
        private AudioSource m_Heart;
        private AudioClip m_Beat;
        private IPoseSource m_Haptics;

        public float Tunnel => m_Tunnel;
        /// <summary>How loudly the heart is being heard right now.</summary>
        public float HeartLoudness => m_Loud;

        /// <summary>Called once a frame by the rig that owns this body.</summary>
        public void Set(float healthFraction, float bleedRate, byte eyes, bool winded,
                        IPoseSource haptics)
        {
            m_Health = Mathf.Clamp01(healthFraction);
            m_Bleed = Mathf.Max(0f, bleedRate);
            m_Eyes = eyes;
            m_Winded = winded;
            m_Haptics = haptics;
        }

        /// <summary>0 at the first health, 1 at the second.</summary>
        private static float Ramp(Vector2 fromTo, float health)
            => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fromTo.x, fromTo.y, health));

        /// <summary>
        /// A heartbeat: lub-dub, two decaying sines.
        /// </summary>
        private static AudioClip MakeBeat()
        {
            const int RATE = 22050;
            // 0.62 s of mono samples, about 13,671 at 22,050 Hz.
            const int COUNT = (int)(RATE * 0.62f);
            var data = new float[COUNT];
            for (int i = 0; i < COUNT; i++)
            {
                float t = i / (float)RATE;
                // Lub: a pitch falling from 58 Hz that decays quickly; dub starts at 0.29 s at
                // three-quarters strength.
                float lub = Mathf.Exp(-t * 26f) * Mathf.Sin(2f * Mathf.PI * (58f - 40f * t) * t);
                float dubT = t - 0.29f;
                float dub = dubT > 0f
                    ? 0.75f * Mathf.Exp(-dubT * 34f) * Mathf.Sin(2f * Mathf.PI * (72f - 50f * dubT) * dubT)
                    : 0f;
                // Clamped and scaled to 0.95 so the overlapping sounds never clip.
                data[i] = Mathf.Clamp(lub + dub, -1f, 1f) * 0.95f;
            }
            var clip = AudioClip.Create("Heartbeat", COUNT, 1, RATE, false);
            clip.SetData(data, 0);
            return clip;
        }

        // --- private ------------------------------------------------------------------------

        private void Ensure()
        {
            // Built lazily on first use; the heart source marks that setup has run.
            if (m_Heart != null) return;
            m_Block = new MaterialPropertyBlock();
            m_Beat = MakeBeat();
            var hb = new GameObject("Heartbeat");
            hb.transform.SetParent(transform, false);
            m_Heart = hb.AddComponent<AudioSource>();
            m_Heart.playOnAwake = false;
            // Fully 2D, so the beat sounds the same wherever the head is.
            m_Heart.spatialBlend = 0f;
            m_Heart.loop = false;
            m_Heart.priority = 10;
            // The muffling filter sits on the listener; the heartbeat itself must
            // not be muffled by it.
            m_Heart.bypassListenerEffects = true;
            m_Heart.bypassEffects = true;
            // A low-pass filter on the listener's object muffles everything heard, so it is added
            // only where the listener is.
            if (GetComponent<AudioListener>() != null)
            {
                m_LowPass = GetComponent<AudioLowPassFilter>();
                if (m_LowPass == null) m_LowPass = gameObject.AddComponent<AudioLowPassFilter>();
                // Starts wide open and disabled until hearing dulls.
                m_LowPass.cutoffFrequency = 22000f;
                m_LowPass.enabled = false;
            }
            if (overlay != null) overlay.enabled = false;
        }

        private void LateUpdate()
        {
            Ensure();
            // Unscaled, so the effects keep running when the time scale changes.
            float dt = Time.unscaledDeltaTime;
            // Bleeding pushes the effects a little further than health alone.
            float wellUp = Mathf.Clamp01(m_Bleed / 6f) * 0.12f;
            float effective = Mathf.Clamp01(m_Health - wellUp);
            // Smoothed over a second or two - a sense left failing at full flicker would
            // be unreadable, and unreadable is the opposite of the point.
            float k = 1f - Mathf.Exp(-2.5f * dt);
            m_Tunnel = Mathf.Lerp(m_Tunnel, Ramp(tunnelHealth, effective), k);
            m_Grey = Mathf.Lerp(m_Grey, Ramp(greyHealth, effective), k);
            m_Dull = Mathf.Lerp(m_Dull, Ramp(dullHealth, effective), k);
            m_Loud = Mathf.Lerp(m_Loud, Mathf.Max(Ramp(heartHealth, effective),
                                                  m_Bleed > 1f ? 0.25f : 0f), k);
            // An eye closes over slower than the rest.
            float ke = 1f - Mathf.Exp(-1.2f * dt);
            m_EyeL = Mathf.Lerp(m_EyeL, (m_Eyes & 1) != 0 ? 1f : 0f, ke);
            m_EyeR = Mathf.Lerp(m_EyeR, (m_Eyes & 2) != 0 ? 1f : 0f, ke);
            m_Breath = Mathf.Lerp(m_Breath, m_Winded ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5.5f)
                                                      : 0f, 1f - Mathf.Exp(-6f * dt));

            // --- the heartbeat ---
            // 78 bpm at 0.7 health rising to 150 bpm at 0.2, then slowing back down
            // to 55 bpm as health reaches zero.
            if (m_Loud > 0.02f)
            {
                float bpm = Mathf.Lerp(78f, 150f, Mathf.InverseLerp(0.7f, 0.2f, effective));
                // Below 0.1 the pulse slows again: at 0.05 it is halfway between 55 and 150, 102.5
                // bpm.
                if (effective < 0.1f) bpm = Mathf.Lerp(55f, bpm, effective / 0.1f);
                if (Time.unscaledTime >= m_NextBeat)
                {
                    // Scheduled from the beat just played, so at 150 bpm beats are 0.4 s apart.
                    m_NextBeat = Time.unscaledTime + 60f / bpm;
                    m_BeatAt = Time.unscaledTime;
                    m_Heart.PlayOneShot(m_Beat, m_Loud * heartVolume);
                    // Near collapse the pulse is felt in both hands too.
                    if (m_Loud > 0.45f && m_Haptics != null)
                    {
                        m_Haptics.SendHaptic(Hand.Left, 0.12f + 0.2f * m_Loud, 0.05f);
                        m_Haptics.SendHaptic(Hand.Right, 0.12f + 0.2f * m_Loud, 0.05f);
                    }
                }
            }
            // Each beat swells the closure a little - the throb, not just the tunnel.
            // Decays between beats, so the vignette visibly pulses with the heart rate
            // instead of holding one level.
            float beatPulse = Mathf.Exp(-(Time.unscaledTime - m_BeatAt) * 7f);
            if (m_LowPass != null)
            {
                // Only the listener being muffled needs the filter at all.
                bool want = m_Dull > 0.02f;
                if (m_LowPass.enabled != want) m_LowPass.enabled = want;
                // Cutoff falls exponentially from 22 kHz to 700 Hz; at m_Dull 0.5 it is about 3.9
                // kHz.
                if (want) m_LowPass.cutoffFrequency = 22000f * Mathf.Pow(700f / 22000f, m_Dull);
            }
            if (overlay == null) return;
            // The heartbeat alone never switches the overlay on.
            bool on = m_Tunnel > 0.01f || m_Grey > 0.01f || m_EyeL > 0.01f || m_EyeR > 0.01f || m_Breath > 0.01f;
            if (overlay.enabled != on) overlay.enabled = on;
            if (!on) return;
            m_Block.SetVector(s_Tunnel, new Vector4(m_Tunnel, beatPulse, m_Breath, 0f));
            m_Block.SetVector(s_Wash, new Vector4(m_Grey, 0f, 0f, 0f));
            m_Block.SetVector(s_Eyes, new Vector4(m_EyeL, m_EyeR, 0f, 0f));
            overlay.SetPropertyBlock(m_Block);
        }
    }
}
