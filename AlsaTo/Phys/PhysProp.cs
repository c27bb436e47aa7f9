/*
 * Makes a physics prop graspable by the local player's XR hands and drives its rigidbody toward
 * them through a SwordPhysicsFollower. Two static slot arrays, one entry per hand, record which
 * prop each hand holds as primary grip or as support, and every grab, release, slip, handover and
 * destroy path keeps them in step with the drive's own held and support hands. Select events from
 * the XRSimpleInteractable feed Grab and LetGo; when the prop is networked and simulated
 * elsewhere, the grab waits for authority and is replayed by AuthorityChanged. While held, Update
 * tracks the hand and FixedUpdate steps the drive; collisions play sounds, pulse the hands and can
 * shatter the prop into six boards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using AlsaTo.Weapons;
using AlsaTo.Feedback;

namespace AlsaTo.Phys
{
    ///<summary>A real thing you can lift, push and be knocked around by: crates, barrels, boards, stones, the weapons
    ///lying on their stands. Held by one hand, with a second hand as support; it can break into boards and
    ///goes back home after lying untouched.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class PhysProp : MonoBehaviour
    {
        public PhysMat material;
        [Tooltip("kg. A hand lifts about 28 kg; two hands about 49.")]
        public float mass = 8f;
        [Tooltip("Held where the hand closed on it. Off: by the grip pose below (a weapon's hilt).")]
        public bool grabAnywhere = true;
        [Tooltip("Grip pose in controller grip space (weapons).")]
        public Vector3 gripPosition;
        public Vector3 gripEuler;
        [Tooltip("Share of a hand's full strength this thing can be held with (a weapon's own handling: 1).")]
        public float forceScale = 0.62f, torqueScale = 0.6f;
        [Tooltip("An impact above this impulse (N s) breaks it apart (0: it does not break).")]
        public float breakImpulse;
        [Tooltip("Goes back to where it started after lying untouched this long (weapons on their stands). 0: stays where it falls.")]
        public float returnAfter;

        /// <summary>
        /// Set up in Awake; the rest of the class expects it non-null once m_Drive is.
        /// </summary>
        Rigidbody m_Body;
        NetworkProp m_Net;
        SwordPhysicsFollower m_Drive;
        XRSimpleInteractable m_Grab;
        Transform m_SupportAttach;
        LocalPlayerRig m_Rig;
        Pose m_Home;
        /// <summary>
        /// m_IdleSince is -1 while not idle (held, never dropped, or just sent home), otherwise the
        /// time of the last release; m_NextSound is the earliest time the next impact sound may
        /// play; m_FarFor counts seconds the prop has stayed too far from its hand.
        /// </summary>
        float m_IdleSince = -1f, m_NextSound, m_FarFor;
        /// <summary>
        /// m_HomeKinematic is the body's kinematic state at Awake, restored whenever the prop is
        /// sent home.
        /// </summary>
        bool m_Broken, m_HomeKinematic;

        /// <summary>
        /// Index 0 is the left hand and 1 the right; the arrays are static, so all props share them
        /// and each hand holds at most one prop as primary and one as support.
        /// </summary>
        static readonly PhysProp[] s_Primary = new PhysProp[2];
        static readonly PhysProp[] s_Support = new PhysProp[2];

        ///<summary>The thing a hand is holding, if any (primary grip first, then the second hand's).</summary>
        public static PhysProp HeldBy(Hand hand, out bool support)
        {
            support = false;
            // Any hand other than Left or Right holds nothing.
            int i = hand == Hand.Left ? 0 : hand == Hand.Right ? 1 : -1;
            if (i < 0) return null;
            if (s_Primary[i] != null) return s_Primary[i];
            // The support flag is true only when the returned prop comes from the support slot.
            support = s_Support[i] != null;
            return s_Support[i];
        }

        public bool IsHeld { get { return m_Drive != null && m_Drive.IsHeld; } }
        public Hand HeldHand { get { return IsHeld ? m_Drive.HeldHand : Hand.None; } }
        public Hand SupportHand { get { return IsHeld ? m_Drive.SupportHand : Hand.None; } }
        public Transform SupportAttach { get { return m_SupportAttach; } }

        ///The hand lost its hold -- let go of whatever it holds.
        public static void DropHeld(Hand hand)
        {
            int i = hand == Hand.Left ? 0 : hand == Hand.Right ? 1 : -1;
            if (i < 0) return;
            // Primary slot wins, as in HeldBy.
            PhysProp held = s_Primary[i] != null ? s_Primary[i] : s_Support[i];
            if (held != null) held.Slip();
        }

        /// <summary>
        /// Maps every hand that is not Left, None included, to 1, so callers check for Hand.None
        /// before indexing.
        /// </summary>
        static int Idx(Hand h) { return h == Hand.Left ? 0 : 1; }

        /// <summary>
        /// False in single player (no NetworkProp) and before the network object has spawned.
        /// </summary>
        bool Networked { get { return m_Net != null && m_Net.IsSpawned; } }

        ///The grabber simulates: a prop taken requests authority (NetworkProp.RequestAuthority), and when it
        ///arrives this runs with mine=true to take hold. Losing authority releases it.
        public void AuthorityChanged(bool mine)
        {
            // A broken prop never takes a hand again.
            if (m_Drive == null || m_Broken) return;
            if (mine)
            {
                if (m_Grab == null) return;
                // Replays the grab for each interactor still selecting it; the loop walks a copy
                // of the selection list rather than the live one.
                foreach (IXRSelectInteractor i in new List<IXRSelectInteractor>(m_Grab.interactorsSelecting)) Grab(i);
            }
            else if (m_Drive.IsHeld)
            {
                Hand primary = m_Drive.HeldHand, support = m_Drive.SupportHand;
                m_Drive.Release();
                // Slots are cleared only if they still point at this prop, so another prop already
                // taken by that hand keeps its entry.
                if (primary != Hand.None && s_Primary[Idx(primary)] == this) s_Primary[Idx(primary)] = null;
                if (support != Hand.None && s_Support[Idx(support)] == this) s_Support[Idx(support)] = null;
                m_SupportAttach = null;
            }
            // Off my hand it goes where the simulator says (NetworkProp).
            if (!mine) m_Body.isKinematic = true;
        }

        void Awake()
        {
            // A dedicated server neither grabs nor simulates props here.
            if (DedicatedServer.Active) { enabled = false; return; }
            // When disabled on a dedicated server these fields stay null, and the null checks on
            // m_Drive and m_Body keep the other callbacks inert.
            m_Body = GetComponent<Rigidbody>();
            m_Net = GetComponent<NetworkProp>(); // null in single player
            m_Home = new Pose(transform.position, transform.rotation);
            m_HomeKinematic = m_Body.isKinematic;
            var surface = PhysMats.Material(material);
            // Only solid colliders with no material of their own get this medium's friction and
            // bounce.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && c.sharedMaterial == null) c.sharedMaterial = surface;
            m_Body.mass = mass;
            // Centre of mass and inertia are recomputed from the colliders after the mass is set,
            // then handed to the drive's Init.
            m_Body.ResetCenterOfMass();
            m_Body.ResetInertiaTensor();
            Vector3 com = m_Body.centerOfMass, inertia = m_Body.inertiaTensor;
            m_Drive = GetComponent<SwordPhysicsFollower>();
            if (m_Drive == null) m_Drive = gameObject.AddComponent<SwordPhysicsFollower>();
            m_Drive.body = m_Body;
            m_Drive.Init(GameConfig.Instance.handling, mass, com, inertia, new Pose(gripPosition, Quaternion.Euler(gripEuler)),
                forceScale, torqueScale);
            // The kinematic state read before Init is put back after it, the same way SetMass
            // does.
            m_Body.isKinematic = m_HomeKinematic;
            m_Grab = GetComponent<XRSimpleInteractable>();
            if (m_Grab == null) m_Grab = gameObject.AddComponent<XRSimpleInteractable>();
            // Multiple select lets a second hand select it while the first still does, which is
            // how the support grip starts.
            m_Grab.selectMode = InteractableSelectMode.Multiple; // two hands may take it
            m_Grab.selectEntered.AddListener(OnSelectEntered);
            m_Grab.selectExited.AddListener(OnSelectExited);
        }

        void OnDestroy()
        {
            for (int i = 0; i < 2; i++)
            {
                if (s_Primary[i] == this) s_Primary[i] = null;
                if (s_Support[i] == this) s_Support[i] = null;
            }
            if (m_Rig != null) m_Rig.RigJumped -= OnRigJumped;
        }

        void OnSelectEntered(SelectEnterEventArgs args) { Grab(args.interactorObject); }

        void Grab(IXRSelectInteractor interactor)
        {
            LocalPlayerRig r = LocalPlayerRig.Instance;
            if (r == null || m_Broken || interactor == null) return;
            // Subscribes once, on the first grab, to the rig's jump event; OnDestroy unsubscribes.
            if (m_Rig == null) { m_Rig = r; r.RigJumped += OnRigJumped; }
            Hand h = r.HandOf(interactor);
            if (h == Hand.None) return;
            // Someone else simulates it: take over, and the grab completes when authority arrives (AuthorityChanged(true)).
            if (Networked && !m_Net.Simulates) { m_Net.RequestAuthority(true); return; }
            if (s_Primary[Idx(h)] == this || s_Support[Idx(h)] == this) return; // already mine in this hand
            Transform attach = interactor.GetAttachTransform(m_Grab);
            // Falls back to the rig's own attach point for that hand.
            if (attach == null) attach = r.GetHandAttach(h);
            if (m_Drive.IsHeld && m_Drive.HeldHand != h)
            {
                // A second hand on something already held supports it.
                float grip = grabAnywhere ? m_Drive.GripLocalY : transform.InverseTransformPoint(attach.position).y;
                m_SupportAttach = attach;
                m_Drive.SetSupport(attach, h, grip);
                s_Support[Idx(h)] = this;
                Feel(h, 0.35f);
                if (Networked) m_Net.HoldChanged();
            }
            else Take(attach, h);
        }

        void Take(Transform attach, Hand h)
        {
            // Computes a grip from where the hand closed; without grabAnywhere the grip pose
            // passed to Init (the hilt) is kept.
            if (grabAnywhere) m_Drive.SetGrip(m_Drive.GripFor(attach.position, attach.rotation));
            // The body must be dynamic for the drive to push it toward the hand.
            m_Body.isKinematic = false;
            m_Drive.Hold(attach, h);
            s_Primary[Idx(h)] = this;
            // Clearing the idle time stops any pending return home.
            m_IdleSince = -1f;
            m_FarFor = 0f;
            Feel(h, 0.45f);
            // Only soft props, hilt grips and wood make a sound on grabbing; stone and steel taken
            // anywhere are silent.
            if (material == PhysMat.Cloth || material == PhysMat.Flesh || !grabAnywhere) ImpactAudio.Play(ImpactSound.Grab, attach.position, 0.45f); // soft things and a weapon's hilt: the catch
            else if (material == PhysMat.Wood) ImpactAudio.Play(ImpactSound.Thud, attach.position, 0.16f);
            if (Networked) m_Net.HoldChanged();
        }

        void OnSelectExited(SelectExitEventArgs args)
        {
            LocalPlayerRig r = LocalPlayerRig.Instance;
            if (r == null) return;
            LetGo(r.HandOf(args.interactorObject));
        }

        void LetGo(Hand h)
        {
            if (h == Hand.None) return;
            int i = Idx(h);
            // A support hand letting go only clears the support; the primary hold goes on.
            if (s_Support[i] == this)
            {
                s_Support[i] = null;
                if (m_Drive.SupportHand == h) m_Drive.ClearSupport();
                m_SupportAttach = null;
                if (Networked) m_Net.HoldChanged();
                return;
            }
            // The hand was not holding this prop, as primary or support.
            if (s_Primary[i] != this) return;
            s_Primary[i] = null;
            Hand support = m_Drive.SupportHand;
            // The support attach is read before the release clears it, so the handover below can
            // use it.
            Transform sa = m_SupportAttach;
            m_SupportAttach = null;
            m_Drive.Release();
            // Handover needs the support slot still to name this prop and the prop to be unbroken.
            if (support != Hand.None && sa != null && s_Support[Idx(support)] == this && !m_Broken)
            {
                // Letting go with the primary hand while the other still supports it hands it to that hand.
                s_Support[Idx(support)] = null;
                Take(sa, support);
                return;
            }
            // Starts the idle clock for returnAfter; for example with returnAfter 30 and a release
            // at time 100, Update sends it home once the time passes 130.
            m_IdleSince = Time.time;
            if (Networked) m_Net.HoldChanged();
        }

        ///The hand pose matching the prop's pose, for the hand holding it.
        public bool TryGetHandPose(Hand hand, out Pose pose)
        {
            pose = default;
            // Only the primary hand gets a pose; a supporting hand returns false.
            if (!IsHeld || m_Drive.HeldHand != hand) return false;
            pose = SwordPhysicsFollower.HandPoseFor(new Pose(transform.position, transform.rotation), m_Drive.GripOffset);
            return true;
        }

        /// <summary>
        /// While held, the drive is told of the rig's jump rotation and translation.
        /// </summary>
        void OnRigJumped(Quaternion r, Vector3 t) { if (IsHeld) m_Drive.ApplyRigJump(r, t); }

        void Update()
        {
            if (m_Drive == null) return;
            // Tracking runs every frame for local and networked props alike; only the home checks
            // below are skipped for networked ones.
            if (m_Drive.IsHeld) m_Drive.TrackTarget();
            // A networked prop is put right by its simulator (NetworkProp).
            if (Networked) return;
            if (!m_Drive.IsHeld && returnAfter > 0f && m_IdleSince > 0f && Time.time - m_IdleSince > returnAfter) GoHome();
            // Runs even while held, but GoHome itself returns at once if the prop is held.
            if (transform.position.y < m_Home.position.y - 8f) GoHome(); // fallen out of the world
        }

        void FixedUpdate()
        {
            if (m_Drive == null || !m_Drive.IsHeld) return;
            m_Drive.Step(Time.fixedDeltaTime);
            // Any frame closer than 0.42 m resets the count, so only an unbroken stretch of more
            // than 0.22 s apart makes it slip.
            m_FarFor = m_Drive.Separation > 0.42f ? m_FarFor + Time.fixedDeltaTime : 0f;
            if (m_FarFor > 0.22f) Slip(); // dragged away from the hand: let it go
        }

        ///Let go of whatever it is held by.
        void Slip()
        {
            m_FarFor = 0f;
            // Cancelling the XR selection ends the hands' selects; whatever hold the drive still
            // has after that is released and its slots cleared below.
            if (m_Grab != null && m_Grab.isSelected && m_Grab.interactionManager != null) m_Grab.interactionManager.CancelInteractableSelection(m_Grab);
            if (m_Drive.IsHeld)
            {
                Hand primary = m_Drive.HeldHand, support = m_Drive.SupportHand;
                m_Drive.Release();
                if (primary != Hand.None && s_Primary[Idx(primary)] == this) s_Primary[Idx(primary)] = null;
                if (support != Hand.None && s_Support[Idx(support)] == this) s_Support[Idx(support)] = null;
                m_SupportAttach = null;
                if (Networked) m_Net.HoldChanged();
            }
        }

        void GoHome()
        {
            // A held prop is never snapped home.
            if (IsHeld) return;
            m_IdleSince = -1f;
            // Velocities are cleared only on a dynamic body, before its kinematic state is
            // restored.
            if (!m_Body.isKinematic) { m_Body.linearVelocity = Vector3.zero; m_Body.angularVelocity = Vector3.zero; }
            m_Body.isKinematic = m_HomeKinematic;
            m_Body.position = m_Home.position;
            m_Body.rotation = m_Home.rotation;
            // Both the body and the transform are set, so the move shows at once.
            transform.SetPositionAndRotation(m_Home.position, m_Home.rotation);
        }

        /// <summary>
        /// The last haptic argument grows with strength: 0.45 gives 0.03 + 0.0225 = 0.0525.
        /// </summary>
        void Feel(Hand h, float strength) { var r = LocalPlayerRig.Instance; if (r != null && h != Hand.None) r.SendHaptic(h, strength, 0.03f + 0.05f * strength); }

        ///A prop hitting anything makes its sound and, while held, answers in the hands; a hard enough impact
        ///breaks it.
        void OnCollisionEnter(Collision c)
        {
            if (m_Broken || m_Body == null || c.contactCount == 0) return;
            float speed = c.relativeVelocity.magnitude;
            // Contacts slower than 0.55 m/s make no sound and cannot break it.
            if (speed < 0.55f) return;
            float impulse = c.impulse.magnitude;
            Vector3 at = c.GetContact(0).point;
            // Sounds are spaced at least 0.14 s apart, but the break check below runs on every
            // contact.
            if (Time.time >= m_NextSound)
            {
                m_NextSound = Time.time + 0.14f;
                // The larger of impulse/26 and speed/16, plus 0.08, clamped to 1; for example
                // impulse 13 N s at 4 m/s gives max(0.5, 0.25) + 0.08 = 0.58.
                float strength = Mathf.Clamp01(Mathf.Max(impulse / 26f, speed / 16f) + 0.08f);
                float soundGain;
                ImpactAudio.Play(PhysMats.Sound(material, PhysMats.Of(c.collider), speed, out soundGain), at, strength * soundGain);
                if (IsHeld)
                {
                    Feel(m_Drive.HeldHand, strength);
                    // The supporting hand feels 80% of the primary's pulse.
                    if (m_Drive.SupportHand != Hand.None) Feel(m_Drive.SupportHand, strength * 0.8f);
                }
            }
            if (breakImpulse > 0f && impulse >= breakImpulse)
            {
                // In single player it breaks and is destroyed here; on the network only the
                // simulating peer reports the break, and a peer that does not simulate does
                // nothing.
                if (!Networked) BreakLocal(at, c.relativeVelocity, true);
                else if (m_Net.Simulates) m_Net.ReportBreak(at, c.relativeVelocity);
            }
        }

        ///<summary>Breaks it: the prop is let go and destroyed (or hidden), and six boards, one off each face,
        ///go flying.</summary>
        public void BreakLocal(Vector3 at, Vector3 blow, bool destroy)
        {
            // Guards against breaking twice, for example from several contacts in one step.
            if (m_Broken) return;
            m_Broken = true;
            if (m_Grab != null && m_Grab.isSelected && m_Grab.interactionManager != null) m_Grab.interactionManager.CancelInteractableSelection(m_Grab);
            ImpactAudio.Play(ImpactSound.Crack, at, 1f);
            var box = GetComponentInChildren<BoxCollider>();
            var look = GetComponentInChildren<Renderer>();
            Transform from = box != null ? box.transform : transform;
            Vector3 size, center;
            // Size and centre come from the first box collider in world scale; otherwise from the
            // mesh bounds, or a 0.4 m cube if there is no mesh.
            if (box != null) { size = Vector3.Scale(box.size, from.lossyScale); center = from.TransformPoint(box.center); }
            else
            {
                var mf = GetComponentInChildren<MeshFilter>();
                Bounds b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.4f);
                if (mf != null) from = mf.transform;
                size = Vector3.Scale(b.size, from.lossyScale); center = from.TransformPoint(b.center);
            }
            // Boards start with the prop's own velocity unless it was kinematic.
            Vector3 inherit = m_Body != null && !m_Body.isKinematic ? m_Body.linearVelocity : Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 dir = Vector3.zero; dir[axis] = side;
                    Vector3 slat = size;
                    // Each board is the full face of the box with its own axis flattened.
                    slat[axis] = 0.022f; // the board thickness
                    var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.name = name + "_Board";
                    go.layer = Layers.Prop; // debris

                    // Placed half a board in from each face; for a 0.6 m crate on the x axis the
                    // boards sit at ±(0.3 - 0.011) = ±0.289 m from the centre and are scaled to
                    // 0.02112 × 0.576 × 0.576.
                    go.transform.SetPositionAndRotation(center + from.rotation * (dir * (size[axis] * 0.5f - 0.011f)), from.rotation);
                    go.transform.localScale = slat * 0.96f;
                    if (look != null) go.GetComponent<Renderer>().sharedMaterial = look.sharedMaterial;
                    var board = go.AddComponent<Rigidbody>();
                    board.interpolation = RigidbodyInterpolation.Interpolate;
                    board.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    // The Rigidbody is added first to satisfy RequireComponent; Awake runs inside
                    // AddComponent with default fields, which is why SetMass is called after the
                    // material and mass are set.
                    var prop = go.AddComponent<PhysProp>();
                    prop.material = material;
                    // A seventh of the prop's mass, at least 0.4 kg: an 8 kg crate gives about
                    // 1.14 kg per board, a 2 kg one 0.4 kg.
                    prop.mass = Mathf.Max(0.4f, mass / 7f);
                    prop.SetMass();
                    Vector3 normal = from.rotation * dir;
                    // Each board flies outward off its face, somewhat back along the blow and
                    // upward, on top of the inherited velocity.
                    board.linearVelocity = inherit + normal * Random.Range(0.8f, 2.2f)
                        - blow.normalized * Random.Range(0.2f, 1.2f) + Vector3.up * Random.Range(0.3f, 1.2f);
                    board.angularVelocity = Random.insideUnitSphere * Random.Range(2f, 9f);
                    // Boards remove themselves after 90 s.
                    go.AddComponent<TimedDestroy>().seconds = 90f;
                }

            if (destroy) Destroy(gameObject);
            else
            {
                // Without destroy the prop stays in the scene, only unseen and without collision.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
            }
        }

        ///The mass changed; the drive is told again and re-matches the feel.
        public void SetMass()
        {
            // Does nothing before Awake has set up the body and drive.
            if (m_Body == null || m_Drive == null) return;
            m_Body.mass = mass;
            m_Body.ResetInertiaTensor();
            bool kinematic = m_Body.isKinematic; // kept across Init
            // The drive keeps its base grip, so a grip chosen at Init survives the change in mass.
            m_Drive.Init(GameConfig.Instance.handling, mass, m_Body.centerOfMass, m_Body.inertiaTensor, m_Drive.BaseGrip,
                forceScale, torqueScale);
            m_Body.isKinematic = kinematic;
        }
    }
}
