using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// The single definition of the blade's silhouette and section, so everything that needs to
    /// know where the metal is takes it from one place.
    /// </summary>
    public static class BladeShape
    {
        /// <summary>The tip point on the blade's own axis.</summary>
        public static float PointY(SwordDefinition d)
        {
            // Extends half the width past TipY, so with bladeWidth 0.04 the point sits 0.02 above
            // TipY.
            return d.TipY + d.bladeWidth * 0.5f;
        }

        /// <summary>Half-width at height <paramref name="y"/>, in metres.</summary>
        public static float Width(SwordDefinition d, float y)
        {
            // Below the shoulder, 0.1 under TipY, the edge narrows linearly to 84% of bladeWidth;
            // above it, it closes to zero at PointY.
            float shoulder = d.TipY - 0.1f;
            if (y <= shoulder)
            {
                float belly = (y - d.bladeStartY) / Mathf.Max(1e-4f, shoulder - d.bladeStartY);
                return d.bladeWidth * (1f - 0.16f * belly);
            }
            float t = Mathf.Min(1f, (y - shoulder) / Mathf.Max(1e-4f, PointY(d) - shoulder));
            // At t = 0 this equals the shoulder's 84%, so both parts meet. The Max stops a float
            // cosine just below zero near π/2 from making Pow return NaN.
            return d.bladeWidth * 0.84f * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(t * Mathf.PI * 0.5f)), 0.8f);
        }

        /// <summary>
        /// Half-thickness over the flat faces, at fraction <paramref name="u"/> across the edge.
        /// </summary>
        public static float HalfThickness(SwordDefinition d, float u, float y)
        {
            float origin = Mathf.Clamp01((y - d.bladeStartY) / Mathf.Max(1e-4f, PointY(d) - d.bladeStartY));
            float belly = d.bladeThickness * 0.5f * (1f - 0.45f * origin);

            // Crown the faces so they read as a forged blade under a single lit material.
            float a = Mathf.Abs(u);
            float crown = a <= 0.35f ? 1f : 1f - (a - 0.35f) / 0.65f * 0.88f;

            // A fuller along the middle of the lower blade, normalised to the blade length.
            float r = (y - d.bladeStartY) / Mathf.Max(1e-4f, d.bladeLength);
            // The fuller fades in from 2% to 8% of bladeLength, holds to 52% and is gone by 60%.
            float spine = Mathf.Clamp01((r - 0.02f) / 0.06f) * Mathf.Clamp01((0.6f - r) / 0.08f);
            if (a < 0.25f && spine > 0f)
            {
                crown *= 1f - 0.45f * spine * (1f - (a / 0.25f) * (a / 0.25f));
            }
            return belly * crown;
        }
    }
}
