// Part of the Unity engine stand-in: lights and render settings (plain: they keep their values, nothing is lit).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>URP's per-camera settings (plain).</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }
}
