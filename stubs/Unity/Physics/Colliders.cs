// Part of the Unity engine stand-in: colliders (sphere, capsule, box, mesh by its bounds), physics materials and the shape maths
// the queries and contacts share. Every collider is a "rounded box" in world space: a box core with half
// extents h (zero for a sphere, one axis for a capsule) grown by a radius r.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }

        internal static float Combine(float a, float b, PhysicsMaterialCombine ma, PhysicsMaterialCombine mb)
        {
            // Unity takes the higher of the two modes (Average < Minimum < Multiply < Maximum).
            switch ((PhysicsMaterialCombine)Math.Max((int)ma, (int)mb))
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal Shape m_Shape;
        [NonSerialized] internal Rigidbody m_Body;
        [NonSerialized] internal Vector3 m_Min, m_Max;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>The rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null)
                        return rb;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                Shape s = GetShape();
                return new Bounds(s.c, s.Extents * 2f);
            }
        }

        /// <summary>The point of the collider closest to <paramref name="position"/> (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Shape s = GetShape();
            float d = s.Distance(position, out Vector3 n);
            return d <= 0f ? position : position - n * d;
        }

        internal virtual Shape GetShape() => new Shape(transform.position, transform.rotation, Vector3.zero, 0f);

        internal bool Usable => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !Empty;
        internal virtual bool Empty => false;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        internal static Shape Capsule(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 k = AbsScale(t);
            float r = radius * Mathf.Max(k[(direction + 1) % 3], k[(direction + 2) % 3]);
            var h = Vector3.zero;
            h[direction] = Mathf.Max(0f, height * k[direction] * 0.5f - r);
            return new Shape(t.TransformPoint(center), t.rotation, h, r);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape GetShape()
        {
            Vector3 k = AbsScale(transform);
            return new Shape(transform.TransformPoint(center), transform.rotation, Vector3.zero, radius * Mathf.Max(k.x, Mathf.Max(k.y, k.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The capsule's axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape GetShape() => Capsule(transform, center, radius, height, direction);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape GetShape() =>
            new Shape(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size, AbsScale(transform)) * 0.5f, 0f);
    }

    /// <summary>Stands in for its mesh by the box of the mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool Empty => sharedMesh == null;

        internal override Shape GetShape()
        {
            Bounds b = sharedMesh.bounds;
            return new Shape(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, AbsScale(transform)), 0f);
        }
    }

    /// <summary>A collider in world space: a box core (centre c, rotation q, half extents h) grown by radius r.</summary>
    internal struct Shape
    {
        public Vector3 c, h;
        public Quaternion q, qi;
        public float r;

        public Shape(Vector3 c, Quaternion q, Vector3 h, float r)
        {
            this.c = c;
            this.q = q;
            qi = Quaternion.Inverse(q);
            this.h = h;
            this.r = r;
        }

        /// <summary>True when the core is a point or a segment (sphere, capsule).</summary>
        public bool Round => (h.x > 0f ? 1 : 0) + (h.y > 0f ? 1 : 0) + (h.z > 0f ? 1 : 0) <= 1;

        public Vector3 Extents
        {
            get
            {
                Vector3 ax = q * new Vector3(h.x, 0f, 0f), ay = q * new Vector3(0f, h.y, 0f), az = q * new Vector3(0f, 0f, h.z);
                return new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x) + r,
                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y) + r,
                    Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z) + r);
            }
        }

        /// <summary>Signed distance from p to the surface (negative inside); n is the outward normal there.</summary>
        public float Distance(Vector3 p, out Vector3 n)
        {
            Vector3 l = qi * (p - c);
            var d = new Vector3(Mathf.Abs(l.x) - h.x, Mathf.Abs(l.y) - h.y, Mathf.Abs(l.z) - h.z);
            float dist;
            Vector3 ln;
            if (d.x > 0f || d.y > 0f || d.z > 0f)
            {
                ln = new Vector3(Mathf.Max(d.x, 0f) * Mathf.Sign(l.x), Mathf.Max(d.y, 0f) * Mathf.Sign(l.y), Mathf.Max(d.z, 0f) * Mathf.Sign(l.z));
                dist = ln.magnitude;
                ln /= dist;
            }
            else
            {
                int i = d.x >= d.y && d.x >= d.z ? 0 : d.y >= d.z ? 1 : 2;
                dist = d[i];
                ln = Vector3.zero;
                ln[i] = Mathf.Sign(l[i]);
            }
            n = q * ln;
            return dist - r;
        }

        /// <summary>The core's ends (a capsule's segment, a sphere's centre twice).</summary>
        public void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = q * h;
            a = c - axis;
            b = c + axis;
        }

        public Vector3 Corner(int i) => c + q * new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);

        /// <summary>The point of segment ab nearest this shape (the SDF is convex, so a golden-section search finds it).</summary>
        public float MinOnSegment(Vector3 a, Vector3 b, out float t)
        {
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = Distance(Vector3.LerpUnclamped(a, b, x1), out _), f2 = Distance(Vector3.LerpUnclamped(a, b, x2), out _);
            for (int i = 0; i < 28 && (b - a).sqrMagnitude * (hi - lo) * (hi - lo) > 1e-10f; i++)
            {
                if (f1 < f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = Distance(Vector3.LerpUnclamped(a, b, x1), out _);
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = Distance(Vector3.LerpUnclamped(a, b, x2), out _);
                }
            }
            t = (lo + hi) * 0.5f;
            return Distance(Vector3.LerpUnclamped(a, b, t), out _);
        }
    }
}
