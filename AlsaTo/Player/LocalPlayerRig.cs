using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using Unity.XR.CoreUtils;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Haptics;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Movement;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using AlsaTo.Core;

namespace AlsaTo.Player
{
    /// <summary>
    /// The local player's XR rig: head, hands, buttons and finger input, exposed as a pose source.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class LocalPlayerRig : MonoBehaviour, IPoseSource
    {
        #region Fields

        [Header("Rig")]
        public XROrigin origin;
        public Camera headCamera;
        public CharacterController characterController;
        public Transform leftController;
        public Transform rightController;
        public XRDirectInteractor leftInteractor;
        public XRDirectInteractor rightInteractor;

        /// <summary>Controller haptics. If missing or the impulse is refused, the XR device at
        /// that hand is used instead. Null on desktop is fine.</summary>
        public HapticImpulsePlayer leftHaptics;
        public HapticImpulsePlayer rightHaptics;
        /// <summary>Death fade on the head camera.
        /// Auto-grabbed from the camera if left empty.</summary>
        public DeathBlackout blackout;
        /// <summary>Blood-loss effects on the head camera. Auto-grabbed; null on desktop is fine.</summary>
        [Tooltip("Vision, hearing and heartbeat as blood is lost (on the head camera).")]
        public VitalsFx vitals;
        /// <summary>Hand ghost renderers, shown and hidden through SetGhost.</summary>
        public Renderer leftGhost, rightGhost;
        #endregion

        #region Input action references

        [Header("Tracking state input")]
        public InputActionReference headTracked;
        public InputActionReference headTrackingState;
        public InputActionReference leftTracked;
        public InputActionReference leftTrackingState;
        public InputActionReference rightTracked;
        public InputActionReference rightTrackingState;

        [Header("Buttons")]
        public InputActionReference leftPrimary;
        public InputActionReference rightPrimary;
        public InputActionReference leftSecondary;
        public InputActionReference rightSecondary;
        public InputActionReference menu;
        /// <summary>
        /// Single-press shortcut for the debug toggle.
        /// </summary>
        public InputActionReference leftStickClick;
        [Header("Finger animation")]
        public InputActionReference leftGripValue;
        public InputActionReference leftTriggerValue;
        public InputActionReference rightGripValue;
        public InputActionReference rightTriggerValue;
        #endregion

        #region Read-outs

        public static LocalPlayerRig Instance { get; private set; }
        public bool HeadTracked { get { return IsTracked(headTracked, headTrackingState); } }
        public bool IsValid { get { return isActiveAndEnabled && headCamera != null; } }
        /// <summary>
        /// Falls back to 0 when there is no origin.
        /// </summary>
        public float FloorY { get { return origin != null ? origin.transform.position.y : 0f; } }

        #endregion

        #region Events

        public event Action<Hand> RecallPressed;
        public event Action MenuPressed;
        public event Action DebugToggled;
        public event Action SuicideRequested;
        public event Action<Quaternion, Vector3> RigJumped;
        public event Action TrackingRealigned;
        #endregion

        #region State

        bool m_HeadWasTracked;
        bool m_OriginMoved;
        XRInputSubsystem m_InputSubsystem;
        static readonly List<XRInputSubsystem> s_InputSubsystems = new List<XRInputSubsystem>();
        Vector3 m_LastOriginPos;
        Quaternion m_LastOriginRot;
        float m_DebugHold;
        bool m_DebugFired;

        /// <summary>
        /// False while the player's controls are switched off; recall presses are ignored then.
        /// Set by SetControlsEnabled.
        /// </summary>
        public bool ControlsEnabled { get; private set; } = true;

        /// <summary>
        /// Locomotion components switched with SetControlsEnabled. Left empty
        /// == locomotion untouched.
        /// </summary>
        [Tooltip("Locomotion providers disabled while dead.")]
        public Behaviour[] locomotion = Array.Empty<Behaviour>();

        /// <summary>
        /// Gore grab owner, added to the rig root in Awake.
        /// </summary>
        GoreGrabber m_Grabber;

        /// <summary>
        /// The gore piece this hand is carrying, or null.
        /// </summary>
        public Transform GoreHeld(Hand hand) { return m_Grabber != null ? m_Grabber.Held(hand) : null; }

        /// <summary>Let go of the held gore piece.</summary>
        public void DropGore(Hand hand) { if (m_Grabber != null) m_Grabber.Drop(hand); }
        #endregion

        #region Unity

        void Awake()
        {
            // The last rig to wake becomes Instance; OnDestroy clears it only if it is still this
            // one.
            Instance = this;
            if (origin == null)
            {
                origin = GetComponent<XROrigin>();
            }
            if (blackout == null && headCamera != null)
            {
                blackout = headCamera.GetComponent<DeathBlackout>();
            }
            if (vitals == null && headCamera != null)
            {
                vitals = headCamera.GetComponent<VitalsFx>();
            }
            // Seed the last pose so the first DetectJump compares against the starting pose, not
            // against zero.
            m_LastOriginPos = transform.position;
            m_LastOriginRot = transform.rotation;
            // Both ghosts start hidden.
            SetGhost(Hand.Left, false);
            SetGhost(Hand.Right, false);

            // The grabber is added at runtime on the rig root, so GoreHeld and DropGore do nothing
            // until Awake has run.
            m_Grabber = gameObject.AddComponent<GoreGrabber>();
            m_Grabber.rig = this;
        }

        /// <summary>Whether this hand may interact, as last set by SetHandUsable.</summary>
        public bool HandUsable(Hand hand)
        {
            return hand == Hand.Left ? m_LeftUsable : m_RightUsable;
        }

        /// <summary>True while this hand's interactor has a selection or is hovering something.</summary>
        public bool HandBusy(Hand hand)
        {
            var it = hand == Hand.Left ? leftInteractor : rightInteractor;
            return it != null && (it.hasSelection || it.hasHover);
        }

        /// <summary>Narrower than HandBusy: true only while this hand's interactor has a selection.</summary>
        public bool HandHolding(Hand hand)
        {
            var it = hand == Hand.Left ? leftInteractor : rightInteractor;
            return it != null && it.hasSelection;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (m_InputSubsystem != null)
            {
                m_InputSubsystem.trackingOriginUpdated -= OnTrackingOriginUpdated;
            }
        }

        void OnEnable()
        {
            foreach (var r in new[] { headTracked, headTrackingState, leftTracked, leftTrackingState, rightTracked, rightTrackingState,
                leftPrimary, rightPrimary, leftSecondary, rightSecondary, menu, leftStickClick, leftGripValue, leftTriggerValue, rightGripValue, rightTriggerValue })
            {
                var a = r != null ? r.action : null;
                if (a != null)
                {
                    a.Enable();
                }
            }
        }

        void Update()
        {
            DetectJump();
            WatchTracking();
            PollInput();
        }

        /// <summary>
        /// Raises RigJumped when the rig turns more than 10 degrees or moves more than 0.25 m
        /// in a single frame.
        /// </summary>
        void DetectJump()
        {
            Transform t = transform;
            Quaternion dq = t.rotation * Quaternion.Inverse(m_LastOriginRot);
            // Delta that maps last frame's pose onto this one, so new = dq * old + dp. Example:
            // turning 90° about the world origin while standing at (1,0,0) ends at (0,0,-1), and
            // dp = (0,0,-1) - dq*(1,0,0) = 0.
            Vector3 dp = t.position - dq * m_LastOriginPos;
            float angle = Quaternion.Angle(m_LastOriginRot, t.rotation);
            float dist = Vector3.Distance(t.position, m_LastOriginPos);
            // Rebase every frame, so a jump is reported once and small per-frame motion never adds
            // up to one.
            m_LastOriginPos = t.position;
            m_LastOriginRot = t.rotation;
            // 10 degrees or 0.25 m in one frame is treated as a jump rather than normal turning or
            // walking.
            if (angle > 10f || dist > 0.25f)
            {
                RigJumped?.Invoke(dq, dp);
            }
        }

        /// <summary>
        /// Primary buttons recall (only while controls are enabled), the menu button opens the
        /// menu, holding either secondary for a second or clicking the left stick toggles debug.
        /// On a keyboard, F1 toggles debug and K requests suicide.
        /// </summary>
        void PollInput()
        {
            // Unscaled time keeps the one-second hold working while the game is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            if (ControlsEnabled)
            {
                if (Pressed(leftPrimary)) RecallPressed?.Invoke(Hand.Left);
                if (Pressed(rightPrimary)) RecallPressed?.Invoke(Hand.Right);
            }
            if (Pressed(menu)) MenuPressed?.Invoke();
            // Holding either secondary fires DebugToggled once per hold; both must be released
            // before it can fire again.
            Hold(IsHeld(leftSecondary) || IsHeld(rightSecondary), ref m_DebugHold, ref m_DebugFired, 1.0f, dt, DebugToggled);
            // A left stick click toggles debug on the press itself, with no hold needed.
            if (Pressed(leftStickClick)) DebugToggled?.Invoke();

            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.f1Key.wasPressedThisFrame) DebugToggled?.Invoke();
                if (kb.kKey.wasPressedThisFrame) SuicideRequested?.Invoke();
            }
        }

        static void Hold(bool down, ref float timer, ref bool fired, float needed, float dt, Action evt)
        {
            // Release resets both timer and fired flag. Example: at 90 fps the event fires on
            // about the 90th held frame and not again.
            if (!down) { timer = 0f; fired = false; return; }
            timer += dt;
            if (!fired && timer >= needed) { fired = true; evt?.Invoke(); }
        }

        static bool Pressed(InputActionReference r)
        {
            return r != null && r.action != null && r.action.WasPressedThisFrame();
        }

        static bool IsHeld(InputActionReference r)
        {
            return r != null && r.action != null && r.action.IsPressed();
        }
        #endregion

        #region Tracking-state logic

        /// <summary>
        /// Raises TrackingRealigned when the head regains tracking, or when the tracking origin
        /// was updated while the head is tracked.
        /// </summary>
        void WatchTracking()
        {
            // The subsystem is looked up again only when none is held or it has stopped; the old
            // one is unsubscribed first so the callback is never registered twice.
            if (m_InputSubsystem == null || !m_InputSubsystem.running)
            {
                // The static list is reused to avoid a fresh list on each lookup.
                SubsystemManager.GetSubsystems(s_InputSubsystems);
                foreach (var s in s_InputSubsystems)
                {
                    if (s.running && s != m_InputSubsystem)
                    {
                        if (m_InputSubsystem != null)
                        {
                            m_InputSubsystem.trackingOriginUpdated -= OnTrackingOriginUpdated;
                        }
                        m_InputSubsystem = s;
                        s.trackingOriginUpdated += OnTrackingOriginUpdated;
                        break;
                    }
                }
            }
            bool tracked = HeadTracked;
            // Rising edge only: true on the first tracked frame after an untracked one.
            bool found = tracked && !m_HeadWasTracked;
            m_HeadWasTracked = tracked;
            // An origin update seen while the head is untracked stays pending and is reported once
            // tracking is back.
            if (found || (m_OriginMoved && tracked))
            {
                m_OriginMoved = false;
                TrackingRealigned?.Invoke();
            }
        }

        void OnTrackingOriginUpdated(XRInputSubsystem subsystem)
        {
            // Only sets a flag; the event is raised from WatchTracking on the main Update.
            m_OriginMoved = true;
        }

        /// <summary>
        /// Untracked when neither action is bound. Otherwise a bound tracked flag must read at
        /// least 0.5 and a bound tracking state must carry position or rotation.
        /// </summary>
        static bool IsTracked(InputActionReference trackedRef, InputActionReference stateRef)
        {
            InputAction tracked = trackedRef != null ? trackedRef.action : null;
            InputAction state = stateRef != null ? stateRef.action : null;
            bool trackedBound = tracked != null && tracked.activeControl != null;
            bool stateBound = state != null && state.activeControl != null;
            if (!trackedBound && !stateBound)
            {
                return false;
            }
            // A tracked flag below 0.5 counts as not tracked, even when a bound tracking state
            // still reports valid bits.
            if (trackedBound && tracked.ReadValue<float>() < 0.5f)
            {
                return false;
            }
            // Either the Position or the Rotation bit is enough.
            if (stateBound && (state.ReadValue<int>() & (int)(InputTrackingState.Position | InputTrackingState.Rotation)) == 0)
            {
                return false;
            }
            return true;
        }
        #endregion

        #region IPoseSource

        public void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked)
        {
            // Assumes headCamera is assigned; GetHand likewise assumes both controller transforms
            // are set.
            Transform t = headCamera.transform;
            pos = t.position;
            rot = t.rotation;
            tracked = IsTracked(headTracked, headTrackingState);
        }

        /// <summary>Raw controller transform — not the interactor attach point.</summary>
        public void GetHand(Hand hand, out Vector3 pos, out Quaternion rot, out bool tracked)
        {
            Transform t = hand == Hand.Left ? leftController : rightController;
            pos = t.position;
            rot = t.rotation;
            tracked = hand == Hand.Left
                ? IsTracked(leftTracked, leftTrackingState)
                : IsTracked(rightTracked, rightTrackingState);
        }

        public Transform GetHandAttach(Hand hand)
        {
            XRDirectInteractor interactor = hand == Hand.Left ? leftInteractor : rightInteractor;
            if (interactor != null && interactor.attachTransform != null)
            {
                return interactor.attachTransform;
            }
            // With no interactor or attach point, the raw controller transform is used.
            return hand == Hand.Left ? leftController : rightController;
        }

        public void GetFingerInput(Hand hand, out float grip, out float trigger)
        {
            grip = Read(hand == Hand.Left ? leftGripValue : rightGripValue);
            trigger = Read(hand == Hand.Left ? leftTriggerValue : rightTriggerValue);
        }

        static float Read(InputActionReference r)
        {
            if (r == null || r.action == null)
            {
                return 0f;
            }
            // Clamped to 0..1, and an unbound action reads as 0.
            return Mathf.Clamp01(r.action.ReadValue<float>());
        }

        public void SendHaptic(Hand hand, float amplitude, float duration)
        {
            // Amplitude is clamped to 0..1; zero amplitude or a non-positive duration sends
            // nothing.
            amplitude = Mathf.Clamp01(amplitude);
            if (amplitude <= 0f || duration <= 0f)
            {
                return;
            }
            var player = hand == Hand.Left ? leftHaptics : rightHaptics;
            // The XR device is tried only when there is no player or it refused the impulse, so
            // one pulse is never sent twice.
            if (player != null && player.SendHapticImpulse(amplitude, duration))
            {
                return;
            }
            var device = InputDevices.GetDeviceAtXRNode(hand == Hand.Left ? XRNode.LeftHand : XRNode.RightHand);
            if (device.isValid && device.TryGetHapticCapabilities(out var caps) && caps.supportsImpulse)
            {
                // Channel 0 is used, and only if the device reports impulse support.
                device.SendHapticImpulse(0, amplitude, duration);
            }
        }

        /// <summary>
        /// Matches the interactor to our hands by instance, falling back on its handedness.
        /// Returns None for a null interactor.
        /// </summary>
        public Hand HandOf(IXRInteractor interactor)
        {
            if (interactor == null)
            {
                return Hand.None;
            }
            if (interactor == (IXRInteractor)leftInteractor)
            {
                return Hand.Left;
            }
            if (interactor == (IXRInteractor)rightInteractor)
            {
                return Hand.Right;
            }
            // Anything whose handedness is not Left, including no handedness, counts as the right
            // hand.
            return interactor.handedness == InteractorHandedness.Left ? Hand.Left : Hand.Right;
        }
        #endregion

        #region Gameplay-driven control seams

        /// <summary>
        /// Switches the locomotion providers and both interactors; an interactor is only
        /// enabled if its hand is also usable (see SetHandUsable).
        /// </summary>
        public void SetControlsEnabled(bool on)
        {
            ControlsEnabled = on;
            foreach (var b in locomotion)
            {
                if (b != null)
                {
                    b.enabled = on;
                }
            }
            // Re-enabling controls does not override a hand that SetHandUsable blocked.
            SetInteractor(leftInteractor, on && m_LeftUsable);
            SetInteractor(rightInteractor, on && m_RightUsable);
        }

        /// <summary>
        /// Allows or blocks one hand's interactor; it stays blocked while controls are disabled.
        /// </summary>
        public void SetHandUsable(Hand hand, bool usable)
        {
            if (hand == Hand.Left)
            {
                m_LeftUsable = usable;
            }
            else
            {
                m_RightUsable = usable;
            }
            var it = hand == Hand.Left ? leftInteractor : rightInteractor;
            // The stored flag is kept even while controls are off, so it takes effect when
            // controls come back.
            SetInteractor(it, ControlsEnabled && usable);
        }

        /// <summary>Snap-turn amount, clamped to 15-180 degrees.</summary>
        public void SetTurnAngle(float degrees)
        {
            foreach (var b in locomotion)
            {
                if (b is SnapTurnProvider snap)
                {
                    // Every snap-turn provider in locomotion gets the same clamped amount.
                    snap.turnAmount = Mathf.Clamp(degrees, 15f, 180f);
                }
            }
        }

        /// <summary>Speed scale: multiplies the providers' own moveSpeed,
        /// captured on first use so later scales never compound.</summary>
        public void SetMoveSpeedScale(float scale)
        {
            // Clamped to 0.05..1, so the scale can only slow movement, never speed it up.
            m_MoveScale = Mathf.Clamp(scale, 0.05f, 1f);
            foreach (var b in locomotion)
            {
                if (b is ContinuousMoveProvider move)
                {
                    // -1 marks "not captured yet". The first ContinuousMoveProvider's speed
                    // becomes the base for all of them. Example: base 2, scale 0.5 gives 1; a
                    // later 0.25 gives 0.5, not 0.25.
                    if (m_BaseMoveSpeed < 0f)
                    {
                        m_BaseMoveSpeed = move.moveSpeed;
                    }
                    move.moveSpeed = m_BaseMoveSpeed * m_MoveScale;
                }
            }
        }

        static void SetInteractor(XRDirectInteractor i, bool on)
        {
            if (i == null)
            {
                return;
            }
            // An existing selection is cancelled first, so a held object is let go rather than
            // staying selected while selection is blocked.
            if (!on && i.hasSelection && i.interactionManager != null)
            {
                i.interactionManager.CancelInteractorSelection(i);
            }
            i.allowSelect = on;
            i.allowHover = on;
        }

        bool m_LeftUsable = true, m_RightUsable = true;
        float m_MoveScale = 1f, m_BaseMoveSpeed = -1f;
        #endregion

        #region Teleport / tracking events

        public void TeleportTo(Vector3 feetPos, float yaw)
        {
            if (origin == null || headCamera == null)
            {
                return;
            }

            // An enabled CharacterController overrides direct transform writes, so it is switched
            // off while the rig is moved and switched back on only if it was on before.
            bool ccWasEnabled = characterController != null && characterController.enabled;
            if (ccWasEnabled)
            {
                characterController.enabled = false;
            }

            Vector3 oldPos = transform.position;
            Quaternion oldRot = transform.rotation;

            // Yaw first, then move the camera over the target.
            origin.MatchOriginUpCameraForward(Vector3.up, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);

            Vector3 camPos = headCamera.transform.position;
            // Only x and z are matched here; keeping the camera's current y leaves the height to
            // the next step.
            origin.MoveCameraToWorldLocation(new Vector3(feetPos.x, camPos.y, feetPos.z));

            // Put the feet at the requested height.
            Vector3 p = transform.position;
            p.y = feetPos.y;
            transform.position = p;

            if (ccWasEnabled)
            {
                characterController.enabled = true;
            }
            // Pushes the new transforms to physics now, so casts and the controller this frame see
            // the rig at the target.
            Physics.SyncTransforms();

            // Report the jump and rebase DetectJump so it doesn't report it again.
            Quaternion dq = transform.rotation * Quaternion.Inverse(oldRot);
            Vector3 dp = transform.position - dq * oldPos;
            // Rebasing here stops DetectJump from reporting the same move again on the next
            // Update.
            m_LastOriginPos = transform.position;
            m_LastOriginRot = transform.rotation;
            RigJumped?.Invoke(dq, dp);
        }

        public void SetGhost(Hand hand, bool visible)
        {
            Renderer g = hand == Hand.Left ? leftGhost : rightGhost;
            // Writes only on a change, so repeated calls with the same value leave the renderer
            // untouched.
            if (g != null && g.enabled != visible)
            {
                g.enabled = visible;
            }
        }
        #endregion
    }
}
