using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using AlsaTo.Weapons;
using UnityEngine;

namespace AlsaTo.Phys
{
    /// <summary>
    /// Physical empty hands: each hand has a rigidbody
    /// driven toward its controller. While the hand is empty and usable the body
    /// collides, pushes objects and can be held back by them; otherwise it simply
    /// follows the controller.
    /// </summary>
    [DefaultExecutionOrder(90)]
    public sealed class PhysHands : MonoBehaviour
    {
        public LocalPlayerRig rig;

        [Tooltip("kg: the hand and the part of the forearm that moves with it.")]
        public float handMass = 1.1f;
        [Tooltip("Share of a hand's full strength an empty hand pushes with.")]
        public float forceScale = 0.7f;
        [Tooltip("Share of a hand's full strength an empty hand pushes with.")]
        public float torqueScale = 0.5f;

        private bool m_Hooked;
        /// <summary>
        /// Index 0 is the left hand and 1 the right. A slot stays null when its controller was
        /// missing.
        /// </summary>
        private readonly Body[] m_Hands = new Body[2];

        /// <summary>
        /// Set by the most recent Awake. It is cleared on destroy only if it still points here.
        /// </summary>
        public static PhysHands Instance { get; private set; }

        /// <summary>
        /// While a physical hand is touching something and has been held off its
        /// target, the given pose is pulled toward the hand's body, so it does not
        /// pass through what it touched.
        /// </summary>
        public static void Obstructed(Hand hand, ref Vector3 position, ref Quaternion rotation)
        {
            PhysHands phys = Instance;
            if (phys == null) return;
            Body body = phys.m_Hands[hand == Hand.Left ? 0 : 1];
            // A touch older than 0.12 s no longer counts, so the pose is released shortly after
            // contact ends.
            if (body == null || !body.physical || body.contact == null ||
                Time.time - body.contact.last > 0.12f) return;
            float separation = Vector3.Distance(body.body.position, body.target.position);
            // Under 1.2 cm of separation there is no pull, and from 5 cm on the pose sits on the
            // body. At 3.1 cm, InverseLerp gives 0.5 and SmoothStep keeps 0.5, so the pose moves
            // halfway.
            float pull = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.012f, 0.05f, separation));
            if (pull <= 0f) return;
            position = Vector3.Lerp(position, body.body.position, pull);
            rotation = Quaternion.Slerp(rotation, body.body.rotation, pull);
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (m_Hooked && rig != null) rig.RigJumped -= OnRigJumped;
            foreach (Body b in m_Hands)
            {
                // The hand objects are created without a parent, so they outlive this component
                // unless destroyed here.
                if (b != null && b.body != null) Destroy(b.body.gameObject);
            }
        }

        private void Start()
        {
            // On the dedicated server there is no headset and no hand.
            if (DedicatedServer.Active)
            {
                enabled = false;
                return;
            }
            if (rig == null) rig = GetComponent<LocalPlayerRig>();
            if (rig == null) { enabled = false; return; }
            m_Hands[0] = Make(Hand.Left, rig.leftController);
            m_Hands[1] = Make(Hand.Right, rig.rightController);
            rig.RigJumped += OnRigJumped;
            m_Hooked = true;
        }

        private Body Make(Hand hand, Transform target)
        {
            // A missing controller leaves its slot null, and every loop skips null slots.
            if (target == null) return null;
            // The Hand layer makes PhysMats.Of treat this body as flesh.
            var go = new GameObject("PhysHand " + hand) { layer = Layers.Hand };
            go.transform.SetPositionAndRotation(target.position, target.rotation);
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.012f, 0.035f);
            box.size = new Vector3(0.085f, 0.045f, 0.165f);
            box.sharedMaterial = PhysMats.Material(PhysMat.Flesh);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = handMass;
            rb.useGravity = false;
            // Recomputed from the box and the mass just set, so the tensor passed to Init matches
            // them.
            rb.ResetInertiaTensor();
            var drive = go.AddComponent<SwordPhysicsFollower>();
            drive.body = rb;
            drive.Init(GameConfig.Instance.handling, handMass, rb.centerOfMass, rb.inertiaTensor,
                       new Pose(Vector3.zero, Quaternion.identity), forceScale, torqueScale);
            drive.Hold(target, hand);
            rb.useGravity = false;
            // Starts physical. The first Update switches it off if the hand is not empty and
            // usable.
            return new Body
            {
                hand = hand, target = target, body = rb, drive = drive, collider = box,
                contact = go.AddComponent<HandContact>(), physical = true,
            };
        }

        /// <summary>The hand's body pose, when it is physical.</summary>
        public bool TryGetPose(Hand hand, out Pose pose)
        {
            Body b = m_Hands[hand == Hand.Left ? 0 : 1];
            pose = default;
            if (b == null || !b.physical) return false;
            pose = new Pose(b.body.transform.position, b.body.transform.rotation);
            return true;
        }

        /// <summary>Body-to-target distance; 0 when the hand is not physical.</summary>
        public float Separation(Hand hand)
        {
            Body b = m_Hands[hand == Hand.Left ? 0 : 1];
            if (b == null || !b.physical) return 0f;
            return Vector3.Distance(b.body.position, b.target.position);
        }

        private void Update()
        {
            // In the lobby the ghost shows where a hand lags its target.
            bool puppet = LobbyRoom.InLobby && rig != null && rig.IsValid;
            NetworkPlayer local = NetworkPlayer.Local;
            bool live = rig != null && rig.IsValid && local != null &&
                        local.IsLocalHuman && !local.IsDead && !local.Knocked;
            bool physical = puppet || live;
            float ghostDistance = GameConfig.Instance.handling.ghostShowDistance;
            foreach (Body b in m_Hands)
            {
                if (b == null) continue;
                // Only empty, usable hands push.
                bool on = physical && !rig.HandHolding(b.hand) && rig.HandUsable(b.hand);
                if (on != b.physical)
                {
                    b.physical = on;
                    b.collider.enabled = on;
                    if (on)
                    {
                        // Teleport first, so the body starts on its target instead of being driven
                        // from its last pinned pose.
                        b.drive.Teleport(new Pose(b.target.position, b.target.rotation));
                        b.drive.Hold(b.target, b.hand);
                        b.body.useGravity = false;
                    }
                    else
                    {
                        b.drive.Release();
                        b.body.useGravity = false;
                        // Kinematic while off, so physics does not move the pinned body.
                        b.body.isKinematic = true;
                    }
                }
                if (b.physical)
                {
                    b.drive.TrackTarget();
                }
                else
                {
                    // A hand that is not physical rests exactly on its target.
                    b.body.position = b.target.position;
                    b.body.rotation = b.target.rotation;
                }
                // The ghost shows only in the lobby, and only when a physical hand lags its target
                // by more than ghostShowDistance.
                if (puppet) rig.SetGhost(b.hand, b.physical && Separation(b.hand) > ghostDistance);
            }
        }

        /// <summary>
        /// Steps each physical hand's drive on the physics tick.
        /// </summary>
        private void FixedUpdate()
        {
            foreach (Body b in m_Hands)
            {
                if (b != null && b.physical)
                    b.drive.Step(Time.fixedDeltaTime);
            }
        }

        private void OnRigJumped(Quaternion r, Vector3 t)
        {
            // The rig moved in one jump: carry the physical hands with it.
            foreach (Body b in m_Hands)
            {
                if (b != null && b.physical)
                    b.drive.ApplyRigJump(r, t);
            }
        }

        /// <summary>
        /// The player's body walking into things: a kinematic networked prop asks for
        /// authority; an ordinary rigidbody gets a horizontal nudge, weaker the
        /// heavier it is.
        /// </summary>
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            Rigidbody rb = hit.rigidbody;
            // A kinematic body cannot be shoved, so a networked prop is asked for authority and
            // nothing is pushed.
            if (rb != null && rb.isKinematic)
            {
                var np = rb.GetComponent<NetworkProp>();
                if (np != null) np.RequestAuthority(false);
                return;
            }
            // No shove when there is no rigidbody or the body is moving steeply downward onto it.
            if (rb == null || hit.moveDirection.y < -0.3f) return;
            Vector3 walk = new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z);
            if (walk.sqrMagnitude < 0.0001f) return;
            // Full push up to 18 kg, then falling off inversely with mass. At 36 kg lightness is
            // 0.5, so the wanted speed is 0.7 m/s.
            float lightness = Mathf.Clamp01(18f / Mathf.Max(1f, rb.mass));
            Vector3 want = walk.normalized * (1.4f * lightness);
            Vector3 v = rb.linearVelocity;
            Vector3 vH = new Vector3(v.x, 0f, v.z);
            // Pushes only while the object moves slower than wanted along the walk. The impulse of
            // mass times half the velocity gap closes half that gap per hit.
            if (Vector3.Dot(vH, walk.normalized) < want.magnitude)
                rb.AddForceAtPosition((want - vH) * (rb.mass * 0.5f), hit.point,
                                      ForceMode.Impulse);
        }

        private sealed class Body
        {
            public Hand hand;
            public Transform target;
            public Rigidbody body;
            public SwordPhysicsFollower drive;
            public Collider collider;
            public HandContact contact;
            public bool physical;
        }

        /// <summary>
        /// Records when a hand last touched something; a kinematic networked prop it
        /// touches asks for authority.
        /// </summary>
        public sealed class HandContact : MonoBehaviour
        {
            /// <summary>
            /// Starts 10 s in the past, so no contact counts before the first touch.
            /// </summary>
            public float last = -10f;

            private void OnCollisionEnter(Collision c)
            {
                Touch(c);
            }

            private void OnCollisionStay(Collision c)
            {
                Touch(c);
            }

            private void Touch(Collision c)
            {
                last = Time.time;
                Rigidbody rb = c.rigidbody;
                // Only kinematic bodies ask for authority, because dynamic ones are already pushed
                // by the collision.
                if (rb == null || !rb.isKinematic) return;
                var np = rb.GetComponent<NetworkProp>();
                if (np != null) np.RequestAuthority(false);
            }
        }
    }
}
