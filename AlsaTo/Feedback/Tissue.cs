using System.Collections.Generic;
using UnityEngine;

namespace AlsaTo.Feedback
{
    // procedural flesh for cut ends: lumpy, flattened blobs textured from a 4x4 atlas of tissue cells,
    // built once per cell and variant and cached.
    public static class Tissue
    {
        const float Inset = 0.04f; // keeps the wet body off the raw seam

        // maps u, v in [0, 1] into a cell of the 4x4 tissue atlas, inset off the cell's edges
        public static UnityEngine.Vector2 UV(TissueCell cell, float u, float v)
        {
            // Cells run left to right, then top to bottom, because atlas v starts at the bottom.
            // Cell 5 is column 1, row 1, so u=0 maps to 0.26 and u=1 maps to 0.49.
            int i = (int)cell;
            return new Vector2(
                i % 4 * 0.25f + 0.25f * Mathf.Lerp(Inset, 0.96f, Mathf.Clamp01(u)),
                (3 - i / 4) * 0.25f + 0.25f * Mathf.Lerp(Inset, 0.96f, Mathf.Clamp01(v)));
        }

        // like `UV`, but coordinates past the cell are mirrored back into it instead of clamped
        public static UnityEngine.Vector2 UVMirrored(TissueCell cell, float u, float v) =>
            UV(cell, Mathf.PingPong(u, 1f), Mathf.PingPong(v, 1f));

        static readonly Dictionary<int, Mesh> s_Blobs = new Dictionary<int, Mesh>();

        // a noise-wobbled, squashed sphere with a pressed-in underside
        public static Mesh Blob(TissueCell cell, int variant)
        {
            // Only the low three bits of the variant count, so variants 0 and 8 share one cached
            // mesh.
            int key = (int)cell * 8 + (variant & 7);
            // A cached mesh that has since been destroyed is rebuilt.
            if (s_Blobs.TryGetValue(key, out var cached) && cached != null) return cached;
            // Seeded from the key alone, so a given cell and variant gives the same shape every
            // time.
            var rng = new System.Random(key * 7919 + 13);
            float seed = (float)rng.NextDouble() * 40f;
            var stretch = new Vector3(Mathf.Lerp(0.34f, 0.5f, (float)rng.NextDouble()),
                Mathf.Lerp(0.22f, 0.36f, (float)rng.NextDouble()), Mathf.Lerp(0.28f, 0.5f, (float)rng.NextDouble()));

            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // There are 10 rows of 13 vertices. The last column repeats the first so the UVs can
            // close the seam.
            const int rings = 9, segs = 12;
            for (int ri = 0; ri <= rings; ri++)
            {
                float v1 = (float)ri / rings;
                float a = v1 * Mathf.PI;
                for (int s = 0; s <= segs; s++)
                {
                    float u = (float)s / segs;
                    float b = u * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b));
                    float n1 = Mathf.PerlinNoise(seed + dir.x * 1.6f + dir.y * 0.7f, seed * 0.5f + dir.z * 1.6f - dir.y * 0.4f);
                    float n2 = Mathf.PerlinNoise(seed * 1.7f + dir.x * 5f, seed + dir.z * 5f + dir.y * 3f);
                    // The radius varies roughly 0.72 to 1.34 times the stretch.
                    var p = Vector3.Scale(dir, stretch) * (0.72f + 0.5f * n1 + 0.12f * n2);
                    float bottom = -stretch.y * 0.35f;
                    // the underside is pressed flat, left slightly uneven rather than a clean shelf
                    if (p.y < bottom) p.y = bottom + (p.y - bottom) * 0.15f + 0.03f * (n2 - 0.5f);
                    v.Add(p);
                    // Texture runs across the cell and back once around. Doubling u makes the seam
                    // at u=1 mirror to 0 and meet u=0 cleanly.
                    uv.Add(UVMirrored(cell, u * 2f, v1));
                }
            }
            for (int ri = 0; ri < rings; ri++)
            for (int s = 0; s < segs; s++)
            {
                // Rows are segs+1 vertices apart because of the repeated seam column.
                int a = ri * (segs + 1) + s, c = a + 1, d = a + segs + 1, e = d + 1;
                tri.Add(a); tri.Add(c); tri.Add(e);
                tri.Add(a); tri.Add(e); tri.Add(d);
            }
            var m = new Mesh { name = $"Tissue_{cell}_{variant}" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            // The mesh is neither saved nor unloaded with a scene, so the cache outlives scene
            // changes.
            m.hideFlags = HideFlags.HideAndDontSave;
            s_Blobs[key] = m;
            return m;
        }
    }
}
