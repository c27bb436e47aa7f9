/*
 * Builds a shield's render mesh and its collision mesh from one ShieldDefinition. Visual adds
 * vertices and triangles into a private Builder. Each triangle is assigned to one of two
 * submeshes: the domed front plate and the flat back fan go in submesh 0; the rim wedge, boss,
 * central bar and two braces go in submesh 1. Builder.Tri orders each triangle's winding from an
 * outward hint vector, so the sweeps can list quad corners in any order. Collider is independent
 * of the Builder and returns a single flat disc sized from the same radius and thickness.
 */
using System.Collections.Generic;
using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// Procedural shield meshes: a two-submesh visual (domed plate, rim wedge, back face,
    /// boss and bars) and a simple convex disc used as the collider.
    /// </summary>
    public static class ShieldMesh
    {
        /// <summary>
        /// Angular segments for every swept ring in Visual; the ring arrays are sized 41, which is
        /// Sides + 1, because column Sides repeats the angle-0 position to close the loop.
        /// </summary>
        private const int Sides = 40;
        private const float Dome = 0.012f;

        /// <summary>
        /// Point at radius r and angle th, measured from +x in the XY plane, at depth z.
        /// </summary>
        private static Vector3 Ring(float r, float th, float z) => new(r * Mathf.Cos(th), r * Mathf.Sin(th), z);
        /// <summary>
        /// The front surface bulges forward by Dome times (1 - (r/R)²), clamped so it reaches zero
        /// at the outer radius. For example, r = R/2 adds 0.012 × 0.75 = 0.009 on top of the flat
        /// front face.
        /// </summary>
        private static float FrontZ(ShieldDefinition d, float r) =>
            d.plateOffset + d.HalfThickness + Dome * (1f - Mathf.Clamp01(r / d.radius) * Mathf.Clamp01(r / d.radius));

        /// <summary>Domed plate and back fan (submesh 0), plus rim wedge, boss, central bar and
        /// two side braces (submesh 1).</summary>
        public static Mesh Visual(ShieldDefinition d)
        {
            var b = new Builder(d.radius);
            float L = d.radius, rIn = L - d.rimWidth, rBoss = d.bossRadius;
            float zBack = d.plateOffset - d.HalfThickness;
            int[,] front = new int[7, 41];
            for (int i = 0; i <= 6; i++)
            {
                // Seven rings spaced evenly from the boss edge out to the inner rim edge, giving
                // six bands of quads.
                float r = Mathf.Lerp(rBoss, rIn, i / 6f);
                for (int k = 0; k <= Sides; k++)
                {
                    float th = k / (float)Sides * Mathf.PI * 2f;
                    // The derivative of FrontZ with respect to r, -2·Dome·r/R². The surface normal
                    // of z = f(r) is (-f′cosθ, -f′sinθ, 1), which gives the smooth dome shading.
                    float slope = -2f * Dome * r / (L * L);
                    var nrm = new Vector3(-slope * Mathf.Cos(th), -slope * Mathf.Sin(th), 1f);
                    front[i, k] = b.Add(Ring(r, th, FrontZ(d, r)), nrm);
                }
            }
            // Front plate quads use +z as the outward hint, so every plate triangle faces forward.
            for (int i = 0; i < 6; i++)
                for (int k = 0; k < Sides; k++)
                    b.Quad(0, front[i, k], front[i + 1, k], front[i + 1, k + 1], front[i, k + 1], Vector3.forward);
            // rim wedge section: inside lip -> crown -> back, swept around the rim
            float bZ = FrontZ(d, rIn) + 0.004f, tZ = FrontZ(d, L) + 0.004f * 0.5f;
            // Rim cross-section as (radius, depth, normal) triples, where the normal's x is its
            // radial part. It runs from the plate's inner edge over the crown to the back. Its
            // last radius, rIn + 0.3·rimWidth, is the radius the back fan uses.
            var sec = new[]
            {
                (rIn, bZ - 0.004f, new Vector3(0f, 0f, 1f)),          // inside lip edge
                (rIn + d.rimWidth * 0.15f, bZ, new Vector3(0f, 0f, 1f)), // lip top
                (L, tZ, new Vector3(1f, 0f, 0.6f)),                    // crown
                (L + 0.003f, (tZ + zBack) * 0.5f, new Vector3(1f, 0f, 0f)),
                (L, zBack - 0.002f, new Vector3(1f, 0f, -0.6f)),       // back outside corner
                (rIn + d.rimWidth * 0.3f, zBack - 0.002f, new Vector3(0f, 0f, -1f)),
            };
            // Length of the small radial vector added to the winding hint for each wedge quad.
            const float wedgeInset = 0.01f;
            var wr = new int[sec.Length, 41];
            for (int j = 0; j < sec.Length; j++)
                for (int k = 0; k <= Sides; k++)
                {
                    float th = k / (float)Sides * Mathf.PI * 2f;
                    var (r, z, nm) = sec[j];
                    // Turns the section normal's radial component to the sweep angle and keeps its
                    // z as it is.
                    var nn = new Vector3(nm.x * Mathf.Cos(th), nm.x * Mathf.Sin(th), nm.z);
                    wr[j, k] = b.Add(Ring(r, th, z), nn);
                }
            for (int j = 0; j < sec.Length - 1; j++)
                for (int k = 0; k < Sides; k++)
                {
                    // Angle at the middle of the quad, so the radial nudge points away from the
                    // centre across the whole face.
                    float half = (k + 0.5f) / Sides * Mathf.PI * 2f;
                    // outward direction used for winding: averaged section normal, nudged radially
                    Vector3 n = (b.n[wr[j, k]] + b.n[wr[j + 1, k]]).normalized
                              + Ring(wedgeInset, half, 0f);
                    b.Quad(1, wr[j, k], wr[j + 1, k], wr[j + 1, k + 1], wr[j, k + 1], n);
                }
            // back: flat fan from the center out to the wedge root
            int rimC = b.Add(new Vector3(0f, 0f, zBack), Vector3.back);
            var rimR = new int[41];
            // Back ring at the wedge root radius, all at zBack, so the fan closes the back of the
            // plate out to the rim.
            for (int k = 0; k <= Sides; k++) rimR[k] = b.Add(Ring(rIn + d.rimWidth * 0.3f, k / (float)Sides * Mathf.PI * 2f, zBack), Vector3.back);
            for (int k = 0; k < Sides; k++) b.Tri(0, rimC, rimR[k], rimR[k + 1], Vector3.back);
            // boss: a quarter-ellipse cap swept as rings from the plate's front face
            float zFront = FrontZ(d, rBoss);
            const int lat = 7;
            var ring = new int[lat + 1, 41];
            for (int j = 0; j <= lat; j++)
            {
                float phi = j / (float)lat * Mathf.PI * 0.5f;
                // Quarter-ellipse profile: phi = 0 sits on the plate front at the full boss
                // radius, and phi = π/2 is the tip at bossHeight. The +0.002 keeps the top ring at
                // a tiny nonzero radius instead of collapsing to a point.
                float r = rBoss * Mathf.Cos(phi) + 0.002f;
                float z = zFront + d.bossHeight * Mathf.Sin(phi);
                for (int k = 0; k <= Sides; k++)
                {
                    float th = k / (float)Sides * Mathf.PI * 2f;
                    // Ellipse gradient (cosφ/a, sinφ/b). The Max guard avoids division by zero
                    // when bossHeight is zero.
                    var nn = new Vector3(Mathf.Cos(phi) * Mathf.Cos(th) / rBoss, Mathf.Cos(phi) * Mathf.Sin(th) / rBoss,
                                         Mathf.Sin(phi) / Mathf.Max(0.01f, d.bossHeight));
                    ring[j, k] = b.Add(Ring(r, th, z), nn);
                }
            }
            for (int j = 0; j < lat; j++)
                for (int k = 0; k < Sides; k++)
                    b.Quad(1, ring[j, k], ring[j + 1, k], ring[j + 1, k + 1], ring[j, k + 1], Vector3.forward);
            // Bar centred on the origin, 0.15 tall, in the weapon's local frame.
            Box(b, 1, new Vector3(0f, 0f, 0f), new Vector3(0.024f, 0.15f, 0.022f)); // central bar
            // side braces
            Box(b, 1, new Vector3(0f, 0.065f, zBack * 0.5f), new Vector3(0.022f, 0.02f, Mathf.Abs(zBack) + 0.022f));
            Box(b, 1, new Vector3(0f, -0.065f, zBack * 0.5f), new Vector3(0.022f, 0.02f, Mathf.Abs(zBack) + 0.022f));
            return b.ToMesh("ShieldVisual");
        }

        /// <summary>
        /// Axis-aligned box made of six faces with four vertices each, so every face has its own
        /// flat normal: 24 vertices in total.
        /// </summary>
        private static void Box(Builder b, int sub, Vector3 c, Vector3 size)
        {
            var h = size * 0.5f;
            Vector3[] ax = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 nrm = ax[a] * s, u = ax[(a + 1) % 3], w = ax[(a + 2) % 3];
                    Vector3 o = c + Vector3.Scale(nrm, h);
                    // Half-extent of the box along the face's two in-plane axes.
                    float hu = Vector3.Dot(Vector3.Scale(u, h), u), hw = Vector3.Dot(Vector3.Scale(w, h), w);
                    int p0 = b.Add(o - u * hu - w * hw, nrm), p1 = b.Add(o + u * hu - w * hw, nrm);
                    int p2 = b.Add(o + u * hu + w * hw, nrm), p3 = b.Add(o - u * hu + w * hw, nrm);
                    b.Quad(sub, p0, p1, p2, p3, nrm);
                }
        }

        /// <summary>Simple full-circle collision: a plate disc.</summary>
        public static Mesh Collider(ShieldDefinition d, int sides = 24)
        {
            // Vertices alternate between the front ring (even index) and the back ring (odd index)
            // at each angle, and the side-wall and cap indices depend on that order.
            var verts = new List<Vector3>(sides * 2);
            var tris = new List<int>(sides * 12);
            // The front sits 0.006 ahead of the flat front face, so the collider takes in part of
            // the visual dome.
            float front = d.plateOffset + d.HalfThickness + 0.006f;
            float back = d.plateOffset - d.HalfThickness;
            for (int i = 0; i < sides; i++)
            {
                float th = i / (float)sides * Mathf.PI * 2f;
                verts.Add(Ring(d.radius, th, front));
                verts.Add(Ring(d.radius, th, back));
            }
            for (int i = 0; i < sides; i++)
            {
                // The wrap to (i+1) % sides joins the last side back to the first.
                int f0 = i * 2, b0 = f0 + 1, f1 = ((i + 1) % sides) * 2, b1 = f1 + 1;
                tris.AddRange(new[] { f0, f1, b0, b0, f1, b1 });
                // Fans from vertex 0 (front) and vertex 1 (back) skip the first and last steps,
                // giving sides − 2 triangles per cap. This needs sides ≥ 3. The back cap's order
                // is reversed so it faces the other way.
                if (i > 0 && i < sides - 1) // front and back fan caps
                {
                    tris.AddRange(new[] { 0, (i + 1) * 2, i * 2 });
                    tris.AddRange(new[] { 1, i * 2 + 1, (i + 1) * 2 + 1 });
                }
            }
            var mesh = new Mesh { name = "ShieldCollider" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private sealed class Builder
        {
            /// <summary>
            /// Parallel vertex, normal and UV lists. Add returns an index into them, and the two
            /// triangle lists in tris are the two submeshes.
            /// </summary>
            public readonly List<Vector3> v = new(2048), n = new(2048);
            public readonly List<Vector2> uv = new(2048);
            public readonly List<int>[] tris = { new(4096), new(2048) };
            private float m_R;
            public Builder(float radius) { m_R = radius; }
            public int Add(Vector3 p, Vector3 normal)
            {
                v.Add(p);
                n.Add(normal.normalized);
                // Planar projection across the shield diameter: x = -R maps to u = 0 and x = R
                // maps to u = 1.
                uv.Add(new Vector2(p.x / (2f * m_R) + 0.5f, p.y / (2f * m_R) + 0.5f));
                return v.Count - 1;
            }
            public void Quad(int sub, int a, int b, int c, int d, Vector3 outward)
            {
                Tri(sub, a, b, c, outward); Tri(sub, a, c, d, outward);
            }
            public void Tri(int sub, int a, int b, int c, Vector3 outward)
            {
                // Swaps b and c when the triangle's cross product points against outward, so the
                // winding always agrees with the hint.
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0f) { (b, c) = (c, b); }
                tris[sub].Add(a); tris[sub].Add(b); tris[sub].Add(c);
            }
            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv);
                mesh.subMeshCount = 2;
                // Bounds are skipped for each submesh and computed once after both are set.
                mesh.SetTriangles(tris[0], 0, false);
                mesh.SetTriangles(tris[1], 1, false);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
