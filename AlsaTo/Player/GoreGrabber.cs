using UnityEngine;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Phys;

namespace AlsaTo.Player
{
    /// <summary>Grab/drop for loose bodies. Each hand's gore is carried by a KINEMATIC
    /// anchor body moved onto its controller inside FixedUpdate; a
    /// ConfigurableJoint between that anchor and the prop's body does the
    /// actual coupling, so the held object stays simulated and its inertia
    /// is exchanged with the hand instead of being set every frame.</summary>
    [DefaultExecutionOrder(110)]
    public sealed class GoreGrabber : MonoBehaviour
    {
        public LocalPlayerRig rig;

        private sealed class Grip
        {
            public Rigidbody anchor;
            public ConfigurableJoint joint;
            public Rigidbody held;
            public bool down;
            public Hand hand;
        }

        /// <summary>
        /// Index 0 is the left hand and 1 the right, matching every Hand.Left ? 0 : 1 lookup.
        /// </summary>
        private readonly Grip[] m_Grips = { new Grip(), new Grip() };
        /// <summary>
        /// One buffer shared by every grabber; only the first 24 gib colliders in the sphere are
        /// considered.
        /// </summary>
        private static readonly Collider[] s_Hits = new Collider[24];

        private void Awake()
        {
            for (int i = 0; i < 2; i++)
            {
                var host = new GameObject(i == 0 ? "LeftGoreAnchor" : "RightGoreAnchor")
                {
                    layer = Layers.Interactor
                };
                host.transform.SetParent(transform, false);
                var rb = host.AddComponent<Rigidbody>();
                // Kinematic so MovePosition carries it without forces; the joint then pulls the
                // held body after it.
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                m_Grips[i].anchor = rb;
            }
        }

        /// <summary>The body currently joined to the pocket, or null.</summary>
        public Transform Held(Hand hand)
        {
            var g = m_Grips[hand == Hand.Left ? 0 : 1];
            // A joint that breaks is destroyed by the engine, so a held body without a live joint
            // counts as empty.
            return g.held != null && g.joint != null ? g.held.transform : null;
        }

        /// <summary>Drops whatever the pocket holds, without a throw.</summary>
        public void Drop(Hand hand) => Release(m_Grips[hand == Hand.Left ? 0 : 1], thrown: false);

        private void FixedUpdate()
        {
            if (rig == null) return;
            for (int i = 0; i < 2; i++)
            {
                var hand = i == 0 ? rig.leftController : rig.rightController;
                if (hand == null) continue;
                // Moved in FixedUpdate so the joint sees the anchor's motion in the same physics
                // step.
                m_Grips[i].anchor.MovePosition(hand.position);
                m_Grips[i].anchor.MoveRotation(hand.rotation);
            }
        }

        private void Update()
        {
            if (rig == null) return;
            SwordHandlingConfig handling = GameConfig.Instance.handling;
            for (int i = 0; i < 2; i++)
            {
                Hand hand = i == 0 ? Hand.Left : Hand.Right;
                Grip g = m_Grips[i];
                rig.GetFingerInput(hand, out float grip, out float _);
                // Clears a grip whose joint broke or whose body was destroyed; a grip already
                // empty has Hand.None and sends no drop.
                if (g.held == null || g.joint == null) Release(g, false);

                // Hysteresis: a press needs more than 0.65, a release less than 0.35, so a grip at
                // 0.5 keeps its current state.
                bool down = g.down ? grip > 0.35f : grip > 0.65f;
                bool pressed = down && !g.down;
                g.down = down;

                // Letting go, or losing controls or the hand, ends a hold as a throw.
                if (!down || !rig.ControlsEnabled || !rig.HandUsable(hand) || !handling.grabGore)
                {
                    if (g.held != null) Release(g, true);
                    continue;
                }
                var net = NetworkPlayer.Local;
                // Grabs only on the press edge, so a grip held down while sweeping over gibs picks
                // nothing up.
                if (pressed && g.held == null && !rig.HandBusy(hand) && (net == null || !net.HandOccupied(hand)))
                    TryGrab(g, hand, handling);
            }
        }

        private void TryGrab(Grip g, Hand hand, SwordHandlingConfig h)
        {
            var controller = hand == Hand.Left ? rig.leftController : rig.rightController;
            if (controller == null) return;
            Vector3 p = controller.position;
            int count = Physics.OverlapSphereNonAlloc(p, h.grabRadius, s_Hits, Layers.Mask(Layers.Gib),
                QueryTriggerInteraction.Ignore);

            Collider best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var rb = s_Hits[i].attachedRigidbody;
                // Skips bodies either hand already holds, so two joints never share one body.
                if (rb == null || rb.isKinematic || rb == m_Grips[0].held || rb == m_Grips[1].held) continue;
                // Squared distance to the collider's nearest surface point, not its centre, so a
                // large body touching the hand beats a small one further off.
                float d = (s_Hits[i].ClosestPoint(p) - p).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = s_Hits[i];
                }
            }
            // Only dynamic bodies are grabbed; the closest one wins.
            if (best == null) return;

            var bodyRb = best.attachedRigidbody;
            Vector3 grabPoint = best.ClosestPoint(p);

            // The anchor rides the pocket exactly; the joint holds the gore
            // FROM the held object's grab point TO the pocket.
            g.anchor.position = p;
            g.anchor.rotation = controller.rotation;
            var joint = g.anchor.gameObject.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false;
            joint.connectedBody = bodyRb;
            joint.anchor = Vector3.zero;
            // Stored in the body's local space, so the grabbed spot stays fixed on the body as it
            // turns.
            joint.connectedAnchor = bodyRb.transform.InverseTransformPoint(grabPoint);
            // A heavy or jointed body (a torso or a limb still attached to
            // one) hangs from a soft, breakable drive; a light loose part is
            // locked rigidly to the hand.
            bool carryHeavy = bodyRb.mass > 1.2f
                || bodyRb.GetComponent<Joint>() != null
                || HasJointTo(bodyRb);
            if (carryHeavy)
            {
                // Free axes plus a position drive: the spring pulls the body toward the hand,
                // capped at 900 force, and the body swings freely.
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
                var drive = new JointDrive { positionSpring = 4500f, positionDamper = 140f, maximumForce = 900f };
                joint.xDrive = joint.yDrive = joint.zDrive = drive;
                // A hard enough tug tears the carried body off the hand.
                joint.breakForce = 2600f;
            }
            else
            {
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
                // If the locked joint drifts more than 2 cm, projection snaps the body back.
                joint.projectionMode = JointProjectionMode.PositionAndRotation;
                joint.projectionDistance = 0.02f;
            }

            g.joint = joint;
            g.held = bodyRb;
            g.hand = hand;
            if (!carryHeavy)
                HangingLimb.Release(bodyRb);
            NetworkPlayer.Local?.OwnerCarry(hand, bodyRb, grabPoint, carryHeavy);
            rig.SendHaptic(hand, 0.35f, 0.04f);
            ImpactAudio.Play(ImpactSound.Squelch, grabPoint, 0.35f);
        }

        /// <summary>True when a joint under the body's parent connects to it,
        /// i.e. the body is still part of an articulated whole.</summary>
        private static bool HasJointTo(Rigidbody body)
        {
            var host = body.transform.parent;
            if (host == null) return false;
            foreach (var joint in host.GetComponentsInChildren<Joint>())
                if (joint.connectedBody == body) return true;
            return false;
        }

        private void Release(Grip g, bool thrown)
        {
            // Destroy takes effect at the end of the frame; the reference is cleared now so Held
            // reports null at once.
            if (g.joint != null) Destroy(g.joint);
            g.joint = null;
            // Keep the gore's own momentum on a throw, but cap it so a
            // hard-thrown body doesn't fly off at extreme speed.
            if (thrown && g.held != null && !g.held.isKinematic)
                g.held.linearVelocity = Vector3.ClampMagnitude(g.held.linearVelocity, 14f);
            // Hand.None means nothing was grabbed since the last release, so no drop is reported.
            if (g.hand != Hand.None) NetworkPlayer.Local?.OwnerDrop(g.hand, g.held);
            g.hand = Hand.None;
            g.held = null;
        }
    }
}
