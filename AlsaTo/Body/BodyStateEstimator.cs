/*
 * Estimates torso yaw, pelvis position and both ankle positions from the head pose and any tracked
 * hand positions. Update runs once per frame. The first call after construction or Reset snaps
 * yaw, pelvis and feet to their targets, and later calls ease toward them. Feet stay planted until
 * the pelvis moves away from them, then step one at a time along an eased arc, or snap when far
 * off. Results are read through the properties or copied into a PoseSnapshot by WriteTo, and the
 * rest-hand helpers use the current yaw.
 */
using AlsaTo.Config;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// Estimates torso yaw and foot planting from head + hand tracking alone (no trackers):
    /// a damped torso facing, a pelvis held under the neck, and feet that step with
    /// movement. Writes into the pose snapshot's body state.
    /// </summary>
    public sealed class BodyStateEstimator
    {
        /// <summary>
        /// planted is where the foot rests, from and to are the ends of a step, progress runs from
        /// 0 to at least 1 during a step, and current is the position reported to callers.
        /// </summary>
        struct Foot
        {
            public Vector3 planted;
            public Vector3 from;
            public Vector3 to;
            public float progress;
            public bool stepping;
            public Vector3 current;
        }

        readonly AvatarConfig m_Cfg;

        float m_TorsoYaw;
        Vector3 m_Pelvis;
        Foot m_Left, m_Right;
        bool m_Initialized;
        /// <summary>
        /// Last frame's pelvis, used to derive a smoothed velocity that pushes new steps ahead of
        /// the movement.
        /// </summary>
        Vector3 m_LastPelvis;
        Vector3 m_PelvisVelocity;

        public BodyStateEstimator(AvatarConfig cfg) { m_Cfg = cfg; }

        public float TorsoYaw => m_TorsoYaw;
        public Vector3 Pelvis => m_Pelvis;
        public Vector3 LeftFoot => m_Left.current;
        public Vector3 RightFoot => m_Right.current;

        public void Reset() { m_Initialized = false; }

        public void Update(float dt, Vector3 headPos, Quaternion headRot,
                           Vector3 leftHand, bool leftValid, Vector3 rightHand, bool rightValid,
                           float floorY)
        {
            // Caps dt at 0.1 s so a frame hitch cannot make the smoothing or stepping jump; a
            // negative dt becomes zero.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            float headYaw = YawOf(headRot);
            Vector3 neck = BodySolver.NeckBaseFromHead(headPos, headRot, m_Cfg);

            // Hands in front of the body nudge the facing toward them.
            float targetYaw = headYaw;
            if (leftValid | rightValid)
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                if (leftValid) { sum += leftHand; count++; }
                if (rightValid) { sum += rightHand; count++; }

                // Averages the valid hands, measured from the neck base and flattened to the
                // ground plane.
                Vector3 toHands = sum / count - neck;
                toHands.y = 0f;
                // Hands within 0.1 m horizontally of the neck (sqrMagnitude 0.01) give no usable
                // direction and are ignored.
                if (toHands.sqrMagnitude > 0.01f)
                {
                    float handYaw = Mathf.Atan2(toHands.x, toHands.z) * Mathf.Rad2Deg;
                    float delta = Mathf.DeltaAngle(headYaw, handYaw);
                    // Hands more than 70 degrees off the head's facing are ignored. With head yaw
                    // 0, hands at 40 degrees and handYawInfluence 0.5, the target is 20.
                    if (Mathf.Abs(delta) < 70f)
                    {
                        targetYaw = headYaw + delta * m_Cfg.handYawInfluence;
                    }
                }
            }

            // Torso yaw: ignore small turns inside the dead zone, then follow smoothly.
            if (!m_Initialized)
            {
                m_TorsoYaw = targetYaw;
            }
            else
            {
                float diff = Mathf.DeltaAngle(m_TorsoYaw, targetYaw);
                float deadZone = m_Cfg.torsoYawDeadZone;
                // Any turn past the dead zone is applied at once. With deadZone 20 and diff 30,
                // yaw moves 10 now.
                if (diff > deadZone)
                {
                    m_TorsoYaw += diff - deadZone;
                }
                else if (diff < -deadZone)
                {
                    m_TorsoYaw += diff + deadZone;
                }
                // The remainder is then eased at a frame-rate-independent rate, so yaw still
                // drifts toward a target that lies inside the dead zone.
                diff = Mathf.DeltaAngle(m_TorsoYaw, targetYaw);
                m_TorsoYaw += diff * (1f - Mathf.Exp(-m_Cfg.torsoYawFollowRate * dt));
            }
            // Wraps yaw into [-180, 180).
            m_TorsoYaw = Mathf.Repeat(m_TorsoYaw + 180f, 360f) - 180f;

            Quaternion yawRot = Quaternion.Euler(0f, m_TorsoYaw, 0f);
            Vector3 fwd = yawRot * Vector3.forward;
            Vector3 right = yawRot * Vector3.right;

            // Pelvis under the neck, its height kept between crouching and standing.
            float maxPelvisY = floorY + m_Cfg.StandingPelvisHeight - 0.005f;
            float minPelvisY = floorY + m_Cfg.minPelvisHeight;
            // Pelvis height is the neck minus the spine length, kept between crouch height and
            // just under standing height. The next line then lifts it so the spine never stretches
            // past spineMaxStretch, and this limit can place it above standing height.
            float pelvisY = Mathf.Clamp(neck.y - m_Cfg.spineLength, minPelvisY, maxPelvisY);
            pelvisY = Mathf.Max(pelvisY, neck.y - m_Cfg.spineLength * (1f + m_Cfg.spineMaxStretch));
            // The pelvis sits 3 cm behind the neck along the torso facing.
            Vector3 pelvisTarget = new Vector3(neck.x, pelvisY, neck.z) - fwd * 0.03f;
            if (!m_Initialized)
            {
                m_Pelvis = pelvisTarget;
                m_LastPelvis = pelvisTarget;
            }
            else
            {
                float follow = 1f - Mathf.Exp(-m_Cfg.pelvisFollowRate * dt);
                m_Pelvis = Vector3.Lerp(m_Pelvis, pelvisTarget, follow);
                // Only horizontal motion is smoothed; height follows the target exactly.
                m_Pelvis.y = pelvisTarget.y;
            }
            if (dt > 1e-5f)
            {
                // Velocity blends 30% of this frame's value into the previous one; very small dt
                // is skipped to avoid dividing by near zero.
                m_PelvisVelocity = Vector3.Lerp(m_PelvisVelocity, (m_Pelvis - m_LastPelvis) / dt, 0.3f);
            }
            m_LastPelvis = m_Pelvis;

            // Feet: rest targets either side of the pelvis; step when one falls too far behind.
            float ankleY = floorY + m_Cfg.ankleHeight;
            Vector3 flatVelocity = new Vector3(m_PelvisVelocity.x, 0f, m_PelvisVelocity.z);
            // Rest targets are footSpread to each side of the pelvis and 2 cm forward, at ankle
            // height.
            Vector3 leftTarget = new Vector3(m_Pelvis.x, ankleY, m_Pelvis.z)
                                 - right * m_Cfg.footSpread + fwd * 0.02f;
            Vector3 rightTarget = new Vector3(m_Pelvis.x, ankleY, m_Pelvis.z)
                                  + right * m_Cfg.footSpread + fwd * 0.02f;

            // The first frame plants both feet on their targets and returns before any step logic.
            if (!m_Initialized)
            {
                PlantFoot(ref m_Left, leftTarget);
                PlantFoot(ref m_Right, rightTarget);
                m_Initialized = true;
                return;
            }

            AdvanceStep(ref m_Left, dt, ankleY);
            AdvanceStep(ref m_Right, dt, ankleY);

            float leftDist = FlatDistance(m_Left.planted, leftTarget);
            float rightDist = FlatDistance(m_Right.planted, rightTarget);
            // A foot that drifts past footSnapDistance (for example after a teleport) is placed on
            // its target with no step.
            if (leftDist > m_Cfg.footSnapDistance)
            {
                PlantFoot(ref m_Left, leftTarget);
            }
            if (rightDist > m_Cfg.footSnapDistance)
            {
                PlantFoot(ref m_Right, rightTarget);
            }

            if (!m_Left.stepping && !m_Right.stepping)
            {
                bool leftFar = leftDist > m_Cfg.stepThreshold;
                bool rightFar = rightDist > m_Cfg.stepThreshold;
                Vector3 lead = flatVelocity * (m_Cfg.stepDuration * 0.8f);
                // A new step starts only when neither foot is moving. The farther foot goes first,
                // and ties go to the left. The lead places the landing ahead by 80% of a step's
                // duration of pelvis motion.
                if (leftFar && (!rightFar || leftDist >= rightDist))
                {
                    BeginStep(ref m_Left, leftTarget + lead);
                }
                else if (rightFar)
                {
                    BeginStep(ref m_Right, rightTarget + lead);
                }
            }

            // Planted feet follow the current floor height even if the floor changed.
            m_Left.planted.y = ankleY;
            m_Right.planted.y = ankleY;
            if (!m_Left.stepping)
            {
                m_Left.current = m_Left.planted;
            }
            if (!m_Right.stepping)
            {
                m_Right.current = m_Right.planted;
            }
        }

        /// <summary>
        /// Copies only the body-state fields; the tracking fields of the snapshot are left as they
        /// are.
        /// </summary>
        public void WriteTo(ref PoseSnapshot s)
        {
            s.torsoYaw = m_TorsoYaw;
            s.pelvisPos = m_Pelvis;
            s.leftFoot = m_Left.current;
            s.rightFoot = m_Right.current;
        }

        /// <summary>Where an untracked hand rests, relative to the neck and torso facing.</summary>
        public Vector3 RestHandPosition(bool left, Vector3 headPos, Quaternion headRot)
        {
            Vector3 offset = m_Cfg.restHandOffset;
            if (left)
            {
                // The configured offset is for the right hand and is mirrored in x for the left.
                offset.x = -offset.x;
            }
            return BodySolver.NeckBaseFromHead(headPos, headRot, m_Cfg)
                   + Quaternion.Euler(0f, m_TorsoYaw, 0f) * offset;
        }

        public Quaternion RestHandRotation()
        {
            // Turns with the torso yaw and pitches forward by the grip tilt plus 20 degrees.
            return Quaternion.Euler(0f, m_TorsoYaw, 0f)
                   * Quaternion.Euler(m_Cfg.handGripTilt + 20f, 0f, 0f);
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        static void PlantFoot(ref Foot f, Vector3 at)
        {
            // Progress is set to 1 so a planted foot reads as a finished step.
            f.planted = at; f.current = at; f.stepping = false; f.progress = 1f;
        }

        void BeginStep(ref Foot f, Vector3 to)
        {
            f.from = f.planted; f.to = to; f.progress = 0f; f.stepping = true;
        }

        void AdvanceStep(ref Foot f, float dt, float ankleY)
        {
            if (!f.stepping)
            {
                return;
            }
            // Progress advances 1/stepDuration per second, with the duration never below 0.05 s.
            // With stepDuration 0.3 and dt 0.015, it gains 0.05 per frame.
            f.progress += dt / Mathf.Max(0.05f, m_Cfg.stepDuration);
            float time = Mathf.Clamp01(f.progress);
            // Smoothstep eases the horizontal motion, and the sine lifts the foot by stepHeight at
            // mid-step and back to the ankle height at each end.
            float e = time * time * (3f - 2f * time); // ease-in/out so the foot never leads
            Vector3 p = Vector3.Lerp(f.from, f.to, e);
            p.y = ankleY + Mathf.Sin(time * Mathf.PI) * m_Cfg.stepHeight;
            f.current = p;
            if (time >= 1f)
            {
                f.stepping = false;
                f.planted = f.to;
                f.current = f.to;
            }
        }

        /// <summary>Horizontal facing of a rotation in degrees; when looking straight up or
        /// down, the head's up vector decides.</summary>
        public static float YawOf(Quaternion rot)
        {
            Vector3 flat = rot * Vector3.forward;
            flat.y = 0f;
            // A flattened forward shorter than 0.2 means the head is pitched steeper than about 78
            // degrees. The head's up vector is used instead, negated when looking up, because it
            // then points backward.
            if (flat.sqrMagnitude < 0.04f)
            {
                Vector3 up = rot * Vector3.up;
                up.y = 0f;
                flat = Vector3.Dot(rot * Vector3.forward, Vector3.up) > 0f ? -up : up;
                if (flat.sqrMagnitude < 1e-6f)
                {
                    return 0f;
                }
            }
            return Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        }
    }
}
