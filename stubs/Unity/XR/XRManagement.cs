// Part of the Unity engine stand-in: XR plug-in management. No XR runtime exists here: no loader is active.
namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject { }

    public sealed class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader { get; private set; }
        public void StopSubsystems() { }
        public void DeinitializeLoader() { activeLoader = null; }
    }

    public sealed class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings s_Instance;
        public static XRGeneralSettings Instance => s_Instance ??= CreateInstance<XRGeneralSettings>();
        public XRManagerSettings Manager { get; } = CreateInstance<XRManagerSettings>();
    }
}
