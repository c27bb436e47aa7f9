// Part of the Unity engine stand-in: the Input System package (UnityEngine.InputSystem). No device is
// bound: actions are never pressed, read their default value and have no active control; the keyboard's
// keys are never pressed.
namespace UnityEngine.InputSystem
{
    public class InputControl { }

    public sealed class InputAction
    {
        /// <summary>The control that last drove the action; none is ever bound here.</summary>
        public InputControl activeControl => null;

        public void Enable() { }
        public bool IsPressed() => false;
        public bool WasPressedThisFrame() => false;
        public T ReadValue<T>() where T : struct => default;
    }

    /// <summary>An asset reference to one action of an actions asset; here it holds its own action.</summary>
    public class InputActionReference : ScriptableObject
    {
        [System.NonSerialized] InputAction m_Action;

        public InputAction action => m_Action ??= new InputAction();
    }

    public sealed class KeyControl : InputControl
    {
        public bool wasPressedThisFrame => false;
    }

    public sealed class Keyboard
    {
        static Keyboard s_Current;

        public static Keyboard current => s_Current ??= new Keyboard();

        public KeyControl f1Key { get; } = new KeyControl();
        public KeyControl f2Key { get; } = new KeyControl();
        public KeyControl kKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
    }
}
