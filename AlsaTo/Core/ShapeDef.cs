using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>
    /// Wound-profile primitive, authored in bone-local space.
    /// </summary>
    [System.Serializable]
    public struct ShapeDef
    {
        public ShapeKind kind;
        public Vector3 center;   // bone-local
        public Vector3 euler;    // bone-local rotation
        public Vector3 size;     // sphere: (r,0,0) | capsule: (radius,length,0) | box: full extents

        public static ShapeDef Sphere(Vector3 center, float radius) =>
            new ShapeDef { kind = ShapeKind.Sphere, center = center, size = new Vector3(radius, 0f, 0f) };
        public static ShapeDef Capsule(Vector3 center, float radius, float length, Vector3 euler = default) =>
            new ShapeDef { kind = ShapeKind.Capsule, center = center, euler = euler, size = new Vector3(radius, length, 0f) };
        public static ShapeDef Box(Vector3 center, Vector3 size, Vector3 euler = default) =>
            new ShapeDef { kind = ShapeKind.Box, center = center, euler = euler, size = size };
    }

    /// <summary>Shape with world transform resolved; ready for hit queries.</summary>
    public struct WorldShape
    {
        public ShapeKind kind;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 halfExtents;   // box
        public float radius;          // sphere & capsule
        public float halfSegment;     // capsule: half of (length - 2*radius)
        public Vector3 a, b;          // capsule endpoints
        public float boundRadius;     // bounding sphere radius of this shape about its center

        public static WorldShape FromDef(in ShapeDef d, Vector3 bonePos, Quaternion boneRot)
        {
            var w = new WorldShape
            {
                kind = d.kind,
                center = bonePos + boneRot * d.center,
                rotation = boneRot * Quaternion.Euler(d.euler)
            };
            switch (d.kind)
            {
                case ShapeKind.Sphere:
                    // The 1 mm floor keeps a zero-size shape from having no surface.
                    w.radius = Mathf.Max(0.001f, d.size.x);
                    w.boundRadius = w.radius;
                    break;
                case ShapeKind.Capsule:
                    w.radius = Mathf.Max(0.001f, d.size.x);
                    // Length runs tip to tip. Example: radius 0.05 and length 0.3 give halfSegment
                    // 0.1 and boundRadius 0.15. A length under 2 * radius collapses the capsule to
                    // a sphere.
                    w.halfSegment = Mathf.Max(0f, d.size.y * 0.5f - w.radius);
                    w.boundRadius = w.halfSegment + w.radius;
                    break;
                case ShapeKind.Box:
                    // Each half-extent has a 1 mm floor. Bound is the corner distance: size (0.2,
                    // 0.4, 0.4) gives half-extents (0.1, 0.2, 0.2) and boundRadius 0.3.
                    w.halfExtents = Vector3.Max(d.size * 0.5f, new Vector3(0.001f, 0.001f, 0.001f));
                    w.boundRadius = w.halfExtents.magnitude;
                    break;
            }
            // The capsule endpoints derive from center and rotation and must be recomputed
            // whenever either changes.
            w.UpdateSegment();
            return w;
        }

        void UpdateSegment()
        {
            if (kind != ShapeKind.Capsule)
            {
                a = b = center;
                return;
            }
            Vector3 axis = rotation * Vector3.up;
            a = center - axis * halfSegment;
            b = center + axis * halfSegment;
        }

        /// <summary>Interpolate between two poses of the same shape, for sub-step hit tests.</summary>
        public static WorldShape Lerp(in WorldShape x, in WorldShape y, float t)
        {
            // Kind, radius and extents come from y, and only the pose is blended. Position
            // extrapolates for t outside 0..1, but Quaternion.Slerp clamps t.
            var w = y;
            w.center = Vector3.LerpUnclamped(x.center, y.center, t);
            w.rotation = Quaternion.Slerp(x.rotation, y.rotation, t);
            w.UpdateSegment();
            return w;
        }

        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - center);
        public Vector3 TransformPoint(Vector3 local) => center + rotation * local;

        /// <summary>Penetration of p into the surface, positive when inside (world units).</summary>
        public float Depth(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere:
                    // Positive inside, zero on the surface, negative outside.
                    return radius - Vector3.Distance(p, center);
                case ShapeKind.Capsule:
                    return radius - Vector3.Distance(p, Geometry.ClosestPointOnSegment(p, a, b));
                default:
                    Vector3 l = InverseTransformPoint(p);
                    Vector3 o = new Vector3(Mathf.Abs(l.x), Mathf.Abs(l.y), Mathf.Abs(l.z)) - halfExtents;
                    // inside: distance to nearest face = -max component; outside: -(exterior distance)
                    if (o.x <= 0f && o.y <= 0f && o.z <= 0f) return -Mathf.Max(o.x, Mathf.Max(o.y, o.z));
                    return -Vector3.Max(o, Vector3.zero).magnitude;
            }
        }

        /// <summary>
        /// Inflate grows the shape by that distance: Contains(p, 0.01) also accepts points up to
        /// 0.01 units outside.
        /// </summary>
        public bool Contains(Vector3 p, float inflate = 0f) => Depth(p) >= -inflate;

        /// <summary>Geometric thickness of this limb in a world direction (chord through the shape), used to convert "fraction of the limb" into penetration depth.</summary>
        public float ThicknessAlong(Vector3 dir)
        {
            if (kind == ShapeKind.Box)
            {
                Vector3 l = Quaternion.Inverse(rotation) * dir;
                // This is the box's extent projected onto dir. A unit dir along local x gives 2 *
                // halfExtents.x, and a non-unit dir scales the result.
                return 2f * (Mathf.Abs(l.x) * halfExtents.x + Mathf.Abs(l.y) * halfExtents.y + Mathf.Abs(l.z) * halfExtents.z);
            }
            // Spheres and capsules return the diameter in any direction, even along the capsule
            // axis.
            return 2f * radius;
        }

        /// <summary>Keep only the part of a capsule that lies proximal to the given world point; for a severed limb the surviving shape becomes just the stump nub so nothing tests as an instant re-sever.</summary>
        public void TruncateCapsule(Vector3 newDistalEnd)
        {
            if (kind != ShapeKind.Capsule) return;
            Vector3 axis = rotation * Vector3.up;
            // The radius is subtracted so the new rounded tip lands on newDistalEnd. Example: a
            // point 0.25 along the axis with radius 0.05 leaves a 0.2 segment. A point within one
            // radius of a leaves a sphere at a.
            float proximal = Mathf.Max(0f, Vector3.Dot(newDistalEnd - a, axis) - radius);
            // a stays fixed; center, b and the bound all move toward it.
            halfSegment = proximal * 0.5f;
            center = a + axis * halfSegment;
            b = a + axis * proximal;
            boundRadius = halfSegment + radius;
        }

        /// <summary>Outward normal at a point on the surface.</summary>
        public Vector3 Normal(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere:
                    // A point at the center falls back to the shape's forward axis.
                    return SafeNormal(p - center, rotation * Vector3.forward);
                case ShapeKind.Capsule:
                    return SafeNormal(p - Geometry.ClosestPointOnSegment(p, a, b), rotation * Vector3.forward);
                default:
                    Vector3 l = InverseTransformPoint(p);
                    // Dividing by the half-extents picks the face the point is relatively closest
                    // to; ties go to x, then y.
                    Vector3 s = new Vector3(l.x / halfExtents.x, l.y / halfExtents.y, l.z / halfExtents.z);
                    Vector3 local;
                    if (Mathf.Abs(s.x) >= Mathf.Abs(s.y) && Mathf.Abs(s.x) >= Mathf.Abs(s.z))
                        local = new Vector3(Mathf.Sign(s.x), 0f, 0f);
                    else if (Mathf.Abs(s.y) >= Mathf.Abs(s.z))
                        local = new Vector3(0f, Mathf.Sign(s.y), 0f);
                    else
                        local = new Vector3(0f, 0f, Mathf.Sign(s.z));
                    return rotation * local;
            }
        }

        static Vector3 SafeNormal(Vector3 v, Vector3 fallback) => v.magnitude > 1e-6f ? v / v.magnitude : fallback;

        /// <summary>
        /// Entry ray test: distance to the surface from a point starting OUTSIDE this (inflated) shape.
        /// Returns false when the ray misses, or when the origin is already inside.
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDist, float inflate, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            // An origin already inside the inflated shape gives no hit, so callers must handle
            // that case with Depth or Contains.
            if (Contains(origin, inflate)) return false;
            switch (kind)
            {
                case ShapeKind.Sphere:
                    if (Geometry.RaySphere(origin, dir, center, radius + inflate, out dist) && dist <= maxDist)
                    { normal = SafeNormal(origin + dir * dist - center, -dir); return true; }
                    return false;
                case ShapeKind.Capsule:
                    if (Geometry.RayCapsule(origin, dir, a, b, radius + inflate, out dist) && dist <= maxDist)
                    {
                        Vector3 hit = origin + dir * dist;
                        normal = SafeNormal(hit - Geometry.ClosestPointOnSegment(hit, a, b), -dir);
                        return true;
                    }
                    return false;
                default:
                    Quaternion inv = Quaternion.Inverse(rotation);
                    Vector3 localOrigin = inv * (origin - center);
                    Vector3 localDir = inv * dir;
                    // Inflating a box grows each half-extent, so the corners stay square rather
                    // than rounding.
                    Vector3 h = halfExtents + new Vector3(inflate, inflate, inflate);
                    // The rotation keeps lengths, so the local hit distance equals the world
                    // distance.
                    if (Geometry.RayAabb(localOrigin, localDir, h, out dist, out Vector3 localNormal) && dist <= maxDist)
                    { normal = rotation * localNormal; return true; }
                    return false;
            }
        }
    }
}
