/*
 * Creates one video camera tablet for the local player after the scene loads, and exposes toggle,
 * shown, status and debug callbacks through CaptureHook. Boot makes a host object that holds the
 * loaded prefab. The first Show instantiates the prefab through Spawn, which sets up the head
 * transform, collider layers, hand reach, grab settings, lens culling and the touch pointer. Every
 * Show places the tablet in front of the head, and Hide stops a running recording and releases any
 * grab or touch before deactivating it. While shown and not held, the tablet follows the rig's
 * RigJumped moves.
 */
using System.Diagnostics;
using System.Threading;
using Liv.Lck;
using Liv.Lck.DependencyInjection;
using Liv.Lck.Settings;
using Liv.Lck.Tablet;
using AlsaTo.Core;
using AlsaTo.Net;
using AlsaTo.Player;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace AlsaTo.Capture
{
    /// <summary>
    /// In game video camera, the LIV creator kit 1.4.7 tablet, held and grabbed like any other object. Shown and hidden through the capture hook; hiding it stops a recording that is still running.
    /// </summary>
    public sealed class CaptureCamera : MonoBehaviour
    {
        /// <summary>The kit's tablet prefab, loaded from Resources.</summary>
        public const string TabletResource = "CaptureTablet";

        /// <summary>
        /// Tag the hand colliders carry; the pointer uses it to recognise a fingertip touching the screen.
        /// </summary>
        public const string FingertipTag = "Hand";

        /// <summary>
        /// Single live instance. Boot returns early while it is set, and the hook lambdas read it
        /// at call time, so they give false or a fallback once it is cleared.
        /// </summary>
        private static CaptureCamera s_Instance;

        /// <summary>
        /// Kept so Spawn can instantiate it on the first show.
        /// </summary>
        private GameObject m_Prefab;
        /// <summary>
        /// Null until the first successful Spawn. While hidden it is inactive rather than
        /// destroyed.
        /// </summary>
        private GameObject m_Tablet;
        private Rigidbody m_Body;
        private XRGrabInteractable m_Grab;
        /// <summary>
        /// The rig whose RigJumped event was subscribed, kept so OnDestroy can unsubscribe.
        /// </summary>
        private LocalPlayerRig m_Rig;
        /// <summary>
        /// Created once and reused, since Spawn only builds it while it is still null.
        /// </summary>
        private CapturePointer m_Pointer;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before any scene loads, so statics from an earlier run do not leave a stale
            // instance or stale hook registrations.
            s_Instance = null;
            CaptureHook.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // No tablet on a dedicated server, in batch mode, or when one already exists.
            if (DedicatedServer.Active || Application.isBatchMode || s_Instance != null)
            {
                return;
            }

            GameObject prefab = Resources.Load<GameObject>(TabletResource);
            if (prefab == null)
            {
                UnityEngine.Debug.LogWarning("[AlsaTo] The camera tablet is missing from Resources: no video camera in this build");
                return;
            }

            s_Instance = new GameObject("Capture Camera").AddComponent<CaptureCamera>();
            s_Instance.m_Prefab = prefab;

            // Toggle is bound to this instance, while the shown check and debug command go through
            // s_Instance and give false or a fallback message once it is gone.
            CaptureHook.Register(s_Instance.Toggle, () => s_Instance != null && s_Instance.Shown, Status);
            CaptureHook.RegisterDebug(c => s_Instance != null && s_Instance.m_Pointer != null
                ? s_Instance.m_Pointer.DebugCommand(c)
                : "the tablet is not out");
            UnityEngine.Debug.Log("[AlsaTo] Video camera ready (LIV creator kit 1.4.7)");
        }

        /// <summary>
        /// False before the first spawn as well as while hidden.
        /// </summary>
        public bool Shown => m_Tablet != null && m_Tablet.activeSelf;

        private static string Status()
        {
            LckSettings settings = LckSettings.Instance;
            // Recording needs a tracking ID from the kit settings, so missing settings or an empty
            // ID give the waiting message.
            if (settings == null || string.IsNullOrEmpty(settings.TrackingId))
            {
                return "Waiting for this game's LIV tracking ID: it cannot record yet";
            }

            return Application.isMobilePlatform ? "Records video and photos to this headset" : "Records video and photos to this PC";
        }

        public void Toggle()
        {
            if (Shown)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        private void Show()
        {
            LocalPlayerRig rig = LocalPlayerRig.Instance;
            // Without a rig or head camera there is nothing to place the tablet against, so the
            // call does nothing and Shown stays false.
            if (rig == null || rig.headCamera == null)
            {
                return;
            }
            // Spawn runs only while there is no tablet. A failed spawn leaves m_Tablet null, so
            // the next toggle tries again.
            if (m_Tablet == null && !Spawn(rig))
            {
                return;
            }

            // Placing before activation makes the tablet appear already at its new pose.
            Place(rig);
            m_Tablet.SetActive(true);
        }

        private void Hide()
        {
            if (m_Tablet == null)
            {
                return;
            }

            // Putting the tablet away ends a recording that is still running.
            try
            {
                LckDiContainer container = LckDiContainer.Instance;
                // The recording service is looked up only if the container exists and has it
                // registered; otherwise stopping is skipped.
                ILckService service = container != null && container.HasService<ILckService>() ? container.GetService<ILckService>() : null;
                if (service != null && service.IsRecording().Result)
                {
                    service.StopRecording();
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[AlsaTo] Camera: could not stop the recording: " + e.Message);
            }

            // Cancelling the selection makes the hand let go, so the interactor is not left
            // holding a deactivated object.
            if (m_Grab != null && m_Grab.isSelected && m_Grab.interactionManager != null)
            {
                m_Grab.interactionManager.CancelInteractableSelection(m_Grab);
            }
            if (m_Pointer != null)
            {
                // Releases any touch still down so it does not carry over into a later show.
                m_Pointer.ReleaseAll();
            }
            // Deactivated rather than destroyed, so the next Show skips Spawn.
            m_Tablet.SetActive(false);
        }

        /// <summary>
        /// Armed once for the run, the first time the tablet is made: once the game starts quitting, a background
        /// thread ends the process if it is still alive after QuitGuardMs.
        /// </summary>
        private const int QuitGuardMs = 6000;
        /// <summary>
        /// Set on the first arm, so later spawns do not add another quitting handler.
        /// </summary>
        private static bool s_QuitGuard;

        private static void ArmQuitGuard()
        {
            // Skipped in the editor, where killing the current process would close the editor
            // itself.
            if (s_QuitGuard || Application.isEditor)
            {
                return;
            }
            s_QuitGuard = true;

            Application.quitting += () =>
            {
                // A background thread does not keep the process alive on its own, so a shutdown
                // that finishes within QuitGuardMs ends the thread with it.
                var guard = new Thread(() =>
                {
                    Thread.Sleep(QuitGuardMs);
                    Process.GetCurrentProcess().Kill();
                })
                { IsBackground = true, Name = "Quit guard" };
                guard.Start();
            };
        }

        private bool Spawn(LocalPlayerRig rig)
        {
            m_Rig = rig;

            // Read before instantiating, because an active prefab gives a visible tablet before
            // Place has moved it.
            bool wasShown = m_Prefab.activeSelf;
            m_Tablet = Instantiate(m_Prefab);
            m_Tablet.name = "LCK Tablet";
            ArmQuitGuard();
            if (wasShown)
            {
                UnityEngine.Debug.LogWarning("[AlsaTo] The camera tablet prefab is saved active; run AlsaTo > 1. Apply Project Settings");
            }
            // A prefab without the controller is destroyed and Spawn returns false, so Show stops
            // without placing anything.
            if (m_Tablet.GetComponent<LCKCameraController>() == null)
            {
                UnityEngine.Debug.LogError("[AlsaTo] The camera tablet has no LCKCameraController: wrong prefab");
                Destroy(m_Tablet);
                m_Tablet = null;
                return false;
            }

            m_Tablet.GetComponent<LCKCameraController>().HmdTransform = rig.headCamera.transform;

            // Only solid colliders move to the tablet layer, including those on inactive children;
            // triggers keep their layer.
            foreach (Collider collider in m_Tablet.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.isTrigger)
                {
                    collider.gameObject.layer = Layers.Tablet;
                }
            }
            // Lets the rig's hands reach the tablet's colliders.
            foreach (UnityEngine.XR.Interaction.Toolkit.Interactors.XRDirectInteractor hand in new[] { rig.leftInteractor, rig.rightInteractor })
            {
                if (hand != null)
                {
                    // The OR adds the tablet layer bit without dropping the hand's other layers.
                    hand.physicsLayerMask |= Layers.Mask(Layers.Tablet);
                }
            }

            m_Body = m_Tablet.GetComponent<Rigidbody>();
            m_Grab = m_Tablet.GetComponent<XRGrabInteractable>();
            if (m_Grab != null)
            {
                // Keeps the tablet where the hand took it instead of snapping it to an attach point.
                m_Grab.useDynamicAttach = true;
                m_Grab.matchAttachPosition = true;
                m_Grab.matchAttachRotation = true;
                m_Grab.snapToColliderVolume = false;
                m_Grab.throwOnDetach = false;
            }
            // Overlay and debug layers are removed from every lens found, including inactive ones.
            int hideMask = Layers.Mask(Layers.Overlay) | Layers.Mask(Layers.DebugViz);
            foreach (LckCamera lens in m_Tablet.GetComponentsInChildren<LckCamera>(true))
            {
                Camera camera = lens.GetCameraComponent();
                if (camera == null)
                {
                    camera = lens.GetComponent<Camera>();
                }
                if (camera == null)
                {
                    continue;
                }

                bool firstPerson = false;
                // Walks from the lens up to the tablet root, excluding the root. Any ancestor
                // whose name contains First Person, in any letter case, marks the lens.
                for (Transform t = lens.transform; t != null && t != m_Tablet.transform; t = t.parent)
                {
                    if (t.name.IndexOf("First Person", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        firstPerson = true;
                    }
                }
                // A first person lens also leaves out the tablet itself.
                camera.cullingMask &= ~(hideMask | (firstPerson ? Layers.Mask(10) : 0));
                // Caps the near clip at 0.05: for example 0.3 becomes 0.05, while 0.01 stays.
                camera.nearClipPlane = Mathf.Min(camera.nearClipPlane, 0.05f);

                // Post processing stays off on mobile headsets.
                if (!camera.TryGetComponent(out UnityEngine.Rendering.Universal.UniversalAdditionalCameraData urp))
                {
                    // URP camera data is added when missing, so the post processing flag can
                    // always be set.
                    urp = camera.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                }
                urp.renderPostProcessing = !Application.isMobilePlatform;
            }

            if (m_Pointer == null)
            {
                // Built with this object's transform, the tablet, the rig and the fingertip tag.
                m_Pointer = CapturePointer.Create(transform, m_Tablet, rig, FingertipTag);
            }

            // Subscribed on each successful spawn; OnDestroy unsubscribes through m_Rig.
            rig.RigJumped += OnRigJumped;
            return true;
        }

        private void Place(LocalPlayerRig rig)
        {
            Transform head = rig.headCamera.transform;

            // Level, in front of the head and a little below it.
            Vector3 flat = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking almost straight up or down leaves almost no level forward, so the head's up
            // vector is projected instead. Looking straight down, for example, head up points
            // level and ahead.
            if (flat.sqrMagnitude < 0.0001f)
            {
                flat = Vector3.ProjectOnPlane(head.up, Vector3.up);
            }
            flat.Normalize();

            // 0.45 units ahead along the level direction and 0.2 units below the head.
            Vector3 position = head.position + flat * 0.45f + Vector3.down * 0.2f;
            // Turned back towards the head.
            Quaternion rotation = Quaternion.LookRotation(-flat, Vector3.up);
            MoveTo(position, rotation);
        }

        // Moves the tablet and its rigidbody together.
        private void MoveTo(Vector3 pos, Quaternion rot)
        {
            // The transform and the rigidbody are both set, so the two poses match.
            m_Tablet.transform.SetPositionAndRotation(pos, rot);
            if (m_Body != null)
            {
                m_Body.position = pos;
                m_Body.rotation = rot;
            }
        }

        private void OnRigJumped(Quaternion rotation, Vector3 translation)
        {
            // A held tablet moves with the hand, so only a shown tablet that nobody is holding is
            // carried along.
            if (!Shown || (m_Grab != null && m_Grab.isSelected) || m_Rig == null || m_Rig.headCamera == null)
            {
                return;
            }
            // Jumps that barely moved the head leave the tablet where it is. The head position before the move is recovered from the reported transform.
            Vector3 headBefore = Quaternion.Inverse(rotation) * (m_Rig.headCamera.transform.position - translation);
            // The threshold is a squared distance, so head moves under 0.5 are ignored. A move of
            // 0.3, for example, gives 0.09 and the tablet stays put.
            if ((m_Rig.headCamera.transform.position - headBefore).sqrMagnitude < 0.25f)
            {
                return;
            }
            Transform t = m_Tablet.transform;
            // Applies the same rotation and offset to the tablet's pose, so it keeps its place
            // relative to the player.
            MoveTo(rotation * t.position + translation, rotation * t.rotation);
        }

        private void OnDestroy()
        {
            if (m_Rig != null)
            {
                m_Rig.RigJumped -= OnRigJumped;
            }
            // Only the registered instance clears the hook, so destroying any other instance
            // leaves the live registration alone.
            if (s_Instance == this)
            {
                s_Instance = null;
                CaptureHook.Clear();
            }
        }
    }
}
