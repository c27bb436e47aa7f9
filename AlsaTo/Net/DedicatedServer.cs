using AlsaTo.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Management;
namespace AlsaTo.Net
{
    /// <summary>Short-circuits MonoBehaviours that must not run in a headless server process.</summary>
    /// <remarks>
    /// Deactivates its object on a dedicated server, before anything else on it wakes.
    /// </remarks>
    [DefaultExecutionOrder(-20000)]
    public sealed class ClientOnly : MonoBehaviour
    {
        void Awake() { if (DedicatedServer.Active) gameObject.SetActive(false); }
    }
    public static class DedicatedServer
    {
        /// <summary>
        /// Evaluated once when the class is first touched, so Active keeps the same value for the
        /// whole run.
        /// </summary>
        static readonly bool s_Active = CommandLine.Has("-server");
        public static bool Active { get { return s_Active; } }

        /// <summary>
        /// On a dedicated server, stops XR and pauses audio once the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void ShutdownXR()
        {
            if (!Active) return;
            XRGeneralSettings settings = XRGeneralSettings.Instance;
            // Without XR settings or an active loader, XR never started, so only audio is paused.
            if (settings != null && settings.Manager != null && settings.Manager.activeLoader != null)
            {
                // Subsystems are stopped before their loader is deinitialized.
                settings.Manager.StopSubsystems();
                settings.Manager.DeinitializeLoader();
            }
            AudioListener.pause = true;
            Debug.Log("[AlsaTo] Dedicated server mode");
        }
    }
}
