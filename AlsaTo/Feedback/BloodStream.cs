using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// A continuous jet of blood from a wound: droplets are emitted at <see cref="rate"/>, which decays
    /// with <see cref="halfLife"/>, and the stream ends once the rate drops below <see cref="minRate"/>.
    ///
    /// While the source body is alive its blood pressure scales the stream. A pulsing stream throbs with
    /// each heartbeat: a hard surge at the start of the beat that dies off fast. After
    /// <see cref="HeartStopped"/> the pressure drains to nothing over a few seconds; a pulsing or fast
    /// stream then turns into a slow dribble that fades out.
    /// </summary>
    public sealed class BloodStream : MonoBehaviour
    {
        /// <summary>Droplets per second.</summary>
        public float rate;
        /// <summary>Seconds for the rate to halve; zero or less means no decay.</summary>
        public float halfLife;
        /// <summary>Droplet launch speed.</summary>
        public float speed = 0.6f;

        /// <summary>A remaining jet weaker than this is over.</summary>
        public float minRate = 1f;

        public bool pulse;                  // each beat floods, dies off fast, then a slack run until the next
        public float beatsPerMinute = 105f; // heart rate at full blood pressure
        public AlsaTo.Core.BleedKind kind;

        /// <summary>The body this stream bleeds from; its blood pressure scales the stream.</summary>
        public AvatarView source;

        float m_Accum;
        float m_Phase;                      // progress through the current heartbeat
        /// <summary>Seconds for the pressure to drain after the heart stops.</summary>
        const float DrainSeconds = 3f;
        float m_DyingSince = -1f;           // when the heart stopped — from here the pressure drains away

        /// <summary>The source's heart stops: drop the source and let the pressure drain away from now on. Repeated calls keep the first stop time.</summary>
        public void HeartStopped()
        {
            source = null;
            if (m_DyingSince < 0f) m_DyingSince = UnityEngine.Time.time;
        }

        void Update()
        {
            float dt = UnityEngine.Time.deltaTime;
            // The decay and the self-destruct run whether or not gore FX are shown.
            if (halfLife > 0f) rate *= Mathf.Pow(0.5f, dt / halfLife);
            // Checked before the GoreFX.On test, so a hidden stream still ends and is destroyed.
            if (rate < minRate) { UnityEngine.Object.Destroy(gameObject); return; }
            if (!GoreFX.On) return;

            var cfg = GameConfig.Instance.gore;
            // With no source body, the stream runs at full pressure.
            float bp = source != null ? Mathf.Clamp01(source.BloodPressure) : 1f;
            // After the heart stops the pressure drains to zero; once it's gone a pulsing or fast
            // stream becomes a slow dribble that fades out.
            if (m_DyingSince >= 0f)
            {
                // Pressure falls linearly after the stop: 0.5 at 1.5 s and 0 at 3 s.
                bp = Mathf.Clamp01(1f - (UnityEngine.Time.time - m_DyingSince) / DrainSeconds);
                if (bp <= 0f)
                {
                    // This runs at most once: afterwards pulse is false and speed is at most 0.3,
                    // so the check fails.
                    if (pulse || speed > 0.3f)
                    {
                        if (pulse) rate *= 0.45f;       // the last throb is weaker
                        pulse = false;                  // gushes → dribbles → it's over
                        speed = Mathf.Min(speed, 0.3f); // ...and they'd fly too far to read as dribbles
                        // Caps the decay at 5 s, so a stream that had no decay still ends below
                        // minRate.
                        halfLife = halfLife > 0f ? Mathf.Min(halfLife, 5f) : 5f;
                    }
                }
            }
            float beat = 1f;
            if (pulse)
            {
                // A faint heart beats slower: the rate drops toward the shock heart rate with the pressure.
                float bpm = Mathf.Lerp(cfg.shockHeartRate, beatsPerMinute, bp);
                m_Phase += dt * bpm / 60f;               // beats elapsed
                float p = Mathf.Repeat(m_Phase, 1f);
                // At the start of a beat this is 2.8. Halfway through it is about 0.23.
                beat = 0.2f + 2.6f * Mathf.Exp(-p * 9f); // big volume at the start of the beat, then it dies off
            }
            // At zero pressure, a pulsing stream keeps 0.3 of its rate and a steady one keeps
            // 0.55.
            float slowOff = pulse ? Mathf.Lerp(0.3f, 1f, bp) : Mathf.Lerp(0.55f, 1f, bp);
            m_Accum += rate * beat * slowOff * dt;
            // Only the emitted droplets are subtracted, so anything over the cap of 24 stays in
            // m_Accum for later frames. Fractions carry over the same way.
            int n = Mathf.Min(24, (int)m_Accum); // cap the droplets per frame
            m_Accum -= n;
            if (n == 0) return;

            var dir = transform.forward;
            var origin = transform.position;
            float spd = speed * (pulse ? (0.5f + 0.7f * beat) * Mathf.Lerp(0.35f, 1f, bp) : 1f);
            float spread = kind == BleedKind.Arterial ? 0.11f : kind == BleedKind.Venous ? 0.32f : 0.25f;
            var color = cfg.BloodColor(kind);
            // Only the upper end of the size range is scaled.
            float sizeScale = kind == BleedKind.Venous ? 1.1f : 0.8f;
            for (int i = 0; i < n; i++)
            {
                var d = (dir + Random.insideUnitSphere * spread).normalized;
                GoreFX.Drop(origin, d * (spd * Random.Range(0.55f, 1.15f)),
                            Random.Range(cfg.dropSize.x, cfg.dropSize.y * sizeScale),
                            Random.Range(0.6f, 1.2f), color);
            }
        }
    }
}
