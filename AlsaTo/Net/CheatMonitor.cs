using System;
using System.Text;
using AlsaTo.Body;
using AlsaTo.Config;
using UnityEngine;
namespace AlsaTo.Net
{
    /// <summary>Counters for what a client sent that did not pass, and the decision about what it means.</summary>
    /// <remarks>
    /// Each kind of refusal adds its weight to the score at most once a second, over a sliding
    /// window of whole seconds. The score decides whether to flag or to kick.
    /// </remarks>
    public sealed class CheatMonitor
    {
        /// <summary>Index by CheatKind: 1..8.</summary>
        private const int Kinds = 9;

        /// <value>A ring the size of the window, over whole seconds.</value>
        float[] m_Ring = Array.Empty<float>();
        /// <summary>
        /// int.MinValue means the ring has no second yet, and Advance rebases on it.
        /// </summary>
        int m_RingSecond = int.MinValue;
        /// <value>What one refused second of each kind adds to the score.</value>
        readonly float[] m_Weight = new float[Kinds];
        /// <summary>
        /// Starts at int.MinValue for every kind, so the first refusal of a kind always adds its
        /// weight.
        /// </summary>
        readonly int[] m_LastSecond = new int[Kinds];
        readonly AlsaTo.Config.NetConfig m_Cfg;
        double m_LastFlag = double.NegativeInfinity;
        bool m_Flagged;
        Vector3 m_TrailPos;
        double m_TrailTime = double.NaN;
        int m_MsgSecond = int.MinValue;
        int m_MsgCount;

        /// <summary>Refusals so far, by kind.</summary>
        public readonly int[] counts = new int[Kinds];

        public CheatMonitor(AlsaTo.Config.NetConfig cfg)
        {
            m_Cfg = cfg;
            for (int i = 0; i < Kinds; i++) m_LastSecond[i] = int.MinValue;
            // A kind left at weight 0, like None, is counted but never raises the score.
            m_Weight[(int) CheatKind.Reach] = 3f;
            m_Weight[(int) CheatKind.Speed] = m_Weight[(int) CheatKind.SustainedSpeed] = 1f;
            m_Weight[(int) CheatKind.Bounds] = 1f;
            m_Weight[(int) CheatKind.Flood] = 0.2f;
            m_Weight[(int) CheatKind.Malformed] = 1.5f;
            m_Weight[(int) CheatKind.Timestamp] = 2f;
            m_Weight[(int) CheatKind.Throw] = 2f;
        }

        /// <summary>Which kind a geometry refusal's reason belongs to.</summary>
        public static CheatKind Classify(string reason)
        {
            switch (reason)
            {
                // A reason must match the refusal text exactly. An unknown one gives None, which
                // Refused ignores.
                case "non-finite": case "bad rotation": return CheatKind.Malformed;
                case "head speed": case "hand speed": case "sword speed": case "sword angular speed":
                    return CheatKind.Speed;
                case "hand out of reach": case "body spread": case "grip far from hand":
                    return CheatKind.Reach;
                case "head outside arena": case "head height": case "outside arena":
                    return CheatKind.Bounds;
                case "timestamp out of range": case "out of order": case "stale life": case "not at spawn":
                    return CheatKind.Timestamp;
                default: return CheatKind.None;
            }
        }

        /// <summary>Whole seconds the counters are summed over.</summary>
        int Window { get { return Mathf.Max(10, Mathf.RoundToInt(m_Cfg.cheatWindow)); } }

        /// <summary>
        /// The window is at least 10 seconds, and a new size starts a fresh empty ring. Stepping
        /// forward zeroes each slot that falls out of the window. The double modulo keeps negative
        /// seconds in range: second -3 in a 10-slot ring lands in slot 7.
        /// </summary>
        void Advance(int second)
        {
            int window = Window;
            if (m_Ring.Length != window) { m_Ring = new float[window]; m_RingSecond = second; return; }
            if (m_RingSecond == int.MinValue || second - m_RingSecond >= window || second < m_RingSecond)
            {
                // A host pause of a minute, or the clock's epoch being wrong, rebases instead
                // of adding up every empty second in between: the ring, not that loop, is the bound.
                Array.Clear(m_Ring, 0, window);
                m_RingSecond = second;
                return;
            }
            while (m_RingSecond < second) m_Ring[((++m_RingSecond) % window + window) % window] = 0f;
        }

        /// <summary>Score over the last window, with this moment counted.</summary>
        public float Score(double now)
        {
            // Moves the ring to now first, so seconds older than the window no longer count.
            Advance((int) Math.Floor(now));
            float s = 0f;
            foreach (float v in m_Ring) s += v;
            return s;
        }

        /// <summary>Record one refusal. Safe to call every frame the phenomenon persists.</summary>
        public CheatVerdict Refused(CheatKind kind, double now, string detail = null)
        {
            // With anti-cheat off, nothing is recorded, not even counts.
            if (kind == CheatKind.None || !m_Cfg.AntiCheat) return default(CheatVerdict);
            counts[(int) kind]++;
            int second = (int) Math.Floor(now);
            Advance(second);
            // A kind adds its weight once per second, however often it is refused. Five Reach
            // refusals in one second add 3; Reach in three different seconds adds 9.
            if (m_LastSecond[(int) kind] != second)
            {
                m_LastSecond[(int) kind] = second;
                m_Ring[((second % m_Ring.Length) + m_Ring.Length) % m_Ring.Length] += m_Weight[(int) kind];
            }
            float score = 0f;
            foreach (float v in m_Ring) score += v;
            CheatVerdict verdict = new CheatVerdict { kind = kind, score = score, detail = detail };
            if (score >= m_Cfg.cheatKickScore)
            {
                // At the kick score with kicking off, it still flags, limited by Reflag.
                verdict.kick = m_Cfg.cheatKick;
                verdict.flag = !verdict.kick && Reflag(now);
            }
            else if (score >= m_Cfg.cheatFlagScore) verdict.flag = Reflag(now);
            return verdict;
        }

        /// <summary>At most one flag per reflag period, not one per refused packet.</summary>
        /// <remarks>
        /// The score still climbs and the kick still happens; only the flag is rate-limited.
        /// </remarks>
        bool Reflag(double now)
        {
            // The first flag always passes.
            if (m_Flagged && now - m_LastFlag < m_Cfg.cheatReflagSeconds) return false;
            m_Flagged = true;
            m_LastFlag = now;
            return true;
        }

        /// <summary>Every accepted state also looks at how long the head took to get from the last one.</summary>
        /// <remarks>
        /// The head's ground speed is measured between samples at least the sustained-speed
        /// period apart. A gap of more than twice that period is not judged.
        /// </remarks>
        public CheatVerdict Moved(Vector3 head, double time, double now)
        {
            if (!m_Cfg.AntiCheat) return default(CheatVerdict);
            // The first sample, or one older than the anchor, only sets the anchor.
            if (double.IsNaN(m_TrailTime) || time < m_TrailTime)
            {
                m_TrailPos = head;
                m_TrailTime = time;
                return default(CheatVerdict);
            }
            float dt = (float) (time - m_TrailTime);
            // Too close to judge. The anchor stays put, so the next sample is measured over the
            // longer span.
            if (dt < m_Cfg.sustainedSpeedSeconds) return default(CheatVerdict);
            Vector3 d = head - m_TrailPos;
            // Ground speed only, so falling or climbing does not count.
            d.y = 0f;
            // With a 1 s period and a 5 m/s cap, 12 m in 1.5 s is 8 m/s and refused. The same move
            // over 2.5 s is past twice the period and not judged.
            float speed = d.magnitude / dt;
            m_TrailPos = head;
            m_TrailTime = time;
            // A gap this long is a clock jump, a pause or a reconnect, not a speed.
            if (dt > m_Cfg.sustainedSpeedSeconds * 2f || speed <= m_Cfg.maxSustainedSpeed)
                return default(CheatVerdict);
            return Refused(CheatKind.SustainedSpeed, now, $"{speed:F1} m/s over {dt:F1} s");
        }

        /// <summary>A spawn is not a continuation: the next head continues from there, whatever it was doing.</summary>
        public void BeginLife() { m_TrailTime = double.NaN; }

        /// <summary>Send-rate cap: counts messages per whole second.</summary>
        public bool Message(double now, out CheatVerdict verdict)
        {
            verdict = default(CheatVerdict);
            int second = (int) Math.Floor(now);
            // Counting goes on with anti-cheat off; only the refusal depends on it.
            if (second != m_MsgSecond) { m_MsgSecond = second; m_MsgCount = 0; }
            m_MsgCount++;
            if (!m_Cfg.AntiCheat || m_MsgCount <= m_Cfg.maxMessagesPerSecond) return true;
            // Every message past the cap is refused, but Flood adds its weight only once per
            // second.
            verdict = Refused(CheatKind.Flood, now, $"{m_MsgCount} messages in a second");
            return false;
        }

        /// <summary>For the disconnect line: what kept it out, by kind.</summary>
        public string Summary()
        {
            StringBuilder b = new StringBuilder();
            // Starts at 1 because None is never counted.
            for (int k = 1; k < Kinds; k++)
                if (counts[k] > 0)
                {
                    if (b.Length > 0) b.Append(", ");
                    b.Append((CheatKind) k).Append(' ').Append(counts[k]);
                }
            return b.Length > 0 ? b.ToString() : "nothing refused";
        }
    }
}
