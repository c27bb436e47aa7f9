/*
 * Feeds a panel's shape and colour settings to its renderer's shader through a
 * MaterialPropertyBlock, and scales the quad to match. Apply is the one path that pushes every
 * value and rescales the transform, and OnEnable calls it. Each setter changes fields and calls
 * Apply only when something differs, so callers that run every frame do little work when nothing
 * changes.
 */
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>Drives the rounded/trimmed Plane quad shader.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class UiPanel : MonoBehaviour
    {
        static readonly int s_Color      = Shader.PropertyToID("_Color");
        static readonly int s_Color2     = Shader.PropertyToID("_Color2");
        static readonly int s_Border     = Shader.PropertyToID("_BorderColor");
        static readonly int s_GlowColor  = Shader.PropertyToID("_GlowColor");
        static readonly int s_Size       = Shader.PropertyToID("_Size");
        static readonly int s_Radius     = Shader.PropertyToID("_Radius");
        static readonly int s_BorderW    = Shader.PropertyToID("_Border");
        static readonly int s_Glow       = Shader.PropertyToID("_Glow");
        static readonly int s_Pad        = Shader.PropertyToID("_Pad");

        /// <summary>
        /// Inner panel size; the quad is scaled to this plus pad on every side.
        /// </summary>
        public Vector2 size = new Vector2(1f, 0.6f);
        public float radius = 0.003f;
        /// <summary>
        /// Margin added on each side of size in the transform scale, and also passed to the shader.
        /// </summary>
        public float pad = 0.02f;
        public Color fill = new Color(0.83f, 0.77f, 0.64f, 1f);
        /// <summary>
        /// fill goes to _Color and fillBottom to _Color2.
        /// </summary>
        public Color fillBottom = new Color(0.77f, 0.70f, 0.57f, 1f);
        /// <summary>Colour of the inked edge.</summary>
        [Tooltip("Colour of the inked edge.")] public Color trim = new Color(0.10f, 0.085f, 0.075f, 1f);
        /// <summary>Width of the inked edge (0: none).</summary>
        [Tooltip("Width of the inked edge (0: none).")] public float border;
        /// <summary>
        /// Weight passed to the shader as _Glow, blending toward glowColor.
        /// </summary>
        [Range(0f, 1f)] public float glow;
        /// <summary>What the fill is washed toward as 'glow' rises (a button taking ink under a finger).</summary>
        [Tooltip("What the fill is washed toward as 'glow' rises (a button taking ink under a finger).")] public Color glowColor = new Color(0.10f, 0.085f, 0.075f, 1f);

        /// <summary>
        /// Reused by every Apply so that no block is allocated per call.
        /// </summary>
        MaterialPropertyBlock m_Block;
        Renderer m_Renderer;

        void OnEnable() { Apply(); }

        public void Apply()
        {
            // The renderer is fetched only while the field is unassigned; with no renderer, Apply
            // stops here.
            if (m_Renderer is null) m_Renderer = GetComponent<Renderer>();
            if (m_Renderer == null) return;
            // Scale includes pad on both sides: size (1, 0.6) with pad 0.02 gives a scale of
            // (1.04, 0.64, 1).
            transform.localScale = new Vector3(size.x + pad * 2f, size.y + pad * 2f, 1f);
            if (m_Block == null) m_Block = new MaterialPropertyBlock();
            m_Block.SetColor(s_Color, fill);
            m_Block.SetColor(s_Color2, fillBottom);
            m_Block.SetColor(s_Border, trim);
            m_Block.SetColor(s_GlowColor, glowColor);
            m_Block.SetVector(s_Size, new Vector4(size.x, size.y, 0f, 0f));
            m_Block.SetFloat(s_Radius, radius);
            m_Block.SetFloat(s_BorderW, border);
            m_Block.SetFloat(s_Glow, glow);
            m_Block.SetFloat(s_Pad, pad);
            // Per-renderer overrides leave the shared material untouched, so panels on one
            // material can each look different.
            m_Renderer.SetPropertyBlock(m_Block);
        }

        /// <summary>Cheap per-frame update path: pressed feedback and fading highlight colours.</summary>
        public void SetGlow(float g)
        {
            // Changes under 0.002 are ignored to avoid re-applying everything for tiny
            // differences.
            if (Mathf.Abs(g - glow) < 0.002f) return;
            glow = g;
            Apply();
        }

        public void SetColors(Color top, Color bottom, Color trimColor)
        {
            if (top == fill && bottom == fillBottom && trimColor == trim) return;
            fill = top; fillBottom = bottom; trim = trimColor;
            Apply();
        }

        /// <summary>Theme application: a flat ink fill, a hairline ink edge, and the tint the edge washes toward when glowing.</summary>
        public void SetLook(Color fillColor, Color trimColor, Color washColor, float wash)
        {
            // Both fill colours are set to fillColor for a flat fill. The check compares both, so
            // a previously two-tone panel is still updated.
            if (fillColor == fill && fillColor == fillBottom && trimColor == trim && washColor == glowColor && Mathf.Abs(wash - glow) < 0.002f) return;
            fill = fillBottom = fillColor;
            trim = trimColor;
            glowColor = washColor;
            glow = wash;
            Apply();
        }

        public void SetSize(Vector2 s)
        {
            if (s == size) return;
            size = s;
            Apply();
        }
    }
}
