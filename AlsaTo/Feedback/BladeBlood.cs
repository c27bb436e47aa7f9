using AlsaTo.Body;
using AlsaTo.Config;
using AlsaTo.Weapons;
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// The blood on a blade: a film over both faces, coated row by row along the blade. Fresh blood is wet and
    /// flies off a hard swing; it dries dark over <see cref="GoreConfig.bladeDryTime"/> and wears away over
    /// <see cref="GoreConfig.bladeFadeTime"/>. The film's vertex colour carries it: red the wetness, alpha the coat.
    /// </summary>
    public sealed class BladeBlood : MonoBehaviour
    {
        /// <summary>
        /// 24 segments give 25 rows, at fractions 0, 1/24, up to 1 along the blade.
        /// </summary>
        const int Segments = 24;

        [Tooltip("The blade the film lies on. Null = GameConfig.sword.")]
        public SwordDefinition definition;

        SwordDefinition m_Def;
        Mesh m_Film;
        MeshRenderer m_Renderer;
        Color32[] m_Colors;
        readonly float[] m_Coat = new float[Segments + 1];
        readonly float[] m_Wet = new float[Segments + 1];
        Vector3 m_LastTip;
        bool m_Any;

        /// <summary>Blood over the blade from one fraction of its length to another (0 the base, 1 the point).</summary>
        public void AddCoat(float from, float to, float strength)
        {
            // The film is built on first use. Without the wound material or a sword definition,
            // the coat is dropped.
            if (!Film()) return;
            for (int r = 0; r <= Segments; r++)
            {
                float along = r / (float)Segments;
                // Rows outside [from, to] are untouched. A range narrower than one row step can
                // catch no row, and a bound past 1 simply includes the point row.
                if (along < from || along > to) continue;
                m_Coat[r] = Mathf.Min(1f, m_Coat[r] + Mathf.Clamp01(strength));
                m_Wet[r] = 1f;
                m_Any = true;
            }
            // Resetting the tip here keeps a stale tip from showing as one huge velocity spike on
            // the next Update.
            m_LastTip = Tip();
            Paint();
        }

        bool Film()
        {
            if (m_Film != null) return true;
            var mat = GoreFX.WoundMaterial;
            var cfg = GameConfig.Instance;
            m_Def = definition != null ? definition : cfg != null ? cfg.sword : null;
            if (mat == null || m_Def == null) return false;
            m_Film = GoreMesh.BladeFilm(m_Def, Segments);
            // Two sides × 25 rows × the film's columns. This must match the vertex layout Paint
            // writes to.
            m_Colors = new Color32[2 * (Segments + 1) * GoreMesh.BladeFilmColumns.Length];
            var go = new GameObject("BladeFilm") { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m_Film;
            m_Renderer = go.AddComponent<MeshRenderer>();
            m_Renderer.sharedMaterial = mat;
            return true;
        }

        Vector3 Tip() => transform.TransformPoint(new Vector3(0f, m_Def.TipY, 0f));

        void Update()
        {
            if (!m_Any || m_Film == null) return;
            var cfg = GoreFX.Config;
            float dt = Time.deltaTime;
            if (cfg == null || dt <= 0f) return;

            var tip = Tip();
            var velocity = (tip - m_LastTip) / dt;
            m_LastTip = tip;
            // With castOffSpeed 4, a tip speed of 6 gives (6 - 4) / 4 = 0.5, and 8 or more gives
            // 1. Below 4 nothing flies. The 0.1 floor keeps a zero setting from dividing by zero.
            float fling = Mathf.Clamp01((velocity.magnitude - cfg.castOffSpeed) / Mathf.Max(0.1f, cfg.castOffSpeed));

            m_Any = false;
            float y0 = m_Def.bladeStartY, y1 = BladeShape.PointY(m_Def);
            for (int r = 0; r <= Segments; r++)
            {
                if (m_Coat[r] <= 0f) continue;
                float along = r / (float)Segments;
                // Wet blood flies off a fast swing, more of it toward the point.
                float off = m_Coat[r] * m_Wet[r] * fling * along * dt * 3f;
                if (off > 0f && Random.value < off * 40f)
                    GoreFX.Drop(transform.TransformPoint(new Vector3(0f, Mathf.Lerp(y0, y1, along), 0f)),
                        velocity * (along * Random.Range(0.7f, 1f)) + Random.insideUnitSphere * 0.4f,
                        Random.Range(cfg.dropSize.x, cfg.dropSize.y), Random.Range(0.8f, 1.4f));
                // A full coat wears off linearly over bladeFadeTime seconds. Settings under 1 s
                // are treated as 1 s.
                m_Coat[r] = Mathf.Max(0f, m_Coat[r] - off - dt / Mathf.Max(1f, cfg.bladeFadeTime));
                m_Wet[r] = Mathf.Max(0f, m_Wet[r] - dt / Mathf.Max(1f, cfg.bladeDryTime));
                // Once every row is bare, m_Any stays false, Update stops early and Paint hides
                // the renderer.
                m_Any |= m_Coat[r] > 0f;
            }
            Paint();
        }

        // Writes the coat into the film: rows of BladeFilmColumns vertices, one side after the other.
        void Paint()
        {
            int cols = GoreMesh.BladeFilmColumns.Length, each = (Segments + 1) * cols;
            for (int side = 0; side < 2; side++)
                for (int r = 0; r <= Segments; r++)
                {
                    // Each 0–1 value is truncated to a byte, so 0.5 becomes 127.
                    var c = new Color32((byte)(m_Wet[r] * 255f), 0, 0, (byte)(m_Coat[r] * 255f));
                    for (int k = 0; k < cols; k++) m_Colors[side * each + r * cols + k] = c;
                }
            m_Film.SetColors(m_Colors);
            m_Renderer.enabled = m_Any;
        }

        void OnDestroy()
        {
            if (m_Film != null) Destroy(m_Film);
        }
    }
}
