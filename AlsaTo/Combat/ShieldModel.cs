using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Combat
{
    public static class ShieldModel
    {
        public static Vector3 Center(Vector3 pos, Quaternion rot, ShieldDefinition d) => pos + rot * d.PlateCenterLocal;
        public static Vector3 Normal(Quaternion rot) => rot * Vector3.forward;
        public static Vector3 Com(Vector3 pos, Quaternion rot, ShieldDefinition d) => pos + rot * d.centerOfMass;

        /// <summary>Distance from a point to the filled cylinder |axial| ≤ h/2, |radial| ≤ R.</summary>
        public static float PointDistance(Vector3 p, Vector3 c, Vector3 n, float radius, float halfThickness, out Vector3 closest)
        {
            var d = p - c;
            float axial = Vector3.Dot(d, n);
            var radialV = d - n * axial;
            float radial = radialV.magnitude;
            float a = Mathf.Clamp(axial, -halfThickness, halfThickness);
            // Radial > radius implies radial > 0, so the division is safe.
            var r = radial > radius ? radialV * (radius / radial) : radialV;
            closest = c + n * a + r;
            return Vector3.Distance(p, closest);
        }

        /// <summary>
        /// Ternary search — a blade segment against a swept disc of radius R is unimodal in t.
        /// </summary>
        public static float SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 n,
            float radius, float halfThickness, out Vector3 onSegment, out Vector3 onPlate)
        {
            // A crossing of the plate's mid-plane inside the rim is a direct hit.
            float da = Vector3.Dot(a - c, n), db = Vector3.Dot(b - c, n);
            if ((da > 0f) != (db > 0f) && Mathf.Abs(da - db) > 1e-7f)
            {
                // For example, da = 2 and db = -6 give k = 0.25.
                float k = da / (da - db);
                var q = Vector3.Lerp(a, b, k);
                var dq = q - c;
                if (dq.sqrMagnitude <= radius * radius) { onPlate = onSegment = q; return 0f; }
            }
            float lo = 0f, hi = 1f;
            // Each pass keeps two thirds of the interval, so 28 passes leave about 1.2e-5 of the
            // segment.
            for (int i = 0; i < 28; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                float f1 = PointDistance(Vector3.Lerp(a, b, m1), c, n, radius, halfThickness, out _);
                float f2 = PointDistance(Vector3.Lerp(a, b, m2), c, n, radius, halfThickness, out _);
                if (f1 < f2) hi = m2; else lo = m1;
            }
            onSegment = Vector3.Lerp(a, b, 0.5f * (lo + hi));
            return PointDistance(onSegment, c, n, radius, halfThickness, out onPlate);
        }

        /// <summary>
        /// Earliest t where the moving blade segment [a0,b0]→[a1,b1] crosses the moving
        /// plate's mid-plane with the crossing point inside the rim. Returns the point and
        /// the plate normal facing the side the blade came from.
        /// </summary>
        public static bool SegmentCrossed(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1,
            Vector3 c0, Vector3 n0, Vector3 c1, Vector3 n1, float radius, int samples,
            out float tCross, out Vector3 point, out Vector3 sideNormal)
        {
            // The tCross sentinel of 2 lies above any crossing fraction in [0,1], so the first
            // valid crossing replaces it and the return test fails when none is found.
            tCross = 2f; point = Vector3.zero; sideNormal = n1;
            // At least two samples keep samples - 1 nonzero and make t reach both ends, 0 and 1.
            samples = Mathf.Max(2, samples);
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / (samples - 1);
                var p0 = Vector3.Lerp(a0, b0, t);
                var p1 = Vector3.Lerp(a1, b1, t);
                // The plate's plane moves with the plate, so each end is measured against its own pose.
                float s0 = Vector3.Dot(p0 - c0, n0), s1 = Vector3.Dot(p1 - c1, n1);
                if ((s0 > 0f) == (s1 > 0f) || Mathf.Abs(s0 - s1) < 1e-7f) continue;
                float k = s0 / (s0 - s1);
                // Keeps only the earliest crossing across all samples.
                if (k >= tCross) continue;
                var q = Vector3.Lerp(p0, p1, k);
                var cq = Vector3.Lerp(c0, c1, k);
                // A lerp of two unit normals is shorter than unit, so it is renormalized before
                // projecting.
                var nq = Vector3.Lerp(n0, n1, k).normalized;
                var radial = (q - cq) - nq * Vector3.Dot(q - cq, nq);
                if (radial.sqrMagnitude > radius * radius) continue;
                tCross = k;
                point = q;
                // The normal faces the side the point started on, given by the sign of s0.
                sideNormal = s0 > 0f ? nq : -nq;
            }
            return tCross <= 1f;
        }
    }
}
