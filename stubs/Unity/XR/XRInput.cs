// Part of the Unity engine stand-in: UnityEngine.XR devices and subsystems. No XR runtime exists here:
// no device is valid, no subsystem runs, nothing is tracked.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand = 4,
        RightHand = 5,
    }

    [Flags]
    public enum InputTrackingState
    {
        None = 0,
        Position = 1 << 0,
        Rotation = 1 << 1,
    }

    public struct HapticCapabilities
    {
        public bool supportsImpulse { get; }
    }

    /// <summary>A device handle; the default one is what every query answers: not valid.</summary>
    public struct InputDevice
    {
        public bool isValid { get; }

        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            capabilities = default;
            return false;
        }

        public bool SendHapticImpulse(uint channel, float amplitude, float duration) => false;
    }

    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }

    public class XRInputSubsystem
    {
        public bool running { get; }
        public event Action<XRInputSubsystem> trackingOriginUpdated;
    }

    public static class XRSettings
    {
        public static bool isDeviceActive => false;
    }
}

namespace UnityEngine
{
    public static class SubsystemManager
    {
        /// <summary>No subsystem exists here: the list comes back empty.</summary>
        public static void GetSubsystems<T>(List<T> subsystems) => subsystems.Clear();
    }
}
