/*
 * Sets text and colour on whichever text component is attached, preferring TextMeshPro over a
 * legacy TextMesh, and scales it so one line is lineHeight metres tall. Setup runs in Awake or on
 * the first SetText or SetColor, whichever comes first. When billboard is set, LateUpdate turns
 * the object to face the main camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTo.UI
{
    /// <summary>World-space text: drives a TextMeshPro if one is attached, otherwise a legacy TextMesh, sized so one line is lineHeight tall.</summary>
    public sealed class WorldText : MonoBehaviour
    {
        /// <summary>World height (m) of one line of text.</summary>
        [Tooltip("World height (m) of one line of text.")] public float lineHeight = 0.03f;
        public bool billboard = true;

        TextMeshPro m_Tmp;
        TextMesh m_Legacy;
        MeshRenderer m_Renderer;
        /// <summary>
        /// Set once setup has succeeded; it stays false when neither usable component is present,
        /// so each later call retries Awake.
        /// </summary>
        bool m_Ready;

        void Awake()
        {
            if (m_Ready) return;
            m_Tmp = GetComponent<TextMeshPro>();
            if (m_Tmp != null) { Size(); m_Ready = true; return; }

            m_Legacy = GetComponent<TextMesh>();
            m_Renderer = GetComponent<MeshRenderer>();
            if (m_Legacy == null || m_Renderer == null) return;

            // Copies the font atlas texture onto the renderer's shared material, which changes it
            // for every renderer using that material.
            if (m_Legacy.font != null && m_Legacy.font.material != null && m_Renderer.sharedMaterial != null)
                m_Renderer.sharedMaterial.mainTexture = m_Legacy.font.material.mainTexture;

            string text = m_Legacy.text;
            m_Legacy.characterSize = 1f;
            // Measures a sample with an ascender and a descender at unit character size, then
            // scales to fit. A measured height of 0.3 gives characterSize 0.03 / 0.3 = 0.1 at the
            // default lineHeight, and a zero measurement falls back to 0.004.
            m_Legacy.text = "Mg";
            float h = m_Renderer.localBounds.size.y;
            m_Legacy.characterSize = h > 0.00001f ? lineHeight / h : 0.004f;
            // Restores the text that was set before measuring.
            m_Legacy.text = text;
            m_Ready = true;
        }

        void Size()
        {
            var font = m_Tmp.font;
            if (font == null) return;
            var info = font.faceInfo;
            // World height of one line per unit of font size, taken from the font's
            // ascent-to-descent span; lineHeight divided by it gives the font size.
            float line = (info.ascentLine - info.descentLine) / Mathf.Max(1f, info.pointSize) * info.scale * 0.1f;
            if (line > 0.000001f) m_Tmp.fontSize = lineHeight / line;
        }

        public string Text => m_Tmp != null ? m_Tmp.text : (m_Legacy != null ? m_Legacy.text : "");

        public void SetText(string text, Color color)
        {
            if (!m_Ready) Awake();
            // The TextMeshPro text is only reassigned when it differs, while the colour is always
            // set.
            if (m_Tmp != null) { if (m_Tmp.text != text) m_Tmp.text = text; m_Tmp.color = color; return; }
            if (m_Legacy != null) { m_Legacy.text = text; m_Legacy.color = color; }
        }

        public void SetColor(Color color)
        {
            if (!m_Ready) Awake();
            if (m_Tmp != null) m_Tmp.color = color;
            else if (m_Legacy != null) m_Legacy.color = color;
        }

        void LateUpdate()
        {
            if (!billboard) return;
            var cam = Camera.main;
            if (cam == null) return;
            var d = transform.position - cam.transform.position;
            // Points the object's forward along the camera-to-text direction while keeping world
            // up. It is skipped within 1 cm of the camera, where that direction is unreliable.
            if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }
}
