using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlsaTo.Core
{
    /// <summary>
    /// Mobile PostFX policy: on mobile platforms the camera renders without post-processing,
    /// and the sun intensity is scaled to compensate.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class PostFxPolicy : MonoBehaviour
    {
        [Tooltip("Sun intensity factor without tonemapping.")]
        public float mobileSunScale = 0.72f;

        /// <summary>
        /// The very early execution order lets this run before default-order Awake calls. The sun
        /// intensity is multiplied in place, so every instance that wakes scales it again (1.0
        /// becomes 0.72 with the default).
        /// </summary>
        void Awake()
        {
            if (!Application.isMobilePlatform) return;
            var data = GetComponent<UniversalAdditionalCameraData>();
            // Without URP camera data on this object, post-processing is left as it is, but the
            // sun is still scaled.
            if (data != null) data.renderPostProcessing = false;
            var sun = RenderSettings.sun;
            if (sun != null) sun.intensity *= mobileSunScale;
        }
    }
}
