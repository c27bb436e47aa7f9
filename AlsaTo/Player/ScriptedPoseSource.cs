using System;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;
using Geo = AlsaTo.Core.Geometry;

namespace AlsaTo.Player
{
    /// <summary>
    /// A pose source with no headset - the tutorial's training dummy and the combat
    /// smoke test. It shares all of the owning rig's input, casting and networking
    /// code; only where the input comes from differs.
    ///
    /// The targeting bot: with a target it turns its yaw toward it; when <see cref="approachTarget"/> is set it
    /// walks until the target is <see cref="approachDistance"/> away, and in Attack mode
    /// it swings the sword through a full attack arc when the target is in reach.
    /// </summary>
    public sealed class ScriptedPoseSource : MonoBehaviour, IPoseSource
    {
        public enum Mode : byte { Idle, Guard, Attack, Shield }
        public Mode mode = Mode.Guard;
        public bool holdSword = true;
        [Tooltip("Hold the shield in the left hand (set by Shield mode).")]
        public bool holdShield;
        [Tooltip("Walk toward the target until this close (smoke test).")]
        public bool approachTarget;
        public float approachDistance = 0.9f;
        public float walkSpeed = 1.2f;
        /// <summary>The target's position, or null for idle bots.</summary>
        public Func<Vector3?> targetProvider;
        public float attackPeriod = 2.4f;
        public float swingDuration = 0.24f;
        public float attackReach = 1.6f;

        private const float EyeHeight = 1.72f;

        // Feet on the floor, the way a pose source describes a play space: the owning
        // rig derives its own height and floor calibration from this.
        private Vector3 m_Feet;
        private float m_Yaw, m_Clock;
        private Quaternion m_HeadRot = Quaternion.identity;
        private Transform m_LeftAttach, m_RightAttach;
        private Vector3 m_HeadPos;
        private bool m_Initialized;

        /// <summary>Valid once the bot has been placed.</summary>
        public bool IsValid => m_Initialized;

        /// <summary>The floor height under the bot's feet.</summary>
        public float FloorY => m_Feet.y;

        // Attach points: the generic action code's 'world mount', and the parent the
        // proxy prefab's hand mount is instantiated under.
        private void Awake()
        {
            EnsureAttach();
        }

        /// <summary>
        /// Two hand attach objects, children of the bot: the action code reads mounts
        /// through <see cref="IPoseSource.GetHandAttach"/>, so they may be asked for
        /// before Awake has run.
        /// </summary>
        private void EnsureAttach()
        {
            // Both attaches are created together, so checking one is enough.
            if (m_LeftAttach != null) return;
            m_LeftAttach = new GameObject("BotLeftHand").transform;
            m_RightAttach = new GameObject("BotRightHand").transform;
            m_LeftAttach.SetParent(transform, false);
            m_RightAttach.SetParent(transform, false);
        }

        public void SetMode(Mode m)
        {
            mode = m;
            // Only SetMode keeps holdShield in step; assigning mode directly leaves it unchanged.
            holdShield = m == Mode.Shield;
        }

        public void Place(Vector3 feet, float yaw)
        {
            EnsureAttach();
            m_Feet = feet;
            m_Yaw = yaw;
            m_Clock = 0f;
            m_Initialized = true;
            // Posed at once so the attaches and head are valid before the first Update.
            Pose(0f);
        }

        private void Update()
        {
            // Until Place is called the bot neither moves nor reports a valid pose.
            if (!m_Initialized) return;
            float delta = Time.deltaTime;
            m_Clock += delta;
            Vector3? target = targetProvider?.Invoke();
            // MaxValue when there is no target, so Attack mode stays in guard, beyond any
            // attackReach.
            float targetDistance = float.MaxValue;
            if (target.HasValue)
            {
                Vector3 flat = target.Value - m_Feet;
                flat.y = 0f;
                targetDistance = flat.magnitude;
                // Within 5 cm the direction is unreliable, so the bot neither turns nor walks.
                if (targetDistance > 0.05f)
                {
                    // Yaw from +Z toward +X, as Euler y measures it; a target at (1, 0, 1) from
                    // the feet gives 45°.
                    float toTarget = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                    // Turns at most 180° a second.
                    m_Yaw = Mathf.MoveTowardsAngle(m_Yaw, toTarget, 180f * delta);
                    if (approachTarget && targetDistance > approachDistance)
                        m_Feet += flat.normalized * Mathf.Min(walkSpeed * delta,
                                                             targetDistance - approachDistance);
                }
            }
            Pose(targetDistance);
        }

        private void Pose(float targetDistance)
        {
            Quaternion yawRot = Quaternion.Euler(0f, m_Yaw, 0f);
            // A tiny breath; the hands stay inside the play volume, which is the whole
            // point of a scripted source.
            float breath = Mathf.Sin(m_Clock * 1.7f) * 0.01f;
            m_HeadPos = m_Feet + Vector3.up * (EyeHeight + breath);
            // The head is pitched 8° downward.
            m_HeadRot = yawRot * Quaternion.Euler(8f, 0f, 0f);
            Vector3 shoulderL = m_Feet + yawRot * new Vector3(-0.18f, 1.42f, 0f);
            // The left hand holds the shield up in front of the body, or hangs at
            // its side.
            if (holdShield)
            {
                Vector3 guard = m_Feet + yawRot * new Vector3(-0.2f, 1.2f, 0.34f);
                // The shield's forward points up and its up points behind the bot.
                Quaternion shieldRot = Quaternion.LookRotation(Vector3.up, yawRot * Vector3.back);
                m_LeftAttach.SetPositionAndRotation(guard, shieldRot);
            }
            else
            {
                Vector3 guard = m_Feet + yawRot * new Vector3(-0.25f, 0.9f, 0.04f);
                m_LeftAttach.SetPositionAndRotation(guard,
                    AvatarConfig.NaturalGrip(yawRot * new Vector3(0.1f, -0.42f, 0.9f),
                                             Elbow(yawRot, shoulderL, -1f) - guard));
            }

            Vector3 pos;
            Quaternion rot;
            Vector3 shoulderR = m_Feet + yawRot * new Vector3(0.18f, 1.42f, 0f);
            // Without a sword the right hand always takes the default hanging pose, whatever the
            // mode.
            switch (holdSword ? mode : Mode.Idle)
            {
                case Mode.Guard:
                    GuardPose(yawRot, shoulderR, out pos, out rot);
                    break;
                case Mode.Shield:
                    pos = shoulderR + yawRot * new Vector3(0.08f, -0.08f, 0.24f);
                    rot = AvatarConfig.NaturalGrip(yawRot * new Vector3(-0.05f, 1f, 0.2f),
                                                   Elbow(yawRot, shoulderR, 1f) - pos);
                    break;
                case Mode.Attack:
                    AttackPose(yawRot, shoulderR, targetDistance, out pos, out rot);
                    break;
                default:
                    pos = m_Feet + yawRot * new Vector3(0.26f, 0.96f, 0.12f);
                    rot = AvatarConfig.NaturalGrip(yawRot * new Vector3(0f, -0.45f, 1f),
                                                   Elbow(yawRot, shoulderR, 1f) - pos);
                    break;
            }
            m_RightAttach.SetPositionAndRotation(pos, rot);
        }

        private static Vector3 Elbow(Quaternion yawRot, Vector3 shoulder, float side)
            => shoulder + yawRot * new Vector3(0.1f * side, -0.27f, -0.06f);

        /// <summary>The guard pose in world space: hand in front of the body, blade up.</summary>
        private static void GuardPose(Quaternion yawRot, Vector3 shoulder,
                                      out Vector3 pos, out Quaternion rot)
        {
            pos = shoulder + yawRot * new Vector3(-0.12f, -0.22f, 0.36f);
            rot = AvatarConfig.NaturalGrip(yawRot * new Vector3(-0.25f, 1f, 0.3f),
                                           Elbow(yawRot, shoulder, 1f) - pos);
        }

        /// <summary>
        /// The attack cycle: raise the sword from guard, swing through the arc, hold,
        /// recover to guard. Out of reach, it keeps its guard.
        /// </summary>
        private void AttackPose(Quaternion yawRot, Vector3 shoulder, float targetDistance,
                                out Vector3 pos, out Quaternion rot)
        {
            // With the defaults the active cycle takes 0.5 + 0.24 + 0.15 + 0.7 = 1.59 s of the 2.4
            // s period; the rest is held in guard.
            const float windUp = 0.5f, recover = 0.7f, settle = 0.15f;
            // The swing sweeps 75° to either side, 150° in swingDuration.
            const float strikeAngle = 75f * Mathf.Deg2Rad;
            // m_Clock restarts at Place; at a clock of 5.0 with a 2.4 period the phase is 0.2,
            // inside the wind-up.
            float phase = m_Clock % attackPeriod;
            if (targetDistance > attackReach || phase > windUp + swingDuration + settle + recover)
            {
                GuardPose(yawRot, shoulder, out pos, out rot);
                return;
            }
            GuardPose(yawRot, shoulder, out Vector3 guardPos, out Quaternion guardRot);
            ArcPose(yawRot, shoulder, strikeAngle, 0f, out Vector3 overheadPos,
                    out Quaternion overheadRot);
            if (phase < windUp)
            {
                float t = Geo.Smooth01(0f, 1f, phase / windUp);
                pos = Vector3.Lerp(guardPos, overheadPos, t);
                rot = Quaternion.Slerp(guardRot, overheadRot, t);
                return;
            }
            phase -= windUp;
            if (phase < swingDuration)
            {
                // The swing itself is linear in time, with no easing.
                float angle = Mathf.Lerp(strikeAngle, -strikeAngle,
                                         phase / swingDuration);
                ArcPose(yawRot, shoulder, angle, 0f, out pos, out rot);
                return;
            }
            phase -= swingDuration;
            // The end-of-swing pose, held unchanged during settle.
            ArcPose(yawRot, shoulder, -strikeAngle, 0f, out Vector3 loPos,
                    out Quaternion loRot);
            if (phase < settle)
            {
                pos = loPos;
                rot = loRot;
                return;
            }
            phase -= settle;
            float et = Geo.Smooth01(0f, 1f, phase / recover);
            // The lift is zero at both ends of recovery, so it joins the low pose and the guard
            // without a jump.
            float lift = Mathf.Sin(et * Mathf.PI);
            ArcPose(yawRot, shoulder, Mathf.Lerp(-strikeAngle, 0f, et), lift,
                    out Vector3 recoveryPos, out Quaternion recoveryRot);
            // Squared weight leans toward the guard late: at et = 0.5 the pose is only 25% guard.
            pos = Vector3.Lerp(recoveryPos, guardPos, et * et);
            rot = Quaternion.Slerp(recoveryRot, guardRot, et * et);
        }

        /// <summary>
        /// The swing path in world space: the blade's axis sweeps with the angle from
        /// straight ahead, raised by the lift.
        /// </summary>
        private static void ArcPose(Quaternion yawRot, Vector3 shoulder, float angle, float lift,
                                    out Vector3 pos, out Quaternion rot)
        {
            // With angle and lift both zero the axis points ahead, tilted slightly down.
            Vector3 axis = yawRot * new Vector3(Mathf.Sin(angle), -0.08f + lift * 1.6f,
                                                Mathf.Cos(angle)).normalized;
            Vector3 forward = yawRot * new Vector3(-Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 edge = Vector3.ProjectOnPlane(forward, axis);
            // The hand sits 0.45 m out along the blade axis from just below the shoulder.
            pos = shoulder + yawRot * new Vector3(-0.05f, -0.07f, 0f) + axis * 0.45f;
            rot = Quaternion.LookRotation(axis, -edge);
        }

        public void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked)
        {
            pos = m_HeadPos;
            rot = m_HeadRot;
            tracked = m_Initialized;
        }

        public void GetHand(Hand hand, out Vector3 pos, out Quaternion rot, out bool tracked)
        {
            Transform t = hand == Hand.Left ? m_LeftAttach : m_RightAttach;
            pos = t.position;
            rot = t.rotation;
            tracked = m_Initialized;
        }

        /// <summary>The generic action code's 'world mount': a child of the bot, so
        /// it follows the attach's animated pose.</summary>
        public Transform GetHandAttach(Hand hand)
        {
            EnsureAttach();
            return hand == Hand.Left ? m_LeftAttach : m_RightAttach;
        }

        public void SendHaptic(Hand hand, float amplitude, float duration) { }

        public void GetFingerInput(Hand hand, out float grip, out float trigger)
        {
            // Right grip follows the sword, left the shield; empty hands report 0.25 grip, below
            // GoreGrabber's 0.65 press threshold.
            bool held = hand == Hand.Right ? holdSword : holdShield;
            grip = held ? 1f : 0.25f;
            trigger = held ? 1f : 0.15f;
        }
    }
}
