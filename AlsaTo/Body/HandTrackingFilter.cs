/*
 * Smooths hand and head poses across XR tracking loss. While a hand is tracked its pose passes
 * through, and its offset from the head is saved in a frame rotated by head yaw only. When
 * tracking drops, that offset is carried around the current head, held, then blended to the rest
 * pose. When tracking returns, the output blends from the last emitted pose back to the tracked
 * one, and Trusted stays false until that blend ends. The head filter repeats the last finite
 * tracked pose.
 */
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// Per-hand filter for lost/regained XR tracking. It does not re-solve the arm; when tracking
    /// is lost, it holds the last known hand offset carried by the current head yaw so head movement
    /// does not pull the hand off sideways.
    /// </summary>
    public sealed class HandTrackingFilter
    {
        readonly AvatarConfig m_Cfg;
        /// <summary>
        /// The offset is kept relative to the head position and un-rotated by yaw only, so head
        /// pitch and roll never move a held hand.
        /// </summary>
        Vector3 m_LastLocalPos;
        Quaternion m_LastLocalRot = Quaternion.identity;
        bool m_HasLast;
        bool m_WasTracked;
        bool m_HasOutput;
        float m_LostTime;
        /// <summary>
        /// 1 means no regain blend is running. It starts at 1 so the first tracked frame passes
        /// straight through.
        /// </summary>
        float m_RegainT = 1f;
        Vector3 m_RegainFromPos;
        Quaternion m_RegainFromRot = Quaternion.identity;
        Vector3 m_OutPos;
        Quaternion m_OutRot = Quaternion.identity;

        public HandTrackingFilter(AvatarConfig cfg)
        {
            m_Cfg = cfg;
        }

        public bool Trusted { get; private set; }
        public bool Tracked
        {
            get { return m_WasTracked; }
        }

        public void Reset()
        {
            // The saved pose values are left as they are, but clearing these flags means they are
            // no longer used. m_RegainT returns to 1, so the next tracked frame is not blended.
            m_HasLast = false;
            m_HasOutput = false;
            m_WasTracked = false;
            m_LostTime = 0f;
            m_RegainT = 1f;
            Trusted = false;
        }

        public void Update(float dt, bool tracked,
            Vector3 trackedPos, Quaternion trackedRot,
            Vector3 headPos, Quaternion headRot,
            Vector3 restPos, Quaternion restRot,
            out Vector3 pos, out Quaternion rot)
        {
            Quaternion yaw = Quaternion.Euler(0f,
                BodyStateEstimator.YawOf(headRot), 0f);
            // A tracked pose with non-finite values is handled as lost.
            if (tracked && Geometry.IsFinite(trackedPos) && Geometry.IsFinite(trackedRot))
            {
                // A regain blend starts only on a lost-to-tracked edge, and only when an earlier
                // output exists to blend from.
                if (!m_WasTracked && m_HasOutput)
                {
                    m_RegainT = 0f;
                    m_RegainFromPos = m_OutPos;
                    m_RegainFromRot = m_OutRot;
                }
                if (m_RegainT < 1f)
                {
                    // With regainBlendTime 0.2 and dt 0.05, each frame adds 0.25, so the blend
                    // takes four frames. The 0.01 floor avoids dividing by zero when the setting
                    // is 0.
                    m_RegainT = Mathf.Min(1f, m_RegainT
                        + dt / Mathf.Max(0.01f, m_Cfg.regainBlendTime));
                    float t = Geometry.Smooth01(0f, 1f, m_RegainT);
                    pos = Vector3.Lerp(m_RegainFromPos, trackedPos, t);
                    rot = Quaternion.Slerp(m_RegainFromRot, trackedRot, t);
                }
                else
                {
                    pos = trackedPos;
                    rot = trackedRot;
                }
                Trusted = m_RegainT >= 1f;
                m_LastLocalPos = Quaternion.Inverse(yaw)
                    * (trackedPos - headPos);
                m_LastLocalRot = Quaternion.Inverse(yaw) * trackedRot;
                m_HasLast = true;
                m_LostTime = 0f;
                m_WasTracked = true;
            }
            else
            {
                m_LostTime += dt;
                // Before any tracked frame has been saved, the rest pose is used as the held pose.
                Vector3 heldPos = m_HasLast ? headPos + yaw * m_LastLocalPos : restPos;
                Quaternion heldRot = m_HasLast
                    ? yaw * m_LastLocalRot
                    : restRot;
                // With lostHoldTime 0.5 and lostBlendTime 1, the held pose stays until 0.5 s of
                // loss and reaches the rest pose at 1.5 s.
                float hold = Geometry.Smooth01(
                    m_Cfg.lostHoldTime, m_Cfg.lostHoldTime + m_Cfg.lostBlendTime,
                    m_LostTime);
                pos = Vector3.Lerp(heldPos, restPos, hold);
                rot = Quaternion.Slerp(heldRot, restRot, hold);
                Trusted = false;
                m_RegainT = 0f;
                m_WasTracked = false;
            }
            m_OutPos = pos;
            m_OutRot = rot;
            m_HasOutput = true;
        }
    }

    /// <summary>
    /// Head-pose loss filter. A missing HMD pose is not a valid view position, so hold the last
    /// good pose instead of snapping the player under the floor or to an origin fallback.
    /// </summary>
    public sealed class HeadTrackingFilter
    {
        Vector3 m_Pos;
        Quaternion m_Rot = Quaternion.identity;
        bool m_Has;

        public bool Tracked { get; private set; }

        public void Reset()
        {
            m_Has = false;
        }

        public void Update(bool tracked, Vector3 pos, Quaternion rot,
            out Vector3 outPos, out Quaternion outRot)
        {
            Tracked = tracked && Geometry.IsFinite(pos) && Geometry.IsFinite(rot);
            // On the first call nothing better exists, so even an untracked pose is stored.
            if (Tracked || !m_Has)
            {
                m_Pos = pos;
                m_Rot = rot;
                m_Has = true;
            }
            outPos = m_Pos;
            outRot = m_Rot;
        }
    }
}
