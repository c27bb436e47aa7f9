/*
 * Checks each incoming body pose and blade sample against NetConfig limits and the previous
 * accepted sample of the same stream. The caller keeps one BodyStream or BladeStream per source
 * and passes it by ref; BeginLife must be called for each new life so samples are never compared
 * across a respawn. Checks run in a fixed order and stop at the first failure, whose text comes
 * back in reason. Only accepted samples become the new baseline.
 */
using UnityEngine;
using AlsaTo.Config;
using AlsaTo.Core;

namespace AlsaTo.Net
{
    // Stateful plausibility checker for untrusted wire streams.
    public sealed class PoseValidator
    {
        readonly NetConfig m_Cfg;

        public PoseValidator(NetConfig cfg) => m_Cfg = cfg;

        /// <summary>
        /// Per-source blade state; last is the baseline for the speed checks.
        /// </summary>
        public struct BladeStream
        {
            public bool has;
            public BladeSample last;
            public ushort lifeId;
            public int rejected;
            public int accepted;
        }

        /// <summary>
        /// Per-source body state; awaitingSpawn makes the first accepted pose of a life prove it is
        /// near spawnPos.
        /// </summary>
        public struct BodyStream
        {
            public bool has;
            public PoseSnapshot last;
            public ushort lifeId;
            public bool awaitingSpawn;
            public Vector3 spawnPos;
            public double lifeStart;
            public int rejected;
            public int accepted;
        }

        /// <summary>
        /// Clearing has makes the first pose of the new life skip speed checks and face the spawn
        /// check instead; a NaN now gives no travel allowance.
        /// </summary>
        public static void BeginLife(ref BodyStream st, ushort lifeId, Vector3 spawn, double now = double.NaN)
        {
            st.has = false;
            st.lifeId = lifeId;
            st.awaitingSpawn = true;
            st.spawnPos = spawn;
            st.lifeStart = now;
        }

        /// <summary>
        /// Unlike the body overload, only the baseline and life id change.
        /// </summary>
        public static void BeginLife(ref BladeStream st, ushort lifeId)
        {
            st.has = false;
            st.lifeId = lifeId;
        }

        /// <summary>
        /// Accepts stamps within [now - maxPastStamp, now + maxFutureStamp].
        /// </summary>
        bool StampOk(double t, double now)
        {
            return t <= now + m_Cfg.maxFutureStamp && t >= now - m_Cfg.maxPastStamp;
        }

        public bool ValidateBody(ref BodyStream st, ref PoseSnapshot s, double now, out string reason)
        {
            reason = null;
            // Requiring strictly increasing times keeps dt positive in the speed checks below.
            if (s.lifeId != st.lifeId) reason = "stale life";
            else if (!StampOk(s.time, now)) reason = "timestamp out of range";
            else if (st.has && s.time <= st.last.time) reason = "out of order";
            else if (!Geometry.IsFinite(s.headPos) || !Geometry.IsFinite(s.leftPos) || !Geometry.IsFinite(s.rightPos)
                     || !Geometry.IsFinite(s.pelvisPos) || !Geometry.IsFinite(s.leftFoot) || !Geometry.IsFinite(s.rightFoot)
                     || float.IsNaN(s.torsoYaw) || float.IsInfinity(s.torsoYaw))
                reason = "non-finite";
            else if (!Geometry.TryNormalize(ref s.headRot) || !Geometry.TryNormalize(ref s.leftRot) || !Geometry.TryNormalize(ref s.rightRot))
                reason = "bad rotation";
            else
            {
                // By here TryNormalize has rewritten the rotations in place through ref, so an
                // accepted sample carries unit quaternions.
                var play = m_Cfg.ArenaBounds(1f);
                if (!play.Contains(s.headPos)) reason = "head outside arena";
                else if (s.headPos.y < m_Cfg.minHeadHeight || s.headPos.y > m_Cfg.maxHeadHeight) reason = "head height";
                else if (Vector3.Distance(s.leftPos, s.headPos) > m_Cfg.maxHandReach
                         || Vector3.Distance(s.rightPos, s.headPos) > m_Cfg.maxHandReach) reason = "hand out of reach";
                else if (Vector3.Distance(s.pelvisPos, s.headPos) > m_Cfg.maxBodySpread
                         || Vector3.Distance(s.leftFoot, s.headPos) > m_Cfg.maxBodySpread
                         || Vector3.Distance(s.rightFoot, s.headPos) > m_Cfg.maxBodySpread) reason = "body spread";
                else if (st.awaitingSpawn)
                {
                    var gap = s.headPos - st.spawnPos;
                    gap.y = 0f;
                    // Horizontal distance from spawn may grow at maxHeadSpeed with time since
                    // lifeStart: tolerance 0.5 m, 3 m/s and 0.2 s allow 1.1 m.
                    float age = double.IsNaN(st.lifeStart) ? 0f : Mathf.Max(0f, (float)(s.time - st.lifeStart));
                    if (gap.magnitude > m_Cfg.respawnTolerance + m_Cfg.maxHeadSpeed * age)
                        reason = "not at spawn";
                }
                else if (st.has)
                {
                    float dt = (float)(s.time - st.last.time);
                    // Fixed slack (5 cm head, 10 cm hands) absorbs jitter between close stamps;
                    // since rejected samples never update last, dt and the allowance grow across
                    // them.
                    if (Vector3.Distance(s.headPos, st.last.headPos) > m_Cfg.maxHeadSpeed * dt + 0.05f) reason = "head speed";
                    else if (Vector3.Distance(s.leftPos, st.last.leftPos) > m_Cfg.maxHandSpeed * dt + 0.1f
                             || Vector3.Distance(s.rightPos, st.last.rightPos) > m_Cfg.maxHandSpeed * dt + 0.1f) reason = "hand speed";
                }
            }
            // A rejected sample changes only the rejected count.
            if (reason != null) { st.rejected++; return false; }
            // The first accepted pose ends the spawn check for this life.
            st.awaitingSpawn = false;
            st.has = true;
            st.last = s;
            st.accepted++;
            return true;
        }

        public bool ValidateBlade(ref BladeStream st, ref BladeSample s, double now, bool hasHand, Vector3 handPos, out string reason)
        {
            reason = null;
            if (s.lifeId != st.lifeId) reason = "stale life";
            else if (!StampOk(s.time, now)) reason = "timestamp out of range";
            else if (st.has && s.time <= st.last.time) reason = "out of order";
            else if (!Geometry.IsFinite(s.position) || !Geometry.TryNormalize(ref s.rotation)) reason = "non-finite";
            else
            {
                var play = m_Cfg.ArenaBounds(2f);
                // Grip distance is checked only when the sample is held and the caller supplies a
                // hand position.
                if (!play.Contains(s.position)) reason = "outside arena";
                else if (s.Held && hasHand && Vector3.Distance(s.position, handPos) > m_Cfg.maxGripToHandDistance)
                    reason = "grip far from hand";
                else if (st.has && !s.Teleported)
                {
                    // Teleported samples skip both speed checks but still become the baseline.
                    // Quaternion.Angle returns degrees, converted to radians before comparing with
                    // maxSwordAngularSpeed * dt + 0.2.
                    float dt = (float)(s.time - st.last.time);
                    if (Vector3.Distance(s.position, st.last.position) > m_Cfg.maxSwordSpeed * dt + 0.05f) reason = "sword speed";
                    else if (Quaternion.Angle(s.rotation, st.last.rotation) * Mathf.Deg2Rad > m_Cfg.maxSwordAngularSpeed * dt + 0.2f)
                        reason = "sword angular speed";
                }
            }
            if (reason != null) { st.rejected++; return false; }
            st.has = true;
            st.last = s;
            st.accepted++;
            return true;
        }
    }
}
