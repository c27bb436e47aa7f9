/*
 * Builds thin grid meshes that sit just above a surface: patches wrapped over a profiled body
 * segment, patches wrapped over an ellipsoid, flat patches, and a two-sided film hugging a sword
 * blade. The three patch builders each fill a row-major (nu+1)×(nv+1) vertex grid, with u running
 * 0..1 along a requested direction and v running −1..1 across it, then hand it to Build for
 * triangulation. BladeFilm triangulates its own two layers. Every position is in the caller's
 * local space and is pushed off the surface along its normal by Lift, or by twice Lift for flat
 * patches.
 */
using System.Collections.Generic;
using AlsaTo.Config;
using AlsaTo.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlsaTo.Body {
    public static class GoreMesh {
        // Offset along the surface normal that lifts a wound patch off the skin.
        public const float Lift = 0.0015f;

        // Grid laid over a segment profile's surface around centerL: u runs along alongL,
        // v across it.
        public static Mesh SegmentPatch(SegmentProfile p, Vector3 centerL, Vector3 alongL, float length, float width, int nu = 18, int nv = 8) {
            // The centre height is clamped into the profile's Y0..Y1 span before anything is
            // sampled.
            float cy = Mathf.Clamp(centerL.y, p.Y0, p.Y1);
            p.Sample(cy, out float rx, out float rz);
            // The angle is measured on the ellipse with radii rx, rz taken at that height, so (rx,
            // cy, 0) gives theta 0 and (0, cy, rz) gives pi/2; the 1e-4 floor avoids dividing by a
            // zero radius.
            float cTheta = Mathf.Atan2(centerL.z / Mathf.Max(rz, 1e-4f), centerL.x / Mathf.Max(rx, 1e-4f));
            var cN = MannequinMesh.SurfaceNormal(p, cy, cTheta);
            // Tangent of the surface at the centre, from the profile itself.
            var eY = (p.Point(cy + 0.002f, cTheta) - p.Point(cy - 0.002f, cTheta)) / 0.004f;
            // eT is a derivative per radian, so its length is the arc length one radian covers at
            // this height; thetaScale converts metres along the ring back into radians, floored at
            // 1e-3 for a vanishing radius.
            var eT = (p.Point(cy, cTheta + 0.01f) - p.Point(cy, cTheta - 0.01f)) / 0.02f;
            float thetaScale = Mathf.Max(1e-3f, eT.magnitude);
            // The requested direction is flattened into the tangent plane; if it points along the
            // normal, the angular tangent eT is used instead.
            var tH = Vector3.ProjectOnPlane(alongL, cN);
            if (tH.sqrMagnitude < 1e-8f) tH = eT;
            tH.Normalize();
            var tV = Vector3.Cross(cN, tH).normalized;
            // hY, hT and vY, vT give how far one metre along tH or tV moves in height and in arc
            // length; the grid steps in these profile coordinates rather than in 3D, so each
            // vertex lands on the profile itself.
            AlongAcrossCoords(eY, eT / thetaScale, tH, out float hY, out float hT);
            AlongAcrossCoords(eY, eT / thetaScale, tV, out float vY, out float vT);

            var v = new Vector3[(nu + 1) * (nv + 1)];
            var n = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) {
                // With the defaults this is 19 × 9 = 171 vertices, and vertex k = j·(nu+1)+i.
                float fu = i / (float)nu, fv = j / (float)nv * 2f - 1f;
                float du = (fu - 0.5f) * length, dv = fv * width * 0.5f;
                // Height is clamped per vertex too, so a patch reaching past the segment's end
                // bunches up at the boundary ring instead of leaving the profile.
                float y = Mathf.Clamp(cy + du * hY + dv * vY, p.Y0, p.Y1);
                // Arc length becomes radians here; e.g. a 0.02 m step with thetaScale 0.1 turns
                // theta by 0.2.
                float theta = cTheta + (du * hT + dv * vT) / thetaScale;
                var nrm = MannequinMesh.SurfaceNormal(p, y, theta);
                int k = j * (nu + 1) + i;
                v[k] = p.Point(y, theta) + nrm * Lift;
                n[k] = nrm;
                uv[k] = new Vector2(fu, fv);
            }
            return Build("WoundPatch", v, n, uv, nu, nv);
        }

        // Patch laid over an axis-aligned ellipsoid in local space.
        public static Mesh EllipsoidPatch(Vector3 c, Vector3 radii, Vector3 centerL, Vector3 alongL, float length, float width, int nu = 14, int nv = 8) {
            // The centre is first moved onto the ellipsoid and a flat tangent frame is built
            // there; each grid point is laid out in that plane and pushed back onto the surface by
            // OnEllipsoid, so the patch wraps.
            var cP = OnEllipsoid(c, radii, centerL, out var cN);
            var tH = Vector3.ProjectOnPlane(alongL, cN);
            // Fallbacks when the along direction is parallel to the normal: cross with up first,
            // then with right when the normal itself is vertical.
            if (tH.sqrMagnitude < 1e-8f) tH = Vector3.Cross(cN, Vector3.up);
            if (tH.sqrMagnitude < 1e-8f) tH = Vector3.Cross(cN, Vector3.right);
            tH.Normalize();
            var tV = Vector3.Cross(cN, tH).normalized;
            var v = new Vector3[(nu + 1) * (nv + 1)];
            var n = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) {
                float fu = i / (float)nu, fv = j / (float)nv * 2f - 1f;
                var probe = cP + tH * ((fu - 0.5f) * length) + tV * (fv * width * 0.5f);
                var p = OnEllipsoid(c, radii, probe, out var nrm);
                int k = j * (nu + 1) + i;
                v[k] = p + nrm * Lift;
                n[k] = nrm;
                uv[k] = new Vector2(fu, fv);
            }
            return Build("WoundPatch", v, n, uv, nu, nv);
        }

        // Flat patch facing along `normalL`. u runs along `alongL`, v across it.
        public static Mesh FlatPatch(Vector3 centerL, Vector3 normalL, Vector3 alongL, float length, float width) {
            // A zero normal falls back to up; the grid is a fixed 5 × 3 vertices, all sharing the
            // one normal.
            var n0 = normalL.sqrMagnitude > 1e-8f ? normalL.normalized : Vector3.up;
            var tH = Vector3.ProjectOnPlane(alongL, n0);
            if (tH.sqrMagnitude < 1e-8f) tH = Vector3.Cross(n0, Vector3.up);
            if (tH.sqrMagnitude < 1e-8f) tH = Vector3.Cross(n0, Vector3.right);
            tH.Normalize();
            var tV = Vector3.Cross(n0, tH);
            const int nu = 4, nv = 2;
            var v = new Vector3[(nu + 1) * (nv + 1)];
            var n = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) {
                float fu = i / (float)nu, fv = j / (float)nv * 2f - 1f;
                int k = j * (nu + 1) + i;
                v[k] = centerL + n0 * Lift * 2f + tH * ((fu - 0.5f) * length) + tV * (fv * width * 0.5f);
                n[k] = n0;
                uv[k] = new Vector2(fu, fv);
            }
            return Build("WoundPatch", v, n, uv, nu, nv);
        }

        // Projection onto an axis-aligned ellipsoid plus its outward normal. The gradient
        // needs the per-axis scaling.
        static Vector3 OnEllipsoid(Vector3 c, Vector3 radii, Vector3 q, out Vector3 normal) {
            var d = q - c;
            // A query at the centre has no direction, so forward is used.
            if (d.sqrMagnitude < 1e-10f) d = Vector3.forward;
            var e = new Vector3(d.x / radii.x, d.y / radii.y, d.z / radii.z);
            // Dividing d by |d/radii| puts the point on the surface along the ray from the centre;
            // e.g. radii (1,2,1) and d = (0,4,0) give |e| = 2 and p = c + (0,2,0), whose normal
            // (0, 0.5, 0) normalises to up.
            var p = c + d / e.magnitude;
            var g = p - c;
            normal = new Vector3(g.x / (radii.x * radii.x), g.y / (radii.y * radii.y), g.z / (radii.z * radii.z)).normalized;
            return p;
        }

        // Coordinates of t in the non-orthogonal tangent basis (eY, eT), from the 2x2
        // normal equations; falls back to plain dot products when the basis degenerates.
        static void AlongAcrossCoords(Vector3 eY, Vector3 eT, Vector3 t, out float alongY, out float alongT) {
            // Solves [yy yT; yT tt]·(alongY, alongT) = (eY·t, eT·t), the best fit t ≈ alongY·eY +
            // alongT·eT; for an orthonormal basis it equals the plain dot products the fallback
            // returns.
            float yy = Vector3.Dot(eY, eY), yT = Vector3.Dot(eY, eT), tt = Vector3.Dot(eT, eT);
            float yt = Vector3.Dot(eY, t), tt2 = Vector3.Dot(eT, t);
            float det = yy * tt - yT * yT;
            if (Mathf.Abs(det) < 1e-8f) { alongY = yt; alongT = tt2; return; }
            alongY = (yt * tt - tt2 * yT) / det;
            alongT = (tt2 * yy - yt * yT) / det;
        }

        /// <summary>
        /// Turns the grid into 2·nu·nv triangles; the given normals are kept and only bounds are
        /// recomputed.
        /// </summary>
        static Mesh Build(string name, Vector3[] verts, Vector3[] normals, Vector2[] uvs, int nu, int nv) {
            var tris = new List<int>(nu * nv * 6);
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) {
                int a = j * (nu + 1) + i, b = a + 1, d = a + nu + 1, e = d + 1;
                // Winding is picked per cell by comparing the cell's edge cross product with the
                // normal at corner a, so each cell agrees with its normals however the u and v
                // directions turn across the surface.
                if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[d] - verts[a]), normals[a]) >= 0f) {
                    tris.Add(a); tris.Add(b); tris.Add(d);
                    tris.Add(b); tris.Add(e); tris.Add(d);
                } else {
                    tris.Add(a); tris.Add(d); tris.Add(b);
                    tris.Add(b); tris.Add(d); tris.Add(e);
                }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Column positions of the blade film, -1..1 across the width, finer near the middle.
        public static readonly float[] BladeFilmColumns = {
            -1f, -0.70f, -0.35f, -0.15f, 0f, 0.15f, 0.35f, 0.70f, 1f,
        };

        // Double-sided film over the blade: uv.x runs 0..1 along the blade, uv.y holds the
        // column position across it.
        public static Mesh BladeFilm(SwordDefinition d, int segments) {
            // E.g. segments = 10 gives 11 rows × 9 columns = 99 vertices per side, 198 in all, and
            // 160 triangles per side.
            int rows = segments + 1, cols = BladeFilmColumns.Length, each = rows * cols;
            // Rows span from the blade's start height to the height BladeShape reports for the
            // point.
            float y0 = d.bladeStartY, y1 = BladeShape.PointY(d);
            var verts = new Vector3[each * 2];
            var norms = new Vector3[each * 2];
            var uv = new Vector2[each * 2];
            var colors = new Color32[each * 2];
            var tris = new List<int>(segments * (cols - 1) * 12);
            for (int side = 0; side < 2; side++) {
                // Side 0 is the +z layer and side 1 the −z layer; side 1's vertices start at index
                // each.
                float s = side == 0 ? 1f : -1f;
                for (int r = 0; r < rows; r++) {
                    float along = r / (float)segments;
                    // Stops 1 mm short of the point.
                    float yy = Mathf.Lerp(y0, y1 - 0.001f, along);
                    // Columns at ±1 sit 0.4 mm past half of BladeShape.Width.
                    float halfW = BladeShape.Width(d, yy) * 0.5f + 0.0004f;
                    for (int c = 0; c < cols; c++) {
                        float cn = BladeFilmColumns[c];
                        int vIdx = side * each + r * cols + c;
                        // 0.6 mm off the blade surface on each side.
                        verts[vIdx] = new Vector3(cn * halfW,
                            yy,
                            s * (BladeShape.HalfThickness(d, cn, yy) + 0.0006f));
                        norms[vIdx] = new Vector3(0f, 0f, s);
                        uv[vIdx] = new Vector2(along, cn);
                        colors[vIdx] = new Color32(255, 0, 0, 0);
                    }
                    // Each row is joined to the next one, so the last row adds no quads.
                    if (r != segments) for (int c = 0; c < cols - 1; c++) {
                        int a = side * each + r * cols + c;
                        int bb = a + 1, dd = a + cols, ee = dd + 1;
                        // The second layer's winding mirrors the first, so the two layers face
                        // opposite ways, matching their ±z normals.
                        if (side != 0) {
                            tris.Add(a); tris.Add(dd); tris.Add(bb);
                            tris.Add(bb); tris.Add(dd); tris.Add(ee);
                        } else {
                            tris.Add(a); tris.Add(bb); tris.Add(dd);
                            tris.Add(bb); tris.Add(ee); tris.Add(dd);
                        }
                    }
                }
            }
            var mesh = new Mesh { name = "BladeFilm" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Flags the mesh to Unity as one whose data is expected to change often.
            mesh.MarkDynamic();
            return mesh;
        }
    }
}
