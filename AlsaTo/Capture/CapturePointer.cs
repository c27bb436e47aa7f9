/*
 * Lets each hand aim at the capture tablet's trigger-collider buttons from up to Reach away and
 * press them with the controller trigger, drawing a line, a dot and, for box colliders, an outline
 * on the aimed button. Each LateUpdate, while the tablet is active and the rig valid, Step runs
 * once per hand: it takes the finger pose from the avatar or the controller, smooths the aim, asks
 * Find for a button, applies trigger hysteresis to press or release, and hands the result to Draw.
 * Pressing moves a small trigger sphere in front of the button and sends OnTriggerEnter to the
 * button's object; releasing sends OnTriggerExit and parks the sphere far below the world. A
 * second sphere follows the finger for direct touching, and the beam gives way when the finger is
 * close enough to touch. The camera controller's static ColliderButtonsInUse flag is cleared when
 * pointing starts, when a pressed button has vanished and in ReleaseAll.
 */
using System.Collections.Generic;
using Liv.Lck.UI;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Body;
using AlsaTo.Phys;
using AlsaTo.Player;
using AlsaTo.UI;
using UnityEngine;

namespace AlsaTo.Capture
{
    /// <summary>
    /// Unity runs this component's LateUpdate after those with a lower execution order, such as the
    /// default of 0.
    /// </summary>
    [DefaultExecutionOrder(400)]
    public sealed class CapturePointer : MonoBehaviour
    {
        /// <summary>
        /// The longest ray distance Find accepts, as its ray parameter t.
        /// </summary>
        public const float Reach = 3f;
        /// <summary>
        /// A ray that misses a button's collider by no more than this counts as on it; a larger
        /// miss, up to Glance, only shows a faint beam.
        /// </summary>
        private const float Snap = 0.012f;
        /// <summary>
        /// Used three ways: the least dot product between ray and button forward (about 78 degrees
        /// off), the largest miss Find keeps, and the line's start-alpha factor in Draw.
        /// </summary>
        private const float Glance = 0.2f;
        private const float TouchRange = 0.045f;
        /// <summary>
        /// Trigger hysteresis with ReleaseAt: a value of 0.45 does not start a press, but once down
        /// it keeps the press until the value drops below 0.35.
        /// </summary>
        private const float PressAt = 0.55f;
        private const float ReleaseAt = 0.35f;
        /// <summary>
        /// Radius of the fingertip sphere, the distance AnyTouching counts as touching, and the
        /// dot's scale while pressing.
        /// </summary>
        private const float TouchRadius = 0.011f;

        /// <summary>
        /// Far below the scene; AnyTouching treats any probe with y below -400 as parked.
        /// </summary>
        private static readonly Vector3 s_Parked = new Vector3(0f, -500f, 0f);
        private static readonly int s_Color = Shader.PropertyToID("_Color");

        private Transform m_Tablet;
        private LocalPlayerRig m_Rig;
        private LobbyBody m_Lobby;
        /// <summary>
        /// Unscaled time before which Body will not search for a lobby body again.
        /// </summary>
        private float m_NextLook;
        /// <summary>
        /// Whether the last frame ran the beams, so ReleaseAll runs once when the tablet goes away
        /// and the flag is cleared once when pointing starts.
        /// </summary>
        private bool m_WasOn;
        private Material m_Mat;
        private MaterialPropertyBlock m_Block;
        /// <summary>
        /// When set by DebugCommand, the right beam aims at this button instead of following the
        /// hand.
        /// </summary>
        private Collider m_DebugTarget;
        private bool m_DebugDown;

        /// <summary>
        /// Filled only in Init, so buttons created on the tablet afterwards are never aimed at.
        /// </summary>
        private readonly List<Collider> m_Buttons = new List<Collider>();
        /// <summary>
        /// Index 0 is the left hand and 1 the right, as Init builds them.
        /// </summary>
        private readonly Beam[] m_Beams = new Beam[2];
        /// <summary>
        /// Reused each frame to hand the outline's four corners to the frame line.
        /// </summary>
        private readonly Vector3[] m_Corners = new Vector3[4];

        /// <summary>
        /// The only setup path: the object keeps its local pose under parent, and tag is given to
        /// both fingertip spheres of each hand.
        /// </summary>
        public static CapturePointer Create(Transform parent, GameObject tablet, LocalPlayerRig rig, string tag)
        {
            GameObject go = new GameObject("Capture Pointer");
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<CapturePointer>();
            p.Init(tablet.transform, rig, tag);
            return p;
        }

        private void Init(Transform tablet, LocalPlayerRig rig, string tag)
        {
            m_Tablet = tablet;
            m_Rig = rig;
            m_Block = new MaterialPropertyBlock();

            // Children are searched including inactive ones, so hidden buttons are kept and Usable
            // decides each frame; only trigger colliders whose object has one of the five Lck
            // button components are taken.
            foreach (Collider c in tablet.GetComponentsInChildren<Collider>(true))
            {
                if (!c.isTrigger) continue;
                var go = c.gameObject;
                if (go.GetComponent<LckButton>() != null ||
                    go.GetComponent<LckToggle>() != null ||
                    go.GetComponent<LckDoubleButtonTrigger>() != null ||
                    go.GetComponent<LckScreenButton>() != null ||
                    go.GetComponent<Liv.Lck.Tablet.LckStreamButton>() != null)
                    m_Buttons.Add(c);
            }

            // Without this shader m_Mat stays null, and Draw then never shows the beam, but
            // pressing still works.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null)
            {
                m_Mat = new Material(sh);
                m_Mat.name = "Capture Pointer";
            }
            else Debug.LogWarning("[AlsaTo] Camera pointer: no shader for its line; it works unseen");

            m_Beams[0] = MakeBeam(Hand.Left, tag);
            m_Beams[1] = MakeBeam(Hand.Right, tag);
            Debug.Log($"[AlsaTo] Camera pointer: {m_Buttons.Count} buttons on the tablet");
        }

        /// <summary>
        /// Builds one hand's parts: the touch sphere on the fingertip layer, the pressing sphere on
        /// the interactor layer, the beam line, the looped outline and the dot; both spheres get
        /// kinematic, gravity-free rigidbodies so they move only where the code puts them.
        /// </summary>
        private Beam MakeBeam(Hand hand, string tag)
        {
            var b = new Beam { hand = hand };

            GameObject touch = new GameObject("Fingertip " + hand) { layer = Layers.Fingertip };
            touch.transform.SetParent(transform, false);
            touch.transform.position = s_Parked;
            SetTag(touch, tag);
            var sp = touch.AddComponent<SphereCollider>();
            sp.radius = TouchRadius;
            sp.isTrigger = true;
            var trb = touch.AddComponent<Rigidbody>();
            trb.isKinematic = true;
            trb.useGravity = false;
            b.touch = touch.transform;

            // This small sphere is the collider passed with the trigger messages in Press and
            // Release; it stays parked between presses.
            GameObject press = new GameObject("Fingertip, pointing " + hand)
            { layer = Layers.Interactor };
            press.transform.SetParent(transform, false);
            press.transform.position = s_Parked;
            SetTag(press, tag);
            b.press = press.AddComponent<SphereCollider>();
            b.press.radius = 0.004f;
            b.press.isTrigger = true;
            var rb = press.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            b.line = MakeLine("Line " + hand, false, 0.0018f, 0.0007f);
            // Looped with four points so the outline closes on itself.
            b.frame = MakeLine("Frame " + hand, true, 0.0016f, 0.0016f);
            b.frame.positionCount = 4;

            // The primitive's collider is removed so only its renderer remains.
            GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dot.name = "Dot " + hand;
            Collider coll = dot.GetComponent<Collider>();
            if (coll != null) Destroy(coll);
            dot.layer = Layers.Overlay;
            dot.transform.SetParent(transform, false);
            b.dotRenderer = dot.GetComponent<Renderer>();
            b.dotRenderer.sharedMaterial = m_Mat;
            b.dotRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.dotRenderer.receiveShadows = false;
            b.dot = dot.transform;
            dot.SetActive(false);

            return b;
        }

        /// <summary>
        /// Assigning an undefined tag throws UnityException; the error is logged and the object
        /// keeps its previous tag.
        /// </summary>
        private static void SetTag(GameObject go, string tag)
        {
            try { go.tag = tag; }
            catch (UnityException) { Debug.LogError("[AlsaTo] Tag '" + tag + "' is not defined: the camera's buttons cannot be pressed"); }
        }

        /// <summary>
        /// World-space line, hidden until Draw shows it; w0 and w1 are its widths at the finger and
        /// at the button.
        /// </summary>
        private LineRenderer MakeLine(string name, bool loop, float w0, float w1)
        {
            var go = new GameObject(name) { layer = Layers.Overlay };
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = 2;
            lr.startWidth = w0;
            lr.endWidth = w1;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.sharedMaterial = m_Mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Prefers the networked local player's avatar; otherwise a lobby body, searched at most
        /// once a second while none is cached, and searched again once the cached one is destroyed.
        /// </summary>
        private AvatarView Body()
        {
            NetworkPlayer me = NetworkPlayer.Local;
            if (me != null && me.avatar != null) return me.avatar;
            if (m_Lobby == null && Time.unscaledTime >= m_NextLook)
            {
                m_NextLook = Time.unscaledTime + 1f;
                m_Lobby = FindAnyObjectByType<LobbyBody>();
            }
            return m_Lobby != null ? m_Lobby.avatar : null;
        }

        private void LateUpdate()
        {
            // Any of these missing stops pointing: held presses and visuals are undone once, on
            // the first frame off.
            if (m_Tablet == null || !m_Tablet.gameObject.activeInHierarchy ||
                m_Rig == null || !m_Rig.IsValid)
            {
                if (m_WasOn) ReleaseAll();
                m_WasOn = false;
                return;
            }
            if (!m_WasOn)
            {
                m_WasOn = true;
                Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse = false;
            }

            AvatarView body = Body();
            for (int i = 0; i < m_Beams.Length; i++) Step(m_Beams[i], body);
        }

        /// <summary>
        /// Per-hand frame: pose, fingertip probe, aim, trigger state, release, hover, press, then
        /// drawing; the release runs before the press check so a freed button never counts as still
        /// pressed.
        /// </summary>
        private void Step(Beam b, AvatarView body)
        {
            Transform Controller = (b.hand == Hand.Left) ? m_Rig.leftController : m_Rig.rightController;
            // Debug drives only the right hand and skips the rig's usable and holding checks.
            bool debug = m_DebugTarget != null && b.hand == Hand.Right;
            // A hand points only while the rig calls it usable, it holds nothing in the rig, and
            // PhysProp reports nothing held by it.
            bool valid = Controller != null &&
                (debug || (m_Rig.HandUsable(b.hand) && !m_Rig.HandHolding(b.hand) &&
                    PhysProp.HeldBy(b.hand, out _) == null));

            Vector3 finger = default, tip = default;
            Vector3 pointing = Vector3.forward;
            if (valid)
            {
                if (body == null || !body.IndexFinger(b.hand, out finger, out tip, out pointing))
                {
                    // Without a body, the controller's poke tip stands in for the finger.
                    finger = tip = UiPoke.Tip(Controller);
                    pointing = Controller.forward;
                }
            }
            // A fake finger 0.30 behind the target's front, 0.10 below and 0.08 to its right,
            // aimed straight at the target point.
            if (debug)
            {
                Vector3 target = Front(m_DebugTarget, m_DebugTarget.bounds.center);
                finger = tip = target - m_DebugTarget.transform.forward * 0.30f +
                    Vector3.down * 0.10f + m_DebugTarget.transform.right * 0.08f;
                pointing = (target - tip).normalized;
            }

            // The fingertip probe follows the finger; parked out of the way otherwise.
            b.touch.position = valid && !debug ? finger : s_Parked;

            Collider pointed = null;
            Vector3 at = Vector3.zero;
            bool glance = false;
            if (valid)
            {
                // Exponential smoothing: at 72 frames a second, 22 × 0.0139 ≈ 0.31 and 1 − e^-0.31
                // ≈ 0.26, so the aim moves about a quarter of the way each frame; the first valid
                // frame and debug take the raw direction.
                b.dir = b.hasDir && !debug
                    ? Vector3.Slerp(b.dir, pointing, 1f - Mathf.Exp(-22f * Time.deltaTime)).normalized
                    : pointing;
                b.hasDir = true;
                // The pressed button, or else the hovered one, gets Find's small advantage so the
                // aim does not flicker between neighbours.
                pointed = Find(tip, b.dir, b.pressed != null ? b.pressed : b.over, out at, out glance);

                // Within touch range the fingertip presses the button by itself: the beam stands aside.
                if (!debug && (pointed != null || glance) && (at - finger).sqrMagnitude < TouchRange * TouchRange)
                {
                    // For example an aimed point 0.04 from the finger gives 0.0016, below 0.045² ≈
                    // 0.002, so the beam gives way.
                    pointed = null;
                    glance = false;
                }
            }
            else b.hasDir = false;

            m_Rig.GetFingerInput(b.hand, out _, out float trigger);
            if (debug) trigger = m_DebugDown ? 1f : 0f;
            // An invalid hand always counts as up, whatever the trigger reads.
            bool down = valid && (b.down ? trigger > ReleaseAt : trigger > PressAt);

            // A press ends when the trigger lets go or its button is disabled or hidden.
            if (b.pressed != null && (!down || !Usable(b.pressed))) Release(b);

            if (pointed != b.over)
            {
                b.over = pointed;
                // A light pulse only when the beam reaches a new button and no press is held.
                if (pointed != null && b.pressed == null) m_Rig.SendHaptic(b.hand, 0.12f, 0.015f);
            }

            // Only the frame the trigger goes down presses, so sweeping a held trigger over
            // buttons presses none.
            if (down && !b.down && pointed != null && b.pressed == null) Press(b, pointed);
            b.down = down;

            Draw(b, valid, finger, pointed, at, glance);
        }

        private static bool Usable(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        // The nearest button the pointer's ray reaches, up to Reach out.
        private Collider Find(Vector3 from, Vector3 dir, Collider sticky, out Vector3 at, out bool glance)
        {
            at = Vector3.zero;
            glance = false;

            // For each button the ray meets the plane through its bounds centre, facing its
            // forward; t is the ray parameter there. With d = 0.5 and the centre 1.0 ahead along
            // forward, t = 2, within Reach; with d = 0.25 it would be 4 and skipped.
            Collider best = null;
            float bestMiss = float.MaxValue;
            Vector3 face = Vector3.zero;
            foreach (Collider c in m_Buttons)
            {
                if (!Usable(c)) continue;
                Vector3 front = c.transform.forward;
                float d = Vector3.Dot(dir, front);
                if (d < Glance) continue; // aimed along the face: not what means pressing it

                float t = Vector3.Dot(c.bounds.center - from, front) / d;
                if (t <= 0f || t > Reach) continue;

                Vector3 hit = from + dir * t;
                // ClosestPoint gives the hit itself when it lies inside the collider, so a ray
                // through the button misses by 0.
                Vector3 p = c.ClosestPoint(hit);
                var dist = (p - hit).magnitude;
                // For example the held button missing by 0.010 scores 0.004 and beats a rival at
                // 0.007.
                if (c == sticky) dist -= 0.006f; // the one that has it keeps it
                if (dist >= bestMiss) continue;
                bestMiss = dist;
                best = c;
                // Close hits snap to the collider's surface; farther ones keep the plane point for
                // the faint beam.
                face = dist <= Snap ? p : hit;
            }
            // A miss above 0.2 finds nothing; up to Snap returns the button; in between only at
            // and glance are set, and null is returned.
            if (best == null || bestMiss > Glance) return null;
            at = Front(best, face);
            if (bestMiss <= Snap) return best;
            glance = true;
            return null;
        }

        // A point just in front of the button's face.
        private static Vector3 Front(Collider c, Vector3 p)
        {
            // For a BoxCollider t is half its scaled depth, so with size.z 0.01 and scale z 2 the
            // point sits 0.01 + 0.003 toward its -forward side; other colliders are offset by 3 mm
            // only.
            float t = 0f;
            if (c is BoxCollider bc)
                t = 0.5f * bc.size.z * Mathf.Abs(c.transform.lossyScale.z);
            return p - c.transform.forward * (t + 0.003f);
        }

        /// <summary>
        /// Places the pressing sphere, makes physics see it, sends the button the trigger entry
        /// with that sphere as collider, then records the press and pulses the hand.
        /// </summary>
        private void Press(Beam b, Collider button)
        {
            // The one-at-a-time flag may be left on with nothing pressed or touched: clear it.
            if (Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse && !AnyPressed() && !AnyTouching())
                Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse = false;

            // The pressing volume goes just in front of the button.
            Transform btn = button.transform;
            // Measured from the button's transform position, not its bounds centre.
            b.press.transform.position = btn.position - btn.forward * 0.03f;

            // The physics sees the moved volume right away.
            Physics.SyncTransforms();

            // Triggers get no trigger-to-trigger contact, so the entry is sent to the button directly.
            button.gameObject.SendMessage("OnTriggerEnter", b.press, SendMessageOptions.DontRequireReceiver);
            b.pressed = button;

            m_Rig.SendHaptic(b.hand, 0.5f, 0.035f);
        }

        /// <summary>
        /// The press is cleared first; if the button's object is inactive no exit message goes out
        /// and the shared flag is cleared instead.
        /// </summary>
        private void Release(Beam b)
        {
            Collider c = b.pressed;
            b.pressed = null;
            if (c != null && c.gameObject.activeInHierarchy)
                c.gameObject.SendMessage("OnTriggerExit", b.press, SendMessageOptions.DontRequireReceiver);
            else
                Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse = false;

            b.press.transform.position = s_Parked;
        }

        private bool AnyPressed()
        {
            for (int i = 0; i < m_Beams.Length; i++)
                if (m_Beams[i] != null && m_Beams[i].pressed != null) return true;
            return false;
        }

        /// <summary>
        /// True when any unparked fingertip probe lies within TouchRadius of a usable button's
        /// collider.
        /// </summary>
        private bool AnyTouching()
        {
            for (int b = 0; b < m_Beams.Length; b++)
            {
                Beam beam = m_Beams[b];
                if (beam == null) continue;
                Vector3 p = beam.touch.position;
                if (p.y < -400f) continue;
                for (int i = 0; i < m_Buttons.Count; i++)
                {
                    if (!Usable(m_Buttons[i])) continue;
                    Vector3 c = m_Buttons[i].ClosestPoint(p);
                    if ((c - p).sqrMagnitude < TouchRadius * TouchRadius) return true;
                }
            }
            return false;
        }

        // The tablet is gone: nothing the beam could still be doing is wanted.
        public void ReleaseAll()
        {
            // Every beam is reset, so the next activation starts with fresh smoothing, no hover
            // and no trigger edge carried over.
            for (int i = 0; i < m_Beams.Length; i++)
            {
                Beam b = m_Beams[i];
                if (b == null) continue;
                if (b.pressed != null) Release(b);
                b.over = null;
                b.down = false;
                b.hasDir = false;
                b.touch.position = s_Parked;
                b.line.enabled = false;
                b.frame.enabled = false;
                b.dot.gameObject.SetActive(false);
            }
            // Cleared even when no beam held a press.
            Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse = false;
        }

        /// <summary>
        /// free is Step's valid; over is this frame's pointed button, null on a glance.
        /// </summary>
        private void Draw(Beam b, bool free, Vector3 finger, Collider over, Vector3 at, bool glance)
        {
            Collider target = b.pressed != null ? b.pressed : over;
            // While a press is held but the ray has moved off, the beam stays anchored to the
            // pressed button's front.
            if (b.pressed != null && over != b.pressed)
                at = Front(b.pressed, b.pressed.bounds.center);

            // Shown only for a valid hand with a material and either a target or a glance; the
            // outline needs a box target.
            bool show = free && m_Mat != null && (target != null || glance);
            b.line.enabled = show;
            b.frame.enabled = show && target is BoxCollider;
            if (b.dot.gameObject.activeSelf != show) b.dot.gameObject.SetActive(show);
            if (!show) return;

            bool pressed = b.pressed != null;
            // Orange while pressed, near-opaque white on a button, faint white on a glance.
            Color c = pressed ? new Color(1f, 0.72f, 0.30f, 1f)
                : target != null ? new Color(1f, 1f, 1f, 0.95f)
                : new Color(1f, 1f, 1f, 0.40f);
            b.line.SetPosition(0, finger);
            b.line.SetPosition(1, at);
            // The line fades toward the finger: a pressed beam has alpha 0.2 there and 0.7 at the
            // button.
            b.line.startColor = new Color(c.r, c.g, c.b, c.a * Glance);
            b.line.endColor = new Color(c.r, c.g, c.b, c.a * 0.7f);

            b.dot.position = at;
            b.dot.localScale = Vector3.one * (pressed ? TouchRadius : target != null ? 0.008f : 0.005f);
            m_Block.SetColor(s_Color, c);
            b.dotRenderer.SetPropertyBlock(m_Block);

            // The outline is the box's local -Z face, its corners in order around the rectangle so
            // the looped line closes it.
            if (target is BoxCollider bc)
            {
                Transform t = bc.transform;
                Vector3 ctr = bc.center, s = bc.size * 0.5f;
                float z = ctr.z - s.z; // the front, the side the pointer meets
                Vector3 off = -t.forward * 0.003f; // a hair above the face: the lines must not fight it
                m_Corners[0] = t.TransformPoint(new Vector3(ctr.x - s.x, ctr.y - s.y, z)) + off;
                m_Corners[1] = t.TransformPoint(new Vector3(ctr.x - s.x, ctr.y + s.y, z)) + off;
                m_Corners[2] = t.TransformPoint(new Vector3(ctr.x + s.x, ctr.y + s.y, z)) + off;
                m_Corners[3] = t.TransformPoint(new Vector3(ctr.x + s.x, ctr.y - s.y, z)) + off;
                b.frame.SetPositions(m_Corners);
                b.frame.startColor = b.frame.endColor = c;
            }
        }

        // Appends whether the first toggle under t is on.
        private static void AppendToggleState(Transform t, System.Text.StringBuilder sb)
        {
            // Matches the type name "Toggle" in any namespace and reads its isOn by reflection;
            // only the first match is written, and nothing when none is found.
            foreach (Component c in t.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c.GetType().Name != "Toggle") continue;
                var p = c.GetType().GetProperty("isOn");
                sb.Append($", toggle on {(p != null ? p.GetValue(c) : "?")}");
                return;
            }
        }

        // Console commands for tests: "list", "state", "off", "release", or a verb and part of a
        // button's path ("press:name" holds the trigger down on it).
        public string DebugCommand(string command)
        {
            // A null or empty command also lists the buttons.
            if (string.IsNullOrEmpty(command) || command == "list")
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < m_Buttons.Count; i++)
                    sb.Append(Usable(m_Buttons[i]) ? "\n  " : "\n  (hidden) ").Append(PathOf(m_Buttons[i].transform));
                return $"{m_Buttons.Count} buttons:" + sb;
            }

            if (command == "state")
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"tablet out {m_Tablet != null && m_Tablet.gameObject.activeInHierarchy}, " +
                          $"rig {m_Rig != null && m_Rig.IsValid}, running {m_WasOn}, line material {m_Mat != null}, " +
                          $"body {Body() != null}, one-at-a-time flag {Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse}");
                if (m_Tablet != null)
                    sb.Append($"\n  tablet at {m_Tablet.position:F2}, its +Z {m_Tablet.forward:F2}");
                for (int i = 0; i < m_Beams.Length; i++)
                {
                    Beam b = m_Beams[i];
                    AvatarView body = Body();
                    // The finger only counts as seen when the avatar reports distinct finger and
                    // tip points.
                    bool seen = body != null && body.IndexFinger(b.hand, out Vector3 finger, out Vector3 tip, out _) && (finger - tip).sqrMagnitude > 0f;
                    sb.Append($"\n  {b.hand}: finger found {seen}, over {(b.over != null ? PathOf(b.over.transform) : "nothing")}, " +
                              $"pressed {(b.pressed != null ? PathOf(b.pressed.transform) : "nothing")}, trigger down {b.down}, " +
                              $"line shown {b.line.enabled}, pointing {b.dir:F2}, fingertip probe at {b.touch.position:F2}");
                }
                if (m_DebugTarget != null)
                {
                    Transform t = m_DebugTarget.transform;
                    sb.Append($"\n  target {PathOf(t)}: at {t.position:F3}, box middle {m_DebugTarget.bounds.center:F3}, " +
                              $"size {m_DebugTarget.bounds.size:F3}, its +Z {t.forward:F2}, down {m_DebugDown}");
                    foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                        sb.Append(mb != null ? $" [{mb.GetType().Name}{(mb.enabled ? "" : " off")}]" : " [missing]");
                    AppendToggleState(t, sb);
                }
                return sb.ToString();
            }

            if (command == "off") { m_DebugTarget = null; m_DebugDown = false; return "off"; }
            if (command == "release") { m_DebugDown = false; return "released"; }

            // "press:Record" targets the first usable button whose path contains "Record" and
            // holds it down; another verb only aims; without a colon the name is empty and matches
            // the first usable button.
            int sep = command.IndexOf(':');
            string what = sep < 0 ? command : command.Substring(0, sep);
            string name = sep < 0 ? "" : command.Substring(sep + 1);

            for (int i = 0; i < m_Buttons.Count; i++)
            {
                Collider c = m_Buttons[i];
                if (!Usable(c) || PathOf(c.transform).IndexOf(name, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                m_DebugTarget = c;
                m_DebugDown = what == "press";
                return $"{what} {PathOf(c.transform)} (in use: {Liv.Lck.Tablet.LCKCameraController.ColliderButtonsInUse})";
            }
            return "no button named '" + name + "'";
        }

        /// <summary>
        /// Builds a short path of the name and up to three parents, stopping below the tablet
        /// itself.
        /// </summary>
        private string PathOf(Transform t)
        {
            string s = t.name;
            for (int i = 0; i < 3 && t.parent != null && t.parent != m_Tablet; i++)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        private void OnDestroy()
        {
            // Destroys the material created in Init.
            if (m_Mat != null) Destroy(m_Mat);
        }

        /// <summary>
        /// One hand's parts and state: hover, press, trigger edge and the smoothed aim.
        /// </summary>
        private sealed class Beam
        {
            public Hand hand;
            public Transform touch;
            public SphereCollider press;
            public LineRenderer line, frame;
            public Transform dot;
            public Renderer dotRenderer;
            public Collider over, pressed;
            public bool down, hasDir;
            public Vector3 dir;
        }
    }
}
