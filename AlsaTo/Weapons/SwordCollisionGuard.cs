using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// Continuous guard pass, owner-side. Checks whether this sword's blade path between
    /// the previous and current step crossed another weapon's blade path or shield plate
    /// path; if so, the sword is moved back to the contact pose with clearance and the
    /// closing velocity is removed. Ranged weapons, the player's own weapons, weapons of
    /// dead players and the shield the lodge targets are skipped.
    /// </summary>
    public sealed class SwordCollisionGuard : MonoBehaviour
    {
        public NetworkSword sword;

        private struct BladePose { public Vector3 basePt, tip; }
        /// <summary>
        /// Each other weapon's pose from the previous step, used as the start of its swept path.
        /// Every weapon is recorded each step, even when it was not tested, so one that becomes
        /// eligible already has a fresh previous pose.
        /// </summary>
        private readonly Dictionary<NetworkSword, Pose> m_OtherPrev = new();
        private BladePose m_MyPrev;
        private Pose m_MyPrevPose;
        private bool m_HasPrev;
        private float m_LastFeedback;

        public int Corrections { get; private set; }

        /// <summary>
        /// Clearing m_HasPrev turns guarding off for the next step, which then only records poses,
        /// because this blade has no previous path to sweep from.
        /// </summary>
        public void ResetHistory()
        {
            m_HasPrev = false;
            m_OtherPrev.Clear();
        }

        private static BladePose Blade(Vector3 pos, Quaternion rot, SwordDefinition d) =>
            new() { basePt = BladeModel.BlockBase(pos, rot, d), tip = BladeModel.Tip(pos, rot, d) };

        public void Step(bool teleported)
        {
            var config = GameConfig.Instance;
            var def = sword.Def;
            var shield = config.shield;
            var handling = config.handling;
            var body = sword.body;
            // my blade pose this step, tested against every other weapon's previous and current pose
            var cur = Blade(body.position, body.rotation, def);
            // A teleported step would sweep a path across the whole jump, so it is not guarded.
            // Guarding also needs a previous pose.
            bool guard = handling.sweptBladeGuard && m_HasPrev && !teleported && !body.isKinematic;
            // the lodge's target shield is not guarded against
            NetworkSword lodgedShield = sword.lodge != null ? sword.lodge.TargetShield : null;
            foreach (var other in NetworkSword.All)
            {
                if (other == sword || other.body == null || other.IsRanged) continue; // ranged geometry is inert
                var ob = other.body;
                var otherPose = new Pose(ob.position, ob.rotation);
                bool otherAlive = other.Player == null || !other.Player.IsDead;
                if (guard && otherAlive && other != lodgedShield
                    && other.Player != sword.Player // a player's own weapons never guard against each other
                    && m_OtherPrev.TryGetValue(other, out var op))
                {
                    if (other.IsShield)
                    {
                        // my blade's swept path against the plate's previous and current pose
                        if (shield != null && ShieldModel.SegmentCrossed(m_MyPrev.basePt, m_MyPrev.tip,
                            cur.basePt, cur.tip, ShieldModel.Center(op.position, op.rotation, shield),
                            ShieldModel.Normal(op.rotation), ShieldModel.Center(otherPose.position, otherPose.rotation, shield),
                            ShieldModel.Normal(otherPose.rotation), shield.radius + handling.bladeCollisionRadius,
                            12, out float tc, out Vector3 pt, out Vector3 nAB))
                        {
                            // Correct pushes the sword against the normal it is given, so passing
                            // -nAB moves it along nAB. The clearance is half the plate thickness
                            // plus the blade radius.
                            Correct(body, tc, pt, -nAB, shield.HalfThickness + handling.bladeCollisionRadius, other, handling, shield: true);
                            // Recomputed after a correction so that weapons later in this loop,
                            // and m_MyPrev, use the corrected pose.
                            cur = Blade(body.position, body.rotation, def);
                        }
                    }
                    else
                    {
                        var od = other.Def;
                        var oc = Blade(otherPose.position, otherPose.rotation, od);
                        var op2 = Blade(op.position, op.rotation, od);
                        // my swept blade path against their swept blade path
                        float radius = 2f * handling.bladeCollisionRadius;
                        if (Geometry.SegmentsCrossed(m_MyPrev.basePt, m_MyPrev.tip, op2.basePt, op2.tip,
                            cur.basePt, cur.tip, oc.basePt, oc.tip, radius + 0.03f,
                            out float tc, out Vector3 pt, out Vector3 nAB))
                        {
                            Correct(body, tc, pt, nAB, radius, other, handling, shield: false);
                            cur = Blade(body.position, body.rotation, def);
                        }
                    }
                }
                // Recorded whether or not this weapon was tested this step.
                m_OtherPrev[other] = otherPose;
            }
            m_MyPrev = cur;
            // Taken after any corrections. Correct interpolates from this pose, so the unwind
            // never goes behind an earlier correction.
            m_MyPrevPose = new Pose(body.position, body.rotation);
            m_HasPrev = true;
        }

        private void Correct(Rigidbody rb, float tc, Vector3 point, Vector3 nAtoB, float clearance,
            NetworkSword other, SwordHandlingConfig h, bool shield)
        {
            Corrections++;
            // unwind to the contact pose
            var p = Vector3.Lerp(m_MyPrevPose.position, rb.position, tc);
            var q = Quaternion.Slerp(m_MyPrevPose.rotation, rb.rotation, tc);
            // keep ~2 mm of clearance on the A->B side
            p -= nAtoB * (clearance + 0.002f);
            rb.position = p;
            rb.rotation = q;
            // remove the closing velocity along the axis (tangential slide preserved) and
            // damp the angular velocity; no impulse is added
            Vector3 otherVel = other.body.isKinematic ? Vector3.zero : other.body.linearVelocity;
            // Measured relative to the other weapon. A kinematic weapon counts as still.
            float closing = Vector3.Dot(rb.linearVelocity - otherVel, nAtoB);
            if (closing > 0f)
            {
                // With guardBounce = 0.2 and closing = 4 m/s, 4.8 m/s is removed along the normal,
                // which leaves 0.8 m/s moving apart.
                rb.linearVelocity -= nAtoB * closing * (1f + h.guardBounce);
            }
            rb.angularVelocity *= 0.5f;

            // locally predicted feedback, rate-limited
            if (Time.time - m_LastFeedback > 0.08f)
            {
                // One stamp per guard, shared by every weapon it corrects against, so at most one
                // sound per 0.08 s.
                m_LastFeedback = Time.time;
                // closing can be zero or negative when no velocity was removed; t is then 0 and
                // the volume floor is 0.3. At 3 m/s, t = 0.5.
                float t = Mathf.Clamp01(closing / 6f);
                ImpactAudio.Play(shield ? ImpactSound.Wood : ImpactSound.Clash, point, Mathf.Max(0.3f, t));
                var held = sword.follower.HeldHand;
                if (held != Hand.None)
                    sword.Player?.Source?.SendHaptic(held, h.clashHaptic.x * Mathf.Lerp(0.5f, 1f, t), h.clashHaptic.y);
            }
        }
    }
}
