using System.Collections.Generic;

namespace AlsaTo.Net
{
    /// <summary>A timestamped sample to be buffered and interpolated.</summary>
    public interface ITimedSample<T> where T : struct
    {
        /// <summary>Sim-time this sample depicts. Monotonic per buffer (duplicates are rejected).</summary>
        double Time { get; }
        /// <summary>Linear interpolation between this sample and <paramref name="to"/>
        /// at <paramref name="alpha"/> (0 = this, 1 = to).</summary>
        T LerpTo(in T to, float alpha);
    }

    /// <summary>
    /// A time-ordered list of timestamped samples with sub-frame interpolation.
    ///
    /// The consumer presents a timeline <c>intendedTime</c> = now − interpolationDelay.
    /// <see cref="Sample"/> interpolates between the two samples bracketing it, and
    /// extrapolates gently (bounded) past the newest — so presentation is smooth under
    /// irregular arrival at ANY frame rate, including frames that see 0 new packets.
    /// Capacity is only the initial size; old samples are dropped through <see cref="Prune"/>.
    /// </summary>
    public sealed class SnapshotBuffer<T> where T : struct, ITimedSample<T>
    {
        private readonly List<T> m_Items;   // ascending by Time

        public SnapshotBuffer(int capacity = 256) { m_Items = new List<T>(capacity); }

        public int Count => m_Items.Count;
        public T this[int i] => m_Items[i];
        public bool HasData => m_Items.Count > 0;
        public T Latest => m_Items[^1];
        public T Oldest => m_Items[0];

        public void Clear() => m_Items.Clear();

        /// <summary>Insert keeping time order. Returns false if a sample with that
        /// timestamp already exists (duplicate).</summary>
        public bool Add(in T s)
        {
            int n = m_Items.Count;
            // In-order arrival appends without a search.
            if (n == 0 || s.Time > m_Items[n - 1].Time)
            { m_Items.Add(s); return true; }
            int i = FirstIndexAtOrAfter(s.Time);
            // Only an exactly equal double counts as a duplicate. Nearly equal times are both
            // kept.
            if (i < n && m_Items[i].Time == s.Time) return false;
            m_Items.Insert(i, s);
            return true;
        }

        /// <summary>Drop samples strictly older than <paramref name="time"/>,
        /// always keeping at least the newest two for bracketing.</summary>
        public void Prune(double time)
        {
            int drop = 0;
            while (drop < m_Items.Count - 2 && m_Items[drop + 1].Time < time) drop++;
            if (drop > 0) m_Items.RemoveRange(0, drop);
        }

        /// <summary>Index of the first sample with Time >= t (or Count).</summary>
        public int FirstIndexAtOrAfter(double t)
        {
            int lo = 0, hi = m_Items.Count;
            // Lower bound: the first index whose Time is >= t.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (m_Items[mid].Time < t) lo = mid + 1; else hi = mid; }
            return lo;
        }

        /// <summary>Index of the first sample with Time > t (or Count).</summary>
        public int FirstIndexAfter(double t)
        {
            int lo = 0, hi = m_Items.Count;
            // Upper bound: the first index whose Time is > t.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (m_Items[mid].Time <= t) lo = mid + 1; else hi = mid; }
            return lo;
        }

        /// <summary>Presentation sample at timeline time <paramref name="t"/>.
        /// Interpolates between the bracketing pair; past the newest it extrapolates
        /// from the last segment for at most <paramref name="maxExtrapolation"/> seconds
        /// (the last sample is held beyond that). Before the oldest: holds the oldest.
        /// Returns false when the buffer is empty.</summary>
        public bool Sample(double t, float maxExtrapolation, out T result)
        {
            int n = m_Items.Count;
            result = default;
            if (n == 0) return false;
            // A single sample is held for any t. At or before the oldest, the oldest is held.
            if (n == 1 || t <= m_Items[0].Time) { result = t <= m_Items[0].Time ? m_Items[0] : m_Items[n - 1]; return true; }

            T newest = m_Items[n - 1];
            if (t >= newest.Time)
            {
                // Extrapolate from the final segment, bounded.
                T prev = m_Items[n - 2];
                double segDur = (newest.Time - prev.Time);
                // past is capped at maxExtrapolation, so the result stops moving once t runs that
                // far beyond the newest. A cap of zero or less returns newest.
                double past = System.Math.Min(t - newest.Time, maxExtrapolation);
                if (segDur <= 1e-6 || past <= 0) { result = newest; return true; }
                // An alpha above 1 continues the last segment. A 0.1 s segment and 0.05 s past
                // gives alpha 1.5.
                result = prev.LerpTo(in newest, (float)(1.0 + past / segDur));
                return true;
            }

            // Strictly inside: t < newest. Find pair [i-1, i) with Time[i] > t.
            int i = FirstIndexAfter(t);
            T a = m_Items[i - 1], b = m_Items[i];
            double dur = b.Time - a.Time;
            // Coincident times would divide by nearly zero, so b is returned instead.
            result = dur <= 1e-9 ? b : a.LerpTo(in b, (float)((t - a.Time) / dur));
            return true;
        }

        /// <summary>Interpolation-only sample: false when <paramref name="t"/> lies outside
        /// [Oldest.Time, Latest.Time] (use instead of holding/extrapolating a stale endpoint).</summary>
        public bool TrySampleStrict(double t, out T result)
        {
            int n = m_Items.Count;
            result = default;
            // A t outside the stored range fails rather than holding an endpoint.
            if (n == 0 || t < m_Items[0].Time || t > m_Items[n - 1].Time) return false;
            if (n == 1) { result = m_Items[0]; return true; }
            int i = FirstIndexAfter(t);
            if (i >= n) { result = m_Items[n - 1]; return true; }   // t == newest
            if (i == 0) { result = m_Items[0]; return true; }       // t == oldest
            T a = m_Items[i - 1], b = m_Items[i];
            double dur = b.Time - a.Time;
            result = dur <= 1e-9 ? b : a.LerpTo(in b, (float)((t - a.Time) / dur));
            return true;
        }
    }
}
