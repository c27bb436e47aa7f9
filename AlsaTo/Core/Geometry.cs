using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>Geometry helpers: segments, rays, rotations.</summary>
    public static class Geometry
    {
        public static Vector3 ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float denom = Vector3.Dot(ab, ab);
            // A segment shorter than about 1e-6 counts as a point, so it returns a.
            if (denom < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / denom);
            return a + ab * t;
        }

        /// <summary>Analytic ray/sphere entry test (origin outside); t is the entry distance along a UNIT direction.</summary>
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            // d must be unit length; the quadratic takes its leading coefficient as 1.
            float b = Vector3.Dot(oc, d);
            float cc = Vector3.Dot(oc, oc) - r * r;
            float disc = b * b - cc;
            t = 0f;
            if (disc < 0f) return false;
            // The nearer root. It is negative when the origin is inside or the sphere lies behind,
            // and both of those return false.
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Ray vs capsule entry (origin outside): the cylinder body plus the two end spheres.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, out float t)
        {
            float best = float.PositiveInfinity;
            Vector3 ba = pb - pa;
            Vector3 oa = o - pa;
            float baLen2 = Vector3.Dot(ba, ba);
            // For a degenerate capsule only the end-sphere tests below run.
            if (baLen2 > 1e-10f)
            {
                float baD = Vector3.Dot(ba, d);
                float baOa = Vector3.Dot(ba, oa);
                float dOa = Vector3.Dot(d, oa);
                float oaOa = Vector3.Dot(oa, oa);
                // Near zero when the ray runs along the axis; then only the caps can be hit.
                float a = baLen2 - baD * baD;
                if (a > 1e-10f)
                {
                    float bq = baLen2 * dOa - baOa * baD;
                    float cq = baLen2 * oaOa - baOa * baOa - r * r * baLen2;
                    float disc = bq * bq - a * cq;
                    if (disc >= 0f)
                    {
                        float tc = (-bq - Mathf.Sqrt(disc)) / a;
                        // m is the hit's projection on the axis scaled by its length. Only 0 < m <
                        // baLen2 lies on the body; hits beyond are left to the caps.
                        float m = baOa + tc * baD;
                        if (tc >= 0f && m > 0f && m < baLen2) best = tc;
                    }
                }
            }
            // Both caps are always tested and the nearest entry of all three wins. With no hit, t
            // stays +∞.
            if (RaySphere(o, d, pa, r, out float t1) && t1 < best) best = t1;
            if (RaySphere(o, d, pb, r, out float t2) && t2 < best) best = t2;
            t = best;
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>Ray vs AABB (slab clip) with the entry normal; origin must be outside.</summary>
        public static bool RayAabb(Vector3 o, Vector3 d, Vector3 half, out float t, out Vector3 normal)
        {
            // The box is centred at the origin with the given half extents; o and d must be in the
            // box's frame.
            float tmin = float.NegativeInfinity;
            float tmax = float.PositiveInfinity;
            int axis = -1;
            float axisSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = half[i];
                if (Mathf.Abs(di) < 1e-9f)
                {
                    // A ray parallel to a slab misses unless its origin lies within that slab.
                    if (oi < -hi || oi > hi) { t = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float inv = 1f / di;
                float t1 = (-hi - oi) * inv;
                float t2 = (hi - oi) * inv;
                // Entering through the -half face gives normal -1. After the swap the +half face
                // is entered, so the normal is +1.
                float sign = -1f;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    axisSign = sign;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax)
                {
                    t = 0f;
                    normal = Vector3.zero;
                    return false;
                }
            }
            normal = Vector3.zero;
            t = tmin;
            // axis < 0 when every direction component is near zero. tmin < 0 when the origin is
            // inside or the box is behind. t still holds tmin on this false return.
            if (axis < 0 || tmin < 0f) return false;
            normal[axis] = axisSign;
            return true;
        }

        /// <summary>Closest distance between two segments (Ericson's clamped closest-points), with the closest parameters on each.</summary>
        public static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2,
                                           out Vector3 c1, out Vector3 c2)
            => SegmentSegment(p1, q1, p2, q2, out c1, out c2, out _, out _);

        /// <summary>
        /// Did segment A (a0-a1 at the start, c0-c1 at the end) cross segment B
        /// (b0-b1 at the start, d0-d1 at the end) during the step? The direction
        /// between the closest points must flip, both closest points must lie
        /// strictly inside their segments at start and end, and at the estimated
        /// crossing time the segments must be within tolerance.
        /// </summary>
        public static bool SegmentsCrossed(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1,
                                           Vector3 c0, Vector3 c1, Vector3 d0, Vector3 d1,
                                           float tolerance, out float tCross,
                                           out Vector3 point, out Vector3 normalAtoB)
        {
            tCross = 0f;
            point = Vector3.zero;
            normalAtoB = Vector3.up;
            SegmentSegment(a0, a1, b0, b1, out var startOnA, out var startOnB, out var sAlphaAtStart, out var tBetaAtStart);
            SegmentSegment(c0, c1, d0, d1, out var endOnA, out var endOnB, out var sAlphaAtEnd, out var tBetaAtEnd);
            Vector3 startGap = startOnA - startOnB;
            Vector3 endGap = endOnA - endOnB;
            float closingDistance = startGap.magnitude;

            // The gap direction must flip between start and end.
            if (closingDistance < 1e-6f || Vector3.Dot(startGap, endGap) >= 0f) return false;

            // Closest points at a segment end mean contact at a tip, not a crossing.
            if (sAlphaAtStart <= 0.002f || sAlphaAtStart >= 0.998f
             || tBetaAtStart  <= 0.002f || tBetaAtStart  >= 0.998f
             || sAlphaAtEnd   <= 0.002f || sAlphaAtEnd   >= 0.998f
             || tBetaAtEnd    <= 0.002f || tBetaAtEnd    >= 0.998f)
                return false;

            // Takes the gap as closing linearly along its start direction. A start gap of 0.03 and
            // an end gap of -0.01 along it give 0.03/0.04 = 0.75.
            float tangency = closingDistance / (closingDistance + Mathf.Max(1e-6f, -Vector3.Dot(endGap, (startOnA - startOnB).normalized)));
            tCross = Mathf.Clamp01(tangency);

            // Check the gap between the interpolated segments at the crossing time.
            point = Vector3.Lerp(a0, c0, tCross);
            var aSeg1 = Vector3.Lerp(a1, c1, tCross);
            var bSeg0 = Vector3.Lerp(b0, d0, tCross);
            var bSeg1 = Vector3.Lerp(b1, d1, tCross);
            float positionResidual = SegmentSegment(point, aSeg1, bSeg0, bSeg1, out var witnessA, out var witnessB);
            if (positionResidual > tolerance) return false;
            // The reported point is the midpoint of the two closest points at the crossing time.
            point = (witnessA + witnessB) * 0.5f;
            // Points from A toward B as they stood at the start.
            normalAtoB = -(startOnA - startOnB).normalized;
            return true;
        }

        /// <param name="s">Closest parameter on segment 1 (0..1).</param>
        /// <param name="t">Closest parameter on segment 2 (0..1).</param>
        public static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2,
                                           out Vector3 c1, out Vector3 c2,
                                           out float s, out float t)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);

            // Both segments are points: s and t are 0 and the result is just their distance.
            if (a <= 1e-10f && e <= 1e-10f)
            {
                c1 = p1; c2 = p2; s = 0f; t = 0f;
                return Vector3.Distance(c1, c2);
            }
            if (a <= 1e-10f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-10f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // For parallel segments s is taken as 0 and t follows from it.
                    s = denom > 1e-10f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // Clamping t moves the closest point to an end of segment 2, so s is
                    // recomputed for that end.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return Vector3.Distance(c1, c2);
        }

        public static Vector3 AngularVelocity(Quaternion from, Quaternion to, float dt)
        {
            // A zero or tiny step gives no velocity rather than a division blow-up.
            if (dt <= 1e-6f) return Vector3.zero;
            var q = to * Quaternion.Inverse(from);
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w); // shortest arc
            q.ToAngleAxis(out float angle, out var axis);
            // The identity rotation yields a NaN or arbitrary axis, and it returns zero.
            if (float.IsNaN(axis.x) || angle < 0.0001f) return Vector3.zero;
            if (angle > 180f) angle -= 360f;
            // Radians per second: 90° over 0.5 s gives π ≈ 3.14 about the axis.
            return axis.normalized * (angle * Mathf.Deg2Rad / dt);
        }

        /// <summary>Cubic smooth step; degenerate edges are a hard threshold.</summary>
        public static float Smooth01(float edge0, float edge1, float x)
        {
            // Equal edges become a step at edge1.
            if (Mathf.Approximately(edge0, edge1)) return x >= edge1 ? 1f : 0f;
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            // t = 0.25 gives 0.15625; t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>True when no component is NaN or infinite.</summary>
        public static bool IsFinite(Vector3 v)
            => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        public static bool IsFinite(Quaternion q)
            => !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w)
               && !float.IsInfinity(q.x) && !float.IsInfinity(q.y) && !float.IsInfinity(q.z) && !float.IsInfinity(q.w);

        /// <summary>Normalize a quaternion; false when it is non-finite or near zero.</summary>
        public static bool TryNormalize(ref Quaternion q)
        {
            if (!IsFinite(q)) return false;
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // On any false return q is left unchanged.
            if (n < 0.0001f) return false;
            q = new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
            return true;
        }
    }
}
