/*
 * Sizes a fill quad to the health fraction given through Set, turns the bar to face the main
 * camera in LateUpdate, and tints the fill from empty colour to full colour, pulsing toward white
 * while bleeding. Set only stores the values and rescales the fill; colour and facing are
 * recomputed every frame.
 */
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>
    /// The floating health bar above a fighter: a billboarded backing and a quad whose scale/colour show health,
    /// flickering while the fighter bleeds.
    /// </summary>
    public sealed class HealthBar : MonoBehaviour
    {
        public Transform fill;
        public Renderer fillRenderer;
        public bool billboard = true;
        public Color fullColor = new Color(0.25f, 0.85f, 0.3f);
        public Color emptyColor = new Color(0.9f, 0.15f, 0.12f);
        public float width = 0.4f;

        private MaterialPropertyBlock m_Block;
        private float m_Fraction = 1f;
        private float m_Bleed;
        private static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");

        public void Set(float health, float max, float bleedRate)
        {
            // A non-positive max counts as empty, so the division never runs with zero.
            m_Fraction = max > 0f ? Mathf.Clamp01(health / max) : 0f;
            m_Bleed = bleedRate;
            if (fill != null)
            {
                var s = fill.localScale;
                // A tiny minimum keeps the scale from reaching zero on an empty bar.
                s.x = Mathf.Max(0.0001f, m_Fraction) * width;
                fill.localScale = s;
                // Anchors the fill's left edge at the bar's left edge: width 0.4 at half health
                // gives scale 0.2 and x = -0.2 + 0.1 = -0.1. The small negative z puts it just in
                // front of the backing.
                fill.localPosition = new Vector3(-width * 0.5f + s.x * 0.5f, 0f, -0.001f);
            }
        }

        private void LateUpdate()
        {
            if (billboard)
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    var to = transform.position - cam.transform.position;
                    // Flattening to horizontal keeps the bar upright and stops it from tilting
                    // toward a camera above it.
                    to.y = 0f;
                    // With the camera straight above, the flattened vector is near zero and
                    // LookRotation has no direction, so the last rotation is kept.
                    if (to.sqrMagnitude > 0.0001f)
                    {
                        transform.rotation = Quaternion.LookRotation(to, Vector3.up);
                    }
                }
            }

            if (fillRenderer != null)
            {
                // A property block recolours this renderer without creating a new material
                // instance.
                m_Block ??= new MaterialPropertyBlock();
                var c = Color.Lerp(emptyColor, fullColor, m_Fraction);
                if (m_Bleed > 0.05f)
                {
                    // Above 0.05 HP/s the colour pulses, with a sine at 10 rad/s blending between
                    // 0 and 25% toward white.
                    c = Color.Lerp(c, Color.white, 0.25f * (0.5f + 0.5f * Mathf.Sin(Time.time * 10f)));
                }
                fillRenderer.GetPropertyBlock(m_Block);
                m_Block.SetColor(s_BaseColor, c);
                fillRenderer.SetPropertyBlock(m_Block);
            }
        }
    }
}
