// Part of the Unity engine stand-in: world-space text (the legacy TextMesh with its Font, TextMesh Pro's
// TextMeshPro with its font asset, and the uGUI Graphic it derives from). Plain: they keep their text,
// colour and size; no glyph is laid out or drawn.
using UnityEngine.TextCore;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Material material { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float characterSize { get; set; } = 1f;
        public Font font { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    /// <summary>A font face's metrics.</summary>
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The base of uGUI's visible elements; TextMeshPro derives from it.</summary>
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
    }

    public class TextMeshPro : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
    }
}
