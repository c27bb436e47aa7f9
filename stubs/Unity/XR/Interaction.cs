// Part of the Unity engine stand-in: the XR Interaction Toolkit (interactors, interactables, their select
// events, haptics, locomotion) and the UnityEvent its events derive from. No controller moves or presses
// here, so no interactor hovers or selects; the manager still cancels any selection it is asked to.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Unity's UnityEvent also calls persistent listeners set in the Inspector; this one keeps only
    /// listeners added in code, and Invoke calls just those.
    /// </summary>
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Listeners.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public enum InteractableSelectMode
    {
        Single,
        Multiple,
    }

    public class SelectEnterEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
    }

    public class SelectExitEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
    }

    [Serializable] public sealed class SelectEnterEvent : UnityEvent<SelectEnterEventArgs> { }
    [Serializable] public sealed class SelectExitEvent : UnityEvent<SelectExitEventArgs> { }

    public class XRInteractionManager : MonoBehaviour
    {
        public void CancelInteractorSelection(XRBaseInteractor interactor)
        {
            for (int i = interactor.m_Selected.Count - 1; i >= 0; i--)
                SelectExit(interactor, interactor.m_Selected[i]);
        }

        public void CancelInteractableSelection(XRBaseInteractable interactable)
        {
            for (int i = interactable.interactorsSelecting.Count - 1; i >= 0; i--)
                SelectExit((XRBaseInteractor)interactable.interactorsSelecting[i], interactable);
        }

        static void SelectExit(XRBaseInteractor interactor, XRBaseInteractable interactable)
        {
            interactor.m_Selected.Remove(interactable);
            interactable.interactorsSelecting.Remove(interactor);
            // The toolkit's SelectExitEventArgs also carry the interactable, the manager and an
            // isCanceled flag. This stub fills in only the interactor and raises only the
            // interactable's selectExited.
            interactable.selectExited.Invoke(new SelectExitEventArgs { interactorObject = interactor });
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public enum InteractorHandedness
    {
        None,
        Left,
        Right,
    }

    public interface IXRInteractor
    {
        InteractorHandedness handedness { get; }
        Transform GetAttachTransform(XRBaseInteractable interactable);
    }

    public interface IXRSelectInteractor : IXRInteractor { }

    public abstract class XRBaseInteractor : MonoBehaviour, IXRSelectInteractor
    {
        [NonSerialized] internal readonly List<XRBaseInteractable> m_Selected = new List<XRBaseInteractable>();

        public Toolkit.XRInteractionManager interactionManager { get; set; }
        public InteractorHandedness handedness { get; set; }
        public Transform attachTransform { get; set; }
        public bool allowSelect { get; set; } = true;
        public bool allowHover { get; set; } = true;
        public bool hasSelection => m_Selected.Count > 0;
        /// <summary>Hovering needs a tracked controller moving through colliders: never here.</summary>
        public bool hasHover => false;

        /// <summary>
        /// When attachTransform is unset, this falls back to the interactor's own transform; the
        /// toolkit's interactor instead creates an attach child in Awake.
        /// </summary>
        public Transform GetAttachTransform(XRBaseInteractable interactable) => attachTransform != null ? attachTransform : transform;
    }

    public class XRDirectInteractor : XRBaseInteractor
    {
        /// <summary>Layers whose colliders the hand reaches (a LayerMask in Unity, an int mask here).</summary>
        public int physicsLayerMask { get; set; } = -1;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public abstract class XRBaseInteractable : MonoBehaviour
    {
        [NonSerialized] readonly Toolkit.SelectEnterEvent m_SelectEntered = new Toolkit.SelectEnterEvent();
        [NonSerialized] readonly Toolkit.SelectExitEvent m_SelectExited = new Toolkit.SelectExitEvent();
        [NonSerialized] readonly List<IXRSelectInteractor> m_InteractorsSelecting = new List<IXRSelectInteractor>();

        public Toolkit.XRInteractionManager interactionManager { get; set; }
        public Toolkit.InteractableSelectMode selectMode { get; set; }
        public Toolkit.SelectEnterEvent selectEntered => m_SelectEntered;
        public Toolkit.SelectExitEvent selectExited => m_SelectExited;
        public List<IXRSelectInteractor> interactorsSelecting => m_InteractorsSelecting;
        public bool isSelected => m_InteractorsSelecting.Count > 0;
    }

    public class XRSimpleInteractable : XRBaseInteractable { }

    public class XRGrabInteractable : XRBaseInteractable
    {
        public bool useDynamicAttach { get; set; }
        public bool matchAttachPosition { get; set; } = true;
        public bool matchAttachRotation { get; set; } = true;
        public bool snapToColliderVolume { get; set; } = true;
        public bool throwOnDetach { get; set; } = true;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Inputs.Haptics
{
    public class HapticImpulsePlayer : MonoBehaviour
    {
        /// <summary>No haptic channel is bound here: the impulse is refused.</summary>
        public bool SendHapticImpulse(float amplitude, float duration) => false;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning
{
    public class SnapTurnProvider : MonoBehaviour
    {
        public float turnAmount { get; set; } = 45f;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Movement
{
    public class ContinuousMoveProvider : MonoBehaviour
    {
        public float moveSpeed { get; set; } = 1f;
    }
}
