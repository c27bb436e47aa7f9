using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>One cross-section of a segment: its height along the bone and its half-widths across (x) and through (z).</summary>
    public struct ProfileKey
    {
        public float y, rx, rz;

        public ProfileKey(float y, float rx, float rz)
        {
            this.y = y;
            this.rx = rx;
            this.rz = rz;
        }
    }

    /// <summary>
    /// The shape of a mannequin segment in its bone's frame: elliptical cross-sections along the bone's Y,
    /// blended smoothly between the keys. A closed end is capped where it would otherwise show a hole (the
    /// crotch, the shoulders); an open end sits inside the next part.
    /// </summary>
    public sealed class SegmentProfile
    {
        readonly ProfileKey[] m_Keys;
        readonly Vector2[] m_Slopes;

        public bool ClosedBottom { get; }
        public bool ClosedTop { get; }
        public float Y0 => m_Keys[0].y;
        public float Y1 => m_Keys[m_Keys.Length - 1].y;

        /// <param name="keys">Cross-sections in ascending y; at least two.</param>
        public SegmentProfile(bool closedBottom, bool closedTop, params ProfileKey[] keys)
        {
            ClosedBottom = closedBottom;
            ClosedTop = closedTop;
            // The array is kept as passed; editing it afterwards changes the shape but not the
            // stored slopes.
            m_Keys = keys;
            // Tangents of the blend: the slope across each key's neighbours, one-sided at the ends.
            m_Slopes = new Vector2[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                var a = keys[Mathf.Max(0, i - 1)];
                var b = keys[Mathf.Min(keys.Length - 1, i + 1)];
                // With two keys, both tangents equal the chord's slope. The floor keeps repeated
                // heights from dividing by zero.
                float dy = Mathf.Max(1e-4f, b.y - a.y);
                m_Slopes[i] = new Vector2((b.rx - a.rx) / dy, (b.rz - a.rz) / dy);
            }
        }

        /// <summary>Half-widths of the cross-section at height y, held at the end keys outside them.</summary>
        public void Sample(float y, out float rx, out float rz)
        {
            var k = m_Keys;
            int last = k.Length - 1;
            if (y <= k[0].y) { rx = k[0].rx; rz = k[0].rz; return; }
            if (y >= k[last].y) { rx = k[last].rx; rz = k[last].rz; return; }
            int i = 0;
            while (y > k[i + 1].y) i++;
            float h = k[i + 1].y - k[i].y;
            float t = (y - k[i].y) / h;
            // The slopes are per unit height, so they are scaled by h for Hermite's 0..1
            // parameter. The floor stops overshoot between keys from giving a zero or negative
            // width.
            rx = Mathf.Max(1e-3f, Hermite(k[i].rx, k[i + 1].rx, m_Slopes[i].x * h, m_Slopes[i + 1].x * h, t));
            rz = Mathf.Max(1e-3f, Hermite(k[i].rz, k[i + 1].rz, m_Slopes[i].y * h, m_Slopes[i + 1].y * h, t));
        }

        /// <summary>The surface point at height y and angle theta (0 along +X, pi/2 along +Z).</summary>
        public Vector3 Point(float y, float theta)
        {
            Sample(y, out float rx, out float rz);
            return new Vector3(rx * Mathf.Cos(theta), y, rz * Mathf.Sin(theta));
        }

        static float Hermite(float p0, float p1, float m0, float m1, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Cubic Hermite: gives p0 at t = 0 and p1 at t = 1.
            return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0 + (3f * t2 - 2f * t3) * p1 + (t3 - t2) * m1;
        }
    }
}
