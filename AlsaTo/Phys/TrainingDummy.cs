using AlsaTo.Body;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using UnityEngine;
namespace AlsaTo.Phys
{
    /// <summary>A body that lets itself fall, and gets back up when it can be hit again.</summary>
    /// <remarks>
    /// It runs the same sixteen-part ragdoll the corpse does, but held up. It stays standing by
    /// pulling each part back to where the standing pose put it. A weak hit shakes it and it
    /// stays up. A hard enough hit to the trunk, the head or a leg knocks it down. Unlike a
    /// real corpse it rights itself, and it can be knocked down again once it is up.
    /// </remarks>
    public sealed class TrainingDummy : MonoBehaviour
    {
        [Tooltip("Seconds it lies where it fell before it starts to get up, and seconds getting up takes.")]
        public float downTime = 3.2f;
        
        [Tooltip("Seconds it lies where it fell before it starts to get up, and seconds getting up takes.")]
        public float riseTime = 1.6f;
        
        [Tooltip("A single impact above this impulse (N s) on the trunk or head knocks it down; on a leg, somewhat less.")]
        public float knockdownImpulse = 38f;
        
        [Tooltip("How hard its muscles pull each part back to its place (acceleration per metre, and its damping).")]
        public float stiffness = 190f;
        
        [Tooltip("How hard its muscles pull each part back to its place (acceleration per metre, and its damping).")]
        public float damping = 22f;

        public AvatarView avatar;

        static readonly Bone[] s_Parts =
        {
            Bone.Pelvis, Bone.Chest, Bone.Neck, Bone.Head,
            Bone.UpperArmL, Bone.ForearmL, Bone.HandL,
            Bone.UpperArmR, Bone.ForearmR, Bone.HandR,
            Bone.ThighL, Bone.ShinL, Bone.FootL,
            Bone.ThighR, Bone.ShinR, Bone.FootR,
        };
        /// <summary>
        /// These arrays are indexed by Bone. Parts outside s_Parts, and parts the corpse lacks,
        /// stay null and are skipped.
        /// </summary>
        readonly Rigidbody[] m_Rbs = new Rigidbody[(int) Bone.Count];
        readonly Pose[] m_Stand = new Pose[(int) Bone.Count];
        Corpse m_Body;
        float m_Strength = 1f;
        float m_DownUntil = -1f;
        bool m_Down;
        /// <summary>True while it is on the ground, getting up.</summary>
        public bool Down { get { return m_Down; } }

        /// <summary>How standing and held up it is, as one line of text.</summary>
        public string Report()
        {
            Rigidbody head = m_Rbs[(int) Bone.Head], hips = m_Rbs[(int) Bone.Pelvis];
            if (head == null || hips == null) return "not built";
            float speed = 0f;
            foreach (Rigidbody rb in m_Rbs)
                if (rb != null) speed = Mathf.Max(speed, rb.linearVelocity.magnitude);
            return string.Format("{0}, strength {1:F2}, head {2:F2} m, hips {3:F2} m, fastest part {4:F2} m/s",
                m_Down ? "down" : "up", m_Strength, head.position.y - transform.position.y,
                hips.position.y - transform.position.y, speed);
        }

        void Start()
        {
            if (DedicatedServer.Active || avatar == null || avatar.mannequin == null) { enabled = false; return; }
            GameConfig config = GameConfig.Instance;

            // Stand it up in the rest pose a player would have at this spot, facing its own yaw.
            BodyStateEstimator pose = new BodyStateEstimator(config.avatar);
            Vector3 at = transform.position;
            Quaternion facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // The head is placed 1.68 m above the dummy's origin.
            Vector3 head = at + Vector3.up * 1.68f;
            pose.Reset();
            pose.Update(0.02f, head, facing, pose.RestHandPosition(true, head, facing), false,
                        pose.RestHandPosition(false, head, facing), false, at.y);
            PoseSnapshot snapshot = new PoseSnapshot { headPos = head, headRot = facing,
                leftPos = pose.RestHandPosition(true, head, facing), leftRot = pose.RestHandRotation(),
                rightPos = pose.RestHandPosition(false, head, facing), rightRot = pose.RestHandRotation() };
            pose.WriteTo(ref snapshot);
            Skeleton standing = new Skeleton();
            BodySolver.Solve(in snapshot, config.avatar, standing);

            // Drawn as another player's body, not as one's own.
            avatar.SetOwnerView(false, true);
            avatar.Apply(standing);
            if (avatar.mannequin.HasFace) avatar.mannequin.SetFace(0f, 0f, 0f, 0f);

            m_Body = Corpse.Create(avatar, avatar.transform, default(FatalWound), default(DismemberState), Color.white, default(TorsoCut?));
            if (m_Body == null) { enabled = false; return; }
            // Keep is called on the body before anything else is done with it.
            m_Body.Keep();
            m_Body.name = "TrainingDummy";
            m_Body.Hit += OnStruck;
            avatar.SetDead(true);
            if (avatar.bodyBlocker != null) avatar.bodyBlocker.enabled = false;
            CorpseFace face = m_Body.GetComponentInChildren<CorpseFace>();
            if (face != null) face.enabled = false;

            foreach (Bone bone in s_Parts)
            {
                Rigidbody rb = m_Body.BodyOf(bone);
                m_Rbs[(int) bone] = rb;
                if (rb == null) continue;
                // Each part is later pulled back to where the standing pose put it.
                m_Stand[(int) bone] = new Pose(rb.position, rb.rotation);
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.gameObject.AddComponent<DummyPart>().dummy = this;
            }
        }

        void OnDestroy()
        {
            if (m_Body != null) m_Body.Hit -= OnStruck;
        }

        /// <summary>A hit the body reports: speed, turned into an impulse.</summary>
        void OnStruck(Transform part, Vector3 point, float speed)
        {
            // A speed of 10 m/s becomes 32 N s, which is below the default knockdown of 38.
            Impact(part, speed * 3.2f);
        }

        /// <summary>Called by any of its parts, whoever spotted the hit. Impulse in N s.</summary>
        public void Impact(Transform part, float impulse)
        {
            // While it is down, further hits neither extend the time down nor play another sound.
            if (m_Down) return;
            // Arms never knock it down; a leg takes somewhat less than the trunk or the head.
            bool leg = part != null && (part.name.StartsWith("Thigh") || part.name.StartsWith("Shin") || part.name.StartsWith("Foot"));
            bool arm = part != null && (part.name.StartsWith("UpperArm") || part.name.StartsWith("Forearm") || part.name.StartsWith("Hand"));
            if (arm) return;
            // With the default of 38, a leg needs 28.5 N s and the trunk or head needs 38.
            if (impulse < knockdownImpulse * (leg ? 0.75f : 1f)) return;
            m_Down = true;
            // Harder hits keep it down longer, up to 1.8 times. 57 N s gives a ratio of 1.5, or
            // 4.8 s with the default downTime.
            m_DownUntil = Time.time + downTime * Mathf.Clamp(impulse / knockdownImpulse, 1f, 1.8f);
            Rigidbody hips = m_Rbs[(int) Bone.Pelvis];
            ImpactAudio.Play(ImpactSound.Knockdown, hips != null ? hips.position : transform.position, 0.9f);
        }

        void FixedUpdate()
        {
            if (m_Body == null) return;
            float dt = Time.fixedDeltaTime;
            if (m_Down)
            {
                // Strength drops from 1 to 0 in about 0.11 s. Getting up only starts once the time
                // down has run out.
                m_Strength = Mathf.MoveTowards(m_Strength, 0f, dt * 9f);
                if (Time.time >= m_DownUntil) m_Down = false;
            }
            else
                m_Strength = Mathf.MoveTowards(m_Strength, 1f, dt / Mathf.Max(0.2f, riseTime));
            if (m_Strength <= 0.001f) return; // lying still: gravity alone, like any prop

            // The springs and the gravity compensation both scale with how upright it is.
            float lift = m_Strength * m_Strength;
            foreach (Bone bone in s_Parts)
            {
                Rigidbody rb = m_Rbs[(int) bone];
                if (rb == null || rb.isKinematic) continue;
                Pose target = m_Stand[(int) bone];
                // Trunk, head and feet are held fully, the legs somewhat less, the arms least.
                bool heavy = bone == Bone.Pelvis || bone == Bone.Chest
                          || bone == Bone.Head   || bone == Bone.Neck;
                bool ground = bone == Bone.FootL || bone == Bone.FootR;
                // Pelvis, chest, neck, head and feet get 1, thighs and shins 0.7, arms 0.3.
                float grip = heavy || ground ? 1f : bone is Bone.ThighL or Bone.ThighR or Bone.ShinL or Bone.ShinR ? 0.7f : 0.3f;
                Vector3 pull = (target.position - rb.position) * (stiffness * grip)
                             - rb.linearVelocity * (damping * Mathf.Sqrt(grip));
                // The spring and damping pull is capped at 60 m/s² before it is scaled, so a part
                // knocked far away does not snap back violently.
                pull = Vector3.ClampMagnitude(pull, 60f) * lift;
                // Gravity is cancelled in proportion to grip. At full strength an arm still feels
                // 70% of its weight.
                rb.AddForce(pull - Physics.gravity * (lift * grip), ForceMode.Acceleration);

                Quaternion error = target.rotation * Quaternion.Inverse(rb.rotation);
                error.ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis gives 0..360 degrees. Folding this to -180..180 turns each part the
                // short way.
                if (angle > 180f) angle -= 360f;
                // A near-zero error has no usable axis and is skipped.
                if (Mathf.Abs(angle) <= 0.01f || axis.sqrMagnitude <= 1e-6f) continue;
                Vector3 turn = axis.normalized * (angle * Mathf.Deg2Rad * 110f * grip) - rb.angularVelocity * (14f * Mathf.Sqrt(grip));
                // The corrective acceleration is capped at 220 rad/s² and scaled by the same lift.
                rb.AddTorque(Vector3.ClampMagnitude(turn, 220f) * lift, ForceMode.Acceleration);
            }
        }
    }

    /// <summary>Reports its own named part's hits, to the dummy it belongs to.</summary>
    public sealed class DummyPart : MonoBehaviour
    {
        public TrainingDummy dummy;

        void OnCollisionEnter(Collision c)
        {
            if (dummy == null || c.contactCount == 0) return;
            int layer = c.collider.gameObject.layer;
            // Contacts with the ground and with gibs never count as hits.
            if (layer == Layers.Default || layer == Layers.Gib) return; // the ground it stands on
            float impulse = c.impulse.magnitude;
            // A hand's contact impulse counts four times over.
            if (layer == Layers.Hand) impulse *= 4f;
            dummy.Impact(transform, impulse);
        }
    }
}
