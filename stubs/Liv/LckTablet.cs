// Stand-in for the LIV creator kit (Liv.Lck) 1.4.7: the camera tablet the kit ships as a prefab (its controller,
// lenses, buttons and toggles) and the Resources entry "CaptureTablet" it is loaded from. The buttons are plain
// trigger boxes: a collider tagged "Hand" entering one presses it, one button at a time across the tablet.
// The record button starts and stops the recording service; the other buttons only take the press.
using Liv.Lck.DependencyInjection;
using Liv.Lck.Settings;
using Liv.Lck.Tablet;
using Liv.Lck.UI;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace Liv.Lck
{
    /// <summary>One of the tablet's lenses.</summary>
    public sealed class LckCamera : MonoBehaviour
    {
        public Camera GetCameraComponent() => GetComponent<Camera>();
    }
}

namespace Liv.Lck.UI
{
    public class LckButton : MonoBehaviour
    {
        private bool m_Down;

        private void OnTriggerEnter(Collider other)
        {
            if (m_Down || !other.CompareTag(LckTablet.HandTag) || LCKCameraController.ColliderButtonsInUse)
            {
                return;
            }
            m_Down = true;
            LCKCameraController.ColliderButtonsInUse = true;
            OnPressed();
        }

        private void OnTriggerExit(Collider other)
        {
            if (!m_Down || !other.CompareTag(LckTablet.HandTag))
            {
                return;
            }
            m_Down = false;
            LCKCameraController.ColliderButtonsInUse = false;
        }

        protected virtual void OnPressed()
        {
            LCKCameraController controller = GetComponentInParent<LCKCameraController>(true);
            if (controller != null)
            {
                controller.Pressed(this);
            }
        }
    }

    public sealed class LckToggle : LckButton
    {
        public bool isOn;

        protected override void OnPressed() => isOn = !isOn;
    }

    public sealed class LckDoubleButtonTrigger : LckButton { }

    public sealed class LckScreenButton : LckButton { }
}

namespace Liv.Lck.Tablet
{
    public sealed class LckStreamButton : LckButton { }

    public sealed class LCKCameraController : MonoBehaviour
    {
        /// <summary>Set while a hand holds one of the tablet's buttons down.</summary>
        public static bool ColliderButtonsInUse;

        public Transform HmdTransform;

        [SerializeField] internal LckButton m_RecordButton;

        internal void Pressed(LckButton button)
        {
            LckDiContainer container = LckDiContainer.Instance;
            if (button != m_RecordButton || container == null || !container.HasService<ILckService>())
            {
                return;
            }
            ILckService service = container.GetService<ILckService>();
            if (service.IsRecording().Result)
            {
                service.StopRecording();
            }
            else
            {
                service.StartRecording();
            }
        }
    }

    /// <summary>What the kit puts in place when the game starts: its settings, its service and the tablet prefab.</summary>
    internal static class LckTablet
    {
        internal const string HandTag = "Hand";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            LckSettings.Instance = ScriptableObject.CreateInstance<LckSettings>();
            var container = new LckDiContainer();
            container.AddService<ILckService>(new LckService());
            LckDiContainer.Instance = container;
            LCKCameraController.ColliderButtonsInUse = false;
            Resources.Register("CaptureTablet", Build());
        }

        // The prefab, saved inactive. Its +Z faces the user; the buttons sit on that side, their +Z pointing into it.
        private static GameObject Build()
        {
            var root = new GameObject("CaptureTablet");
            root.SetActive(false);
            var body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            root.AddComponent<BoxCollider>().size = new Vector3(0.28f, 0.2f, 0.02f);
            root.AddComponent<XRGrabInteractable>();
            var controller = root.AddComponent<LCKCameraController>();

            Lens(root.transform, "Selfie", new Vector3(0f, 0.085f, 0.012f), Quaternion.identity);
            Lens(root.transform, "First Person", Vector3.zero, Quaternion.Euler(0f, 180f, 0f));

            Button<LckScreenButton>(root.transform, "Screen", new Vector3(0f, 0.02f, 0.015f), new Vector2(0.22f, 0.11f));
            controller.m_RecordButton = Button<LckButton>(root.transform, "Record", new Vector3(-0.1f, -0.07f, 0.015f), new Vector2(0.035f, 0.035f));
            Button<LckButton>(root.transform, "Photo", new Vector3(-0.05f, -0.07f, 0.015f), new Vector2(0.035f, 0.035f));
            Button<LckToggle>(root.transform, "Mic", new Vector3(0f, -0.07f, 0.015f), new Vector2(0.035f, 0.035f));
            Button<LckDoubleButtonTrigger>(root.transform, "Zoom", new Vector3(0.05f, -0.07f, 0.015f), new Vector2(0.035f, 0.035f));
            Button<LckStreamButton>(root.transform, "Stream", new Vector3(0.1f, -0.07f, 0.015f), new Vector2(0.035f, 0.035f));
            return root;
        }

        private static void Lens(Transform parent, string name, Vector3 at, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = rotation;
            go.AddComponent<Camera>();
            go.AddComponent<LckCamera>();
        }

        private static T Button<T>(Transform parent, string name, Vector3 at, Vector2 size) where T : LckButton
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(size.x, size.y, 0.01f);
            box.isTrigger = true;
            return go.AddComponent<T>();
        }
    }
}
