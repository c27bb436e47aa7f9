using System.Collections.Generic;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// The procedural mannequin's meshes, built in the bone's frame: ellipsoids for the head, joints, hands
    /// and feet, lofted segments for the trunk and limbs (cut by a plane when the limb is severed, with a
    /// flesh cap and the bone showing in it) and tapered capsules for the finger bones.
    /// </summary>
    public static class MannequinMesh
    {
        /// <summary>
        /// Vertices round a segment's ring. Each ring stores Sides + 1 of them because the seam
        /// vertex is repeated so U can run from 0 to 1. Pole and Cap find rings by this stride.
        /// </summary>
        const int Sides = 20;
        /// <summary>
        /// Height rows of a segment, so the skin grid has (Rows + 1) * (Sides + 1) vertices: 15 *
        /// 21 = 315.
        /// </summary>
        const int Rows = 14;
        /// <summary>
        /// Sides of the bone stub standing in a cap.
        /// </summary>
        const int BoneSides = 10;

        /// <summary>An ellipsoid of the given radii about center; rings run pole to pole, segments around Y.</summary>
        public static Mesh Ellipsoid(string name, Vector3 center, Vector3 radii, int rings, int segments)
        {
            var b = new Builder(1);
            // There are rings + 1 rows of segments + 1 vertices, with the seam column repeated for
            // UV; rings = 8 and segments = 16 give 153 vertices. Each pole row collapses to one
            // point, so the triangles touching it there have zero area.
            for (int r = 0; r <= rings; r++)
            {
                float a = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float t = 2f * Mathf.PI * s / segments;
                    var dir = new Vector3(Mathf.Sin(a) * Mathf.Cos(t), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(t));
                    // dir / radii is the gradient of the ellipsoid's implicit form at this point,
                    // so the normal stays perpendicular to the surface when the radii differ.
                    b.Add(center + Vector3.Scale(dir, radii),
                        new Vector3(dir.x / radii.x, dir.y / radii.y, dir.z / radii.z).normalized,
                        new Vector2(s / (float)segments, 1f - r / (float)rings));
                }
            }
            b.Grid(0, 0, rings, segments);
            return b.ToMesh(name);
        }

        /// <summary>
        /// A finger bone from its joint (y = 0) to the next (y = length), radius r0 at the joint and r1 at
        /// the far end, both ends rounded.
        /// </summary>
        public static Mesh Capsule(string name, float length, float r0, float r1)
        {
            const int cap = 3, sides = 10;
            var b = new Builder(1);
            // There are 2 * cap + 2 rows. Rows 0..cap run from the lower pole (phi = -pi/2) to the
            // equator at y = 0 with radius r0. Rows cap + 1..2 * cap + 1 run from the equator at y
            // = length with radius r1 to the upper pole. The band between rows cap and cap + 1 is
            // the tapered shaft. With cap = 3 that is 8 rows of 11 vertices.
            for (int r = 0; r <= 2 * cap + 1; r++)
            {
                bool top = r > cap;
                float phi = Mathf.PI * 0.5f * (top ? (r - cap - 1) / (float)cap : r / (float)cap - 1f);
                float radius = top ? r1 : r0;
                float y = (top ? length : 0f) + radius * Mathf.Sin(phi);
                for (int s = 0; s <= sides; s++)
                {
                    float t = 2f * Mathf.PI * s / sides;
                    var n = new Vector3(Mathf.Cos(phi) * Mathf.Cos(t), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Sin(t));
                    b.Add(new Vector3(n.x * radius, y, n.z * radius), n, new Vector2(s / (float)sides, r / (2f * cap + 1f)));
                }
            }
            b.Grid(0, 0, 2 * cap + 1, sides);
            return b.ToMesh(name);
        }

        /// <summary>Outward normal of a profile's surface at height y and angle theta.</summary>
        public static Vector3 SurfaceNormal(SegmentProfile p, float y, float theta)
        {
            // A central difference over 2 * h, clamped into the profile so it turns one-sided at
            // the ends: at y = Y0 it spans Y0..Y0 + 0.002.
            const float h = 0.002f;
            float y0 = Mathf.Max(p.Y0, y - h), y1 = Mathf.Min(p.Y1, y + h);
            p.Sample(y, out float rx, out float rz);
            p.Sample(y0, out float ax, out float az);
            p.Sample(y1, out float bx, out float bz);
            // The floor keeps the slope finite if Y0 equals Y1.
            float dy = Mathf.Max(1e-5f, y1 - y0);
            float drx = (bx - ax) / dy, drz = (bz - az) / dy;
            float c = Mathf.Cos(theta), s = Mathf.Sin(theta);
            // d/dy x d/dtheta of (rx cos, y, rz sin), turned outward.
            return new Vector3(rz * c, -(rz * drx * c * c + rx * drz * s * s), rx * s).normalized;
        }

        /// <summary>
        /// A lofted segment. With a cut it keeps one side of the plane (the distal piece or the stump) and
        /// closes it with a flesh cap and the bone's end; submeshes are then [skin, flesh cap, bone].
        /// boneFrac is the bone's radius as a fraction of the cut cross-section.
        /// </summary>
        public static Mesh Segment(string name, SegmentProfile p, CutPlane cut, bool keepDistal, float boneFrac)
        {
            var b = new Builder(cut != null ? 3 : 1);
            // lo and hi bound the kept span of each surface column; without a cut every column
            // spans the whole profile.
            float y0 = p.Y0, y1 = p.Y1;
            var lo = new float[Sides + 1];
            var hi = new float[Sides + 1];
            for (int i = 0; i <= Sides; i++)
            {
                lo[i] = y0;
                hi[i] = y1;
                if (cut == null) continue;
                float theta = 2f * Mathf.PI * i / Sides;
                float s0 = cut.Side(p.Point(y0, theta)), s1 = cut.Side(p.Point(y1, theta));
                // A point on the plane counts as kept for either side, so a column that only
                // touches it is not trimmed.
                bool k0 = keepDistal ? s0 >= 0f : s0 <= 0f, k1 = keepDistal ? s1 >= 0f : s1 <= 0f;
                if (k0 && k1) continue;
                // The plane crosses this line of the surface (or misses it, and nothing of it is kept).
                float yc = k0 == k1 ? (Mathf.Abs(s0) < Mathf.Abs(s1) ? y0 : y1) : Crossing(p, cut, theta, y0, y1, s0);
                // If only the first end is kept, the column is trimmed down to the crossing; if
                // only the second, it is trimmed up. If neither is kept, it collapses to one point
                // and its quads have zero height.
                if (k0) hi[i] = yc;
                else if (k1) lo[i] = yc;
                else lo[i] = hi[i] = yc;
            }

            for (int r = 0; r <= Rows; r++)
                for (int i = 0; i <= Sides; i++)
                {
                    float theta = 2f * Mathf.PI * i / Sides;
                    // Every column keeps all Rows + 1 rows spread over its kept span, so the
                    // grid's topology never changes, only its heights.
                    float y = Mathf.Lerp(lo[i], hi[i], r / (float)Rows);
                    // V is measured against the full profile, not the kept span, so the skin
                    // texture stays put on a cut piece.
                    b.Add(p.Point(y, theta), SurfaceNormal(p, y, theta), new Vector2(i / (float)Sides, (y - y0) / Mathf.Max(1e-4f, y1 - y0)));
                }
            // The skin grid starts at vertex 0; Pole and Cap find rings at row * (Sides + 1) and
            // depend on that.
            b.Grid(0, 0, Rows, Sides);
            // A closed end is domed only when no column was moved off it; an end the cut reaches
            // is left to the cap.
            if (p.ClosedBottom && System.Array.TrueForAll(lo, y => y <= y0)) Pole(b, p, 0, y0, -1f);
            if (p.ClosedTop && System.Array.TrueForAll(hi, y => y >= y1)) Pole(b, p, Rows * (Sides + 1), y1, 1f);
            // The distal piece's cut edge is row 0 and the stump's is row Rows, which holds when
            // the plane's positive side lies toward Y1. The cap faces away from the kept side. It
            // must run after the grid, whose vertices it reads.
            if (cut != null) Cap(b, cut, keepDistal ? -cut.normal : cut.normal, keepDistal ? 0 : Rows, boneFrac);
            return b.ToMesh(name);
        }

        // Height along the surface line at theta where it meets the plane; s0 is the side at y0.
        static float Crossing(SegmentProfile p, CutPlane cut, float theta, float y0, float y1, float s0)
        {
            // Bisection; the two ends must lie on opposite sides. 24 halvings shrink the interval
            // about 1.7e7 times, so a span of 0.3 ends within about 2e-8.
            for (int k = 0; k < 24; k++)
            {
                float m = 0.5f * (y0 + y1);
                float s = cut.Side(p.Point(m, theta));
                // A side of exactly zero is grouped with the negative side.
                if ((s > 0f) == (s0 > 0f)) { y0 = m; s0 = s; }
                else y1 = m;
            }
            return 0.5f * (y0 + y1);
        }

        // A shallow dome closing the ring that starts at vertex `ring`.
        static void Pole(Builder b, SegmentProfile p, int ring, float y, float dir)
        {
            p.Sample(y, out float rx, out float rz);
            // The apex rises 0.3 of the smaller half-width past the end: 0.015 for a half-width of
            // 0.05.
            int pole = b.Add(new Vector3(0f, y + dir * 0.3f * Mathf.Min(rx, rz), 0f), new Vector3(0f, dir, 0f), new Vector2(0.5f, dir > 0f ? 1f : 0f));
            // There are Sides triangles, not Sides + 1, because the seam vertex repeats the first.
            for (int i = 0; i < Sides; i++) b.Tri(0, ring + i, ring + i + 1, pole, new Vector3(0f, dir, 0f));
        }

        // The flesh cap over the cut (submesh 1) and the bone standing a little out of it (submesh 2).
        static void Cap(Builder b, CutPlane cut, Vector3 outward, int row, float boneFrac)
        {
            var ring = new Vector3[Sides];
            var center = Vector3.zero;
            for (int i = 0; i < Sides; i++)
            {
                // Only the first Sides vertices of the row are taken; the repeated seam vertex
                // would count one point twice in the centre.
                ring[i] = b.pos[row * (Sides + 1) + i];
                center += ring[i];
            }
            center /= Sides;
            // Moves the averaged centre onto the plane.
            center -= cut.normal * cut.Side(center);
            float radius = 0f;
            foreach (var q in ring) radius += (q - center).magnitude / Sides;
            // Keeps Flat from dividing by zero when the ring has shrunk to a point.
            radius = Mathf.Max(1e-3f, radius);
            // A helper axis far from outward, so the cross product never vanishes.
            var u = Vector3.Cross(outward, Mathf.Abs(outward.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var v = Vector3.Cross(outward, u);
            // Maps the disc of the average radius onto UV 0..1, centred on (0.5, 0.5).
            Vector2 Flat(Vector3 q) => new Vector2(0.5f + 0.5f * Vector3.Dot(q - center, u) / radius, 0.5f + 0.5f * Vector3.Dot(q - center, v) / radius);

            // The cap gets its own copies of the rim vertices so they carry the cap's normal and
            // planar UVs instead of the skin's.
            int c = b.Add(center, outward, new Vector2(0.5f, 0.5f));
            int first = b.pos.Count;
            foreach (var q in ring) b.Add(q, outward, Flat(q));
            for (int i = 0; i < Sides; i++) b.Tri(1, c, first + i, first + (i + 1) % Sides, outward);

            // The bone: a short stub of its cross-section, lifted off the cap so the two don't fight.
            float br = radius * boneFrac, stub = br * 0.35f;
            // A ring radius of 0.04 with boneFrac 0.25 gives a bone of radius 0.01 and a stub
            // 0.0035 high.
            int baseRing = b.pos.Count;
            for (int i = 0; i < BoneSides; i++)
            {
                float a = 2f * Mathf.PI * i / BoneSides;
                var radial = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                var q = center + radial * br;
                // Vertices go in pairs, base then top, and the index arithmetic below relies on
                // that.
                b.Add(q + outward * 0.0005f, radial, Flat(q));
                b.Add(q + outward * stub, radial, Flat(q));
            }
            for (int i = 0; i < BoneSides; i++)
            {
                int j = (i + 1) % BoneSides;
                // a0 and b0 are the bases and a1 and b1 the tops of neighbouring pairs.
                int a0 = baseRing + 2 * i, a1 = a0 + 1, b0 = baseRing + 2 * j, b1 = b0 + 1;
                var radial = b.nrm[a0];
                b.Tri(2, a0, b0, b1, radial);
                b.Tri(2, a0, b1, a1, radial);
            }
            int top = b.Add(center + outward * stub, outward, new Vector2(0.5f, 0.5f));
            int topRing = b.pos.Count;
            // The top ring repeats the side's top vertices so the end face gets a flat normal of
            // its own.
            for (int i = 0; i < BoneSides; i++) b.Add(b.pos[baseRing + 2 * i + 1], outward, b.uv[baseRing + 2 * i + 1]);
            for (int i = 0; i < BoneSides; i++) b.Tri(2, top, topRing + i, topRing + (i + 1) % BoneSides, outward);
        }

        /// <summary>
        /// Collects vertices and per-submesh triangle lists for one mesh.
        /// </summary>
        sealed class Builder
        {
            public readonly List<Vector3> pos = new List<Vector3>();
            public readonly List<Vector3> nrm = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int>[] m_Tris;

            public Builder(int subs)
            {
                m_Tris = new List<int>[subs];
                for (int s = 0; s < subs; s++) m_Tris[s] = new List<int>();
            }

            public int Add(Vector3 p, Vector3 n, Vector2 t)
            {
                pos.Add(p); nrm.Add(n); uv.Add(t);
                return pos.Count - 1;
            }

            // Wound so that the face looks along `outward`.
            public void Tri(int sub, int a, int b, int c, Vector3 outward)
            {
                var t = m_Tris[sub];
                // A zero-area triangle gives a zero product and keeps the given order.
                if (Vector3.Dot(Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]), outward) >= 0f) { t.Add(a); t.Add(b); t.Add(c); }
                else { t.Add(a); t.Add(c); t.Add(b); }
            }

            // Quads between `rows + 1` rows of `cols + 1` vertices starting at `first`, facing along the vertex normals.
            public void Grid(int sub, int first, int rows, int cols)
            {
                for (int r = 0; r < rows; r++)
                    for (int i = 0; i < cols; i++)
                    {
                        // a and c are neighbours on row r; d and e are the same columns on row r +
                        // 1.
                        int a = first + r * (cols + 1) + i, c = a + 1, d = a + cols + 1, e = d + 1;
                        // The normals at the two diagonal corners decide the facing of both
                        // triangles.
                        var n = nrm[a] + nrm[e];
                        Tri(sub, a, c, e, n);
                        Tri(sub, a, e, d, n);
                    }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(pos);
                mesh.SetNormals(nrm);
                mesh.SetUVs(0, uv);
                // The submesh count has to be set before triangles go into each submesh. The mesh
                // keeps Unity's default 16-bit index format.
                mesh.subMeshCount = m_Tris.Length;
                for (int s = 0; s < m_Tris.Length; s++) mesh.SetTriangles(m_Tris[s], s);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
